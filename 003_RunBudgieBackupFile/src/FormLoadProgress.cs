using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RunBudgieBackupFile.UI;

namespace RunBudgieBackupFile
{
    /// <summary>
    /// Modal progress dialog that walks the app through its start-up steps one
    /// line at a time, each marked while it runs and ticked off when it finishes.
    ///
    /// The dialog is shown once by <see cref="Run"/> and the app does its prepare
    /// work through it. Use <see cref="Run"/> to walk the steps and close once
    /// the work returns; cancel by pressing Esc or the Cancel button.
    /// </summary>
    public sealed class FormLoadProgress : Form
    {
        // ---- layout ------------------------------------------------------------
        private const int RowHeight   = 44;
        private const int HeaderHeight = 76;
        private const int FooterHeight = 100;
        private const int DialogWidth  = 640;
        private const int PadLeft      = 22;
        /// <summary>Minimum time the dialog stays up even when things are quick, so
        /// the person can actually see which step it is on.</summary>
        private const int MinimumVisibleMs = 1500;

        // ---- colours (shared with the rest of the UI) ---------------------------
        // Sourced from the central Theme palette, so the progress dialog matches the whole app.
        static readonly Color FormBg     = Theme.FormBack;
        static readonly Color CardBorder = Theme.BorderLight;
        static readonly Color TextDark   = Theme.Text;
        static readonly Color TextGray   = Theme.Muted;
        static readonly Color OkGreen    = Theme.GreenDark;
        static readonly Color WarnOrange = Theme.Warning;
        static readonly Color FailRed    = Theme.Error;
        static readonly Color RunningBg  = Theme.RowRunning;

        // ---- state -------------------------------------------------------------
        readonly List<LoadStep> _steps = new List<LoadStep>();
        readonly string _title;
        readonly string _subtitle;
        readonly System.Windows.Forms.Timer _spin = new System.Windows.Forms.Timer();
        readonly Stopwatch _stepClock  = new Stopwatch();
        readonly Stopwatch _totalClock = new Stopwatch();
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        Func<FormLoadProgress, Task> _work;
        Exception _error;
        bool _finished;
        int  _current = -1;

        /// <summary>Trace sink. Assigned by <c>FormLoadProgress.Run</c> so every
        /// begin/end of the open sequence is written to the trace log.
        /// Called on the UI thread.</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Action<string> Log { get; set; }

        int _spinAngle;

        Button _btnCancel;
        Label  _lblFoot;
        ProgressBar _bar;          // only shown when a step reports a count-based bar
        Label       _lblBar;       // the text underneath it, e.g. "1,234 of 56,789 files"

        readonly Font _fTitle = new Font("Segoe UI", 14F, FontStyle.Bold);
        readonly Font _fSub   = new Font("Segoe UI", 9F,  FontStyle.Regular);
        readonly Font _fRow   = new Font("Segoe UI", 9.75F, FontStyle.Bold);
        readonly Font _fRowDetail = new Font("Segoe UI", 8.25F, FontStyle.Regular);
        readonly Font _fTime  = new Font("Segoe UI", 8.25F, FontStyle.Regular);

        /// <summary>
        /// True while a progress dialog is open.
        ///
        /// It is a counter rather than a boolean, so that when one dialog is shown
        /// on top of another, the first to close does not clear the flag while the
        /// other is still open.
        /// </summary>
        static int _openCount;
        public static bool IsAnyOpen => Volatile.Read(ref _openCount) > 0;

        /// <summary>True once the person has asked to stop.</summary>
        public bool Cancelled => _cts.IsCancellationRequested;

        /// <summary>Token the open sequence should pass down to the checks it runs, so a
        /// step already in flight can end early instead of being waited out.</summary>
        public CancellationToken Token => _cts.Token;

