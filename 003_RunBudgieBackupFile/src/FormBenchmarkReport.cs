using System.Drawing.Drawing2D;
using UiTheme = RunBudgieBackupFile.UI.Theme;

namespace RunBudgieBackupFile;

/// <summary>
/// The chart shown after a benchmark: one row per drive with its large-file read and write
/// speed as bars on one scale, its score, and the plain-English verdict underneath.
/// </summary>
public sealed class FormBenchmarkReport : Form
{
    private const int DialogWidth = 700;
    private const int PadLeft = 22;
    private const int HeaderHeight = 78;
    private const int RowHeight = 84;
    private const int BarLeft = 250;
    private const int BarHeight = 14;

    private readonly List<BenchmarkReportRow> _rows;
    private readonly double _scaleMBps;

    private readonly Font _fTitle = new("Segoe UI", 14, FontStyle.Bold);
    private readonly Font _fSub = new("Segoe UI", 9.0f);
    private readonly Font _fRow = new("Segoe UI", 9.75f, FontStyle.Bold);
    private readonly Font _fDetail = new("Segoe UI", 8.25f);

    private FormBenchmarkReport(List<BenchmarkReportRow> rows, BenchmarkOutcome outcome, string wentHow)
    {
        _rows = rows ?? new();
        // One scale for every bar, so a short bar is a slow drive, not a different axis.
        _scaleMBps = Math.Max(1, _rows.Select(r => Math.Max(r.ReadLargeMBps, r.WriteLargeMBps)).DefaultIfEmpty(0).Max());

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        BackColor = UiTheme.FormBack;
        DoubleBuffered = true;
        Text = "Drive benchmark results";
        Icon = AppIcon.Icon;

        string how = outcome switch
        {
            BenchmarkOutcome.Completed => "Finished",
            BenchmarkOutcome.Cancelled => "Stopped early - what was measured is kept",
            _ => "The benchmark ran into a problem - what was measured is kept",
        };
        Controls.Add(new Label
        {
            Text = "How fast your drives are",
            Font = _fTitle,
            ForeColor = UiTheme.Text,
            AutoSize = false,
            Location = new Point(PadLeft, 14),
            Size = new Size(DialogWidth - PadLeft * 2, 26),
        });
        Controls.Add(new Label
        {
            Text = string.IsNullOrWhiteSpace(wentHow) ? how + "." : how + ", " + wentHow + ".",
            Font = _fSub,
            ForeColor = UiTheme.Muted,
            AutoSize = false,
            Location = new Point(PadLeft, 42),
            Size = new Size(DialogWidth - PadLeft * 2, 20),
        });

        int y = HeaderHeight + Math.Max(1, _rows.Count) * RowHeight;
        string words = string.Join("\r\n\r\n", new[]
        {
            _rows.Count == 0 ? "No drives were measured." : "",
            BenchmarkReport.Verdict(_rows),
            BenchmarkReport.SmallFileNote(_rows),
        }.Where(s => !string.IsNullOrEmpty(s)));
        var lblWords = new Label
        {
            Text = words,
            Font = _fSub,
            ForeColor = UiTheme.Text,
            AutoSize = true,
            MaximumSize = new Size(DialogWidth - PadLeft * 2, 0),
            Location = new Point(PadLeft, y),
        };
        Controls.Add(lblWords);
        y += string.IsNullOrEmpty(words) ? 0 : lblWords.PreferredSize.Height + 12;

        var lblScore = new Label
        {
            Text = BenchmarkReport.ScoreExplanation,
            Font = _fDetail,
            ForeColor = UiTheme.Muted,
            AutoSize = true,
            MaximumSize = new Size(DialogWidth - PadLeft * 2, 0),
            Location = new Point(PadLeft, y),
        };
        Controls.Add(lblScore);
        y += lblScore.PreferredSize.Height + 14;

        var btnClose = new Button
        {
            Text = "Close",
            Size = new Size(100, 30),
            Location = new Point(DialogWidth - PadLeft - 100, y),
            DialogResult = DialogResult.OK,
        };
        // Plain text for screenshots, chat and email.
        var btnCopy = new Button
        {
            Text = "Copy as text",
            Size = new Size(120, 30),
            Location = new Point(DialogWidth - PadLeft - 100 - 10 - 120, y),
        };
        btnCopy.Click += (s, e) =>
        {
            try { Clipboard.SetText(BenchmarkReport.AsText(_rows)); }
            catch (Exception ex) { VerboseLog.Log("Benchmark report: could not copy to the clipboard (" + ex.Message + ")."); }
        };
        Controls.Add(btnCopy);
        Controls.Add(btnClose);
        AcceptButton = btnClose;
        CancelButton = btnClose;

        ClientSize = new Size(DialogWidth, y + 30 + 16);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int barWidth = DialogWidth - PadLeft - BarLeft - 90;

        int y = HeaderHeight;
        foreach (BenchmarkReportRow row in _rows)
        {
            using (var divider = new Pen(UiTheme.BorderDivider))
                g.DrawLine(divider, PadLeft, y, DialogWidth - PadLeft, y);

            TextRenderer.DrawText(g, row.Name, _fRow, new Point(PadLeft, y + 8), UiTheme.Text);
            TextRenderer.DrawText(g, row.RoleName, _fDetail, new Point(PadLeft, y + 28), UiTheme.Muted);
            TextRenderer.DrawText(g, row.MediaName, _fDetail, new Point(PadLeft, y + 44), BenchmarkKindNames.Colour(row.MediaKind));

            DrawBar(g, "Read", row.ReadLargeMBps, UiTheme.SeriesRead, y + 10, barWidth);
            DrawBar(g, "Write", row.WriteLargeMBps, UiTheme.SeriesWrite, y + 30, barWidth);

            string note = "Score " + row.Score.ToString("#,0");
            if (!string.IsNullOrEmpty(row.Caveat)) note += "  ·  " + row.Caveat;
            if (!row.MeasuredThisRun) note += "  ·  saved from an earlier benchmark";
            TextRenderer.DrawText(g, note, _fDetail, new Rectangle(BarLeft, y + 52, DialogWidth - PadLeft - BarLeft, 30),
                string.IsNullOrEmpty(row.Caveat) ? UiTheme.Muted : UiTheme.Warning, TextFormatFlags.WordBreak);

            y += RowHeight;
        }
    }

