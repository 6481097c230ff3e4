// Replies spoken on this PC through Irodori (LocalVoice) when the host has no PC playback: the
// settings dialog, a session, the refusals of that route, the conversation switch and LocalVoice's
// own rules. The window runs in this process on the winmm stand-in; the Muse and Irodori stand-ins
// are started per test.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class LocalVoiceTests {
    const string Reply = "模擬Museの返事です", Enable = "返答をIrodoriで生成してこのPCで再生する";

    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
    // Each stand-in is returned once it has printed its first line (it listens, stage.port exists).
    static Process Irodori(out string url) {
        int port = FreePort(); url = "http://127.0.0.1:" + port + "/";
        var process = Ui.Stub("irodori/irodori.py", "--port " + port + " --voice v1");
        process.StandardOutput.ReadLine();
        return process;
    }
    internal static Process Muse(string root, string args = "") {
        // The Muse profile folder lies under the test's root, which the window reads from too;
        // args lets a test add switches such as --clip-too.
        var process = Ui.Stub("muse/muse.py", "--profile \"" + Path.Combine(root, "Muse") + "\" --reply " + Reply + " " + args);
        process.StandardOutput.ReadLine();
        return process;
    }
    // Stops a stand-in and returns what it printed.
    internal static string Stop(Process process) {
        // Kill throws InvalidOperationException when the process has already exited; that case is
        // ignored so its output can still be read.
        try { process.Kill(); } catch (InvalidOperationException) { }
        return process.StandardOutput.ReadToEnd();
    }
    /// <summary>
    /// The JSON is built by concatenation with url and id inserted unescaped, so they must hold no
    /// quote or backslash.
    /// </summary>
    static string Voice(string url, string id) { return "{\"enabled\": true, \"url\": \"" + url + "\", \"voice_id\": \"" + id + "\"}"; }
    static string Save(string root, string json) {
        // The settings file goes into the UchinokoVoiceDialogue folder under root, the place the
        // window loads it from.
        string dir = Directory.CreateDirectory(Path.Combine(root, "UchinokoVoiceDialogue")).FullName, path = Path.Combine(dir, "windows-local-voice.json");
        File.WriteAllText(path, json);
        return path;
    }
    // The microphone says "how are you" so many times, each after a second of silence.
    static string Utterances(int times) {
        string wav = Path.Combine(Ui.Temp(), "input.wav");
        // sox pad 1 2 adds one second of silence before the speech and two after it, and repeat
        // adds times-1 further copies, so Utterances(3) yields three utterances.
        Ui.Exec("sox", "\"" + Ui.Speech("how are you") + "\" \"" + wav + "\" pad 1 2 repeat " + (times - 1));
        return wav;
    }
    static TextBox Box(Form form, string name) { return Ui.Tree(form).OfType<TextBox>().First(t => t.AccessibleName == name); }

    // 音声設定 → Windows内での音声生成・再生の設定, where act fills the dialog and presses a button.
    static void Edit(Dialogue window, Action<Form> act) {
        // The inner dialog's handler is registered before the button that opens it is pressed, and
        // the settings dialog is closed only after that dialog has returned.
        Ui.OnDialog("音声設定", settings => {
            Ui.OnDialog("Windows内での音声生成・再生", act);
            Ui.Find<Button>(settings, "Windows内での音声生成・再生の設定").PerformClick();
            settings.Close();
        });
        Ui.Find<Button>(window, "音声設定").PerformClick();
    }
    static void Fill(Form form, string url, string id, string button) {
        // Ticking the box first means an OK press always saves an enabled route with the given URL
        // and voice ID.
        Ui.Find<CheckBox>(form, Enable).Checked = true;
        Box(form, "IrodoriのURL").Text = url; Box(form, "ボイスID").Text = id;
        Ui.Find<Button>(form, button).PerformClick();
    }
    // Starts a session and waits for the state that ends its first turn; returns whether the session
    // went on, and ends it.
    static async Task<bool> Turn(Dialogue window, string state) {
        var toggle = Ui.Get<Button>(window, "toggle");
        toggle.PerformClick();
        // The wait allows 60 seconds, because the awaited state appears only after a transcription
        // and a request to Muse or to Irodori.
        await Ui.Until(() => Ui.Get<Label>(window, "state").Text == state, 60);
        bool running = Ui.Get<bool>(window, "session");
        // Pressing the toggle again ends a session that is still running, so the next Turn starts
        // from a stopped window.
        if (running) toggle.PerformClick();
        return running;
    }

    [Fact]
    public void SettingsDialogShowsSavesCancelsAndStopsTurnsUntilSavedAgain() {
        // shown holds the dialog's first contents, detail the message left by the refused turn and
        // museLog all that Muse printed.
        string root = WindowTests.Home(), url, shown = null, detail = null, museLog;
        // Three utterances give each of the three Turn calls below one of its own.
        Environment.SetEnvironmentVariable("WINMM_STUB_INPUT", Utterances(3));
        Process irodori = Irodori(out url), muse = Muse(root);
        string saved = Voice(url, "v1"), file = Save(root, saved);
        var running = new List<bool>();
        LocalVoice kept = null, reloaded = null;
        try {
            Ui.Run(async () => {
                using (var window = new Dialogue()) {
                    window.Show();
                    Edit(window, form => {
                        // This records what the dialog shows for the saved file before anything is
                        // typed: check box state, URL and voice ID.
                        shown = Ui.Find<CheckBox>(form, Enable).Checked + " " + Box(form, "IrodoriのURL").Text + " " + Box(form, "ボイスID").Text;
                        // The values typed here are thrown away by Cancel, so kept must still
                        // carry v1.
                        Fill(form, "http://127.0.0.1:1/", "v9", "キャンセル");
                    });
                    kept = Ui.Get<LocalVoice>(window, "localVoice");
                }
                // A cut-off file is written so that the next window starts with settings it cannot
                // read.
                File.WriteAllText(file, "{\"enabled\": tr");
                using (var window = new Dialogue()) {
                    window.Show();
                    // With unreadable settings the turn ends in the settings message, yet the
                    // assertion below expects the session to keep running.
                    running.Add(await Turn(window, "Windows内再生の設定を確認してください"));
                    // An empty URL saved with OK is expected to end the turn in the same message.
                    Edit(window, form => Fill(form, "", "v1", "OK"));
                    running.Add(await Turn(window, "Windows内再生の設定を確認してください"));
                    Edit(window, form => Fill(form, url, "v2", "OK"));   // a voice the stand-in lacks
                    running.Add(await Turn(window, "Windows内再生を続けられません"));
                    detail = Ui.Get<Label>(window, "detail").Text;
                }
                // A fresh window reloads the file, showing that the last OK saved v2.
                using (var next = new Dialogue()) reloaded = Ui.Get<LocalVoice>(next, "localVoice");
            }, 120);
        } finally { Stop(irodori); museLog = Stop(muse); }
        Assert.Equal("True " + url + " v1", shown);
        Assert.Equal("v1", kept.VoiceId);
        // Only the turn that reached Irodori with an unknown voice stopped the session.
        Assert.Equal(new[] { true, true, false }, running);
        Assert.StartsWith("Irodoriの接続、ボイスIDと", detail);
        Assert.True(reloaded.Enabled && reloaded.Url == url && reloaded.VoiceId == "v2");
        // No voice_request in Muse's output means none of these turns sent an utterance to Muse.
        Assert.DoesNotContain("voice_request", museLog);
    }

    [Fact]
    public async Task SessionSpeaksTheReplyOnThisPcAtPlaybackGain() {
        string root = WindowTests.Home(), url, output = Ui.Temp(), made = Path.Combine(Ui.Temp(), "made.wav"), log = null;
        string timing = Path.Combine(root, "UchinokoVoiceDialogue", "timing.log");
        Environment.SetEnvironmentVariable("WINMM_STUB_INPUT", Utterances(1));
        Environment.SetEnvironmentVariable("WINMM_STUB_OUTPUT", output);
        Process irodori = Irodori(out url), muse = Muse(root);
        Save(root, Voice(url, "v1"));
        try {
            Ui.Run(async () => {
                using (var window = new Dialogue()) {
                    window.Show();
                    // The trackbar at 40 is the gain expected below: a sample of 1000 from Irodori
                    // should play as 1000*40/100 = 400.
                    Ui.Get<TrackBar>(window, "playbackVolume").Value = 40;
                    Ui.Get<Button>(window, "toggle").PerformClick();
                    // clip_done in timing.log marks the end of playback; until it appears
                    // play-0001.wav may be incomplete.
                    await Ui.Until(() => File.Exists(timing) && File.ReadAllText(timing).Contains(" clip_done"), 60);
                    log = Ui.Get<TextBox>(window, "conversation").Text;
                    window.Close();
                }
            }, 90);
            using (var http = new HttpClient())
            using (var body = new StringContent("{\"text\": \"" + Reply + "\", \"voice_id\": \"v1\"}", Encoding.UTF8, "application/json"))
                File.WriteAllBytes(made, await (await http.PostAsync(url + "tts", body)).Content.ReadAsByteArrayAsync());
        } finally { Stop(irodori); Stop(muse); }
        Assert.Contains("Muse\u3000" + Reply, log);
        short[] expected = WindowTests.Samples(made), played = WindowTests.Samples(Path.Combine(output, "play-0001.wav"));
        Assert.Equal(expected.Length, played.Length);
        // Integer division truncates toward zero, so -1001 becomes -400, and the played samples
        // must match that truncation.
        for (int i = 0; i < played.Length; i++) Assert.Equal((short)(expected[i] * 40 / 100), played[i]);
    }

    [Fact]
    public void ReplyTheHostAlsoSentAsAClipIsNotPlayedHere() {
        string root = WindowTests.Home(), url, output = Ui.Temp(), log = null, irodoriLog;
        Environment.SetEnvironmentVariable("WINMM_STUB_INPUT", Utterances(1));
        Environment.SetEnvironmentVariable("WINMM_STUB_OUTPUT", output);
        Process irodori = Irodori(out url), muse = Muse(root, "--clip-too");
        bool running = true;
        Save(root, Voice(url, "v1"));
        try {
            Ui.Run(async () => {
                using (var window = new Dialogue()) {
                    window.Show();
                    // The turn is expected to end the session with the state shown when the reply
                    // cannot be confirmed.
                    running = await Turn(window, "返答を確認できません");
                    log = Ui.Get<TextBox>(window, "conversation").Text;
                }
            }, 90);
        } finally { Stop(muse); irodoriLog = Stop(irodori); }
        Assert.False(running);
        Assert.Contains("返答または再生の完了を確認できませんでした。", log);
        // An empty output folder means nothing was played on this PC.
        Assert.Empty(Directory.GetFiles(output));
        // No /tts request means Irodori was not asked to speak a reply that already came as a
        // clip.
        Assert.DoesNotContain("POST /tts", irodoriLog);
    }

    [Fact]
    public void ConversationSwitchSpeaksThroughIrodori() {
        string profile = Path.Combine(Ui.Temp(), "Muse"), logs = Ui.Temp(), output, port = FreePort().ToString();
        Directory.CreateDirectory(profile);
        File.WriteAllText(Path.Combine(profile, "windows-local-voice.json"), Voice("http://127.0.0.1:" + port + "/", "v1"));
        var env = new Dictionary<string, string> { { "IRODORI_PORT", port }, { "IRODORI_ARGS", "--voice v1" }, { "MUSE_ARGS", "--reply " + Reply }, { "STUB_LOG", logs } };
        // The process output is passed as the assertion message, so a failing exit code shows what
        // the run printed.
        Assert.True(Ui.Start(out output, env, "--conversation-test", profile) == 0, output);
        string irodori = File.ReadAllText(Path.Combine(logs, "irodori.log"));
        Assert.Contains("GET /voices -> 200", irodori);
        // Two successful /tts posts are expected in a single conversation test run, each counted
        // from its log line.
        Assert.Equal(2, irodori.Split('\n').Count(l => l.StartsWith("POST /tts -> 200")));
    }

    [Fact]
    public async Task LoadConfiguredAndGenerateRefuseWhatTheyCannotUse() {
        string file = Path.Combine(Ui.Temp(), "voice.json"), url = "http://127.0.0.1:" + FreePort() + "/";
        // A file that does not exist loads as a disabled route and not as an error.
        Assert.False(LocalVoice.Load(file).Enabled);
        // Truncated JSON and JSON that is not an object must both be refused.
        foreach (var bad in new[] { "{\"enabled\": tr", "[1, 2]" }) {
            File.WriteAllText(file, bad);
            Assert.Throws<InvalidDataException>(() => LocalVoice.Load(file));
        }
        Func<string, string, bool> configured = (address, id) => { File.WriteAllText(file, Voice(address, id)); return LocalVoice.Load(file).Configured; };
        Assert.True(configured(url, "v1"));
        // An https URL, a URL with no scheme and a blank voice ID each leave the route not
        // Configured.
        Assert.False(configured(url.Replace("http", "https"), "v1") || configured("127.0.0.1:8790", "v1") || configured(url, " "));

        // A service whose /tts answers with text, then with an 8-bit WAV.
        var wav8 = File.ReadAllBytes(Ui.Speech("eight bits"));
        // In a canonical 44-byte WAV header, offset 34 holds the bits per sample, so this byte
        // makes the speech claim 8-bit samples.
        wav8[34] = 8;
        using (var listener = new HttpListener()) {
            listener.Prefixes.Add(url);
            listener.Start();
            // The listener answers exactly two requests in order, one for each Generate call
            // below, and then the task ends.
            var serve = Task.Run(() => {
                foreach (var answer in new[] { Encoding.ASCII.GetBytes("not a wav"), wav8 }) {
                    var context = listener.GetContext();
                    context.Response.OutputStream.Write(answer, 0, answer.Length); context.Response.Close();
                }
            });
            var voice = LocalVoice.Load(file);
            // Text in place of a WAV and an 8-bit WAV must each be refused with
            // InvalidDataException.
            for (int i = 0; i < 2; i++) await Assert.ThrowsAsync<InvalidDataException>(() => voice.Generate("こんにちは", CancellationToken.None));
            // Awaiting serve confirms both requests were answered before the listener is disposed.
            await serve;
        }
    }

    [Fact]
    public void PlayAppliesTheGainAndStopsWhenCancelled() {
        string output = Ui.Temp(), speech = Ui.Speech("testing the speaker one two three", 22050);
        Environment.SetEnvironmentVariable("WINMM_STUB_OUTPUT", output);
        byte[] wav = File.ReadAllBytes(speech);
        short[] source = WindowTests.Samples(speech);
        // A gain of 150 scales each sample by 1.5, and the line that follows checks the speech has
        // samples pushed past the short range.
        LocalVoice.Play(wav, 150, CancellationToken.None, null);
        short[] played = WindowTests.Samples(Path.Combine(output, "play-0001.wav"));
        Assert.Equal(source.Length, played.Length);
        Assert.Contains(source, s => Math.Abs(s * 3 / 2) > short.MaxValue);
        // Samples are clamped, not wrapped: 30000 gives 45000, which plays as 32767.
        for (int i = 0; i < played.Length; i++) Assert.Equal(Math.Max(short.MinValue, Math.Min(short.MaxValue, source[i] * 150 / 100)), played[i]);

        var clock = Stopwatch.StartNew();
        using (var cancel = new CancellationTokenSource())
            Assert.Throws<OperationCanceledException>(() => LocalVoice.Play(wav, 100, cancel.Token, () => cancel.CancelAfter(300)));
        // The call must return more than a second before the full length in seconds, the sample
        // count over 22050.
        Assert.True(clock.Elapsed.TotalSeconds < source.Length / 22050.0 - 1, clock.Elapsed.ToString());
        // The second file holds only what was played before cancelling: at least one sample, at
        // most half the speech.
        Assert.InRange(WindowTests.Samples(Path.Combine(output, "play-0002.wav")).Length, 1, source.Length / 2);
    }
}
