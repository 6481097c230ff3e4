// Conversations through the Muse stand-in: switches via stubs/start, the window in process, and the
// rules under them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class ConversationTests {
    // The Muse stand-in for the profile root/Muse, its output gathered.
    sealed class Muse : IDisposable {
        /// <summary>
        /// OutputDataReceived is raised on a thread other than the test's, so every append and
        /// every read of log takes the same lock.
        /// </summary>
        readonly Process process; readonly StringBuilder log = new StringBuilder();
        public Muse(string root, string args) {
            process = Ui.Stub("muse/muse.py", "--profile \"" + Path.Combine(root, "Muse") + "\" " + args);
            process.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            // The constructor only returns once the Muse process has written stage.port under the
            // profile, and the assertion fails if that takes longer than 20000 ms.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(root, "Muse", "stage.port")), 20000));
        }
        public string Log { get { lock (log) return log.ToString(); } }
        /// <summary>
        /// Kill throws InvalidOperationException when the process has already exited; that is
        /// ignored, and WaitForExit still runs, so Dispose returns only after the process is gone.
        /// </summary>
        public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } process.WaitForExit(); }
    }

    // A window with "how are you" as microphone: clicks 会話をはじめる, then runs body.
    static void Window(Func<Dialogue, Label, Task> body) {
        // The variable is set for the whole test process before the Dialogue is built, and nothing
        // here clears it afterwards.
        Environment.SetEnvironmentVariable("WINMM_STUB_INPUT", Ui.Speech("how are you"));
        // The body is awaited inside the using block, so the window is disposed only after body
        // has finished or thrown.
        Ui.Run(async () => {
            using (var window = new Dialogue()) {
                window.Show();
                Ui.Find<Button>(window, "会話をはじめる").PerformClick();
                await body(window, Ui.Get<Label>(window, "state"));
            }
        }, 90);
    }

    // Waits for the reply in the log and listening again, then ends the session.
    static async Task ReplyThenStop(Dialogue window, Label state, string reply) {
        var log = Ui.Get<TextBox>(window, "conversation");
        // Both conditions must hold at once: the reply appears in the conversation box and the
        // state label is back to 聞いています.
        await Ui.Until(() => log.Text.Contains(reply) && state.Text == "聞いています", 60);
        Ui.Find<Button>(window, "会話をおわる").PerformClick();
    }

    [Fact]
    public void WireTestPassesAgainstHostAndExits3WithoutOne() {
        // Binding to port 0 lets the system choose a free port. The listener is stopped right
        // away, so the program under test can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString(); listener.Stop();
        var env = new Dictionary<string, string> { { "IRODORI", "off" }, { "UCHINOKO_HOME", Path.Combine(Ui.Temp(), "Muse") }, { "MUSE_ARGS", "--port " + port + " --token dummy-test-token" } };
        string output;
        // The first run, with the Muse process enabled through MUSE_ARGS, must exit 0. The second
        // run adds MUSE=off and must exit 3. The output is the assertion message in both cases.
        Assert.True(Ui.Start(out output, env, "--wire-test", port) == 0, output);
        env["MUSE"] = "off";
        Assert.True(Ui.Start(out output, env, "--wire-test", port) == 3, output);
    }

    [Theory]
    [InlineData("", "TEST_WAVEFORM", true, "text=\"how are you\" | playback: -, two_stage: no, want_correction_feedback: yes, voice_waveform: yes")]
    [InlineData("--correction つうし=通信", "TEST_FRAME_CHECK", false, "posted voice_correction")]
    [InlineData("--late-reply 1", "TEST_LATE_REPLY", false, "posted local_agent_result")]
    [InlineData("--pc", "TEST_CORE_PC TEST_ONE_STAGE", false, "volume=45 live_volume=True text=\"模擬Museの返事です\"")]
    [InlineData("--pc", "TEST_CORE_PC TEST_TASK_TWO", false, "volume=45 live_volume=True text=\"受付です。\"")]
    [InlineData("--pc --first-unanswered", "TEST_FIRST_TIMEOUT", false, "left unanswered")]
    [InlineData("--pc --late-result 3", "TEST_TASK_TIMEOUT", false, "posted voice_reply waiting")]
    public void ConversationSwitchPasses(string museArgs, string switches, bool pcm, string logged) {
        string logs = Ui.Temp(), profile = Path.Combine(Ui.Temp(), "Muse"), output;
        var env = new Dictionary<string, string> { { "IRODORI", "off" }, { "STUB_LOG", logs }, { "MUSE_ARGS", "--reply 模擬Museの返事です --waiting 受付です。 " + museArgs } };
        // Each space-separated switch becomes its own variable set to "1". For example,
        // "TEST_CORE_PC TEST_ONE_STAGE" sets two variables.
        foreach (string name in switches.Split(' ')) env[name] = "1";
        var args = new List<string> { "--conversation-test", profile };
        if (pcm) {
            args.Add(Path.Combine(Ui.Temp(), "speech.pcm"));
            // Skipping 44 bytes drops the header of a plain PCM WAV file, leaving raw samples.
            // args[2] is the path added on the line above.
            File.WriteAllBytes(args[2], File.ReadAllBytes(Ui.Speech("how are you")).Skip(44).ToArray());
        }
        int code = Ui.Start(out output, env, args.ToArray());
        // The log is read before the exit code is checked, so a failing run reports both the
        // program output and muse.log.
        string log = File.ReadAllText(Path.Combine(logs, "muse.log"));
        Assert.True(code == 0, output + log);
        Assert.Contains(logged, log);
    }

    [Fact]
    public void WindowSendsTranscriptShowsReplyAndListensAgain() {
        string root = WindowTests.Home();
        using (var muse = new Muse(root, "")) {
            Window((window, state) => ReplyThenStop(window, state, "「how are you」ですね。"));
            // This runs after Window has returned, so the transcript must already be in the log
            // gathered from the Muse process.
            Assert.Contains("text=\"how are you\"", muse.Log);
        }
    }

    // No host runs: an utterance that got past the mute would end in Museに接続できません.
    [Fact]
    public void MuteDropsUtteranceInRecognitionUnmuteListensStopEnds() {
        WindowTests.Home();
        Window(async (window, state) => {
            Button mute = Ui.Get<Button>(window, "mute"), toggle = Ui.Get<Button>(window, "toggle");
            // Muting waits for 聞き取っています so that it lands while an utterance is being recognized,
            // not while the program is idle.
            await Ui.Until(() => state.Text == "聞き取っています", 30);
            mute.PerformClick();
            Assert.Equal("ミュート解除", mute.Text);
            await Ui.Until(() => state.Text == "ミュート中" && Ui.Get<Label>(window, "detail").Text == "この発話は送信していません。");
            mute.PerformClick();
            Assert.Equal("ミュート", mute.Text);
            await Ui.Until(() => state.Text == "聞いています");
            // Pressing toggle must end the session at once: the state reads 会話を終了, the toggle
            // offers 会話をはじめる again and mute is disabled.
            toggle.PerformClick();
            Assert.Equal("会話を終了", state.Text);
            Assert.Equal("会話をはじめる", toggle.Text);
            Assert.False(mute.Enabled);
        });
    }

    [Fact]
    public void PcRouteLogsBothStagesAndLiveVolumeReachesHost() {
        string root = WindowTests.Home();
        using (var muse = new Muse(root, "--pc --waiting 受付です。")) {
            Window(async (window, state) => {
                // Two-stage is switched on right after the session starts, and the test then waits
                // for the 受付 reply to be playing.
                Ui.Get<CheckBox>(window, "twoStageSetting").Checked = true;
                await Ui.Until(() => state.Text == "受付の返答を再生中", 60);
                Ui.Get<TrackBar>(window, "playbackVolume").Value = 60;
                await ReplyThenStop(window, state, "Muse（結果）\u3000「how are you」ですね。");
                Assert.Contains("Muse（受付）\u3000受付です。", Ui.Get<TextBox>(window, "conversation").Text);
            });
            Assert.Contains("two_stage: yes", muse.Log);
            Assert.Matches("pc_volume [0-9a-f]{32} 60", muse.Log);
        }
    }

    [Fact]
    public void StoppedHostShowsCannotConnect() {
        string root = WindowTests.Home();
        // The constructor waits for stage.port, so the port file exists before the process is
        // killed.
        new Muse(root, "").Dispose(); // leaves its token and the port nobody listens on any more
        Window(async (window, state) => {
            await Ui.Until(() => state.Text == "Museに接続できません", 60);
            Assert.Equal("会話をはじめる", Ui.Get<Button>(window, "toggle").Text);
        });
    }

    [Fact]
    public void LexiconStagesCorrectionsMuseSent() {
        string root = WindowTests.Home();
        var rows = new List<string>();
        using (new Muse(root, "--correction how=Howdy")) Window(async (window, state) => {
            await ReplyThenStop(window, state, "ですね。");
            Ui.OnDialog("音声設定", settings => {
                Ui.OnDialog("補正登録単語", lexicon => {
                    Ui.OnDialog("補正登録単語", box => box.Close()); // the message box over the editor
                    Ui.Find<Button>(lexicon, "Museの修正候補：1件").PerformClick();
                    foreach (DataGridViewRow row in Ui.Tree(lexicon).OfType<DataGridView>().First().Rows)
                        if (!row.IsNewRow) rows.Add(string.Join("|", row.Cells.Cast<DataGridViewCell>().Select(c => c.Value)));
                    lexicon.Close(); settings.Close();
                });
                Ui.Find<Button>(settings, "単語登録").PerformClick();
            });
            Ui.Find<Button>(window, "音声設定").PerformClick();
        });
        Assert.Equal(new[] { "Howdy||how" }, rows);
    }

    [Fact]
    public void VoiceBodyDropsWaveformThenTraitsOverSizeCaps() {
        var traits = new { duration_ms = 1200, longest_quiet_gap_ms = 60 };
        // The text is made of ASCII 'a' characters, so each text character adds exactly one
        // character to the JSON. That lets bare and with be subtracted to hit exact lengths.
        Func<int, int, string> json = (text, image) => Wire.VoiceBody("a", new string('a', text), DateTimeOffset.UtcNow, traits, image < 0 ? null : new byte[image], true, true);
        Func<int, int, string> keys = (text, image) => string.Join(" ", Wire.Obj(json(text, image)).Keys.Where(k => k.StartsWith("voice_") || k.StartsWith("play") || k == "two_stage"));
        int bare = json(0, -1).Length, with = json(0, 300).Length;
        // A 2048-byte image keeps voice_waveform and 2049 bytes drops it. Around a 300-byte image,
        // 7800 characters keep it and 7801 drop it. Without the waveform, 7900 characters keep
        // voice_traits and 7901 drop it. Across all these cases the text itself is never cut.
        Assert.Equal("playback two_stage voice_traits voice_waveform", keys(0, 2048));
        Assert.Equal("playback two_stage voice_traits", keys(0, 2049));
        Assert.Equal("playback two_stage voice_traits voice_waveform", keys(7800 - with, 300)); // exactly 7800
        Assert.Equal("playback two_stage voice_traits", keys(7801 - with, 300));
        Assert.Equal("playback two_stage voice_traits", keys(7900 - bare, 300));  // exactly 7900 without the waveform
        Assert.Equal("playback two_stage", keys(7901 - bare, 300));
        Assert.Equal(7901 - bare, Wire.Str(Wire.Obj(json(7901 - bare, 300)), "text").Length);
        // With false as the sixth argument, the body has neither playback nor two_stage.
        Assert.Equal("", string.Join(" ", Wire.Obj(Wire.VoiceBody("a", "x", DateTimeOffset.UtcNow, null, null, false, true)).Keys.Where(k => k.StartsWith("play") || k == "two_stage")));
    }

    /// <summary>
    /// A string body is stored unchanged, so malformed JSON such as "{not json" can be placed on
    /// the shelf; any other body is encoded first.
    /// </summary>
    static object Item(string dir, object body, string at = "t0") {
        return new Dictionary<string, object> { { "dir", dir }, { "body", body as string ?? Wire.Encode(body) }, { "at", at } };
    }
    static Dictionary<string, object> Shelf(IEnumerable<object> items) { return new Dictionary<string, object> { { "items", items.ToList() } }; }

    [Fact]
    public void ResultsKeepOnlyReplyKindsOutForThisId() {
        string P = Wire.Protocol, id = Guid.NewGuid().ToString("N");
        Func<string, object> o = kind => Item("out", new { protocol = P, id, kind });
        var items = new[] {
            o("ack"), Item("in", new { protocol = P, id, kind = "ack" }), Item("out", new { protocol = P, id = "other", kind = "ack" }),
            Item("out", new { protocol = "other", id, kind = "ack" }), o("voice_correction"), Item("out", new { protocol = P, id, kind = "ack", pad = new string('x', 8000) }),
            Item("out", "{not json"), Item("out", "[1]"), Item("out", new { protocol = P, id, kind = "voice_reply" }, null),
            o("local_agent_result"), o("voice_clip"), o("voice_capability"),
        };
        var kept = Wire.Results(Shelf(items), id).ToArray();
        // Kept are only this id's outgoing items with this protocol. Dropped are the incoming
        // item, the other id, the other protocol, voice_correction, the ack padded with 8000
        // characters, the non-JSON body and the array body.
        Assert.Equal(new[] { "ack", "voice_reply", "local_agent_result", "voice_clip", "voice_capability" }, kept.Select(k => Wire.Str(k, "kind")));
        // The voice_reply item was built with a null at, and its _shelf_at comes back as "".
        Assert.Equal(new[] { "t0", "" }, kept.Take(2).Select(k => k["_shelf_at"]));
        // With 501 items, or a shelf without items, nothing throws until the results are
        // enumerated; enumeration then throws InvalidDataException.
        var full = Wire.Results(Shelf(Enumerable.Repeat(items[0], 501)), id); // lazy: throws when read
        Assert.Throws<InvalidDataException>(() => full.ToArray());
        Assert.Throws<InvalidDataException>(() => Wire.Results(new Dictionary<string, object>(), id).ToArray());
    }

    [Fact]
    public void FromShelfKeepsPairsFoundInTheirOwnFeedbackRequest() {
        string a = Guid.NewGuid().ToString("N"), b = Guid.NewGuid().ToString("N"), c = Guid.NewGuid().ToString("N"), upper = a.ToUpperInvariant();
        Func<string, string, object> ask = (dir, id) => Item(dir, Wire.VoiceBody(id, "つうしテスト", DateTimeOffset.UtcNow, null, null));
        Func<string, object[], object> pairs = (id, list) => Item("out", new { protocol = Wire.Protocol, id, kind = "voice_correction", corrections = list });
        Func<string, object[]> one = after => new object[] { new { before = "つうし", after } };
        var requests = new[] { ask("in", a), ask("in", upper), ask("out", c), Item("in", Wire.Encode(Wire.Request(b, "つうしテスト", DateTimeOffset.UtcNow))) }; // b asks no feedback
        var replies = new[] {
            pairs(a, new object[] { new { before = " つうし ", after = "通信" }, new { before = "無い語", after = "x" }, new { before = "テスト", after = "テスト" }, new { Before = "テスト", After = "試験" } }),
            pairs(a, one("通信")), pairs(b, one("b")), pairs(upper, one("upper")), pairs(c, one("c")),
            Item("in", new { protocol = Wire.Protocol, id = a, kind = "voice_correction", corrections = one("in") }),
        };
        // Only two pairs are kept from a's own feedback request. " つうし " is trimmed to つうし. The
        // pair with Before and After keys is kept. Dropped are a word absent from the text, a pair
        // that changes nothing and the repeated つうし=通信. Also dropped are pairs for b, which asked
        // no feedback; for c, whose request went out; for the uppercase id; and for the incoming
        // reply.
        Assert.Equal(new[] { "つうし=通信", "テスト=試験" }, Correction.FromShelf(Shelf(requests.Concat(replies))).Select(x => x.Before + "=" + x.After));
        // With 500 copies of a's request ahead of the replies, FromShelf returns nothing rather
        // than throwing.
        Assert.Empty(Correction.FromShelf(Shelf(Enumerable.Repeat(requests[0], 500).Concat(replies))));
    }
}
