using System.Diagnostics;
using System.IO;
using System.Text;

namespace RunBudgieBackupFile;

// Verbose debug log for RunBudgieBackupFile.
// Levels: Normal(0), Low(1), Medium(2), High(3) -- a message logged
// at a level is written only when MaxLogLevel is that or higher. High logs more.
// Lines are stamped "HH:mm:ss.fff [Tnnn]" with the calling thread id.
public static class VerboseLog
{
    private static readonly string AppName = typeof(VerboseLog).Assembly.GetName().Name;
    private const string SuiteFolderName = "Budgie Backup";

    // Every file the session writes carries the same timestamp, so a support
    // request can attach the whole session as a matching set. The log is the
    // Debug-Log-named file; dialogs and Application-event-log posts each get a
    // companion file containing the same detail (just those records), so the
    // rough-and-tumble main log stays easy to read.
    private static readonly string SessionStamp = DateTime.Now.ToString("yyyyMMddHHmmss");
    /// <summary>
    /// The stamp is fixed once per process, so all three names always share it and every file of
    /// one run sorts together.
    /// </summary>
    private static string LogFileName => AppName + "-Debug-Log-" + SessionStamp + ".txt";
    private static string DialogFileName => AppName + "-Debug-Dialogs-" + SessionStamp + ".txt";
    private static string EventFileName => AppName + "-Debug-EventLogs-" + SessionStamp + ".txt";

    // Override where Critical events are written. Leave empty to use the
    // "Application" log (visible in Event Viewer) - note that redistributed
    // apps cannot create a new source at runtime without elevation, so the
    // Application log is the reliable choice. Use "RunBudgieBackupFile" only if your setup
    // creates a dedicated log during installation.
    private static string EventLogSourceName = AppName;
    /// <summary>
    /// WriteEventLog passes only the source name; this value is used when registering the source
    /// and as a label in the companion file.
    /// </summary>
    private static string EventLogLogName = "Application";

    /// <summary>
    /// One lock guards the main writer, both companion writers and the first-use setup.
    /// </summary>
    private static readonly object Gate = new object();
    private static StreamWriter? _writer;
    private static bool _initialised;

    // Session-unique log file name (yyyyMMddHHmmss) so each run's log is distinct.
    // Lazily initialised on first use so the logging levels can be changed by the UI
    // before any file is actually opened or written.
    private static string? _folder;
    private static string? _path;

    /// <summary>
    /// Raised on the logging thread, outside the lock and after the file write, even when that
    /// write failed. Handler exceptions are swallowed.
    /// </summary>
    public static event Action<string>? LineWritten;

    public static string PreferredFolder =>
        Path.Combine(Path.GetTempPath(), SuiteFolderName, AppName);

