/*
 * Plots read and write throughput as two lines over a run. Reset clears both buffers and turns
 * sampling on. AddSample then appends one read/write pair per call, and both lists are trimmed
 * together so they stay the same length. Stop turns sampling off but keeps the data; Clear turns
 * it off and discards everything. OnPaint scales to a rounded maximum from NiceMax, down-samples
 * each list to the plot's pixel width with Project, and then draws the grid, write area and line,
 * read line, time axis and legend. The peak only rises until the next Reset or Clear, even after
 * the sample that set it is dropped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RunBudgieBackupFile.UI;

/// <summary>Read + write MB/s over the run: one point every <see cref="SecondsPerSample"/> seconds; once the buffer
/// holds <see cref="MaxSamples"/> samples the oldest one is dropped for each new one.</summary>
internal sealed class SpeedChart : Control
{
    public const int SecondsPerSample = 5;
    /// <summary>
    /// At 5 seconds per sample, 4,320 samples hold six hours of history.
    /// </summary>
    private const int MaxSamples = 4_320;

    private readonly List<float> _read = new();
    private readonly List<float> _write = new();
    private float _peak;
    /// <summary>
    /// This flag is false from construction and set true only by Reset. AddSample ignores anything
    /// that arrives before Reset or after Stop or Clear.
    /// </summary>
    private bool _active;
    private string _idleText = "Waiting for a backup to start";

    public SpeedChart()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
                 ControlStyles.ResizeRedraw, true);
        DoubleBuffered = true;
        BackColor = Theme.PlotBack;
        TabStop = false;
    }

    public float LastRead => _read.Count > 0 ? _read[^1] : 0f;
    public float LastWrite => _write.Count > 0 ? _write[^1] : 0f;
    public float Peak => _peak;
    /// <summary>
    /// Both lists always hold the same count, so the write list serves as the sample count.
    /// </summary>
    public int SampleCount => _write.Count;

    /// <summary>Mean write MB/s over the samples kept so far.</summary>
    public float AverageWrite
    {
        get
        {
            if (_write.Count == 0) return 0f;
            double sum = 0;
            foreach (var v in _write) sum += v;
            return (float)(sum / _write.Count);
        }
    }

    public void Reset()
    {
        _read.Clear(); _write.Clear(); _peak = 0f; _active = true; Invalidate();
    }

    public void Stop()
    {
        _active = false;
        // Stop keeps the collected samples so the final graph stays on screen. With no samples,
        // the waiting prompt returns instead.
        _idleText = _write.Count > 0 ? "Backup finished - final speed graph shown" : "Waiting for a backup to start";
        Invalidate();
    }

    public void Clear()
    {
        _read.Clear(); _write.Clear(); _peak = 0f; _active = false;
        _idleText = "Waiting for a backup to start";
        Invalidate();
    }

    public void AddSample(double readMBs, double writeMBs)
    {
        if (!_active) return;
        // Negative rates are clamped to zero so they cannot pull a line below the axis.
        var r = (float)Math.Max(0, readMBs);
        var w = (float)Math.Max(0, writeMBs);
        _read.Add(r);
        _write.Add(w);
        // Once the buffer is full, each new sample pushes out the oldest one. RemoveAt(0) shifts
        // the whole list on every call.
        if (_write.Count > MaxSamples) { _read.RemoveAt(0); _write.RemoveAt(0); }
        if (r > _peak) _peak = r;
        if (w > _peak) _peak = w;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var outer = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        using (var bg = new SolidBrush(Theme.PlotBack)) g.FillRectangle(bg, outer);

        // y-axis labels live to the right of the plot area, in this gutter.
        const int gutter = 40;
        // The plot leaves 8 px on the left, 22 px at the top for the legend, 18 px at the bottom
        // for time labels and the 40 px gutter on the right. The 10 px minimums keep the rectangle
        // valid in a tiny control.
        var plot = new Rectangle(outer.Left + 8, outer.Top + 22, Math.Max(10, outer.Width - 8 - gutter), Math.Max(10, outer.Height - 22 - 18));
        var niceMax = NiceMax(_peak);

        using (var grid = new Pen(Theme.GridLine))
        using (var label = new SolidBrush(Theme.Faint))
        {
            for (var i = 0; i <= 4; i++)
            {
                // Five lines split the plot into quarters. The bottom line (i = 4) stands for zero
                // and gets no label. With niceMax 200, the labels read 200, 150, 100 and 50 from
                // the top.
                var y = plot.Top + plot.Height * i / 4;
                g.DrawLine(grid, plot.Left, y, plot.Right, y);
                if (i < 4)
                    TextRenderer.DrawText(g, (niceMax * (4 - i) / 4f).ToString("0"), Theme.Secondary, new Point(plot.Right + 4, y - 7), Theme.Faint);
            }
        }

        // DrawLines needs at least two points. Until there are two, a message is shown instead:
        // the measuring hint while active, otherwise the idle text set by Stop or Clear.
        if (_write.Count < 2)
        {
            using (var muted = new SolidBrush(Theme.Muted))
            {
                using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(_active ? $"Measuring - first point after {SecondsPerSample} seconds" : _idleText, Theme.Secondary, muted, plot, sf);
            }
        }
        else
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var writePts = Project(_write, plot, niceMax);
            var readPts = Project(_read, plot, niceMax);

            // Filled area under the write line
            var fill = new List<PointF>(writePts);
            // Dropping to the plot bottom at the last and then the first x closes the write line
            // into a polygon for the filled area.
            fill.Add(new PointF(writePts[^1].X, plot.Bottom - 1));
            fill.Add(new PointF(writePts[0].X, plot.Bottom - 1));
            using (var fillBrush = new SolidBrush(Theme.SeriesWriteFill)) g.FillPolygon(fillBrush, fill.ToArray());
            using (var writePen = new Pen(Theme.SeriesWrite, 1.5f) { LineJoin = LineJoin.Round }) g.DrawLines(writePen, writePts);
            using (var readPen = new Pen(Theme.SeriesRead, 2.5f) { LineJoin = LineJoin.Round }) g.DrawLines(readPen, readPts);
            g.SmoothingMode = SmoothingMode.None;

            // The time span is the sample count times SecondsPerSample. For example, 120 samples
            // give 600 s, labelled 0:00, 5:00 and 10:00.
            var totalSeconds = _write.Count * SecondsPerSample;
            DrawAxisLabel(g, "0:00", plot.Left, plot.Bottom + 2, ContentAlignment.TopLeft, plot);
            DrawAxisLabel(g, FmtTime(totalSeconds / 2), plot.Left + plot.Width / 2, plot.Bottom + 2, ContentAlignment.TopCenter, plot);
            DrawAxisLabel(g, FmtTime(totalSeconds), plot.Right, plot.Bottom + 2, ContentAlignment.TopRight, plot);

            // Legend: current read/write
            var lx = plot.Left;
            var ry = outer.Top + 4;
            var rText = "R " + LastRead.ToString("0.0");
            TextRenderer.DrawText(g, rText, Theme.SecondaryBold, new Point(lx, ry), Theme.SeriesRead);
            lx += TextRenderer.MeasureText(rText, Theme.SecondaryBold).Width + 8;
            var wText = "W " + LastWrite.ToString("0.0") + " MB/s";
            TextRenderer.DrawText(g, wText, Theme.SecondaryBold, new Point(lx, ry), Theme.SeriesWrite);
        }

        using (var border = new Pen(Theme.GridLine)) g.DrawRectangle(border, outer);
    }

    private static void DrawAxisLabel(Graphics g, string text, int x, int y, ContentAlignment align, Rectangle plot)
    {
        var size = TextRenderer.MeasureText(text, Theme.Secondary);
        // The anchor x is turned into a left edge. Centred labels shift left by half their
        // measured width and right-aligned labels by the full width, so the last label ends at the
        // plot's right edge.
        var left = align switch { ContentAlignment.TopCenter => x - size.Width / 2, ContentAlignment.TopRight => x - size.Width, _ => x };
        TextRenderer.DrawText(g, text, Theme.Secondary, new Point(left, y), Theme.Faint);
    }

    /// <summary>Down-sample the series to at most one point per pixel, keeping each bucket's peak so short
    /// spikes still show.</summary>
    private static PointF[] Project(List<float> samples, Rectangle plot, float max)
    {
        // Each output point covers a bucket of input samples and takes its maximum. For example,
        // 1,000 samples on a 300 px plot give 298 points: point 0 takes samples 0 to 2 and point 1
        // takes samples 3 to 5. With fewer samples than pixels, each point is one sample, spread
        // evenly across the width.
        var pixels = Math.Max(2, plot.Width - 2);
        var count = Math.Min(pixels, samples.Count);
        var pts = new PointF[count];
        for (var i = 0; i < count; i++)
        {
            // The long casts keep the product of index and sample count from overflowing int
            // before the division.
            var from = (int)((long)i * samples.Count / count);
            var to = (int)((long)(i + 1) * samples.Count / count);
            if (to <= from) to = from + 1;
            var v = 0f;
            for (var j = from; j < to && j < samples.Count; j++) if (samples[j] > v) v = samples[j];
            var x = plot.Left + 1 + i * (float)pixels / Math.Max(1, count - 1);
            // The y value is measured up from the plot bottom. It is scaled so niceMax lands 5 px
            // below the top, and since every value is at most the peak, no point rises above that.
            var y = plot.Bottom - 1 - (v / max) * (plot.Height - 6);
            pts[i] = new PointF(Math.Min(x, plot.Right - 1), y);
        }
        return pts;
    }

    private static float NiceMax(float peak)
    {
        // Rounds the peak up to the next step of a 1-2-5 sequence so the grid labels are round
        // numbers. A peak of 37 gives 50 and 640 gives 1000; above 5000 it rounds up to the next
        // thousand, so 7300 gives 8000. With no data the scale is 10.
        if (peak <= 0) return 10;
        foreach (var step in new[] { 1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000 })
            if (peak <= step) return step;
        return (float)(Math.Ceiling(peak / 1000.0) * 1000);
    }

    private static string FmtTime(int seconds)
    {
        var t = TimeSpan.FromSeconds(seconds);
        // Under an hour the form is m:ss, so 300 s gives 5:00; from one hour on it becomes
        // h:mm:ss.
        return t.TotalHours >= 1 ? ((int)t.TotalHours) + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00")
                                  : t.Minutes + ":" + t.Seconds.ToString("00");
    }
}
