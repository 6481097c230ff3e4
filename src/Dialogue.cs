/*
 * Runs a hands-free voice conversation window: a 20 ms Forms timer reads microphone frames,
 * optionally sends them through the speaker worker's isolation stream, and feeds them to VoiceGate
 * until it returns one finished utterance. RunTurn then optionally verifies the speaker,
 * transcribes the WAV with whisper-cli or the FFmpeg whisper filter, and applies lexicon
 * replacements. It posts the text to the local shelf service and polls that shelf until playback
 * is confirmed, either as remote clips or as audio generated and played on this PC. The fields
 * turn, session, muted, micEpoch and safeToResume are shared by all these steps and decide when
 * the microphone may reopen. Settings, vocabulary, corrections, avatar name and gains are stored
 * as small JSON files that are written through a temporary file and then swapped in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Main window and the whole turn engine in one class. Every event handler and await continuation
/// here resumes on the Windows Forms UI thread, so the shared flags below are read and written
/// without locks. Only the work wrapped in Task.Run runs off that thread, and its results are
/// checked against micEpoch or the turn token before use.
/// </summary>
internal sealed class Dialogue : Form
{
    private readonly Label state = new Label();
    private readonly Label detail = new Label();
    private readonly Label last = new Label();
    private readonly Label diag = new Label();
    private readonly AudioPlot plot = new AudioPlot();
    /// <summary>
    /// Conversation log shown in the right-hand text box, oldest first; RenderHistory rebuilds the
    /// whole text from this list after every change to a TurnLine.
    /// </summary>
    private readonly List<TurnLine> history = new List<TurnLine>();
    private const int HistoryLimit = 40;
    private const int AvatarNameLimit = 40;
    private string avatarName = "";
    /// <summary>
    /// MaxLength stops typing past the limit, but the text can still be set from code, so
    /// RegisterAvatarName validates it again before saving.
    /// </summary>
    private readonly TextBox avatarInput = new TextBox { AccessibleName = "うちのこ名", MaxLength = AvatarNameLimit, Anchor = AnchorStyles.Left | AnchorStyles.Right };
    private readonly Button avatarSave = new Button { Text = "登録", AutoSize = true, Anchor = AnchorStyles.Right };
    private readonly Label avatarStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Soft, AccessibleName = "うちのこ名の登録結果" };
    private readonly TextBox conversation = new TextBox { ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill, BackColor = Color.FromArgb(29, 36, 55), ForeColor = Color.FromArgb(235, 240, 250), AccessibleName = "会話ログ" };
    /// <summary>
    /// Loaded from the v2 profile file, or from the v1 file as a fallback; null means no voice is
    /// registered and turns are not filtered by speaker.
    /// </summary>
    private SpeakerProfile voiceProfile;
    /// <summary>
    /// Set when a profile file exists but cannot be read; Start refuses to open a session while it
    /// is set, so utterances are never sent unfiltered by accident.
    /// </summary>
    private bool speakerProfileError;
    private readonly Button toggle = new Button();
    private readonly Button mute = new Button { Text = "ミュート", Enabled = false };
    private readonly Button check = new Button { Text = "音声チェック" };
    private readonly Button outputs = new Button { Text = "出力設定" };
    private readonly ComboBox devices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "入力マイク" };
    private readonly Button enroll = new Button { Text = "自分の声を登録" };
    private readonly CheckBox speakerOnly = new CheckBox { Text = "登録した声だけを受け付ける", AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Separate worker driven by op dictionaries ("embed", "verify", "vx_start", "vx_push");
    /// Installed and IsolationInstalled decide whether enrolment, verification and isolation are
    /// offered.
    /// </summary>
    private readonly SpeakerWorker speakerWorker = new SpeakerWorker();
    private string speakerPath = "";
    private string legacySpeakerPath = "";
    /// <summary>
    /// Raw scaled mic bytes collected during isolation until at least 2560 bytes (four 640-byte
    /// frames) are ready for one vx_push call; CloseMic clears it so no audio carries over into the
    /// next capture.
    /// </summary>
    private readonly List<byte> isolationFrames = new List<byte>(12000);
    private readonly CheckBox twoStageSetting = new CheckBox { Text = "調べ物の受付と結果を別々に話す", Dock = DockStyle.Fill };
    private readonly ToolTip audioTips = new ToolTip();
    /// <summary>
    /// Re-entrancy guard: the timer keeps firing every 20 ms while PumpOnce is awaiting, and this
    /// flag makes those extra ticks return at once.
    /// </summary>
    private bool pumping;
    /// <summary>
    /// Incremented by every CloseMic; PumpOnce captures it before an await and drops its results if
    /// the value changed, which discards worker replies that arrive after a mute, a stop or a
    /// close.
    /// </summary>
    private int micEpoch;
    /// <summary>
    /// Time of the last frame read; if no frame arrives for more than 2 seconds the session is
    /// stopped as a lost microphone.
    /// </summary>
    private DateTime lastFrame;
    /// <summary>
    /// firstFrame and hasSignal make the "mic_frames" and "mic_signal" timing entries appear only
    /// once per opened microphone.
    /// </summary>
    private bool firstFrame;
    private bool hasSignal;
    private readonly Label output = new Label { AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Fingerprint of the last shelf item already merged, so CollectCorrections skips parsing when
    /// the shelf has not changed between polls.
    /// </summary>
    private string correctionShelfStamp;
    /// <summary>
    /// One of idle, recognizing, connection, local_check, waiting, local_wait, local_generate,
    /// local_play or task_wait; ToggleMute and the RunTurn error handlers read it to choose a
    /// cancellation or a message.
    /// </summary>
    private string phase = "idle";
    /// <summary>
    /// Random ID written to the timing log for session-level events (start, stop, mic open,
    /// errors), separate from the per-turn IDs.
    /// </summary>
    private string monitorId = "";
    private LocalVoice localVoice = new LocalVoice();
    private bool localVoiceConfigError;
    /// <summary>
    /// Becomes true after the first successful localVoice.Check in a session and is reset by Start,
    /// so the local voice service is probed once per session.
    /// </summary>
    private bool localReady;
    private const string WaitLabel = "⏳\uFE0F返答待ち";
    private const string ResidentTip = "常住が寝ている可能性があります。museに確認してください";
    private readonly TrackBar timing = new TrackBar();
    private readonly TrackBar sensitivity = new TrackBar();
    private readonly Button words = new Button { Text = "単語登録" };
    /// <summary>
    /// User vocabulary applied to each transcript by SpeechWord.Apply; EditLexicon replaces the
    /// whole array after a successful save.
    /// </summary>
    private SpeechWord[] lexicon = new SpeechWord[0];
    private readonly Button settings = new Button { Text = "音声設定" };
    private readonly CheckBox waveShare = new CheckBox { Text = "発話の波形画像をMuseへ添える（WebP）", Dock = DockStyle.Fill, AutoSize = false };
    /// <summary>
    /// Correction pairs gathered from the shelf or a file, de-duplicated by Before and After and
    /// capped at 100 (the oldest is dropped first).
    /// </summary>
    private readonly List<Correction> corrections = new List<Correction>();
    private Form audioSettings;
    private TrackBar micVolume, playbackVolume;
    private int micGain = 100, voiceGain = 100;
    /// <summary>
    /// Set by any gain slider move; gainSave restarts its 300 ms interval on each move, so a drag
    /// writes the settings file once after the slider settles, and on form closing.
    /// </summary>
    private bool gainDirty;
    private readonly System.Windows.Forms.Timer gainSave = new System.Windows.Forms.Timer { Interval = 300 };
    /// <summary>
    /// 20 ms matches one 640-byte frame of 16-bit mono at 16 kHz (320 samples), the frame size used
    /// throughout.
    /// </summary>
    private readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 20 };
    private readonly VoiceGate gate = new VoiceGate();
    private string profile;
    private string sttExe;
    private string sttModel;
    private string ffmpeg;
    private PcmInput input;
    /// <summary>
    /// When set, this delegate replaces Transcribe in RunTurn; ConversationFixture sets it to drive
    /// turns without a real recogniser.
    /// </summary>
    private Func<string, CancellationToken, string> testSpeech;
    /// <summary>
    /// Fixture mode skips speaker verification, timing logs, corrections persistence and real
    /// playback, and it unlocks environment-variable switches in RunTurn and PlayLocalTurn.
    /// </summary>
    private bool fixture;
    private int fixturePlayed;
    /// <summary>
    /// Non-null while a turn runs and owned by RunTurn, which disposes it and nulls it in its
    /// finally block; Pump, Start, UpdateButtons and OpenAudioSettings all treat non-null as busy.
    /// </summary>
    private CancellationTokenSource turn;
    private bool session;
    private bool closing;
    /// <summary>
    /// Cleared just before a request is sent and set again only when playback is confirmed
    /// finished, so Start refuses a new session while an earlier reply may still be playing.
    /// </summary>
    private bool safeToResume = true;
    /// <summary>
    /// Earliest time the microphone may reopen: 250 ms after a settled turn, 1200 ms after any
    /// other ending.
    /// </summary>
    private DateTimeOffset nextCapture;
    private static readonly Color Bg = Color.FromArgb(19, 24, 39);
    private static readonly Color PanelBg = Color.FromArgb(29, 36, 55);
    private static readonly Color Ink = Color.FromArgb(235, 240, 250);
    private static readonly Color Soft = Color.FromArgb(162, 177, 204);
    private static readonly Color Accent = Color.FromArgb(164, 210, 248);
    private static readonly Color Green = Color.FromArgb(126, 214, 185);
    private static readonly Color Amber = Color.FromArgb(250, 191, 130);

    /// <summary>
    /// One exchange in the log: the user's text, an optional acknowledgement (WaitingReply) for
    /// two-stage replies, the final Reply, and a status Note shown under them.
    /// </summary>
    private sealed class TurnLine
    {
        public string Id;
        public string User;
        public string Reply;
        public string WaitingReply;
        public DateTimeOffset SentAt;
        public string Note;
    }

    /// <summary>
    /// Builds the window and resolves paths before any control is wired. The profile directory is
    /// the per-user application data folder, overridden by the UCHINOKO_HOME variable and then by
    /// "muse_profile" in dialogue.settings.json next to the executable. Audio, vocabulary,
    /// corrections and display settings live in a sibling folder of that profile, so the order of
    /// the profile overrides decides where everything is read and saved.
    /// </summary>
    public Dialogue()
    {
        Text = "うちのこ音声対話 0.3.9";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new Size(1030, 679);
        MinimumSize = new Size(970, 640);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Yu Gothic UI", 10F);
        BackColor = Bg;
        ForeColor = Ink;
        Padding = new Padding(22);
        profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UchinokoMuseWindows-NativeFx48AstraR5");
        string envProfile = Environment.GetEnvironmentVariable("UCHINOKO_HOME");
        if (!string.IsNullOrWhiteSpace(envProfile)) profile = envProfile;
        string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dialogue.settings.json");
        sttModel = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ggml-small-q5_1.bin");
        if (File.Exists(settingsPath))
        {
            IDictionary<string, object> settings = Wire.Obj(File.ReadAllText(settingsPath));
            if (Wire.Str(settings, "muse_profile") != "") profile = Wire.Str(settings, "muse_profile");
            // Tool paths go through ConfiguredTool, which expands environment variables and
            // anchors relative paths at the application folder; a relative model path is anchored
            // the same way on the next lines.
            sttExe = ConfiguredTool(Wire.Str(settings, "whisper_exe"));
            ffmpeg = ConfiguredTool(Wire.Str(settings, "ffmpeg_exe"));
            if (Wire.Str(settings, "whisper_model") != "") sttModel = Wire.Str(settings, "whisper_model");
            if (!string.IsNullOrWhiteSpace(sttModel) && !Path.IsPathRooted(sttModel)) sttModel = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sttModel);
        }
        // Default tool names are used only when neither configured tool exists; if either one is
        // present the configured pair is kept as it is.
        if (!File.Exists(sttExe) && !File.Exists(ffmpeg))
        {
            sttExe = ConfiguredTool("whisper-cli.exe");
            ffmpeg = ConfiguredTool("ffmpeg.exe");
        }
        TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 11, BackColor = Bg };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Zero in this list marks the one stretching row (index 2, the waveform plot); every other
        // row has a fixed pixel height, and row 1 (the title) is switched to AutoSize just below
        // so a large font is not clipped.
        foreach (float height in new[] { 26F, 40F, 0F, 1F, 40F, 37F, 54F, 72F, 1F, 39F, 32F })
            root.RowStyles.Add(new RowStyle(height == 0F ? SizeType.Percent : SizeType.Absolute, height == 0F ? 100 : height));
        root.RowStyles[1].SizeType = SizeType.AutoSize;

        Label eyebrow = new Label { Text = "UCHINOKO  /  VOICE", ForeColor = Accent, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Dock = DockStyle.Fill };
        Label title = new Label { Text = "うちのこ音声対話", Font = new Font(Font.FontFamily, 20F, FontStyle.Bold), AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, 0, 0, 5) };
        root.Controls.Add(eyebrow, 0, 0); root.Controls.Add(title, 0, 1);
        TableLayoutPanel devicePanel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 2 };
        devicePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        devicePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        for (int i = 0; i < 4; i++) devicePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
        foreach (Control c in new Control[] { devices, output, check, outputs, enroll, speakerOnly, words }) c.Dock = DockStyle.Fill;
        output.ForeColor = Soft;
        audioTips.SetToolTip(outputs, "Windowsの音声設定を開きます");
        foreach (Button button in new Button[] { check, outputs, enroll, words })
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(79, 103, 137);
            button.BackColor = PanelBg; button.ForeColor = Ink;
            button.Margin = new Padding(3, 2, 3, 2);
        }
        devicePanel.Controls.Add(devices, 0, 0); devicePanel.Controls.Add(check, 1, 0);
        devicePanel.Controls.Add(output, 0, 1); devicePanel.Controls.Add(outputs, 1, 1);
        devicePanel.Controls.Add(speakerOnly, 0, 2); devicePanel.Controls.Add(enroll, 1, 2);
        devicePanel.Controls.Add(SettingsLabel("固有名詞の聞き取り補正"), 0, 3);
        devicePanel.Controls.Add(words, 1, 3);
        root.Controls.Add(plot, 0, 2);
        RefreshDevices(false);
        // The v1 and v2 speaker profile files share one folder; v2 is written by enrolment and
        // read first.
        legacySpeakerPath = Path.Combine(Path.GetDirectoryName(profile), "UchinokoVoiceDialogue", "speaker-profile-v1.dpapi");
        speakerPath = Path.Combine(Path.GetDirectoryName(legacySpeakerPath), "speaker-profile-v2.dpapi");
        LoadSpeaker();

        state.Font = new Font(Font.FontFamily, 18F, FontStyle.Bold); state.TextAlign = ContentAlignment.MiddleCenter; state.Dock = DockStyle.Fill; state.AccessibleName = "対話状態";
        detail.ForeColor = Soft; detail.TextAlign = ContentAlignment.MiddleCenter; detail.Dock = DockStyle.Fill;
        root.Controls.Add(state, 0, 4); root.Controls.Add(detail, 0, 5);
        toggle.Text = "会話をはじめる"; toggle.Height = 43; toggle.Dock = DockStyle.Fill;
        toggle.FlatStyle = FlatStyle.Flat; toggle.FlatAppearance.BorderSize = 0; toggle.BackColor = Accent; toggle.ForeColor = Bg; toggle.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold);
        TableLayoutPanel controls = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 3 };
        controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        mute.Dock = DockStyle.Fill; mute.FlatStyle = FlatStyle.Flat; mute.FlatAppearance.BorderColor = PanelBg; mute.BackColor = PanelBg; mute.ForeColor = Ink;
        controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        settings.Dock = DockStyle.Fill; settings.FlatStyle = FlatStyle.Flat; settings.BackColor = PanelBg; settings.ForeColor = Ink;
        controls.Controls.Add(toggle, 0, 0); controls.Controls.Add(mute, 1, 0); controls.Controls.Add(settings, 2, 0);
        root.Controls.Add(controls, 0, 6);
        foreach (TrackBar bar in new[] { timing, sensitivity })
        {
            bar.Minimum = 0; bar.Maximum = 2; bar.TickFrequency = 1; bar.SmallChange = 1; bar.LargeChange = 1; bar.Dock = DockStyle.Fill;
        }
        // The end-of-speech slider counts 50 ms steps, so 6..60 means 300 to 3000 ms;
        // LoadAudioPrefs accepts only values in that range.
        timing.Minimum = 6; timing.Maximum = 60; timing.TickFrequency = 5; timing.LargeChange = 4;
        // These loads run before AddMainGain builds the gain sliders and before the ValueChanged
        // handlers below are attached, so the loaded values become initial slider values without
        // marking gains dirty.
        LoadLexicon();
        LoadCorrections();
        LoadAudioPrefs();
        LoadAvatarName();
        TableLayoutPanel levels = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 3, 0, 3), BackColor = PanelBg };
        levels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        levels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        micVolume = AddMainGain(levels, 0, "マイク音量", micGain, 200, v => micGain = v, "通話中のマイク入力に適用します。");
        playbackVolume = AddMainGain(levels, 1, "再生音量", voiceGain, 150, v => voiceGain = v, "PC内再生では再生中の声にも反映します。Windows全体の音量は変えません。");
        root.Controls.Add(levels, 0, 7);
        gainSave.Tick += (s, e) => SaveGainIfNeeded();
        // A corrupt local voice file leaves the default LocalVoice in place and sets the flag;
        // RunTurn then refuses PC playback until the settings are saved again.
        try { localVoice = LocalVoice.Load(LocalVoicePath); }
        catch (Exception) { localVoiceConfigError = true; }
        // The device panel is moved into the settings dialog here; the dialog is built once, kept
        // hidden and shown modally each time, and VerifyAudioSettings checks that those controls
        // now belong to it.
        audioSettings = MakeAudioSettings(devicePanel);
        settings.Click += (s, e) => OpenAudioSettings();

        last.Text = "認識された発話はここに表示されます（編集・送信操作は不要）"; last.ForeColor = Soft;
        last.BackColor = PanelBg; last.TextAlign = ContentAlignment.MiddleLeft;
        last.Padding = new Padding(9, 0, 7, 0);
        last.AutoEllipsis = true;
        last.Dock = DockStyle.Fill; root.Controls.Add(last, 0, 9);
        diag.ForeColor = Soft; diag.Dock = DockStyle.Fill; diag.TextAlign = ContentAlignment.BottomLeft;
        diag.Text = "待機中はマイクを使用しません。音声はPC内で文字起こしします。";
        diag.AutoEllipsis = true;
        root.Controls.Add(diag, 0, 10);
        TableLayoutPanel workspace = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Bg };
        workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 295));
        TableLayoutPanel logPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = new Padding(13, 0, 0, 0), Padding = new Padding(10), BackColor = PanelBg };
        logPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
        logPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        logPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        Label logTitle = new Label { Text = "会話ログ", Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 14F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        Label logHint = new Label { Text = "画面のログは閉じると消えます。Muse連携の発話・返答は本体の棚に最大500件残ります。", Dock = DockStyle.Fill, ForeColor = Soft };
        logPanel.Controls.Add(logTitle, 0, 0); logPanel.Controls.Add(conversation, 0, 1); logPanel.Controls.Add(logHint, 0, 2);
        workspace.Controls.Add(root, 0, 0); workspace.Controls.Add(logPanel, 1, 0);
        Controls.Add(workspace);
        RenderHistory();
        // Slider value times 50 gives milliseconds, and EndFrames turns that into a count of 20 ms
        // frames; for example 18 gives 900 ms and 45 frames.
        timing.ValueChanged += delegate { gate.SilenceFrames = EndFrames(timing.Value * 50); };
        // Slider index 0..2 chooses the gate's Factor; a higher index passes a smaller factor.
        sensitivity.ValueChanged += delegate { gate.Factor = new[] { 4.6, 3.2, 2.0 }[sensitivity.Value]; };
        toggle.Click += delegate { if (session) Stop(); else Start(); };
        mute.Click += delegate { ToggleMute(); };
        // The sound check uses the freshly listed input, the current Windows default output and
        // both current gains, and it is owned by the settings dialog that holds this button.
        check.Click += delegate { RefreshDevices(true); InputChoice device = SelectedInput; if (device == null) return; using (SoundCheck check = new SoundCheck(device.Id, device.Name, SystemAudio.DefaultName(DataFlow.Render), false, micGain, voiceGain)) check.ShowDialog(audioSettings); };
        // Enrolment needs the speaker worker; a profile is reloaded only when the enrolment dialog
        // returns OK.
        enroll.Click += delegate { if (!speakerWorker.Installed) { ShowState("話者照合の準備がありません", "候補版の話者照合コンポーネントを確認してください。", Amber); return; } InputChoice device = SelectedInput; if (device == null) return; using (VoiceEnrollment enrollment = new VoiceEnrollment(speakerWorker, device, speakerPath, micGain, legacySpeakerPath)) if (enrollment.ShowDialog(audioSettings) == DialogResult.OK) LoadSpeaker(); };
        words.Click += delegate { EditLexicon(); };
        outputs.Click += delegate { try { Process.Start(new ProcessStartInfo("ms-settings:sound") { UseShellExecute = true }); } catch { } };
        // Devices are refreshed on activation only while idle, because RefreshDevices rebuilds the
        // list and would disturb a running capture.
        Activated += delegate { if (!session && turn == null) RefreshDevices(true); };
        tick.Tick += async delegate { await Pump(); };
        FormClosing += delegate { SaveGainIfNeeded(); };
        // closing is set first so continuations still in flight skip UI updates; the speaker
        // worker is disposed on a pool thread so closing the window does not wait on it.
        FormClosed += delegate {
            closing = true; gainSave.Dispose(); tick.Stop(); CloseMic(); if (turn != null) turn.Cancel(); tick.Dispose(); audioSettings.Dispose(); audioTips.Dispose();
            Task.Run(() => speakerWorker.Dispose());
        };
        if (SpeechReady()) ShowState("準備完了", "はじめるを押して、そのまま話してください。", Accent);
        else ShowState("音声認識の設定が必要", "README.md の初回設定を確認してください。", Amber);
    }

    /// <summary>
    /// A model file is always required, plus either transcription tool.
    /// </summary>
    private bool SpeechReady() { return File.Exists(sttModel) && (File.Exists(sttExe) || File.Exists(ffmpeg)); }
    private string AudioDirectory() { return Path.Combine(Path.GetDirectoryName(profile), "UchinokoVoiceDialogue"); }
    /// <summary>
    /// Starts from 900 ms and the middle sensitivity, then overlays audio-settings.json. Gains are
    /// clamped to 0..200 and 0..150. A read or parse failure keeps the defaults, and the gate is
    /// set directly at the end because the slider handlers are not attached yet.
    /// </summary>
    private void LoadAudioPrefs()
    {
        int end = 900, sensitivity = 1;
        try
        {
            string path = Path.Combine(AudioDirectory(), "audio-settings.json");
            if (File.Exists(path))
            {
                IDictionary<string, object> raw = Wire.Obj(File.ReadAllText(path));
                int value;
                if (int.TryParse(Convert.ToString(Wire.Get(raw, "mic")), out value)) micGain = Math.Max(0, Math.Min(200, value));
                if (int.TryParse(Convert.ToString(Wire.Get(raw, "voice")), out value)) voiceGain = Math.Max(0, Math.Min(150, value));
                // The newer end_ms key wins if it is a multiple of 50 between 300 and 3000;
                // otherwise the older "end" index maps 0, 1, 2 to 650, 900, 1300 ms.
                if (int.TryParse(Convert.ToString(Wire.Get(raw, "end_ms")), out value) && value >= 300 && value <= 3000 && value % 50 == 0) end = value;
                else if (int.TryParse(Convert.ToString(Wire.Get(raw, "end")), out value) && value >= 0 && value < 3) end = new[] { 650, 900, 1300 }[value];
                if (int.TryParse(Convert.ToString(Wire.Get(raw, "sensitivity")), out value) && value >= 0 && value < 3) sensitivity = value;
                // Only a JSON boolean true turns these options on; a string or number leaves them
                // off.
                waveShare.Checked = object.Equals(Wire.Get(raw, "waveform_image"), true);
                twoStageSetting.Checked = object.Equals(Wire.Get(raw, "two_stage"), true);
            }
        }
        catch (IOException) { } catch (InvalidDataException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
        // Each accepted value divides evenly by 50 and gives 6..60, inside the slider range (650
        // gives 13).
        timing.Value = end / 50;
        this.sensitivity.Value = sensitivity;
        gate.SilenceFrames = EndFrames(end);
        gate.Factor = new[] { 4.6, 3.2, 2.0 }[sensitivity];
    }
    /// <summary>
    /// Writes a complete new file and swaps it in with File.Replace, or Move when no file exists
    /// yet, so a crash mid-write never leaves a truncated settings file; the finally block removes
    /// the temporary file if the swap did not happen. IO errors reach the caller.
    /// </summary>
    private void SaveAudioPrefs()
    {
        string directory = AudioDirectory();
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "audio-settings.json");
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, Wire.Encode(new
            {
                mic = micGain,
                voice = voiceGain,
                end_ms = timing.Value * 50,
                sensitivity = this.sensitivity.Value,
                waveform_image = waveShare.Checked,
                two_stage = twoStageSetting.Checked
            }));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private void LoadLexicon()
    {
        try
        {
            string path = Path.Combine(AudioDirectory(), "speech-words.json");
            // A JSON null gives an empty array rather than null, so later code can enumerate the
            // lexicon without checks.
            if (File.Exists(path)) lexicon = new JavaScriptSerializer().Deserialize<SpeechWord[]>(File.ReadAllText(path)) ?? new SpeechWord[0];
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) { }
    }
    private void LoadCorrections()
    {
        try
        {
            string path = Path.Combine(AudioDirectory(), "muse-corrections.json");
            // Files over 64 KiB are ignored, which bounds parsing work at startup.
            if (File.Exists(path) && new FileInfo(path).Length <= 65536) corrections.AddRange(Correction.ReadFile(path));
        }
        catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) { }
    }
    /// <summary>
    /// Called on every shelf poll. It merges new correction pairs from the shelf into the in-memory
    /// list and persists the list when anything was added. Any IO or parse error is swallowed so
    /// polling keeps running.
    /// </summary>
    private void CollectCorrections(IDictionary<string, object> shelf)
    {
        try
        {
            IList items = Wire.Get(shelf, "items") as IList;
            if (items == null || items.Count == 0) return;
            IDictionary<string, object> last = items[items.Count - 1] as IDictionary<string, object>;
            // Item count, time and body of the newest shelf item together act as a cheap change
            // marker; an identical marker means nothing new to merge.
            string stamp = items.Count + "|" + Wire.Str(last, "at") + "|" + Wire.Str(last, "body");
            if (stamp == correctionShelfStamp) return;
            correctionShelfStamp = stamp;
            Correction[] latest = Correction.FromShelf(shelf);
            bool changed = false;
            foreach (Correction entry in latest)
            {
                if (corrections.Any(x => x.Before == entry.Before && x.After == entry.After)) continue;
                corrections.Add(entry);
                // Keeps at most 100 entries by dropping the oldest each time one is added beyond
                // the cap.
                if (corrections.Count > 100) corrections.RemoveAt(0);
                changed = true;
            }
            // Unchanged lists and fixture runs skip the file write.
            if (!changed || fixture) return;
            string directory = AudioDirectory();
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "muse-corrections.json");
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, Wire.Encode(new { corrections }));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { File.Delete(temp); }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) { }
    }
    /// <summary>
    /// Modal grid editor for the vocabulary, with three columns: correct spelling, reading and
    /// common misrecognition. It can stage correction pairs from memory or from a JSON file, and it
    /// replaces the lexicon file and the in-memory array only after validation passes.
    /// </summary>
    private void EditLexicon()
    {
        using (Form form = new Form())
        {
            form.Text = "補正登録単語"; form.ClientSize = new Size(855, 425); form.MinimumSize = new Size(795, 405); form.StartPosition = FormStartPosition.CenterParent; form.ShowInTaskbar = false; form.Font = Font; form.Padding = new Padding(14);
            form.AutoScaleMode = AutoScaleMode.Dpi;
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "名前の正しい表記と、読みを登録します。よく出る誤変換があれば３列目へ。\n例：Luluna ／ ルルナ ／ ルナナ\u3000\u3000登録した表記はこのPCにだけ保存します。" }, 0, 0);
            DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersWidth = 30, MultiSelect = false, AllowUserToAddRows = true, AllowUserToDeleteRows = true };
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.Columns.Add("word", "正しい表記"); grid.Columns.Add("reading", "読み（任意）"); grid.Columns.Add("alias", "よく出る誤変換（任意）");
            foreach (SpeechWord word in lexicon.Where(x => x != null)) grid.Rows.Add(word.Word, word.Reading, word.Alias);
            layout.Controls.Add(grid, 0, 1);
            FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
            Button save = new Button { Text = "保存", AutoSize = true }, cancel = new Button { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel };
            Button delete = new Button { Text = "選択行を削除", AutoSize = true };
            buttons.Controls.AddRange(new Control[] { save, cancel, delete });
            layout.Controls.Add(buttons, 0, 2);
            form.CancelButton = cancel; form.Controls.Add(layout);
            Button open = new Button { Text = "修正ファイルを開く", AutoSize = true };
            buttons.Controls.Add(open);
            Button importMuse = new Button { Text = "Museの修正候補：" + corrections.Count + "件", AutoSize = true, Enabled = corrections.Count > 0 };
            buttons.Controls.Add(importMuse);
            // Adds correction pairs as rows, with After as the spelling and Before as the
            // misrecognition. A pair is skipped if its Before already appears, case-insensitively
            // after trimming, in any column of an existing row. Staging stops when the grid holds
            // 100 rows.
            Action<IEnumerable<Correction>> stage = entries =>
            {
                int added = 0;
                foreach (Correction entry in entries.Take(100))
                {
                    // Rows are re-read on every pass so pairs added earlier in this loop count
                    // toward both the duplicate check and the 100-row cap.
                    DataGridViewRow[] rows = grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).ToArray();
                    if (rows.Length >= 100) break;
                    if (!rows.Any(r => new[] { 0, 1, 2 }.Any(i => string.Equals(Convert.ToString(r.Cells[i].Value).Trim(), entry.Before, StringComparison.OrdinalIgnoreCase)))) { grid.Rows.Add(entry.After, "", entry.Before); added++; }
                }
                MessageBox.Show(form, added + "件を編集欄に追加しました。内容を見て「保存」で辞書に反映します。同じ元の語がある候補は追加しません。", "補正登録単語");
            };
            importMuse.Click += delegate { stage(corrections); };
            open.Click += delegate
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "単語修正ファイル (*.json)|*.json", CheckFileExists = true, RestoreDirectory = true })
                {
                    if (dialog.ShowDialog(form) != DialogResult.OK) return;
                    try { stage(Correction.ReadFile(dialog.FileName)); }
                    catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) { MessageBox.Show(form, "修正ファイルを読み込めません。JSON形式と修正前後の項目を確認してください。", "補正登録単語"); }
                }
            };
            delete.Click += delegate { DataGridViewRow row = grid.CurrentRow; if (row != null && !row.IsNewRow) grid.Rows.Remove(row); };
            save.Click += delegate
            {
                grid.EndEdit();
                // Rows with all three cells empty are dropped silently; any other row has to pass
                // every rule below.
                SpeechWord[] values = grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => new SpeechWord {
                    Word = Convert.ToString(r.Cells[0].Value).Trim(),
                    Reading = Convert.ToString(r.Cells[1].Value).Trim(),
                    Alias = Convert.ToString(r.Cells[2].Value).Trim()
                }).Where(w => w.Word != "" || w.Reading != "" || w.Alias != "").ToArray();
                // Rejects more than 100 rows, a row without a spelling, a row with neither reading
                // nor misrecognition, any cell over 80 characters or with control characters, and
                // sets SpeechWord.Valid refuses, which the dialog text says covers one reading or
                // misrecognition pointing to different spellings.
                if (values.Length > 100 || values.Any(w => w.Word == "" || (w.Reading == "" && w.Alias == "") || new[] { w.Word, w.Reading, w.Alias }.Any(t => t.Length > 80 || t.Any(char.IsControl))) || !SpeechWord.Valid(values))
                { MessageBox.Show(form, "正しい表記と、読みか誤変換を入力してください。同じ読みや誤変換から異なる表記には直せません（最大100件、各80文字）。", "単語登録"); return; }
                string directory = AudioDirectory(), path = Path.Combine(directory, "speech-words.json"), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    Directory.CreateDirectory(directory); File.WriteAllText(temp, Wire.Encode(values));
                    if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
                    // The array is replaced only after the file swap succeeds, so a failed save
                    // leaves the running lexicon unchanged.
                    lexicon = values; form.DialogResult = DialogResult.OK;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                { MessageBox.Show(form, "単語を保存できませんでした。", "単語登録"); }
                finally { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            };
            form.ShowDialog(audioSettings);
        }
    }
    /// <summary>
    /// Writes this turn's playback gain to a file named by the 32-character turn ID, for turns
    /// played outside this PC. It also prunes up to 20 files older than one day whose names are 32
    /// lowercase hex characters, so the folder stays bounded without touching other files.
    /// </summary>
    private void SaveTurnVolume(string id)
    {
        string directory = Path.Combine(AudioDirectory(), "voice-volume");
        Directory.CreateDirectory(directory);
        foreach (FileInfo stale in new DirectoryInfo(directory).EnumerateFiles("*.txt").Where(x => Path.GetFileNameWithoutExtension(x.Name).Length == 32 && Path.GetFileNameWithoutExtension(x.Name).All(c => "0123456789abcdef".Contains(c)) && x.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1)).Take(20))
        {
            try { stale.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        File.WriteAllText(Path.Combine(directory, id + ".txt"), voiceGain.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Ignored while a session or turn is active. The device list and avatar fields are refreshed
    /// before showing, and settings are saved after the dialog closes whichever way it was closed.
    /// </summary>
    private void OpenAudioSettings()
    {
        if (session || turn != null) return;
        RefreshDevices(true);
        avatarInput.Text = avatarName;
        avatarStatus.Text = "空欄で登録すると「Muse」に戻ります。";
        audioSettings.ShowDialog(this);
        try { SaveAudioPrefs(); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { ShowState("設定を保存できませんでした", "この起動中だけ変更が有効です。", Amber); }
    }
    /// <summary>
    /// Builds the settings dialog around the given device panel: end-of-speech slider, sensitivity,
    /// waveform option, local voice editor, avatar name and two-stage option. All controls stay
    /// alive with the form for later openings.
    /// </summary>
    private Form MakeAudioSettings(TableLayoutPanel audioBar)
    {
        Form form = new Form { Text = "音声設定", ClientSize = new Size(680, 625), MinimumSize = new Size(620, 665), AutoScaleMode = AutoScaleMode.Dpi, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, Font = new Font("Yu Gothic UI", 10F), BackColor = Bg, ForeColor = Ink, Padding = new Padding(14) };
        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 9 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 195));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (float height in new[] { 172F, 51F, 51F, 46F, 44F, 44F, 73F, 43F, 41F }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.Controls.Add(audioBar, 0, 0); layout.SetColumnSpan(audioBar, 2);
        timing.AccessibleName = "話し終わり";
        // Shows the slider as seconds, for example 18 × 0.05 = "0.90".
        Func<string> endLabel = () => "話し終わり：" + (timing.Value * 0.05).ToString("0.00", CultureInfo.InvariantCulture) + "秒";
        Label endText = SettingsLabel(endLabel());
        timing.ValueChanged += delegate { endText.Text = endLabel(); };
        layout.Controls.Add(endText, 0, 1); layout.Controls.Add(timing, 1, 1);
        AddChoiceRow(layout, 2, "話し終わり感度", sensitivity, new[] { "弱め", "標準", "強め" });
        Label note = new Label { Dock = DockStyle.Fill, Text = "話し終わり感度は発話の判定基準です。マイク音量・再生音量はメイン画面で調整できます。", ForeColor = Soft };
        waveShare.ForeColor = Ink;
        layout.Controls.Add(waveShare, 0, 3); layout.SetColumnSpan(waveShare, 2);
        layout.Controls.Add(note, 0, 4); layout.SetColumnSpan(note, 2);
        Button output = new Button { Text = "Windows内での音声生成・再生の設定", AutoSize = true, Anchor = AnchorStyles.Left };
        // LocalVoice.Edit returns null on cancel; the new configuration replaces the current one
        // only after it is saved, which also clears the earlier load-error flag.
        output.Click += delegate
        {
            LocalVoice next = LocalVoice.Edit(form, localVoice);
            if (next == null) return;
            try { next.Save(LocalVoicePath); localVoice = next; localVoiceConfigError = false; }
            catch (Exception) { MessageBox.Show(form, "音声生成の設定を保存できませんでした。", "音声設定"); }
        };
        layout.Controls.Add(output, 0, 5); layout.SetColumnSpan(output, 2);
        layout.Controls.Add(SettingsLabel("うちのこ名"), 0, 6);
        TableLayoutPanel nameRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0) };
        nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        nameRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
        nameRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        nameRow.Controls.Add(avatarInput, 0, 0); nameRow.Controls.Add(avatarSave, 1, 0);
        nameRow.Controls.Add(avatarStatus, 0, 1); nameRow.SetColumnSpan(avatarStatus, 2);
        layout.Controls.Add(nameRow, 1, 6);
        avatarInput.Text = avatarName;
        avatarStatus.Text = "空欄で登録すると「Muse」に戻ります。";
        // The hint changes when the text differs from the registered name, so the user can see the
        // name is not registered yet.
        avatarInput.TextChanged += delegate { avatarStatus.Text = avatarInput.Text == avatarName ? "空欄で登録すると「Muse」に戻ります。" : "「登録」で会話ログに反映します。"; };
        avatarSave.Click += delegate { RegisterAvatarName(); };
        Button close = new Button { Text = "閉じる", DialogResult = DialogResult.OK, AutoSize = true, Anchor = AnchorStyles.Right };
        twoStageSetting.ForeColor = Ink;
        layout.Controls.Add(twoStageSetting, 0, 7); layout.SetColumnSpan(twoStageSetting, 2);
        layout.Controls.Add(close, 1, 8);
        form.CancelButton = close; form.Controls.Add(layout);
        return form;
    }
    /// <summary>
    /// The label shows the text for the current value and follows later changes; values must have
    /// one entry per slider position.
    /// </summary>
    private static void AddChoiceRow(TableLayoutPanel panel, int row, string name, TrackBar bar, string[] values)
    {
        bar.AccessibleName = name;
        Label label = SettingsLabel(name + "：" + values[bar.Value]);
        bar.ValueChanged += delegate { label.Text = name + "：" + values[bar.Value]; };
        panel.Controls.Add(label, 0, row); panel.Controls.Add(bar, 1, row);
    }
    private static Label SettingsLabel(string text)
    {
        return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    }
    /// <summary>
    /// Builds one main-window gain slider with a percentage label. Each move updates the label,
    /// passes the value to onChange (which sets micGain or voiceGain) and restarts the save
    /// debounce.
    /// </summary>
    private TrackBar AddMainGain(TableLayoutPanel levels, int column, string label, int value, int max, Action<int> onChange, string tip)
    {
        TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(9, 2, 9, 2) };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Label text = SettingsLabel(label + "  " + value + "%");
        TrackBar bar = new TrackBar { Minimum = 0, Maximum = max, Value = value, TickStyle = TickStyle.None, SmallChange = 5, LargeChange = 10, AutoSize = false, Margin = new Padding(0), Dock = DockStyle.Fill, AccessibleName = label };
        audioTips.SetToolTip(bar, tip);
        bar.ValueChanged += delegate
        {
            text.Text = label + "  " + bar.Value + "%";
            onChange(bar.Value);
            gainDirty = true;
            gainSave.Stop(); gainSave.Start();
        };
        panel.Controls.Add(text, 0, 0); panel.Controls.Add(bar, 0, 1); levels.Controls.Add(panel, column, 0);
        return bar;
    }
    /// <summary>
    /// Also called from FormClosing so a move inside the last 300 ms is not lost; on failure
    /// gainDirty stays true and the next call retries.
    /// </summary>
    private void SaveGainIfNeeded()
    {
        gainSave.Stop();
        if (!gainDirty) return;
        try { SaveAudioPrefs(); gainDirty = false; }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { diag.Text = "音量を保存できませんでした。この起動中だけ変更が有効です。"; }
    }
    /// <summary>
    /// Self-check that the gain sliders sit on the main window with the expected maxima and that
    /// their labels fit "200%". With persist it also shows that they stay usable during a session,
    /// that changes apply and save, and that a new window reloads them.
    /// </summary>
    internal void VerifyMainVolume(bool persist)
    {
        if (!ReferenceEquals(micVolume.FindForm(), this) || !ReferenceEquals(playbackVolume.FindForm(), this) || micVolume.Maximum != 200 || playbackVolume.Maximum != 150) throw new Exception("main volume placement");
        foreach (TrackBar bar in new[] { micVolume, playbackVolume })
        {
            Label text = (Label)((TableLayoutPanel)bar.Parent).GetControlFromPosition(0, 0);
            using (Graphics graphics = text.CreateGraphics())
            {
                Size needed = TextRenderer.MeasureText(graphics, bar.AccessibleName + "  200%", text.Font);
                if (text.Height < needed.Height || text.Width < needed.Width || bar.Height < 20 || bar.Width < 100)
                    throw new Exception("main volume clipped " + bar.AccessibleName + ": " + text.Size + " / " + needed + " / " + bar.Size);
            }
        }
        if (!persist) return;
        // Pretends a session is running only to see the enabled states UpdateButtons produces; it
        // is cleared again at the end.
        session = true; UpdateButtons();
        if (settings.Enabled || !micVolume.Enabled || !playbackVolume.Enabled) throw new Exception("volume unavailable during call");
        micVolume.Value = 75; playbackVolume.Value = 45;
        if (micGain != 75 || voiceGain != 45) throw new Exception("volume not applied");
        SaveGainIfNeeded();
        if (gainDirty) throw new Exception("volume not saved");
        // A second window reads the same audio-settings file, so the saved values must appear in
        // its sliders.
        using (Dialogue reloaded = new Dialogue())
            if (reloaded.micVolume.Value != 75 || reloaded.playbackVolume.Value != 45) throw new Exception("volume not reloaded");
        session = false; UpdateButtons();
    }
    /// <summary>
    /// Self-check that the device and audio controls were moved into the settings dialog, that the
    /// end slider and EndFrames keep their ranges, that moving the slider updates the gate, and
    /// that button texts fit.
    /// </summary>
    internal void VerifyAudioSettings()
    {
        audioSettings.CreateControl();
        audioSettings.PerformLayout();
        if (audioSettings.Controls.Count != 1 || !ReferenceEquals(settings.FindForm(), this) || !ReferenceEquals(enroll.FindForm(), audioSettings) || !ReferenceEquals(check.FindForm(), audioSettings) || !ReferenceEquals(outputs.FindForm(), audioSettings) || !ReferenceEquals(timing.FindForm(), audioSettings) || !ReferenceEquals(sensitivity.FindForm(), audioSettings) || !ReferenceEquals(waveShare.FindForm(), audioSettings))
            throw new Exception("audio settings placement");
        // Fixes the rounding of EndFrames: (650+10)/20 = 33, (900+10)/20 = 45, (1300+10)/20 = 65.
        if (timing.Minimum != 6 || timing.Maximum != 60 || timing.SmallChange != 1 || EndFrames(650) != 33 || EndFrames(900) != 45 || EndFrames(1300) != 65)
            throw new Exception("endpoint slider");
        int previous = timing.Value;
        // Moves one step in whichever direction stays in range, checks the gate followed, then
        // restores the user's value.
        timing.Value = previous == timing.Maximum ? previous - 1 : previous + 1;
        if (gate.SilenceFrames != EndFrames(timing.Value * 50)) throw new Exception("endpoint is not adjustable");
        timing.Value = previous;
        foreach (Button button in new[] { check, outputs, enroll, words })
        {
            if (TextRenderer.MeasureText(button.Text, button.Font).Height + 6 > button.ClientSize.Height
                || TextRenderer.MeasureText(button.Text, button.Font).Width + 8 > button.ClientSize.Width)
                throw new Exception("settings button text clipped: " + button.Text);
        }
        using (Bitmap bitmap = new Bitmap(audioSettings.Width, audioSettings.Height))
            audioSettings.DrawToBitmap(bitmap, new Rectangle(0, 0, audioSettings.Width, audioSettings.Height));
    }

    /// <summary>
    /// Allows up to the limit before trimming and rejects control characters and the Unicode line
    /// and paragraph separators, so a name cannot split a log line.
    /// </summary>
    private static bool ValidAvatarName(string name)
    {
        return name.Length <= AvatarNameLimit && !name.Any(c => char.IsControl(c) || c == '\u2028' || c == '\u2029');
    }
    private void LoadAvatarName()
    {
        try
        {
            // Files over 4 KiB are ignored.
            if (!File.Exists(AvatarPath) || new FileInfo(AvatarPath).Length > 4096) return;
            string name = Wire.Get(Wire.Obj(File.ReadAllText(AvatarPath)), "avatar_name") as string;
            // Validation runs on the raw value and trimming follows, so the stored name may be
            // shorter than the limit but never longer.
            if (name != null && ValidAvatarName(name)) avatarName = name.Trim();
        }
        catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) { }
    }
    /// <summary>
    /// An empty or blank input stores an empty name, and AvatarLabel then shows the default label.
    /// On success the new name is shown in the log at once.
    /// </summary>
    private void RegisterAvatarName()
    {
        string value = avatarInput.Text;
        if (!ValidAvatarName(value)) { avatarStatus.Text = "改行なし・" + AvatarNameLimit + "文字以内で入力してください。"; return; }
        string name = value.Trim(), path = AvatarPath, temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(AudioDirectory()); File.WriteAllText(temp, Wire.Encode(new { avatar_name = name }));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            avatarName = name; avatarInput.Text = name; RenderHistory(); avatarStatus.Text = "登録しました。";
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { avatarStatus.Text = "登録できませんでした。"; }
        finally { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
    /// <summary>
    /// Self-check that only runs against an isolated profile. It checks the name controls' layout,
    /// the log labels for normal and two-stage replies, reload of a saved name, rejection of line
    /// breaks and over-long names, and reset to the default after an empty save.
    /// </summary>
    internal void VerifyAvatarName(string testRoot)
    {
        if (!string.Equals(profile, Path.Combine(testRoot, "Muse"), StringComparison.OrdinalIgnoreCase)) throw new Exception("avatar test is not isolated");
        SoundCheck.Offscreen(audioSettings); audioSettings.PerformLayout();
        if (!ReferenceEquals(avatarInput.FindForm(), audioSettings) || !ReferenceEquals(avatarSave.FindForm(), audioSettings) || avatarInput.Width < 120 || avatarSave.ClientSize.Height < TextRenderer.MeasureText(avatarSave.Text, avatarSave.Font).Height) throw new Exception("avatar settings layout: " + avatarInput.Size + " / " + avatarSave.Size + " / " + TextRenderer.MeasureText(avatarSave.Text, avatarSave.Font) + " / " + avatarInput.FindForm()?.Text + " / " + avatarSave.FindForm()?.Text);
        history.Add(new TurnLine { SentAt = DateTimeOffset.Now, User = "Museは発話本文", Reply = "普通の返事" });
        history.Add(new TurnLine { SentAt = DateTimeOffset.Now, User = "調べて", WaitingReply = "お待ちください", Reply = "結果です" });
        RenderHistory();
        if (avatarInput.Text != "" || !conversation.Text.Contains("Muse\u3000普通の返事")) throw new Exception("avatar fallback");
        avatarInput.Text = "  ルルナ ✦  "; avatarSave.PerformClick();
        if (!conversation.Text.Contains("ルルナ ✦\u3000普通の返事") || !conversation.Text.Contains("ルルナ ✦（受付）\u3000お待ちください") || !conversation.Text.Contains("ルルナ ✦（結果）\u3000結果です") || !conversation.Text.Contains("あなた\u3000Museは発話本文")) throw new Exception("avatar log");
        using (Dialogue reloaded = new Dialogue()) if (reloaded.avatarInput.Text != "ルルナ ✦") throw new Exception("avatar reload");
        if (ValidAvatarName("a\nb") || ValidAvatarName("a\u2028b") || ValidAvatarName(new string('a', AvatarNameLimit + 1))) throw new Exception("avatar validation");
        avatarInput.Clear(); avatarSave.PerformClick();
        using (Dialogue reset = new Dialogue()) if (reset.avatarInput.Text != "" || reset.AvatarLabel != "Muse" || !conversation.Text.Contains("Muse（結果）\u3000結果です")) throw new Exception("avatar reset");
    }
    private string AvatarLabel { get { return avatarName.Length == 0 ? "Muse" : avatarName; } }
    private string AvatarPath { get { return Path.Combine(AudioDirectory(), "display-settings.json"); } }
    private InputChoice SelectedInput { get { return devices.SelectedItem as InputChoice; } }
    private string LocalVoicePath { get { return Path.Combine(AudioDirectory(), "windows-local-voice.json"); } }
    /// <summary>
    /// Rebuilds the entire log text on every call. For each turn it writes the local time, the user
    /// line, then the acknowledgement and result labelled with the avatar name, then any note. A
    /// Reply without a WaitingReply gets no stage label. Skipped once closing so late continuations
    /// do not touch disposed controls.
    /// </summary>
    private void RenderHistory()
    {
        if (closing) return;
        if (history.Count == 0) { conversation.Text = "話し始めると、あなたと" + AvatarLabel + "のやりとりが並びます。"; return; }
        StringBuilder text = new StringBuilder();
        foreach (TurnLine line in history)
        {
            text.AppendLine(line.SentAt.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            text.Append("あなた\u3000").AppendLine(line.User);
            if (!string.IsNullOrWhiteSpace(line.WaitingReply)) text.Append(AvatarLabel).Append("（受付）\u3000").AppendLine(line.WaitingReply);
            if (!string.IsNullOrWhiteSpace(line.Reply)) text.Append(AvatarLabel).Append(string.IsNullOrWhiteSpace(line.WaitingReply) ? "\u3000" : "（結果）\u3000").AppendLine(line.Reply);
            if (!string.IsNullOrWhiteSpace(line.Note)) text.AppendLine(line.Note);
            text.AppendLine();
        }
        conversation.Text = text.ToString();
        // Moves the caret to the end and scrolls there so the newest turn stays visible.
        conversation.SelectionStart = conversation.TextLength;
        conversation.ScrollToCaret();
    }
    private void ShowState(string message, string hint, Color color)
    {
        if (closing) return;
        state.Text = message; state.ForeColor = color; detail.Text = hint;
    }
    /// <summary>
    /// With preserve, the device whose name matches the earlier choice is reselected; FindIndex
    /// returns -1 when there is no match, which Math.Max turns into the first device.
    /// </summary>
    private void RefreshDevices(bool preserve)
    {
        string old = preserve && SelectedInput != null ? SelectedInput.Name : null;
        var values = PcmInput.Devices();
        devices.BeginUpdate();
        devices.Items.Clear();
        devices.Items.AddRange(values);
        devices.SelectedIndex = values.Length == 0 ? -1 : Math.Max(0, Array.FindIndex(values, x => x.Name == old));
        devices.EndUpdate();
        output.Text = "出力（Windows既定）：" + SystemAudio.DefaultName(DataFlow.Render);
        audioTips.SetToolTip(output, output.Text);
    }

    /// <summary>
    /// Prefers the v2 file and falls back to v1 when v2 gives null; an exception marks the profile
    /// unreadable. The option is checked and enabled only with a loaded profile, and its text says
    /// whether the profile carries a reference for live isolation.
    /// </summary>
    private void LoadSpeaker()
    {
        speakerProfileError = false;
        try { voiceProfile = SpeakerProfile.Read(speakerPath) ?? SpeakerProfile.Read(legacySpeakerPath); }
        catch (Exception) { voiceProfile = null; speakerProfileError = true; }
        speakerOnly.Checked = voiceProfile != null; speakerOnly.Enabled = voiceProfile != null;
        speakerOnly.Text = speakerProfileError ? "話者照合：登録データを読めません" : voiceProfile == null ? "話者照合：未登録" : "登録した声だけを受け付ける";
        if (voiceProfile != null) speakerOnly.Text = voiceProfile.Reference != null ? "本人の声を録音中に分離" : "録音後に本人判定（再登録で分離）";
    }

    /// <summary>
    /// Muting closes the microphone; if the turn is still recognizing it is also cancelled, so that
    /// utterance is never sent. Once a request is out, muting leaves the turn running. Unmuting
    /// while idle lets the next tick reopen the microphone at once.
    /// </summary>
    private void ToggleMute()
    {
        if (!session) return;
        muted = !muted; mute.Text = muted ? "ミュート解除" : "ミュート";
        if (muted)
        {
            CloseMic(); plot.SetState("ミュート中", true);
            if (turn != null && phase == "recognizing") turn.Cancel();
            if (turn == null) ShowState("ミュート中", "解除すると会話を続けられます。", Amber);
        }
        else if (turn == null)
        {
            nextCapture = DateTimeOffset.UtcNow;
            ShowState("再開しています", "マイクを開きます。", Accent);
        }
    }

    private bool muted;

    /// <summary>
    /// Keeps enabled states consistent with session and turn: device, check, enrolment and settings
    /// controls stay locked while either is active, and the toggle stays usable during a session so
    /// the user can always stop.
    /// </summary>
    private void UpdateButtons()
    {
        settings.Enabled = !session && turn == null;
        mute.Enabled = session;
        check.Enabled = devices.Enabled = enroll.Enabled = !session && turn == null;
        speakerOnly.Enabled = voiceProfile != null && !session && turn == null;
        toggle.Text = session ? "会話をおわる" : "会話をはじめる";
        toggle.Enabled = session || turn == null;
        toggle.BackColor = session ? PanelBg : Accent;
        toggle.ForeColor = session ? Ink : Bg;
    }

    /// <summary>
    /// Checks, in order, that recognition is configured, the speaker profile is readable, speaker
    /// filtering has its profile, worker and the same microphone used for enrolment, isolation has
    /// its model, and the last reply is not still unconfirmed. Only then does it set up a new
    /// session and start the timer with the microphone allowed to open at once.
    /// </summary>
    private void Start()
    {
        if (session || turn != null) return;
        if (!SpeechReady()) { ShowState("音声認識の設定が必要", "モデルと文字起こしツールの設定を確認してください。", Amber); return; }
        if (speakerProfileError) { ShowState("話者登録を確認してください", "登録し直すか削除するまで自動送信しません。", Amber); return; }
        // A profile is tied to the input it was recorded with, so a different selected device
        // blocks speaker filtering instead of comparing voices from another microphone.
        if (speakerOnly.Checked && (voiceProfile == null || !speakerWorker.Installed || SelectedInput == null || voiceProfile.Device != SelectedInput.Name)) { ShowState("話者照合を開始できません", "登録したマイクを選ぶか、使うマイクで登録し直してください。", Amber); return; }
        if (speakerOnly.Checked && voiceProfile.Reference != null && !speakerWorker.IsolationInstalled) { ShowState("声の分離を開始できません", "分離用モデルが見つかりません。設定で確認してください。", Amber); return; }
        if (!safeToResume) { ShowState("前の返答が未確認", "前の再生が終わったことを確かめてから、この画面を開き直してください。", Amber); return; }
        localReady = false;
        session = true; monitorId = Guid.NewGuid().ToString("N");
        muted = false; mute.Text = "ミュート";
        TraceTurn(monitorId, "session_started"); UpdateButtons();
        nextCapture = DateTimeOffset.UtcNow; tick.Start();
    }
    /// <summary>
    /// Bumps micEpoch so pending reads and worker calls are ignored, drops buffered isolation audio
    /// and resets the gate so a half-heard utterance does not join the next capture.
    /// </summary>
    private void CloseMic()
    {
        micEpoch++;
        isolationFrames.Clear();
        if (input != null) { input.Dispose(); input = null; } gate.Reset(); plot.SetState("マイク OFF", true);
    }
    /// <summary>
    /// Cancels any running turn but does not touch a reply already sent to the shelf; RunTurn's
    /// finally block still clears turn.
    /// </summary>
    private void Stop()
    {
        if (session) TraceTurn(monitorId, "session_stopped");
        session = false; tick.Stop(); CloseMic();
        if (turn != null) turn.Cancel(); UpdateButtons();
        ShowState("会話を終了", "マイクは停止しました。送信済みの返答は取り消しません。", Soft);
    }

    /// <summary>
    /// Single entry point from the timer. Nothing happens during a turn, while muted or while an
    /// earlier pump is still awaiting.
    /// </summary>
    private async Task Pump()
    {
        if (pumping || !session || turn != null || muted) return;
        pumping = true;
        try { await PumpOnce(); }
        finally { pumping = false; }
    }

    /// <summary>
    /// One capture step. It opens the microphone when allowed (starting the isolation stream first
    /// when needed), reads up to 12 frames, scales and plots them, routes them through isolation or
    /// straight to the batch, and pushes the batch into the gate. The first completed utterance
    /// closes the microphone and runs a whole turn inside this call.
    /// </summary>
    private async Task PumpOnce()
    {
        int epoch = micEpoch;
        // Isolation applies only with speaker filtering on and a profile that carries reference
        // audio.
        bool isolate = speakerOnly.Checked && voiceProfile != null && voiceProfile.Reference != null;
        try
        {
            if (input == null)
            {
                if (DateTimeOffset.UtcNow < nextCapture) return;
                InputChoice device = SelectedInput;
                if (device == null) throw new IOException("No mic");
                // The isolation stream is started with the enrolled reference before the
                // microphone opens; if the epoch or session changed while waiting, the result is
                // dropped and the microphone stays closed.
                if (isolate)
                {
                    ShowState("本人の声を分離する準備中", "まだマイク入力は開始していません。", Accent);
                    string reference = Convert.ToBase64String(voiceProfile.Reference);
                    IDictionary<string, object> started = await Task.Run(() => speakerWorker.Call(new { op = "vx_start", pcm = reference }, CancellationToken.None));
                    if (epoch != micEpoch || !session || muted || closing) return;
                    if (!Equals(Wire.Get(started, "ok"), true)) throw new IOException("isolation start");
                }
                input = new PcmInput(device.Id);
                firstFrame = false; hasSignal = false; lastFrame = DateTime.UtcNow; TraceTurn(monitorId, "mic_open"); plot.SetState("マイク ON / 入力待ち", true);
                ShowState("聞いています", isolate ? "本人の声を分離中。波形は分離前のマイク入力です。" : "このまま話してください。", Green);
            }
            List<byte[]> batch = new List<byte[]>();
            // Reading stops at the first empty read, so a tick handles between 0 and 12 frames (up
            // to 240 ms of audio).
            for (int attempts = 0; attempts < 12; attempts++)
            {
                byte[] frame = input.Read();
                if (frame == null)
                {
                    // A short gap is normal between ticks; only more than 2 seconds without any
                    // frame counts as a lost device.
                    if (DateTime.UtcNow - lastFrame <= TimeSpan.FromSeconds(2)) break;
                    TraceTurn(monitorId, "mic_no_frames"); Stop(); ShowState("マイク入力が途切れました", "マイクの接続とWindowsの設定を確認してください。", Amber); return;
                }
                lastFrame = DateTime.UtcNow;
                if (!firstFrame)
                {
                    firstFrame = true; TraceTurn(monitorId, "mic_frames"); plot.SetState("マイク ON / 入力中", false);
                }
                // Gain is applied in place before plotting, isolation and the gate, so all three
                // see the same scaled audio.
                ScalePcm(frame, micGain);
                plot.Feed(frame);
                if (!hasSignal && plot.MeasuredPeak >= .003)
                {
                    hasSignal = true; TraceTurn(monitorId, "mic_signal");
                }
                if (isolate) isolationFrames.AddRange(frame);
                else batch.Add(frame);
            }
            if (isolate)
            {
                // Below four frames nothing is sent; the bytes stay buffered for the next tick.
                if (isolationFrames.Count < 2560) return;
                string block = Convert.ToBase64String(isolationFrames.ToArray());
                isolationFrames.Clear();
                IDictionary<string, object> response = await Task.Run(() => speakerWorker.Call(new { op = "vx_push", pcm = block }, CancellationToken.None));
                if (epoch != micEpoch || !session || muted || closing) return;
                if (!Equals(Wire.Get(response, "ok"), true)) throw new IOException("isolation failed");
                byte[] output = Convert.FromBase64String(Wire.Str(response, "pcm"));
                // Isolated audio must be whole 640-byte frames and at most 50 frames (1 second);
                // anything else is treated as a broken worker reply.
                if (output.Length % VoiceGate.Bytes != 0 || output.Length > VoiceGate.Bytes * 50) throw new IOException("isolation invalid output");
                for (int offset = 0; offset < output.Length; offset += VoiceGate.Bytes)
                {
                    byte[] frame = new byte[VoiceGate.Bytes]; Buffer.BlockCopy(output, offset, frame, 0, frame.Length); batch.Add(frame);
                }
            }
            foreach (byte[] frame in batch)
            {
                // The state text changes only when the gate switches between idle and active, not
                // on every frame.
                bool before = gate.Active;
                byte[] speech = gate.Push(frame);
                if (before != gate.Active)
                {
                    plot.SetState(gate.Active ? "マイク ON / 発話を検知" : "マイク ON / 発話待ち", false);
                    ShowState(gate.Active ? "発話を聞いています" : "聞いています", gate.Active ? "話し終わると自動でMuseへ渡します。" : (isolate ? "本人の声を分離中。" : "このまま話してください。"), Green);
                }
                if (speech != null)
                {
                    // The microphone is closed before the turn starts so nothing is recorded while
                    // the reply is produced or played.
                    CloseMic(); await RunTurn(speech); return;
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is FormatException || ex is InvalidOperationException || ex is AggregateException)
        { if (epoch != micEpoch || closing) return; TraceTurn(monitorId, isolate ? "isolation_error" : "mic_error"); Stop(); ShowState(isolate ? "音声分離を続けられませんでした" : "マイクを使えません", "設定を確認して、もう一度会話を始めてください。この発話は送っていません。", Amber); }
    }

    private static string Timestamp() { return DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Appends one UTC timestamp, ID and stage name per line to timing.log; write failures are
    /// ignored so logging never stops a turn.
    /// </summary>
    private void TraceTurn(string id, string stage)
    {
        if (fixture) return;
        try
        {
            string path = Path.Combine(Path.GetDirectoryName(profile), "UchinokoVoiceDialogue");
            Directory.CreateDirectory(path);
            File.AppendAllText(Path.Combine(path, "timing.log"), Timestamp() + " " + id + " " + stage + Environment.NewLine, Encoding.UTF8);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Handles one utterance under a 3-minute token kept in turn. Phases run in order: optional
    /// speaker check, WAV and extras, transcription, lexicon, configuration, route choice, send,
    /// then waiting for playback remotely or on this PC. Every exit reaches the finally block,
    /// which deletes the WAV, clears turn and schedules the next capture.
    /// </summary>
    private async Task RunTurn(byte[] pcm)
    {
        CancellationTokenSource lifetime = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        turn = lifetime;
        CancellationToken ct = lifetime.Token;
        string id = Guid.NewGuid().ToString("N");
        string wav = Path.Combine(Path.GetTempPath(), "muse-voice-" + id + ".wav");
        // attempted becomes true once the request may have reached the shelf and changes which
        // error text is shown; settled is true only when playback was confirmed and shortens the
        // delay before listening again.
        bool attempted = false;
        bool settled = false;
        TurnLine line = null;
        phase = "recognizing";
        plot.SetState("認識中 / マイク OFF", true);
        TraceTurn(id, "speech_end");
        ShowState("聞き取っています", "PC内で文字にしています。", Accent);
        try
        {
            // Verification uses the profile captured here, so a reload during the await cannot mix
            // profiles. A worker failure ends the session, while a mismatch only drops this
            // utterance and the session continues.
            if (!fixture && speakerOnly.Checked)
            {
                SpeakerProfile target = voiceProfile;
                ShowState("登録した声か確認中", "音声はこのPCから出しません。", Accent);
                IDictionary<string, object> verified;
                try
                {
                    verified = await Task.Run(() => speakerWorker.Call(new { op = "verify", pcm = Convert.ToBase64String(pcm), profile = target.Vector, threshold = target.Threshold }, ct), ct);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    session = false; tick.Stop();
                    TraceTurn(id, "speaker_engine_error");
                    ShowState("話者照合が停止しました", "Museには送信していません。登録や設定を確認してください。", Amber);
                    return;
                }
                if (!Equals(Wire.Get(verified, "ok"), true) || !Equals(Wire.Get(verified, "match"), true))
                {
                    TraceTurn(id, "speaker_rejected");
                    ShowState("登録した声として未確認", "この発話はMuseに送りませんでした。", Amber);
                    return;
                }
            }
            VoiceGate.Wav(wav, pcm);
            // Voice traits and the optional waveform image start in parallel with transcription;
            // VoiceExtras.Ready takes whatever result each has when the body is built.
            Task<object> traitsTask = Task.Run(() => VoiceExtras.Traits(pcm), ct);
            Task<byte[]> imageTask = (!fixture && waveShare.Checked) || fixture && Environment.GetEnvironmentVariable("TEST_WAVEFORM") == "1"
                ? Task.Run(() => VoiceExtras.Image(pcm, ffmpeg, ct), ct) : null;
            string speech = await Task.Run(() => testSpeech != null ? testSpeech(wav, ct) : Transcribe(wav, sttModel, ffmpeg, sttExe, ct), ct);
            ct.ThrowIfCancellationRequested();
            // Vocabulary replacement runs before the speech check and the 2500-character limit, so
            // those tests see the corrected text.
            speech = SpeechWord.Apply(speech, lexicon);
            if (!Wire.HasSpeech(speech)) { ShowState("うまく聞き取れませんでした", "声として読める言葉がなかったため、送信していません。", Amber); return; }
            if (speech.Length > 2500) throw new InvalidDataException("recognized text");
            last.Text = "あなた： " + speech;
            // The shelf token comes from config.json in the profile; the port comes from
            // stage.port when it holds 1..65535, otherwise 8767.
            phase = "connection"; IDictionary<string, object> config = Wire.Obj(File.ReadAllText(Path.Combine(profile, "config.json")));
            string token = Wire.Str(config, "token"); if (string.IsNullOrWhiteSpace(token)) throw new InvalidDataException("Muse configuration");
            string stage = Path.Combine(profile, "stage.port"); int port = 8767, configured; if (File.Exists(stage) && int.TryParse(File.ReadAllText(stage).Trim(), out configured) && configured > 0 && configured < 65536) port = configured;
            bool up;
            using (Shelf shelf = new Shelf(port, token))
            {
                ct.ThrowIfCancellationRequested();
                // Route 1 means the core plays on this PC, which also makes two-stage replies
                // possible. A negative route uses local generation only when the local voice is
                // enabled; any other route leaves playback to the remote clip path.
                int route = await shelf.PcRoute(ct);
                bool coreLocal = route == 1;
                bool renderLocal = coreLocal || route < 0 && localVoice.Enabled;
                bool twoStage = coreLocal && (twoStageSetting.Checked || fixture && Environment.GetEnvironmentVariable("TEST_ONE_STAGE") != "1");
                if (route < 0)
                {
                    // With a negative route, a broken or half-configured local voice stops before
                    // sending so the utterance is not lost to a route that cannot play.
                    if (localVoiceConfigError || (localVoice.Enabled && !localVoice.Configured))
                    {
                        ShowState("Windows内再生の設定を確認してください", "音声設定からIrodoriの設定を保存し直してください。", Amber);
                        return;
                    }
                }
                if (renderLocal && !coreLocal && !localReady)
                {
                    phase = "local_check";
                    ShowState("Windows内再生の準備中", "Irodoriの設定を確認しています。", Accent);
                    await localVoice.Check(ct);
                    localReady = true;
                }
                // Only turns played outside this PC need a per-turn gain file, and only when the
                // gain differs from 100.
                if (!renderLocal && !fixture && voiceGain != 100) SaveTurnVolume(id);
                string body = Wire.VoiceBody(id, speech, DateTimeOffset.UtcNow, VoiceExtras.Ready(traitsTask), VoiceExtras.Ready(imageTask), renderLocal, twoStage);
                phase = "waiting";
                // From here on a reply may play, so a new session is blocked until playback is
                // confirmed.
                attempted = true; safeToResume = false;
                line = new TurnLine { Id = id, User = speech, SentAt = DateTimeOffset.UtcNow, Note = WaitLabel }; history.Add(line);
                if (history.Count > HistoryLimit) history.RemoveAt(0);
                RenderHistory(); TraceTurn(id, "send"); diag.Text = "接続ID: " + id;
                ShowState("Museに話しています", "返答中はマイクを一時停止します。", Accent);
                bool accepted = false;
                // A send error is logged as unconfirmed and not retried; the loop below looks up
                // the same turn ID so a request that did arrive is still followed, without
                // duplicating it.
                try { await shelf.Call(body, ct); accepted = true; TraceTurn(id, "shelf_accepted"); }
                catch (HttpRequestException) when (!ct.IsCancellationRequested) { TraceTurn(id, "send_unconfirmed"); }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested) { TraceTurn(id, "send_unconfirmed"); }
                catch (InvalidDataException) when (!ct.IsCancellationRequested) { TraceTurn(id, "send_unconfirmed"); }
                // waitClock times the wait for the reply; after 60 seconds without any sign of a
                // reply a warning is shown once and cleared when one arrives.
                Stopwatch waitClock = Stopwatch.StartNew();
                bool warned = false;
                plot.SetState(muted ? "ミュート中" : WaitLabel + " / マイク OFF", true);
                ShowState(accepted ? WaitLabel : "送信結果を確認中", accepted ? "再生完了が届くまでマイクは止まっています。" : "再送せず、同じ要求の結果を確認しています。", Accent);
                if (renderLocal)
                {
                    phase = "local_wait";
                    up = await PlayLocalTurn(shelf, id, line, waitClock, coreLocal, twoStage, lifetime);
                    settled = true; safeToResume = true; if (fixture) fixturePlayed++;
                    if (up) ShowState("再生が終わりました", "次の言葉を聞けるように戻ります。", Green);
                    return;
                }
                // expectedClips gathers clip IDs announced for this turn, doneClips those reported
                // finished, and runningClips those already reported playing so the playing message
                // is shown once per clip.
                HashSet<int> expectedClips = new HashSet<int>(), doneClips = new HashSet<int>(), runningClips = new HashSet<int>();
                bool receiptLookup = true;
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    IDictionary<string, object> failure = null;
                    try
                    {
                        IDictionary<string, object> shelfResponse = await shelf.Call(null, ct);
                        CollectCorrections(shelfResponse);
                        IDictionary<string, object>[] events = Wire.Results(shelfResponse, id).ToArray();
                        CaptureReply(line, events);
                        foreach (IDictionary<string, object> result in events)
                        {
                            string kind = Wire.Str(result, "kind"), status = Wire.Str(result, "status");
                            int clipId;
                            // A clip ID counts when a final voice_clip part or a successful ack
                            // carries a positive clip_id; an ack with a failed, error or stopped
                            // status is kept as the turn's failure.
                            if (((kind == "voice_clip" && Equals(Wire.Get(result, "final_part"), true)) || (kind == "ack" && status == "ok")) && int.TryParse(Convert.ToString(Wire.Get(result, "clip_id"), CultureInfo.InvariantCulture), out clipId) && clipId > 0) expectedClips.Add(clipId);
                            if (kind == "ack" && (status == "failed" || status == "error" || status == "stopped")) failure = result;
                        }
                    }
                    catch (HttpRequestException) when (!ct.IsCancellationRequested) { }
                    catch (TaskCanceledException) when (!ct.IsCancellationRequested) { }
                    catch (InvalidDataException) when (!ct.IsCancellationRequested) { }
                    // Until a clip is known, the shelf's accepted-clip lookup is also asked; the
                    // first positive answer stops further lookups.
                    if (receiptLookup && expectedClips.Count == 0)
                    {
                        try
                        {
                            int clip = await shelf.AcceptedClip(id, ct);
                            if (clip > 0) { expectedClips.Add(clip); receiptLookup = false; TraceTurn(id, "clip_receipt"); }
                        }
                        catch (HttpRequestException) when (!ct.IsCancellationRequested) { }
                        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { }
                        catch (InvalidDataException) when (!ct.IsCancellationRequested) { }
                    }
                    // Any clip, reply text or failure counts as a response for the 60-second
                    // warning.
                    bool returned = expectedClips.Count > 0 || !string.IsNullOrWhiteSpace(line.Reply) || failure != null;
                    if (warned && returned)
                    {
                        warned = false;
                        ShowState("Museの返答を受信", "再生完了を確認しています。", Accent);
                    }
                    if (accepted && !warned && waitClock.Elapsed >= TimeSpan.FromSeconds(60) && !returned)
                    {
                        warned = true;
                        ShowState(WaitLabel, ResidentTip, Amber);
                    }
                    // Polls each unfinished clip: done is recorded, playing or running is shown
                    // once, and failed or stopped ends the session without resending the reply.
                    foreach (int clip in expectedClips.Where(x => !doneClips.Contains(x)).ToArray())
                    {
                        string jobState = "";
                        try { jobState = await shelf.JobState(clip, ct); }
                        catch (HttpRequestException) when (!ct.IsCancellationRequested) { }
                        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { }
                        catch (InvalidDataException) when (!ct.IsCancellationRequested) { }
                        if (jobState == "done") doneClips.Add(clip);
                        if (jobState == "playing" || jobState == "running") { if (runningClips.Add(clip)) { TraceTurn(id, "clip_active"); ShowState("Museが返答中", "再生が終わると聞き取りを再開します。", Accent); } }
                        if (jobState == "failed" || jobState == "stopped")
                        {
                            TraceTurn(id, "clip_failed"); line.Note = "再生で停止";
                            RenderHistory(); session = false; tick.Stop();
                            ShowState("再生が止まりました", "同じ返答を自動再送しません。", Amber); return;
                        }
                    }
                    // The turn settles only when every announced clip is done. If the text has not
                    // arrived yet, CollectLateReply keeps looking for it for up to 45 seconds
                    // after the turn ends.
                    if (expectedClips.Count > 0 && doneClips.Count == expectedClips.Count)
                    {
                        TraceTurn(id, "clip_done"); line.Note = string.IsNullOrWhiteSpace(line.Reply) ? "再生完了・返答テキスト未着" : "";
                        RenderHistory(); settled = true; safeToResume = true;
                        if (fixture) { fixturePlayed++; }
                        ShowState("再生が終わりました", "次の言葉を聞けるように戻ります。", Green);
                        if (string.IsNullOrWhiteSpace(line.Reply)) CollectLateReply(line, port, token);
                        return;
                    }
                    // A failure ack with no clip at all means playback cannot be confirmed, so the
                    // session ends rather than listening again over a possible reply.
                    if (failure != null && expectedClips.Count == 0)
                    {
                        TraceTurn(id, "reply_failed"); line.Note = "再生完了を確認できません";
                        RenderHistory(); session = false; tick.Stop();
                        ShowState("Museから失敗の返信", "再生が完了したか確認できません。自動再送はしていません。", Amber); return;
                    }
                    // Polls faster (160 ms) once clips are known and slower (350 ms) while waiting
                    // for the first sign of a reply.
                    await Task.Delay(expectedClips.Count > 0 ? 160 : 350, ct);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from the 3-minute limit, Stop, mute during recognition or
            // closing. A mute before sending keeps the session and shows the muted state;
            // otherwise a live session is ended with a message matching the phase.
            if (line != null) { line.Note = "待機を終了・再生結果未確認"; RenderHistory(); }
            TraceTurn(id, "wait_stopped");
            if (!attempted && muted && session) { ShowState("ミュート中", "この発話は送信していません。", Amber); return; }
            if (!closing && session) { session = false; tick.Stop(); ShowState(phase == "recognizing" ? "文字起こしが時間切れ" : "返答の待ち時間を超えました", phase == "recognizing" ? "Museには送信していません。" : "重複を避けるため再送しません。", Amber); }
            return;
        }
        catch (Exception)
        {
            // Any other error ends the session. Local generation and playback phases get their own
            // hints; the rest are told apart by whether the request may have been sent and whether
            // recognition was still running.
            if (line != null) { line.Note = "返答または再生の完了を確認できませんでした。"; RenderHistory(); }
            TraceTurn(id, attempted ? "result_error" : "before_send_error"); session = false; tick.Stop();
            if (!closing && (phase == "local_check" || phase == "local_generate" || phase == "local_play"))
            {
                string hint = phase == "local_check" ? "Irodoriの接続、ボイスIDと、MuseのWindows内再生対応を確認してください。この発話は未送信です。" : phase == "local_generate" ? "Irodoriの生成に失敗しました。設定を確認してください。自動再送はしていません。" : "Windowsの音声出力を確認してください。自動再送はしていません。";
                ShowState("Windows内再生を続けられません", hint, Amber);
                return;
            }
            if (!closing) ShowState(attempted ? "返答を確認できません" : phase == "recognizing" ? "文字起こしで停止" : "Museに接続できません", attempted ? "再送はしていません。" : phase == "recognizing" ? "音声認識の設定を確認してください。Museには未送信です。" : "うちのこミューズが起動しているか確認してください。", Amber);
            return;
        }
        finally
        {
            // The finally runs on every path, including early returns, so the temporary WAV is
            // always removed and the microphone reopens 250 ms after a confirmed playback or 1200
            // ms after any other ending.
            try { File.Delete(wav); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            phase = "idle";
            turn = null; lifetime.Dispose(); nextCapture = DateTimeOffset.UtcNow.AddMilliseconds(settled ? 250 : 1200); if (!closing) UpdateButtons();
        }
    }

    /// <summary>
    /// Marks a two-stage turn as timed out and returns false so PlayLocalTurn exits without playing
    /// a result that arrives later.
    /// </summary>
    private bool ResearchTimeout(TurnLine line, string id)
    {
        line.Note = "調査が時間切れになりました。遅れて届く結果は再生しません。";
        RenderHistory();
        ShowState("調査が時間切れになりました", "次の言葉を聞けるように戻ります。", Amber);
        TraceTurn(id, "task_timeout");
        return false;
    }
    /// <summary>
    /// Derives a stable playback ID for the second stage: SHA-256 over a fixed ASCII prefix plus
    /// the turn ID, keeping the first 16 bytes as 32 lowercase hex characters, so the result never
    /// reuses the first stage's ID.
    /// </summary>
    private static string ResultPlaybackId(string id)
    {
        using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.ASCII.GetBytes("muse.voice.knock.v1/result/" + id)), 0, 16).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Returns the first event of the given reply_stage with trimmed text of 1..2500 characters.
    /// The result stage needs status ok or failed, the waiting stage needs an empty status, and the
    /// empty stage (a single combined reply) accepts any status.
    /// </summary>
    private static IDictionary<string, object> ReplyAtStage(IDictionary<string, object>[] events, string stage)
    {
        foreach (IDictionary<string, object> item in events.Where(e => Wire.Str(e, "reply_stage") == stage))
        {
            string status = Wire.Str(item, "status"), text = Wire.Str(item, "reply_text").Trim();
            if (text.Length != 0 && text.Length <= 2500 && (stage != "result" || status == "ok" || status == "failed"))
                if (stage != "waiting" || status == "") return item;
        }
        return null;
    }
    /// <summary>
    /// Parses the shelf time only when it ends in Z or an explicit ±hh:mm offset, so a time without
    /// a zone is rejected rather than read as local time.
    /// </summary>
    private static DateTimeOffset ShelfTime(IDictionary<string, object> row)
    {
        DateTimeOffset value;
        string stamp = Wire.Str(row, "_shelf_at");
        if (!Regex.IsMatch(stamp, @"(?:Z|[+-][0-9]{2}:[0-9]{2})$", RegexOptions.IgnoreCase) || !DateTimeOffset.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            throw new InvalidDataException("Muse reply shelf timestamp is missing or invalid");
        return value;
    }
    /// <summary>
    /// Any lookup failure counts as no clip, which lets local playback go on.
    /// </summary>
    private async Task<bool> CheckUnexpectedClip(Shelf shelf, string id, CancellationToken ct)
    {
        try { return await shelf.AcceptedClip(id, ct) > 0; }
        catch (HttpRequestException) when (!ct.IsCancellationRequested) { return false; }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return false; }
        catch (InvalidDataException) { return false; }
    }
    /// <summary>
    /// Any failure reads as not confirmed empty, so the no-reply timeout has to wait for a clean
    /// answer.
    /// </summary>
    private async Task<bool> ConfirmNoPlayback(Shelf shelf, string id, CancellationToken ct)
    {
        try { return await shelf.ReceiptMissing(id, ct); }
        catch (HttpRequestException) when (!ct.IsCancellationRequested) { return false; }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return false; }
        catch (InvalidDataException) { return false; }
    }
    /// <summary>
    /// Waits for replies meant for local playback, polling every 350 ms. If the shelf shows clips,
    /// acks or agent results for this turn, another route is playing, so it stops with an error. A
    /// combined reply is played once, or an acknowledgement followed by a result within the
    /// deadline. It returns true after playing and false on a timeout. Each CancelAfter call
    /// replaces the turn's remaining time.
    /// </summary>
    private async Task<bool> PlayLocalTurn(Shelf shelf, string id, TurnLine line, Stopwatch waitClock, bool coreLocal, bool twoStage, CancellationTokenSource lifetime)
    {
        CancellationToken ct = lifetime.Token;
        bool warned = false, waitingPlayed = false;
        // Both limits are 90 seconds, or 1 second when fixture switches ask to exercise the
        // timeouts.
        TimeSpan firstLimit = TimeSpan.FromSeconds(fixture && Environment.GetEnvironmentVariable("TEST_FIRST_TIMEOUT") == "1" ? 1 : 90);
        TimeSpan resultLimit = TimeSpan.FromSeconds(fixture && Environment.GetEnvironmentVariable("TEST_TASK_TIMEOUT") == "1" ? 1 : 90);
        if (coreLocal) lifetime.CancelAfter(TimeSpan.FromSeconds(110));
        DateTimeOffset? deadline = null;
        DateTimeOffset? quietSince = null;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            IDictionary<string, object> response = null;
            try { response = await shelf.Call(null, ct); }
            catch (HttpRequestException) when (!ct.IsCancellationRequested) { }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { }
            catch (InvalidDataException) when (!ct.IsCancellationRequested) { }
            if (response != null)
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                CollectCorrections(response);
                IDictionary<string, object>[] events = Wire.Results(response, id).ToArray();
                // Even without such events the accepted-clip lookup is checked, so a reply cannot
                // be played both here and elsewhere.
                bool generated = events.Any(x => Wire.Str(x, "kind") == "voice_clip" || Wire.Str(x, "kind") == "ack" || Wire.Str(x, "kind") == "local_agent_result");
                if (!generated) generated = await CheckUnexpectedClip(shelf, id, ct);
                if (generated) { line.Note = "旧経路の音声を検出したため、PC内再生を中止しました。"; RenderHistory(); throw new InvalidDataException("Conflicting playback route"); }
                IDictionary<string, object>[] local = events.Where(x => Wire.Str(x, "kind") == "voice_reply" && Wire.Str(x, "playback") == "windows-local-v1").ToArray();
                // Two-stage replies are read only when two-stage mode was requested; otherwise
                // just a combined reply is looked for.
                IDictionary<string, object> combined = ReplyAtStage(local, ""), waiting = twoStage ? ReplyAtStage(local, "waiting") : null, result = twoStage ? ReplyAtStage(local, "result") : null;
                if (!waitingPlayed && waitClock.Elapsed < firstLimit)
                {
                    // A combined reply wins when no acknowledgement exists or when it is listed
                    // before the acknowledgement; it is then played as the single answer.
                    if (combined != null && (waiting == null || Array.IndexOf(local, combined) < Array.IndexOf(local, waiting)))
                    {
                        lifetime.CancelAfter(TimeSpan.FromSeconds(135));
                        await PlayLocalPart(shelf, id, id, line, Wire.Str(combined, "reply_text"), coreLocal, false, null, ct);
                        return true;
                    }
                    if (waiting != null)
                    {
                        // The acknowledgement's shelf time anchors the result deadline. A shelf
                        // time more than 2 seconds ahead of this PC is rejected because the
                        // deadline would stretch. Example: acknowledgement at 12:00:00 gives a
                        // deadline of 12:01:30.
                        DateTimeOffset waitingAt = ShelfTime(waiting);
                        if (waitingAt > now.AddSeconds(2)) throw new InvalidDataException("Muse shelf clock is ahead of Windows");
                        deadline = waitingAt + resultLimit;
                        if (now >= deadline.Value) return ResearchTimeout(line, id);
                        // Allows 145 seconds for generating and playing the acknowledgement, then
                        // resets to 110 seconds for the research wait.
                        lifetime.CancelAfter(TimeSpan.FromSeconds(145));
                        await PlayLocalPart(shelf, id, id, line, Wire.Str(waiting, "reply_text"), true, true, null, ct);
                        waitingPlayed = true;
                        lifetime.CancelAfter(TimeSpan.FromSeconds(110));
                        phase = "task_wait"; line.Note = "調査中"; RenderHistory();
                        plot.SetState("調査中 / マイク OFF", true);
                        ShowState("調査中", "業務担当の結果を待っています。", Accent);
                        TraceTurn(id, "task_wait");
                        // If the result was not in the same poll, the loop polls again; otherwise
                        // the result is checked straight away below.
                        if (result == null) continue;
                    }
                }
                // The result plays only when both its shelf time and the current time are within
                // the deadline; a late result is never played.
                if (waitingPlayed && result != null && ShelfTime(result) <= deadline.Value && now <= deadline.Value)
                {
                    lifetime.CancelAfter(TimeSpan.FromSeconds(135));
                    await PlayLocalPart(shelf, id, ResultPlaybackId(id), line, Wire.Str(result, "reply_text"), true, false, null, ct);
                    if (Wire.Str(result, "status") == "failed") { line.Note = "調査できませんでした"; RenderHistory(); }
                    return true;
                }
                // With no acknowledgement after the first limit on the core route, the shelf must
                // report no playback receipt continuously for at least 350 ms before the turn ends
                // as a timeout; any non-empty answer restarts that window.
                if (!waitingPlayed && waitClock.Elapsed >= firstLimit && coreLocal)
                {
                    bool empty = await ConfirmNoPlayback(shelf, id, ct);
                    if (empty && !quietSince.HasValue) quietSince = DateTimeOffset.UtcNow;
                    if (!empty) quietSince = null;
                    if (empty && (DateTimeOffset.UtcNow - quietSince.Value).TotalMilliseconds >= 350)
                    {
                        line.Note = "返答が時間切れでした。";
                        RenderHistory();
                        ShowState("返答が時間切れでした", "次の言葉を聞けるように戻ります。", Amber);
                        TraceTurn(id, "no_reply_timeout");
                        return false;
                    }
                }
            }
            // Checked on every pass, also when a poll failed, so the deadline holds even while the
            // shelf cannot be reached.
            if (waitingPlayed && DateTimeOffset.UtcNow >= deadline.Value) return ResearchTimeout(line, id);
            if (!waitingPlayed && !warned && waitClock.Elapsed >= TimeSpan.FromSeconds(60)) { warned = true; ShowState(WaitLabel, ResidentTip, Amber); }
            await Task.Delay(350, ct);
        }
    }

    /// <summary>
    /// Shows the text, then produces audio. On the core route the shelf plays it and calls back
    /// when queued, with the gain read live. Otherwise local generation is followed by a last check
    /// that no remote clip was accepted for the turn, then local playback at the gain captured now.
    /// onPlaying runs when core playback is queued.
    /// </summary>
    private async Task PlayLocalPart(Shelf shelf, string turnId, string playbackId, TurnLine line, string reply, bool coreLocal, bool waiting, Action onPlaying, CancellationToken ct)
    {
        if (waiting) line.WaitingReply = reply; else line.Reply = reply;
        line.Note = "Irodoriで音声を作っています"; RenderHistory(); TraceTurn(turnId, waiting ? "task_waiting_text" : "local_reply_text");
        phase = "local_generate"; ShowState("Irodoriで音声を作っています", "音声はこのPC内で処理しています。", Accent);
        TraceTurn(turnId, "local_tts_start");
        if (coreLocal) await shelf.PlayPcCore(playbackId, reply, () => voiceGain, () =>
        {
            if (onPlaying != null) onPlaying();
            phase = "local_play"; line.Note = ""; RenderHistory();
            ShowState(waiting ? "受付の返答を再生中" : "Museが返答中", waiting ? "次は調査結果を待ちます。" : "再生が終わると聞き取りを再開します。", Accent);
            TraceTurn(turnId, waiting ? "task_waiting_audio_queued" : "local_audio_queued");
        }, ct);
        else
        {
            byte[] wav = await localVoice.Generate(reply, ct);
            TraceTurn(turnId, "local_tts_done"); ct.ThrowIfCancellationRequested();
            // Generation can take a while, so the remote route is checked again just before
            // playing to avoid two voices for one turn.
            if (await shelf.AcceptedClip(turnId, ct) > 0) throw new InvalidDataException("Conflicting playback route");
            phase = "local_play"; line.Note = ""; RenderHistory();
            ShowState("Museが返答中", "再生が終わると聞き取りを再開します。", Accent);
            if (!fixture)
            {
                int gain = voiceGain;
                await Task.Run(() => LocalVoice.Play(wav, gain, ct, () => TraceTurn(turnId, "local_audio_queued")), ct);
            }
        }
        line.Note = ""; RenderHistory(); TraceTurn(turnId, waiting ? "task_waiting_audio_done" : "clip_done");
    }

    /// <summary>
    /// Fills Reply once with the first trimmed reply text of 1..2500 characters and leaves an
    /// existing reply untouched.
    /// </summary>
    private void CaptureReply(TurnLine line, IEnumerable<IDictionary<string, object>> events)
    {
        if (!string.IsNullOrWhiteSpace(line.Reply)) return;
        string reply = events.Select(x => Wire.Str(x, "reply_text").Trim()).FirstOrDefault(x => x.Length > 0 && x.Length <= 2500);
        if (reply == null) return;
        line.Reply = reply;
        RenderHistory();
    }

    /// <summary>
    /// After a turn settles without text, polls the shelf once per second for up to 45 seconds
    /// until a reply appears. It stops early when the window closes or the line has left the log,
    /// and poll errors are skipped.
    /// </summary>
    private async Task CollectLateReply(TurnLine line, int port, string token)
    {
        using (CancellationTokenSource limit = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
        using (Shelf shelf = new Shelf(port, token))
        {
            try
            {
                while (!closing && history.Contains(line) && string.IsNullOrWhiteSpace(line.Reply))
                {
                    await Task.Delay(1000, limit.Token);
                    if (closing || !history.Contains(line)) return;
                    try
                    {
                        IDictionary<string, object> response = await shelf.Call(null, limit.Token);
                        if (closing || !history.Contains(line)) return;
                        CaptureReply(line, Wire.Results(response, line.Id));
                        if (!string.IsNullOrWhiteSpace(line.Reply))
                        {
                            line.Note = ""; RenderHistory(); TraceTurn(line.Id, "reply_text_late"); return;
                        }
                    }
                    catch (HttpRequestException) { }
                    catch (InvalidDataException) { }
                }
            }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Runs two complete turns without a microphone. Each trial pushes synthetic silence, then
    /// voiced frames or real PCM from a file, into the gate until it closes an utterance, runs
    /// RunTurn and checks the log, the playback count and safeToResume. Environment switches choose
    /// which outcome each trial must show.
    /// </summary>
    public async Task ConversationFixture(string fixtureProfile, string fixturePcm = null)
    {
        fixture = true;
        profile = fixtureProfile;
        int clips = 0;
        testSpeech = (wav, ct) =>
        {
            ct.ThrowIfCancellationRequested();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(wav)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF") throw new IOException("fixture wav");
                reader.BaseStream.Position = 40;
                if (reader.ReadInt32() <= 16000) throw new IOException("fixture PCM");
            }
            return "つうしテスト " + (++clips);
        };
        localVoice = LocalVoice.Load(Path.Combine(fixtureProfile, "windows-local-voice.json"));
        if (Environment.GetEnvironmentVariable("TEST_CORE_PC") == "1") voiceGain = 45;
        byte[] real = fixturePcm == null ? null : File.ReadAllBytes(fixturePcm);
        if (real != null) testSpeech = null;
        for (int trial = 0; trial < 2; trial++)
        {
            byte[] speech = null;
            // Twenty-five quiet frames must never close an utterance, and neither may the voiced
            // frames; only the trailing silence of gate.SilenceFrames frames is allowed to.
            for (int silence = 0; silence < 25; silence++) if (gate.Push(FixtureFrame(3)) != null) throw new InvalidOperationException("fixture silence");
            if (real == null)
            {
                for (int voiced = 0; voiced < 42; voiced++) if (gate.Push(FixtureFrame(2200)) != null) throw new InvalidOperationException("fixture speech");
            }
            else
            {
                for (int offset = 0; offset + VoiceGate.Bytes <= real.Length; offset += VoiceGate.Bytes)
                {
                    byte[] frame = new byte[VoiceGate.Bytes]; Buffer.BlockCopy(real, offset, frame, 0, frame.Length);
                    speech = gate.Push(frame) ?? speech;
                }
            }
            for (int end = 0; end < gate.SilenceFrames; end++) speech = gate.Push(FixtureFrame(3)) ?? speech;
            if (speech == null) throw new InvalidOperationException("fixture endpoint");
            await RunTurn(speech);
            if (Environment.GetEnvironmentVariable("TEST_LATE_REPLY") == "1")
                for (int tries = 0; tries < 20 && string.IsNullOrWhiteSpace(history[trial].Reply); tries++)
                    await Task.Delay(100);
            // Each trial must add exactly one log line and one confirmed playback and leave a new
            // session allowed.
            if (fixturePlayed != trial + 1 || !safeToResume || history.Count != trial + 1) throw new InvalidOperationException("fixture completion");
            if (Environment.GetEnvironmentVariable("TEST_FIRST_TIMEOUT") == "1" && trial == 0)
            {
                if (history[trial].WaitingReply != null || history[trial].Reply != null || !history[trial].Note.Contains("時間切れ")) throw new InvalidOperationException("fixture first timeout");
            }
            else if (Environment.GetEnvironmentVariable("TEST_TASK_TIMEOUT") == "1" && trial == 0)
            {
                if (history[trial].WaitingReply != "受付です。" || history[trial].Reply != null || !history[trial].Note.Contains("時間切れ")) throw new InvalidOperationException("fixture timeout");
            }
            else
            {
                if (history[trial].Reply != "模擬Museの返事です") throw new InvalidOperationException("fixture reply");
                if (Environment.GetEnvironmentVariable("TEST_TASK_TWO") == "1" && history[trial].WaitingReply != "受付です。") throw new InvalidOperationException("fixture waiting");
            }
            if (Environment.GetEnvironmentVariable("TEST_FRAME_CHECK") == "1" && corrections.Count == 0)
                throw new Exception("fixture feedback not staged");
        }
    }

    /// <summary>
    /// A 640-byte frame whose samples all hold the same little-endian 16-bit value; 3 stands for
    /// silence and 2200 for voice in the fixture.
    /// </summary>
    private static byte[] FixtureFrame(int value)
    {
        byte[] frame = new byte[VoiceGate.Bytes];
        for (int i = 0; i < frame.Length; i += 2) { frame[i] = (byte)value; frame[i + 1] = (byte)(value >> 8); }
        return frame;
    }

    /// <summary>
    /// Self-check that the main controls have usable sizes, that the title fits its row with
    /// padding, and that the waveform is at least 100 pixels tall.
    /// </summary>
    public void ValidateLayout()
    {
        foreach (Control c in new Control[] { plot, state, toggle, mute, check, devices }) if (c.Width < 65 || c.Height < 29) throw new InvalidOperationException("layout");
        Label title = (Label)((TableLayoutPanel)((TableLayoutPanel)Controls[0]).GetControlFromPosition(0, 0)).GetControlFromPosition(0, 1);
        using (Graphics graphics = title.CreateGraphics())
        {
            Size needed = TextRenderer.MeasureText(graphics, title.Text, title.Font);
            if (title.ClientSize.Height < needed.Height + title.Padding.Vertical || title.ClientSize.Width < needed.Width)
                throw new Exception("title clipped");
        }
        if (plot.Height < 100) throw new InvalidOperationException("waveform too short");
    }

    /// <summary>
    /// Self-check of speech filtering, input conversion and gate timing. Bracketed sounds and
    /// ellipses alone are not speech, but the same with words is. A 48 kHz frame of 960 samples
    /// becomes one 640-byte frame. A single loud click does not start speech, 24 voiced frames
    /// start it without ending it, and the 45th quiet frame ends it. A second utterance ends the
    /// same way, while 6 voiced frames are too short to count.
    /// </summary>
    public static void CheckGate()
    {
        if (Wire.HasSpeech("（笑）") || Wire.HasSpeech("[笑い声]") || Wire.HasSpeech("……") || !Wire.HasSpeech("ありがとう（笑）") || !Wire.HasSpeech("うん"))
            throw new Exception("non-speech filter");
        byte[] raw48 = new byte[VoiceGate.Bytes * 2 * 3 / 2];
        for (int i = 0; i < raw48.Length; i += 2) { raw48[i] = 12; raw48[i + 1] = 1; }
        // 1920 bytes is 960 samples, 20 ms at 48 kHz; the factor 3 reduces this to 320 samples,
        // and a constant sample must come through unchanged.
        byte[] resampled = PcmInput.ConvertFrame(raw48, 3);
        if (resampled.Length != VoiceGate.Bytes || resampled[0] != 12 || resampled[1] != 1) throw new Exception("48 kHz input conversion");
        Func<int, byte[]> tone = value => { byte[] frame = new byte[VoiceGate.Bytes]; for (int i = 0; i < frame.Length; i += 2) { frame[i] = (byte)value; frame[i + 1] = (byte)(value >> 8); } return frame; };
        VoiceGate gate = new VoiceGate();
        for (int i = 0; i < 100; i++) if (gate.Push(tone(6)) != null || gate.Active) throw new Exception("silence");
        gate.Push(tone(4000)); gate.Push(tone(1));
        if (gate.Active) throw new Exception("click");
        for (int i = 0; i < 24; i++) if (gate.Push(tone(2000)) != null) throw new Exception("early");
        if (!gate.Active) throw new Exception("voice onset");
        for (int i = 0; i < 44; i++) if (gate.Push(tone(1)) != null) throw new Exception("pause");
        byte[] wav = gate.Push(tone(1));
        if (wav == null || wav.Length < VoiceGate.Bytes * 24 || gate.Active) throw new Exception("endpoint");
        for (int i = 0; i < 25; i++) gate.Push(tone(2200));
        for (int i = 0; i < 44; i++) gate.Push(tone(1));
        if (gate.Push(tone(1)) == null) throw new Exception("next turn");
        for (int i = 0; i < 6; i++) gate.Push(tone(2200));
        for (int i = 0; i < 46; i++) if (gate.Push(tone(1)) != null) throw new Exception("short");
    }

    /// <summary>
    /// Converts milliseconds to whole 20 ms frames, rounding to the nearest frame with ties going
    /// up: 650 ms gives 33.
    /// </summary>
    private static int EndFrames(int milliseconds) { return (milliseconds + 10) / 20; }
    /// <summary>
    /// End-to-end isolation check with a real worker: it embeds the reference voice, streams a
    /// background-only file and then a mixed file through vx_start and vx_push in 4-frame blocks,
    /// gates the output and verifies each utterance at a 0.3 threshold. Background must never
    /// match, the mix must, and the matching speech is written to resultPath.
    /// </summary>
    internal static void CheckIsolation(string referencePath, string mixPath, string backgroundPath, string resultPath)
    {
        using (SpeakerWorker worker = new SpeakerWorker())
        {
            string reference = Convert.ToBase64String(File.ReadAllBytes(referencePath));
            IDictionary<string, object> embedded = worker.Call(new { op = "embed", pcm = reference }, CancellationToken.None);
            double[] vector = SpeakerProfile.VectorOf(Wire.Get(embedded, "vector"));
            Func<string, byte[]> run = path =>
            {
                if (!Equals(Wire.Get(worker.Call(new { op = "vx_start", pcm = reference }, CancellationToken.None), "ok"), true)) throw new IOException("Cannot start filter");
                byte[] all = File.ReadAllBytes(path);
                // Pads the input to whole 640-byte frames plus one second of silence so the gate
                // can close an utterance that runs to the file's end.
                Array.Resize(ref all, all.Length + 32000 + ((VoiceGate.Bytes - all.Length % VoiceGate.Bytes) % VoiceGate.Bytes));
                VoiceGate gate = new VoiceGate();
                byte[] match = null;
                for (int offset = 0; offset < all.Length; offset += VoiceGate.Bytes * 4)
                {
                    string block = Convert.ToBase64String(all, offset, Math.Min(VoiceGate.Bytes * 4, all.Length - offset));
                    IDictionary<string, object> response = worker.Call(new { op = "vx_push", pcm = block }, CancellationToken.None);
                    if (!Equals(Wire.Get(response, "ok"), true)) throw new IOException("Filter frame");
                    byte[] output = Convert.FromBase64String(Wire.Str(response, "pcm"));
                    for (int i = 0; i < output.Length; i += VoiceGate.Bytes)
                    {
                        byte[] chunk = new byte[VoiceGate.Bytes]; Buffer.BlockCopy(output, i, chunk, 0, chunk.Length);
                        byte[] speech = gate.Push(chunk);
                        if (speech != null && Equals(Wire.Get(worker.Call(new { op = "verify", pcm = Convert.ToBase64String(speech), profile = vector, threshold = .3 }, CancellationToken.None), "match"), true)) match = speech;
                    }
                }
                return match;
            };
            if (run(backgroundPath) != null) throw new IOException("Background admitted");
            byte[] result = run(mixPath);
            if (result == null) throw new IOException("Target not admitted");
            VoiceGate.Wav(resultPath, result);
        }
    }
    /// <summary>
    /// Scales 16-bit little-endian samples in place by percent/100 and clamps to the short range;
    /// 100 returns at once. Example: 0x7F00 (32512) at 200% gives 65024, clamped to 32767.
    /// </summary>
    internal static void ScalePcm(byte[] pcm, int percent)
    {
        if (percent == 100) return;
        for (int i = 0; i + 1 < pcm.Length; i += 2)
        {
            // The low byte plus the shifted high byte are cast to short to restore the sign before
            // scaling; 0xE000 is read as -8192.
            int sample = (short)(pcm[i] | (pcm[i + 1] << 8)) * percent / 100;
            sample = Math.Max(-32768, Math.Min(32767, sample));
            pcm[i] = (byte)sample; pcm[i + 1] = (byte)(sample >> 8);
        }
    }
    /// <summary>
    /// Self-check of the 60-second warning boundary, the vocabulary rules, and gain with clipping:
    /// at 200% 0x2000 becomes 0x4000, 0xE000 becomes 0xC000, and the extremes clamp to 0x7FFF and
    /// 0x8000. Zero percent must silence every byte.
    /// </summary>
    internal static void CheckVolume()
    {
        if (ShouldWarn(TimeSpan.FromSeconds(59.9), false) || !ShouldWarn(TimeSpan.FromSeconds(60), false) || ShouldWarn(TimeSpan.FromSeconds(61), true)) throw new Exception("reply notice timing");
        SpeechWord.Check();
        byte[] sample = new byte[] { 0, 0x20, 0, 224, 0, 127, 0, 129 };
        ScalePcm(sample, 200);
        if (!sample.SequenceEqual(new byte[] { 0, 0x40, 0, 192, 255, 127, 0, 128 })) throw new Exception("gain/clipping");
        ScalePcm(sample, 0);
        if (sample.Any(x => x != 0)) throw new Exception("mute");
    }
    /// <summary>
    /// True only at 60 seconds or more with no response; 59.9 seconds stays quiet.
    /// </summary>
    private static bool ShouldWarn(TimeSpan elapsed, bool response) { return !response && elapsed >= TimeSpan.FromSeconds(60); }
    /// <summary>
    /// Blank gives an empty path, which later File.Exists calls treat as missing.
    /// </summary>
    private static string ConfiguredTool(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        string expanded = Environment.ExpandEnvironmentVariables(path);
        return Path.IsPathRooted(expanded) ? expanded : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, expanded);
    }
    /// <summary>
    /// Transcribes a WAV in Japanese with FFmpeg's whisper filter when FFmpeg exists, otherwise
    /// with whisper-cli. It waits up to 90 seconds, killing the process on cancellation or timeout,
    /// and returns the trimmed UTF-8 text. The output file is deleted in every case.
    /// </summary>
    public static string Transcribe(string wav, string model, string ffmpeg, string whisperExe, CancellationToken ct = default(CancellationToken))
    {
        bool useFfmpeg = File.Exists(ffmpeg);
        string modelName = Path.GetFileName(model);
        // The FFmpeg filter gets the model by bare file name, so the process runs in the model's
        // folder and writes its text file there; whisper-cli works in the temp folder with full
        // paths.
        string work = useFfmpeg ? Path.GetDirectoryName(Path.GetFullPath(model)) : Path.GetTempPath();
        string stem = "stt-" + Guid.NewGuid().ToString("N");
        string output = Path.Combine(work, stem);
        Func<string, string> q = s => "\"" + s + "\"";
        string args;
        if (useFfmpeg)
        {
            // The model name is placed inside the filter argument string, so only plain letters,
            // digits, dots, underscores and hyphens with a .bin extension are accepted.
            if (!Regex.IsMatch(modelName, @"\A[A-Za-z0-9_.-]+\.bin\z")) throw new IOException("モデル名は半角英数字の .bin にしてください。");
            // The audio is resampled to 16 kHz mono before the filter, which writes plain text to
            // the stem plus .txt; the stream goes to the null muxer, so nothing else is produced.
            args = "-nostdin -hide_banner -loglevel error -i " + q(Path.GetFullPath(wav)) + " -vn -af " + q("aresample=16000,aformat=channel_layouts=mono,whisper=model=" + modelName + ":language=ja:queue=30:use_gpu=false:destination=" + stem + ".txt:format=text") + " -f null -";
        }
        else
        {
            // -of names the output without its extension; whisper-cli adds .txt, which is what is
            // read back below.
            args = "-m " + q(model) + " -f " + q(wav) + " -l ja -otxt -of " + q(output);
        }
        try
        {
            var start = new ProcessStartInfo(useFfmpeg ? ffmpeg : whisperExe, args);
            start.UseShellExecute = false; start.CreateNoWindow = true; start.WorkingDirectory = work;
            using (var process = Process.Start(start))
            {
                if (process == null) throw new IOException("文字起こしを起動できません。");
                Stopwatch timeout = Stopwatch.StartNew();
                // Polls every 100 ms so cancellation is seen quickly. After a kill the process
                // gets 5 seconds to exit; cancellation is reported before the timeout error.
                while (!process.WaitForExit(100))
                {
                    if (ct.IsCancellationRequested || timeout.ElapsedMilliseconds >= 90000)
                    {
                        try { process.Kill(); } catch (InvalidOperationException) { }
                        process.WaitForExit(5000);
                        ct.ThrowIfCancellationRequested();
                        throw new TimeoutException("文字起こしが90秒を超えました。");
                    }
                }
                // A non-zero exit code or a missing text file counts as failure even if the
                // process ended normally.
                if (process.ExitCode != 0 || !File.Exists(output + ".txt")) throw new IOException("文字起こしが失敗しました（終了コード " + process.ExitCode + "）。");
                // Output over 100000 bytes is rejected before reading, which bounds memory and the
                // later 2500-character check.
                if (new FileInfo(output + ".txt").Length > 100000) throw new IOException("文字起こしの出力が大きすぎます。");
                return File.ReadAllText(output + ".txt", Encoding.UTF8).Trim();
            }
        }
        finally { try { File.Delete(output + ".txt"); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

}
