using System;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using static RunBudgieBackupFile.RunnerProgress;

namespace RunBudgieBackupFile;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Threading;

/// <summary>
/// Runs a <see cref="BudgieBackupDocument"/>'s backup steps and reports progress via IProgress.
/// </summary>
public partial class BackupRunner
{
    // ---------------------------- Run-scoped state ------------------------------------
    private double _currentBoostPercent;
    private IProgress<RunnerProgress>? _progress;
    private long _overallDone;                  // Interlocked
    private long _overallTotal;
    private Stopwatch? _runWatch;
    private long _copiedBytesTotal;            // Interlocked
    private Stopwatch? _speedWatch;             // own short-window speed clock
    private long _speedWindowStartMs;
    private long _speedWindowStartBytes;
    private double _speedLastMBps;
    private Stopwatch? _reportThrottle;         // limits MaybeReportCopy to one GUI event per 100 ms
    private int _stepsDone, _stepsSkipped, _stepsFailed, _stepsWarned;
    private bool _allStepsRan;
    private bool _zipDirectMode;                // copy steps write straight into the zip
    private int _stepIndexCur;
    private int _firstCopyIdx = -1;             // first/last enabled folder-copy step; -1 = none
    private int _lastCopyIdx = -1;
    private int _postTotal;
    private int _phaseIndexCur;
    private const int MaxCloudSkipLinesPerFolder = 15;    // how many per-file "skipped" lines the Verbose log names per folder before summarising the rest
    private volatile int _currentWorkers = 1;             // worker threads used for the step being reported
    private readonly List<string> _verboseLog = new();
    private string _verboseLogName = "";                  // log file name (no path) for UI text
    private readonly ConcurrentDictionary<string, byte> _copiedFolders = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _speedLock = new();
    private readonly object _summaryLock = new();
    private readonly object _reportLock = new();
    private readonly Dictionary<string, VssSnapshot> _snapshots = new(StringComparer.OrdinalIgnoreCase);

