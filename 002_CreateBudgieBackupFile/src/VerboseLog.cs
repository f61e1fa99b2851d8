using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace CreateBudgieBackupFile
{
    /// <summary>Verbose, level-gated session log, with two companion files (dialogs and event-log entries)
    /// that share the session's timestamp and folder.</summary>
    public static class VerboseLog
    {
        private const string AppName = "CreateBudgieBackupFile";

        /// <summary>The folder shared by every Budgie Backup suite app - this app's own files
        /// live in a sub-folder of it named after the app.</summary>
        private const string SuiteFolderName = "Budgie Backup";

        // Guards every write (and writer creation/teardown) - StreamWriter is not thread-safe by itself.
        private static readonly object Gate = new object();

        /// <summary>One timestamp taken once per run, in every log's own file name, so all the logs of one
        /// session sort together (yyyyMMddHHmmss).</summary>
        private static readonly string SessionStamp = DateTime.Now.ToString("yyyyMMddHHmmss");

        /// <summary>
        /// This encoding is shared by all three files.
        /// </summary>
        private static readonly Encoding LogEncoding = new UTF8Encoding(false); // no BOM

        private static StreamWriter _writer;
        private static bool _initialised;
        private static string _folder;
        private static string _path;

        private static string LogFileName
        {
            get => "CreateBudgieBackupFile-Debug-Log-" + SessionStamp + ".txt";
        }

        private static string DialogFileName
        {
            get => "CreateBudgieBackupFile-Debug-Dialogs-" + SessionStamp + ".txt";
        }

        private static string EventFileName
        {
            get => "CreateBudgieBackupFile-Debug-EventLogs-" + SessionStamp + ".txt";
        }

        /// <summary>The source name used in the Windows event log.</summary>
        private static string EventLogSourceName = "CreateBudgieBackupFile";

        /// <summary>The event-viewer log the source sits under.</summary>
        private static string EventLogLogName = "Application";

        /// <summary>
        /// Log drops any level above MaxLogLevel, so a lower MaxLogLevel keeps fewer lines.
        /// </summary>
        public enum LogLevel
        {
            // Divider sits below Normal, so it passes the MaxLogLevel gate whenever anything does.
            Divider = -1,
            Normal = 0,
            Low = 1,
            Medium = 2,
            High = 3,
        }

        /// <summary>Max verbosity to emit (High writes everything).</summary>
        public static LogLevel MaxLogLevel = LogLevel.High;

        /// <summary>If TRUE, all logging is disabled.</summary>
        public static bool LoggingDisabled = false;

        /// <summary>Every message logged this session is raised here too - exactly the line written to
        /// the file, timestamp/thread/level tags included, no trailing newline.</summary>
        public static event Action<string> LineWritten;

        /// <summary>
        /// Kept per thread, so an event-log write on one thread does not suppress one on another
        /// thread.
        /// </summary>
        [ThreadStatic]
        private static bool _inEventLog;    // re-entrancy guard for WriteEventLog
        private static StreamWriter _dialogWriter;
        private static StreamWriter _eventWriter;

        /// <summary>The preferred log folder: the app's own sub-folder of the suite folder in the user's %TEMP%.</summary>
        public static string PreferredFolder =>
            Path.Combine(Path.GetTempPath(), SuiteFolderName, AppName);

        /// <summary>The fallback when the preferred folder is not writable:
        /// %LOCALAPPDATA%\Budgie Backup\debug\&lt;this app's name&gt;.</summary>
        public static string FallbackFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SuiteFolderName, "debug", AppName);

        /// <summary>The session's resolved log folder.</summary>
        public static string LogFolder
        {
            get
            {
                Init();

                return _folder;
            }
        }

        /// <summary>The full path of the main log file - null when logging is disabled.</summary>
        public static string LogFilePath
        {
            get
            {
                Init();

                return _path;
            }
        }

        // The full path of the main log file - "" when logging is disabled.
        public static string LogPath
        {
            get
            {
                Init();

                return _path ?? "";
            }
        }

        /// <summary>The timestamp shared by every log of this run.</summary>
        public static string SessionStampText => SessionStamp;

        /// <summary>The dialogs companion's full path - "" until Init() has resolved the folder.</summary>
        public static string DialogLogPath
        {
            get
            {
                Init();

                // Null when the folder could not be resolved or logging was disabled before Init.
                return _folder != null ? Path.Combine(_folder, DialogFileName) : "";
            }
        }

        /// <summary>The event-logs companion's full path - "" until Init() has resolved the folder.</summary>
        public static string EventLogFilePath
        {
            get
            {
                Init();

                return _folder != null ? Path.Combine(_folder, EventFileName) : "";
            }
        }

        /// <summary>This session's log files in a fixed order (main log, dialogs, event); empty paths are skipped.</summary>
        public static string[] SessionFilePaths
        {
            get
            {
                // The getters call Init, so asking for the paths can create the log folder.
                string[] all = new[] { LogPath, DialogLogPath, EventLogFilePath };
                var kept = new List<string>(all.Length);

                foreach (string p in all)
                {
                    if (!string.IsNullOrEmpty(p)) kept.Add(p);
                }

                return kept.ToArray();
            }
        }

        /// <summary>TRUE when <paramref name="path"/> is one of this run's own log files (case-insensitive).</summary>
        public static bool IsCurrentSessionFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;

            try
            {
                // GetFullPath makes relative and absolute spellings of the same file compare
                // equal; an invalid path throws and falls to the catch.
                string full = Path.GetFullPath(path);

                foreach (string session in SessionFilePaths)
                {
                    if (string.Equals(full, Path.GetFullPath(session), StringComparison.OrdinalIgnoreCase)) return true;
                }
            }

            catch
            {
                // Not a valid path on this machine at all - certainly not one of this session's own files.
            }

            return false;
        }

        public static void Init()
        {
            lock (Gate)
            {
                // The flag is set before any work is done, so a failed resolve is never retried
                // and any re-entry from WriteEventLog below returns straight away.
                if (_initialised) return;

                _initialised = true;

                // When logging is disabled before the first Init, no folder is resolved, and the
                // path getters stay null or empty for the rest of the run.
                if (LoggingDisabled) return;

                _folder = ResolveWritableFolder();

                if (_folder != null)
                {
                    _path = Path.Combine(_folder, LogFileName);
                }

                else
                {
                    // This is set before the event-log write, so the Log call inside
                    // WriteEventLog's failure path becomes a no-op.
                    LoggingDisabled = true;
                    WriteEventLog(
                        "CreateBudgieBackupFile: Error creating the debug folder." + Environment.NewLine +
                        "Tried: " + PreferredFolder + Environment.NewLine +
                        "Tried: " + FallbackFolder + Environment.NewLine + Environment.NewLine +
                        "Logging will be disabled.",
                        EventLogEntryType.Error, 801);
                }
            }
        }

        /// <summary>The first of PreferredFolder and FallbackFolder that is actually writable (a probe file is
        /// created and deleted right away). Returns null when neither is writable.</summary>
        private static string ResolveWritableFolder()
        {
            foreach (string candidate in new[] { PreferredFolder, FallbackFolder })
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(candidate)) continue;

                    Directory.CreateDirectory(candidate);

                    // The process id keeps two instances probing the same folder from clashing on
                    // the probe file.
                    string probe = Path.Combine(candidate, $".write-probe-{Environment.ProcessId}");

                    File.WriteAllText(probe, "x");
                    File.Delete(probe);

                    return candidate;
                }

                catch
                {
                    continue; // not writable - try the next candidate
                }
            }

            return null;
        }

        public static void StartSession()
        {
            Init();

            // Divider sits below Normal, so this line is written under any MaxLogLevel.
            Log(new string('=', 200), LogLevel.Divider);
            Log("CreateBudgieBackupFile Application Session Started", LogLevel.Normal);
            Log("- EXE:            " + (Environment.ProcessPath ?? AppContext.BaseDirectory), LogLevel.High);
            Log("- Base Dir:       " + AppContext.BaseDirectory, LogLevel.High);
            Log("- Current Dir:    " + Environment.CurrentDirectory, LogLevel.High);
            Log("- Command Line:   " + Environment.CommandLine, LogLevel.High);
            Log("- Machine:        " + Environment.MachineName, LogLevel.High);
            Log("- OS:             " + Environment.OSVersion?.ToString(), LogLevel.High);
            Log("- 64-bit process: " + Environment.Is64BitProcess, LogLevel.High);
            Log("- User:           " + Environment.UserName, LogLevel.High);
            Log("- Is Privileged:  " + Environment.IsPrivilegedProcess, LogLevel.High);
            Log("- Framework:      " + AppContext.TargetFrameworkName, LogLevel.High);
            Log("- Log Folder:     " + (_folder ?? "(none - logging disabled)"), LogLevel.High);
            Log("- Log File:       " + (_path ?? "(none - logging disabled)"), LogLevel.High);
            Log("- Dialog File:    " + (DialogLogPath.Length > 0 ? DialogLogPath : "(none - logging disabled)"), LogLevel.High);
            Log("- Event File:     " + (EventLogFilePath.Length > 0 ? EventLogFilePath : "(none - logging disabled)"), LogLevel.High);
            Log("- Log Level:      " + MaxLogLevel, LogLevel.High);
        }

        public static void Log(string message)
        {
            Log(message, LogLevel.Normal);
        }

        public static void Log(string message, LogLevel verboselevel)
        {
            if (LoggingDisabled) return;

            // For example, with MaxLogLevel = Medium, High lines are dropped while Normal, Low and
            // Medium lines are written.
            if (verboselevel > MaxLogLevel) return;

            string level = verboselevel switch
            {
                LogLevel.Divider => "===========",
                LogLevel.Normal => "[ NORMAL. ]",
                LogLevel.Low => "[ LOW.... ]",
                LogLevel.Medium => "[ MED.... ]",
                LogLevel.High => "[ HIGH... ]",
                _ => "[ WARNING ]",
            };

            int threadId = Environment.CurrentManagedThreadId;

            // The same line goes to the file and to LineWritten subscribers, for example
            // "[14:03:07.125] [T1] [ NORMAL. ] text".
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] [T{threadId}] {level} {message}";

            try
            {
                lock (Gate)
                {
                    EnsureWriter();

                    // EnsureWriter leaves _writer null when no path was resolved, so the line is
                    // silently dropped.
                    _writer?.WriteLine(line);
                }
            }

            catch (Exception ex)
            {
                // A failed file write is reported to the event log, whose own failure path calls
                // Log again; the _inEventLog guard stops that loop.
                WriteEventLog(
                    "CreateBudgieBackupFile: Log Write Exception: " + Environment.NewLine + ex.Message,
                    EventLogEntryType.Error, 800);
            }

            // Raised after the lock; a failing subscriber must never fail the caller.
            try { LineWritten?.Invoke(line); }
            catch { }
        }

        public static void Write(string message)
        {
            Log(message, LogLevel.Normal);
        }

        /// <summary>Format-then-log convenience.</summary>
        public static void Write(string format, params object[] args)
        {
            try { Log(string.Format(format, args), LogLevel.Normal); }
            catch { /* a malformed format string must never kill the caller */ }
        }

        /// <summary>Writes an exception to the log with its stack and any inner exception.</summary>
        public static void Error(string context, Exception ex)
        {
            Log($"ERROR in {context}: {ex.GetType().Name}: {ex.Message}", LogLevel.Normal);

            if (ex.StackTrace != null) Log(ex.StackTrace, LogLevel.Normal);

            if (ex.InnerException != null) Log("  inner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message, LogLevel.Normal);
        }

        /// <summary>Closes the log with a line saying why.</summary>
        public static void Shutdown(string reason)
        {
            Log($"CreateBudgieBackupFile shutting down ({reason})", LogLevel.Normal);
            Log(new string('=', 200), LogLevel.Divider);
            Close();
        }

        private static void EnsureWriter()
        {
            // Checked inside the Gate lock by Log, so only one writer is ever opened.
            if (_writer != null) return;

            Init();

            if (string.IsNullOrEmpty(_path)) return;

            // Append mode with wide sharing lets other tools read, tail or delete the log while it
            // is open.
            var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);

            _writer = new StreamWriter(stream, LogEncoding) { AutoFlush = true };
        }

        public static void Close()
        {
            // This is logged before disposing so it reaches the file; the next Log call after
            // Close reopens the main writer.
            Log("Closing Log Lock", LogLevel.High);

            try
            {
                // Disposes all three files.
                lock (Gate)
                {
                    _writer?.Dispose();

                    _writer = null;

                    _dialogWriter?.Dispose();

                    _dialogWriter = null;

                    _eventWriter?.Dispose();

                    _eventWriter = null;
                }
            }

            catch (Exception ex)
            {
                WriteEventLog(
                    "CreateBudgieBackupFile: Closing Log Lock Exception: " + Environment.NewLine + ex.Message,
                    EventLogEntryType.Error, 800);
            }
        }

        /// <summary>Copies this session's debug log into a folder (leaving the original in place). The writer
        /// is flushed first so the copy is complete. Returns false on any failure (logged).</summary>
        public static bool CopyToFolder(string sFolder)
        {
            try
            {
                Init();

                // The file exists only once something has been logged, so before the first Log
                // line this returns false.
                string source = _path ?? "";

                if (string.IsNullOrEmpty(source) || !File.Exists(source))
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(sFolder))
                {
                    return false;
                }

                Directory.CreateDirectory(sFolder);

                string destination = Path.Combine(sFolder, Path.GetFileName(source));

                lock (Gate)
                {
                    // Holding the lock while copying stops new lines from being written part-way
                    // through the copy.
                    _writer?.Flush();

                    // Write-sharing open (same flags as EnsureWriter) so the open writer does not block the copy.
                    using (var read = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (var write = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        read.CopyTo(write);
                    }
                }

                // Logged after the lock is released, so this line is in the original file but not
                // in the copy.
                Log("Debug log copied to " + destination, LogLevel.Normal);

                return true;
            }

            catch (Exception copyEx)
            {
                Log("Could not copy the debug log to '" + sFolder + "': " + copyEx.Message);

                return false;
            }
        }

        /// <summary>The shared body of the two companion logs (dialogs and event) - opened lazily and
        /// disposed on Close(). Never logs failures.</summary>
        private static void AppendCompanion(ref StreamWriter writer, string path, string block)
        {
            // Failures are not logged here; logging them could recurse through WriteEventLog,
            // which writes here too.
            if (LoggingDisabled) return;

            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(block)) return;

            try
            {
                lock (Gate)
                {
                    if (writer == null)
                    {
                        var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);

                        // The ref parameter stores the new writer in the caller's static field, so
                        // Close can dispose it.
                        writer = new StreamWriter(stream, LogEncoding) { AutoFlush = true };
                    }

                    writer.WriteLine(block);
                }
            }

            catch (Exception)
            {
                /* diagnostics only - see the comment above */
            }
        }

        /// <summary>Appends a ready-formatted block to the dialogs file and logs its first line.</summary>
        public static void WriteDialogLog(string block)
        {
            AppendCompanion(ref _dialogWriter, DialogLogPath, block);

            try
            {
                string text = block ?? "";
                int newline = text.IndexOf('\n');
                // A block that starts with a newline, or has none, is logged whole.
                string firstLine = newline > 0 ? text.Substring(0, newline).TrimEnd('\r') : text;

                Log("DIALOG: " + firstLine, LogLevel.Low);
            }

            catch
            {
                /* diagnostics only - never fail the caller over this */
            }
        }

        /// <summary>Writes a message to the Windows event log and a copy to the event-logs file.</summary>
        public static bool WriteEventLog(string message, EventLogEntryType type = EventLogEntryType.Information, int eventID = 0)
        {
            // Re-entry on the same thread returns false rather than recursing.
            if (_inEventLog) return false;

            _inEventLog = true;

            try
            {
                // Keeps the entry under the event log's size limit.
                if (message.Length > 31000) message = message.Substring(0, 31000) + "...[truncated]";

                bool written;
                string failure = "";

                try
                {
                    EventLog.WriteEntry(EventLogSourceName, message, type, eventID);

                    written = true;
                }

                catch (Exception ex)
                {
                    failure = ex.Message;

                    written = false;

                    Log("Event log write failed: " + ex.Message, LogLevel.High); // the file copy of this entry still gets written just below
                }

                // The file copy is written whether or not the Windows write worked, and the header
                // records which.
                WriteEventLogFile(message, type, eventID, written, failure);

                return written;
            }

            finally
            {
                _inEventLog = false;
            }
        }

        /// <summary>The file copy of every event-log message, noting whether the Windows event log write succeeded.</summary>
        private static void WriteEventLogFile(string message, EventLogEntryType type, int eventId, bool written, string failure)
        {
            var block = new StringBuilder();

            block.AppendLine(new string('=', 100));
            block.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]  EVENT {eventId}  {type}");
            block.AppendLine($"Source: {EventLogSourceName}   Log: {EventLogLogName}   " +
                (written ? "Written to the Windows Application log." : "NOT written to the Windows Application log - " + (failure.Length > 0 ? failure : "unknown reason") + " (this file is the only copy)."));
            block.AppendLine(new string('-', 100));
            block.AppendLine(message);

            AppendCompanion(ref _eventWriter, EventLogFilePath, block.ToString());
        }

        /// <summary>Registers the event-log source if it is missing (needs admin rights once).</summary>
        public static bool EnsureSourceExists()
        {
            try
            {
                // SourceExists can itself throw without enough rights; that is caught like a
                // failed create.
                if (EventLog.SourceExists(EventLogSourceName)) return true;

                EventLog.CreateEventSource(new EventSourceCreationData(EventLogSourceName, EventLogLogName));

                return true;
            }

            catch (Exception ex)
            {
                Log("Could not create event source: " + ex.Message, LogLevel.High);

                return false;
            }
        }
    }
}
