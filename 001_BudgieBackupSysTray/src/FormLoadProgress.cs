using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BudgieBackupSysTray;

/// <summary>
/// Progress dialog that shows what the app is doing while a slow load runs: one row
/// per step that ticks over as each step finishes, the running step named with its
/// detail, how long each step took, and a Cancel that asks the work to stop rather
/// than tearing the window down under it.
/// </summary>
public sealed class FormLoadProgress : Form
{
    static readonly Color FormBg = Color.FromArgb(250, 250, 252);
    static readonly Color CardBorder = Color.FromArgb(232, 232, 232);
    static readonly Color TextDark = Color.FromArgb(38, 38, 38);
    static readonly Color TextGray = Color.FromArgb(138, 138, 138);
    static readonly Color OkGreen = Color.FromArgb(31, 138, 91);
    static readonly Color WarnOrange = Color.FromArgb(232, 122, 0);
    static readonly Color FailRed = Color.FromArgb(198, 40, 40);
    static readonly Color RunningBg = Color.FromArgb(242, 250, 246);

    const int RowHeight = 44;
    const int HeaderHeight = 76;
    const int FooterHeight = 78;
    const int DialogWidth = 640;
    const int PadLeft = 22;

    // How long the dialog stays up even when every step finishes fast. A window that
    // was there for 40 ms reads as a flicker; one that settles for a beat reads as
    // something that happened. Only applied on the successful path - never delays an
    // error or a cancel.
    const int MinimumVisibleMs = 1500;

    readonly List<LoadStep> _steps = new List<LoadStep>();
    readonly string _title;
    readonly string _subtitle;
    readonly System.Windows.Forms.Timer _spin;
    readonly Stopwatch _stepClock = new Stopwatch();
    readonly Stopwatch _totalClock = new Stopwatch();
    readonly CancellationTokenSource _cts = new CancellationTokenSource();

    Func<FormLoadProgress, Task>? _work;
    Exception? _error;
    bool _finished;
    int _current = -1;
    int _spinAngle;

    Button? _btnCancel;
    Label? _lblFoot;
    Font? _fTitle, _fSub, _fRow, _fRowDetail, _fTime;

    /// <summary>Cancelled by the user, or by closing the window.</summary>
    public CancellationToken Token => _cts.Token;

    /// <summary>True if the user stopped it. Distinct from failing - the caller should keep what it had.</summary>
    public bool Cancelled => _cts.IsCancellationRequested;

    /// <summary>Optional sink for the timeline. Wired to every step closing and to the
    /// end of the sequence so a slow open shows up in the app log.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action<string>? Log { get; set; }

    // Number of these dialogs currently shown in this process. See <see cref="IsAnyOpen"/>.
    static int _openCount;

    /// <summary>A progress sequence is open somewhere in this process right now.</summary>
    public static bool IsAnyOpen => Interlocked.CompareExchange(ref _openCount, 0, 0) > 0;