    // ---------------------------- RunSummary.StatsText -------------------------------
    private string BuildStats(BudgieBackupDocument doc, RunSummary s)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Backup:        {doc.BackupName}");
        sb.AppendLine($"Computer:      {Environment.MachineName}");
        sb.AppendLine($"Destination:   {doc.DestinationRoot}");
        // More than one part means a split archive. A single-part run is reported from ZipPath
        // instead.
        if (s.ZipParts.Count > 1)
        {
            // Parts missing on disk are left out of the total size and flagged as MISSING in the
            // list below.
            var totalVol = s.ZipParts.Where(File.Exists).Sum(p => new FileInfo(p).Length);
            sb.AppendLine($"Zip:           {s.ZipParts.Count} volumes, " +
                          $"{totalVol / 1073741824.0:0.00} GB total " +
                          "(7-Zip split - open the .001 file with 7-Zip to browse the whole backup; FAT32-safe)");
            foreach (var part in s.ZipParts)
                sb.AppendLine("   • " + Path.GetFileName(part) + "  " +
                    (File.Exists(part) ? $"({new FileInfo(part).Length / 1073741824.0:0.00} GB)" : "(MISSING!)"));
        }
        else if (s.ZipPath.Length > 0 && File.Exists(s.ZipPath))
        {
            sb.AppendLine($"Zip:           {s.ZipPath}  " +
                          $"({new FileInfo(s.ZipPath).Length / 1073741824.0:0.00} GB, " +
                          $"compression {doc.GetCompressionLevelName()})");
        }
        if (s.RemovableTarget.Length > 0)
            sb.AppendLine($"Removable:     {s.RemovableTarget}");
        if (s.LogsZipPath.Length > 0)
            sb.AppendLine("Logs:          " + Path.GetFileName(s.LogsZipPath) + " (Verbose, System and Debug logs, zipped)");
        sb.AppendLine();
        sb.AppendLine($"Files copied:  {s.FilesCopied:#,##0}");
        sb.AppendLine($"Data copied:   {s.BytesCopied / 1073741824.0:0.00} GB");
        sb.AppendLine($"Elapsed:       {_runWatch!.Elapsed:hh\\:mm\\:ss}");
        // Math.Max(1, ...) guards against dividing by zero. A run under one second is divided by 1
        // s.
        sb.AppendLine($"Average speed: {s.BytesCopied / 1048576.0 / Math.Max(1, _runWatch.Elapsed.TotalSeconds):0.0} MB/s");
        sb.AppendLine($"Steps:         {_stepsDone} done · {_stepsSkipped} skipped · {_stepsWarned} warning(s) · {_stepsFailed} failed");
        // Start time is derived as now minus elapsed, so it matches the stopwatch rather than a
        // stored clock time.
        sb.AppendLine($"Started:       {DateTime.Now - _runWatch.Elapsed:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Finished:      {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        // Keys are the snapshotted volumes. An empty set means files were read from the live
        // volumes.
        sb.AppendLine($"VSS snapshots: {(_snapshots.Count > 0 ? string.Join(", ", _snapshots.Keys) : "none (live-volume reads)")}");
        // Files the run could NOT copy even via VSS/backup semantics. They are SKIPPED rather
        // than failing the step, so surface them here - "N files excluded" alone would hide
        // a damaged backup.
        if (s.ExcludedFiles.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"⚠ {s.ExcludedFiles.Count:#,##0} file(s) were unreadable even via VSS/backup " +
                          $"semantics and were EXCLUDED (full list in {_verboseLogName}), " +
                          $"first {Math.Min(3, s.ExcludedFiles.Count)}:");
            foreach (var ex in s.ExcludedFiles.Take(3))
                sb.AppendLine("   • " + ex);
        }
        // Folders the source enumeration could not LIST - their contents are not in the backup
        // at all, which is a different (and worse) class of problem than an individual exclusion.
        if (s.UnreadableDirectories.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"⚠ {s.UnreadableDirectories.Count:#,##0} folder(s) could NOT be listed - their " +
                          $"contents are NOT in this backup (full list in {_verboseLogName}), " +
                          $"first {Math.Min(3, s.UnreadableDirectories.Count)}:");
            foreach (var d in s.UnreadableDirectories.Take(3))
                sb.AppendLine("   • " + d);
        }
        // Zip entries whose recorded size did not match what was actually written - present in
        // the archive under the right name, but only partly.
        if (s.CorruptZipEntries.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"✖ {s.CorruptZipEntries.Count:#,##0} zip entr(ies) are INCOMPLETE - present in " +
                          "the archive under the right name but only partly written, " +
                          $"first {Math.Min(3, s.CorruptZipEntries.Count)}:");
            foreach (var ce in s.CorruptZipEntries.Take(3))
                sb.AppendLine("   • " + ce);
        }
        // Cloud-only files are skipped, never downloaded. A real gap for a data backup, so
        // surface it with the same weight as the "excluded" and "unreadable folder" categories.
        if (s.SkippedCloudOnlyBytes > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"☁ {s.SkippedCloudOnlyCount:#,##0} file(s) " +
                          $"({s.SkippedCloudOnlyBytes / 1073741824.0:0.00} GB) are ONLINE ONLY and " +
                          $"were SKIPPED, not downloaded (per-folder totals in {_verboseLogName}), " +
                          $"first {Math.Min(3, s.SkippedCloudOnlyFiles.Count)}:");
            foreach (var ch in s.SkippedCloudOnlyFiles.Take(3))
                sb.AppendLine("   • " + ch);
        }
        if (s.Warnings.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"⚠ {s.Warnings.Count} warning(s) - the backup still ran:");
            foreach (var w in s.Warnings)
                sb.AppendLine("   • " + w);
        }
        if (s.Errors.Count > 0)
        {
            sb.AppendLine();
            // Only the first three errors are listed here, unlike warnings, which are all listed.
            sb.AppendLine($"⚠ {s.Errors.Count} error(s), first {Math.Min(3, s.Errors.Count)}:");
            foreach (var e in s.Errors.Take(3))
                sb.AppendLine("   • " + e);
        }
        else
            sb.AppendLine().AppendLine("No errors.");
        return sb.ToString();
    }
    // ---------------------------- Restore point (SystemRestore WMI) ------------------
    // Entry point. Checks whether we're elevated and whether System Protection is
    // enabled BEFORE calling the WMI class, and short-circuits cleanly if either
    // prerequisite fails. Returning StepStatus.Skipped (not StepStatus.Failed) for
    // those cases is intentional — a missing restore point is an FYI for the user,
    // not a backup failure worth failing the whole step over.
    // The factory Funcs default to the real helpers below; unit tests inject stand-ins.
    private static (StepStatus, string) CreateWindowsRestorePoint(
        string sDescription,
        Func<bool>? isElevated = null,
        Func<bool>? isProtectionOn = null,
        Func<DateTime?>? getNewestRestorePointTime = null,
        Func<string, (StepStatus, string)>? createViaWmi = null)
    {
        // Each missing delegate falls back to the real helper, so production callers pass only the
        // description.
        isElevated ??= IsProcessElevated;
        isProtectionOn ??= IsSystemProtectionOn;
        getNewestRestorePointTime ??= GetNewestRestorePointTime;
        createViaWmi ??= CreateRestorePointViaWmi;

        if (!isElevated())
        {
            return (StepStatus.Skipped,
                "Skipped - RunBudgieBackupFile is not running as administrator (Windows only lets " +
                "elevated processes create restore points). Right-click RunBudgieBackupFile.exe and " +
                "choose 'Run as administrator' next time if you want a restore point.");
        }

        if (!isProtectionOn())
        {
            return (StepStatus.Skipped,
                "Skipped - System Protection is turned OFF for this computer. Turn it on via " +
                "Start → 'Create a restore point' → select drive C: → Configure → 'Turn on " +
                "system protection' next time if you want a restore point.");
        }

        // Windows keeps at most one restore point per 24 hours, and the existing point still
        // protects the system - so skip rather than reporting a failure.
        DateTime? newest = getNewestRestorePointTime();
        // Both sides are local times. ManagementDateTimeConverter.ToDateTime returns local time.
        if (newest.HasValue && DateTime.Now - newest.Value < TimeSpan.FromHours(24))
        {
            return (StepStatus.Skipped,
                $"Skipped - a restore point was already created today " +
                $"({newest.Value:yyyy-MM-dd HH:mm:ss}), and Windows only keeps one restore " +
                "point per 24 hours. The existing point still protects this computer.");
        }

        return createViaWmi(sDescription);
    }

    private static (StepStatus, string) CreateRestorePointViaWmi(string sDescription)
    {
        try
        {
            // Privileges are enabled on the connection so the CreateRestorePoint call can use
            // them.
            var conn = new ConnectionOptions { EnablePrivileges = true };
            var scope = new ManagementScope(@"\\.\root\default", conn);
            scope.Connect();

            using var mc = new ManagementClass(scope, new ManagementPath("SystemRestore"), null);
            using var inparams = mc.GetMethodParameters("CreateRestorePoint");
            inparams["Description"] = sDescription;
            inparams["RestorePointType"] = 12;  // MODIFY_SETTINGS
            inparams["EventType"] = 100;        // BEGIN_SYSTEM_CHANGE

            using var outparams = mc.InvokeMethod("CreateRestorePoint", inparams, null);
            // The WMI ReturnValue is unboxed as uint, so this line expects that type.
            var ret = (uint)outparams["ReturnValue"];

            // Windows error codes: 0 = success, 1058 = service disabled.
            if (ret == 0)
                return (StepStatus.Done, $"Restore point '{sDescription}' created.");
            if (ret == 1058)
                return (StepStatus.Warning,
                    "Restore point NOT created - the System Restore service is disabled (Windows error 1058). " +
                    "Enable the 'Microsoft Software Shadow Copy Provider' and 'Volume Shadow Copy' services and try again.");

            // Any other nonzero code is a warning, not a failure, in line with the Skipped cases
            // above.
            return (StepStatus.Warning,
                $"Restore point NOT created - Windows returned error code {ret}. Common causes: " +
                "System Protection off for the system drive, or the System Restore service not running.");
        }
        catch (Exception ex)
        {
            // Connection or invocation errors are also downgraded to a warning, so a restore point
            // never fails the step.
            return (StepStatus.Warning, "Restore point NOT created - " + ex.Message);
        }
    }

    // Cheap elevation check — wrapped so any failure of the WindowsIdentity API
    // simply counts as "not elevated".
    private static bool IsProcessElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    // Reads HKLM\...\SystemRestore's RPSessionInterval; 0 means protection is off.
    // A missing key or value is treated as "on" — the actual call will tell us if
    // protection is off in that case.
    private static bool IsSystemProtectionOn()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore");
            // A missing key counts as protection on, and the WMI call reports the real state.
            if (k is null) return true;
            var v = k.GetValue("RPSessionInterval");
            // Only an integer 0 means off. A value of another type counts as on.
            return v is int iv ? iv != 0 : true;
        }
        catch { return true; }
    }

    // The CreationTime of the most recent System Restore point, or null if there is none
    // (or System Restore is disabled) - read to honour the one-point-per-24h Windows limit.
    private static DateTime? GetNewestRestorePointTime()
    {
        try
        {
            var scope = new ManagementScope(@"\\.\root\default");
            scope.Connect();
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT CreationTime FROM SystemRestore"));
            DateTime? newest = null;
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                {
                    // Points without a readable or parseable CreationTime are ignored rather than
                    // ending the search.
                    if (mo["CreationTime"] is not string cts || cts.Length == 0) continue;
                    DateTime dt;
                    try { dt = ManagementDateTimeConverter.ToDateTime(cts); }
                    catch { continue; }
                    if (newest is null || dt > newest.Value) newest = dt;
                }
            }
            // Returns null when there are no points or any WMI error occurs, and the 24-hour check
            // is then skipped.
            return newest;
        }
        catch { return null; }
    }

    private static string SanitizeFolderName(string s)
    {
        // Blank or null input gives "". Otherwise the name is trimmed and every invalid file-name
        // character becomes '_', so "A:B" becomes "A_B".
        if (string.IsNullOrWhiteSpace(s)) return "";
        var sb = new StringBuilder(s.Trim());
        foreach (var c in Path.GetInvalidFileNameChars())
            sb.Replace(c, '_');
        return sb.ToString();
    }

    // ---------------------------- Overall progress ---------------------------------
    // The bar is split into phases: steps before the first folder copy fill 0-10 %,
    // the copy steps fill 10-70 % by bytes copied, and the steps after them fill the rest.
    // Without any copy step the steps share the whole bar evenly.
    private double CurrentOverallFraction(double curStepFrac = 0)
    {
        // Step fraction is clamped so an over-counted step (done above total) can never push the
        // bar backwards or past its phase.
        curStepFrac = Math.Clamp(curStepFrac, 0, 1);
        // With no folder-copy step the bar is step-based only. For example, step 2 half done with
        // _postTotal 4 gives (2 + 0.5) / 4 = 0.625. Math.Max(1, ...) keeps a zero total from
        // dividing by zero.
        if (_firstCopyIdx < 0)
            return Math.Clamp((_stepIndexCur + curStepFrac) / Math.Max(1, _postTotal), 0, 1);
        if (_stepIndexCur < _firstCopyIdx)
            return 0.1 * Math.Clamp((_stepIndexCur + curStepFrac) / Math.Max(1, _firstCopyIdx), 0, 1);
        if (_stepIndexCur <= _lastCopyIdx)
        {
            // Within the copy range curStepFrac is ignored and the bar follows bytes across all
            // copy steps together, so 30 GB of 60 GB done shows 0.1 + 0.6 * 0.5 = 0.4 whichever
            // copy step is running. A zero total leaves the bar at 10 %.
            double copyFrac = _overallTotal > 0 ? (double)Interlocked.Read(ref _overallDone) / _overallTotal : 0;
            return 0.1 + 0.6 * Math.Clamp(copyFrac, 0, 1);
        }
        // postIdx counts from 0 at the first step after the last copy step. For example,
        // _lastCopyIdx 4 and _stepIndexCur 6 give postIdx 1. With _postTotal 4 and the step half
        // done: 0.7 + 0.3 * (1.5 / 4) = 0.8125.
        int postIdx = _stepIndexCur - _lastCopyIdx - 1;
        return 0.7 + (1 - 0.7) * Math.Clamp((postIdx + curStepFrac) / Math.Max(1, _postTotal), 0, 1);
    }

    // Phase shown for a step: 0 = preparation, 1 = copy, 2 = compression and other
    // post-copy work, 3 = off-site copy and final statistics.
    private int PhaseIndexOf(BudgieBackupStep step, int idx)
    {
        // Position relative to the copy range decides the phase before the task type does, so a
        // compress step placed before the copy steps still shows as preparation.
        if (_firstCopyIdx >= 0 && idx < _firstCopyIdx) return 0;
        if (_firstCopyIdx >= 0 && idx <= _lastCopyIdx) return 1;
        return step.TaskType switch
        {
            BackupTaskType.CompressAfterBackup => 2,
            BackupTaskType.CheckSecondaryBackupLocationFreeSpace => 3,
            BackupTaskType.CopyPrimaryBackupToSecondaryBackupLocation => 3,
            BackupTaskType.EndStatisticsMessageBox => 3,
            _ => idx > _lastCopyIdx && _firstCopyIdx >= 0 ? 2 : 0,
        };
    }

    private void MaybeReportCopy(BudgieBackupStep? step, CopyPlan plan, string rel, long filesDone, long stepDone, bool force = false)
    {
        if (!force)
        {
            // The check and the Restart share one lock, so concurrent copy workers cannot both
            // pass the same 100 ms window. force bypasses the throttle so a final report is never
            // dropped.
            lock (_reportLock)
            {
                if (_reportThrottle!.ElapsedMilliseconds < 100) return;
                _reportThrottle.Restart();
            }
        }
        double stepFrac = plan.TotalBytes > 0 ? (double)stepDone / plan.TotalBytes : 0;
        // "Compressing" wording applies only while a copy step writes straight into the zip. Any
        // other step reports as a plain copy.
        bool intoZip = _zipDirectMode && _firstCopyIdx >= 0 && _stepIndexCur >= _firstCopyIdx && _stepIndexCur <= _lastCopyIdx;
        // _progress is read once into a local so the null check and the Report call use the same
        // instance.
        var progress = _progress;
        if (progress is null) return;
        string title = plan.IsSingleFile
            ? (intoZip
                ? "Compressing file “" + Path.GetFileName(plan.DisplaySource) + "” into zip"
                : "Copying file “" + Path.GetFileName(plan.DisplaySource) + "”")
            : (intoZip
                ? "Compressing “" + plan.DestFolderName + "” into zip"
                : "Copying folder “" + plan.DestFolderName + "”");
        progress.Report(new RunnerProgress
        {
            Kind = RunnerProgress.ProgressKind.CopyProgress,
            StepNumber = step?.Number ?? 0,
            StepTitle = title,
            Detail = rel,
            FilesDone = filesDone,
            FilesTotal = plan.Files.Count,
            StepBytesDone = stepDone,
            StepBytesTotal = plan.TotalBytes,
            OverallBytesDone = Interlocked.Read(ref _overallDone),
            OverallBytesTotal = _overallTotal,
            MBPerSec = CurrentSpeed(),
            OverallFraction = CurrentOverallFraction(stepFrac),
            PhaseIndex = _phaseIndexCur,
            WorkerThreads = _currentWorkers,
            SpeedBoostPercent = Volatile.Read(ref _currentBoostPercent),
        });
    }

    // Speed over a window of at least 3 s. Inside the first 250 ms of a new window the
    // last full reading is repeated instead of a noisy short-window value.
    private double CurrentSpeed()
    {
        // Time and byte count are sampled before taking the lock. Workers keep adding to
        // _copiedBytesTotal through Interlocked and never take _speedLock.
        long nowMs = _speedWatch!.ElapsedMilliseconds;
        long bytes = Interlocked.Read(ref _copiedBytesTotal);
        lock (_speedLock)
        {
            long spanMs = nowMs - _speedWindowStartMs;
            long spanBytes = bytes - _speedWindowStartBytes;
            // After at least 3 s the window closes. Its rate becomes the stored reading and the
            // next window starts from now. For example, 300 MB in 3000 ms gives 100 MB/s.
            if (spanMs >= 3000)
            {
                _speedLastMBps = spanBytes / 1048576.0 / (spanMs / 1000.0);
                _speedWindowStartMs = nowMs;
                _speedWindowStartBytes = bytes;
                return _speedLastMBps;
            }
            // A window younger than 250 ms has too few bytes to be meaningful, so the last
            // full-window reading is repeated. It is 0 before the first window closes.
            if (spanMs < 250)
                return _speedLastMBps;
            // Between 250 ms and 3 s the partial-window rate is returned without replacing the
            // stored reading.
            return spanBytes / 1048576.0 / (spanMs / 1000.0);
        }
    }

    // ---------------------------- Progress UI ---------------------------------------
    private void SetStep(BudgieBackupStep step, StepStatus status)
    {
        // These counters feed both the on-screen summary and the event-log entry written by
        // Finish.
        switch (status)
        {
            case StepStatus.Done:    _stepsDone++; break;
            case StepStatus.Skipped: _stepsSkipped++; break;
            case StepStatus.Failed:  _stepsFailed++; break;
            case StepStatus.Warning: _stepsWarned++; break;
        }
        _progress?.Report(new RunnerProgress
        {
            Kind = RunnerProgress.ProgressKind.StepStatusChanged,
            StepNumber = step.Number,
            Status = status,
            StepTitle = step.TaskName,
            OverallBytesDone = Interlocked.Read(ref _overallDone),
            OverallBytesTotal = _overallTotal,
            OverallFraction = CurrentOverallFraction(
                status is StepStatus.Done or StepStatus.Failed or StepStatus.Skipped or StepStatus.Warning ? 1 : 0),
            PhaseIndex = _phaseIndexCur,
        });
    }

    // Large "current step" detail line — the GUI's lblStepDetail label. Marshalled onto
    // the UI thread; a disposed/null label is a silent no-op.
    private static void SetStepDetail(string text)
    {
        var lbl = FormMain._lblStepDetail;
        if (lbl is null || lbl.IsDisposed) return;
        try
        {
            if (lbl.InvokeRequired)
            {
                // The label is captured and its disposal checked again inside the delegate. The
                // form can close between BeginInvoke queuing the call and the UI thread running
                // it.
                var captured = lbl;
                captured.BeginInvoke(() => { if (!captured.IsDisposed) captured.Text = text; });
            }
            else lbl.Text = text;
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    // ---------------------------- Preparation stages -------
    // Reports a preparation sub-stage (e.g. scanning, sizing, writing the log files)
    // with an optional detail line.
    private void ReportPrep(RunnerProgress.PrepStageKind stage, string detail = "")
    {
        _progress?.Report(new RunnerProgress
        {
            Kind = RunnerProgress.ProgressKind.PrepStage,
            PrepStage = stage,
            Detail = detail ?? "",
            OverallFraction = CurrentOverallFraction(),
            PhaseIndex = _phaseIndexCur,
        });
    }

    private void ReportMessage(string msg)
    {
        _progress?.Report(new RunnerProgress
        {
            Kind = RunnerProgress.ProgressKind.Message,
            Detail = msg,
            OverallFraction = CurrentOverallFraction(),
            PhaseIndex = _phaseIndexCur,
        });
    }

    // Parses a count written with group separators (',', '.', space or no-break space).
    // Scanning stops at the first other character; returns 0 when there are no digits
    // or the value would overflow.
    private static long ParseApproxCount(string? approx)
    {
        if (string.IsNullOrWhiteSpace(approx)) return 0;
        // Max is checked before each multiply so result * 10 cannot wrap for values up to
        // long.MaxValue / 10.
        long result = 0; bool seen = false; const long Max = long.MaxValue / 10;
        for (int i = 0; i < approx.Length; i++)
        {
            char c = approx[i];
            // Examples: "1,234.567" gives 1234567, "12 files" gives 12 (scanning stops at 'f'),
            // and "about 5" gives 0 because 'a' ends the scan before any digit.
            if (c >= '0' && c <= '9')
            {
                seen = true;
                if (result > Max) return 0;
                result = result * 10 + (c - '0');
            }
            else if (c is ',' or '.' or ' ' or '\u00A0')
                continue;
            else
                break;
        }
        // A string of separators only, such as ", .", has no digits and gives 0.
        return seen ? result : 0;
    }

    // Scan-progress callback — reports the running file count from the filesystem walks
    // so the GUI's step detail line is never frozen.
    private void ReportScanProgress(long done, long total, string detail)
    {
        _progress?.Report(new RunnerProgress
        {
            Kind = RunnerProgress.ProgressKind.PrepStage,
            PrepStage = RunnerProgress.PrepStageKind.ScanProgress,
            Detail = detail ?? "",
            FilesDone = total > 0 ? Math.Min(done, total) : done,
            FilesTotal = total,
        });
    }

    // ---------------------------- Verbose log ----------------
    private void Log(string line)
    {
        // Copy workers log concurrently, so the shared list is only appended under _summaryLock.
        // The GUI report is raised outside the lock.
        lock (_summaryLock)
            _verboseLog.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}");
        ReportMessage(line);
    }

    // Records the FOLDER of every copied file (the directory containing the file, not the
    // file itself) in the shared folder set.
    private void TrackCopiedFolder(string sourceFilePath)
    {
        try
        {
            // For "C:\Data\a.txt" the folder "C:\Data" is recorded. A root path gives null and is
            // not recorded. The set ignores case, so "c:\data" counts once.
            var parent = Path.GetDirectoryName(sourceFilePath);
            if (!string.IsNullOrEmpty(parent))
                _copiedFolders.TryAdd(parent, 0);
        }
        catch
        {
            // Path.GetDirectoryName can throw ArgumentException on a path with invalid characters
            // - treat as a no-op.
        }
    }

    // ---------------------------- Finish + logs -------------------------------------
    private RunSummary Finish(BudgieBackupDocument doc, string destRoot, RunSummary summary, bool success)
    {
        // Record every still-unlistable folder so failure logs/email/StatsText can
        // tell the user exactly which folders' contents are not in the backup.
        if (summary.UnreadableDirectories.Count > 0)
        {
            summary.Warnings.Add(
                $"{summary.UnreadableDirectories.Count:#,##0} folder(s) could not be listed and their " +
                $"contents are NOT in this backup (full list in {_verboseLogName}). Usually an ACL " +
                "Windows will not let even an elevated backup read; if one of these is a folder you meant to back up, fix its permissions and run the backup again.");
        }
        // A cancelled run is never reported as a success, even if success was passed in.
        summary.Success = success && !summary.Cancelled;
        summary.Elapsed = _runWatch!.Elapsed;
        // Folder count is the number of distinct parent folders of copied files, not of the source
        // folders configured.
        summary.FoldersCopied = _copiedFolders.Count;
        var outcome = summary.Cancelled ? "CANCELLED" : summary.Success ? "SUCCESS" : "FAILED";
        Log($"Run finished: {outcome}");
        var opsSummary =
            $"RunBudgieBackupFile: Backup run {outcome}." + Environment.NewLine +
            $"- Backup Name: {doc.BackupName}" + Environment.NewLine +
            $"- Destination: {destRoot}" + Environment.NewLine +
            $"- Elapsed:     {summary.Elapsed:hh\\:mm\\:ss}" + Environment.NewLine +
            $"- Steps:       {_stepsDone} done, {_stepsSkipped} skipped, {_stepsWarned} warned, {_stepsFailed} failed" + Environment.NewLine +
            $"- All steps ran: {_allStepsRan}";
        // Each outcome has its own event ID (310 cancelled, 308 success, 309 failed) so the event
        // log can be filtered by result.
        if (summary.Cancelled)
            VerboseLog.WriteEventLog(opsSummary, EventLogEntryType.Warning, 310);
        else if (summary.Success)
            VerboseLog.WriteEventLog(opsSummary, EventLogEntryType.Information, 308);
        else
            VerboseLog.WriteEventLog(opsSummary, EventLogEntryType.Error, 309);
        // Only a run that never finished every step is cleaned up; a run that completed every
        // step but failed afterwards is left in place for inspection.
        if(!summary.Success && !_allStepsRan)
        {
            AbortCleanup(destRoot, summary, outcome);
        }
        else if (!summary.Success)
        {
            Log("The run completed every step but the result has problems - the backup has been LEFT IN PLACE so it can be inspected. See the validation section above before relying on it.");
        }
        // Final log write happens AFTER abort cleanup so the failed folder is what gets logged.
        WriteLogFiles(doc, destRoot, $"final - {outcome}");
        // The failure log is saved after the final log write, so it includes the cleanup lines.
        if (!summary.Success)
            SaveFailureLog(doc, destRoot, outcome);

        // Zip the logs into the backup folder LAST — after the final WriteLogFiles, so the
        // archived log contents are complete — and only on a successful run; the failure
        // path (SaveFailureLog) keeps the loose per-run logs.
        if (summary.Success)
            ArchiveLogFiles(doc, destRoot, summary);
        // Stats are built last so they reflect warnings added above and the final elapsed time.
        summary.StatsText = BuildStats(doc, summary);
        return summary;
    }
}