    private void DrawBar(Graphics g, string caption, double mbps, Color colour, int y, int barWidth)
    {
        TextRenderer.DrawText(g, caption, _fDetail, new Point(BarLeft - 46, y), UiTheme.Muted);
        using (var track = new SolidBrush(UiTheme.RingTrack))
            g.FillRectangle(track, BarLeft, y, barWidth, BarHeight);
        int filled = (int)Math.Round(barWidth * Math.Min(1, Math.Max(0, mbps) / _scaleMBps));
        if (filled > 0)
            using (var fill = new SolidBrush(colour))
                g.FillRectangle(fill, BarLeft, y, filled, BarHeight);
        TextRenderer.DrawText(g, BenchmarkReport.Rate(mbps), _fDetail, new Point(BarLeft + barWidth + 8, y), UiTheme.Text);
    }

    /// <summary>Shows the comparison modally and writes it to the log as plain text.</summary>
    public static void Show(IWin32Window owner, List<BenchmarkReportRow> rows, BenchmarkOutcome outcome, string wentHow, Action<string>? log = null)
    {
        log?.Invoke("Benchmark report:\r\n" + BenchmarkReport.AsText(rows));
        using var form = new FormBenchmarkReport(rows, outcome, wentHow);
        form.ShowDialog(owner);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _fTitle.Dispose();
            _fSub.Dispose();
            _fRow.Dispose();
            _fDetail.Dispose();
        }
        base.Dispose(disposing);
    }
}
