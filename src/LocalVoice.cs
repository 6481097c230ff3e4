/*
 * Settings and client of the Irodori TTS service that speaks replies on this PC. The settings live
 * in windows-local-voice.json as {"enabled", "url", "voice_id"}. Check asks the service for its
 * voices, Generate turns a reply into a 16-bit PCM WAV, Play sends that WAV to the default output
 * through winmm, and Edit is the small dialog that changes the settings.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class LocalVoice {
    public bool Enabled { get; private set; }
    public string Url { get; private set; } = "";
    public string VoiceId { get; private set; } = "";
    /// <summary>
    /// An absolute http URL and a voice id.
    /// </summary>
    public bool Configured {
        get { Uri uri; return Uri.TryCreate(Url, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttp && VoiceId.Trim().Length > 0; }
    }

    /// <summary>
    /// A missing file gives the disabled default; a file that is not a JSON object throws.
    /// </summary>
    public static LocalVoice Load(string path) {
        if (!File.Exists(path)) return new LocalVoice();
        var o = Wire.Obj(File.ReadAllText(path));
        if (o == null) throw new InvalidDataException("windows-local-voice.json");
        return new LocalVoice { Enabled = Equals(Wire.Get(o, "enabled"), true), Url = Wire.Str(o, "url"), VoiceId = Wire.Str(o, "voice_id") };
    }

    /// <summary>
    /// Writes a temp file and swaps it in, as SaveAudioPrefs does.
    /// </summary>
    public void Save(string path) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temp, Wire.Encode(new { enabled = Enabled, url = Url, voice_id = VoiceId }));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private static HttpClient Client() {
        return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(90) };
    }
    private Uri Endpoint(string name) { return new Uri(Url.TrimEnd('/') + "/" + name); }

    /// <summary>
    /// Throws unless the service lists this voice id.
    /// </summary>
    public async Task Check(CancellationToken ct) {
        using (var http = Client())
        using (var res = await http.GetAsync(Endpoint("voices"), ct)) {
            if (!res.IsSuccessStatusCode) throw new HttpRequestException("Irodori HTTP " + (int)res.StatusCode);
            var voices = Wire.Get(Wire.Obj(await res.Content.ReadAsStringAsync()), "voices") as IList;
            if (voices == null || !voices.Cast<object>().Any(v => Equals(v, VoiceId))) throw new InvalidDataException("Irodori voice " + VoiceId);
        }
    }

    /// <summary>
    /// Returns the WAV bytes the service made for the text; anything but 16-bit PCM WAV throws.
    /// </summary>
    public async Task<byte[]> Generate(string text, CancellationToken ct) {
        using (var http = Client())
        using (var body = new StringContent(Wire.Encode(new { text, voice_id = VoiceId }), Encoding.UTF8, "application/json"))
        using (var res = await http.PostAsync(Endpoint("tts"), body, ct)) {
            if (!res.IsSuccessStatusCode) throw new HttpRequestException("Irodori HTTP " + (int)res.StatusCode);
            byte[] wav = await res.Content.ReadAsByteArrayAsync();
            Winmm.Format format; Pcm(wav, out format);
            return wav;
        }
    }

    /// <summary>
    /// Finds the fmt and data chunks of a RIFF WAVE file and returns a copy of the samples.
    /// </summary>
    private static byte[] Pcm(byte[] wav, out Winmm.Format format) {
        format = new Winmm.Format();
        if (wav == null || wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE") throw new InvalidDataException("WAV");
        bool fmt = false;
        for (int at = 12; at + 8 <= wav.Length; ) {
            string id = Encoding.ASCII.GetString(wav, at, 4); int length = BitConverter.ToInt32(wav, at + 4);
            if (length < 0) break;
            if (id == "fmt " && length >= 16 && at + 24 <= wav.Length) {
                format = Winmm.Format.Pcm(BitConverter.ToInt32(wav, at + 12), BitConverter.ToUInt16(wav, at + 10));
                fmt = BitConverter.ToUInt16(wav, at + 8) == 1 && BitConverter.ToUInt16(wav, at + 22) == 16 && format.Channels > 0 && format.Rate > 0;
            }
            if (id == "data" && fmt) {
                var pcm = new byte[Math.Min(length, wav.Length - at - 8) / format.BlockAlign * format.BlockAlign];
                Buffer.BlockCopy(wav, at + 8, pcm, 0, pcm.Length);
                return pcm;
            }
            at += 8 + length + (length & 1);
        }
        throw new InvalidDataException("16-bit PCM WAV");
    }

    /// <summary>
    /// Plays the WAV on the default output with the gain applied, calls onQueued once it is queued
    /// and returns when it has played. Cancellation stops the output and throws.
    /// </summary>
    public static void Play(byte[] wav, int gain, CancellationToken ct, Action onQueued) {
        Winmm.Format format;
        byte[] pcm = Pcm(wav, out format);
        Dialogue.ScalePcm(pcm, gain);
        IntPtr handle, data = Marshal.AllocHGlobal(Math.Max(1, pcm.Length)), header = Marshal.AllocHGlobal((int)Winmm.HeaderSize);
        try {
            Marshal.Copy(pcm, 0, data, pcm.Length);
            Marshal.StructureToPtr(new Winmm.Header { Data = data, BufferLength = (uint)pcm.Length }, header, false);
            uint result = Winmm.waveOutOpen(out handle, Winmm.MapperId, ref format, IntPtr.Zero, IntPtr.Zero, 0);
            if (result != 0) throw new IOException("音声を再生できません（winmm " + result + "）。");
            try {
                result = Winmm.waveOutPrepareHeader(handle, header, Winmm.HeaderSize);
                if (result == 0) {
                    result = Winmm.waveOutWrite(handle, header, Winmm.HeaderSize);
                    if (result == 0) {
                        if (onQueued != null) onQueued();
                        while ((Marshal.ReadInt32(header, Winmm.FlagsOffset) & Winmm.Done) == 0) {
                            if (ct.IsCancellationRequested) break;
                            Thread.Sleep(20);
                        }
                    }
                    Winmm.waveOutReset(handle);
                    Winmm.waveOutUnprepareHeader(handle, header, Winmm.HeaderSize);
                }
            } finally { Winmm.waveOutClose(handle); }
            if (result != 0) throw new IOException("音声を再生できません（winmm " + result + "）。");
            ct.ThrowIfCancellationRequested();
        } finally { Marshal.FreeHGlobal(header); Marshal.FreeHGlobal(data); }
    }

    /// <summary>
    /// A modal dialog for the switch, URL and voice id; OK gives a new LocalVoice, cancel null.
    /// </summary>
    public static LocalVoice Edit(Form owner, LocalVoice current) {
        using (var form = new Form { Text = "Windows内での音声生成・再生", ClientSize = new Size(520, 240), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, AutoScaleMode = AutoScaleMode.Dpi, Font = owner.Font, BackColor = owner.BackColor, ForeColor = owner.ForeColor, Padding = new Padding(14) }) {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (float height in new[] { 38F, 40F, 40F, 50F, 46F }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            var enabled = new CheckBox { Text = "返答をIrodoriで生成してこのPCで再生する", Checked = current.Enabled, Dock = DockStyle.Fill };
            var url = new TextBox { Text = current.Url, Dock = DockStyle.Fill, AccessibleName = "IrodoriのURL" };
            var voice = new TextBox { Text = current.VoiceId, Dock = DockStyle.Fill, AccessibleName = "ボイスID" };
            var note = new Label { Text = "例：http://127.0.0.1:8790/　Museがこの端末で再生できる場合はMuseが再生します。", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(162, 177, 204) };
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
            var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            layout.Controls.Add(enabled, 0, 0); layout.SetColumnSpan(enabled, 2);
            layout.Controls.Add(new Label { Text = "URL", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 1); layout.Controls.Add(url, 1, 1);
            layout.Controls.Add(new Label { Text = "ボイスID", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 2); layout.Controls.Add(voice, 1, 2);
            layout.Controls.Add(note, 0, 3); layout.SetColumnSpan(note, 2);
            layout.Controls.Add(buttons, 0, 4); layout.SetColumnSpan(buttons, 2);
            form.Controls.Add(layout); form.AcceptButton = ok; form.CancelButton = cancel;
            if (form.ShowDialog(owner) != DialogResult.OK) return null;
            return new LocalVoice { Enabled = enabled.Checked, Url = url.Text.Trim(), VoiceId = voice.Text.Trim() };
        }
    }
}
