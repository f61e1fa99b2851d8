using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RunBudgieBackupFile.UI;
using UiTheme = RunBudgieBackupFile.UI.Theme;

namespace RunBudgieBackupFile
{
    /// <summary>
    /// Measures each selected drive before the backup starts by reading and writing
    /// test files at 1-4 threads, so the backup's time estimates can be based on this
    /// machine rather than on a fixed number.
    ///
    /// The whole thing runs under ONE clock the user can see ticking down, and it
    /// stops automatically when that clock runs out, keeping whatever it has measured.
    /// Each row states how its measurement ended as well as the numbers.
    /// </summary>
    public sealed class FormBenchmark : Form
    {
        // ---------------------------------------------------------------- layout

        private const int DialogWidth = 700;
        private const int HeaderHeight = 128;
        private const int RowHeight = 82;
        private const int FooterHeight = 96;
        private const int PadLeft = 22;
        private const int TickSize = 16;
        private const int TextIndent = 48;

        /// <summary>
        /// The overall bar is split into 1000 steps, so it moves smoothly between the 200 ms clock
        /// ticks.
        /// </summary>
        private const int ClockBarSteps = 1000;

        private static readonly Color FormBg = RunBudgieBackupFile.UI.Theme.FormBack;
        private static readonly Color TextDark = RunBudgieBackupFile.UI.Theme.Text;
        private static readonly Color TextGray = RunBudgieBackupFile.UI.Theme.Muted;
        private static readonly Color OkGreen = RunBudgieBackupFile.UI.Theme.GreenDark;

        /// <summary>
        /// This is how long RequestCancel waits for the sweep to stop by itself before closing the
        /// dialog anyway.
        /// </summary>
        private const int GiveUpWaitingMs = 10_000;

        private readonly List<BenchmarkTarget> _targets;
        private readonly BenchmarkBudget _budget;
        private readonly CancellationTokenSource _cts = new();

        private readonly Dictionary<string, RowUi> _rows = new();
        private readonly Dictionary<string, BenchmarkRecord> _saved = new();

        private Label _lblTitle = null!;
        private Label _lblSub = null!;
        private Label _lblActivity = null!;
        private Label _lblFoot = null!;
        private Label _lblClock = null!;
        private ProgressBar _barActivity = null!;
        private ProgressBar _barOverall = null!;
        private Button _btnCancel = null!;
        private System.Windows.Forms.Timer? _clockTimer;
        private System.Windows.Forms.Timer? _giveUp;

        // ------------------------------------------------------------- outputs

        public BenchmarkOutcome Outcome { get; private set; } = BenchmarkOutcome.Failed;

        /// <summary>One per drive that finished at all, however it stopped.</summary>
        public IReadOnlyCollection<BenchmarkRecord> SavedRecords => _saved.Values;

        // --------------------------------------------------------------- state

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Action<string>? Log { get; set; }

        // Fonts on a Form live until Dispose.
        private readonly Font _fTitle;
        private readonly Font _fSub;
        private readonly Font _fRow;
        private readonly Font _fDetail;
        private readonly Font _fKind;
        private readonly Font _fClock;

        // The sweep may be halfway through a file when the user asks to stop, and
        // closing while it is still writing would leave its test folder behind.
        // _finished is what decides whether the dialog may close yet.
        //
        // Escape means exactly what Cancel means, and neither one closes the dialog
        // while the sweep is still running. If the sweep keeps going anyway, the
        // give-up timer below closes regardless.
        private int _targetsDone;
        private bool _finished = false;

        // True once any measurement stopped because the time ran out rather than
        // because the harness judged it had seen enough or the user pressed Cancel.
        // It decides the wording of the log line and the report.
        private bool _hitTheLimit;

        private void OnEscapeKey(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) RequestCancel();
        }

        private void OnClockTick(object? sender, EventArgs e) => UpdateOverall();

        // ----------------------------------------------------------- construction

