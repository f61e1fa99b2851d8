using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Forms;

namespace RunBudgieBackupFile
{
    /// <summary>
    /// Last-chance exception reporting for <b>RunBudgieBackupFile.exe</b>. Every unhandled
    /// exception is logged in full, written to the Event Log, and offered to the user in
    /// <b>FormBugReport</b> as a pre-filled bug report, so the user sees the exception rather
    /// than a vanished window.
    /// </summary>
    internal static class CrashReporter
    {
        /// <summary>
        /// 0 means idle and 1 means a report is in progress. It is changed only with Interlocked,
        /// because crashes can arrive on several threads at once.
        /// </summary>
        private static int  _reporting;   // reentrancy guard - see Report()
        private static bool _installed;
        private static readonly string AppName = typeof(CrashReporter).Assembly.GetName().Name;

        /// <summary>True while a bug-report window opened by the crash reporter is showing, so a
        /// second crash does not open another one over it.</summary>
        internal static bool BugReportOpen;

        public static void Install()
        {
            // This makes Install idempotent. A second call would otherwise attach every handler
            // again and report each crash twice.
            if (_installed)
                return;
            _installed = true;

            // Unhandled exceptions on any thread.
            AppDomain.CurrentDomain.UnhandledException += (s, ev) =>
                Report(ev.ExceptionObject, "AppDomain.UnhandledException (IsTerminating=" + ev.IsTerminating + ")", ev.IsTerminating, eventId: 331);

            // Exceptions from WinForms event handlers. With Application.SetUnhandledExceptionMode
            // (ThreadException) set, THIS fires instead of AppDomain.UnhandledException, so both must be hooked.
            Application.ThreadException += (s, ev) =>
                Report(ev.Exception, "Application.ThreadException (WinForms UI thread)", false, eventId: 332);

            // Exceptions on task threads that were never awaited.
            TaskScheduler.UnobservedTaskException += (s, ev) =>
            {
                try
                {
                    // SetObserved runs first, so the runtime is already told the exception was
                    // handled even if the logging below fails.
                    ev.SetObserved();   // stop the runtime escalating it as well

                    // Logged only, no form. This never terminates the process, and by the time it
                    // surfaces here the operation it came from is usually long over.
                    string text = ExceptionDump.Describe(ev.Exception, "TaskScheduler.UnobservedTaskException (log only, form not shown)");
                    VerboseLog.Log(new string('=', 200), VerboseLog.LogLevel.Divider);
                    VerboseLog.Log("- UNOBSERVED TASK EXCEPTION (log only):" + Environment.NewLine + text, VerboseLog.LogLevel.Normal);
                    VerboseLog.Log(new string('=', 200), VerboseLog.LogLevel.Divider);
                    VerboseLog.WriteEventLog(
                        AppName + ": Unobserved task exception." + Environment.NewLine + Environment.NewLine + text,
                        EventLogEntryType.Warning,
                        333);
                }
                catch
                {
                    // The reporter itself must never throw - see Report().
                }
            };

            VerboseLog.Log("CrashReporter installed - unhandled exceptions are logged in full and offered to the user as a pre-filled bug report.", VerboseLog.LogLevel.Normal);
        }

        /// <summary>
        /// Log the exception in full, write it to the Event Log, and offer a pre-filled bug report.
        /// <para/>
        /// <b>Reentrancy guard</b>: a fault inside this method - writing the event log, showing the
        /// form - would otherwise re-enter it through one of the hooked paths and loop. A reentrant
        /// call is only logged. Every exit restores <c>_reporting</c> to 0, and the reporter never
        /// throws.
        /// </summary>
        public static void Report(object exceptionObject, string context, bool isTerminating, int eventId)
        {
            // Exchange sets the flag and returns the old value in one atomic step. Exactly one
            // caller sees 0 and goes on to report; any others only log.
            if (Interlocked.Exchange(ref _reporting, 1) == 1)
            {
                try { VerboseLog.Log("- SECONDARY EXCEPTION while reporting a crash (" + context + "): " + exceptionObject, VerboseLog.LogLevel.Normal); } catch { }
                return;
            }

            try
            {
                string text   = ExceptionDump.Describe(exceptionObject, context);
                string reason = OneLineReason(exceptionObject);

                VerboseLog.Log(new string('=', 200), VerboseLog.LogLevel.Divider);
                VerboseLog.Log("- UNHANDLED EXCEPTION: " + reason, VerboseLog.LogLevel.Normal);
                VerboseLog.Log(text, VerboseLog.LogLevel.Normal);
                VerboseLog.Log(new string('=', 200), VerboseLog.LogLevel.Divider);

                try
                {
                    VerboseLog.WriteEventLog(
                        AppName + ": Unhandled exception." + Environment.NewLine +
                        "Context: " + context + Environment.NewLine + Environment.NewLine + text,
                        EventLogEntryType.Error,
                        eventId);
                }
                catch { /* logging to the Event Log must never mask anything */ }

                // The form check comes after the log and Event Log writes, so turning the form off
                // never loses the record.
                if (!ShowFormOnCrash)
                {
                    VerboseLog.Log("Crash bug report form suppressed (ShowFormOnCrash = false).", VerboseLog.LogLevel.Normal);
                    return;
                }

                // Never open a SECOND report while one is already up.
                if (BugReportOpen)
                {
                    VerboseLog.Log("Crash bug report form NOT shown - a bug report form is already open.", VerboseLog.LogLevel.Normal);
                    return;
                }

                // ShowDialog blocks this thread until the user closes the form, so the flush below
                // runs only after that.
                ShowBugReport(text, reason);

                // The process is about to end: close the log so everything is flushed.
                if (isTerminating)
                {
                    VerboseLog.Log("Process is terminating after the unhandled exception.", VerboseLog.LogLevel.Normal);
                    // The log is closed only when the runtime says the process is ending. On a
                    // UI-thread exception the app can go on running, so the log must stay open.
                    try { VerboseLog.Close(); } catch { }
                }
            }
            catch (Exception reporterEx)
            {
                // Last line of defence - the reporter itself must never be the thing that hangs an
                // otherwise-dead process. Everything below this catch is best effort.
                try { VerboseLog.WriteEventLog(AppName + ": CrashReporter FAILED while reporting an unhandled exception: " + reporterEx.GetType().Name + ": " + reporterEx.Message, EventLogEntryType.Error, 334); } catch { }
            }
            finally
            {
                // The flag is reset in finally, so even after the early returns above a later,
                // unrelated crash is reported in full again.
                Interlocked.Exchange(ref _reporting, 0);
            }
        }

