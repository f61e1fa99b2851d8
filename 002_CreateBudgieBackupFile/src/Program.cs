using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace CreateBudgieBackupFile
{
    internal static class Program
    {
        /// <summary>
        /// /LOGLEVEL accepts: "/LOGLEVEL High", "/LOGLEVEL=High" and "/LOGLEVEL:High".
        /// The switch marker may be "/" or "-", so "-loglevel" and "/LOGLEVEL" are the same
        /// switch, while an argument that merely CONTAINS the text (a path or file name)
        /// never matches.
        /// </summary>
        private static bool IsLogLevelSwitch(string arg) =>
            arg.TrimStart('/', '-').Equals("LOGLEVEL", StringComparison.OrdinalIgnoreCase);

        // Debug Flag Formats:
        //   /DEBUG          -> Turns Debug Logging ON
        //   /DEBUG    NOLOG -> Turns Debug Logging OFF
        //   /DEBUG    LOG   -> Turns Debug Logging ON
        // Same switch matching as /LOGLEVEL above: the marker may be "/" or "-".
        private static bool IsDebugSwitch(string? s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            // TrimStart removes every leading marker, so "--debug", "/-DEBUG" and a bare "DEBUG"
            // with no marker all count as this switch.
            return s.TrimStart('/', '-').Equals("DEBUG", StringComparison.OrdinalIgnoreCase);
        }

        [STAThread]
        static void Main(string[] args)
        {

            // ParseLogLevel sets LoggingDisabled and MaxLogLevel itself, and both are in place
            // before StartSession runs.
            VerboseLog.MaxLogLevel = VerboseLog.LogLevel.Normal;

            // Parse the command-line
            VerboseLog.MaxLogLevel = ParseLogLevel(args);
            string argsLog = string.Join(" ", args.Select(a => "\"" + a + "\""));

            // Start the log
            VerboseLog.StartSession();

            // and the EventLog
            VerboseLog.WriteEventLog(
                "CreateBudgieBackupFile: Application Session Started" + Environment.NewLine +
                "- EXE: " + AppContext.BaseDirectory + Environment.NewLine +
                "- Current Dir: " + Environment.CurrentDirectory + Environment.NewLine +
                "- Command Line: " + Environment.CommandLine + Environment.NewLine +
                "- Arguments: " + string.Join(" ", args.Select(a => "\"" + a + "\"")) + Environment.NewLine +
                "- Machine: " + Environment.MachineName + Environment.NewLine +
                "- OS: " + Environment.OSVersion + Environment.NewLine +
                "- 64-bit process: " + Environment.Is64BitProcess + Environment.NewLine +
                "- User: " + Environment.UserName + Environment.NewLine +
                "- Is Privileged: " + Environment.IsPrivilegedProcess + Environment.NewLine +
                "- Session: " + (VerboseLog.LogFilePath ?? "(logging disabled)") + Environment.NewLine +
                "- Framework: " + AppContext.TargetFrameworkName + Environment.NewLine,
                EventLogEntryType.Information,
                eventID: 1);

            VerboseLog.Log("- Arguments:      " + argsLog.ToString(), VerboseLog.LogLevel.High);

            // This is required to initialize the application when using the old style
            // Program.cs Main() rather than the new in-built Program.cs method
            ApplicationConfiguration.Initialize();

            // Now we've parsed the command-line and opened the log file we use VerboseLog
            VerboseLog.Log("Application Ready.", VerboseLog.LogLevel.Normal);

            VerboseLog.Log("- Dubug Test Normal.", VerboseLog.LogLevel.Normal);
            VerboseLog.Log("- Dubug Test Low.", VerboseLog.LogLevel.Low);
            VerboseLog.Log("- Dubug Test Medium.", VerboseLog.LogLevel.Medium);
            VerboseLog.Log("- Dubug Test Test.", VerboseLog.LogLevel.High);

            // Debug screenshots are ON by default; the user opts out by creating the
            // opt-out folder.
            DebugScreenshot.EnableDebugScreenshots = !DebugScreenshot.IsOptedOut();
            VerboseLog.Log(DebugScreenshot.EnableDebugScreenshots
                ? "Debug screenshots: ON (opt out by creating " + DebugScreenshot.OptOutFolder + ")"
                : "Debug screenshots: OFF - user opt-out folder found (" + DebugScreenshot.OptOutFolder + ")");
            DebugScreenshot.ClearDebugFolder();

            // The filter is added before Application.Run so Ctrl+Alt+F12 works from the first
            // form, including inside modal dialogs.
            Application.AddMessageFilter(new BugReportKeyFilter());
            CrashReporter.Install();
            // This catch only sees exceptions that escape Application.Run. The finally closes the
            // log on both the normal and the failing path.
            try
            {
                Application.Run(new FormMain());
                VerboseLog.Log("Application exited normally.", VerboseLog.LogLevel.Normal);
                VerboseLog.WriteEventLog("CreateBudgieBackupFile: Application exited normally.", EventLogEntryType.Information, eventID: 6);
            }
            catch (Exception ex)
            {
                VerboseLog.WriteEventLog("CreateBudgieBackupFile: Main Program Load Exception: " + Environment.NewLine + Environment.NewLine +
                  "Trace: " + Environment.NewLine + ex.Message, EventLogEntryType.Error, eventID: 2);
                CrashReporter.Report(ex, "Program.Main - Application.Run threw (outside the message loop)", false, 2);
            }
            finally
            {
                VerboseLog.Close();
            }
        }


        // Parses: /LOGLEVEL (name), /LOGLEVEL=name, /LOGLEVEL:name, and LOGLEVEL (with/without '/')
        private static VerboseLog.LogLevel ParseLogLevel(string[] args)
        {
            VerboseLog.LogLevel logLevel = VerboseLog.LogLevel.Normal; // Defaults if not specified
            // Only the first /LOGLEVEL that parses is honoured, because logLevelFound skips later
            // ones. /DEBUG has no such flag, so the last /DEBUG wins.
            bool logLevelFound = false;
            bool loggingDisabled = false;

            for (int i = 0; i < args.Length; i++)
            {
                string raw = args[i];
                // Empty or whitespace arguments are skipped entirely.
                if (string.IsNullOrWhiteSpace(raw)) continue;

                // Key can be split by '=' or ':'
                int sepIndex = raw.IndexOfAny(new[] { '=', ':' });
                // The test is sepIndex > 0, not >= 0, so a separator in first position leaves the
                // argument whole. An argument like "C:\x" splits at the colon into key "C", which
                // matches no switch and is ignored.
                string key = sepIndex > 0 ? raw.Substring(0, sepIndex) : raw;
                string? val = sepIndex > 0 ? raw.Substring(sepIndex + 1) : null;

                // ---- /LOGLEVEL
                if (!logLevelFound && IsLogLevelSwitch(key))
                {
                    // If split inline, val has it; otherwise get next arg
                    string? candidate = val ?? (i + 1 < args.Length ? args[i + 1] : null);

                    VerboseLog.LogLevel parsed;
                    // Enum.TryParse also accepts numeric text such as "7" and can yield values
                    // outside the enum; IsDefined rejects those. A failed parse leaves the next
                    // argument unconsumed, so it is examined on the next pass and a later
                    // /LOGLEVEL may still succeed.
                    if (candidate != null &&
                        Enum.TryParse(candidate, true, out parsed) &&
                        Enum.IsDefined(typeof(VerboseLog.LogLevel), parsed))
                    {
                        logLevel = parsed;
                        logLevelFound = true;

                        // If there was no inline value, consume the next arg.
                        if (val == null && i + 1 < args.Length)
                            i++;
                    }
                    continue;
                }

                // ---- /DEBUG [LOG | NOLOG]
                if (IsDebugSwitch(key))
                {
                    // The value may be inline, as in "/DEBUG:NOLOG", or given as the next
                    // argument.
                    string? candidate = val ?? (i + 1 < args.Length ? args[i + 1] : null);

                    // Standalone "/DEBUG NOLOG" - Turn OFF debug Logging
                    if (candidate != null && candidate.Equals("NOLOG", StringComparison.OrdinalIgnoreCase))
                    {
                        VerboseLog.WriteEventLog(
                            "CreateBudgieBackupFile: Command Line: \"/DEBUG NOLOG\" Detected." + Environment.NewLine +
                            Environment.NewLine + "Turning OFF Debug Logging",
                            EventLogEntryType.Information,
                            eventID: 3);

                        loggingDisabled = true;

                        // Skip the next arg so it isn't parsed separately
                        if (val == null && i + 1 < args.Length)
                            i++;
                    }
                    // Standalone "/DEBUG LOG" - Turn ON Debug Logging
                    else if (candidate != null && candidate.Equals("LOG", StringComparison.OrdinalIgnoreCase))
                    {
                        VerboseLog.WriteEventLog(
                            "CreateBudgieBackupFile: Command Line: \"/DEBUG LOG\" Detected." + Environment.NewLine +
                            Environment.NewLine + "Turning ON Debug Logging",
                            EventLogEntryType.Information,
                            eventID: 4);
                        
                        loggingDisabled = false;

                        // Skip the next arg so it isn't parsed separately
                        if (val == null && i + 1 < args.Length)
                            i++;
                    }
                    // Just "/DEBUG" - Turn ON Debug Logging
                    else
                    {
                        // A bare /DEBUG does not consume the next argument, which is then parsed
                        // on its own.
                        VerboseLog.WriteEventLog(
                            "CreateBudgieBackupFile: Command Line: Bare \"/DEBUG\" Detected." + Environment.NewLine +
                            Environment.NewLine + "Turning ON Debug Logging",
                            EventLogEntryType.Information,
                            eventID: 5);
                        
                        loggingDisabled = false;
                    }

                    continue;
                }
            }

            // The level is applied here as well as returned, and Main assigns the return value to
            // MaxLogLevel again.
            VerboseLog.LoggingDisabled = loggingDisabled;
            VerboseLog.MaxLogLevel = logLevel;
            VerboseLog.Log($"Parsed command line parameters: LogLevel={logLevel}, LoggingDisabled={loggingDisabled}", VerboseLog.LogLevel.Normal);
            return logLevel;
        }
    }
}