        private FormBenchmark(List<BenchmarkTarget> targets, BenchmarkBudget budget)
        {
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;

            // A null list or budget is replaced with an empty list and a budget sized to the
            // target count, so the layout arithmetic below never sees null.
            _targets = targets ?? new();
            _budget = budget ?? new(_targets.Count);

            _fTitle = new Font("Segoe UI", 14, FontStyle.Bold);
            _fSub = new Font("Segoe UI", 9.0f);
            _fRow = new Font("Segoe UI", 9.75f, FontStyle.Bold);
            _fDetail = new Font("Segoe UI", 8.25f);
            _fKind = new Font("Segoe UI", 8.25f, FontStyle.Bold);
            _fClock = new Font("Segoe UI", 11, FontStyle.Bold);

            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ControlBox = false; // no close box, no Alt+F4 - see Cancel description below
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = FormBg;
            DoubleBuffered = true;

            // KeyPreview lets the form see Escape even when a child control has focus.
            KeyPreview = true;

            Text = "Benchmarking drives";
            // The height grows by one RowHeight per target. For example, 3 drives give 128 + 3 ×
            // 82 + 96 = 470 pixels.
            ClientSize = new Size(DialogWidth, HeaderHeight + _targets.Count * RowHeight + FooterHeight);
            Icon = AppIcon.Icon;

            BuildHeader();
            BuildRows();
            BuildFooter();

            KeyDown += OnEscapeKey;
            Shown += FormBenchmark_Shown;
        }

        private void BuildHeader()
        {
            _lblTitle = new Label
            {
                Text = "Measuring drive speed",
                Font = _fTitle,
                ForeColor = TextDark,
                AutoSize = false,
                Location = new Point(PadLeft, 14),
                Size = new Size(DialogWidth - PadLeft * 2, 26),
            };

            // The countdown: a number ticking DOWN tells the user this has an end
            // they can wait for.
            _lblClock = new Label
            {
                Text = BenchmarkBudget.Clock(_budget.Total),
                Font = _fClock,
                ForeColor = UiTheme.BlueDark,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(DialogWidth - PadLeft - 120, 14),
                Size = new Size(120, 26),
            };

            // What is written is stated in bytes, not as a count of files.
            long sweepMb = DriveBenchmark.BytesWrittenPerTarget() / (1024 * 1024);

            // The wording changes when more than one drive shares the budget.
            string headStart = _targets.Count <= 1
                ? $"It has {(int)_budget.Total.TotalSeconds} seconds"
                : $"The {_targets.Count} drives share one {(int)_budget.Total.TotalSeconds}-second budget";

            _lblSub = new Label
            {
                Text =
                    "Reading and writing test files at 1–4 threads so the backup can estimate its own time.\r\n" +
                    $"{headStart} and stops automatically at {BenchmarkBudget.Clock(_budget.Total)}, keeping whatever it has measured.\r\n" +
                    $"Writes up to {sweepMb} MB per drive, then removes it - usually far less, the clock stops it first.",
                Font = _fSub,
                ForeColor = TextGray,
                AutoSize = false,
                Location = new Point(PadLeft, 40),
                Size = new Size(DialogWidth - PadLeft * 2, 48),
            };

            _lblActivity = new Label
            {
                Text = "Setting up…",
                Font = _fDetail,
                ForeColor = TextDark,
                AutoSize = false,
                Location = new Point(PadLeft, 92),
                Size = new Size(DialogWidth - PadLeft * 2, TickSize),
            };

            _barActivity = new ProgressBar
            {
                Location = new Point(PadLeft, 110),
                Size = new Size(DialogWidth - PadLeft * 2, 8),
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
            };

            Controls.Add(_lblTitle);
            Controls.Add(_lblClock);
            Controls.Add(_lblSub);
            Controls.Add(_lblActivity);
            Controls.Add(_barActivity);
        }