    FormLoadProgress(string title, string subtitle, IEnumerable<string> stepNames)
    {
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        _title = title ?? "";
        _subtitle = subtitle ?? "";
        foreach (string s in stepNames)
            _steps.Add(new LoadStep { Name = s });

        _fTitle = new Font("Segoe UI", 14f, FontStyle.Bold);
        _fSub = new Font("Segoe UI", 9f);
        _fRow = new Font("Segoe UI", 9.75f, FontStyle.Bold);
        _fRowDetail = new Font("Segoe UI", 8.25f);
        _fTime = new Font("Segoe UI", 8.25f);

        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ControlBox = false;          // the Cancel button is the way out
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        BackColor = FormBg;
        DoubleBuffered = true;
        KeyPreview = true;           // so Escape also cancels, not only when Cancel has focus
        Text = _title;
        ClientSize = new Size(DialogWidth, HeaderHeight + _steps.Count * RowHeight + FooterHeight);
        Icon = AppIcon.Icon;

        BuildFooter();

        _spin = new System.Windows.Forms.Timer { Interval = 70 };
        _spin.Tick += (s, e) =>
        {
            _spinAngle = (_spinAngle + 30) % 360;
            InvalidateRow(_current);
            if (_lblFoot is not null && _totalClock.IsRunning)
                _lblFoot.Text = FooterText();
        };

        KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Escape)
                RequestCancel();
        };
        Shown += FormLoadProgress_Shown;
    }

    /// <summary>
    /// Opens the dialog and runs <paramref name="work"/> over it, then closes it.
    /// Returns true if it ran to the end. Rethrows anything <paramref name="work"/> threw,
    /// with its original stack - this wraps work, it does not get to swallow it.
    ///
    /// <paramref name="work"/> is started after the window has been shown, not from
    /// its constructor.
    /// </summary>
    public static bool Run(
        IWin32Window? owner,
        string title,
        string subtitle,
        string[] stepNames,
        Func<FormLoadProgress, Task> work,
        Action<string>? log = null)
    {
        using var f = new FormLoadProgress(title, subtitle, stepNames) { Log = log, _work = work };
        Interlocked.Increment(ref _openCount);
        // ShowDialog runs a nested message loop, so this returns only after the Shown handler has
        // finished the work and closed the window. The decrement sits in finally so an exception
        // during the dialog cannot leave IsAnyOpen stuck at true.
        try { f.ShowDialog(owner); }
        finally { Interlocked.Decrement(ref _openCount); }
        // The work's exception was caught on the UI thread and parked in _error; rethrowing here
        // via ExceptionDispatchInfo keeps the original stack trace instead of starting a new one
        // at this line.
        if (f._error is not null)
            ExceptionDispatchInfo.Capture(f._error).Throw();
        // A run that threw never reaches here, so false means cancelled and true means the work
        // returned without a cancel being requested.
        return !f.Cancelled;
    }

    /// <summary>
    /// async void because it is an event handler; every exception from the work is caught below, so
    /// none escapes into the message loop.
    /// </summary>
    async void FormLoadProgress_Shown(object? sender, EventArgs e)
    {
        _totalClock.Restart();
        _spin.Start();
        // Paint once before the first step starts - otherwise a step that throws
        // before its first Invalidate leaves the window showing its design-time state.
        Update();
        // Yielding lets the Shown event return and the message loop run before the work starts, so
        // the window is fully on screen first.
        await Task.Yield();

        try
        {
            if (_work is not null)
                await _work(this);
        }
        catch (Exception ex)
        {
            _error = ex;
        }
        finally
        {
            _spin.Stop();
            _totalClock.Stop();
            Log?.Invoke($"Open sequence finished in {_totalClock.ElapsedMilliseconds} ms" +
                (Cancelled ? " (cancelled by user)" : ""));

            // Example: a run that took 400 ms waits another 1100 ms; one that took 2000 ms gives a
            // negative value and does not wait.
            int remaining = MinimumVisibleMs - (int)_totalClock.ElapsedMilliseconds;
            if (remaining > 0 && _error is null && !Cancelled)
                await Task.Delay(remaining);

            // Must be set before Close(), or OnFormClosing would read it as a user close and turn
            // it into a cancel that keeps the window open.
            _finished = true;
            Close();
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing before the work has finished means cancel; the window closes itself
        // once the work has returned.
        if (!_finished && e.CloseReason != CloseReason.ApplicationExitCall)
        {
            e.Cancel = true;        // X meant cancel, not "destroy it mid hash"
            RequestCancel();
            return;
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Asks for a stop without closing the window - the Cancel button's job. The window
    /// closes itself once the in-flight step has let go.
    /// </summary>
    void RequestCancel()
    {
        // Makes repeated Escape presses, Cancel clicks and close attempts harmless: only the first
        // one cancels and rewrites the footer.
        if (_cts.IsCancellationRequested)
            return;
        _cts.Cancel();
        if (_btnCancel is not null)
        {
            _btnCancel.Enabled = false;
            _btnCancel.Text = "Cancelling…";
        }
        // Only shows text when a step is running; between steps SetDetail returns without doing
        // anything.
        SetDetail("Cancelling - waiting for the current step to return…");
    }

    // ---------------- driving the work ----------------

    /// <summary>Marks step <paramref name="i"/> as running and puts its detail down.</summary>
    public void Begin(int i, string? detail = null)
    {
        // Out-of-range indexes are ignored rather than thrown, so a miscounted step list cannot
        // fail the work from inside the dialog.
        if (i < 0 || i >= _steps.Count)
            return;
        _current = i;
        _steps[i].State = LoadStepState.Running;
        if (detail is not null)
            _steps[i].Detail = detail;
        // One stopwatch is shared by all steps, so step timings are only correct when Begin and
        // End calls do not overlap.
        _stepClock.Restart();
        Invalidate();
        // Update paints at once; the work runs on the UI thread, so a plain Invalidate would wait
        // until the work next yields.
        Update();
    }

    /// <summary>Marks step <paramref name="i"/> as finished and records how long it took.</summary>
    public void End(int i, LoadStepState state = LoadStepState.Done, string? detail = null)
    {
        if (i < 0 || i >= _steps.Count)
            return;
        // End reads the shared step clock whatever i is, so ending a step that was never begun
        // records the time since the last Begin.
        _stepClock.Stop();
        _steps[i].State = state;
        _steps[i].ElapsedMs = _stepClock.ElapsedMilliseconds;
        if (detail is not null)
            _steps[i].Detail = detail;
        // Only clears the spinner when the step being ended is the running one, so ending some
        // other index leaves the current spinner alone.
        if (_current == i)
            _current = -1;

        Log?.Invoke($"Open step '{_steps[i].Name}' {state} in {_steps[i].ElapsedMs} ms" +
            (string.IsNullOrEmpty(_steps[i].Detail) ? "" : " - " + _steps[i].Detail));
        Invalidate();
        Update();
    }

    /// <summary>Updates the detail text of the step that is running. Best on the UI thread.</summary>
    public void SetDetail(string detail)
    {
        if (_current < 0 || _current >= _steps.Count)
            return;
        _steps[_current].Detail = detail ?? "";
        InvalidateRow(_current);
        Update();
    }

    /// <summary>
    /// Marks whatever is still pending as skipped. Used after a cancel so those steps do
    /// not sit waiting looking as though they will happen.
    /// </summary>
    public void SkipRemaining(string why = "not reached")
    {
        // Only Pending steps change; Done, Warn, Fail and a step still marked Running keep their
        // state.
        foreach (LoadStep s in _steps)
            if (s.State == LoadStepState.Pending)
            {
                s.State = LoadStepState.Skipped;
                s.Detail = why;
            }
        // Stops the spinner tick from repainting any row and makes later SetDetail calls do
        // nothing.
        _current = -1;
        Invalidate();
        Update();
    }

    /// <summary>
    /// Hands the message loop a turn so the window paints and animates while the work
    /// runs on it.
    /// </summary>
    public async Task PumpAsync()
    {
        // Update paints any pending invalid areas; the yield then lets queued timer ticks and
        // input run, including the Cancel click.
        Update();
        await Task.Yield();
    }

    // ---------------- footer ----------------

    void BuildFooter()
    {
        // Placed just under the last step row, so it follows the row count fixed in the
        // constructor.
        _lblFoot = new Label
        {
            AutoSize = false,
            Location = new Point(PadLeft, HeaderHeight + _steps.Count * RowHeight + 14),
            Size = new Size(468, 34),
            ForeColor = TextGray,
            Font = new Font("Segoe UI", 8.25f),
            TextAlign = ContentAlignment.MiddleLeft,
            Text = "Working…"
        };
        _btnCancel = new Button
        {
            Text = "Cancel",
            Size = new Size(104, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            Location = new Point(514, HeaderHeight + _steps.Count * RowHeight + 16)
        };
        _btnCancel.FlatAppearance.BorderColor = CardBorder;
        _btnCancel.Click += (s, e) => RequestCancel();

        Controls.Add(_lblFoot);
        Controls.Add(_btnCancel);
        // Also makes Escape press Cancel; together with the KeyDown handler it may call
        // RequestCancel twice, which the guard in RequestCancel absorbs.
        CancelButton = _btnCancel;
    }

    string FooterText()
    {
        int done = 0;
        foreach (LoadStep s in _steps)
            if (s.State != LoadStepState.Pending && s.State != LoadStepState.Running)
                done++;
        // Example: 3 finished steps of 5 after 2345 ms gives "3 of 5 checks complete · 2.3 s
        // elapsed".
        return $"{done} of {_steps.Count} checks complete   ·   {_totalClock.ElapsedMilliseconds / 1000.0:0.0} s elapsed";
    }

    // ---------------- drawing ----------------

    void InvalidateRow(int i)
    {
        if (i < 0 || i >= _steps.Count)
            return;
        // Repaints only that row's strip, so the spinner every 70 ms does not redraw the whole
        // dialog.
        Invalidate(new Rectangle(0, HeaderHeight + i * RowHeight, ClientSize.Width, RowHeight));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        using (var t = new SolidBrush(TextDark))
            g.DrawString(_title, _fTitle!, t, PadLeft, 16);
        using (var s = new SolidBrush(TextGray))
            g.DrawString(_subtitle, _fSub!, s, PadLeft + 2, 46);

        using (var line = new Pen(CardBorder))
            g.DrawLine(line, PadLeft, HeaderHeight - 6, ClientSize.Width - PadLeft, HeaderHeight - 6);

        for (int i = 0; i < _steps.Count; i++)
        {
            var r = new Rectangle(0, HeaderHeight + i * RowHeight, ClientSize.Width, RowHeight);
            DrawRow(g, _steps[i], r);
        }

        int footTop = HeaderHeight + _steps.Count * RowHeight;
        using (var line = new Pen(CardBorder))
            g.DrawLine(line, PadLeft, footTop + 4, ClientSize.Width - PadLeft, footTop + 4);
        using (var border = new Pen(CardBorder))
            g.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    void DrawRow(Graphics g, LoadStep s, Rectangle r)
    {
        if (s.State == LoadStepState.Running)
        {
            using var tint = new SolidBrush(RunningBg);
            // Narrower than the row by 28 px and inset 8 px before the icon, so the tint sits
            // inside the divider lines.
            g.FillRectangle(tint, r.X + PadLeft - 8, r.Y + 2, r.Width - 28, r.Height - 4);
        }

        var iconBox = new Rectangle(r.X + PadLeft, r.Y + (RowHeight - 18) / 2, 18, 18);
        DrawGlyph(g, s.State, iconBox);

        int x = iconBox.Right + 14;

        // When there is detail, the name sits above it rather than in the middle.
        bool hasDetail = !string.IsNullOrEmpty(s.Detail);
        Color nameColour = s.State switch
        {
            LoadStepState.Pending => TextGray,
            LoadStepState.Skipped => TextGray,
            LoadStepState.Fail => FailRed,
            LoadStepState.Warn => WarnOrange,
            _ => TextDark
        };
        using (var nameBrush = new SolidBrush(nameColour))
            g.DrawString(s.Name, _fRow!, nameBrush, x, r.Y + (hasDetail ? 4 : 12));

        if (hasDetail)
        {
            // 96 px on the right are kept clear for the elapsed time.
            string detail = Ellipsis(g, s.Detail, r.Width - x - 96);
            using var dBrush = new SolidBrush(TextGray);
            g.DrawString(detail, _fRowDetail!, dBrush, x, r.Y + 22);
        }

        // A negative ElapsedMs stands for a step with no recorded time, so its time column stays
        // empty.
        if (s.ElapsedMs >= 0)
        {
            // Example: 850 becomes "850 ms", 1234 becomes "1.23 s".
            string t = s.ElapsedMs >= 1000
                ? $"{s.ElapsedMs / 1000.0:0.00} s"
                : $"{s.ElapsedMs} ms";
            SizeF ts = g.MeasureString(t, _fTime!);
            // Slow steps are shown in the warning colour.
            using var tb = new SolidBrush(s.ElapsedMs >= 1000 ? WarnOrange : TextGray);
            g.DrawString(t, _fTime!, tb, r.Right - PadLeft - ts.Width, r.Y + (RowHeight - ts.Height) / 2f);
        }
    }

    void DrawGlyph(Graphics g, LoadStepState state, Rectangle box)
    {
        switch (state)
        {
            case LoadStepState.Running:
                using (var arc = new Pen(OkGreen, 2.4f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                    g.DrawArc(arc, box.X + 1, box.Y + 1, box.Width - 2, box.Height - 2, _spinAngle, 270);
                break;

            case LoadStepState.Done:
                using (var pen = new Pen(OkGreen, 2.2f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                {
                    g.DrawLine(pen, box.X + 3, box.Y + 9, box.X + 7, box.Y + 13);
                    g.DrawLine(pen, box.X + 7, box.Y + 13, box.X + 15, box.Y + 4);
                }
                break;

            case LoadStepState.Warn:
                using (var brush = new SolidBrush(WarnOrange))
                    g.DrawString("⚠", _fRow!, brush, box.X - 2, box.Y - 1);
                break;

            case LoadStepState.Fail:
                using (var pen = new Pen(FailRed, 2.2f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                {
                    g.DrawLine(pen, box.X + 4, box.Y + 4, box.Right - 4, box.Bottom - 4);
                    g.DrawLine(pen, box.Right - 4, box.Y + 4, box.X + 4, box.Bottom - 4);
                }
                break;

            case LoadStepState.Skipped:
                using (var pen = new Pen(TextGray, 2f))
                    g.DrawLine(pen, box.X + 3, box.Y + 9, box.Right - 3, box.Y + 9);
                break;

            default: // Pending
                using (var pen = new Pen(Color.FromArgb(208, 208, 208), 2f))
                    g.DrawEllipse(pen, box.X + 1, box.Y + 1, box.Width - 2, box.Height - 2);
                break;
        }
    }

    string Ellipsis(Graphics g, string text, float maxWidth)
    {
        // A zero or negative width, which comes from a very narrow row, returns the text unchanged
        // rather than cutting it to nothing.
        if (maxWidth <= 0 || g.MeasureString(text, _fRowDetail!).Width <= maxWidth)
            return text;
        // Shortens two characters per pass to keep MeasureString calls down, and stops at five
        // characters; if even that is too wide the full text is drawn and clipped.
        for (int n = text.Length - 1; n > 4; n -= 2)
        {
            string cut = text.Substring(0, n) + "…";
            if (g.MeasureString(cut, _fRowDetail!).Width <= maxWidth)
                return cut;
        }
        return text;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is stopped before disposal so no tick runs against fonts that are being
            // disposed.
            _spin.Stop();
            _spin.Dispose();
            _cts.Dispose();
            _fTitle?.Dispose();
            _fSub?.Dispose();
            _fRow?.Dispose();
            _fRowDetail?.Dispose();
            _fTime?.Dispose();
        }
        base.Dispose(disposing);
    }
}
