/*
 * The sound check dialog: it names the chosen input and the default output, records three seconds
 * from the input with the microphone gain, draws them, plays the take back on the default output at
 * the playback gain and tells whether the level was too quiet, clipped or good. A preview opens no
 * device. Offscreen and VerifyUi let the self-tests lay out and draw forms without showing them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class SoundCheck : Form {
    private const int TakeBytes = VoiceGate.Rate * 2 * 3;
    private readonly AudioPlot plot = new AudioPlot();
    private readonly Label result = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Button record = new Button { Text = "3秒録音して再生", AutoSize = true, MinimumSize = new Size(0, 34) };
    private readonly Button close = new Button { Text = "閉じる", AutoSize = true, MinimumSize = new Size(0, 34), DialogResult = DialogResult.Cancel };
    private readonly CancellationTokenSource life = new CancellationTokenSource();
    private readonly int deviceId, micGain, voiceGain;
    private readonly bool preview;

    public SoundCheck(int deviceId, string deviceName, string outputName, bool preview, int micGain, int voiceGain) {
        this.deviceId = deviceId; this.preview = preview; this.micGain = micGain; this.voiceGain = voiceGain;
        Text = "音声チェック"; ClientSize = new Size(600, 400); MinimumSize = new Size(520, 380);
        AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Yu Gothic UI", 10); Padding = new Padding(14);
        StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
        BackColor = Color.FromArgb(19, 24, 39); ForeColor = Color.FromArgb(235, 240, 250);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
        foreach (float height in new[] { 30F, 30F, 0F, 60F, 50F }) root.RowStyles.Add(new RowStyle(height == 0F ? SizeType.Percent : SizeType.Absolute, height == 0F ? 100 : height));
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        foreach (var b in new[] { record, close }) { b.FlatStyle = FlatStyle.Flat; b.BackColor = Color.FromArgb(40, 53, 77); b.ForeColor = ForeColor; }
        buttons.Controls.AddRange(new Control[] { record, close });
        root.Controls.Add(new Label { Text = "入力：" + deviceName, Dock = DockStyle.Fill, AutoEllipsis = true }, 0, 0);
        root.Controls.Add(new Label { Text = "出力（Windows既定）：" + outputName, Dock = DockStyle.Fill, AutoEllipsis = true }, 0, 1);
        root.Controls.Add(plot, 0, 2); root.Controls.Add(result, 0, 3); root.Controls.Add(buttons, 0, 4);
        Controls.Add(root); CancelButton = close;
        result.Text = "話しながら録音し、そのまま再生して聞こえ方を確かめます。";
        plot.SetState("マイク OFF", true);
        record.Click += async (s, e) => await Run();
        FormClosed += (s, e) => life.Cancel();
    }

    /// <summary>
    /// Records, plots and plays back one take; the button stays disabled meanwhile.
    /// </summary>
    private async Task Run() {
        if (preview || !record.Enabled) return;
        record.Enabled = false;
        var take = new List<byte>(TakeBytes);
        try {
            using (var input = new PcmInput(deviceId)) {
                plot.SetState("録音中（3秒）", true); result.Text = "話してください。";
                DateTime arrival = DateTime.UtcNow;
                while (take.Count < TakeBytes) {
                    var frame = input.Read();
                    if (frame == null) {
                        // No frame for two seconds counts as a lost input, as in VoiceEnrollment.
                        if (DateTime.UtcNow - arrival > TimeSpan.FromSeconds(2)) throw new IOException("入力が途切れました。");
                        await Task.Delay(20, life.Token); continue;
                    }
                    arrival = DateTime.UtcNow;
                    Dialogue.ScalePcm(frame, micGain); plot.Feed(frame); take.AddRange(frame);
                }
            }
            byte[] pcm = take.ToArray(); double peak = 0;
            for (int i = 0; i + 1 < pcm.Length; i += 2) peak = Math.Max(peak, Math.Abs((short)(pcm[i] | pcm[i + 1] << 8)) / 32768.0);
            plot.SetState("再生中 / マイク OFF", false); result.Text = "録音を再生しています。";
            byte[] wav;
            using (var stream = new MemoryStream()) { VoiceGate.WriteWave(stream, pcm); wav = stream.ToArray(); }
            await Task.Run(() => LocalVoice.Play(wav, voiceGain, life.Token, null), life.Token);
            string level = "最大レベル " + Math.Round(peak * 100) + "%：";
            result.Text = level + (peak < .05 ? "小さすぎます。マイク音量を上げてください。" : peak >= .99 ? "音が割れています。マイク音量を下げてください。" : "ちょうどよい音量です。");
            plot.SetState("マイク OFF", false);
        } catch (OperationCanceledException) {
        } catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is DllNotFoundException) {
            if (!IsDisposed) { result.Text = "確認できませんでした：" + ex.Message; plot.SetState("マイク OFF", false); }
        } finally { if (!IsDisposed) record.Enabled = true; }
    }

    /// <summary>
    /// Shows the form left of every screen, without a taskbar entry, so that it is laid out and can
    /// be drawn.
    /// </summary>
    internal static void Offscreen(Form form) {
        Rectangle screens = SystemInformation.VirtualScreen;
        form.StartPosition = FormStartPosition.Manual; form.ShowInTaskbar = false;
        form.Location = new Point(screens.Left - form.Width - 200, screens.Top);
        form.Show();
    }

    /// <summary>
    /// Lays out a preview offscreen and throws unless the button texts fit and the plot has room;
    /// the drawing is saved when pngPath is set.
    /// </summary>
    internal static void VerifyUi(string pngPath) {
        using (var form = new SoundCheck(0, "マイク（確認用）", "スピーカー（確認用）", true, 100, 100)) {
            Offscreen(form); form.PerformLayout();
            foreach (var button in new[] { form.record, form.close }) {
                Size needed = TextRenderer.MeasureText(button.Text, button.Font);
                if (needed.Width + 8 > button.ClientSize.Width || needed.Height + 6 > button.ClientSize.Height) throw new Exception("sound check button clipped: " + button.Text);
            }
            if (form.plot.Height < 100 || form.plot.Width < 300) throw new Exception("sound check plot: " + form.plot.Size);
            if (pngPath == null) return;
            using (var bitmap = new Bitmap(form.Width, form.Height)) {
                form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                bitmap.Save(pngPath, ImageFormat.Png);
            }
        }
    }
}