        private void BuildRows()
        {
            int y = HeaderHeight;

            foreach (BenchmarkTarget target in _targets)
            {
                Label tick = new()
                {
                    Text = "☐",
                    Font = _fRow,
                    ForeColor = TextGray,
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Location = new Point(PadLeft, y + 8),
                    Size = new Size(20, TickSize + 2),
                };

                Label title = new()
                {
                    Text = target.DescribeDrive,
                    Font = _fRow,
                    ForeColor = TextDark,
                    AutoSize = false,
                    Location = new Point(TextIndent, y + 8),
                    Size = new Size(300, 18),
                };

                Label kind = new()
                {
                    Text = BenchmarkKindNames.Label(target.MediaKind),
                    Font = _fKind,
                    ForeColor = BenchmarkKindNames.Colour(target.MediaKind),
                    AutoSize = false,
                    Location = new Point(350, y + 9),
                    Size = new Size(150, TickSize),
                };

                Label detail = new()
                {
                    Text = "Waiting…",
                    Font = _fDetail,
                    ForeColor = TextGray,
                    AutoSize = false,
                    Location = new Point(TextIndent, y + 28),
                    Size = new Size(372, TickSize),
                };

                Label read = new()
                {
                    Text = "Read  -",
                    Font = _fDetail,
                    ForeColor = TextGray,
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleRight,
                    Location = new Point(TextIndent + 380, y + 8),
                    Size = new Size(250, TickSize),
                };

                Label write = new()
                {
                    Text = "Write -",
                    Font = _fDetail,
                    ForeColor = TextGray,
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleRight,
                    Location = new Point(TextIndent + 380, y + 26),
                    Size = new Size(250, TickSize),
                };

                ProgressBar bar = new()
                {
                    Location = new Point(TextIndent, y + 50),
                    Size = new Size(DialogWidth - TextIndent - PadLeft, 10),
                    Style = ProgressBarStyle.Continuous,
                    Minimum = 0,
                    Maximum = Math.Max(1, DriveBenchmark.CellsPerTarget),
                    Value = 0,
                };

                Controls.Add(tick);
                Controls.Add(title);
                Controls.Add(kind);
                Controls.Add(detail);
                Controls.Add(read);
                Controls.Add(write);
                Controls.Add(bar);

                // Rows are keyed by VolumeKey. Two targets with the same key would share the last
                // row built, and the earlier row would never update.
                _rows[target.VolumeKey] = new RowUi
                {
                    Tick = tick,
                    Title = title,
                    Kind = kind,
                    Detail = detail,
                    Read = read,
                    Write = write,
                    Bar = bar,
                };

                y += RowHeight;
            }
        }

        private void BuildFooter()
        {
            int y = HeaderHeight + _targets.Count * RowHeight;

            _barOverall = new ProgressBar
            {
                Location = new Point(PadLeft, y + 12),
                Size = new Size(DialogWidth - PadLeft * 2, 14),
                Style = ProgressBarStyle.Continuous,
                Minimum = 0,
                Maximum = ClockBarSteps,
                Value = 0,
            };

            _lblFoot = new Label
            {
                Text = "Starting…",
                Font = _fDetail,
                ForeColor = TextGray,
                AutoSize = false,
                Location = new Point(PadLeft, y + 34),
                Size = new Size(DialogWidth - PadLeft * 2 - 120, 18),
            };

            // The user's way out: Cancel stops between files, keeps what has been
            // measured, and the backup starts anyway.
            _btnCancel = new Button
            {
                Text = "Cancel",
                Size = new Size(100, 30),
                // The dialog has no close box - see the FormClosing override below.
                Location = new Point(DialogWidth - PadLeft - 100, y + 52),
                DialogResult = DialogResult.None,
            };

            _btnCancel.Click += (s, e) => RequestCancel();

            Controls.Add(_barOverall);
            Controls.Add(_lblFoot);
            Controls.Add(_btnCancel);
        }

        // Blocks a user close for the whole life of the sweep and turns it into a
        // cancel request instead - see RequestCancel.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only closes started by the user are turned into a cancel. The Close calls made by
            // the code itself, from the finally block and from the give-up timer, happen after
            // _finished is set and go through.
            if (!_finished && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                RequestCancel();
                return;
            }

