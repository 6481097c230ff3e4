// The main window, the settings dialog, the sound check and the switches that need no other host,
// run as the program runs them: the window in this process on the winmm stand-in, the switches
// through stubs/start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class WindowTests {
    /// <summary>
    /// A fresh profile folder for the window; its settings live in root/UchinokoVoiceDialogue.
    /// </summary>
    internal static string Home() {
        // The variable names a Muse subfolder of root, which is not created here. Callers use the
        // returned root to find or write the settings folder beside it.
        string root = Ui.Temp();
        Environment.SetEnvironmentVariable("UCHINOKO_HOME", Path.Combine(root, "Muse"));
        return root;
    }

    /// <summary>
    /// The 44 skipped bytes are the canonical WAV header. Each sample is little-endian 16-bit, so
    /// bytes 0x00, 0xC0 give 0xC000, which the short cast reads as -16384. An odd trailing byte is
    /// dropped.
    /// </summary>
    internal static short[] Samples(string wav, int skip = 44) {
        byte[] b = File.ReadAllBytes(wav);
        return Enumerable.Range(0, (b.Length - skip) / 2).Select(i => (short)(b[skip + 2 * i] | b[skip + 2 * i + 1] << 8)).ToArray();
    }

    [Fact]
    public void WindowSaysReadyOnlyWithModelAndTranscriber() {
        Home();
        string settings = Path.Combine(Ui.App, "dialogue.settings.json");
        Ui.Run(async () => {
            // With no settings file the window reports it is ready.
            using (var window = new Dialogue()) Assert.Equal("準備完了", Ui.Get<Label>(window, "state").Text);
            // A settings file beside the program that names a model which does not exist turns the
            // state label into the transcriber-setup message.
            File.WriteAllText(settings, "{\"whisper_model\": \"missing-model.bin\"}");
            // The finally deletes the file so later tests start without it.
            try { using (var window = new Dialogue()) Assert.Equal("音声認識の設定が必要", Ui.Get<Label>(window, "state").Text); }
            finally { File.Delete(settings); }
            await System.Threading.Tasks.Task.Yield();
        });
    }

    [Fact]
    public void SettingsDialogSavesWhenClosedAndReloads() {
        string root = Home();
        Ui.Run(async () => {
            using (var window = new Dialogue()) {
                window.Show();
                int end = 0;
                // The handler runs inside the dialog's own message loop, which starts when the
                // button is clicked further down.
                Ui.OnDialog("音声設定", form => {
                    var devices = Ui.Get<ComboBox>(window, "devices");
                    // The devices combo box is a field of the window but is hosted on the dialog
                    // form.
                    Assert.Same(form, devices.FindForm());
                    Assert.Equal("Stub Microphone", devices.Text);
                    Ui.Find<Button>(form, "出力設定").PerformClick();
                    var timing = Ui.Get<TrackBar>(window, "timing");
                    // A value of 30 is expected back as end_ms 1500 in the saved file.
                    timing.Value = end = 30;
                    Ui.Get<CheckBox>(window, "twoStageSetting").Checked = true;
                    Ui.Find<Button>(form, "閉じる").PerformClick();
                });
                Ui.Find<Button>(window, "音声設定").PerformClick();
                // The file is read only after the click returns, that is after the dialog has
                // closed, which is when it is saved.
                var saved = Wire.Obj(File.ReadAllText(Path.Combine(root, "UchinokoVoiceDialogue", "audio-settings.json")));
                Assert.Equal(1500, saved["end_ms"]);
                Assert.Equal(true, saved["two_stage"]);
                using (var next = new Dialogue()) Assert.Equal(end, Ui.Get<TrackBar>(next, "timing").Value);
            }
            await System.Threading.Tasks.Task.Yield();
        });
    }

    [Fact]
    public void CorruptSettingsFileKeepsOnlyItsOwnDefaults() {
        string dir = Path.Combine(Home(), "UchinokoVoiceDialogue");
        Directory.CreateDirectory(dir);
        var good = new Dictionary<string, string> {
            { "audio-settings.json", "{\"end_ms\": 1500}" },
            { "display-settings.json", "{\"avatar_name\": \"Mina\"}" },
            { "muse-corrections.json", "[{\"before\": \"how\", \"after\": \"Howdy\"}]" } };
        Ui.Run(async () => {
            foreach (string corrupt in good.Keys) {
                // Each pass rewrites all three files with exactly one of them corrupted, so every
                // default is checked against two files that still load.
                foreach (var file in good) File.WriteAllText(Path.Combine(dir, file.Key), file.Key == corrupt ? "this is not json {" : file.Value);
                using (var window = new Dialogue()) {
                    // A corrupt audio file gives the default 18; otherwise end_ms 1500 loads as
                    // 30.
                    Assert.Equal(corrupt == "audio-settings.json" ? 18 : 30, Ui.Get<TrackBar>(window, "timing").Value);
                    Assert.Equal(corrupt == "display-settings.json" ? "" : "Mina", Ui.Get<string>(window, "avatarName"));
                    Assert.Equal(corrupt == "muse-corrections.json" ? 0 : 1, Ui.Get<List<Correction>>(window, "corrections").Count);
                }
            }
            await System.Threading.Tasks.Task.Yield();
        });
    }

    [Fact]
    public void WithoutMicrophoneTheWindowOpensAndRefusesToListen() {
        Home();
        Environment.SetEnvironmentVariable("WINMM_STUB_INPUT", Path.Combine(Ui.Temp(), "missing.wav"));
        Ui.Run(async () => {
            using (var window = new Dialogue()) {
                window.Show();
                Assert.Equal(-1, Ui.Get<ComboBox>(window, "devices").SelectedIndex);
                Ui.Find<Button>(window, "会話をはじめる").PerformClick();
                await Ui.Until(() => Ui.Get<Label>(window, "state").Text == "マイクを使えません");
                Ui.OnDialog("音声設定", settings => {
                    Ui.Find<Button>(settings, "音声チェック").PerformClick();
                    // Clicking the sound check opens no further visible form, so the settings
                    // dialog is the only one besides the window.
                    Assert.Equal(1, Application.OpenForms.Cast<Form>().Count(f => f.Visible && f != window));
                    settings.Close();
                });
                Ui.Find<Button>(window, "音声設定").PerformClick();
            }
        });
    }

    [Fact]
    public void SoundCheckRecordsAndPlaysBackAtPlaybackGain() {
        Home();
        string input = Ui.Speech("testing the microphone one two three"), output = Ui.Temp();
        Environment.SetEnvironmentVariable("WINMM_STUB_INPUT", input);
        Environment.SetEnvironmentVariable("WINMM_STUB_OUTPUT", output);
        string result = null;
        Ui.Run(async () => {
            using (var window = new Dialogue()) {
                window.Show();
                // Playback at 50 halves each sample, which the loop at the end checks.
                Ui.Get<TrackBar>(window, "playbackVolume").Value = 50;
                Ui.OnDialog("音声設定", settings => {
                    // This is registered before the sound-check click below, so it fires inside
                    // the nested dialog's loop. It is async so it can wait up to 30 seconds for
                    // the result label.
                    Ui.OnDialog("音声チェック", async check => {
                        var label = Ui.Tree(check).OfType<Label>().First(l => l.Text.StartsWith("話しながら"));
                        Ui.Find<Button>(check, "3秒録音して再生").PerformClick();
                        await Ui.Until(() => label.Text.StartsWith("最大レベル"), 30);
                        result = label.Text; check.Close(); settings.Close();
                    });
                    Ui.Find<Button>(settings, "音声チェック").PerformClick();
                });
                Ui.Find<Button>(window, "音声設定").PerformClick();
            }
            await System.Threading.Tasks.Task.Yield();
        }, 60);
        Assert.Contains("ちょうどよい音量です", result);
        short[] heard = Samples(input), played = Samples(Path.Combine(output, "play-0001.wav"));
        // Three seconds at the default 16000 Hz of Speech is 48000 samples.
        Assert.Equal(48000, played.Length);
        // Scaling uses integer division: a heard sample of 1001 plays as 500 and -1001 as -500.
        // Samples past the end of the speech must be silent.
        for (int i = 0; i < played.Length; i++) Assert.Equal(i < heard.Length ? (short)(heard[i] * 50 / 100) : (short)0, played[i]);
    }

    [Theory]
    [InlineData("--self-test")]
    [InlineData("--enrollment-test")]
    [InlineData("--extras-test", "/usr/bin/ffmpeg")]
    [InlineData("--main-volume-test")]
    [InlineData("--avatar-name-test")]
    public void SwitchPasses(params string[] args) {
        string output;
        // MUSE and IRODORI are switched off, and each run gets its own home folder.
        var env = new Dictionary<string, string> { { "MUSE", "off" }, { "IRODORI", "off" }, { "UCHINOKO_HOME", Path.Combine(Ui.Temp(), "Muse") } };
        // The combined output and error text becomes the failure message.
        Assert.True(Ui.Start(out output, env, args) == 0, output);
    }

    /// <summary>
    /// What --render-sample and --ui-test check after ValidateLayout, which Mono's fixed ComboBox
    /// height stops (see README).
    /// </summary>
    [Fact]
    public void SettingsVolumeAndSoundCheckLayoutsHold() {
        Home();
        string png = Path.Combine(Ui.Temp(), "voice-soundcheck.png");
        Ui.Run(async () => {
            using (var window = new Dialogue()) {
                window.CreateControl(); window.PerformLayout();
                window.VerifyAudioSettings(); window.VerifyMainVolume(false);
            }
            SoundCheck.VerifyUi(png);
            await System.Threading.Tasks.Task.Yield();
        });
        // The sound-check check must have written a non-empty image.
        Assert.True(new FileInfo(png).Length > 0);
    }

    [Fact]
    public void CaptureDeviceFallsBackTo48kHzAndNamesDevices() {
        // Speech is recorded at 48 kHz so the capture path has to resample it.
        string input = Ui.Speech("forty eight kilohertz", 48000);
        Environment.SetEnvironmentVariable("WINMM_STUB_INPUT", input);
        Assert.Equal(new[] { "Stub Microphone" }, PcmInput.Devices().Select(d => d.Name));
        Assert.Equal("Stub Speaker", SystemAudio.DefaultName(DataFlow.Render));
        Assert.Equal("Stub Microphone", SystemAudio.DefaultName(DataFlow.Capture));
        short[] heard = Samples(input);
        var frames = new List<byte>();
        using (var mic = new PcmInput(0)) {
            // Right after opening, no frame is ready yet and Read returns null.
            Assert.Null(mic.Read());
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Reads 25 frames of 640 bytes (320 samples each) or stops after five seconds. A null
            // read means nothing is ready, so the loop sleeps briefly.
            while (frames.Count < 640 * 25 && clock.Elapsed.TotalSeconds < 5) { var f = mic.Read(); if (f == null) System.Threading.Thread.Sleep(5); else { Assert.Equal(640, f.Length); frames.AddRange(f); } }
        }
        var pcm = frames.ToArray();
        // Each captured sample is the truncated mean of three 48 kHz samples: 30, 31 and 35 give
        // 96 / 3 = 32.
        for (int i = 0; i < pcm.Length / 2; i++)
            Assert.Equal((heard[3 * i] + heard[3 * i + 1] + heard[3 * i + 2]) / 3, (short)(pcm[2 * i] | pcm[2 * i + 1] << 8));
    }

    [Fact]
    public void PlotMeasuresEachFramePeakAndClears() {
        var plot = new AudioPlot();
        // Bytes 10 and 11 form sample 5, so the peak is 16384 / 32768 = 0.5.
        var frame = new byte[640]; frame[10] = 0x00; frame[11] = 0xC0; // -16384
        plot.Feed(frame);
        Assert.Equal(.5, plot.MeasuredPeak, 3);
        // A silent frame drops the peak to zero, so the peak is measured per frame rather than
        // kept as a running maximum.
        plot.Feed(new byte[640]);
        Assert.Equal(0, plot.MeasuredPeak);
        // Setting the microphone-off state clears a peak that a frame has just set.
        plot.Feed(frame); plot.SetState("マイク OFF", true);
        Assert.Equal(0, plot.MeasuredPeak);
    }
}