    public static string FallbackFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            SuiteFolderName, "debug", AppName);

    public static string LogFolder { get { Init(); return _folder!; } }

    public static string LogFilePath { get { Init(); return _path!; } }

    /// <summary>
    /// Unlike LogFilePath, this never returns null.
    /// </summary>
    public static string LogPath { get { Init(); return _path ?? ""; } }

    // Session stamp shared by every file this session writes - callers can use
    // it to recognise their own logs.
    public static string SessionStampText => SessionStamp;

    public static string DialogLogPath
    {
        get { Init(); return _folder == null ? "" : Path.Combine(_folder, DialogFileName); }
    }

    public static string EventLogFilePath
    {
        get { Init(); return _folder == null ? "" : Path.Combine(_folder, EventFileName); }
    }

    // Every standard debug file path of THIS session (empty when logging is
    // disabled; the dialog and event companions may not exist on disk yet).
    public static string[] SessionFilePaths
    {
        get
        {
            var paths = new[] { LogPath, DialogLogPath, EventLogFilePath };
            var existing = new System.Collections.Generic.List<string>(paths.Length);
            foreach (var p in paths)
                if (!string.IsNullOrEmpty(p)) existing.Add(p);
            return existing.ToArray();
        }
    }

    // True when the path is one of this session's own log files - callers can
    // refuse to remove the debug log the run is still writing to.
    public static bool IsCurrentSessionFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // GetFullPath normalises relative or oddly formed paths before the case-insensitive
            // compare. Invalid paths throw and are reported as "not ours".
            var full = Path.GetFullPath(path);
            foreach (var mine in SessionFilePaths)
                if (string.Equals(full, Path.GetFullPath(mine), StringComparison.OrdinalIgnoreCase))
                    return true;
        }
        catch { }
        return false;
    }

    public static void Init()
    {
        lock (Gate)
        {
            if (_initialised) return;
            // Set before any work. The failure path calls WriteEventLog, which can reach Log, then
            // EnsureWriter, then Init on this same thread. Monitor re-entry plus this flag makes
            // that nested call return at once. It also means a failed resolve is never retried in
            // this process.
            _initialised = true;

            // Disabling before first use leaves _folder and _path null. The path properties then
            // give empty strings and SessionFilePaths is empty.
            if (LoggingDisabled) return;

            _folder = ResolveWritableFolder();
            if (_folder != null)
            {
                _path = Path.Combine(_folder, LogFileName);
            }
            else
            {
                LoggingDisabled = true;
                // Both preferred locations refused - logging off, and the only
                // trace of that fact is the Application event log.
                WriteEventLog(
                    AppName + ": Error creating the debug folder."
                    + Environment.NewLine + "Tried: " + PreferredFolder
                    + Environment.NewLine + "Tried: " + FallbackFolder
                    + Environment.NewLine + Environment.NewLine + "Logging will be disabled.",
                    EventLogEntryType.Error, 801);
            }
        }
    }

    // Prefers %TEMP%\Budgie Backup\RunBudgieBackupFile (matching the other Budgie apps), falling
    // back to %LOCALAPPDATA%\Budgie Backup\debug\RunBudgieBackupFile where the temp folder cannot be created
    // or is not writable (locked-down policies, etc.). Both checks are deliberately
    // indiscriminate: any IO error means "try the next candidate".
    private static string? ResolveWritableFolder()
    {
        foreach (var candidate in new[] { PreferredFolder, FallbackFolder })
        {
            try
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                Directory.CreateDirectory(candidate);

                // The probe name carries the process id, so two instances probing the same folder
                // don't delete each other's file.
                var probe = Path.Combine(candidate, $".write-probe-{Environment.ProcessId}");
                File.WriteAllText(probe, "x");
                File.Delete(probe);
                return candidate;
            }
            catch
            {
                // This candidate is unusable - try the next.
            }
        }
        return null;
    }

    public static void StartSession()
    {
        Init();

        // Divider is -1, so it passes the level check at any MaxLogLevel of Normal or above.
        Log(new string('=', 200), LogLevel.Divider);
        Log($"{AppName} Application Session Started");
        Log($"- EXE:            {Environment.ProcessPath ?? AppContext.BaseDirectory}", LogLevel.High);
        Log($"- Base Dir:       {AppContext.BaseDirectory}", LogLevel.High);
        Log($"- Current Dir:    {Environment.CurrentDirectory}", LogLevel.High);
        Log($"- Command Line:   {Environment.CommandLine}", LogLevel.High);
        Log($"- Machine:        {Environment.MachineName}", LogLevel.High);
        Log($"- OS:             {Environment.OSVersion?.ToString()}", LogLevel.High);
        Log($"- 64-bit process: {Environment.Is64BitProcess}", LogLevel.High);
        Log($"- User:           {Environment.UserName}", LogLevel.High);
        Log($"- Is Privileged:  {Environment.IsPrivilegedProcess}", LogLevel.High);
        Log($"- Framework:      {AppContext.TargetFrameworkName}", LogLevel.High);
        Log($"- Log Folder:     {_folder ?? "(none - logging disabled)"}", LogLevel.High);
        Log($"- Log File:       {_path ?? "(none - logging disabled)"}", LogLevel.High);
        Log($"- Dialog File:    {(DialogLogPath.Length > 0 ? DialogLogPath : "(none - logging disabled)")}", LogLevel.High);
        Log($"- Event File:     {(EventLogFilePath.Length > 0 ? EventLogFilePath : "(none - logging disabled)")}", LogLevel.High);
        Log($"- Log Level:      {MaxLogLevel}", LogLevel.High);
    }

    // Defaults:
    private static readonly Encoding LogEncoding = new UTF8Encoding(false);
    /// <summary>
    /// Public fields so the UI can change them before Init. High is the most verbose level.
    /// </summary>
    public static LogLevel MaxLogLevel = LogLevel.High;
    /// <summary>
    /// Once true, Log and the companion files write nothing and no writer is reopened. Writers
    /// already open stay open until Close.
    /// </summary>
    public static bool LoggingDisabled = false;

    // Log Levels identified here
    public enum LogLevel
    {
        Divider = -1,
        Normal = 0,
        Low = 1,
        Medium = 2,
        High = 3
    };

    public static void Log(string message) => Log(message, LogLevel.Normal);

    public static void Log(string message, LogLevel verboselevel)
    {
        if (LoggingDisabled) return;
        // With MaxLogLevel Medium (2), a High (3) message is dropped and a Low (1) one is written.
        if (verboselevel > MaxLogLevel) return;

        string level;
        switch (verboselevel)
        {
            case LogLevel.Divider:
                level = "===========";
                break;
            case LogLevel.Normal:
                level = "[ NORMAL. ]";
                break;
            case LogLevel.Low:
                level = "[ LOW.... ]";
                break;
            case LogLevel.Medium:
                level = "[ MED.... ]";
                break;
            case LogLevel.High:
                level = "[ HIGH... ]";
                break;
            // Reached only by values cast from outside the enum range.
            default:
                level = "[ WARNING ]";
                break;
        }

        var threadId = Environment.CurrentManagedThreadId;
        // The stamp is taken before acquiring Gate, so under contention file order can differ
        // slightly from stamp order.
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] [T{threadId}] {level} {message}";
        try
        {
            lock (Gate)
            {
                EnsureWriter();
                _writer?.WriteLine(line);
            }
        }
        catch (Exception ex)
        {
            // A failed log write must not be invisible just because logging is
            // what failed - report it in the Application event log.
            WriteEventLog(
                AppName + ": Log Write Exception: "
                + Environment.NewLine + ex.Message,
                EventLogEntryType.Error, 800);
        }

        // Listeners get the line even when the file write failed.
        try
        {
            LineWritten?.Invoke(line);
        }
        catch
        {
            /* host not attached; ignore */
        }
    }

    public static void Write(string message)
    {
        Log(message);
    }

    /// <summary>
    /// If the format string does not match args, string.Format throws and the message is dropped
    /// with no trace.
    /// </summary>
    public static void Write(string format, params object[] args)
    {
        try
        {
            Log(string.Format(format, args));
        }
        catch
        { }
    }

    /// <summary>
    /// Only one level of inner exception is recorded. The stack trace goes in as a single
    /// multi-line message, stamped on its first line only.
    /// </summary>
    public static void Error(string context, Exception ex)
    {
        Log($"ERROR in {context}: {ex.GetType().Name}: {ex.Message}");
        if (ex.StackTrace != null) Log(ex.StackTrace);
        if (ex.InnerException != null)
            Log($"  inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
    }

    /// <summary>
    /// Logged before Close so the closing lines reach the file.
    /// </summary>
    public static void Shutdown(string reason)
    {
        Log($"{AppName} shutting down ({reason})");
        Log(new string('=', 200), LogLevel.Divider);
        Close();
    }

    private static void EnsureWriter()
    {
        if (_writer != null) return;

        Init();

        if (string.IsNullOrEmpty(_path)) return;
        // Append mode, so a Log after Close reopens the same file and continues it. The share
        // flags let CopyToFolder and outside viewers read it, and let it be deleted, while it is
        // held open.
        var fs = new FileStream(_path, FileMode.Append, FileAccess.Write,
                                 FileShare.Read | FileShare.Write | FileShare.Delete);
        // AutoFlush puts each line on disk immediately, so a crash loses at most the line being
        // written.
        _writer = new StreamWriter(fs, LogEncoding) { AutoFlush = true };
    }

    public static void Close()
    {
        Log("Closing Log Lock", LogLevel.High);
        try
        {
            lock (Gate)
            {
                // A later Log reopens the main file through EnsureWriter. The companion writers
                // reopen on their next write.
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
                AppName + ": Closing Log Lock Exception: "
                + Environment.NewLine + ex.Message,
                EventLogEntryType.Error, 800);
        }
    }

    public static bool CopyToFolder(string sFolder)
    {
        try
        {
            Init();
            var src = _path ?? "";
            // Returns false without logging when no log file exists yet.
            if (string.IsNullOrEmpty(src) || !File.Exists(src)) return false;
            if (string.IsNullOrWhiteSpace(sFolder)) return false;

            // Ensure target directory exists
            Directory.CreateDirectory(sFolder);
            // Keeps the session file name. FileMode.Create overwrites an existing copy of the same
            // name.
            var dest = Path.Combine(sFolder, Path.GetFileName(src));

            // Hold the writer lock while copying so no new lines are appended mid-copy
            lock (Gate)
            {
                // Flushed under Gate so the copy holds every line up to now. The source is opened
                // sharing Write because _writer still holds it.
                _writer?.Flush();
                using (var source = new FileStream(src, FileMode.Open, FileAccess.Read,
                                                  FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var target = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    source.CopyTo(target);
                }
            }

            // Logged after the copy, so this line is absent from the copied file.
            Log($"Debug log copied to {dest}");
            return true;
        }
        catch (Exception ex)
        {
            Log($"Could not copy the debug log to '{sFolder}': {ex.Message}");
            return false;
        }
    }

    // Companion session files. Each holds the same timestamped pieces posted in
    // the main log, so one support request can attach the complete session.
    // Opened lazily (on the first such event) under their own writer.
    private static StreamWriter? _dialogWriter;
    private static StreamWriter? _eventWriter;

    // Private - the callers are the dialog and event-log writers below, so every
    // event write in the app lands in a companion file with no call-site change.
    private static void AppendCompanion(ref StreamWriter? writer, string path, string block)
    {
        // Never lazily opens anything - it would resurrect a logging directory
        // that a deliberate "no debug log" run just cleared.
        if (LoggingDisabled) return;
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(block)) return;
        try
        {
            lock (Gate)
            {
                // The ref parameter stores the newly opened writer back into the static field.
                if (writer == null)
                {
                    var fs = new FileStream(path, FileMode.Append, FileAccess.Write,
                                            FileShare.Read | FileShare.Write | FileShare.Delete);
                    writer = new StreamWriter(fs, LogEncoding) { AutoFlush = true };
                }
                writer.WriteLine(block);
            }
        }
        catch (Exception) { /* companion file is best-effort: never fail a run over it */ }
    }

    public static void WriteDialogLog(string block)
    {
        AppendCompanion(ref _dialogWriter, DialogLogPath, block);

        // ALSO rides the main log stream (as an ordinary timestamped [LOW....]
        // line with its own [T...]), so a support request attaching the one log
        // still gets the dialog record. Only the first line of the block goes
        // there - the companion file keeps the full body.
        try
        {
            var text = block ?? "";
            // With "Title\r\nBody", the main log gets "DIALOG: Title". A block that begins with a
            // newline (nl == 0) is passed whole.
            int nl = text.IndexOf('\n');
            if (nl > 0) text = text.Substring(0, nl).TrimEnd('\r');
            Log("DIALOG: " + text, LogLevel.Low);
        }
        catch { }
    }

    // Posts to the Windows Application log. Never relies on writing to Event
    // Viewer alone: every entry also goes to the Event Log companion file, and
    // the outcome tells the caller/log where the Critical record can be found.
    [ThreadStatic]
    private static bool _inEventLog;

    /// <summary>
    /// Returns true only when the Windows log accepted the entry. The companion file is written
    /// either way.
    /// </summary>
    public static bool WriteEventLog(string message,
        EventLogEntryType type = EventLogEntryType.Information, int eventId = 0)
    {
        // RE-ENTRANCY GUARD: a failing event write must not log its own failure
        // as another event on the same thread - a nested call returns at once.
        if (_inEventLog) return false;
        // ThreadStatic, so only same-thread nesting is blocked; other threads can post
        // concurrently.
        _inEventLog = true;
        try
        {
            // A 40000-character message becomes its first 31000 characters plus "...[truncated]",
            // in both the Windows log and the companion file.
            if (message.Length > 31000) message = message.Substring(0, 31000) + "...[truncated]";
            bool written;
            string failure = "";
            try
            {
                EventLog.WriteEntry(EventLogSourceName, message, type, eventId);
                written = true;
            }
            catch (Exception ex)
            {
                failure = ex.Message;
                written = false;
                // Logged at High, so it is dropped below that level. The companion header still
                // records the failure.
                Log("Event log write failed: " + ex.Message, LogLevel.High);
            }

            WriteEventLogFile(message, type, eventId, written, failure);

            return written;
        }
        finally { _inEventLog = false; }
    }

    private static void WriteEventLogFile(string message, EventLogEntryType type,
        int eventId, bool written, string failure)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(new string('=', 100));
        sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]  EVENT {eventId}  {type}");
        sb.AppendLine($"Source: {EventLogSourceName}   Log: {EventLogLogName}   " +
                      (written
                          ? "Written to the Windows Application log."
                          : "NOT written to the Windows Application log - " +
                            (failure.Length > 0 ? failure : "unknown reason") +
                            " (this file is the only copy)."));
        sb.AppendLine(new string('-', 100));
        sb.AppendLine(message);
        AppendCompanion(ref _eventWriter, EventLogFilePath, sb.ToString());
    }

    // Can be called once (e.g. at startup) by an elevated process to register
    // the source up-front. The write path does not call this.
    public static bool EnsureSourceExists()
    {
        try
        {
            // Either call can throw without sufficient rights; that is reported as false.
            if (EventLog.SourceExists(EventLogSourceName)) return true;
            EventLog.CreateEventSource(new EventSourceCreationData(EventLogSourceName, EventLogLogName));
            return true;
        }
        catch (Exception ex)
        {
            Log($"Could not create event source: {ex.Message}", LogLevel.High);
            return false;
        }
    }
}
