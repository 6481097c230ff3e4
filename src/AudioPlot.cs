/*
 * Draws the last few seconds of 16-bit mono audio as a waveform of per-frame peaks, with a caption
 * in the corner. Feed takes one 640-byte frame at a time and records its peak in MeasuredPeak;
 * SetState changes the caption and can start the history afresh.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class AudioPlot : Control {
    /// <summary>
    /// Four seconds of 20 ms frames, oldest first from next.
    /// </summary>
    private readonly float[] peaks = new float[200];
    private int next, count;
    private string caption = "";
    /// <summary>
    /// Peak of the last fed frame as a fraction of full scale.
    /// </summary>
    public double MeasuredPeak { get; private set; }

    public AudioPlot() {
        Dock = DockStyle.Fill; DoubleBuffered = true; ResizeRedraw = true;
        BackColor = Color.FromArgb(29, 36, 55); ForeColor = Color.FromArgb(162, 177, 204);
        Margin = new Padding(0, 6, 0, 6);
    }

    public void Feed(byte[] frame) {
        int peak = 0;
        for (int i = 0; i + 1 < frame.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)(short)(frame[i] | frame[i + 1] << 8)));
        MeasuredPeak = peak / 32768.0;
        peaks[next] = (float)MeasuredPeak; next = (next + 1) % peaks.Length; count = Math.Min(count + 1, peaks.Length);
        Invalidate();
    }

    /// <summary>
    /// With clear the drawn history and the measured peak start from zero.
    /// </summary>
    public void SetState(string caption, bool clear) {
        this.caption = caption ?? "";
        if (clear) { next = count = 0; MeasuredPeak = 0; }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        int middle = Height / 2, top = 24;
        float scale = Math.Max(1, middle - top);
        using (var axis = new Pen(Color.FromArgb(79, 94, 124)))
        using (var wave = new Pen(Color.FromArgb(109, 212, 231)))
        using (var ink = new SolidBrush(ForeColor)) {
            e.Graphics.DrawLine(axis, 0, middle, Width, middle);
            // The newest frame sits at the right edge; each frame takes an equal share of the width.
            float step = Width / (float)peaks.Length;
            for (int i = 0; i < count; i++) {
                float value = peaks[(next - count + i + peaks.Length) % peaks.Length] * scale;
                float x = Width - (count - i) * step;
                e.Graphics.DrawLine(wave, x, middle - value, x, middle + value);
            }
            e.Graphics.DrawString(caption, Font, ink, 8, 4);
        }
    }
}