        private FormLoadProgress(string title, string subtitle, IEnumerable<string> stepNames)
        {
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            _title    = title    ?? "";
            _subtitle = subtitle ?? "";
            foreach (var s in stepNames)
                _steps.Add(new LoadStep { Name = s });

            Text          = _title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            // With no control box the window offers no close button, so a close can come only from
            // Esc, Cancel or code.
            ControlBox  = false;    // nothing to close until setup has finished
            ShowInTaskbar = false;
            BackColor   = FormBg;
            DoubleBuffered = true;
            KeyPreview  = true;
            // Height grows with the step count, and BuildFooter and OnPaint use the same sum to
            // place the footer below the last row.
            ClientSize  = new Size(DialogWidth,
                                   HeaderHeight + _steps.Count * RowHeight + FooterHeight);
            Icon        = AppIcon.Icon;

            BuildFooter();

            _spin.Interval = 70;
            _spin.Tick += (s, e) =>
            {
                // Each tick turns the arc 30 degrees, which is 12 ticks of 70 ms, about 0.84 s,
                // for one full turn.
                _spinAngle = (_spinAngle + 30) % 360;
                // Only the running row is repainted on each tick. With no step current,
                // InvalidateRow returns and nothing repaints.
                InvalidateRow(_current);
                // The footer's elapsed time keeps moving only while the total clock runs, and it
                // freezes once the work has returned.
                if (_totalClock.IsRunning)
                    RefreshFooter();
            };

            // Esc cancels, the same as the Cancel button.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) RequestCancel(); };

            Shown += FormLoadProgress_Shown;
        }

        /// <summary>
        /// Show the dialog for the app's whole open sequence and run <paramref name="work"/>.
        ///
        /// The work does its slow job, reports each stage to <see cref="Begin"/> and
        /// <see cref="End"/> as it goes, and returns. If it completed, the minimum display
        /// time is honoured so the checklist is readable. If not, the dialog closes
        /// straight away.
        ///
        /// Returns false if the person cancelled. An exception thrown by the work is
        /// rethrown here.
        /// </summary>
        public static bool Run(
            IWin32Window owner,
            string title,
            string subtitle,
            string[] stepNames,
            Func<FormLoadProgress, Task> work,
            Action<string> log = null)
        {
            using (var dlg = new FormLoadProgress(title, subtitle, stepNames))
            {
                dlg._work = work;
                dlg.Log   = log;
                // Counted before ShowDialog and released in finally, so IsAnyOpen stays accurate
                // even when showing the dialog throws.
                Interlocked.Increment(ref _openCount);
                try { dlg.ShowDialog(owner); }
                finally { Interlocked.Decrement(ref _openCount); }
                if (dlg._error != null)
                    ExceptionDispatchInfo.Capture(dlg._error).Throw();
                return !dlg.Cancelled;
            }
        }

        /// <summary>
        /// Async void because it is an event handler. Every exception from the work is caught
        /// inside, so none escapes to the message loop.
        /// </summary>
        async void FormLoadProgress_Shown(object sender, EventArgs e)
        {
            _totalClock.Restart();
            _spin.Start();

            // Let the first paint happen, then yield once so the window is on screen
            // and showing its checklist before the first step begins.
            Update();
            // Yields once so the first paint reaches the screen before the work begins.
            await Task.Yield();

            try
            {
                if (_work != null)
                    await _work(this);
            }
            catch (Exception ex)
            {
                // Kept rather than rethrown, because an exception escaping an async void handler
                // would be raised on the message loop. Run rethrows it once ShowDialog returns.
                if (!(ex is OperationCanceledException && Cancelled))
                    _error = ex;
            }
            finally
            {
                _spin.Stop();
                _totalClock.Stop();

                Log?.Invoke($"Open sequence finished in {_totalClock.ElapsedMilliseconds} ms" +
                            (Cancelled ? " (cancelled by user)" : ""));

                // Only linger on success. On an error or a cancel the dialog comes
                // straight down.
                int remaining = MinimumVisibleMs - (int)_totalClock.ElapsedMilliseconds;
                // The linger is skipped after an error or a cancel, and also when the work already
                // took longer than MinimumVisibleMs. Example: work that took 400 ms waits a
                // further 1100 ms.
                if (remaining > 0 && _error == null && !Cancelled)
                    await Task.Delay(remaining);

                // Must be set before Close, or OnFormClosing would treat this close as a cancel
                // request and keep the dialog open.
                _finished = true;
                Close();
            }
        }

