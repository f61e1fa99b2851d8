using System.Diagnostics;
using System.Runtime.Versioning;

namespace BudgieBackupSysTray
{
    /// <summary>
    /// Entry point, crash handlers and the single-instance guard.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static class Program
    {
        /// <summary>
        /// Name of the mutex that keeps a second copy of the tray app from running.
        /// </summary>
        private const string MutexName =
            "BudgieBackupSysTray.SingleInstance.{6F2A1C4E-8B33-4E5A-9C71-2D0F5A7B31C8}";

        /// <summary>
        /// True for the /LOGLEVEL switch, with or without a leading "/" or "-" so a "-LogLevel
        /// High" written Unix-style is recognised too.
        /// </summary>
        private static bool IsLogLevelSwitch(string arg)
            => arg.TrimStart('/', '-').Equals("LOGLEVEL", StringComparison.OrdinalIgnoreCase);

        /// <summary>DEBUG matched after stripping any leading "/" or "-" prefixes.</summary>
        private static bool IsDebugSwitch(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            return s.TrimStart('/', '-').Equals("DEBUG", StringComparison.OrdinalIgnoreCase);
        }


        [STAThread]
        private static void Main(string[] args)
        {
            // This reset is overwritten straight away by ParseLogLevel; it only matters for log
            // calls that run during parsing.
            VerboseLog.MaxLogLevel = VerboseLog.LogLevel.Normal; // reset default until command-line parsing completes


            // Parse the log-level and debug switches and apply them BEFORE VerboseLog.StartSession(),
            // so that LoggingDisabled is known before anything is written.
            VerboseLog.MaxLogLevel = ParseLogLevel(args);

            // Log file first – every later line appends to it.
            VerboseLog.StartSession();
            VerboseLog.WriteEventLog(
                "BudgieBackupSysTray: Application Session Started" + Environment.NewLine +
                "- EXE: " + AppContext.BaseDirectory + Environment.NewLine + 
                "- Current Dir: " + Environment.CurrentDirectory + Environment.NewLine +
                "- Command Line: " + Environment.CommandLine + Environment.NewLine +
                "- Arguments: " + string.Join(" ", args.Select(a => "\"" + a + "\"")) + Environment.NewLine +
                "- Machine: " + Environment.MachineName + Environment.NewLine +
                "- OS: " + Environment.OSVersion + Environment.NewLine +
                "- 64-bit process: " + Environment.Is64BitProcess + Environment.NewLine +
                "- User: " + Environment.UserName + Environment.NewLine +
                "- Is Privileged: " + Environment.IsPrivilegedProcess + Environment.NewLine +
                "- Session: " + (VerboseLog.LogFilePath  ?? "(logging disabled)") + Environment.NewLine +
                "- Framework: " + AppContext.TargetFrameworkName + Environment.NewLine,
                EventLogEntryType.Information,
                600);

            // The exact command line, as received.
            VerboseLog.Write("Command line: " + string.Join(' ', args));
            VerboseLog.Log("Application Ready.", VerboseLog.LogLevel.Normal);
            VerboseLog.Log("- Dubug Test Normal.", VerboseLog.LogLevel.Normal);
            VerboseLog.Log("- Dubug Test Low.", VerboseLog.LogLevel.Low);
            VerboseLog.Log("- Dubug Test Medium.", VerboseLog.LogLevel.Medium);
            VerboseLog.Log("- Dubug Test Test.", VerboseLog.LogLevel.High);

            // Screenshot policy: on unless the user's opt-out folder exists, then clear the debug folder.
            DebugScreenshot.EnableDebugScreenshots = !DebugScreenshot.IsOptedOut();
            // The folder is cleared after the opt-out check, and it is cleared whether or not
            // screenshots are enabled.
            DebugScreenshot.ClearDebugFolder();

            // Bug-report hotkey – CTRL+ALT+F12. Intercepted as a message filter so it also works
            // while our own forms are showing.
            Application.AddMessageFilter(new BugReportKeyFilter());

            VerboseLog.Log(DebugScreenshot.EnableDebugScreenshots
                ? "Debug screenshots: ON (opt out by creating " + DebugScreenshot.OptOutFolder + ")"
                : "Debug screenshots: OFF - user opt-out folder found (" + DebugScreenshot.OptOutFolder + ")");


            // Start minimised for /silent, /minimised, -silent or --silent.
            bool startMinimised = args.Any(a => a.Equals("/silent", StringComparison.OrdinalIgnoreCase)
                                             || a.Equals("/minimised", StringComparison.OrdinalIgnoreCase)
                                             || a.Equals("-silent", StringComparison.OrdinalIgnoreCase)
                                             || a.Equals("--silent", StringComparison.OrdinalIgnoreCase));

            // initiallyOwned is true, so the first instance holds the mutex until the finally
            // below. The using keeps the mutex alive for the whole of Main.
            using var mutex = new Mutex(initiallyOwned: true, MutexName, out bool createdNew);
            if (!createdNew)
            {
                VerboseLog.Write("Another instance is already running - signalling it and exiting.");
                VerboseLog.WriteEventLog(
                    "BudgieBackupSysTray: Duplicate instance - another copy is already in the tray. " +
                    "Signalling it to show itself and exiting.",
                    EventLogEntryType.Information,
                    604);

                // Every instance registers the same name, so they all get the same message number.
                // Zero means registration failed, and then no broadcast is sent.
                uint msg = NativeMethods.RegisterWindowMessage("BudgieBackupSysTray.ShowExistingInstance");
                if (msg != 0)
                {
                    // HWND_BROADCAST reaches every top-level window, and only a window that
                    // registered this message acts on it. PostMessage does not wait for a reply.
                    NativeMethods.PostMessage(NativeMethods.HWND_BROADCAST, msg, IntPtr.Zero, IntPtr.Zero);
                }
                VerboseLog.Shutdown("duplicate instance");
                return;
            }

            // This has to run before any form is created, so it comes after the duplicate-instance
            // exit and before the tray context is built.
            ApplicationConfiguration.Initialize();

            // Exceptions thrown on the UI thread, so the tray keeps running and says what happened.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) =>
                ReportFatal("ThreadException", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                ReportFatal("UnhandledException", e.ExceptionObject as Exception);

            TrayApplicationContext? context = null;
            try
            {
                context = new TrayApplicationContext(startMinimised);
                Application.Run(context);
            }
            catch (Exception ex)
            {
                ReportFatal("Main", ex);
            }
            finally
            {
                // The context is disposed and the log closed before the mutex is released, so a
                // new instance cannot start while this one is still writing its log.
                context?.Dispose();
                VerboseLog.Shutdown("normal exit");
                // ReleaseMutex can throw if this thread does not own the mutex, and that case is
                // ignored on shutdown.
                try { mutex.ReleaseMutex(); } catch { }
            }
        }

        /// <summary>
        /// Parses the log-level and debug switches onto VerboseLog.LoggingDisabled / VerboseLog.MaxLogLevel.
        /// Both can be given in separated ("/LOGLEVEL High") or joined ("/LOGLEVEL=High", "/LOGLEVEL:High") form,
        /// with either "/" or "-" prefixes; an unknown token is ignored.
        /// </summary>
        /// <param name="args">The command-line arguments passed to the application at startup.</param>
        /// <returns>The parsed log level, or <see cref="VerboseLog.LogLevel.Normal"/> if none was given.</returns>
        private static VerboseLog.LogLevel ParseLogLevel(string[] args)
        {
            VerboseLog.LogLevel level = VerboseLog.LogLevel.Normal;
            bool seenLevel = false;
            bool disableLogging = false;

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (string.IsNullOrWhiteSpace(arg)) continue;

                // TryParse/IsDefined fail for any value that is not exactly a known LogLevel name,
                // so such a value is never consumed by the LOGLEVEL branch.
                int sep = arg.IndexOfAny(['=', ':']);
                // sep > 0 means a leading "=" or ":" is not taken as a separator, so "=High" keeps
                // its whole text as the head.
                string head = sep > 0 ? arg[..sep] : arg;
                string? inline = sep > 0 ? arg[(sep + 1)..] : null;

                // The LOGLEVEL switch may come before or after the DEBUG switch; only its first occurrence counts.
                if (!seenLevel && IsLogLevelSwitch(head))
                {
                    // An inline value takes precedence; otherwise the next argument is peeked at
                    // but only consumed when it parses.
                    string? value = inline ?? (i + 1 < args.Length ? args[i + 1] : null);
                    if (value != null &&
                        Enum.TryParse(value, ignoreCase: true, out VerboseLog.LogLevel parsed) &&
                        Enum.IsDefined(typeof(VerboseLog.LogLevel), parsed))
                    {
                        level = parsed;
                        seenLevel = true;
                        if (inline == null) i++; // plain /LOGLEVEL <value> consumes its value
                    }
                    // An invalid value leaves seenLevel false, so a later LOGLEVEL switch can
                    // still set the level.
                    continue;
                }

                if (IsDebugSwitch(head))
                {
                    string? value = inline ?? (i + 1 < args.Length ? args[i + 1] : null);

                    // /DEBUG NOLOG = turn logging off; /DEBUG LOG = turn it on (also the default when the switch is absent entirely).
                    if (value != null && value.Equals("NOLOG", StringComparison.OrdinalIgnoreCase))
                    {
                        VerboseLog.WriteEventLog(
                            "BudgieBackupSysTray: Command Line: \"/DEBUG NOLOG\" Detected." + Environment.NewLine + Environment.NewLine +
                            "Turning OFF Debug Logging"
                            , EventLogEntryType.Information, 601);
                        // When several DEBUG switches are given, the last one decides, because
                        // each assignment overwrites the flag.
                        disableLogging = true;
                        if (inline == null) i++;
                        continue;
                    }
                    if (value != null && value.Equals("LOG", StringComparison.OrdinalIgnoreCase))
                    {
                        VerboseLog.WriteEventLog(
                            "BudgieBackupSysTray: Command Line: \"/DEBUG LOG\" Detected." + Environment.NewLine + Environment.NewLine +
                            "Turning ON Debug Logging"
                            , EventLogEntryType.Information, 602);
                        disableLogging = false;
                        if (inline == null) i++;
                        continue;
                    }
                    // Bare /DEBUG with no keyword => logging ON (the default).
                    VerboseLog.WriteEventLog(
                        "BudgieBackupSysTray: Command Line: Bare \"/DEBUG\" Detected." + Environment.NewLine + Environment.NewLine + 
                        "Turning ON Debug Logging"
                        , EventLogEntryType.Information, 603);
                    // A bare DEBUG does not consume the next argument, so whatever follows is
                    // parsed as its own switch.
                    disableLogging = false;
                    continue;
                }
            }
            // The values are applied here, even though Main also assigns the returned level, so
            // that the log line below already uses them.
            VerboseLog.LoggingDisabled = disableLogging;
            VerboseLog.MaxLogLevel = level;
            VerboseLog.Log($"Parsed command line parameters: LogLevel={level}, LoggingDisabled={disableLogging}");

            return level;
        }


        private static void ReportFatal(string where, Exception? ex)
        {
            if (ex == null)
            {
                VerboseLog.Write("Unhandled non-exception error in " + where + ".");
                VerboseLog.WriteEventLog(
                    "BudgieBackupSysTray: Unhandled non-exception error." + Environment.NewLine +
                    "- Origin: " + where,
                    EventLogEntryType.Error,
                    605);
                return;
            }

            // The exception is written to the session log first, then to the event log, and last
            // to the crash reporter.
            VerboseLog.Error(where, ex);

            VerboseLog.WriteEventLog(
                "BudgieBackupSysTray: Unhandled exception - the tray app hit an unexpected " +
                "error." + Environment.NewLine +
                "- Origin: " + where + Environment.NewLine +
                "- Type:   " + ex.GetType().Name + Environment.NewLine + Environment.NewLine +
                "Trace: " + Environment.NewLine +
                ex.ToString(),
                EventLogEntryType.Error,
                606);


            // Report via CrashReporter.
            CrashReporter.Report(ex, "BudgieBackupSysTray.ReportFatal - origin: " + where, false, 641);
        }
    }
    /// <summary>
    /// Opens the tray app's OWN bug-report form on CTRL+ALT+F12.
    /// <para><b>Registered as an <see cref="IMessageFilter"/>, not tested with
    /// <c>ModifierKeys</c> in a form:</b> the filter sees the keypress before the form
    /// it targets, so the hotkey works while our OWN forms are showing.</para>
    /// <para>Opens once: pressing the key again while the form is up is swallowed rather than
    /// stacking a second report form on top of the first.</para>
    /// </summary>
    internal sealed class BugReportKeyFilter : IMessageFilter
    {
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104; // sent instead of WM_KEYDOWN while ALT is held

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WM_KEYDOWN && m.Msg != WM_SYSKEYDOWN) return false;
            if ((int)m.WParam != (int)Keys.F12) return false;
            // All three checks must pass. Any other key or modifier set returns false so the
            // message reaches its form untouched.
            if ((Control.ModifierKeys & (Keys.Control | Keys.Alt)) != (Keys.Control | Keys.Alt)) return false;

            // Returning true consumes the keypress. ShowDialog runs a nested message loop, so this
            // filter sees keys while the form is open.
            if (CrashReporter.BugReportOpen) return true; // swallow the repeat; do not open a second one

            CrashReporter.BugReportOpen = true;
            try
            {
                VerboseLog.Log("CTRL+ALT+F12 pressed - opening the bug report form.");
                using var form = new FormBugReport();
                form.ShowDialog(Form.ActiveForm);
            }
            catch (Exception ex)
            {
                // Never let the form throw back into the message loop.
                VerboseLog.Log("Bug report form failed to open: " + ex.Message);
                VerboseLog.WriteEventLog(
                    "BudgieBackupSysTray: Bug report form failed to open (CTRL+ALT+F12): " + ex.Message,
                    EventLogEntryType.Error, 621);
            }
            finally
            {
                // The flag is cleared in finally so that a form that failed to open does not block
                // the hotkey for good.
                CrashReporter.BugReportOpen = false;
            }
            return true;
        }
    }
}