        /// <summary>The most helpful single line for "what went wrong?" - the innermost inner exception's
        /// own type and message, rather than the WinForms wrapper's.</summary>
        private static string OneLineReason(object exceptionObject)
        {
            try
            {
                if (exceptionObject is Exception ex)
                {
                    Exception inner = ex;
                    int guard = 0;
                    // The guard stops the walk after 20 levels, in case an exception chain is
                    // abnormally deep.
                    while (inner.InnerException != null && guard++ < 20)
                        inner = inner.InnerException;
                    return inner.GetType().Name + ": " + inner.Message;
                }
                return exceptionObject == null ? "A non-exception (null) was thrown." : "A non-exception object was thrown: " + exceptionObject;
            }
            catch
            {
                return "An unexpected error occurred.";
            }
        }

        private static void ShowBugReport(string details, string reason)
        {
            var owner = FindOwnerForm();

            // An unhandled AppDomain exception can arrive on a worker thread, and ShowDialog on a
            // control owned by the UI thread must happen ON that thread.
            if (owner != null && owner.InvokeRequired)
            {
                // Invoke blocks the crashing worker thread until the user closes the dialog on the
                // UI thread.
                try { owner.Invoke(new Action(() => ShowOnce(details, reason, owner))); return; }
                catch (Exception ex)
                {
                    VerboseLog.Log("Could not marshal the crash bug report to the UI thread (" + ex.Message + ") - showing it on the crashing thread instead.", VerboseLog.LogLevel.Normal);
                    // Marshalling failed; fall through to show it directly.
                }
            }

            // First attempt with the owner, so it centres on the window. If showing with an
            // owner fails, try once more WITHOUT one - an ownerless report form beats
            // swallowing the report entirely.
            if (!ShowOnce(details, reason, owner))
                ShowOnce(details, reason, null);
        }

        private static bool ShowOnce(string details, string reason, Form owner)
        {
            try
            {
                // The flag is set before the form is built, so a crash while it is being
                // constructed also counts as "open". It is cleared in finally on every path.
                BugReportOpen = true;
                using (var form = new FormBugReport(details, reason))
                {
                    // An owner that is hidden or has no handle is not used, and the dialog is
                    // shown ownerless instead, because ShowDialog with such an owner can throw.
                    if (owner != null && !owner.IsDisposed && owner.IsHandleCreated && owner.Visible)
                        form.ShowDialog(owner);
                    else
                        form.ShowDialog();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Keep the reason so the log shows why the form did not open.
                VerboseLog.Log("Crash bug report form failed to open" + (owner != null ? " (with owner)" : " (ownerless)") + ": " + ex.Message, VerboseLog.LogLevel.Normal);
                return false;
            }
            finally
            {
                BugReportOpen = false;
            }
        }

        private static Form FindOwnerForm()
        {
            try
            {
                // The active form is preferred so the report appears over the window the user was
                // looking at. Otherwise any live form is used.
                var active = Form.ActiveForm;
                if (active != null && !active.IsDisposed && active.IsHandleCreated)
                    return active;

                foreach (Form f in Application.OpenForms)
                    if (f != null && !f.IsDisposed && f.IsHandleCreated)
                        return f;
            }
            catch (Exception ex)
            {
                VerboseLog.Log("Could not determine an owner window for the crash bug report: " + ex.Message, VerboseLog.LogLevel.High);
                // Without an owner the report form is shown ownerless.
            }
            return null;
        }

        // ---------------------------------------------------------------------
        // Settings

        /// <summary>
        /// Whether the bug-report form is shown on an unhandled exception. When false the exception
        /// is still logged and written to the Event Log.
        /// </summary>
        internal static bool ShowFormOnCrash = true;
    }
}