        // Closing before the work has finished is turned into a cancel request, because
        // letting the dialog go while work is still running would leave that work running
        // unattended.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A close that happens before the work finishes becomes a cancel request and keeps the
            // dialog up, except when the whole application is exiting. Only the finally block in
            // the Shown handler sets _finished, so it is the only path that closes normally.
            if (!_finished && e.CloseReason != CloseReason.ApplicationExitCall)
            {
                e.Cancel = true;
                RequestCancel();
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Stop the open sequence as soon as the step that is running now lets go.
        /// Does not force it - the work has to notice the token and return.
        /// </summary>
        private void RequestCancel()
        {
            // Repeat presses, from Esc, the button or a blocked close, return here, so the button
            // text and the detail line are set only once.
            if (_cts.IsCancellationRequested)
                return;

            _cts.Cancel();

            if (_btnCancel != null)
            {
                _btnCancel.Enabled = false;
                _btnCancel.Text    = "Cancelling…";
            }
            // Only writes to a step that is running now. If no step is current, the message is
            // dropped.
            SetDetail("Cancelling - waiting for the current step to return…");
        }

        // =====================================================================
        //  Called by the open sequence (on the UI thread)
        // =====================================================================

        /// <summary>Mark a step as running.</summary>
        public void Begin(int i, string detail = null)
        {
            // An index out of range is ignored rather than thrown, so a mismatch between the work
            // and the step names leaves the checklist as it stands.
            if (i < 0 || i >= _steps.Count) return;
            _current = i;
            _steps[i].State = LoadStepState.Running;
            if (detail != null) _steps[i].Detail = detail;
            // A single clock is shared by every step, so a step's time runs from the latest Begin
            // to its End. Overlapping steps would share one measurement.
            _stepClock.Restart();
            Invalidate();
            Update();
        }

        /// <summary>Mark a step as finished, with the time it took.</summary>
        public void End(int i, LoadStepState state = LoadStepState.Done, string detail = null)
        {
            if (i < 0 || i >= _steps.Count) return;
            _stepClock.Stop();
            _steps[i].State     = state;
            // Elapsed time is written only here, so a row shows a time only after End. Any
            // ElapsedMs below zero draws no time at all.
            _steps[i].ElapsedMs = _stepClock.ElapsedMilliseconds;
            if (detail != null) _steps[i].Detail = detail;
            // Clears the spinner row only when this step is the current one, so ending an earlier
            // step does not hide a later step that is running.
            if (_current == i) _current = -1;

            // One line per step to the trace log, so a hang or a cancel is visible.
            Log?.Invoke($"Open step '{_steps[i].Name}' {state} in {_steps[i].ElapsedMs} ms" +
                        (string.IsNullOrEmpty(_steps[i].Detail) ? "" : " - " + _steps[i].Detail));
            RefreshFooter();
            Invalidate();
            Update();
        }

        /// <summary>Rewrite the footer from the steps so far: how many are done and how
        /// long the open has taken.</summary>
        private void RefreshFooter()
        {
            if (_lblFoot != null) _lblFoot.Text = FooterText();
        }

        /// <summary>Update the current step's second line while it is running - used to
        /// say what is being examined and how far along it is.</summary>
        public void SetDetail(string detail)
        {
            if (_current < 0 || _current >= _steps.Count) return;
            _steps[_current].Detail = detail ?? "";
            InvalidateRow(_current);
            Update();
        }

        /// <summary>
        /// Update the bar under the checklist. Pass the counts as they stand.
        ///
        /// The bar stays as a moving marquee until there is a usable total to be a share
        /// of; with a total it shows a continuous bar in tenths of a percent.
        /// </summary>
        public void SetProgress(long done, long total, string text = null)
        {
            if (_bar == null) return;

            // The bar and its label stay hidden until the first call, so a run that never reports
            // progress shows no empty bar.
            bool first = !_bar.Visible;
            if (first)
            {
                _bar.Visible    = true;
                _lblBar.Visible = true;
            }

            // A total of zero or less, or a negative done, cannot give a share, so the bar falls
            // back to a marquee and the label shows the count alone.
            if (total > 0 && done >= 0)
            {
                if (_bar.Style != ProgressBarStyle.Continuous)
                    _bar.Style = ProgressBarStyle.Continuous;

                // Scales done against a bar of 0..1000, so each unit is a tenth of a percent.
                // Example: 1,234 of 56,789 gives round(1000 * 1234 / 56789) = 22, shown as 2.2%.
                // Clamping done to total keeps the value at or below Maximum when the count
                // overshoots the estimate.
                int value = (int)Math.Round(1000.0 * Math.Min(done, total) / total);
                if (value != _bar.Value) _bar.Value = value;

                string label = text ?? $"{done:#,##0} of about {total:#,##0} files examined ({value / 10.0:0.0}%)";
                if (!string.Equals(_lblBar.Text, label)) _lblBar.Text = label;
            }
            else
            {
                if (_bar.Style != ProgressBarStyle.Marquee)
                    _bar.Style = ProgressBarStyle.Marquee;

                string label = text ?? $"{done:#,##0} files examined";
                if (!string.Equals(_lblBar.Text, label)) _lblBar.Text = label;
            }
        }

        /// <summary>
        /// Mark every step that has not started yet as skipped, because the work
        /// stopped before reaching them.
        ///
        /// Without this the checklist would leave those lines looking unfinished.
        /// </summary>
        public void SkipRemaining(string why = "not reached")
        {
            foreach (var s in _steps)
            {
                // Only pending rows change, so finished rows keep their results, and a step still
                // running keeps its Running state.
                if (s.State == LoadStepState.Pending)
                {
                    s.State  = LoadStepState.Skipped;
                    s.Detail = why;
                }
            }
            // Clears the current step, so the spinner tick stops repainting any row and SetDetail
            // has no effect afterward.
            _current = -1;
            Invalidate();
            Update();
        }

        /// <summary>Let the UI process its paint queue, used inside long-running steps.
        ///
        /// Awaiting Task.Yield() rather than calling Application.DoEvents(): Yield returns
        /// control to the message loop (so the checklist still paints) without pumping
        /// messages from inside the step work.</summary>
        public async Task PumpAsync()
        {
            // The forced paint runs first, because Yield alone could let the step continue before
            // the queued paint is handled.
            Update();
            await Task.Yield();
        }

        // =====================================================================
        //  Layout
        // =====================================================================

        private void BuildFooter()
        {
            // The bar sits 12 px below the last row, and the label sits 12 px below that. Footer
            // text and the button start at +36 and +38 so they clear both.
            int y = HeaderHeight + _steps.Count * RowHeight + 12;

            // Progress under the checklist. Hidden until a step reports progress.
            _bar = new ProgressBar
            {
                Location = new Point(PadLeft, y),
                Size = new Size(DialogWidth - PadLeft * 2, 8),
                Style = ProgressBarStyle.Continuous,
                Minimum = 0,
                Maximum = 1000,
                Visible = false
            };
            _lblBar = new Label
            {
                AutoSize = false,
                Location = new Point(PadLeft, y + 12),
                Size = new Size(DialogWidth - PadLeft * 2, 16),
                ForeColor = TextGray,
                Font = new Font("Segoe UI", 8.25F),
                TextAlign = ContentAlignment.MiddleLeft,
                Visible = false
            };
            Controls.Add(_bar);
            Controls.Add(_lblBar);

            // Footer on its own row beneath the step list, beside the Cancel button.
            _lblFoot = new Label
            {
                AutoSize  = false,
                Location  = new Point(PadLeft, HeaderHeight + _steps.Count * RowHeight + 36),
                Size      = new Size(DialogWidth - PadLeft * 2 - 104 - 24, 34),
                ForeColor = TextGray,
                Font      = new Font("Segoe UI", 8.25F),
                TextAlign = ContentAlignment.MiddleLeft,
                Text      = "Working…"
            };

            _btnCancel = new Button
            {
                Text     = "Cancel",
                Size     = new Size(104, 30),
                Location = new Point(DialogWidth - PadLeft - 104, HeaderHeight + _steps.Count * RowHeight + 38),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White
            };
            _btnCancel.FlatAppearance.BorderColor = CardBorder;
            _btnCancel.Click += (s, e) => RequestCancel();

            Controls.Add(_lblFoot);
            Controls.Add(_btnCancel);
            // Setting CancelButton also maps Esc to a click, which adds to the KeyDown handler.
            // RequestCancel ignores the repeat call.
            CancelButton = _btnCancel;
        }

        private string FooterText()
        {
            int done = 0;
            foreach (var s in _steps)
                if (s.State != LoadStepState.Pending && s.State != LoadStepState.Running)
                    done++;

            return $"{done} of {_steps.Count} checks complete   ·   {_totalClock.ElapsedMilliseconds / 1000.0:0.0} s elapsed";
        }

        private void InvalidateRow(int i)
        {
            if (i < 0 || i >= _steps.Count) return;
            Invalidate(new Rectangle(0, HeaderHeight + i * RowHeight, ClientSize.Width, RowHeight));
        }

        // =====================================================================
        //  Painting
        // =====================================================================

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode     = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // header
            using (var b = new SolidBrush(TextDark))
                g.DrawString(_title, _fTitle, b, 22, 16);
            using (var b = new SolidBrush(TextGray))
                g.DrawString(_subtitle, _fSub, b, 24, 46);

            using (var p = new Pen(CardBorder))
                g.DrawLine(p, PadLeft, HeaderHeight - 6, ClientSize.Width - PadLeft, HeaderHeight - 6);

            // steps
            for (int i = 0; i < _steps.Count; i++)
                DrawRow(g, _steps[i], new Rectangle(0, HeaderHeight + i * RowHeight, ClientSize.Width, RowHeight));

            // footer rule
            int top = HeaderHeight + _steps.Count * RowHeight + 4;
            using (var p = new Pen(CardBorder))
                g.DrawLine(p, PadLeft, top, ClientSize.Width - PadLeft, top);

            using (var p = new Pen(CardBorder))
                g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        private void DrawRow(Graphics g, LoadStep s, Rectangle r)
        {
            if (s.State == LoadStepState.Running)
            {
                using (var bg = new SolidBrush(RunningBg))
                    g.FillRectangle(bg, r.X + PadLeft - 8, r.Y + 2, r.Width - 28, r.Height - 4);
            }

            // status glyph
            var box = new Rectangle(r.X + PadLeft, r.Y + 13, 18, 18);
            DrawGlyph(g, s.State, box);

            int textX = box.Right + 14;
            bool hasDetail = !string.IsNullOrEmpty(s.Detail);
            Color nameColor = s.State == LoadStepState.Pending ? TextGray
                            : s.State == LoadStepState.Skipped ? TextGray
                            : s.State == LoadStepState.Fail   ? FailRed
                            : s.State == LoadStepState.Warn   ? WarnOrange
                            : TextDark;

            using (var b = new SolidBrush(nameColor))
                g.DrawString(s.Name, _fRow, b, textX, r.Y + (hasDetail ? 4 : 12));

            if (hasDetail)
            {
                using (var b = new SolidBrush(TextGray))
                {
                    // Ellipsised so a long file list cannot run into the timing column.
                    string shown = Ellipsis(g, s.Detail, r.Width - textX - 96);
                    g.DrawString(shown, _fRowDetail, b, textX, r.Y + 22);
                }
            }

            if (s.ElapsedMs >= 0)
            {
                // One second or more switches to seconds with two decimals and turns the time
                // orange, for example 1534 ms becomes "1.53 s".
                string t = s.ElapsedMs >= 1000 ? $"{s.ElapsedMs / 1000.0:0.00} s" : $"{s.ElapsedMs} ms";
                var sz = g.MeasureString(t, _fTime);
                using (var b = new SolidBrush(s.ElapsedMs >= 1000 ? WarnOrange : TextGray))
                    g.DrawString(t, _fTime, b, r.Right - PadLeft - sz.Width, r.Y + (RowHeight - sz.Height) / 2f);
            }
        }

        private void DrawGlyph(Graphics g, LoadStepState state, Rectangle box)
        {
            switch (state)
            {
                case LoadStepState.Running:
                {
                    using (var pen = new Pen(OkGreen, 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawArc(pen, box.X + 1, box.Y + 1, box.Width - 2, box.Height - 2, _spinAngle, 270);
                    break;
                }
                case LoadStepState.Done:
                {
                    using (var pen = new Pen(OkGreen, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        g.DrawLine(pen, box.X + 3, box.Y + 9, box.X + 7, box.Y + 13);
                        g.DrawLine(pen, box.X + 7, box.Y + 13, box.X + 15, box.Y + 4);
                    }
                    break;
                }
                case LoadStepState.Warn:
                {
                    using (var b = new SolidBrush(WarnOrange))
                        g.DrawString("⚠", _fRow, b, box.X - 2, box.Y - 1);
                    break;
                }
                case LoadStepState.Fail:
                {
                    using (var pen = new Pen(FailRed, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        g.DrawLine(pen, box.X + 4, box.Y + 4, box.Right - 4, box.Bottom - 4);
                        g.DrawLine(pen, box.Right - 4, box.Y + 4, box.X + 4, box.Bottom - 4);
                    }
                    break;
                }
                case LoadStepState.Skipped:
                {
                    using (var pen = new Pen(TextGray, 2f))
                        g.DrawLine(pen, box.X + 3, box.Y + 9, box.Right - 3, box.Y + 9);
                    break;
                }
                default:
                {
                    using (var pen = new Pen(Color.FromArgb(208, 208, 208), 2f))
                        g.DrawEllipse(pen, box.X + 1, box.Y + 1, box.Width - 2, box.Height - 2);
                    break;
                }
            }
        }

        private string Ellipsis(Graphics g, string text, float maxWidth)
        {
            // A width of zero or less returns the text unchanged rather than cutting it to
            // nothing.
            if (maxWidth <= 0 || g.MeasureString(text, _fRowDetail).Width <= maxWidth)
                return text;
            // Drop characters from the end until it fits, in pairs so the loop is brief
            // even for a long file name.
            for (int n = text.Length - 1; n > 4; n -= 2)
            {
                string t = text.Substring(0, n) + "…";
                if (g.MeasureString(t, _fRowDetail).Width <= maxWidth) return t;
            }
            return text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _spin.Stop();
                _spin.Dispose();
                // The tokens handed out through Token come from this source, so the work has to be
                // finished with them before the dialog is disposed. Run disposes the dialog only
                // after ShowDialog returns.
                _cts.Dispose();
                _fTitle?.Dispose(); _fSub?.Dispose(); _fRow?.Dispose();
                _fRowDetail?.Dispose(); _fTime?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
