/*
 * Opens a .budgiebackup file and fills the main window from it, and draws the parts of the window
 * that show the open backup. OpenBackupFile reads the file, validates it and reads the backup
 * drives' health inside a three-stage progress dialog, and only after all three succeed does it
 * store _doc and fill the labels, the steps list, the details tab and the disk counters. The other
 * handlers read that shared state: _doc, _running, _stepRows and _currentRunningRow drive the
 * menus, the step summary and the owner-drawn rows. PerfTimer_Tick samples the CPU, memory,
 * network and per-drive disk counters once a second and feeds the speed chart only while a backup
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RunBudgieBackupFile.Core;
using RunBudgieBackupFile.UI;

namespace RunBudgieBackupFile
{
    /// <summary>
    /// The window's state, the load path (open → load → validate → show), the steps list's
    /// drawing and menu, the details tab, the audit trail and the live gauges.
    /// </summary>
    public partial class FormMain
    {
        /// <summary>Lets tests begin behind StartupCheck.</summary>
        internal static bool SkipStartupCheckForTests;

        /// <summary>The runner writes its current-step line here (see BackupRunner.SetStepDetail).</summary>
        internal static Label? _lblStepDetail;

        private const string AppBuild = "Alpha";
        /// <summary>The ETA is recalculated at most this often.</summary>
        private const int EtaRefreshMs = 1000;
        /// <summary>Lines kept in the in-memory debug log.</summary>
        private const int DbgMaxLines = 500;
        private const double PhaseAverageMaxWeight = 0.5;
        private const int RemoteMonitorDialogWaitMs = 5000;
        private const int RemoteMonitorDialogSeconds = 60;
        private const int RemoteMonitorLingerSeconds = 300;
        /// <summary>Runner phase (0 prepare, 1 copy, 2 compress, 3 secondary + statistics, 4 validation) to PhaseStrip label.</summary>
        private static readonly int[] RunnerPhaseToLabel = { 0, 1, 1, 2, 3 };

        /// <summary>
        /// One label per speed tier, in order; the thread count in each label doubles from one tier
        /// to the next (1, 2, 4, 8).
        /// </summary>
        private static readonly string[] SpeedBoostTierLabels = { "Normal (1 thread)", "Faster (2 threads)", "Fast (4 threads)", "Fastest (8 threads)" };
        private const string SpeedBoostLabelAvailable = "Copy speed:";
        /// <summary>
        /// The label and tooltip pair whose text tells the user that a zip backup copies one file
        /// at a time.
        /// </summary>
        private const string SpeedBoostLabelZipDisabled = "Copy speed (zip - 1 thread):";
        private const string SpeedBoostTooltipAvailable = "How many files may be copied at the same time. Normal copies one at a time.";
        private const string SpeedBoostTooltipZipDisabled = "This backup writes a zip, which is written one file at a time - the copy speed cannot be raised.";
        private const string SpeedBoostTooltipNoFile = "Open a backup file to choose the copy speed.";

        /// <summary>
        /// The open backup; null while no file is loaded, which FillDetails checks before touching
        /// it and AppendAudit falls back on.
        /// </summary>
        private BudgieBackupDocument? _doc;
        private BackupRunner? _runner;
        /// <summary>
        /// True while a backup runs; it blocks opening another file, rejects drops, and gates the
        /// speed chart and the runner-speed fallback in PerfTimer_Tick.
        /// </summary>
        private bool _running;
        private CancellationTokenSource? _cts;
        private DateTime _runStartedUtc;
        private bool _isElevated;
        private string _appVersionText = "";
        private bool _closingForPostBackupAction;
        private bool _restorePointNeedsAttention;
        private bool _lastValidationHadErrors;
        private bool _screenSaverPrevented;

        // Live figures from the runner
        private double _copyMBs;
        private long _lastBytesDone, _lastBytesTotal;
        private int _errorCount;
        private bool _zipActive;
        /// <summary>
        /// The spinner timer repaints the steps list only while this is non-null.
        /// </summary>
        private StepRow? _currentRunningRow;
        /// <summary>
        /// The rows of the steps list; UpdateStepsSummary and CompletedStepsTotals count and sum
        /// over these.
        /// </summary>
        private readonly List<StepRow> _stepRows = new List<StepRow>();
        private bool _autoFollowRunningStep = true;
        private bool _speedBoostUiLoading;

        // ETA
        private readonly Stopwatch _etaClock = new Stopwatch();
        private readonly Queue<(long, long)> _etaSamples = new Queue<(long, long)>();
        private readonly Queue<(long, double)> _etaEstimates = new Queue<(long, double)>();
        private long _etaLastUpdateMs;
        private double _etaSpeedEma;
        private long _etaPhaseStartMs = -1;
        private long _etaPhaseStartBytes;
        private double _etaShownSec = -1;
        private int _etaPhase = -1;

        // Debug log
        private readonly object _dbgLock = new object();
        private readonly List<string> _dbgLines = new List<string>();
        private readonly List<(string Text, bool ReplaceLast)> _dbgPending = new List<(string, bool)>();
        private string _dbgLastMsg = "";
        private int _dbgRepeat;
        private int _rtbLastLineStart = -1;

        // Remote monitor
        private bool _remoteUiLoading;
        private RemoteMonitorServer? _remoteMonitor;
        private bool _remoteMonitorStarting;
        private CancellationTokenSource? _remoteMonitorCts;
        private Task? _remoteMonitorStartTask;
        private RemoteMonitorSnapshot? _remoteSnapshot;
        private string _remoteFinalState = "";
        private int _remoteLingerLeft;
        private DateTime _remoteRegLastWriteUtc;
        private readonly System.Windows.Forms.Timer _remoteLingerTimer = new System.Windows.Forms.Timer { Interval = 1000 };

        // Gauges and the speed chart
        private readonly System.Windows.Forms.Timer _perfTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        private readonly System.Windows.Forms.Timer _spinTimer = new System.Windows.Forms.Timer { Interval = 120 };
        private PerformanceCounter? _cpuCounter, _ramCounter;
        private readonly List<PerformanceCounter> _diskReadCounters = new List<PerformanceCounter>();
        private readonly List<PerformanceCounter> _diskWriteCounters = new List<PerformanceCounter>();
        /// <summary>
        /// -1 means no earlier sample exists, so the first tick shows 0 MB/s instead of every byte
        /// the adapters have carried.
        /// </summary>
        private long _netBytesLast = -1;
        /// <summary>
        /// Per-tick disk rates summed until SpeedChart.SecondsPerSample ticks have passed; one
        /// averaged point then goes to the chart.
        /// </summary>
        private double _graphAccumRead, _graphAccumWrite;
        private int _graphAccumCount;
        private int _spinFrame;

        public FormMain()
        {
            InitializeComponent();
            // Published statically so code without a reference to this form can write the
            // current-step line into lblCurrent.
            _lblStepDetail = lblCurrent;
            Load += FormMain_Load;
            FormClosing += FormMain_FormClosing;
            _perfTimer.Tick += PerfTimer_Tick;
            // Each 120 ms tick advances the spinner frame; the list is repainted only while a step
            // is running, so an idle list costs nothing.
            _spinTimer.Tick += (_, _) => { _spinFrame++; if (_currentRunningRow != null) lvSteps.Invalidate(); };
            InitializeToolTips();
            InitRemoteMonitorUi();
            InitSpeedBoostUi();
            WireStepsAutoFollow();
            // Falls back to version 0.0, giving "v0.0", when there is no entry assembly.
            _appVersionText = "v" + (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));
            // Ends by calling CloseBackupFile, so the window starts out in the same state it has
            // after a file is closed.
            CloseBackupFile();
        }

        // ------------------------------------------------------------------
        // Open: load, validate, show
        // ------------------------------------------------------------------
        internal void OpenBackupFile(string path)
        {
            // Refused while running, because the runner is working from the current _doc.
            if (_running)
            {
                DialogLog.Show(this, "A backup is running - cancel it before opening another file.", "Open backup file",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The current file is closed before the new one loads, so a failed open leaves no
            // stale file on screen; _doc and the labels are set only after every stage has
            // succeeded.
            CloseBackupFile(true);
            DebugVerboseLog($"OpenBackupFile: {path}");
            // These are assigned inside the async lambda and read after FormLoadProgress.Run
            // returns, so they start as null and are checked below.
            BudgieBackupDocument? doc = null;
            ValidationReport? report = null;
            DriveSmartInfo? smartPrimary = null, smartSecondary = null;
            try
            {
                // The three stage names are indexed 0, 1 and 2, the same indices the Begin and End
                // calls use.
                bool completed = FormLoadProgress.Run(this, "Opening backup file", Path.GetFileName(path),
                    new[] { "Read the backup file", "Validate the backup", "Check the backup drives' health" },
                    async dlg =>
                    {
                        dlg.Begin(0, path);
                        // Reading and validating run on the thread pool so the progress dialog
                        // stays responsive while the file is parsed.
                        doc = await Task.Run(() => BudgieBackupDocument.Load(path));
                        dlg.End(0, LoadStepState.Done, $"{doc.Steps.Count} steps, format v{doc.FormatVersion}");
                        // A cancel between stages leaves the later results null (for example
                        // report after the read), and the check after Run treats that as a
                        // cancelled open.
                        if (dlg.Cancelled) return;
                        dlg.Begin(1);
                        report = await Task.Run(() => BackupValidator.Validate(doc));
                        // Errors mark the stage Fail and warnings alone mark it Warn; the detail
                        // reads "passed" unless there are errors, warnings included.
                        dlg.End(1, report.HasErrors ? LoadStepState.Fail : report.HasWarnings ? LoadStepState.Warn : LoadStepState.Done,
                            report.HasErrors ? "problems found" : "passed");
                        if (dlg.Cancelled) return;
                        dlg.Begin(2);
                        smartPrimary = await DriveSmart.GetInfoRefreshingAsync(doc.PrimaryBackupLocation);
                        // Secondary health is read whenever a secondary location is set, even if
                        // the document does not back up to it; an empty location gives null
                        // without a call.
                        smartSecondary = string.IsNullOrWhiteSpace(doc.SecondaryBackupLocation)
                            ? null : await DriveSmart.GetInfoRefreshingAsync(doc.SecondaryBackupLocation);
                        // The stage's state depends on the primary drive alone; a missing
                        // secondary reading does not turn it into a warning.
                        dlg.End(2, smartPrimary == null ? LoadStepState.Warn : LoadStepState.Done,
                            smartPrimary == null ? "no drive health available" : "drive health read");
                    }, DebugVerboseLog);
                // Any of these means the dialog did not run to the end; the window keeps no file
                // and only the status line reports it.
                if (!completed || doc == null || report == null)
                {
                    SetStatus("Opening the backup file was cancelled.");
                    return;
                }
            }
            catch (BackupNotRunnableException ex)
            {
                DebugVerboseLog("OpenBackupFile: not runnable - " + ex.Message);
                DialogLog.Show(this, ex.Message, "RunBudgieBackupFile - this backup cannot be run",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            catch (Exception ex)
            {
                DebugVerboseLog("OpenBackupFile: could not open - " + ex.Message);
                SetStatus("Could not open the backup file.");
                SetStatusDot(Theme.Error);
                DialogLog.Show(this, $"Could not open \"{path}\":\n\n{ex.Message}", "Open backup file",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // From here on the load has succeeded, so doc and report are non-null.
            _doc = doc;
            lblPrimaryVal.Text = doc.DestinationRoot;
            // The secondary location is shown only when the document backs up to it and a location
            // is set.
            lblSecondaryVal.Text = doc.BackupToSecondary && !string.IsNullOrWhiteSpace(doc.SecondaryBackupLocation)
                ? doc.SecondaryBackupLocation : "(no secondary copy)";
            UpdateIconPrimary();
            UpdateIconSecondary();
            UpdateSpeedBoostAvailability(doc.CompressToZip);
            phaseStrip.SecondarySkipped = !doc.WillCopyToSecondary;
            // BuildStepsList returns how many steps got no row of their own; FillDetails reports
            // that count on the details tab.
            int hidden = BuildStepsList();
            FillDetails(hidden);
            // Rebuilds the disk counters for this document's drives, so the disk gauge measures
            // the drives this backup uses.
            InitDocDiskCounters(doc);
            btnCloseFile.Enabled = true;
            // Only validation errors block Start; a report with warnings alone still lets the
            // backup begin.
            btnStart.Enabled = !report.HasErrors;
            SetHeadline(doc.BackupName, report.HasErrors
                ? "This backup cannot start - see the validation report"
                : "Ready - press Start to begin the backup");
            // Written after _doc is set, so the audit line goes beside the file just opened.
            AppendAudit("File Opened", report.HasErrors ? "validation FAILED" : "validation passed");
            ShowValidationReport(report, smartPrimary!, smartSecondary!);
        }

        private void FillDetails(int hiddenSteps)
        {
            if (_doc == null) return;
            lblDBackupVal.Text = _doc.BackupName;
            lnkDFileVal.Text = _doc.SourceFilePath;
            lblDPrimaryVal.Text = _doc.DestinationRoot;
            lblDSecondaryVal.Text = _doc.WillCopyToSecondary ? _doc.SecondaryBackupLocation : "(none)";
            // For example "Yes - Name.zip, " followed by the document's compression level name.
            lblDZipVal.Text = _doc.CompressToZip ? $"Yes - {_doc.BackupName}.zip, {_doc.GetCompressionLevelName()}" : "No - folders are copied as they are";
            lblDSplitVal.Text = _doc.ForceSplitZipUnder4GB ? "Yes - 3.8 GB volumes (FAT32-safe)" : "Only on a FAT32 drive";
            lblDStartedVal.Text = "-";
            lblDStepFilesVal.Text = "-";
            lblDCurrentVal.Text = "-";
            // Paths of checked copy steps whose TaskDescription gives a readable path; unreadable
            // or pathless steps are left out.
            var sources = _doc.Steps.Where(s => s.Checked && s.IsCopyStep).Select(s => s.GetCopyInfo()?.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
            lblDSourcesVal.Text = sources.Count == 0 ? "(none)" : string.Join(Environment.NewLine, sources);
            // Option steps whose option is on, with their labels made distinct so an option named
            // by several steps is listed once.
            var on = _doc.Steps.Where(s => s.IsOptionStep && _doc.OptionValueFor(s.TaskType) == true)
                .Select(s => BudgieBackupDocument.OptionStepLabel(s.TaskType)).Distinct().ToList();
            // The hidden-step count is added on its own line only when some steps have no row.
            lblDOptionsVal.Text = (on.Count == 0 ? "(none)" : string.Join(Environment.NewLine, on))
                + (hiddenSteps > 0 ? $"{Environment.NewLine}{hiddenSteps} step(s) not listed as rows" : "");
            lnkDAuditVal.Text = AuditLogPathFor(_doc.SourceFilePath);
        }

        private void ClearDetails()
        {
            // Every detail value becomes a dash; the two links are then blanked so they show no
            // path rather than a dash.
            foreach (var value in DetailValues()) value.Text = "-";
            lnkDFileVal.Text = "";
            lnkDAuditVal.Text = "";
        }

        // ------------------------------------------------------------------
        // Drag and drop
        // ------------------------------------------------------------------
        // An elevated window only accepts drops from other elevated programs (UIPI); the
        // handlers are the same either way.
        private void EnableDragAndDropWhenElevated()
        {
            // The handlers are attached here, so a second call would attach them twice.
            AllowDrop = true;
            // The copy cursor appears only when the drop holds a .budgiebackup file and no backup
            // is running.
            DragEnter += (_, e) =>
                e.Effect = DroppedBackupFile(e) != null && !_running ? DragDropEffects.Copy : DragDropEffects.None;
            DragDrop += (_, e) =>
            {
                string? file = DroppedBackupFile(e);
                // OpenBackupFile refuses by itself while a backup runs, so a drop that got past
                // DragEnter during a run is still turned down.
                if (file != null) OpenBackupFile(file);
            };
        }

        /// <summary>
        /// The first dropped file ending in .budgiebackup, compared without case; the rest are
        /// ignored, and null comes back when there is none or the data is not a file list.
        /// </summary>
        private static string? DroppedBackupFile(DragEventArgs e) =>
            (e.Data?.GetData(DataFormats.FileDrop) as string[])?
                .FirstOrDefault(f => f.EndsWith(".budgiebackup", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Any failure to read the current identity counts as not elevated.
        /// </summary>
        private static bool IsElevated()
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------
        // Audit trail: one line per event, beside the backup file
        // ------------------------------------------------------------------
        private static string AuditLogPathFor(string? backupFilePath) =>
            string.IsNullOrWhiteSpace(backupFilePath) ? "" : backupFilePath + ".audit.txt";

        private void AppendAudit(string action, string detail = "", string? backupFilePath = null)
        {
            string log = AuditLogPathFor(backupFilePath ?? _doc?.SourceFilePath);
            if (log.Length == 0) return;
            try
            {
                File.AppendAllText(log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {Environment.MachineName}\\{Environment.UserName}  {action}"
                    + (string.IsNullOrEmpty(detail) ? "" : " - " + detail) + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // A write failure is logged and swallowed, so an unwritable audit file never stops
                // an open or a run.
                DebugVerboseLog($"Could not write the audit trail {log}: {ex.Message}");
            }
        }

        // ------------------------------------------------------------------
        // Drive health
        // ------------------------------------------------------------------
        private static string HealthGlyph(string verdict) => DriveSmart.Glyph(verdict);

        /// <summary>
        /// Writes one line per drive to the debug log, with the verdict reasons in brackets only
        /// when there are any.
        /// </summary>
        private void LogSmartInfo(string label, string target, DriveSmartInfo? info)
        {
            if (info == null)
            {
                DebugVerboseLog($"{label} ({target}): no S.M.A.R.T. information available.");
                return;
            }
            DebugVerboseLog($"{label} ({target}): {HealthGlyph(info.Verdict)} {info.Verdict} - {info.Model}"
                + (info.VerdictReasons.Length > 0 ? $" ({info.VerdictReasons})" : ""));
        }

        /// <summary>
        /// Builds one drive's block for the validation report: a heading, then each line indented
        /// by three spaces.
        /// </summary>
        private static string SmartSection(string label, string target, DriveSmartInfo? info)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{label}: {(string.IsNullOrWhiteSpace(target) ? "(none)" : target)}");
            if (info == null)
                sb.AppendLine("   No S.M.A.R.T. information could be read for this drive.");
            else
            {
                sb.AppendLine($"   {HealthGlyph(info.Verdict)} {info.Verdict}  ·  {info.Model}  ·  {Formatters.Bytes((long)info.SizeBytes)}");
                if (info.VerdictReasons.Length > 0) sb.AppendLine("   " + info.VerdictReasons);
                // The report is split on line feeds, blank lines are dropped and a trailing
                // carriage return is trimmed, so both LF and CRLF text come out the same.
                foreach (string line in (info.Report ?? "").Split('\n').Where(l => l.Trim().Length > 0))
                    sb.AppendLine("   " + line.TrimEnd('\r'));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The previous image is detached and disposed before a new one is drawn; an empty path
        /// leaves the box without an image.
        /// </summary>
        private void SetDriveIcon(PictureBox pic, string? path)
        {
            var old = pic.Image;
            pic.Image = null;
            old?.Dispose();
            if (string.IsNullOrWhiteSpace(path)) return;
            DriveType type = DriveType.Unknown;
            // A UNC path starting with two backslashes counts as a network drive without asking
            // DriveInfo; any failure leaves the type Unknown, which is drawn grey.
            try { type = path!.StartsWith(@"\\") ? DriveType.Network : new DriveInfo(Path.GetPathRoot(path)).DriveType; }
            catch { /* unknown drive */ }
            Color colour = type switch
            {
                DriveType.Removable => Theme.Blue,
                DriveType.Network => Theme.Warning,
                DriveType.Fixed => Theme.Green,
                _ => Theme.Grey,
            };
            // At least 16 by 16 pixels even when the box is smaller, so the drawing offsets below
            // stay inside the bitmap.
            var bmp = new Bitmap(Math.Max(16, pic.Width), Math.Max(16, pic.Height));
            using (var g = Graphics.FromImage(bmp))
            using (var b = new SolidBrush(colour))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                int h = bmp.Height / 2;
                // A bar half the bitmap's height, starting a quarter of the way down, with a white
                // 6-pixel dot near its right end; on 32 by 32 the bar is at y 8, 28 wide and 16
                // high, and the dot at x 22, y 13.
                g.FillRectangle(b, 2, bmp.Height / 4, bmp.Width - 4, h);
                g.FillEllipse(Brushes.White, bmp.Width - 10, bmp.Height / 2 - 3, 6, 6);
            }
            pic.Image = bmp;
        }

        // ------------------------------------------------------------------
        // Steps list
        // ------------------------------------------------------------------
        private static string IconForStep(BudgieBackupStep s) => s.TaskType switch
        {
            BackupTaskType.CopyFolder => "▣",
            BackupTaskType.CopyFile => "▤",
            BackupTaskType.CompressAfterBackup => "◫",
            BackupTaskType.CopyPrimaryBackupToSecondaryBackupLocation => "⇉",
            BackupTaskType.CheckBackupDestFreeSpace or BackupTaskType.CheckSecondaryBackupLocationFreeSpace => "◔",
            BackupTaskType.CreateRestorePoint => "↺",
            BackupTaskType.EndStatisticsMessageBox => "Σ",
            _ => "•",
        };

        private static Color StatusColour(StepStatus status) => status switch
        {
            StepStatus.Done => Theme.GreenDark,
            StepStatus.Running => Theme.Blue,
            StepStatus.Failed => Theme.Error,
            StepStatus.Skipped or StepStatus.Warning => Theme.Warning,
            _ => Theme.Muted,
        };

        private void LvSteps_DrawColumnHeader(object? sender, DrawListViewColumnHeaderEventArgs e) => e.DrawDefault = true;

        // The row is painted cell by cell in DrawSubItem.
        private void LvSteps_DrawItem(object? sender, DrawListViewItemEventArgs e) { }

        /// <summary>
        /// Each cell paints its own background: a selected row takes the selection colour, else a
        /// running row its own colour, else the tab body colour.
        /// </summary>
        private void LvSteps_DrawSubItem(object? sender, DrawListViewSubItemEventArgs e)
        {
            var row = e.Item?.Tag as StepRow;
            Color back = e.Item != null && e.Item.Selected ? Theme.BluePill
                : row?.Status == StepStatus.Running ? Theme.RowRunning : Theme.TabBody;
            using (var b = new SolidBrush(back))
                e.Graphics.FillRectangle(b, e.Bounds);
            string text = e.SubItem?.Text ?? "";
            Color fore = Theme.Text;
            // Column 0 gets the step's icon in front of its name; column 3 takes the status
            // colour.
            if (row != null && e.ColumnIndex == 0)
                text = row.Icon + "  " + text;
            else if (row != null && e.ColumnIndex == 3)
            {
                fore = StatusColour(row.Status);
                // A running step shows a spinner character chosen by _spinFrame modulo 4 and, once
                // files are counted, a count such as "· 1,234 of 5,000 files"; the "of" part
                // appears only when the scan gave a file count.
                if (row.Status == StepStatus.Running)
                    text = "|/-\\"[_spinFrame % 4] + " " + text
                        + (row.LiveFilesDone > 0 ? $" · {row.LiveFilesDone:#,##0}" + (row.ScanFileCount > 0 ? $" of {row.ScanFileCount:#,##0}" : "") + " files" : "");
            }
            // NoPrefix keeps an ampersand in a path from being drawn as an underline; EndEllipsis
            // cuts long text to the cell.
            TextRenderer.DrawText(e.Graphics, text, lvSteps.Font, e.Bounds, fore,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// The detail column takes what the other columns leave, never under 120 pixels; the
        /// scrollbar width is always reserved. Client 800 with columns 50, 200 and 150, scrollbar
        /// 17 and 4 spare gives 800 - 421 = 379.
        /// </summary>
        private void LvSteps_Resize(object? sender, EventArgs e)
        {
            int fixedWidth = colNum.Width + colStep.Width + colStatus.Width + SystemInformation.VerticalScrollBarWidth + 4;
            colDetail.Width = Math.Max(120, lvSteps.ClientSize.Width - fixedWidth);
        }

        private StepRow? SelectedStepRow() =>
            lvSteps.SelectedItems.Count > 0 ? lvSteps.SelectedItems[0].Tag as StepRow : null;

        /// <summary>
        /// Without a selected row the menu does not open; "open source" is enabled only when the
        /// row's path still exists as a folder or a file.
        /// </summary>
        private void CmsSteps_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            var row = SelectedStepRow();
            if (row == null) { e.Cancel = true; return; }
            miOpenSource.Enabled = row.SourcePath.Length > 0 && (Directory.Exists(row.SourcePath) || File.Exists(row.SourcePath));
        }

        private void MiCopyStep_Click(object? sender, EventArgs e)
        {
            var row = SelectedStepRow();
            if (row == null) return;
            // Clipboard access can fail when another program holds the clipboard; the failure is
            // only logged.
            try { Clipboard.SetText($"{row.DisplayIndex}. {row.Name}{Environment.NewLine}{row.Desc}{Environment.NewLine}{StatusText(row.Status)}"); }
            catch (Exception ex) { DebugVerboseLog("Could not copy the step to the clipboard: " + ex.Message); }
        }

        private void MiOpenSource_Click(object? sender, EventArgs e)
        {
            var row = SelectedStepRow();
            if (row == null || row.SourcePath.Length == 0) return;
            // A single file is shown selected in its folder; a folder is opened.
            RevealInExplorer(row.SourcePath, File.Exists(row.SourcePath));
        }

        private void UpdateStepsSummary()
        {
            int total = _stepRows.Count;
            // "Done" counts every finished state, failed, skipped and warning included, while the
            // totals below add up only steps that ended Done.
            int done = _stepRows.Count(r => r.Status is StepStatus.Done or StepStatus.Failed or StepStatus.Skipped or StepStatus.Warning);
            int waiting = _stepRows.Count(r => r.Status == StepStatus.Waiting);
            lblStepsCount.Text = total == 1 ? "1 step" : $"{total} steps";
            lblStepsWaiting.Text = $"{waiting} waiting";
            lblStepsDone.Text = $"{done} done";
            var t = CompletedStepsTotals();
            long scanFiles = _stepRows.Sum(r => r.ScanFileCount);
            long scanBytes = _stepRows.Sum(r => r.ScanBytes);
            // Reads as finished files of all scanned files, then finished bytes of all scanned
            // bytes; Item1 is files and Item3 bytes.
            lblStepsRight.Text = total == 0 ? ""
                : $"{Formatters.Count(t.Item1)} of {Formatters.Count(scanFiles)} files · {Formatters.Bytes(t.Item3)} of {Formatters.Bytes(scanBytes)}";
            pnlStepsFooter.Invalidate();
        }

        /// <summary>Files, folders and bytes of the finished copy steps, from the source scan.</summary>
        private (long, long, long) CompletedStepsTotals()
        {
            // Only rows that ended Done count, and the figures come from the source scan, not from
            // what the copy wrote.
            var done = _stepRows.Where(r => r.Status == StepStatus.Done).ToList();
            return (done.Sum(r => r.ScanFileCount), done.Sum(r => r.ScanDirCount), done.Sum(r => r.ScanBytes));
        }

        private void PnlStepsFooter_Paint(object? sender, PaintEventArgs e)
        {
            using var pen = new Pen(Theme.BorderDivider);
            // A one-pixel divider along the footer's top edge.
            e.Graphics.DrawLine(pen, 0, 0, pnlStepsFooter.Width, 0);
        }

        private void PnlStats_Paint(object? sender, PaintEventArgs e)
        {
            using var pen = new Pen(Theme.BorderPanel);
            // Width and height less one keep the right and bottom edges of the border inside the
            // panel.
            e.Graphics.DrawRectangle(pen, 0, 0, pnlStats.Width - 1, pnlStats.Height - 1);
        }

        // ------------------------------------------------------------------
        // Gauges (CPU, disk, network, memory) and the speed chart
        // ------------------------------------------------------------------
        private void InitPerfCounters()
        {
            try
            {
                var cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                // A rate counter's first NextValue gives 0, so it is read once here and the first
                // timer tick shows a real value; the counter is kept only if this succeeds.
                cpu.NextValue();
                _cpuCounter = cpu;
            }
            catch (Exception ex)
            {
                VerboseLog.Log("CPU performance counter not available: " + ex.Message);
            }
            try { _ramCounter = new PerformanceCounter("Memory", "% Committed Bytes In Use"); }
            catch (Exception ex) { VerboseLog.Log("Memory performance counter not available: " + ex.Message); }
        }

        /// <summary>Disk counters for the drives this backup reads and writes; none when no file is loaded.</summary>
        private void InitDocDiskCounters(BudgieBackupDocument? doc)
        {
            // Old counters are disposed before the lists are cleared; with no document both lists
            // stay empty and the gauge falls back to the runner's copy speed.
            foreach (var c in _diskReadCounters.Concat(_diskWriteCounters)) c.Dispose();
            _diskReadCounters.Clear();
            _diskWriteCounters.Clear();
            if (doc == null) return;
            // Roots of checked copy sources plus the primary and secondary locations, trimmed to
            // forms like "C:"; UNC roots fail the two-character test and are dropped, and "C:" and
            // "c:" count once.
            var drives = doc.Steps.Where(s => s.Checked && s.IsCopyStep).Select(s => s.GetCopyInfo()?.Path)
                .Concat(new[] { doc.DestinationRoot, doc.SecondaryBackupLocation })
                .Select(p => { try { return Path.GetPathRoot(p ?? "")?.TrimEnd('\\') ?? ""; } catch { return ""; } })
                .Where(r => r.Length == 2 && r[1] == ':').Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (string drive in drives)
            {
                try
                {
                    // Read and write counters are created per drive; if one throws, that drive is
                    // logged and the loop goes on with the next.
                    _diskReadCounters.Add(new PerformanceCounter("LogicalDisk", "Disk Read Bytes/sec", drive));
                    _diskWriteCounters.Add(new PerformanceCounter("LogicalDisk", "Disk Write Bytes/sec", drive));
                }
                catch (Exception ex)
                {
                    DebugVerboseLog($"Disk counters for {drive} not available: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Sums the rates of all counters in the list; a counter that throws adds nothing for that
        /// tick.
        /// </summary>
        private static double Sample(IEnumerable<PerformanceCounter> counters)
        {
            double sum = 0;
            foreach (var c in counters)
            {
                try { sum += c.NextValue(); } catch { }
            }
            return sum;
        }

        private void PerfTimer_Tick(object? sender, EventArgs e)
        {
            if (_cpuCounter != null)
            {
                double cpu = 0;
                try { cpu = _cpuCounter.NextValue(); } catch { }
                // The counter gives a percentage; the gauge's fill takes it as a fraction, so 45
                // becomes 0.45.
                gCpu.SetValue($"{cpu:0}", cpu / 100.0, "%");
            }
            else gCpu.SetText("n/a");

            if (_ramCounter != null)
            {
                double ram = 0;
                try { ram = _ramCounter.NextValue(); } catch { }
                gRam.SetValue($"{ram:0}", ram / 100.0, "%");
            }
            else gRam.SetText("n/a");

            long netBytes = 0;
            try
            {
                // Received plus sent bytes over every adapter that is up and not loopback.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        netBytes += nic.GetIPv4Statistics().BytesReceived + nic.GetIPv4Statistics().BytesSent;
            }
            catch { }
            // The tick is one second, so the byte difference is already per second; a smaller
            // total than last time (an adapter gone down) shows 0 rather than a negative rate. The
            // gauge is full at 100 MB/s.
            double netMBs = _netBytesLast >= 0 && netBytes >= _netBytesLast ? (netBytes - _netBytesLast) / 1048576.0 : 0;
            _netBytesLast = netBytes;
            gNet.SetValue(Formatters.RateMBs(netMBs), Math.Min(1, netMBs / 100.0));

            // Without disk counters the runner's own copy speed stands for both directions.
            bool haveDisk = _diskReadCounters.Count > 0;
            double readMBs = haveDisk ? Sample(_diskReadCounters) / 1048576.0 : (_running ? _copyMBs : 0);
            double writeMBs = haveDisk ? Sample(_diskWriteCounters) / 1048576.0 : (_running ? _copyMBs : 0);
            // The gauge shows read plus write and is full at 500 MB/s combined; 120 read and 80
            // write fill it to 0.4.
            gDisk.SetValue(Formatters.RateMBs(readMBs + writeMBs), Math.Min(1, (readMBs + writeMBs) / 500.0));

            // The gauges update at all times; the chart only gets samples during a run.
            if (!_running) return;
            _graphAccumRead += readMBs;
            _graphAccumWrite += writeMBs;
            _graphAccumCount++;
            // With SecondsPerSample of 5, five ticks are summed and divided by five before one
            // point goes to the chart.
            if (_graphAccumCount >= SpeedChart.SecondsPerSample)
            {
                chart.AddSample(_graphAccumRead / _graphAccumCount, _graphAccumWrite / _graphAccumCount);
                _graphAccumRead = _graphAccumWrite = 0;
                _graphAccumCount = 0;
            }
        }
    }

    /// <summary>One row of the steps list.</summary>
    internal sealed class StepRow
    {
        public int Number;
        public int DisplayIndex;
        public string Name = "";
        public string Desc = "";
        public string SourcePath = "";
        public string Icon = "";
        public StepStatus Status = StepStatus.Waiting;
        /// <summary>
        /// Figures from the source scan, summed by UpdateStepsSummary and CompletedStepsTotals.
        /// </summary>
        public long ScanFileCount;
        public long ScanDirCount;
        public long ScanBytes;
        /// <summary>
        /// Updated while the step runs; LiveFilesDone is shown next to the spinner in the status
        /// column.
        /// </summary>
        public long LiveFilesDone;
        public long LiveBytesDone;
    }
}
