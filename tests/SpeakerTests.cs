// The speaker worker (the stand-in laid beside the exe as speaker/): enrolment in the window, a
// session that isolates, verifies and sends only the enrolled voice, the --isolation-test switch,
// and the rules of SpeakerProfile and VoiceEnrollment they rest on. espeak-ng's "en" voice is the
// enrolled speaker.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class SpeakerTests {
    /// <summary>
    /// Each sentence differs in its number, so every enrolment take carries distinct speech.
    /// </summary>
    static string Line(int n) { return "Sample " + n + ", this is how my voice sounds today."; }
    const string Phrase = "how are you";

    static string Q(string path) { return "\"" + path + "\""; }
    /// <summary>
    /// The profile lies beside timing.log in the UchinokoVoiceDialogue folder under the test's
    /// root.
    /// </summary>
    static string ProfilePath(string root) { return Path.Combine(root, "UchinokoVoiceDialogue", "speaker-profile-v2.dpapi"); }
    static string Timing(string root) { return Path.Combine(root, "UchinokoVoiceDialogue", "timing.log"); }

    // Five-second takes as enrolment records them: a silent one, then a sentence each for seven and a retake.
    static string Takes() {
        string dir = Ui.Temp(), takes = "";
        for (int i = 0; i <= 8; i++) {
            string take = Path.Combine(dir, i + ".wav");
            // Take 0 is five seconds of 16 kHz 16-bit mono silence; the others pad the sentence
            // with 0.3 s before and up to 5 s after, then trim to exactly five seconds.
            Ui.Exec("sox", i == 0 ? "-V1 -n -r 16000 -c 1 -b 16 " + Q(take) + " trim 0 5" : "-V1 " + Q(Ui.Speech(Line(i))) + " " + Q(take) + " pad 0.3 5 trim 0 5");
            takes += Q(take) + " ";
        }
        // The nine takes are joined end to end into one file that the microphone replays in order,
        // five seconds per press of the sample button.
        Ui.Exec("sox", takes + Q(Path.Combine(dir, "takes.wav")));
        return Path.Combine(dir, "takes.wav");
    }

    // 音声設定 → 自分の声を登録, with act run on the enrolment dialog, which is closed if act left it open.
    static void Enrol(Dialogue window, Func<Form, Task> act, Action<Exception> failed) {
        Ui.OnDialog("音声設定", settings => {
            Ui.OnDialog("自分の声を登録", async form => {
                // An exception from act is passed to failed, since this handler runs apart from
                // the test's own flow and would otherwise be lost.
                try { await act(form); } catch (Exception ex) { failed(ex); }
                // A dialog still without a result is closed so that the pressed settings button
                // can return.
                if (form.DialogResult == DialogResult.None) form.Close();
            });
            Ui.Find<Button>(settings, "自分の声を登録").PerformClick();
            settings.Close();
        });
        Ui.Find<Button>(window, "音声設定").PerformClick();
    }

    [Fact]
    public void EnrolmentRecordsRetakesSavesAndDeletes() {
        // warning is the note after the silent take; enrolled and removed hold the speakerOnly
        // option's state and caption after each visit.
        string root = WindowTests.Home(), path = ProfilePath(root), warning = null, enrolled = null, removed = null;
        Environment.SetEnvironmentVariable("WINMM_STUB_INPUT", Takes());
        Exception error = null;
        int filled = 0; bool retaken = false;
        SpeakerProfile saved = null;
        Ui.Run(async () => {
            using (var window = new Dialogue()) {
                window.Show();
                var option = Ui.Get<CheckBox>(window, "speakerOnly");
                Enrol(window, async form => {
                    var sample = Ui.Get<Button>(form, "sample"); var slots = Ui.Get<ComboBox>(form, "slots");
                    var vectors = Ui.Get<double[][]>(form, "vectors");
                    // The sample button is disabled while a take is recorded and enabled again
                    // after it, which marks the end of one take.
                    Func<Task> take = async () => { sample.PerformClick(); await Ui.Until(() => sample.Enabled, 30); };
                    // The first take is the silent one, which should leave a warning and no filled
                    // slot.
                    await take();
                    warning = Ui.Get<Label>(form, "info").Text;
                    // Seven sentence takes fill the seven slots, so filled should reach 7.
                    for (int i = 0; i < 7; i++) await take();
                    filled = vectors.Count(v => v != null);
                    // Selecting slot 1 before the ninth take makes it a retake that must replace
                    // that slot's vector and keep the selection.
                    slots.SelectedIndex = 1;
                    var before = vectors[1];
                    await take();
                    retaken = slots.SelectedIndex == 1 && vectors[1] != null && vectors[1] != before;
                    Ui.Get<Button>(form, "save").PerformClick();
                }, ex => error = ex);
                // The profile is read back from disk after save, showing what was stored.
                saved = SpeakerProfile.Read(path);
                enrolled = option.Checked + " " + option.Text;
                Enrol(window, async form => {
                    // The confirmation box is answered Yes before the delete button opens it.
                    Ui.OnDialog("登録を削除", box => Ui.Find<Button>(box, "Yes").PerformClick());
                    Ui.Find<Button>(form, "登録を削除").PerformClick();
                    await Task.Yield();
                }, ex => error = ex);
                removed = option.Checked + " " + option.Text;
                window.Close();
            }
        }, 180);
        Assert.Null(error);
        Assert.StartsWith("声が短いか入力を確認できません。", warning);
        Assert.Equal(7, filled);
        Assert.True(retaken);
        // 96000 bytes of 16-bit samples at 16 kHz are three seconds of reference voice.
        Assert.True(saved.Device == "Stub Microphone" && saved.Reference.Length == 96000);
        Assert.Equal("True 本人の声を録音中に分離", enrolled);
        Assert.Equal("False 話者照合：未登録", removed);
        // Deleting the enrolment removes the profile file as well as clearing the option.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void SessionIsolatesVerifiesAndSendsOnlyTheEnrolledVoice() {
        string root = WindowTests.Home(), input = Path.Combine(Ui.Temp(), "input.wav"), listening = null, rejected = null, museLog;
        // Skip(44) drops the canonical WAV header, leaving raw 16-bit samples.
        byte[] voice = File.ReadAllBytes(Ui.Speech(Line(1))).Skip(44).ToArray();
        using (var worker = new SpeakerWorker()) {
            var vector = SpeakerProfile.VectorOf(Wire.Get(worker.Call(new { op = "embed", pcm = Convert.ToBase64String(voice) }, CancellationToken.None), "vector"));
            // One vector repeated seven times agrees fully with itself, so Create accepts it.
            var profile = SpeakerProfile.Create(Enumerable.Repeat(vector, 7).ToList(), "Stub Microphone");
            // A minimum of 0.0 is passed to BestReference, the same value its own test uses.
            profile.Reference = (byte[])Ui.Call(typeof(VoiceEnrollment), "BestReference", voice, 0.0);
            profile.Save(ProfilePath(root));
        }
        // The enrolled voice, then another voice that isolation lets through (its pitch is alike).
        string first = Path.Combine(Ui.Temp(), "first.wav");
        // The enrolled phrase gets one second of silence before and 2.5 s after, so it ends as a
        // turn of its own.
        Ui.Exec("sox", Q(Ui.Speech(Phrase)) + " " + Q(first) + " pad 1 2.5");
        // The other voice comes next with three seconds of silence after it, so each voice forms
        // its own turn.
        Ui.Exec("sox", Q(first) + " " + Q(Ui.Speech(Phrase, 16000, "en+gustave -p 70")) + " " + Q(input) + " pad 0 3");
        Environment.SetEnvironmentVariable("WINMM_STUB_INPUT", input);
        var muse = LocalVoiceTests.Muse(root);
        try {
            Ui.Run(async () => {
                using (var window = new Dialogue()) {
                    window.Show();
                    Ui.Get<Button>(window, "toggle").PerformClick();
                    await Ui.Until(() => Ui.Get<Label>(window, "state").Text == "聞いています", 30);
                    listening = Ui.Get<Label>(window, "detail").Text;
                    // The first turn is sent and the second refused; the state waited for here
                    // belongs to that refusal.
                    await Ui.Until(() => Ui.Get<Label>(window, "state").Text == "登録した声として未確認", 60);
                    rejected = Ui.Get<Label>(window, "detail").Text;
                    window.Close();
                }
            }, 90);
        } finally { museLog = LocalVoiceTests.Stop(muse); }
        Assert.Equal("本人の声を分離中。波形は分離前のマイク入力です。", listening);
        Assert.Equal("この発話はMuseに送りませんでした。", rejected);
        // Only the send and speaker_rejected stages are kept from the timing log, in the order
        // they were written.
        var stages = File.ReadAllLines(Timing(root)).Select(l => l.Split(' ').Last()).Where(s => s == "send" || s == "speaker_rejected");
        Assert.Equal(new[] { "send", "speaker_rejected" }, stages);
        // Muse must have had exactly one voice_request, carrying the enrolled speaker's words.
        Assert.Contains("text=\"how are you\"", Assert.Single(museLog.Split('\n'), l => l.StartsWith("voice_request")));
    }

    [Fact]
    public void IsolationSwitchAdmitsTheEnrolledVoiceOverABackgroundOnly() {
        string dir = Ui.Temp(), output, words = Ui.Speech(Phrase), other = Ui.Speech("the other person keeps talking in the background about the weather and the news", 16000, "en+gustave -p 70");
        Func<string, string> file = name => Path.Combine(dir, name);
        // The reference is three seconds of the enrolled voice taken from 0.2 s into a sentence,
        // written as raw samples.
        Ui.Exec("sox", Q(Ui.Speech(Line(1))) + " -t raw " + Q(file("reference")) + " trim 0.2 3");
        Ui.Exec("sox", Q(other) + " -t raw " + Q(file("background")));
        // sox -m mixes the phrase over the other voice, which keeps talking after the phrase ends.
        Ui.Exec("sox", "-m " + Q(words) + " " + Q(other) + " -t raw " + Q(file("mix")));
        var env = new Dictionary<string, string> { { "MUSE", "off" }, { "IRODORI", "off" } };
        Assert.True(Ui.Start(out output, env, "--isolation-test", file("reference"), file("mix"), file("background"), file("result.wav")) == 0, output);
        // The result must still transcribe as the phrase, so isolation has kept the enrolled
        // words.
        Assert.True(Ui.Start(out output, env, "--transcribe-test", file("result.wav"), Path.Combine(Ui.App, "ggml-small-q5_1.bin"), Path.Combine(Ui.App, "ffmpeg.exe"), Phrase) == 0, output);
        // Laid over the mix where it came from, the result keeps under half the RMS of the background speaking alone after the words.
        short[] mix = WindowTests.Samples(file("mix"), 0), result = WindowTests.Samples(file("result.wav"));
        // The first 32 nonzero samples of the result are sought in the mix; their position there,
        // less their index in the result, is the offset at.
        int first = Array.FindIndex(result, x => x != 0), at = Enumerable.Range(0, mix.Length).First(p => Enumerable.Range(0, 32).All(k => mix[p + k] == result[first + k])) - first;
        int end = WindowTests.Samples(words).Length;
        double kept = 0, alone = 0;
        // alone sums the squares of the mix after the words end; kept sums the squares of the
        // result samples that fall over those positions.
        for (int i = end; i < mix.Length; i++) { alone += mix[i] * (double)mix[i]; if (i - at >= 0 && i - at < result.Length) kept += result[i - at] * (double)result[i - at]; }
        // Under a quarter of the energy is under half the RMS, since RMS is the square root of the
        // mean energy.
        Assert.True(kept < alone / 4, kept + " of " + alone);
        // With no enrolled voice in the input the switch is expected to exit with 9 and write no
        // file.
        Assert.Equal(9, Ui.Start(out output, env, "--isolation-test", file("reference"), file("background"), file("background"), file("again.wav")));
        Assert.False(File.Exists(file("again.wav")));
    }

    [Fact]
    public void CreateNeedsSevenAgreeingSamplesAndSetsTheThresholdBelowTheWorst() {
        // Sample i is √a2·e0 + √(1-a2)·e(i+1), so each agrees with the other six by 6·a2/√(30·a2+6).
        Func<double, List<double[]>> parts = a2 => Enumerable.Range(0, 7).Select(i => { var v = new double[512]; v[0] = Math.Sqrt(a2); v[i + 1] = Math.Sqrt(1 - a2); return v; }).ToList();
        // Six samples are too few even when they agree.
        Assert.Throws<IOException>(() => SpeakerProfile.Create(parts(.5).Take(6).ToList(), "mic"));
        // An agreement of 0.346 is refused outright.
        Assert.Throws<IOException>(() => SpeakerProfile.Create(parts(.2), "mic"));        // .346
        // An agreement of 0.408 less 0.15 is 0.258, raised to the 0.3 floor.
        Assert.Equal(.3, SpeakerProfile.Create(parts(.25), "mic").Threshold, 9);          // .408
        // An agreement of 3/√21, about 0.655, gives 0.655 - 0.15 = 0.505 as it stands.
        Assert.Equal(3 / Math.Sqrt(21) - .15, SpeakerProfile.Create(parts(.5), "mic").Threshold, 9);
        // An agreement of 0.940 less 0.15 would be 0.79, capped at 0.55.
        Assert.Equal(.55, SpeakerProfile.Create(parts(.9), "mic").Threshold, 9);          // .940
        var profile = SpeakerProfile.Create(parts(.5), "mic");
        Assert.Equal("mic", profile.Device);
        // The stored vector has unit length whatever the scale of the samples.
        Assert.Equal(1, profile.Vector.Sum(x => x * x), 9);
    }

    [Fact]
    public void ReadRefusesProfilesThatDoNotMatch() {
        string path = Path.Combine(Ui.Temp(), "profile.dpapi");
        // A missing file reads as null and not as an error.
        Assert.Null(SpeakerProfile.Read(path));
        var vector = new double[512]; vector[3] = 2;
        Func<Action<SpeakerProfile>, SpeakerProfile> saved = change => {
            var p = new SpeakerProfile { Device = "mic", Vector = vector, Threshold = .4, Reference = new byte[96000] };
            change(p); p.Save(path); return SpeakerProfile.Read(path);
        };
        var read = saved(p => { });
        // The vector is stored scaled to unit length, so the 2 at index 3 reads back as 1.
        Assert.True(read.Device == "mic" && read.Vector[3] == 1 && read.Threshold == .4 && read.Reference.Length == 96000);
        // A profile may be saved without a reference, which then reads back null.
        Assert.Null(saved(p => p.Reference = null).Reference);
        // Thresholds of 0.24 and 0.81, a vector of 511 values and a reference of 96002 bytes are
        // each refused on reading.
        foreach (var bad in new Action<SpeakerProfile>[] { p => p.Threshold = .24, p => p.Threshold = .81, p => p.Vector = new double[511], p => p.Reference = new byte[96002] })
            Assert.Throws<InvalidDataException>(() => saved(bad));
        byte[] scope = Ui.Get<byte[]>(typeof(SpeakerProfile), "Scope");
        var other = Wire.Encode(new { model = "another-model", device = "mic", threshold = .4, vector, reference_pcm = "" });
        // The payload is sealed with the same DPAPI entropy the class uses, so only the model
        // field makes it differ.
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(other), scope, DataProtectionScope.CurrentUser));
        Assert.Throws<InvalidDataException>(() => SpeakerProfile.Read(path));
        // A file of 256001 bytes is refused, whatever its contents.
        File.WriteAllBytes(path, new byte[256001]);
        Assert.Throws<InvalidDataException>(() => SpeakerProfile.Read(path));
    }

    [Fact]
    public void BestReferenceTakesTheFirstLoudestVoicedThreeSeconds() {
        // Five seconds of silence with a square wave of the amplitude from one second to another.
        Func<int, double, double, byte[]> pcm = (amplitude, from, to) => {
            // 160000 bytes are 80000 samples, five seconds at 16 kHz.
            var b = new byte[160000];
            // Each sample alternates between plus and minus the amplitude and is written low byte
            // first.
            for (int i = (int)(from * 16000); i < to * 16000; i++) { short v = (short)(i % 2 == 0 ? amplitude : -amplitude); b[2 * i] = (byte)v; b[2 * i + 1] = (byte)(v >> 8); }
            return b;
        };
        Func<byte[], byte[]> best = b => (byte[])Ui.Call(typeof(VoiceEnrollment), "BestReference", b, 0.0);
        var voiced = pcm(3000, 3, 4);
        // Voice from 3 s to 4 s sits at bytes 96000 to 128000, and the first three-second window
        // holding it all starts at byte 32000, one second in.
        Assert.Equal(voiced.Skip(32000).Take(96000).ToArray(), best(voiced));  // the first window holding all of it
        // An amplitude of 32000 still counts as unclipped.
        Assert.NotNull(best(pcm(32000, 0, 5)));
        // 95360 bytes are 47680 samples, 2.98 s, just short of a window.
        Assert.Null(best(pcm(3000, 0, 5).Take(95360).ToArray()));              // under three seconds
        Assert.Null(best(pcm(199, 0, 5)));                                     // too quiet for voice
        // 3 s to 3.9 s is 0.9 s of voice, too little even though loud enough.
        Assert.Null(best(pcm(3000, 3, 3.9)));                                  // 45 voiced frames
        // An amplitude of 32001 counts as clipped.
        Assert.Null(best(pcm(32001, 0, 5)));                                   // clipped
    }
}
