using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using RunBudgieBackupFile.UI;
using System.Text.Encodings.Web;
using System.IO.Compression;
using System.Windows.Forms;
using System.Management;
using System.Drawing.Printing;
using System.Xml.XPath;
using RunBudgieBackupFile.Core;

namespace RunBudgieBackupFile
{
    public partial class FormMain : Form
    {
        // ---------------------------------------------------------------------
        // Remote monitor
        // ---------------------------------------------------------------------
        //
        // A read-only progress page, so a phone or tablet on the local network can
        // follow the backup. It only exists while a backup runs (plus a short linger
        // afterwards), and nothing on it can change or stop the backup.

        /// <summary>
        /// Whether the remote-monitor Ready dialog is allowed to appear.
        ///
        /// An unattended run is one where AutoStartBackup or ShutdownOnComplete is on -
        /// i.e. the backup starts itself, or the PC is switched off afterwards. Nobody
        /// will be there to dismiss the dialog, so it is skipped; the address and code
        /// still appear on the main window.
        ///
        /// The web server is UNAFFECTED: it still starts and still shows live progress.
        /// Only this particular dialog is skipped.
        /// </summary>
        internal static bool ShouldShowRemoteMonitorReadyDialog(bool autoStartBackup, bool shutdownOnComplete)
        {
            // Both flags are tested, not just one: either flag alone means nobody is expected to
            // be at the screen. A dialog waiting for a click there would only hold the run up.
            return !autoStartBackup && !shutdownOnComplete;
        }

        /// <summary>
        /// The stored remote-monitor tick box, loaded without triggering the
        /// CheckedChanged handler's save.
        /// </summary>
        private void InitRemoteMonitorUi()
        {
            // The flag stays true while Checked is set, so ChkRemoteMonitor_CheckedChanged returns
            // at once. Without it, loading the stored value would write that same value straight
            // back to the settings.
            _remoteUiLoading = true;

            try
            {
                // The setting stores "disabled", so the box is its inverse. An absent setting
                // therefore means the monitor is on.
                chkRemoteMonitor.Checked = !RemoteMonitorSettings.IsDisabled();
            }
            catch
            {
                // If the stored setting cannot be read, the box falls back to on, the same as a
                // missing setting.
                chkRemoteMonitor.Checked = true;
            }

            _remoteUiLoading = false;

            // The tick handler is wired here, once per form. A second InitRemoteMonitorUi call
            // would attach it twice, and the linger countdown would then drop by two each tick.
            _remoteLingerTimer.Tick += RemoteLingerTimer_Tick;

            toolTips.SetToolTip(
                chkRemoteMonitor,
                "While a backup runs, Budgie Backup can put a read-only progress page on this network so you can check on it from your phone." +
                "\r\n\r\n" +
                "The page shows the backup's steps, how far along it is, the time remaining and what the current step is doing - which for a copy step names the folder being copied. It does not list the individual files, and nothing on it can change or stop the backup." +
                "\r\n\r\n" +
                "It only exists while the backup is running, it is protected by a code that changes every run, and it is only reachable from this network - never from the internet.");

            HideRemoteMonitorLabels();
        }

        /// <summary>
        /// The remote-monitor tick box was turned on or off.
        ///
        /// <para>
        /// The choice is remembered for every later run (see RemoteMonitorSettings) and
        /// takes effect right away when a backup is already running.
        /// </para>
        /// </summary>
        private void ChkRemoteMonitor_CheckedChanged(object sender, EventArgs e)
        {
            // This skips the save while InitRemoteMonitorUi is loading the stored value.
            if (_remoteUiLoading) return;

            bool on = chkRemoteMonitor.Checked;

            // The choice is saved before the running check below. Changing the box while idle
            // still sets the next run's behaviour.
            RemoteMonitorSettings.SetDisabled(!on);

            DebugVerboseLog("Remote monitor: turned " + (on ? "ON" : "OFF") +
                            " - remembered for next time (RemoteMonitorDisabled=" + (!on ? 1 : 0) + ").");

            // When no backup is running, saving the choice is all that happens. The next run's
            // BeginRemoteMonitor reads the box.
            if (!_running) return;

            if (on)
            {
                BeginRemoteMonitor();
                return;
            }

            StopRemoteMonitor();
            // The labels are hidden only after the server has been told to stop, following
            // HideRemoteMonitorLabels' rule.
            HideRemoteMonitorLabels();
        }

