/*
 * Starts the app. It reads logging switches from the command line, starts the log session,
 * initialises WinForms, installs the bug-report hotkey filter and the crash reporter, then runs
 * the main window's message loop. An exception that escapes Application.Run goes to the crash
 * reporter, and the log is shut down in every case. The hotkey filter shares CrashReporter's open
 * flag, so a second bug report never stacks on the first.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace RunBudgieBackupFile
{
    internal static class Program
    {
        // Switches, as in CreateBudgieBackupFile: "/LOGLEVEL High" (or =High, :High) and
        // "/DEBUG [LOG | NOLOG]"; the marker may be "/" or "-". Anything else (the .budgiebackup
        // path) is left for FormMain.
        [STAThread]
        static void Main(string[] args)
        {
            // Switches are parsed before StartSession, so the chosen level and the NOLOG flag are
            // already set when logging begins.
            ParseSwitches(args);
            VerboseLog.StartSession();
            ApplicationConfiguration.Initialize();
            Application.AddMessageFilter(new BugReportKeyFilter());
            CrashReporter.Install();
            try
            {
                Application.Run(new FormMain());
                VerboseLog.WriteEventLog("RunBudgieBackupFile: Application exited normally.", EventLogEntryType.Information, 301);
            }
            catch (Exception ex)
            {
                CrashReporter.Report(ex, "Program.Main - Application.Run threw (outside the message loop)", false, 302);
            }
            finally
            {
                VerboseLog.Shutdown("Application.Run returned");
            }
        }

        private static void ParseSwitches(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // A separator at index 0 does not count, and a path like C:\x splits into key "C",
                // which matches no switch. With no separator, the next argument is the candidate
                // value, so "/LOGLEVEL High" gives key LOGLEVEL and value High.
                int sep = args[i].IndexOfAny(new[] { '=', ':' });
                string key = (sep > 0 ? args[i].Substring(0, sep) : args[i]).TrimStart('/', '-');
                string? val = sep > 0 ? args[i].Substring(sep + 1) : (i + 1 < args.Length ? args[i + 1] : null);
                // IsDefined rejects numeric strings such as "99", which TryParse accepts for any
                // integer.
                if (key.Equals("LOGLEVEL", StringComparison.OrdinalIgnoreCase)
                    && Enum.TryParse(val, true, out VerboseLog.LogLevel level) && Enum.IsDefined(typeof(VerboseLog.LogLevel), level))
                {
                    VerboseLog.MaxLogLevel = level;
                    // The next argument is consumed only when the value came from it, not from "="
                    // or ":".
                    if (sep <= 0) i++;
                }
                else if (key.Equals("DEBUG", StringComparison.OrdinalIgnoreCase))
                {
                    // Any DEBUG switch turns logging on unless the value is NOLOG. The next
                    // argument is consumed only if it is LOG or NOLOG, so "/DEBUG
                    // file.budgiebackup" leaves the path for FormMain.
                    VerboseLog.LoggingDisabled = string.Equals(val, "NOLOG", StringComparison.OrdinalIgnoreCase);
                    if (sep <= 0 && (VerboseLog.LoggingDisabled || string.Equals(val, "LOG", StringComparison.OrdinalIgnoreCase))) i++;
                }
            }
        }
    }

    /// <summary>
    /// CTRL+ALT+F12 opens the bug report from anywhere in the app, modal dialogs included; a
    /// second press while it is open is swallowed.
    /// </summary>
    internal sealed class BugReportKeyFilter : IMessageFilter
    {
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;

        public bool PreFilterMessage(ref Message m)
        {
            // Both message kinds are checked because key presses with Alt held arrive as
            // WM_SYSKEYDOWN.
            if ((m.Msg != WM_KEYDOWN && m.Msg != WM_SYSKEYDOWN) || (int)m.WParam != (int)Keys.F12
                || (Control.ModifierKeys & (Keys.Control | Keys.Alt)) != (Keys.Control | Keys.Alt))
                return false;
            // Returning true swallows the keystroke, so the window underneath never sees it.
            if (CrashReporter.BugReportOpen) return true;
            CrashReporter.BugReportOpen = true;
            try
            {
                VerboseLog.Log("CTRL+ALT+F12 pressed - opening the bug report form.");
                using var form = new FormBugReport();
                form.ShowDialog(Form.ActiveForm);
            }
            catch (Exception ex)
            {
                VerboseLog.Log("Bug report form failed to open: " + ex.Message);
            }
            finally
            {
                // The flag is cleared in finally, so a failed open does not block the hotkey for
                // the rest of the session.
                CrashReporter.BugReportOpen = false;
            }
            return true;
        }
    }
}
