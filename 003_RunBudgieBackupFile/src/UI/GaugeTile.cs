/*
 * Paints a white bordered tile showing an upper-cased caption, a value in a large or small font
 * with an optional unit after it, and a rounded bar along the bottom. Callers choose one of three
 * display modes through SetValue, SetCombo or SetText. Each mode method stores its state in the
 * fields and calls Invalidate, and OnPaint redraws everything from those fields. With
 * ThresholdColors on, the bar turns amber above 0.6 and red above 0.8.
 */
namespace RunBudgieBackupFile.UI;

using System.ComponentModel;

/// <summary>
/// Flat white live-stat tile with a caption, a value, optional unit, and a
/// horizontal progress bar.
/// </summary>
internal sealed class GaugeTile : Control
{
    /// <summary>
    /// Bar fill from 0 to 1. The setters clamp it, so OnPaint never draws the fill past the track.
    /// </summary>
    private double _fraction;
    private bool _threshold;
    private bool _small;
    private string _caption = "";
    private string _value = "-";
    private string _unit = "";

    public GaugeTile()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        DoubleBuffered = true;
        BackColor = Color.White;
        TabStop = false;
        Size = new Size(180, 74);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Caption
    {
        get => _caption;
        set { _caption = value ?? ""; Invalidate(); }
    }

    [DefaultValue(false),
     DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ThresholdColors
    {
        get => _threshold;
        set { _threshold = value; Invalidate(); }
    }

    /// <summary>Number display: large value, optional trailing unit, bar to 'fraction'.</summary>
    public void SetValue(string value, double fraction, string? unit = null)
    {
        _value = value ?? "";
        // A null unit keeps the previous unit, so repeated value updates need not resend it.
        if (unit != null) _unit = unit;
        // For example, 1.4 becomes 1 and -0.2 becomes 0.
        _fraction = Math.Clamp(fraction, 0, 1);
        _small = false;
        Invalidate();
    }

    /// <summary>
    /// Combo display: small text label plus a bar to 'fraction'.
    /// </summary>
    public void SetCombo(string text, double fraction, string? unit = null)
    {
        _value = text ?? "";
        if (unit != null) _unit = unit;
        _fraction = Math.Clamp(fraction, 0, 1);
        _small = true;
        Invalidate();
    }

    /// <summary>Label display: small text, no progress bar.</summary>
    public void SetText(string text)
    {
        _value = text ?? "";
        // Clearing the unit and the fraction leaves only the empty grey track, because OnPaint
        // skips the fill at or below 0.001.
        _unit = "";
        _fraction = 0;
        _small = true;
        Invalidate();
    }

    public void SetUnit(string unit)
    {
        _unit = unit ?? "";
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        var outer = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var b = new SolidBrush(Color.White)) g.FillRectangle(b, outer);
        using (var pen = new Pen(Theme.BorderLight)) g.DrawRectangle(pen, outer);

        TextRenderer.DrawText(g, _caption.ToUpperInvariant(), Theme.GaugeCaption,
            new Point(10, 8), Theme.Faint, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

        var vf = _small ? Theme.GaugeValueSmall : Theme.GaugeValue;
        var size = TextRenderer.MeasureText(g, _value, vf);
        int valueTop = 22;
        TextRenderer.DrawText(g, _value, vf, new Point(8, valueTop),
            Theme.StatValue, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        if (_unit.Length > 0)
        {
            var uSize = TextRenderer.MeasureText(g, _unit, Theme.Secondary);
            // Bottom-aligns the unit with the value and raises it 2 px. For example, a value 30 px
            // high and a unit 15 px high give uy = 22 + 30 - 15 - 2 = 35.
            int uy = valueTop + size.Height - uSize.Height - 2;
            TextRenderer.DrawText(g, _unit, Theme.Secondary, new Point(8 + size.Width - 2, uy),
                Theme.Faint, TextFormatFlags.NoPrefix);
        }

        // A 5 px track sits 14 px above the bottom with 10 px side margins. Math.Max keeps it at
        // least 2 px wide on very narrow tiles.
        var track = new Rectangle(10, Height - 14, Math.Max(2, Width - 20), 5);
        using (var b = new SolidBrush(Theme.RingTrack)) FillRounded(g, b, track);
        if (_fraction > 0.001)
        {
            // Width is proportional with a 2 px minimum. For example, a 160 px track at 0.25 gives
            // a 40 px fill.
            var fill = new Rectangle(track.X, track.Y, Math.Max(2, (int)(track.Width * _fraction)), track.Height);
            var color = Theme.Green;
            if (_threshold)
            {
                // The red band is checked first: 0.85 is red, 0.7 is amber, and exactly 0.6 stays
                // green.
                if (_fraction > 0.8) color = Theme.Error;
                else if (_fraction > 0.6) color = Theme.Warning;
            }
            using var b = new SolidBrush(color);
            FillRounded(g, b, fill);
        }
    }

    private static void FillRounded(Graphics g, Brush brush, Rectangle r)
    {
        // Two end arcs each as wide as the height need a width greater than the height, so
        // anything narrower is filled square.
        if (r.Width <= r.Height) { g.FillRectangle(brush, r); return; }
        int d = r.Height;
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        // A left half-circle from 90 to 270 degrees and a right one from 270, joined by
        // CloseFigure, form a pill shape.
        path.AddArc(r.X, r.Y, d, d, 90, 180);
        path.AddArc(r.Right - d, r.Y, d, d, 270, 180);
        path.CloseFigure();
        g.FillPath(brush, path);
    }
}
