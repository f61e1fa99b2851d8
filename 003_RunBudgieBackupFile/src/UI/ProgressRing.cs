/*
 * Draws a circular progress indicator from three inputs: Value (a fraction), Paused and ArcColor.
 * Each setter repaints only when its value really changes, and OnPaint redraws the whole ring from
 * those fields. The track, the arc and the centred percentage all scale with the control's width,
 * so the ring keeps its proportions at any size.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace RunBudgieBackupFile.UI;

/// <summary>Progress ring: a grey track that the work done so far fills clockwise, starting at the top, with the
/// percentage in the middle. While paused the arc is drawn in GreenPaused instead of the arc colour.</summary>
internal sealed class ProgressRing : Control
{
    /// <summary>
    /// Kept within 0 to 1 by the Value setter. OnPaint turns it into both the sweep angle and the
    /// rounded percentage.
    /// </summary>
    private double _value;   // 0..1
    private bool _paused;

    public ProgressRing()
    {
        // Double buffering with user paint avoids flicker on frequent repaints. ResizeRedraw
        // repaints on resize because every drawn size depends on the control's dimensions.
        // SupportsTransparentBackColor must be on before the Transparent BackColor below can be
        // set.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        DoubleBuffered = true;
        Size = new Size(64, 64);
        BackColor = Color.Transparent;
        TabStop = false;
    }

    [DefaultValue(0.0)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public double Value
    {
        get => _value;
        set
        {
            var v = Math.Clamp(value, 0d, 1d);
            // Changes under 0.0005 are ignored so tiny progress updates don't force a repaint.
            // After 0.4200, a new value of 0.4203 is dropped but 0.4210 is drawn.
            if (Math.Abs(v - _value) < 0.0005) return;
            _value = v;
            Invalidate();
        }
    }

    [DefaultValue(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Paused
    {
        get => _paused;
        set { if (_paused == value) return; _paused = value; Invalidate(); }
    }

    private Color _arc = Theme.Green;

    /// <summary>Arc colour while not paused. Paused is handled by Paused + GreenPaused.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color ArcColor
    {
        get => _arc;
        set { if (_arc == value) return; _arc = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // At the default 64 px width the stroke is 12 px and the inset 7 px. The 6 px floor keeps
        // the ring visible on narrow controls, and the inset keeps the centred pen inside the
        // bounds.
        var stroke = Math.Max(6f, Width * 12f / 64f);
        var inset = stroke / 2f + 1f;
        var rect = new RectangleF(inset, inset, Width - inset * 2f, Height - inset * 2f);

        using (var trackPen = new Pen(Theme.RingTrack, stroke) { StartCap = System.Drawing.Drawing2D.LineCap.Flat, EndCap = System.Drawing.Drawing2D.LineCap.Flat })
            g.DrawEllipse(trackPen, rect);

        if (_value > 0)
        {
            using var arcPen = new Pen(_paused ? Theme.GreenPaused : _arc, stroke) { StartCap = System.Drawing.Drawing2D.LineCap.Flat, EndCap = System.Drawing.Drawing2D.LineCap.Flat };
            // The arc starts at -90 degrees (the top) and a positive sweep runs clockwise, so a
            // Value of 0.25 sweeps 90 degrees.
            g.DrawArc(arcPen, rect, -90f, (float)(_value * 360.0));
        }

        // The percentage is rounded, so 0.996 already shows 100%. The font is 15 pt at 64 px wide,
        // with a floor of 8 pt.
        var pct = ((int)Math.Round(_value * 100.0)) + "%";
        var fontSize = Math.Max(8f, Width * 15f / 64f);
        using var font = new Font(Theme.RingPercent.FontFamily, fontSize, FontStyle.Regular, GraphicsUnit.Point);
        using var fore = new SolidBrush(Theme.Text);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(pct, font, fore, new RectangleF(0, 0, Width, Height), sf);
    }
}