        /// <summary>Start the remote monitor for this run, if the tick box allows it.</summary>
        private void BeginRemoteMonitor()
        {
            if (!chkRemoteMonitor.Checked)
            {
                DebugVerboseLog("Remote monitor: off (the tick box beside Start is clear) - no web server this run.");
                // The start task is cleared so that ShowRemoteMonitorReadyDialogAsync sees null
                // and shows no dialog for this run.
                _remoteMonitorStartTask = null;
                HideRemoteMonitorLabels();
                return;
            }

            // A running linger timer means the last run's page is still up. It is closed first so
            // the new run gets its own server and code, rather than being turned away by the guard
            // below.
            if (_remoteLingerTimer.Enabled)
            {
                DebugVerboseLog("Remote monitor: closing the previous run's page before opening this run's.");
                StopRemoteMonitor();
            }

            // This stops a second server from starting while one is up or one is still starting,
            // for example when the box is toggled quickly during a run.
            if (_remoteMonitor != null || _remoteMonitorStarting) return;

            // The previous run's final state is cleared so the snapshot reports this run, not the
            // old "Complete".
            _remoteFinalState = "";
            _remoteMonitorStarting = true;

            ShowRemoteMonitorMessage("Starting the remote monitor so you can watch this backup from your phone...", Theme.Caption);
            // The snapshot is published while _remoteMonitorStarting is true, which is the only
            // other case PublishRemoteMonitorSnapshot accepts. The server then has data from its
            // first request onward.
            PublishRemoteMonitorSnapshot(true);

            _remoteMonitorCts = new CancellationTokenSource();
            var token = _remoteMonitorCts.Token;

            // The snapshot is passed as a lambda, not a value, so the server always reads the
            // latest object that PublishRemoteMonitorSnapshot assigned. The continuation is
            // marshalled to the UI thread because it touches controls and form fields.
            _remoteMonitorStartTask = RemoteMonitorServer
                .StartAsync(() => _remoteSnapshot, DebugVerboseLog, _isElevated, token)
                .ContinueWith(t => OnRemoteMonitorStarted(t, token), TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>Runs on the UI thread once the monitor's start has finished, failed or been cancelled.</summary>
        private void OnRemoteMonitorStarted(Task<RemoteMonitorServer> t, CancellationToken token)
        {
            // The start has settled either way, so the flag is cleared first. StopRemoteMonitor
            // and FinishRemoteMonitor use it to decide who owns the token source and the labels.
            _remoteMonitorStarting = false;

            try
            {
                // This disposes the source that StopRemoteMonitor left alone while the start was
                // pending. Between them, the source is disposed exactly once.
                _remoteMonitorCts?.Dispose();
            }
            catch
            {
            }

            _remoteMonitorCts = null;

            // The user cancelled or cleared the box while the server was starting. A server that
            // came up anyway is stopped at once so it does not keep listening unseen.
            if (token.IsCancellationRequested || t.IsCanceled || !chkRemoteMonitor.Checked)
            {
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    try
                    {
                        t.Result.Stop("");
                    }
                    catch
                    {
                    }
                }

                HideRemoteMonitorLabels();

                // The box was cleared and then ticked again during a pending start, and the run is
                // still going. The monitor is restarted because the earlier BeginRemoteMonitor
                // call was turned away by the _remoteMonitorStarting guard.
                if (_running && chkRemoteMonitor.Checked)
                    BeginRemoteMonitor();

                return;
            }

            // A failed start only produces a warning line. The backup keeps running without the
            // monitor.
            if (t.IsFaulted)
            {
                var error = t.Exception?.GetBaseException();
                // A RemoteMonitorException message is shown as it stands. Any other error shows
                // its message, or "unknown error" when there is none.
                string reason = error is RemoteMonitorException
                    ? error.Message
                    : error?.Message ?? "unknown error";

                DebugVerboseLog("Remote monitor: could not start - " + reason);
                ShowRemoteMonitorMessage(
                    "Remote monitoring is not available this run - " + reason + "  The backup itself is running normally.",
                    Theme.Warning);
                return;
            }

            _remoteMonitor = t.Result;

            // The session (address, code, IP, port, name) is published so that readers outside
            // this form can find it. StopRemoteMonitor throws the session away.
            RemoteMonitorSettings.PublishSession(_remoteMonitor.Url, _remoteMonitor.Password, _remoteMonitor.Ip,
                                                 _remoteMonitor.Port, _doc?.BackupName ?? "");
            // This is republished now that _remoteMonitor is set, so the snapshot is built from
            // the live server rather than the starting state.
            PublishRemoteMonitorSnapshot(true);
            ShowRemoteMonitorSession();

            AppendAudit("Remote Monitor Started",
                        "read-only progress page at " + _remoteMonitor.Url + " for the length of this backup",
                        null);

            // The run finished while the server was still starting. FinishRemoteMonitor returned
            // early then because _remoteMonitor was null, so the linger is begun here with the
            // state saved at that time.
            if (!_running)
                FinishRemoteMonitor(_remoteFinalState);
        }

        /// <summary>
        /// Waits a short while for the monitor to be listening, then shows its address
        /// and code - unless this is an unattended run.
        /// </summary>
        private async Task ShowRemoteMonitorReadyDialogAsync(BudgieBackupDocument doc)
        {
            try
            {
                // The task is captured once. StopRemoteMonitor can set the field to null while
                // this method awaits.
                var startTask = _remoteMonitorStartTask;
                if (startTask == null) return;

                bool autoStart = doc?.AutoStartBackup ?? false;
                bool shutdown = doc?.ShutdownOnComplete ?? false;

                if (!ShouldShowRemoteMonitorReadyDialog(autoStart, shutdown))
                {
                    string why = autoStart && shutdown
                        ? "AutoStartBackup and ShutdownOnComplete are both on"
                        : autoStart ? "AutoStartBackup is on" : "ShutdownOnComplete is on";

                    DebugVerboseLog("Remote monitor: address dialog SKIPPED - this is an unattended run (" + why +
                                    "), so nobody is there to dismiss it and it would only hold up the backup. " +
                                    "The web server still starts and the phone page works as normal; the address and code " +
                                    "appear on the main window under the progress bar once it is listening.");
                    return;
                }

                // The wait is at most RemoteMonitorDialogWaitMs. If the start takes longer, no
                // dialog is shown, and the address still appears on the main window once it is
                // listening.
                await Task.WhenAny(startTask, Task.Delay(RemoteMonitorDialogWaitMs));

                var server = _remoteMonitor;
                // The server and the run are checked again after the await. Either may have ended,
                // or the start may have failed, in the meantime.
                if (server == null || !_running) return;

                ShowRemoteMonitorReadyDialog(server);
            }
            catch (Exception exception)
            {
                DebugVerboseLog("Remote monitor: could not show the address dialog - " + exception.Message);
            }
        }

        /// <summary>
        /// The remote monitor's URL and code, in one dialog. See FormRemoteMonitorReady.ShowReady.
        /// </summary>
        private void ShowRemoteMonitorReadyDialog(RemoteMonitorServer server)
        {
            DebugVerboseLog("Remote monitor: showed the user where to watch this backup (" + server.Url + ").");

            FormRemoteMonitorReady.ShowReady(this, _doc?.BackupName ?? "", server.Url, server.Password,
                                             server.BoundToNetwork, server.FirewallOpened, server.Port,
                                             RemoteMonitorDialogSeconds);
        }

        /// <summary>
        /// The run is over - publish the final state and keep the page up for a while.
        /// </summary>
        private void FinishRemoteMonitor(string finalState)
        {
            // An empty or null state becomes "Complete", so a finished run never reports as "Idle"
            // on the page.
            _remoteFinalState = string.IsNullOrEmpty(finalState) ? "Complete" : finalState;

            if (_remoteMonitor == null)
            {
                // A start is still pending. OnRemoteMonitorStarted will call back here through the
                // _running check, so the labels stay up.
                if (!_remoteMonitorStarting)
                    HideRemoteMonitorLabels();
                return;
            }

            // The final state is forced through at once instead of waiting for the two-second
            // throttle.
            PublishRemoteMonitorSnapshot(true);

            // The linger countdown is in seconds, so this assumes a one-second timer interval. For
            // example, 300 ticks would read 5:00 down to 0:01.
            _remoteLingerLeft = RemoteMonitorLingerSeconds;
            _remoteLingerTimer.Start();
            ShowRemoteMonitorLinger();

            DebugVerboseLog($"Remote monitor: the run is over - the page stays up for another {RemoteMonitorLingerSeconds}s so the result can be read on a phone, then it closes.");
        }

        private void RemoteLingerTimer_Tick(object sender, EventArgs e)
        {
            _remoteLingerLeft--;

            // The page stays up while seconds remain. At zero the server stops and the labels go.
            if (_remoteLingerLeft > 0)
            {
                ShowRemoteMonitorLinger();
                return;
            }

            _remoteLingerTimer.Stop();
            StopRemoteMonitor();
            HideRemoteMonitorLabels();
        }

        /// <summary>Stop the monitor (or cancel its start) and throw the session away.</summary>
        private void StopRemoteMonitor()
        {
            // The linger timer is stopped first so a pending tick cannot call StopRemoteMonitor on
            // a server that is already stopping.
            _remoteLingerTimer.Stop();

            try
            {
                // Cancelling a pending start makes OnRemoteMonitorStarted stop any server that
                // still comes up.
                _remoteMonitorCts?.Cancel();
            }
            catch
            {
            }

            // While a start is still pending, OnRemoteMonitorStarted disposes the source.
            if (!_remoteMonitorStarting)
            {
                try
                {
                    _remoteMonitorCts?.Dispose();
                }
                catch
                {
                }

                _remoteMonitorCts = null;
            }

            var server = _remoteMonitor;
            // The field is cleared before Stop runs. Anything that reads it during or after the
            // stop sees no monitor.
            _remoteMonitor = null;
            _remoteMonitorStartTask = null;

            if (server == null) return;

            try
            {
                // The server is stopped with the last known final state. This is empty when a stop
                // cuts the run short before FinishRemoteMonitor has run.
                server.Stop(_remoteFinalState);
            }
            catch (Exception exception)
            {
                DebugVerboseLog("Remote monitor: error while stopping - " + exception.Message);
            }
        }

        /// <summary>Hide all monitor content - called only after the monitor has actually stopped.</summary>
        private void HideRemoteMonitorLabels()
        {
            labelRemoteMonitor.Visible = false;
            labelRemoteMonitorPassword.Visible = false;
        }

        /// <summary>Show a one-line monitor message on the main window, without the code.</summary>
        private void ShowRemoteMonitorMessage(string text, Color colour)
        {
            labelRemoteMonitor.Text = text;
            labelRemoteMonitor.ForeColor = colour;
            labelRemoteMonitor.Visible = true;
            // The code label is hidden with every plain message, so a stale code is never shown
            // beside an error or a "starting" line.
            labelRemoteMonitorPassword.Visible = false;
        }

        /// <summary>Show the monitor address/PIN on the main window (while running or after).</summary>
        private void ShowRemoteMonitorSession()
        {
            if (_remoteMonitor == null) return;

            // No note when the server is bound to the network and the firewall is open. A firewall
            // hint when it is bound but the port could not be opened. A local-only warning when it
            // could not bind.
            string note = _remoteMonitor.BoundToNetwork
                ? (_remoteMonitor.FirewallOpened
                    ? ""
                    : "If the page will not open on your phone, allow TCP port " + _remoteMonitor.Port + " through Windows Firewall.")
                : "This page only opens on THIS computer - Budgie Backup could not claim the network address, " +
                  "which normally means it is not running as administrator.";

            labelRemoteMonitor.Text =
                "Monitor this backup on your Wi-Fi network at  " + _remoteMonitor.Url +
                "  -  password:" +
                (note.Length > 0 ? Environment.NewLine + note : "");
            labelRemoteMonitor.ForeColor = Theme.Caption;
            labelRemoteMonitor.Visible = true;

            labelRemoteMonitorPassword.Text = _remoteMonitor.Password;
            labelRemoteMonitorPassword.Visible = true;

            toolTips.SetToolTip(
                labelRemoteMonitor,
                "Open " + _remoteMonitor.Url +
                " in a browser on any phone, tablet or computer on this network, then type the code." +
                "\r\n\r\n" +
                "The page is read-only: it shows the steps, how far along the backup is and the time remaining, " +
                "and nothing on it can change or stop the backup." +
                "\r\n\r\n" +
                "It closes about " + (RemoteMonitorLingerSeconds / 60) + " minutes after the backup finishes, " +
                "and the code is thrown away with it.");
            toolTips.SetToolTip(labelRemoteMonitorPassword, "Type this code into the page on your phone.");
        }

        /// <summary>Show how long the finished run's page stays up.</summary>
        private void ShowRemoteMonitorLinger()
        {
            if (_remoteMonitor == null) return;

            labelRemoteMonitor.Text =
                "Backup finished. The page at  " + _remoteMonitor.Url + "  stays up for another " +
                TimeSpan.FromSeconds(Math.Max(_remoteLingerLeft, 0)).ToString(@"m\:ss") +
                " so you can see the result on your phone  -  password:";
            labelRemoteMonitor.ForeColor = Theme.Caption;
            labelRemoteMonitor.Visible = true;
            labelRemoteMonitorPassword.Visible = true;
        }

        /// <summary>
        /// Build a read-only snapshot of where the backup is, for the remote monitor.
        ///
        /// <para>
        /// It reads the text on labels that are being updated anyway and walks the
        /// step list - no drive is read, no hash computed.
        /// </para>
        ///
        /// <para>
        /// The same object is handed out to every web request, so nothing here
        /// mutates it afterwards - build a fresh one on each publish.
        /// </para>
        /// </summary>
        private void PublishRemoteMonitorSnapshot(bool force = false)
        {
            // The snapshot is built only while a server is running or starting. Otherwise it
            // returns without building anything.
            if (_remoteMonitor == null && !_remoteMonitorStarting) return;

            //
            // The monitor is only a window onto the run, so a publish error must never
            // take the backup down - it is logged and the backup moves on.
            //
            try
            {
                var steps = new List<RemoteMonitorStep>(_stepRows.Count);
                int done = 0;
                string detail = "";

                foreach (var row in _stepRows)
                {
                    // Failed and skipped steps count as done, so StepsDone reaches StepsTotal at
                    // the end of the run even when some steps did not succeed.
                    if (row.Status == StepStatus.Done || row.Status == StepStatus.Failed ||
                        row.Status == StepStatus.Skipped)
                    {
                        done++;
                    }

                    if (row.Status == StepStatus.Running)
                    {
                        // If more than one row is Running, the last one's description wins.
                        detail = row.Desc;
                    }

                    steps.Add(new RemoteMonitorStep
                    {
                        Index = row.DisplayIndex,
                        Name = row.Name,
                        Status = StatusText(row.Status)
                    });
                }

                var doneTotals = CompletedStepsTotals();

                // Which phase the bar is on, spoken.
                int p = phaseStrip.Current;
                // Only phases 1 and 2 name what the time remaining refers to. Every other phase
                // leaves the scope empty.
                string scope = p == 1 ? "the primary backup"
                    : p == 2 ? "the secondary backup"
                    : "";

                // A new object is assigned instead of editing the old one. Requests still holding
                // the previous snapshot never see a half-updated one.
                _remoteSnapshot = new RemoteMonitorSnapshot
                {
                    BackupName = _doc?.BackupName ?? "",
                    AppVersion = _appVersionText,

                    State = !_running ? (_remoteFinalState.Length > 0 ? _remoteFinalState : "Idle")
                            : (_cts?.IsCancellationRequested == true) ? "Cancelling"
                            : (_runner?.IsPaused == true) ? "Paused"
                            : "Running",

                    Headline = lblHeadline.Text,
                    Detail = detail,
                    StatusLine = lblStatus.Text,

                    PhaseText = p >= 0 && p < PhaseStrip.PhaseNames.Length ? PhaseStrip.PhaseNames[p] : "",

                    PercentComplete = (int)Math.Round(Math.Clamp(ring.Value, 0.0, 1.0) * 100.0),

                    EtaText = lblRemainVal.Text,
                    EtaScope = scope,

                    ElapsedText = lblElapsedVal.Text,
                    CopiedText = lblCopiedVal.Text,
                    FilesText = lblFilesVal.Text,
                    SpeedText = lblSpeedVal.Text,
                    ErrorsText = lblErrorsVal.Text,

                    StepsDone = done,
                    StepsTotal = _stepRows.Count,

                    CompletedFilesText = doneTotals.Item1 > 0 ? Formatters.Count(doneTotals.Item1) : "-",
                    CompletedDirsText = doneTotals.Item2 > 0 ? Formatters.Count(doneTotals.Item2) : "-",
                    CompletedBytesText = doneTotals.Item3 > 0 ? Formatters.Bytes(doneTotals.Item3) : "-",

                    Steps = steps,

                    Finished = !_running,

                    // Always stamped, so the receiving end can show the elapsed time.
                    StartedUtc = _runStartedUtc == default ? DateTime.UtcNow : _runStartedUtc,

                    UpdatedUtc = DateTime.UtcNow
                };

                // Start/finish always write through (force); other samples are written
                // at most every two seconds.
                if (force
                    || (DateTime.UtcNow - _remoteRegLastWriteUtc).TotalMilliseconds >= 2000)
                {
                    // Progress writes outside the form are throttled to one every 2 s unless
                    // forced. The in-memory snapshot is still replaced on every call.
                    _remoteRegLastWriteUtc = DateTime.UtcNow;
                    RemoteMonitorSettings.PublishProgress(_remoteSnapshot);
                }
            }
            catch (Exception exception)
            {
                DebugVerboseLog("Remote monitor: could not build a progress snapshot - " + exception.Message);
            }
        }

        private void ShowValidationReport(ValidationReport report, DriveSmartInfo smartPrimary, DriveSmartInfo smartSecondary)
        {
            // The result is kept before anything is shown, so later code can tell whether the last
            // validation found errors.
            _lastValidationHadErrors = report.HasErrors;

            //
            // Everything the validator found, one line each, so the trail records the
            // same thing the report window says.
            //
            foreach (var r in report.Results)
            {
                // Line breaks are flattened so each result takes exactly one log line.
                DebugVerboseLog("Validate: " + r.ToString().Replace(Environment.NewLine, " "));
            }

            //
            // Errors first - these are the ones that stop the backup - then warnings,
            // then everything that passed, so a long list of OK lines does not bury
            // the thing the user has to do something about.
            //
            var errors   = report.Results.Where(r => r.Severity == ValidationSeverity.Error).ToList();
            var warnings = report.Results.Where(r => r.Severity == ValidationSeverity.Warning).ToList();
            var oks      = report.Results.Where(r => r.Severity == ValidationSeverity.Ok).ToList();

            SetStatus(report.HasErrors
                ? $"Validation FAILED - {errors.Count} problem(s) must be fixed before this backup can start"
                : (report.HasWarnings ? "Validation passed with warnings - ready to start" : "Validation passed - ready to start"));
            SetStatusDot(report.HasErrors ? Theme.Error : (report.HasWarnings ? Theme.Warning : Theme.Green));

            DebugVerboseLog(report.HasErrors ? "OpenBackupFile: validation FAILED" : (report.HasWarnings ? "OpenBackupFile: validation passed with warnings" : "OpenBackupFile: validation passed"));

            //
            // Main text of the dialog - plain language, one problem per line with its
            // step number, so the user does not have to dig.
            //
            var sb = new StringBuilder();

            if (errors.Count > 0)
            {
                sb.AppendLine($"THIS BACKUP CANNOT START - {errors.Count} problem(s) found:");
                sb.AppendLine();

                int n = 1;

                foreach (var e in errors)
                {
                    // A step number of 0 or less means the result belongs to no step, so only the
                    // task name is shown in brackets.
                    sb.AppendLine($"{n++}.  {(e.StepNumber > 0 ? $"[Step {e.StepNumber} · {e.TaskName}]  " : "[" + e.TaskName + "]  ")}{e.Message}");

                    if (e.FixHint.Length > 0)
                        sb.AppendLine($"      ➤ How to fix: {e.FixHint}");

                    sb.AppendLine();
                }

                sb.AppendLine("Fix the problem(s) above, then reopen the backup file.");
                sb.AppendLine();
            }

            if (warnings.Count > 0)
            {
                sb.AppendLine(errors.Count > 0
                    ? $"There are also {warnings.Count} warning(s):"
                    : $"The backup CAN start, but there are {warnings.Count} warning(s) you should know about:");
                sb.AppendLine();

                foreach (var w in warnings)
                {
                    sb.AppendLine($"•  {(w.StepNumber > 0 ? $"[Step {w.StepNumber} · {w.TaskName}]  " : "[" + w.TaskName + "]  ")}{w.Message}");

                    if (w.FixHint.Length > 0)
                        sb.AppendLine($"      ➤ {w.FixHint}");
                }

                sb.AppendLine();
            }

            if (!report.HasErrors && !report.HasWarnings)
            {
                sb.AppendLine("All validation checks passed - this backup is ready to start.");
                sb.AppendLine();
            }

            //
            // Passed checks, as the collapsed expander - still readable, still in the
            // report, but not what the user has to act on.
            //
            var passed = new StringBuilder();

            if (oks.Count > 0)
            {
                passed.AppendLine($"Checks that passed ({oks.Count}):");

                foreach (var o in oks)
                    passed.AppendLine($"✓  {(o.StepNumber > 0 ? $"[Step {o.StepNumber}]  " : "")}{o.Message}");
            }

            DebugScreenshot.ScreenshotScreenAndSave(this, "File-Load-Validation", 1);

            ShowValidationTaskDialog(report.HasErrors, report.HasWarnings,
                                     sb.ToString(), passed.ToString(), smartPrimary, smartSecondary);
        }

        private void ShowValidationTaskDialog(bool hasErrors, bool hasWarnings,
                                              string mainText, string passedText,
                                              DriveSmartInfo pInfo, DriveSmartInfo sInfo)
        {
            string primaryTarget = _doc?.PrimaryBackupLocation ?? "";
            string secondaryTarget = _doc?.SecondaryBackupLocation ?? "";

            // The dialog is skipped when the form has closed or no document is loaded. The targets
            // above are read before this check so they fall back to "" when there is no document.
            if (this.IsDisposed || _doc is null) return;

            var backupDocument = _doc;

            // Log the drive info to the debug/output window so it remains with the session log.
            LogSmartInfo("Primary backup drive", primaryTarget, pInfo);
            LogSmartInfo("Secondary backup drive", secondaryTarget, sInfo);

            // Build the short HEALTH CONCERNS summary for the main text; the full drive
            // info lives in the session log and the expander.
            var concerns = new StringBuilder();

            void Concern(string which, DriveSmartInfo i)
            {
                // Null info and "Healthy" drives add no concern. Every other verdict, "Unknown"
                // included, is listed.
                if (i is null || i.Verdict == "Healthy") return;

                string drv = i.Letters.Count > 0
                    ? " (" + string.Join(", ", i.Letters.Select(ch => $"{ch}:")) + ")"
                    : "";

                // 'Unknown' means the check could not be done - not that the
                // drive is unhealthy.
                concerns.AppendLine(i.Verdict == "Unknown"
                    ? $"{HealthGlyph(i.Verdict)}  {which} drive{drv}: health could not be determined."
                    : $"{HealthGlyph(i.Verdict)}  {which} drive{drv}: health is {i.Verdict.ToUpper()}"
                      + (i.VerdictReasons.Length > 0 ? $" - {i.VerdictReasons}" : ""));
            }

            Concern("Primary backup", pInfo);
            Concern("Secondary backup", sInfo);

            string healthBlock = concerns.Length > 0
                ? "DRIVE HEALTH CONCERNS (S.M.A.R.T.):\n" + concerns + "\n"
                : "Drive health (S.M.A.R.T.): no concerns found on the backup destination drives.\n\n";

            var page = new TaskDialogPage
            {
                Caption = $"File Loaded ({_doc.SourceFilePath ?? "?"}) - "
                    + (hasErrors ? "Validation FAILED" : "Validation Passed"),
                Heading = hasErrors
                    ? "Validation failed - the backup cannot start"
                    : (hasWarnings ? "Validation passed - with warnings" : "Validation passed - ready to start"),
                Icon = hasErrors
                    ? TaskDialogIcon.ShieldErrorRedBar
                    : (hasWarnings ? TaskDialogIcon.ShieldWarningYellowBar : TaskDialogIcon.ShieldSuccessGreenBar),
                SizeToContent = true,
                Text = mainText + healthBlock,
                Expander = new TaskDialogExpander
                {
                    CollapsedButtonText = "Show passed checks and drive S.M.A.R.T. details",
                    ExpandedButtonText = "Hide passed checks and drive S.M.A.R.T. details",
                    Expanded = false,
                    Text = (passedText.Length > 0 ? passedText + "\n" : "")
                        + SmartSection("Primary backup drive", primaryTarget, pInfo) + "\n"
                        + SmartSection("Secondary backup drive", secondaryTarget, sInfo)
                }
            };

            page.Buttons.Add(TaskDialogButton.OK);

            // The passed report is only suppressed when there are no errors. A failed validation
            // is always shown, because it is the only place the user learns why the backup will
            // not start.
            if (backupDocument.AutoDoNotShowValidationPassedIfOK && !hasErrors)
            {
                DebugVerboseLog("[AutoDoNotShowValidationPassedIfOK = true, validation OK]");
                DebugVerboseLog(" - Skipping Validation Report");

                if (hasWarnings)
                    DebugVerboseLog(" - NOTE: validation raised warning(s); they are in this log only.");
            }
            else
            {
                if (backupDocument.AutoDoNotShowValidationPassedIfOK && hasErrors)
                {
                    DebugVerboseLog("[AutoDoNotShowValidationPassedIfOK = true, but validation FAILED]");
                    DebugVerboseLog(" - Showing the Validation Report anyway - the user has to be told why the backup cannot start.");
                    VerboseLog.WriteEventLog(
                        "RunBudgieBackupFile: Validation report shown despite AutoDoNotShowValidationPassedIfOK.\r\n" +
                        "- File:  " + (backupDocument.SourceFilePath ?? "?") + "\r\n" +
                        "- Reason: validation found error(s), so the report was NOT suppressed.\r\n" +
                        "Suppressing it would have left the user with no explanation at all.",
                        EventLogEntryType.Warning, 316);
                }
                else
                {
                    DebugVerboseLog("[AutoDoNotShowValidationPassedIfOK = false]");
                    DebugVerboseLog(" - Showing Validation Report");
                }

                DialogLog.ShowTaskDialog(this, page);
            }

            // Pending messages are pumped so the window settles after the dialog before auto-start
            // clicks Start.
            Application.DoEvents();

            // Auto-start only when validation says the backup can actually run.
            if (_doc.AutoStartBackup && !hasErrors)
            {
                DebugVerboseLog("[AutoStartBackup = true, validation OK]");
                DebugVerboseLog(" - Auto start backup");
                btnStart.PerformClick();
            }
            else if (_doc.AutoStartBackup && hasErrors)
            {
                DebugVerboseLog("[AutoStartBackup = true, but validation FAILED]");
                DebugVerboseLog(" - NOT auto starting - the validation report above says why.");
            }
            else
            {
                DebugVerboseLog("[AutoStartBackup = false]");
                DebugVerboseLog(" - Do not auto start backup");
            }
        }

        /// <summary>
        /// Looks in <paramref name="folder"/> for archives left behind by previous
        /// backups - split parts and monolithic archives alike.
        ///
        /// This only ever considers names that START WITH the backup name and match
        /// the archive name patterns. Anything else in the folder is left strictly alone.
        /// </summary>
        private List<FileInfo> FindPreviousArchives(string folder, string backupName, List<string>? problems = null)
        {
            var previous = new List<FileInfo>();

            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(backupName))
                return previous;

            // Every pattern starts with the backup name plus a fixed suffix. A name like "Daily"
            // therefore never matches "DailyExtra.zip", though "Daily.part…zip" still matches.
            // Matching ignores case.
            bool IsOurs(string name) =>
                name.Equals(backupName + ".zip", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(backupName + ".zip.", StringComparison.OrdinalIgnoreCase)
                || name.Equals(backupName + ".7z", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(backupName + ".7z.", StringComparison.OrdinalIgnoreCase)
                || (name.StartsWith(backupName + ".part", StringComparison.OrdinalIgnoreCase)
                    && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                || name.Equals(backupName + "-Logs.zip", StringComparison.OrdinalIgnoreCase);

            if (!Directory.Exists(folder))
                return previous;

            // A listing failure is logged and, when a list was given, also reported through it.
            // Files found before the failure are still returned.
            try
            {
                //
                // TopDirectoryOnly: only files directly in the destination folder are
                // considered - subfolders are never searched.
                //
                foreach (var f in new DirectoryInfo(folder).GetFiles("*", SearchOption.TopDirectoryOnly))
                {
                    if (IsOurs(f.Name))
                        previous.Add(f);
                }
            }
            catch (Exception exception)
            {
                DebugVerboseLog("Could not list '" + folder + "' for previous backups: " + exception.Message);
                problems?.Add($"'{folder}' could not be read - {exception.Message}");
            }

            return previous;
        }
    }
}
