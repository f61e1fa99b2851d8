/*
 * Runs the main window's start-up, logging and file-closing work. On load it checks the machine
 * and exits if any check fails, then opens a .budgiebackup file named on the command line or
 * starts an update check. DebugVerboseLog adds lines to an in-memory list and a pending queue,
 * both guarded by _dbgLock. The timerUi tick drains that queue into the log tab and refreshes the
 * speed and stats labels. CloseBackupFile puts every control back to its no-file state. The window
 * can also hand off to Explorer, System Protection and the sync application.
 */
using Kx7;
using Microsoft.Win32;
using RunBudgieBackupFile.Core;
using RunBudgieBackupFile.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RunBudgieBackupFile
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Caption and value label pairs for the stats strip. ResetStatStrip uses only the value
        /// half of each pair, to set every stat back to "-".
        /// </summary>
        private IEnumerable<(Label Caption, Label Value)> StatPairs() => new[]
        {
            (lblSpeedCap, lblSpeedVal), (lblAvgCap, lblAvgVal), (lblCopiedCap, lblCopiedVal),
            (lblFilesCap, lblFilesVal), (lblElapsedCap, lblElapsedVal), (lblRemainCap, lblRemainVal),
            (lblErrorsCap, lblErrorsVal),
        };

        /// <summary>
        /// Caption and value pairs for the peak, average and current rates on the speed tab.
        /// TimerUi_Tick writes these value labels directly from the chart.
        /// </summary>
        private IEnumerable<(Label Caption, Label Value)> SpeedPairs() => new[]
        {
            (lblPeakCap, lblPeakVal), (lblAvg2Cap, lblAvg2Val), (lblNowCap, lblNowVal),
        };

        /// <summary>
        /// The caption labels of the details panel, so callers can handle them as one group.
        /// </summary>
        private IEnumerable<Label> DetailCaptions() => new[]
        {
            lblDBackupCap, lblDFileCap,
            lblDPrimaryCap, lblDSecondaryCap, lblDZipCap, lblDSplitCap, lblDStartedCap,
            lblDStepFilesCap, lblDCurrentCap, lblDSourcesCap, lblDOptionsCap, lblDAuditCap,
        };

        /// <summary>
        /// The value labels of the details panel, so callers can fill or clear them as one group.
        /// </summary>
        private IEnumerable<Label> DetailValues() => new[]
        {
            lblDBackupVal,
            lblDPrimaryVal, lblDSecondaryVal, lblDZipVal, lblDSplitVal, lblDStartedVal,
            lblDStepFilesVal, lblDCurrentVal, lblDSourcesVal, lblDOptionsVal,
        };

        /// <summary>
        /// Sets the hover text for the run buttons, the file buttons, the helper buttons and the
        /// two progress displays.
        /// </summary>
        private void InitializeToolTips()
        {
            toolTips.SetToolTip(btnStart, "Start the backup. Nothing is written until you press this.");
            toolTips.SetToolTip(btnPause, "Stop copying. The file in flight finishes first.");
            toolTips.SetToolTip(btnResume, "Carry on from where Pause stopped.");
            toolTips.SetToolTip(btnCancel, "Stop the backup cleanly and tidy up what was written.");
            toolTips.SetToolTip(btnOpenFile, "Open a .budgiebackup file");
            toolTips.SetToolTip(btnCloseFile, "Close the open .budgiebackup file and clear the window");
            toolTips.SetToolTip(btnBugReport, "Report a problem or send feedback  (Ctrl+Alt+F12)");
            toolTips.SetToolTip(btnSystemRestore,
                "Open Windows' System Protection settings. Shown when this run could not make a restore point.");
            // The text explains why an offsite copy matters after a backup to two local drives.
            toolTips.SetToolTip(btnCloudBackup,
                "Open Budgie Backup Sync and copy this backup to a Backblaze B2 bucket." + Environment.NewLine +
                Environment.NewLine +
                "Your backup is now on two drives in one building. That is the 3 and the 2" + Environment.NewLine +
                "of the 3-2-1 rule and none of the 1 - fire, theft, flood and ransomware" + Environment.NewLine +
                "all reach both drives. This is the offsite copy.");
            toolTips.SetToolTip(ring, "Overall progress across the whole run.");
            toolTips.SetToolTip(pbStep, "Progress through the step running now.");
        }

        /// <summary>
        /// Steps run in order: screenshot setting, drag-and-drop, the machine check, title,
        /// performance counters, showing the window, then the command-line file or the update
        /// check.
        /// </summary>
        private void FormMain_Load(object sender, EventArgs e)
        {
            // Debug screenshots are on unless the opt-out folder exists. This is re-read on every
            // launch, and the result is logged either way.
            DebugScreenshot.EnableDebugScreenshots = !DebugScreenshot.IsOptedOut();
            VerboseLog.Log(DebugScreenshot.EnableDebugScreenshots
                ? $"Debug screenshots: ON (opt out by creating {DebugScreenshot.OptOutFolder})"
                : $"Debug screenshots: OFF - user opt-out folder found ({DebugScreenshot.OptOutFolder})");
            DebugScreenshot.ClearDebugFolder();
            // Windows' user interface privilege isolation blocks drops from a non-elevated
            // Explorer into an elevated window by default, so drag-and-drop needs extra set-up
            // when running as administrator.
            EnableDragAndDropWhenElevated();
            // StartupCheck ends the process on any failure, so the code below runs only on a
            // machine that passed, unless tests skip the check.
            if (!SkipStartupCheckForTests)
                StartupCheck();
            DebugVerboseLog("Form loading");
            _isElevated = IsElevated();
            // Falls back to version 0.0 when there is no entry assembly or it has no version, so
            // the title can still be built.
            var version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            Text =
                $"RunBudgieBackupFile (v{version}, {AppBuild}, Computer: {Environment.MachineName.ToUpper()}) - " +
                $"Alpha expires in {Kx7Runtime.GetExpiryDate()} days.";
            lblStatsFooter.Text = "";
            // The performance counters are created off the UI thread.
            _ = Task.Run(InitPerfCounters);
            _perfTimer.Start();
            // The window is shown and pending messages are pumped, so the form is painted before a
            // command-line file starts loading.
            Show();
            Application.DoEvents();
            // A .budgiebackup file can be passed on the command line - open it now the window is up.
            string? backupFileArg = Environment.GetCommandLineArgs().Skip(1)
                .FirstOrDefault(a => a.EndsWith(".budgiebackup", StringComparison.OrdinalIgnoreCase));
            if (backupFileArg != null)
            {
                DebugVerboseLog($"Backup file passed on the command line: {backupFileArg}");
                OpenBackupFile(backupFileArg);
            }
            else
            {
                // Started by hand rather than with a file (as a schedule does): the check asks first.
                _ = UpdateChecker.CheckForUpdate(this);
            }
        }

        /// <summary>
        /// Every check runs even after one fails, so a single dialog and one event-log entry list
        /// all problems together. Event ID 320 records a pass and 321 a failure. A failure ends the
        /// process with exit code 1 once the dialog returns.
        /// </summary>
        private void StartupCheck()
        {
            DebugVerboseLog("StartupCheck()");
            var problems = new List<string>();

            if (!IsElevated())
                problems.Add("• Not running with administrator permissions.\n   Right-click RunBudgieBackupFile.exe and choose 'Run as administrator'.");
            else
                DebugVerboseLog(" - Elevated as an Administrator: OK");

            // Confirm Windows 11 - reported by version (build 22000+ is Windows 11).
            // Windows 10 and older Windows are not supported.
            Version os = Environment.OSVersion.Version;
            // Windows 11 still reports major version 10, so the build number separates them. For
            // example, 10.0.19045 fails as Windows 10, 10.0.22631 passes, and 6.3.x fails on its
            // major version.
            if (os.Major < 10 || (os.Major == 10 && os.Build < 22000))
                problems.Add($"• Windows 11 is required. This PC reports Windows version {os} " +
                             "- Windows 10 and older are not supported.");
            else
                DebugVerboseLog($" - Windows 11 (build {os.Build}): OK");

            // Both the OS and this process must be 64-bit, so a 32-bit process on x64 Windows also
            // fails.
            if (!Environment.Is64BitOperatingSystem || !Environment.Is64BitProcess)
                problems.Add("• 64-bit Windows is required (this build targets x64).");

            // EnableResult is shown in both outcomes, so the log and the dialog say how the
            // privilege request ended.
            if (!BackupFileAccess.EnableBackupPrivilege())
                problems.Add("• SeBackupPrivilege could not be enabled (" + BackupFileAccess.EnableResult + ").\n" +
                             "   ACL-restricted files could not be backed up.");
            else
                DebugVerboseLog(" - SeBackupPrivilege: OK (" + BackupFileAccess.EnableResult + ")");

            // Any exception from the WMI queries or the probe becomes one problem line that
            // carries its message, rather than stopping the check.
            try
            {
                // The VSS service must be installed and not disabled.
                bool vssFound = false;
                string vssStart = "";
                // The query filters on the service name, so it should match at most one service.
                // The loop sets vssFound for any row returned and keeps the last StartMode, and
                // each ManagementObject is disposed after it is read.
                using (var svcs = new ManagementObjectSearcher(
                           "SELECT Name, StartMode FROM Win32_Service WHERE Name = 'VSS'"))
                    foreach (ManagementObject svc in svcs.Get())
                        using (svc)
                        {
                            vssFound = true;
                            vssStart = (string)svc["StartMode"];
                        }
                // A missing service and a Disabled start mode get different messages. Any other
                // start mode, such as Manual or Auto, counts as OK.
                if (!vssFound)
                    problems.Add("• The Volume Shadow Copy (VSS) service is not installed.");
                else if (string.Equals(vssStart, "Disabled", StringComparison.OrdinalIgnoreCase))
                    problems.Add("• The Volume Shadow Copy (VSS) service is DISABLED.\n" +
                                 "   Set it to Manual in services.msc (that is the Windows default).");
                else
                    DebugVerboseLog($" - VSS service: OK (StartMode {vssStart})");

                // Only the class fetch matters here. It fails when the shadow-copy WMI class
                // cannot be reached, even when the service itself exists.
                using (var vssClass = new ManagementClass(@"\\.\root\cimv2:Win32_ShadowCopy"))
                    vssClass.Get();   // probe only - throws if the namespace/provider is unavailable
                DebugVerboseLog(" - WMI Win32_ShadowCopy: OK");
            }
            catch (Exception ex)
            {
                problems.Add("• VSS/WMI components could not be reached: " + ex.Message);
            }

            if (problems.Count == 0)
            {
                DebugVerboseLog(" - StartupCheck PASSED");
                VerboseLog.WriteEventLog(
                    "RunBudgieBackupFile: Startup check PASSED - elevation, Windows version, SeBackupPrivilege and VSS/WMI are all available.",
                    EventLogEntryType.Information, 320);
            }
            else
            {
                DebugVerboseLog($" - StartupCheck FAILED - {problems.Count} problem(s)");
                VerboseLog.WriteEventLog(
                    "RunBudgieBackupFile: Startup check FAILED - the application will exit." + Environment.NewLine +
                    $"- Problem(s): {problems.Count}" + Environment.NewLine + Environment.NewLine +
                    string.Join(Environment.NewLine + Environment.NewLine, problems),
                    EventLogEntryType.Error, 321);
                DialogLog.Show(this,
                    "RunBudgieBackupFile cannot start:\n\n" + string.Join("\n\n", problems) +
                    "\n\nThe app will now exit.",
                    "RunBudgieBackupFile - startup check failed",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(1);
            }
        }

        private void FormMain_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // The audit note picks one of three cases. An automatic close after a successful
            // backup comes first, then a close during a run, which is flagged as leaving an
            // incomplete mirror, then a plain close.
            if (_doc != null)
                AppendAudit("File Closed",
                    _closingForPostBackupAction
                        ? "application closed automatically after a successful backup"
                        : _running
                            ? "application closed while a backup was RUNNING - the destination holds an INCOMPLETE mirror"
                            : "application closed");
            // Any exception from Cancel is swallowed, so the rest of the shutdown still runs.
            try { _cts?.Cancel(); } catch { }
            // Every timer is stopped, so no tick runs against controls that are being torn down.
            _perfTimer.Stop();
            _spinTimer.Stop();
            timerUi.Stop();
            StopScreenSaverPrevention();
            StopRemoteMonitor();
        }

        private void TimerUi_Tick(object? sender, EventArgs e)
        {
            // The log is drained and a monitor snapshot published on every tick. The run
            // statistics below update only while a backup runs.
            DrainLog();
            PublishRemoteMonitorSnapshot(false);
            if (_running)
            {
                lblElapsedVal.Text = Formatters.Clock(DateTime.UtcNow - _runStartedUtc);
                lblSpeedVal.Text = Formatters.RateMBs(_copyMBs);
                double avgMBs = 0;
                TimeSpan runElapsed = DateTime.UtcNow - _runStartedUtc;
                // The average waits past the first second and for some bytes, which avoids
                // dividing by zero and huge early spikes. For example, 629,145,600 bytes over 60 s
                // gives 629145600 / 60 / 1048576 = 10 MB/s.
                if (runElapsed.TotalSeconds > 1 && _lastBytesDone > 0)
                    avgMBs = _lastBytesDone / runElapsed.TotalSeconds / (1024.0 * 1024.0);
                lblAvgVal.Text = Formatters.RateMBs(avgMBs);
                // The ring shows the paused look only when a runner exists and reports IsPaused.
                ring.Paused = _runner?.IsPaused == true;
            }
            // The speed-tab labels show "-" until the chart holds at least one sample. They update
            // even when no run is active.
            lblPeakVal.Text = chart.SampleCount > 0 ? Formatters.RateMBs(chart.Peak) : "-";
            lblAvg2Val.Text = chart.SampleCount > 0 ? Formatters.RateMBs(chart.AverageWrite) : "-";
            lblNowVal.Text = chart.SampleCount > 0 ? Formatters.RateMBs(chart.LastWrite) : "-";
        }

        // ------------------------------------------------------------------
        // Debug log - stored in memory, shown in the log tab
        // ------------------------------------------------------------------
        public void DebugVerboseLog(string message)
        {
            // Every message, repeats included, goes to VerboseLog before the lock. Only the
            // in-memory copy collapses repeats.
            if (string.IsNullOrEmpty(message)) return;
            VerboseLog.Log(message);
            lock (_dbgLock)
            {
                // A repeat of the last message rewrites the last line instead of adding one. For
                // example, "12:00:01  Copying" seen again becomes "12:00:02  Copying  (x2)", and
                // the pending entry is flagged so DrainLog overwrites rather than appends.
                if (message == _dbgLastMsg && _dbgLines.Count > 0)
                {
                    _dbgRepeat++;
                    string repeated = $"{DateTime.Now:HH:mm:ss}  {message}  (x{_dbgRepeat})";
                    _dbgLines[_dbgLines.Count - 1] = repeated;
                    _dbgPending.Add((repeated, true));
                    return;
                }
                // A new message restarts the repeat count at 1, so its first repeat shows as x2.
                _dbgLastMsg = message;
                _dbgRepeat = 1;
                string line = $"{DateTime.Now:HH:mm:ss}  {message}";
                _dbgLines.Add(line);
                // Holds the in-memory list to DbgMaxLines by dropping the oldest line.
                if (_dbgLines.Count > DbgMaxLines)
                    _dbgLines.RemoveAt(0);
                _dbgPending.Add((line, false));
            }
        }

        /// <summary>
        /// Writes queued log lines into the log tab's text box, keeping the box's view in step with
        /// _dbgLines.
        /// </summary>
        private void DrainLog()
        {
            List<(string Text, bool ReplaceLast)> batch;
            // The pending queue is copied and emptied under the lock, so the lock is held only
            // briefly and the text box is updated outside it.
            lock (_dbgLock)
            {
                if (_dbgPending.Count == 0) return;
                batch = new List<(string, bool)>(_dbgPending);
                _dbgPending.Clear();
            }
            // Once the text box is gone, the drained batch is dropped. Those lines stay only in
            // _dbgLines.
            if (rtbLog == null || rtbLog.IsDisposed) return;
            // The scroll position is sampled before appending, so the view follows new lines only
            // if the user was already at the bottom.
            bool atBottom = IsScrolledToBottom(rtbLog);
            rtbLog.SuspendLayout();
            foreach ((string text, bool replace) in batch)
            {
                // A replace selects from the start of the last written line to the end of the text
                // and overwrites it. Outside the valid range it falls through to a plain append.
                if (replace && _rtbLastLineStart >= 0 && _rtbLastLineStart <= rtbLog.TextLength)
                {
                    rtbLog.Select(_rtbLastLineStart, rtbLog.TextLength - _rtbLastLineStart);
                    rtbLog.SelectedText = text + Environment.NewLine;
                }
                else
                {
                    // Records where each appended line starts, so a later repeat knows what to
                    // overwrite.
                    _rtbLastLineStart = rtbLog.TextLength;
                    rtbLog.AppendText(text + Environment.NewLine);
                }
            }
            // Keep the RichTextBox bounded so long runs stay responsive
            if (rtbLog.Lines.Length > 700)
            {
                string[] keep;
                lock (_dbgLock)
                    keep = _dbgLines.ToArray();
                rtbLog.Lines = keep;
                // The last-line start is recomputed as the text length minus the last kept line's
                // length plus one for a line break, clamped at zero.
                _rtbLastLineStart = Math.Max(0, rtbLog.TextLength - (keep.Length > 0 ? keep[keep.Length - 1].Length + 1 : 0));
            }
            rtbLog.ResumeLayout();
            if (atBottom)
            {
                rtbLog.SelectionStart = rtbLog.TextLength;
                rtbLog.SelectionLength = 0;
                rtbLog.ScrollToCaret();
            }
        }

        /// <summary>
        /// Treats the box as at the bottom when the last character's top edge lies within the
        /// client height. An empty box, or any exception, also counts as at the bottom, so the log
        /// keeps following new lines.
        /// </summary>
        private static bool IsScrolledToBottom(RichTextBox box)
        {
            try
            {
                if (box.TextLength == 0) return true;
                Point p = box.GetPositionFromCharIndex(box.TextLength - 1);
                return p.Y <= box.ClientSize.Height;
            }
            catch { return true; }
        }

        private void ClearDebugLog()
        {
            // Clearing _dbgLines also blocks the repeat branch in DebugVerboseLog, which needs at
            // least one line.
            lock (_dbgLock)
            {
                _dbgLines.Clear();
                _dbgPending.Clear();
                _dbgLastMsg = "";
                _dbgRepeat = 0;
            }
            if (rtbLog != null && !rtbLog.IsDisposed)
                rtbLog.Clear();
            // Minus one makes DrainLog's range check fail, so the next line flagged as a repeat is
            // appended rather than written over text that no longer exists.
            _rtbLastLineStart = -1;
        }

        private string BuildDebugLogFileName()
        {
            // Characters that Windows forbids in file names become '_'. For example, a backup
            // named "Nightly: C/D" gives "Nightly_ C_D". An empty or whitespace-only name falls
            // back to "BudgieBackup".
            string safe = new string((_doc?.BackupName ?? "").Trim()
                    .Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c).ToArray());
            if (safe.Length == 0) safe = "BudgieBackup";
            // The local timestamp to the second keeps files from different runs apart.
            return $"RunBudgieBackupFile-{safe}-System-Debug-Log-{DateTime.Now:yyyyMMddHHmmss}.txt";
        }

        private void SaveDebugLogFiles(RunSummary? summary = null)
        {
            // Does nothing with no open document or an empty log.
            if (_doc == null) return;
            string[] lines;
            lock (_dbgLock) lines = _dbgLines.ToArray();
            if (lines.Length == 0) return;

            // The runner's own file name is preferred when one exists, so the saved log matches
            // the name that run used.
            string fileName = _runner?.DebugLogFileName ?? BuildDebugLogFileName();
            var targets = new List<string>();
            if (!string.IsNullOrWhiteSpace(_doc.DestinationRoot)) targets.Add(_doc.DestinationRoot);
            if (!string.IsNullOrWhiteSpace(_doc.SecondaryBackupLocation)) targets.Add(_doc.SecondaryBackupLocation.TrimEnd('\\'));
            // Logs may already have been archived off a drive by the runner
            if (summary != null && summary.LogsArchivedAt.Count > 0)
            {
                targets.RemoveAll(t => summary.LogsArchivedAt.Any(a =>
                    string.Equals(a.TrimEnd('\\'), t.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)));
                if (targets.Count == 0) { DebugVerboseLog($"Debug log was archived into {Path.GetFileName(summary.LogsZipPath)} by the runner."); return; }
            }
            // Each target is tried on its own, so a failing drive does not stop the copy to the
            // other. Lines logged here arrive after the snapshot and are not in the saved file.
            foreach (string dir in targets)
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllLines(Path.Combine(dir, fileName), lines);
                    DebugVerboseLog($"Debug log saved to {Path.Combine(dir, fileName)}");
                }
                catch (Exception ex) { DebugVerboseLog($"Could not save debug log to {dir}: {ex.Message}"); }
            }
        }

        // ------------------------------------------------------------------
        // UI helpers
        // ------------------------------------------------------------------
        private void SetStatus(string s)
        {
            lblStatus.Text = s;
        }

        private void SetStatusDot(Color colour)
        {
            lblDot.ForeColor = colour;
        }

        private void SetHeadline(string headline, string? current = null)
        {
            lblHeadline.Text = headline;
            if (current != null) lblCurrent.Text = current;
        }

        private void ShowLogTab()
        {
            if (tabs != null && !tabs.IsDisposed) tabs.SelectedTab = tabLog;
        }

        private void ShowSpeedTab()
        {
            if (tabs != null && !tabs.IsDisposed) tabs.SelectedTab = tabSpeed;
        }

        private void ShowStepsTab()
        {
            if (tabs != null && !tabs.IsDisposed) tabs.SelectedTab = tabSteps;
        }

        // ------------------------------------------------------------------
        // File handling
        // ------------------------------------------------------------------
        private void BtnOpenFile_Click(object? sender, EventArgs e)
        {
            // The dialog opens on the last saved file when the registry still names one that
            // exists.
            using var ofd = new OpenFileDialog
            {
                Title = "Open Budgie Backup file",
                Filter = "Budgie Backup (*.budgiebackup)|*.budgiebackup|All Files (*.*)|*.*",
                CheckFileExists = true,
            };
            string last = TryGetLastSavedBackupFile();
            if (!string.IsNullOrEmpty(last))
            {
                // Any failure while splitting the remembered path leaves the dialog at its default
                // folder.
                try
                {
                    ofd.InitialDirectory = Path.GetDirectoryName(last);
                    ofd.FileName = Path.GetFileName(last);
                }
                catch { }
            }
            if (ofd.ShowDialog(this) == DialogResult.OK)
                OpenBackupFile(ofd.FileName);
        }

        private void BtnCloseFile_Click(object? sender, EventArgs e)
        {
            // False means a full close: the "closed" status text is shown and the reset is logged.
            CloseBackupFile(false);
        }

        // ------------------------------------------------------------------
        // Bug report
        // ------------------------------------------------------------------
        private void BtnBugReport_Click(object? sender, EventArgs e)
        {
            DebugVerboseLog("Bug report button clicked - opening the bug report form");
            using var form = new FormBugReport();
            form.ShowDialog(this);
        }

        // ------------------------------------------------------------------
        // System Restore point - only shown when the last run could not make one
        // ------------------------------------------------------------------
        private void BtnSystemRestore_Click(object? sender, EventArgs e)
        {
            // SystemPropertiesProtection.exe is started through the shell. If it cannot start, the
            // dialog gives the user the manual Start-menu route.
            try
            {
                // This is the system-wide Windows Properties page (Computer) - not a
                // shell control panel item, so it is a .exe and is started directly.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "SystemPropertiesProtection.exe",
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                DialogLog.Show(this, $"Could not open the System Protection settings:\n\n{ex.Message}\n\n" +
                                "Open it manually: Start → type 'Create a restore point'.",
                    "System Restore", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ------------------------------------------------------------------
        // Cloud backup (Backblaze B2) - hand over to BudgieBackupSync
        // ------------------------------------------------------------------
        // The cloud leg lives in its own application. This does not reach across and do the copy: it
        // starts BudgieBackupSync and lets the operator drive it from there.
        private void BtnCloudBackup_Click(object? sender, EventArgs e)
        {
            DebugVerboseLog("Back up to the Cloud (B2) clicked - handing over to BudgieBackupSync.");

            // Launch reports where it looked and whether it found the program. startFailed holds
            // the start error, and the null case is treated as started.
            SyncLocation where = BudgieSyncLauncher.Launch(DebugVerboseLog, out string? startFailed);

            // Three outcomes follow: started, which is audited and shown in the status bar; found
            // but refused by Windows, which shows the path and error; or not found, which lists
            // every probed path in order.
            if (where.Found && startFailed == null)
            {
                AppendAudit("Cloud Sync Opened", "BudgieBackupSync started from " + where.ExePath);
                SetStatus("Budgie Backup Sync opened - your offsite copy carries on there.");
                return;
            }

            if (where.Found)
            {
                DialogLog.Show(this,
                    "Budgie Backup Sync was found, but Windows would not start it:" + Environment.NewLine +
                    Environment.NewLine + where.ExePath + Environment.NewLine + Environment.NewLine + startFailed,
                    "Could not open Budgie Backup Sync", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DialogLog.Show(this,
                "Budgie Backup Sync could not be found on this computer." + Environment.NewLine + Environment.NewLine +
                "It is the part of Budgie Backup that copies a finished backup to a Backblaze B2 bucket, so that " +
                "you have a copy somewhere other than this building. Your backup itself is complete and safe " +
                "either way." + Environment.NewLine + Environment.NewLine +
                "Looked in, in order:" + Environment.NewLine + Environment.NewLine +
                "   " + string.Join(Environment.NewLine + "   ", where.Probed) + Environment.NewLine + Environment.NewLine +
                "Install Budgie Backup Sync, or run the Budgie Backup installer again to repair the registry entry.",
                "Budgie Backup Sync not found", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// With select set, the folder opens with the item highlighted, for example
        /// /select,"D:\Backups\Nightly.budgiebackup". Otherwise the path itself is opened.
        /// </summary>
        private void RevealInExplorer(string path, bool select)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // explorer.exe takes its argument as ONE string: /select,"<path>". A quote or control
            // character in the path could break out of that quoting, so refuse such a path rather
            // than guess at escaping.
            if (path.IndexOf('"') >= 0 || path.Any(char.IsControl))
            {
                DebugVerboseLog("Refusing to reveal a path containing a quote or control character.");
                return;
            }
            try
            {
                string args = select ? $"/select,\"{path}\"" : $"\"{path}\"";
                // The process is started directly with the built argument string and is not waited
                // on. The using statement only releases the Process handle.
                using var p = Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                DebugVerboseLog("Could not open Explorer: " + ex.Message);
            }
        }

        private void LnkBackupFile_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            string path = _doc?.SourceFilePath ?? "";
            // Does nothing unless the open document's file still exists.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return;
            RevealInExplorer(path, true);
        }

        private void LnkAudit_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            // The audit trail is opened only if its file exists, with whatever program the shell
            // links to its type. Failures go to the debug log only.
            string log = AuditLogPathFor(_doc?.SourceFilePath);
            if (string.IsNullOrWhiteSpace(log) || !File.Exists(log))
                return;
            try
            {
                Process.Start(new ProcessStartInfo(log) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                DebugVerboseLog("Could not open the audit trail: " + ex.Message);
            }
        }

        // The last saved .budgiebackup file as remembered in the registry - empty when it no longer exists.
        private static string TryGetLastSavedBackupFile()
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Braroren.com\Budgie Backup\Recent");
                string? path = key?.GetValue("LastSavesBudgieBackupFile") as string;
                if (path != null && !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    return path;
            }
            catch { }
            return "";
        }

        private void CloseBackupFile(bool openingNewFile = false)
        {
            // Refuses while a run is active, so the document and runner are never cleared under a
            // running backup.
            if (_running)
            {
                DialogLog.Show(this, "A backup is running - cancel it before closing the file.", "Close backup file",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The audit entry is written while _doc is still set, just before it is cleared.
            if (_doc != null)
                AppendAudit("File Closed", openingNewFile ? "replaced by another backup file" : "");
            _doc = null;
            _runner = null;
            ResetSpeedBoostAvailability();
            lblPrimaryVal.Text = "(no backup file loaded)";
            lblSecondaryVal.Text = "(no backup file loaded)";
            UpdateIconPrimary();
            UpdateIconSecondary();
            SetHeadline("No backup loaded", "Open a .budgiebackup file to begin  (drag-and-drop works too)");
            ring.Value = 0;
            ring.ArcColor = Theme.Green;
            ring.Paused = false;
            pbStep.Value = 0;
            pbOverall.Value = 0;
            lblOverallVal.Text = "";
            phaseStrip.SecondarySkipped = false;
            phaseStrip.Reset();
            // All four run buttons and Close are disabled until another file is opened.
            btnStart.Enabled = btnPause.Enabled = btnResume.Enabled = btnCancel.Enabled = false;
            btnCloseFile.Enabled = false;
            btnSystemRestore.Visible = false;
            btnCloudBackup.Visible = false;
            // These flags are cleared, so the next file starts with no restore-point or validation
            // state.
            _restorePointNeedsAttention = false;
            _lastValidationHadErrors = false;
            lvSteps.Items.Clear();
            _stepRows.Clear();
            UpdateStepsSummary();
            ClearDetails();
            ClearDebugLog();
            chart.Clear();
            ShowStepsTab();
            // Passes null because no document is open now.
            InitDocDiskCounters(null);
            // The graph accumulators are zeroed, so the next file's first chart sample does not
            // carry over partial sums.
            _graphAccumRead = _graphAccumWrite = 0;
            _graphAccumCount = 0;
            lblStatsWhat.Text = "-";
            lblStatsWhy.Text = "Waiting for a backup to run.";
            lblStatsFooter.Text = "";
            lblCounters.Text = "";
            ResetStatStrip();
            _copyMBs = 0;
            _zipActive = false;
            gZip.SetText("idle");
            SetStatusDot(Theme.Green);
            // When another file is about to open, the status shows it is opening and the close is
            // not logged. The caller goes on to load the new file.
            if (openingNewFile)
            {
                SetStatus("Opening backup file...");
                return;
            }
            SetStatus("Backup file closed - open a .budgiebackup file to begin");
            DebugVerboseLog("Backup file closed - UI reset");
        }

        private void ResetStatStrip()
        {
            foreach (var (_, value) in StatPairs()) value.Text = "-";
            // Zeroing _lastBytesDone makes the tick's average fall back to 0 until the next run
            // reports progress.
            _errorCount = 0;
            SetErrorCount(0);
            _lastBytesDone = _lastBytesTotal = 0;
        }

        private void SetErrorCount(int count)
        {
            lblErrorsVal.Text = count.ToString();
            // Any count above zero shows in the error colour. Zero goes back to the normal stat
            // colour.
            lblErrorsVal.ForeColor = count > 0 ? Theme.Error : Theme.StatValue;
        }

        /// <summary>
        /// Passes null when no document is open.
        /// </summary>
        private void UpdateIconPrimary() => SetDriveIcon(picPrimary, _doc?.PrimaryBackupLocation);
        private void UpdateIconSecondary() => SetDriveIcon(picSecondary, _doc?.SecondaryBackupLocation);
    }
}