            base.OnFormClosing(e);
        }

        // Cancelling the token only asks the sweep to stop; a file write in progress
        // is not interrupted. What guarantees the dialog closes is the give-up timer
        // below: if the sweep has not finished on its own within the wait, the
        // dialog closes anyway.
        private void RequestCancel()
        {
            if (_finished) return;

            _btnCancel.Enabled = false;
            _btnCancel.Text = "Stopping…";
            _lblActivity.Text =
                "Finishing the current file, then stopping - everything measured so far is kept, and the backup starts anyway.";

            // The token may already be cancelled or disposed by now; either way the request has
            // been made, so any exception is ignored.
            try { _cts.Cancel(); } catch { }

            // A second Cancel or Escape only repeats the token cancel; only one give-up timer is
            // ever created.
            if (_giveUp != null) return;

            _giveUp = new System.Windows.Forms.Timer { Interval = GiveUpWaitingMs };
            _giveUp.Tick += (s, e) =>
            {
                // This is a one-shot timer: stopping it first means the close path runs at most
                // once.
                _giveUp.Stop();

                // Normal case - the sweep noticed the cancel and got out on its own,
                // and it has already done the close itself.
                if (_finished) return;

                // It did not: stop waiting, say so in the log, and close.
                Log?.Invoke(
                    "Benchmark: the sweep did not stop within ten seconds of being " +
                    "cancelled - closing the dialog anyway and letting it finish " +
                    "tidying up in the background.");

                // Marking the sweep finished lets OnFormClosing allow the Close below. The
                // background tasks keep running with no dialog; UiInvoke drops their UI calls once
                // the form is disposed.
                _finished = true;
                Outcome = BenchmarkOutcome.Cancelled;
                try { Close(); } catch { }
            };
            _giveUp.Start();
        }

        // ------------------------------------------------------------- batching

        private async void FormBenchmark_Shown(object? sender, EventArgs e)
        {
            // Let the dialog paint before any I/O starts.
            await Task.Yield();

            // Ticking the clock every 200 ms as well as on each cell keeps it moving
            // while a single long test is running.
            _clockTimer = new System.Windows.Forms.Timer { Interval = 200 };
            _clockTimer.Tick += OnClockTick;
            _clockTimer.Start();

            try
            {
                // The whole sweep runs on a background thread; every UI touch goes
                // through UiInvoke.
                await Task.Run(() => Sweep(_cts.Token));

                // Sweep returns normally when it notices cancellation, so the token decides
                // between Cancelled and Completed. A sweep that ran to the end without a cancel is
                // Completed even if some rows hit the time limit.
                Outcome = _cts.IsCancellationRequested
                    ? BenchmarkOutcome.Cancelled
                    : BenchmarkOutcome.Completed;
            }
            catch (OperationCanceledException)
            {
                Outcome = BenchmarkOutcome.Cancelled;
            }
            catch (Exception ex)
            {
                Outcome = BenchmarkOutcome.Failed;
                Log?.Invoke("Benchmark failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // Whichever way the sweep ended, the dialog closes - it has no close
                // box, so nothing else would close it.
                _finished = true;

                try { _clockTimer?.Stop(); } catch { }
                try { _giveUp?.Stop(); } catch { }

                try
                {
                    // The give-up timer may already have closed the dialog, and by the time this
                    // runs the form may be disposed.
                    if (!IsDisposed) Close();
                }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// The whole sweep, under a clock that was already running when it started.
        /// Each batch of targets gets its share of whatever is left, so a batch that
        /// finishes early leaves its unused time to the ones still queued.
        /// </summary>
        private void Sweep(CancellationToken token)
        {
            var batches = DriveBenchmark.BuildParallelBatches(_targets);
            Log?.Invoke(
                $"Benchmark: {_targets.Count} volume(s) in {batches.Count} batch(es), " +
                $"{(int)_budget.Total.TotalSeconds}s budget for all of them - " +
                string.Join(" | ", batches.Select(b => string.Join(" + ", b.Select(t => t.DriveLetter)))));

            for (int i = 0; i < batches.Count; i++)
            {
                // Checked between batches only; a batch already running sees the token through
                // MeasureOne and RunTarget.
                if (token.IsCancellationRequested) return;

                var batch = batches[i];
                // Once the measuring time has run out, the remaining batches are not started. Each
                // of their drives is logged and marked as not measured, so no row is left saying
                // "Waiting…".
                if (_budget.MeasuringExpired)
                {
                    _hitTheLimit = true;
                    foreach (var rest in batches.Skip(i))
                    {
                        foreach (var t in rest)
                        {
                            Log?.Invoke(
                                $"Benchmark: {t.Describe} was not measured - " +
                                $"the {(int)_budget.Total.TotalSeconds}-second limit ran out first.");
                            UiInvoke(() => SetRowState(t, "☐",
                                "Not measured - the time limit ran out first.", UiTheme.Warning));
                        }
                    }
                    return;
                }

                // The share is taken from what is left now, not from the original total, so time
                // saved by an early batch goes to later ones. For example, with 60 s remaining and
                // 3 batches still queued, this batch gets 20 s. If it finishes in 5 s, the next
                // batch splits the 55 s left between 2 batches and gets 27.5 s.
                TimeSpan batchShare = _budget.ShareOfRemaining(batches.Count - i);
                TimeSpan batchEnd = _budget.MarkFromNow(batchShare);

                var tasks = new List<Task>();
                foreach (var target in batch)
                {
                    // Every target in a batch runs on its own task against the same batchEnd, so
                    // drives in one batch are measured at the same time and share one deadline,
                    // not one after another.
                    tasks.Add(Task.Run(() => MeasureOne(target, batchEnd, token)));
                }

                // Blocking here is fine because Sweep itself runs on a pool thread. A batch in
                // which every failure was a cancellation ends the sweep quietly; any other mix of
                // exceptions escapes to FormBenchmark_Shown, which records Failed.
                try { Task.WaitAll(tasks.ToArray()); }
                catch (AggregateException ae)
                    when (ae.InnerExceptions.All(ex => ex is OperationCanceledException))
                { return; }
            }
        }

        /// <summary>
        /// Measures one volume end to end and reports how it ended on its row.
        /// </summary>
        private void MeasureOne(BenchmarkTarget target, TimeSpan batchEnd, CancellationToken token)
        {
            // No folder, no test on this drive.
            if (string.IsNullOrWhiteSpace(target.TestFolder))
            {
                // A drive with no test folder still counts as finished, so the "done" count can
                // reach the total.
                UiInvoke(() => SetRowState(
                    target, "☐", "Skipped - no test folder.", TextGray));
                Interlocked.Increment(ref _targetsDone);
                UiInvoke(UpdateOverall);
                return;
            }

            try
            {
                BenchmarkRecord record = DriveBenchmark.RunTarget(
                    target,
                    OnProgress,
                    _budget,
                    batchEnd,
                    token);

                // A stop that was really the clock running out, not the drive judging
                // the rates stable or the user pushing Cancel.
                if (record.StoppedEarly && BenchmarkStore.IsTimeLimitReason(record.StopReason))
                    _hitTheLimit = true;

                // Nothing was measured at all when there are no samples - said plainly
                // rather than left showing whatever the row began the sweep with.
                bool gotSomething = record.Samples.Count > 0;

                if (gotSomething && BenchmarkStore.Save(record))
                {
                    // The lock is needed because MeasureOne runs on several tasks at once within a
                    // batch. A record is kept here only when it had samples and the store accepted
                    // it, so SavedRecords matches what was saved.
                    lock (_saved) _saved[target.VolumeKey] = record;

                    // A finished record, or one trimmed to fewer thread counts to fit, is shown in
                    // green. A record cut short by cancel or by the clock is saved too, but shown
                    // in the warning colour.
                    if (!record.StoppedEarly)
                        UiInvoke(() => SetRowState(target, "☑", "Done - saved.", OkGreen));
                    else if (record.StopReason == "fewer thread counts, to fit the limit")
                    {
                        // Said neutrally: this is a complete record at fewer thread counts.
                        int rungs = target.Ladder?.Length ?? 0;
                        UiInvoke(() => SetRowState(target, "☑",
                            $"Done - saved all {record.Samples.Count} tests, at {rungs} thread " +
                            "count(s) rather than 4, to fit the time.",
                            OkGreen));
                    }
                    else
                    {
                        string why = record.StopReason == "cancelled" ? "Stopped" : "Time limit reached";
                        UiInvoke(() => SetRowState(target, "☑",
                            $"{why} - saved the {record.Samples.Count} of 24 tests it finished.",
                            UiTheme.Warning));
                    }
                }
                else if (gotSomething)
                {
                    UiInvoke(() => SetRowState(target, "☒",
                        "Measured, but could not be saved.",
                        UiTheme.Warning));
                }
                else
                {
                    UiInvoke(() => SetRowState(target, "☐",
                        record.StopReason == "cancelled"
                            ? "Stopped before anything could be measured."
                            : "No time left to measure this drive.",
                        UiTheme.Warning));
                }

                // The bar is filled to the end however the drive ended, including when nothing was
                // measured, so it shows that this drive is finished rather than how much was done.
                UiInvoke(() =>
                {
                    if (_rows.TryGetValue(target.VolumeKey, out RowUi? row))
                        row.Bar.Value = row.Bar.Maximum;
                });
            }
            catch (Exception ex)
            {
                // A failure on one drive is reported on that drive's row only; the other tasks in
                // the batch go on.
                Log?.Invoke($"Benchmark: {target.Describe} failed - {ex.GetType().Name}: {ex.Message}");
                UiInvoke(() => SetRowState(
                    target, "☒", "Could not measure: " + ex.Message, UiTheme.Error));
            }
            finally
            {
                // This runs on every path through the try, so each measured target adds exactly
                // one to the count.
                Interlocked.Increment(ref _targetsDone);
                UiInvoke(UpdateOverall);
            }
        }

        private void SetRowState(BenchmarkTarget target, string tick, string detail, Color colour)
        {
            // A target with no row is ignored.
            if (!_rows.TryGetValue(target.VolumeKey, out RowUi? row)) return;
            row.Tick.Text = tick;
            row.Tick.ForeColor = colour;
            row.Detail.Text = detail;
            row.Detail.ForeColor = colour;
        }

        private void OnProgress(BenchmarkProgress p)
        {
            UiInvoke(() =>
            {
                // A report without a target, or for a volume with no row, is ignored.
                if (p.Target == null || !_rows.TryGetValue(p.Target.VolumeKey, out RowUi? row)) return;

                // The row's bar follows the cell count the harness reports.
                if (p.CellsTotal > 0 && row.Bar.Maximum != p.CellsTotal)
                {
                    row.Bar.Maximum = p.CellsTotal;
                    row.CellsDone = Math.Min(row.CellsDone, p.CellsTotal);
                    row.Bar.Value = row.CellsDone;
                }

                if (!string.IsNullOrEmpty(p.Message))
                {
                    row.Detail.Text = p.Message;
                    row.Detail.ForeColor = TextGray;
                    _lblActivity.Text = p.Target.DriveLetter + "  ·  " + p.Message;
                }

                // The ▶ only replaces the initial ☐. A row already marked finished keeps its final
                // tick if a late progress message arrives.
                if (p.Phase == BenchmarkPhase.Measuring && row.Tick.Text == "☐")
                {
                    row.Tick.Text = "▶";
                    row.Tick.ForeColor = TextDark;
                }

                // Only a report that carries a rate counts as a finished cell. This advances the
                // bar by one, capped at Maximum.
                if (p.MBps > 0 || p.FilesPerSec > 0)
                {
                    string line = $"×{p.Threads} {p.SizeClass}:  " +
                                  $"{p.MBps:0.#} MB/s · {p.FilesPerSec:0} files/s";

                    if (p.Direction == BenchmarkDirection.Read)
                        row.Read.Text = "Read  " + line;
                    else
                        row.Write.Text = "Write " + line;

                    row.CellsDone = Math.Min(row.Bar.Maximum, row.CellsDone + 1);
                    row.Bar.Value = row.CellsDone;
                }

                UpdateOverall();
            });
        }

        private void UpdateOverall()
        {
            // Once the sweep has finished, late clock ticks and progress posts leave the labels as
            // they are.
            if (_finished || IsDisposed) return;

            // The bar is the clock, not the work: it answers "how long till this
            // stops", not "what fraction of the tests have finished".
            int steps = (int)Math.Round(_budget.FractionUsed * ClockBarSteps);
            _barOverall.Value = Math.Max(0, Math.Min(_barOverall.Maximum, steps));

            TimeSpan left = _budget.Remaining;
            _lblClock.Text = BenchmarkBudget.Clock(left);
            // The clock turns to the warning colour in the last 20 seconds.
            _lblClock.ForeColor = left.TotalSeconds <= 20 ? UiTheme.Warning : UiTheme.BlueDark;

            // The count is read with Volatile.Read because tasks increment it with Interlocked; it
            // is capped at the number of targets for display.
            int done = Math.Min(_targets.Count, Volatile.Read(ref _targetsDone));

            _lblFoot.Text =
                $"{done} of {_targets.Count} drive{(_targets.Count == 1 ? "" : "s")} finished  ·  " +
                $"{BenchmarkBudget.Clock(left)} left of {BenchmarkBudget.Clock(_budget.Total)}  ·  " +
                $"stops automatically, keeping whatever it has measured";
        }

        // Disposal can race the background sweep reporting progress; an exception
        // from BeginInvoke on a disposed form is swallowed here.
        private void UiInvoke(Action action)
        {
            try
            {
                // Progress can still arrive after the dialog has closed, or before its handle
                // exists. Such calls are dropped rather than queued.
                if (IsDisposed || Disposing || !IsHandleCreated) return;

                // BeginInvoke does not wait, so the background thread never blocks on the UI
                // thread. It also means updates run later, in the order they were posted.
                if (InvokeRequired) BeginInvoke(action);
                else action();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        // ----------------------------------------------------------- entry point

        /// <summary>
        /// Measures every target under one clock, returning Skipped when there is
        /// nothing to measure (the caller then backs up exactly as before), and shows
        /// the report once the dialog has closed.
        /// </summary>
        public static BenchmarkOutcome Run(
            IWin32Window owner,
            List<BenchmarkTarget> targets,
            List<BenchmarkTarget>? allTargets = null,
            Action<string>? log = null)
        {
            // With no targets there is no dialog and no report; the caller sees Skipped.
            if (targets == null || targets.Count == 0) return BenchmarkOutcome.Skipped;

            try
            {
                BenchmarkOutcome outcome;
                List<BenchmarkRecord> saved;
                BenchmarkBudget budget;
                bool hitTheLimit;

                // The values are copied out inside the using block because the form is disposed
                // when the block ends.
                using (var form = new FormBenchmark(targets, new BenchmarkBudget(targets.Count)) { Log = log })
                {
                    form.ShowDialog(owner);
                    outcome = form.Outcome;
                    saved = form.SavedRecords.ToList();
                    budget = form._budget;
                    hitTheLimit = form._hitTheLimit;
                }

                if (log != null)
                {
                    log($"Benchmark: {outcome} after {budget.Elapsed.TotalSeconds:0.0}s of a " +
                        $"{(int)budget.Total.TotalSeconds}s budget, {saved.Count} volume(s) saved" +
                        (hitTheLimit ? " - the time limit was reached." : "."));
                }

                string wentHow = hitTheLimit
                    ? $"stopped at the {(int)budget.Total.TotalSeconds}-second limit"
                    : "measured in " + BenchmarkBudget.Clock(budget.Elapsed);
                // The report covers allTargets when given, so drives that were not benchmarked can
                // still appear next to the saved ones.
                FormBenchmarkReport.Show(owner, BenchmarkReport.Build(allTargets ?? targets, saved), outcome, wentHow, log);
                return outcome;
            }
            catch (Exception ex)
            {
                // A measurement failing must never stop the backup.
                log?.Invoke("Benchmark dialog failed: " + ex.GetType().Name + ": " + ex.Message);
                return BenchmarkOutcome.Failed;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { _cts.Dispose(); } catch { }
                try { _clockTimer?.Stop(); _clockTimer?.Dispose(); } catch { }
                try { _giveUp?.Stop(); _giveUp?.Dispose(); } catch { }

                _fTitle?.Dispose();
                _fSub?.Dispose();
                _fRow?.Dispose();
                _fDetail?.Dispose();
                _fKind?.Dispose();
                _fClock?.Dispose();
            }
            base.Dispose(disposing);
        }

        // The progress row for one target.
        private sealed class RowUi
        {
            public Label Tick = null!;
            public Label Title = null!;
            public Label Kind = null!;
            public Label Detail = null!;
            public Label Read = null!;
            public Label Write = null!;
            public ProgressBar Bar = null!;
            public int CellsDone;
        }
    }
}
