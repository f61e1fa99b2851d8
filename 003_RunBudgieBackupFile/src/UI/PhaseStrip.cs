/*
 * Paints one marker per PhaseNames entry in equal cells. A finished step gets a green check, the
 * running step an amber dot, and a pending or skipped step an outlined ring. Callers drive the
 * strip through Current, which is a phase index or -1 for idle, and through SecondarySkipped. Both
 * setters repaint only on a real change, and OnPaint derives every marker and label from those two
 * fields.
 */
namespace RunBudgieBackupFile.UI;

using System.ComponentModel;

/// <summary>
/// Four-step checklist/bullet strip across the bottom of the form:
/// Pre Backup Steps - Copying to Primary - Copy to Secondary - Validating ->
/// idle / in-progress (amber) / done (green check).
/// </summary>
internal sealed class PhaseStrip : Control
{
    /// <summary>
    /// This order defines the indexes used by Current and SecondaryIndex, and the numbers shown in
    /// pending labels.
    /// </summary>
    public static readonly string[] PhaseNames =
        { "Pre Backup Steps", "Copying to Primary Backup", "Copy to Secondary Location", "Validating Backups" };

    /// <summary>Which index (0-based) into PhaseNames the Secondary step occupies.</summary>
    public const int SecondaryIndex = 2;

    private int _current = -1;
    private bool _secondarySkipped;

    public PhaseStrip()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        DoubleBuffered = true;
        BackColor = Theme.FormBack;
        TabStop = false;
        Height = 26;
    }

    /// <summary>0..3 = phase in progress (0-based index into PhaseNames); -1 = idle.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Current
    {
        get => _current;
        set { if (_current == value) return; _current = value; Invalidate(); }
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool SecondarySkipped
    {
        get => _secondarySkipped;
        set { if (_secondarySkipped == value) return; _secondarySkipped = value; Invalidate(); }
    }

    public void Reset()
    {
        Current = -1;
        // The extra Invalidate repaints even when Current was already -1, which the setter alone
        // would skip.
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using (var b = new SolidBrush(BackColor)) g.FillRectangle(b, ClientRectangle);

        int n = PhaseNames.Length;
        // Cells are equal and at least 60 px wide. For example, an 800 px strip gives 200 px
        // cells; a strip narrower than 240 px lets the last cells run past the right edge instead
        // of shrinking.
        int cell = Math.Max(60, Width / n);
        for (int i = 0; i < n; i++)
        {
            var cellRect = new Rectangle(i * cell, 0, cell - 8, Height);
            bool skipped = i == SecondaryIndex && _secondarySkipped;
            // Every step before Current counts as done. With Current 2, steps 0 and 1 show checks,
            // and with -1 none do. A skipped Secondary step never shows as done or running, even
            // after Current passes it.
            bool done = !skipped && _current >= 0 && i < _current;
            bool running = !skipped && i == _current;
            var textColor = skipped ? Theme.Grey : done ? Theme.GreenDark : running ? Theme.Warning : Theme.Muted;

            // Checkmark bullet (or muted ring for pending steps)
            var dot = new Rectangle(cellRect.X, cellRect.Y + (Height - 14) / 2, 14, 14);
            if (done)
            {
                using (var b = new SolidBrush(Theme.Green)) g.FillEllipse(b, dot);
                using var pen = new Pen(Color.White, 1.8f);
                // Three points inside the 14 px circle trace the check mark in white.
                g.DrawLines(pen, new[]
                {
                    new Point(dot.X + 3, dot.Y + 7),
                    new Point(dot.X + 6, dot.Y + 10),
                    new Point(dot.X + 11, dot.Y + 4)
                });
            }
            else if (running)
            {
                using (var b = new SolidBrush(Theme.Warning)) g.FillEllipse(b, dot);
            }
            else
            {
                using var pen = new Pen(skipped ? Theme.Grey : Theme.BorderPanel, 1.5f);
                g.DrawEllipse(pen, dot);
            }

            // Text starts 6 px past the dot, and its width never drops below 10 px.
            var textRect = new Rectangle(dot.Right + 6, cellRect.Y,
                Math.Max(10, cellRect.Width - dot.Width - 6), Height);
            // Pending steps get a number prefix, such as "3. Copy to Secondary Location". Done and
            // running steps show the bare name, and a skipped step adds " - skipped".
            var label = skipped ? $"{i + 1}. {PhaseNames[i]} - skipped"
                       : (done || running) ? PhaseNames[i] : $"{i + 1}. {PhaseNames[i]}";
            // Only the running step's label is bold.
            var font = running ? Theme.BodyBold : Theme.Body;
            TextRenderer.DrawText(g, label, font, textRect, textColor,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }
}
