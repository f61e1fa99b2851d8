/*
 * Runs one complete backup from a loaded backup document and returns a RunSummary. It first resets
 * every per-run field of this partial class, then snapshots each source volume with VSS where it
 * can, and then enumerates every copy source into CopyPlan objects before any step executes. After
 * that it walks the ticked steps in order, validates the destinations and builds the result
 * through Finish. The finally block closes any zip left open, releases the snapshots and rewrites
 * the destination's snapshot ledger. All progress, zip, snapshot and folder-tracking state lives
 * in instance fields shared with the class's other methods, so one instance should run only one
 * backup at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RunBudgieBackupFile
{
    public partial class BackupRunner
    {
        /// <summary>
        /// Every way out of this method returns through Finish, whether the run succeeds, a step
        /// stops it or it is cancelled. Cancellation surfaces as OperationCanceledException and is
        /// caught once, near the end. The progress sink and token are kept in fields for the whole
        /// run rather than passed to each helper.
        /// </summary>
        public async Task<RunSummary> RunAsync(BudgieBackupDocument doc, IProgress<RunnerProgress>? progress = null, CancellationToken token = default)
        {
            // These fields replace whatever a previous run left behind, so reusing the same
            // BackupRunner starts from a clean clock and a new progress target.
            _progress = progress;
            _token = token;
            // _runWatch times the whole run and supplies summary.Elapsed at the statistics step,
            // while the other two watches drive speed and throttled progress reporting.
            _runWatch = Stopwatch.StartNew();
            _speedWatch = Stopwatch.StartNew();
            _reportThrottle = Stopwatch.StartNew();
            _copiedBytesTotal = 0;
            // The three speed-window values are reset inside _speedLock, so code taking the same
            // lock never sees a window that is only half reset.
            lock (_speedLock)
            {
                _speedWindowStartMs = 0;
                _speedWindowStartBytes = 0;
                _speedLastMBps = 0;
            }
            _pauseEpoch = 0;   // fresh run, fresh clock
            _overallDone = 0;

            // The in-memory verbose log is emptied so the log file written at the log or compress
            // steps holds only this run.
            _verboseLog.Clear();
            // Fresh counters & flags for every run.
            _stepsDone = _stepsSkipped = _stepsFailed = _stepsWarned = 0;
            // An empty _zipPath means no zip exists yet. The secondary free-space check relies on
            // this and falls back to the source total when it is empty.
            _zipPath = "";
            // These lists record destination folders created during this run, along with files
            // still being written, so they must start empty.
            _createdDestFolders.Clear();
            _freshDestFolders.Clear();
            _partialDestFiles.Clear();
            _abortCleanupDone = false;
            // _currentBoostPercent is written with Volatile.Write so the reset is visible to
            // threads that read it without taking a lock.
            _currentWorkers = 1;
            Volatile.Write(ref _currentBoostPercent, 0);
            DiskMediaDetector.ResetCache();
            // This stays false unless the step loop runs to its end without an early return.
            _allStepsRan = false;
            // A null _directZip tells the first copy step in direct-to-zip mode that it must open
            // the archive; a left-over value would skip that open.
            _directZip = null;
            _directZipEntries = 0;
            _splitZip = false;
            _zipBasePath = "";
            _zipVerifyFailed = false;
            // Both compress paths fill _zipParts, and both secondary-location steps read it, so
            // stale parts from an earlier run must not remain.
            _zipParts.Clear();
            _excludedSrc.Clear();
            _corruptZipSrc.Clear();
            _excludedCount = 0;
            _plannedFileCount = 0;
            _stepAbortReason = null;
            // The finally block releases whatever is in _snapshots, so only snapshots taken by
            // this run may be in it.
            _snapshots.Clear();
            var summary = new RunSummary();

            // CancelCopies runs as soon as the token is cancelled, even in the middle of a copy.
            // The using declaration removes the registration when the method exits.
            using var reg = token.Register(CancelCopies);

            // Unknown steps are removed here, so the Unknown/default branch of the switch only
            // ever sees task types that this switch does not list. OrderBy is stable, which keeps
            // steps with equal Order in document order.
            var steps = doc.Steps.Where(s => s.TaskType != BackupTaskType.Unknown).OrderBy(s => s.Order).ToList();
            string destRoot = doc.DestinationRoot;
            _wantVerboseLog = steps.Any(st => st.TaskType == BackupTaskType.IncludeVerboseLog);
            _wantSystemLog = steps.Any(st => st.TaskType == BackupTaskType.IncludeSystemLog);
            // A name that sanitizes to nothing, such as one made only of illegal characters, falls
            // back to "BudgieBackup" so the log file names are never malformed.
            string sanitizedName = SanitizeFolderName(doc.BackupName);
            if (sanitizedName.Length == 0) sanitizedName = "BudgieBackup";
            // Both log names share this one timestamp, so the verbose and system logs of a run
            // pair up by name.
            string ts = DateTime.Now.ToString("yyyyMMddHHmmss");
            _verboseLogName = $"RunBudgieBackupFile-{sanitizedName}-Verbose-Log-{ts}.txt";
            _systemLogName = $"RunBudgieBackupFile-{sanitizedName}-System-Log-{ts}.txt";

            // ---- Step-indexed progress plumbing --------------------------
            _stepIndexCur = 0;
            _phaseIndexCur = 0;
            // Both searches return -1 when there are no copy steps, and the ternary on the next
            // line checks for that case.
            _firstCopyIdx = steps.FindIndex(s => s.TaskType is BackupTaskType.CopyFolder or BackupTaskType.CopyFile);
            _lastCopyIdx = steps.FindLastIndex(s => s.TaskType is BackupTaskType.CopyFolder or BackupTaskType.CopyFile);
            // The count is the steps after the last copy step plus one for the prepare phase. For
            // example, with 10 steps and copy steps at indices 3 to 5 it is 10 - 5 - 1 + 1 = 5;
            // with no copy steps it is steps.Count + 1.
            _postTotal = (_firstCopyIdx >= 0 ? steps.Count - _lastCopyIdx - 1 : steps.Count) + 1; // +1 for prepare
            // Direct-to-zip needs at least one copy step and a compress step. Without a compress
            // step, folders are copied as plain files.
            _zipDirectMode = _firstCopyIdx >= 0 && steps.Any(s => s.TaskType == BackupTaskType.CompressAfterBackup);
            // The && short-circuits, so DecideSplitZip runs only when the split-volumes option
            // step is present.
            _splitZip = steps.Any(s => s.TaskType == BackupTaskType.SplitZipVolumes) && DecideSplitZip(doc, steps);

            VerboseLog.WriteEventLog("RunBudgieBackupFile: Backup run STARTED." + Environment.NewLine
                + "- Backup Name: " + doc.BackupName + Environment.NewLine
                + "- Destination: " + destRoot + Environment.NewLine
                + "- Steps ticked: " + steps.Count + " of " +
                  doc.Steps.Count + Environment.NewLine
                + "- Direct-to-zip: " + _zipDirectMode + Environment.NewLine
                + "- Split zip:     " + _splitZip,
                EventLogEntryType.Information, 307);

            // The list is declared outside the try because the validation pass after the step loop
            // needs it.
            var plans = new List<CopyPlan>();

            // An OperationCanceledException from anywhere inside, including one rethrown by a
            // step, lands in the catch below. The finally then always releases the zip handle and
            // the snapshots.
            try
            {
                // ---- Clear prior staging + old snapshots -------------------------
                var swPrep = Stopwatch.StartNew();
                // Old debris at the destination is cleared before anything new is written there,
                // including this run's ledger.
                CleanupOrphanedDebris(destRoot);
                // A missing privilege does not stop the run. Its result is only logged and
                // reported, and ACL-restricted files may then fail one by one.
                BackupFileAccess.EnableBackupPrivilege();
                Log(BackupFileAccess.PrivilegeEnabled
                    ? "SeBackupPrivilege enabled - ACL-restricted files will be read with backup semantics."
                    : $"SeBackupPrivilege NOT available ({BackupFileAccess.EnableResult}) - " +
                      "ACL-restricted files may fail.");
                swPrep.Stop();
                ReportPrep(RunnerProgress.PrepStageKind.CleanupDone,
                    $"took {swPrep.ElapsedMilliseconds:#,##0} ms · " +
                    (BackupFileAccess.PrivilegeEnabled
                        ? "old staging folders and snapshots cleared · backup privilege enabled"
                        : "old staging folders and snapshots cleared · " +
                          $"backup privilege NOT available ({BackupFileAccess.EnableResult})"));

                // VSS freeze, BEFORE enumeration: read the scan, the
                // exclusion rules AND the copy through ONE frozen instant.
                // Best-effort - a source that cannot be snapshotted (network
                // path, non-NTFS, no VSS) falls back to live reads.
                var snapshotVolumes = steps
                    .Where(s => s.TaskType is BackupTaskType.CopyFolder or BackupTaskType.CopyFile)
                    .Select(s => s.GetCopyInfo())
                    .Where(c => c != null && !string.IsNullOrWhiteSpace(c!.Path))
                    .Select(c => VssSnapshot.VolumeOf(c!.Path.TrimEnd('\\')))
                    .Where(v => v.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                // The query is lazy and evaluated here. Distinct is case-insensitive, so several
                // steps on one volume share a single snapshot.
                foreach (string vol in snapshotVolumes)
                {
                    // UNC sources never get a snapshot, so their files are read live.
                    if (vol.StartsWith(@"\\")) // UNC network path - no VSS
                    {
                        Log($"VSS: {vol} is a network path - no shadow copy possible, using live reads.");
                        ReportPrep(RunnerProgress.PrepStageKind.VssSkipped, vol);
                        continue;
                    }
                    // Each volume has its own try, so one volume that cannot be snapshotted does
                    // not stop snapshots of the others.
                    try
                    {
                        ReportMessage($"Creating VSS snapshot of {vol}…");
                        ReportPrep(RunnerProgress.PrepStageKind.VssBegin, vol);
                        SetStepDetail($"Creating VSS snapshot of {vol}");
                        var swVss = Stopwatch.StartNew();
                        // Creating the snapshot can block for seconds, so it runs off the calling
                        // thread. The snapshot is only recorded in _snapshots after VssSnapshot.Create
                        // returns, so a failed create leaves nothing to release.
                        var snap = await Task.Run(() => VssSnapshot.Create(vol), token);
                        // Entries are keyed by volume. This dictionary is what the finally block
                        // walks to release snapshots.
                        _snapshots[vol] = snap;
                        // Immediately on disk: a crash right after this
                        // must not lose the ID the next run needs to release
                        // the snapshot. Best-effort - a ledger write failure
                        // never stops the backup.
                        try
                        {
                            // The ledger lives in the destination root, which may not exist yet
                            // this early in a first run.
                            Directory.CreateDirectory(destRoot);
                            // Each ledger line is "ShadowId|volume", the same format the finally
                            // block writes back for snapshots it could not release.
                            File.AppendAllText(
                                Path.Combine(destRoot, VssLedgerName),
                                snap.ShadowId + "|" + vol + Environment.NewLine);
                        }
                        catch (Exception le)
                        {
                            Log($"Could not write the VSS ledger: {le.Message}");
                        }
                        Log($"VSS snapshot of {vol} created in {swVss.Elapsed.TotalSeconds:0.0} s - " +
                            $"reading from the frozen point-in-time copy ({snap.DeviceObject}); " +
                            "in-use files can no longer block the backup.");
                        ReportPrep(RunnerProgress.PrepStageKind.VssDone,
                            $"{vol} - frozen point-in-time copy ready ({snap.DeviceObject})");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // No entry is added to _snapshots for this volume, so nothing is released
                        // for it later. Its sources keep their live paths.
                        Log($"VSS snapshot of {vol} FAILED - {ex.Message} - " +
                            "falling back to live-volume reads; in-use files on this volume may fail.");
                        // Event 311 records the fallback in the Windows event log as a warning,
                        // separate from the run's own log.
                        VerboseLog.WriteEventLog("RunBudgieBackupFile: VSS snapshot FAILED - falling back to live-volume " +
                            "reads, so in-use files on this volume may fail to copy." +
                            Environment.NewLine + $"- Volume: {vol}" +
                            Environment.NewLine + Environment.NewLine +
                            "Trace: " + Environment.NewLine + ex.Message,
                            EventLogEntryType.Warning, 311);
                        ReportPrep(RunnerProgress.PrepStageKind.VssFailed,
                            $"{vol} - {ex.Message} · falling back to live reads, in-use files may fail");
                    }
                }

                // ---- PREPARE: enumerate everything first --------------------------
                ReportMessage("Preparing - enumerating files…");
                ReportPrep(RunnerProgress.PrepStageKind.ScanBegin,
                    "counting files and sizes…");
                SetStepDetail("Preparing - enumerating files…");
                // The estimate from the document serves only as the denominator of the scan
                // progress; the real counts come from the enumeration below.
                long scanEstimate = ParseApproxCount(doc.ApproxNumFiles);
                long scannedSoFar = 0;
                ReportScanProgress(0, scanEstimate, "starting the scan…");
                // Names are compared case-insensitively, matching Windows paths. SingleFilesFolder
                // is reserved first when rooted single-file steps exist, so a folder step with
                // that same name is renamed to "<name>_2" instead of mixing into it.
                var folderNameCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                if (steps.Any(s => s.TaskType == BackupTaskType.CopyFile && s.IsCopyRooted()))
                    folderNameCounts[SingleFilesFolder] = 1;
                // These are the roots of the other copy steps, without trailing backslashes. They
                // are used to find folders nested inside a step's root that another step already
                // backs up. Rooted single-file steps are left out because they are not folders.
                var allRootsNorm = steps
                    .Where(s => s.IsCopyStep && !(s.TaskType == BackupTaskType.CopyFile && s.IsCopyRooted()))
                    .Select(s => s.GetCopyInfo()?.Path?.TrimEnd('\\') ?? "").Where(p => p.Length > 0).ToList();
                // This scan pass must finish before any step runs, because the free-space check
                // and overall progress depend on _overallTotal from it.
                foreach (var scanStep in steps.Where(s => s.IsCopyStep))
                {
                    var copyInfo = scanStep.GetCopyInfo();
                    // A copy step without copy info gets no plan, so the copy step finds none and
                    // is marked Skipped.
                    if (copyInfo == null) continue;
                    // Global rules and the step's own rules are compiled into one matcher, so
                    // either set can exclude a path.
                    var exclusionMatcher = BackupExclusionMatcher.Compile(
                        new IEnumerable<BackupExclusion>[] { doc.Exclusions, copyInfo.Exclusions });

                    if (scanStep.TaskType == BackupTaskType.CopyFile)
                    {
                        // A null plan means the single file is not backed up. Nothing is added,
                        // and its copy step later finds no plan and is Skipped.
                        var filePlan = BuildSingleFilePlan(scanStep, copyInfo, allRootsNorm, exclusionMatcher);
                        if (filePlan == null) continue;
                        plans.Add(filePlan);
                        token.ThrowIfCancellationRequested();
                        continue;
                    }

                    // SourceRoot keeps the real path without a trailing backslash; for example
                    // "C:\Users\" becomes "C:\Users" and a drive root "C:\" becomes "C:".
                    var plan = new CopyPlan { Step = scanStep, SourceRoot = copyInfo.Path.TrimEnd('\\') };
                    // ScanRoot is what gets read, and it may point into the VSS snapshot.
                    // SourceRoot stays the real path used for names, logs and exclusion rules.
                    plan.ScanRoot = TranslateToSnapshot(plan.SourceRoot, out bool viaSnapshot);
                    if (viaSnapshot)
                        Log($"“{plan.SourceRoot}” will be read via its VSS snapshot.");

                    // When the whole root matches a rule, the plan is still added with no files.
                    // The copy step therefore finds a plan and copies nothing instead of being
                    // marked Skipped.
                    if (!exclusionMatcher.IsEmpty && exclusionMatcher.IsExcluded(plan.SourceRoot, true))
                    {
                        Log($"“{plan.SourceRoot}” matches a backup exclusion rule (global or per-folder) - " +
                            "the WHOLE step is excluded; nothing will be copied from it.");
                        plans.Add(plan);
                        token.ThrowIfCancellationRequested();
                        continue;
                    }

                    // Two folders with the same name get a "_<n>" suffix so
                    // they never share one destination folder.
                    string folderName = Path.GetFileName(plan.SourceRoot);
                    // A drive root such as "C:" has no file name, so it becomes "Drive_C".
                    if (string.IsNullOrEmpty(folderName))
                        folderName = "Drive_" + plan.SourceRoot[0];
                    // A step's BackupType becomes a parent folder. For example, type "Documents"
                    // with folder "Work" gives "Documents\Work", and only that full name is
                    // checked for duplicates.
                    string typeFolder = SanitizeFolderName(scanStep.BackupType);
                    if (typeFolder.Length > 0)
                        folderName = typeFolder + "\\" + folderName;
                    // Counting works as follows: the first "Photos" is stored with count 1 and
                    // keeps its name, the second raises the count to 2 and becomes "Photos_2", and
                    // the third becomes "Photos_3".
                    if (folderNameCounts.TryGetValue(folderName, out int seen))
                    {
                        folderNameCounts[folderName] = seen + 1;
                        folderName = $"{folderName}_{seen + 1}";
                    }
                    else
                    {
                        folderNameCounts[folderName] = 1;
                    }
                    plan.DestFolderName = folderName;

                    // Nested roots that have their own step are skipped here.
                    var excludeScan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Take SourceRoot "D:\Data" and another root "D:\Data\Photos". The relative
                    // part "Photos" is joined to ScanRoot, because enumeration walks the snapshot
                    // path. The appended backslash keeps "D:\Data2" from counting as nested.
                    foreach (string otherRoot in allRootsNorm)
                    {
                        if (!otherRoot.Equals(plan.SourceRoot, StringComparison.OrdinalIgnoreCase)
                            && otherRoot.StartsWith(plan.SourceRoot + "\\", StringComparison.OrdinalIgnoreCase))
                        {
                            string rel = otherRoot.Substring(plan.SourceRoot.Length).TrimStart('\\');
                            excludeScan.Add(Path.Combine(plan.ScanRoot, rel).TrimEnd('\\'));
                            Log($"“{plan.SourceRoot}” will SKIP “{otherRoot}” - that folder is backed up by its own step.");
                        }
                    }

                    // This stays null when there are no rules, so no per-entry check is passed to
                    // the enumerator.
                    Func<string, bool, bool>? isExcluded = null;
                    if (!exclusionMatcher.IsEmpty)
                    {
                        string scanRoot = plan.ScanRoot;
                        string sourceRoot = plan.SourceRoot;
                        // Rules are written against real paths, so a scanned path under ScanRoot
                        // is mapped back under SourceRoot first. For example, ScanRoot +
                        // "\a\b.txt" is checked as SourceRoot + "\a\b.txt". Paths outside ScanRoot
                        // are checked unchanged.
                        isExcluded = (path, isDir) => exclusionMatcher.IsExcluded(
                            path.StartsWith(scanRoot, StringComparison.OrdinalIgnoreCase)
                                ? sourceRoot + path.Substring(scanRoot.Length)
                                : path,
                            isDir);
                    }

                    ReportMessage($"Preparing - scanning “{plan.SourceRoot}”…");
                    ReportPrep(RunnerProgress.PrepStageKind.ScanFolder, plan.SourceRoot);
                    SetStepDetail($"Preparing - scanning “{plan.SourceRoot}”…");
                    // examined counts the files of this root only. lastReportedAt is the count at
                    // the last progress report.
                    long examined = 0;
                    long lastReportedAt = 0;
                    // The enumeration runs on a pool thread and the plan is filled from there.
                    // Nothing reads it until the await returns.
                    await Task.Run(() =>
                    {
                        foreach (var f in EnumerateFilesSafe(plan.ScanRoot, token, excludeScan, isExcluded, plan,
                                     (path, ex) => summary.Warnings.Add($"Could not read \"{path}\": {ex.Message}")))
                        {
                            examined++;
                            long len = 0;
                            // A file whose length cannot be read is still listed, with 0 bytes, so
                            // it is copied but adds nothing to the totals.
                            try { len = f.Length; } catch { }
                            // The relative path is the part after ScanRoot. For example, ScanRoot
                            // "X:\Data" and file "X:\Data\a\b.txt" give "a\b.txt", so the snapshot
                            // prefix never reaches the destination layout.
                            plan.Files.Add((f.FullName,
                                f.FullName.Substring(plan.ScanRoot.TrimEnd('\\').Length).TrimStart('\\', '/'), len));
                            plan.TotalBytes += len;
                            // Progress is reported at most once per 1,000 files, for example at
                            // 1,000, 2,000 and so on, so huge folders do not flood the UI.
                            if (examined - lastReportedAt >= 1000)
                            {
                                lastReportedAt = examined;
                                ReportScanProgress(scannedSoFar + examined, scanEstimate,
                                    $"Preparing - scanning “{plan.SourceRoot}”…");
                            }
                        }
                    }, token);
                    // The running total across roots keeps the scan bar moving forward from one
                    // root to the next.
                    scannedSoFar += examined;
                    LogCloudSkipSummary(plan);
                    LogExclusionSkipSummary(plan);
                    string scanned = $"Preparing - “{plan.SourceRoot}”: {plan.Files.Count:#,##0} files, " +
                        $"{plan.TotalBytes / 1073741824.0:0.00} GB" +
                        (plan.CloudSkipped > 0
                            ? $" ({plan.CloudSkipped:#,##0} online-only file(s) skipped, not downloaded)"
                            : "") + ".";
                    ReportMessage(scanned);
                    SetStepDetail(scanned);
                    ReportScanProgress(scannedSoFar, scanEstimate, scanned);
                    plans.Add(plan);
                    token.ThrowIfCancellationRequested();
                }

                // This byte total is the basis of the destination free-space check and of overall
                // progress. The secondary-copy steps add their own bytes to it later.
                _overallTotal = plans.Sum(p => p.TotalBytes);
                _plannedFileCount = plans.Sum(p => (long)p.Files.Count);
                // The folder count in the message is all plans minus single-file plans, so
                // excluded whole roots still count as folders.
                int singleFilePlans = plans.Count(p => p.Step?.TaskType == BackupTaskType.CopyFile);
                string prepDone = $"Prepare complete - {plans.Sum(p => (long)p.Files.Count):#,##0} files " +
                    $"({_overallTotal / 1073741824.0:0.00} GB) in {plans.Count - singleFilePlans} folder(s)" +
                    (singleFilePlans > 0 ? $" plus {singleFilePlans:#,##0} individually chosen file(s)" : "") +
                    " - starting the backup steps…";
                ReportMessage(prepDone);
                ReportPrep(RunnerProgress.PrepStageKind.ScanDone,
                    $"{plans.Sum(p => (long)p.Files.Count):#,##0} files, {_overallTotal / 1073741824.0:0.00} GB " +
                    $"across {plans.Count} source(s)");
                SetStepDetail(prepDone);
                // Without a restore-point step the prepare phase ends here; otherwise it ends
                // after the restore-point attempt inside the loop.
                if (!steps.Any(s => s.TaskType == BackupTaskType.CreateRestorePoint))
                    ReportPrep(RunnerProgress.PrepStageKind.PrepFinished, "no restore-point step in this backup");

                // Inside the switch, continue moves straight to the next step and skips the
                // SetStep(Done) after it. break falls through to it, which marks the step Done.
                for (int i = 0; i < steps.Count; i++)
                {
                    var step = steps[i];
                    _stepIndexCur = i;
                    // Both indices are set before the pause and cancel checks so progress reports
                    // name the step about to run.
                    _phaseIndexCur = PhaseIndexOf(step, i);
                    token.ThrowIfCancellationRequested();
                    // The hold gate between STEPS - never mid-copy.
                    _pauseGate.Wait(token);
                    // A suppressed step is marked Skipped without running. In this loop it is
                    // neither an error nor a warning.
                    if (doc.IsStepSuppressed(step))
                    {
                        Log($"Step {step.Number} '{step.TaskName}' SKIPPED - this backup is not copying " +
                            "to a secondary location (BackupToSecondary is off in the backup file).");
                        SetStep(step, StepStatus.Skipped);
                        continue;
                    }
                    SetStep(step, StepStatus.Running);
                    try
                    {
                        switch (step.TaskType)
                        {
                            case BackupTaskType.Unknown:
                            // Unknown never arrives here because those steps were filtered out
                            // earlier. Other unlisted types are recorded in summary.Errors, which
                            // makes the final result unsuccessful.
                            default:
                                // A task type this runner was not built for: a silent drop of a step the
                                // user asked for is not acceptable - skip it AND leave a trace in the log file.
                                Log($"Step {step.Number} '{step.TaskName}' not recognised - SKIPPED");
                                summary.Errors.Add($"Step {step.Number} '{step.TaskName}' is not recognised by this version of " +
                                    "RunBudgieBackupFile, so it was SKIPPED - whatever it was meant to do has NOT been done. " +
                                    "Update RunBudgieBackupFile, or untick the step in CreateBudgieBackupFile and re-save the backup file.");
                                SetStep(step, StepStatus.Skipped);
                                // continue keeps the Skipped status instead of the Done set after
                                // the switch.
                                continue;

                            // These steps fall through to SetStep(Done). Their only visible effect
                            // in this loop is the log line showing the option's value.
                            case BackupTaskType.AutoDoNotShowValidationMessage:
                            case BackupTaskType.AutoStartBackup:
                            case BackupTaskType.AutoReplaceExistingBackup:
                            case BackupTaskType.PreventScreenSaverDuringBackup:
                            case BackupTaskType.SplitZipVolumes:
                            case BackupTaskType.PlaySoundsAfterBackup:
                            case BackupTaskType.ExitAfterBackup:
                            case BackupTaskType.ShutdownAfterBackup:
                                // The option toggles are SETTINGS, not actions: each is applied
                                // outside this step loop.
                                bool optOn = doc.OptionValueFor(step.TaskType) == true;
                                Log($"Step {step.Number} '{step.TaskName}' is a setting, not an action - " +
                                    $"{BudgieBackupDocument.OptionStepLabel(step.TaskType)}: " +
                                    $"{(optOn ? "ON" : "OFF")} (from the file header; applied outside the step loop).");
                                break;

                            // This step only logs here and is then marked Done.
                            case BackupTaskType.StartBackupMessageBox:
                                Log("Asking user to confirm start");
                                break;

                            case BackupTaskType.CreateRestorePoint:
                            {
                                // The timestamp makes each restore point's name unique per run of
                                // the same backup.
                                string rpName = $"Budgie Backup - {doc.BackupName} - {DateTime.Now:ddMMyyyyHHmmss}";
                                ReportPrep(RunnerProgress.PrepStageKind.RestorePointBegin,
                                    "asking Windows System Restore for a new point…");
                                (StepStatus Status, string Message) rpResult;
                                // When a UI hook is set it replaces the built-in call. It returns
                                // only true or false, so through the hook the outcome can be Done
                                // or Warning but never Skipped.
                                if (CreateRestorePointHook != null)
                                {
                                    bool created = await Task.Run(() => CreateRestorePointHook(rpName), token);
                                    rpResult = created
                                        ? (StepStatus.Done, $"Restore point '{rpName}' created (via UI hook).")
                                        : (StepStatus.Warning, "Restore point NOT created (via UI hook).");
                                }
                                else
                                {
                                    rpResult = await Task.Run(() => CreateWindowsRestorePoint(rpName), token);
                                }
                                Log($"Restore point: {rpResult.Message}");
                                // Skipped maps to RestorePointSkipped, Warning to
                                // RestorePointWarning, and anything else to RestorePointDone.
                                ReportPrep(
                                    rpResult.Status == StepStatus.Skipped
                                        ? RunnerProgress.PrepStageKind.RestorePointSkipped
                                        : rpResult.Status == StepStatus.Warning
                                            ? RunnerProgress.PrepStageKind.RestorePointWarning
                                            : RunnerProgress.PrepStageKind.RestorePointDone,
                                    rpResult.Message);
                                // PrepFinished is sent after every restore-point attempt, matching
                                // the earlier send for runs that have no such step.
                                ReportPrep(RunnerProgress.PrepStageKind.PrepFinished, "");
                                if (rpResult.Status == StepStatus.Skipped)
                                {
                                    SetStep(step, StepStatus.Skipped);
                                    continue;
                                }
                                // A warning goes into summary.Warnings, not Errors, so it does not
                                // make the run fail.
                                if (rpResult.Status == StepStatus.Warning)
                                {
                                    summary.Warnings.Add(rpResult.Message);
                                    SetStep(step, StepStatus.Warning);
                                    continue;
                                }
                                break;
                            }

                            case BackupTaskType.IncludeVerboseLog:
                            case BackupTaskType.IncludeSystemLog:
                                // Both log step types call the same writer. With both ticked it
                                // runs once for each step.
                                WriteLogFiles(doc, destRoot, $"created at step {step.Number}");
                                Log($"{step.TaskType} - file written to {destRoot}");
                                break;

                            case BackupTaskType.CheckBackupDestFreeSpace:
                            {
                                // Without a drive root the space cannot be checked. The whole run
                                // ends at once rather than risking a half-filled disk.
                                if (!TryGetDriveRoot(destRoot, out string driveRoot))
                                {
                                    SetStep(step, StepStatus.Failed);
                                    summary.Errors.Add($"Could not determine the destination drive for \"{destRoot}\" - free space was not checked.");
                                    return Finish(doc, destRoot, summary, success: false);
                                }
                                long free = new DriveInfo(driveRoot).AvailableFreeSpace;
                                // 5% safety margin over the measured source total.
                                long needed = (long)(_overallTotal * 1.05);
                                Log($"StorageCheck on {driveRoot} - {free / 1048576:#,##0} MB free, " +
                                    $"this backup needs ~{needed / 1048576:#,##0} MB");
                                if (free < needed)
                                {
                                    SetStep(step, StepStatus.Failed);
                                    summary.Errors.Add($"Not enough free space on {driveRoot}: {free / 1048576:#,##0} MB free, ~{needed / 1048576:#,##0} MB needed.");
                                    return Finish(doc, destRoot, summary, success: false);
                                }
                                break;
                            }

                            case BackupTaskType.CopyFolder:
                            case BackupTaskType.CopyFile:
                            {
                                // The plan is matched by reference to the step object. No plan
                                // means the scan skipped this step, so it is marked Skipped.
                                var plan = plans.FirstOrDefault(p => p.Step == step); if (plan == null) { SetStep(step, StepStatus.Skipped); continue; }
                                // DIRECT-TO-ZIP mode: copy the folder straight
                                // into the open output zip - ONE pass - and go
                                // no further for this folder.
                                if (_zipDirectMode)
                                {
                                    // The archive is opened lazily by the first copy step. Later
                                    // copy steps append to the same open archive.
                                    if (_directZip == null)
                                    {
                                        Directory.CreateDirectory(destRoot);
                                        // _zipBasePath is set before PrepareZipOutput and
                                        // OpenZipOutput run. _zipPath is read only after they
                                        // return, because they produce it.
                                        _zipBasePath = Path.Combine(destRoot, doc.BackupName);
                                        PrepareZipOutput();
                                        OpenZipOutput();
                                        summary.ZipPath = _zipPath;
                                        _directZipEntries = 0;
                                        Log(_splitZip
                                            ? "Direct-to-zip: streaming ONE archive across even " +
                                              $"{3.7109375:0.0} GB volumes, starting with " +
                                              $"{_zipPath} (7-Zip opens the .001 as one tree; FAT32-safe, no staged copies)"
                                            : $"Direct-to-zip: copying folders straight into {_zipPath} " +
                                              "(no staged copies)");
                                    }
                                    // break then marks the step Done. Nothing is written to the
                                    // destination folder for this plan.
                                    await CopyPlanToZipAsync(plan, doc.GetCompressionLevel(), step, summary);
                                    break;
                                }
                                string copyDestPath = Path.Combine(destRoot, plan.DestFolderName);
                                // Existence is checked before the copy, because afterwards the
                                // folder always exists.
                                bool copyDestPathNew = !Directory.Exists(copyDestPath);
                                await CopyPlanAsync(plan, copyDestPath, step, summary);
                                // If DestFolderName is empty, Path.Combine returns destRoot
                                // itself. The root is never recorded in either list.
                                if (copyDestPathNew
                                    && !string.Equals(copyDestPath.TrimEnd('\\'), destRoot.TrimEnd('\\'),
                                        StringComparison.OrdinalIgnoreCase))
                                    _freshDestFolders.Add(copyDestPath);
                                if (!string.Equals(copyDestPath.TrimEnd('\\'), destRoot.TrimEnd('\\'),
                                    StringComparison.OrdinalIgnoreCase))
                                    _createdDestFolders.Add(copyDestPath);
                                break;
                            }


                            case BackupTaskType.CompressAfterBackup:
                            {
                                // The logs are written before zipping, so both zip branches can
                                // include them.
                                WriteLogFiles(doc, destRoot, "snapshot taken at compress step");
                                // DIRECT mode: the folders were already
                                // copied straight into the open output zip
                                // at the folder steps - just close it.
                                if (_zipDirectMode && _directZip != null)
                                {
                                    // Each log file that exists is added at the archive root under
                                    // its own name. A failure on one is only logged and does not
                                    // stop the close.
                                    string[] logFiles = { _verboseLogName, _systemLogName };
                                    for (int li = 0; li < logFiles.Length; li++)
                                    {
                                        string lf = logFiles[li];
                                        string logFile = Path.Combine(destRoot, lf);
                                        if (!File.Exists(logFile)) continue;
                                        try
                                        {
                                            _directZip.CreateEntryFromFile(logFile, lf,
                                                doc.GetCompressionLevel());
                                            _directZipEntries++;
                                        }
                                        catch (Exception le)
                                        {
                                            Log($"Zip skipped {logFile}: {le.Message}");
                                        }
                                    }
                                    // The parts are copied into the summary only after the close,
                                    // when they are complete.
                                    CloseZipOutput(summary);
                                    summary.ZipPath = _zipPath;
                                    summary.ZipParts.AddRange(_zipParts);
                                    // Missing parts are left out and unreadable ones count as 0
                                    // bytes, so the size in the log never throws.
                                    long ztot = _zipParts.Where(File.Exists).Sum(f =>
                                    {
                                        try { return new FileInfo(f).Length; }
                                        catch { return 0L; }
                                    });
                                    Log($"Zip finalised: {_zipParts.Count} file(s), {ztot / 1048576.0:#,##0.0} MB, " +
                                        $"{_directZipEntries:#,##0} entries, " +
                                        $"compression {doc.GetCompressionLevelName()}" +
                                        (_splitZip && _zipParts.Count > 1
                                            ? " - even 3.8 GB volumes (7-Zip split, FAT32-safe)"
                                            : ""));
                                    // In this branch a failed verification only produces a log
                                    // line. There are no staged folders to keep.
                                    if (_zipVerifyFailed)
                                    {
                                        Log("Zip verification FAILED.");
                                    }
                                    break;
                                }
                                // In staged mode the zip is built from the already-copied folders
                                // in destRoot.
                                _zipBasePath = Path.Combine(destRoot, doc.BackupName);
                                PrepareZipOutput();
                                int zipped = await ZipFolderAsync(destRoot,
                                    doc.GetCompressionLevel(), step, summary);
                                summary.ZipPath = _zipPath;
                                summary.ZipParts.AddRange(_zipParts);
                                long tot = _zipParts.Where(File.Exists).Sum(f =>
                                {
                                    try { return new FileInfo(f).Length; }
                                    catch { return 0L; }
                                });
                                Log($"Zip created: {_zipParts.Count} file(s), {tot / 1048576.0:#,##0.0} MB, {zipped:#,##0} entries, " +
                                    $"compression {doc.GetCompressionLevelName()}" +
                                    (_splitZip && _zipParts.Count > 1
                                        ? " - even 3.8 GB volumes (7-Zip split, FAT32-safe)"
                                        : ""));
                                // The staged folders are deleted only after a zip that passed
                                // verification.
                                if (_zipVerifyFailed)
                                {
                                    // Verification failed: keep the copied folders so
                                    // a second backup is still possible.
                                    Log("Zip verification FAILED - staged folders kept in place.");
                                    summary.Errors.Add("Zip verification failed; copied folders were NOT deleted.");
                                }
                                else
                                {
                                    CleanupStagedFolders(destRoot);
                                }
                                break;
                            }

                            case BackupTaskType.CheckSecondaryBackupLocationFreeSpace:
                            {
                                // An unknown removable root fails only this step and the run goes
                                // on. A lack of space, below, ends the whole run.
                                string removable = doc.GetRemovableRoot();
                                if (removable.Length == 0)
                                {
                                    SetStep(step, StepStatus.Failed);
                                    summary.Errors.Add("Removable drive unknown.");
                                    continue;
                                }
                                long free = new DriveInfo(removable).AvailableFreeSpace;
                                // The needed size is chosen in order: the sum of existing zip
                                // parts, else the single zip's size, else the source total. For
                                // example, parts of 3.8 GB and 1 GB need 4.8 GB, which becomes
                                // 5.04 GB with the margin.
                                long needed = _zipParts.Count > 0
                                    ? _zipParts.Where(File.Exists).Sum(f => new FileInfo(f).Length)
                                    : _zipPath.Length > 0 && File.Exists(_zipPath)
                                        ? new FileInfo(_zipPath).Length
                                        : _overallTotal;
                                Log($"Removable check on {removable} - {free / 1048576:#,##0} MB free, " +
                                    $"need ~{needed / 1048576:#,##0} MB");
                                if (free < (long)(needed * 1.05))
                                {
                                    SetStep(step, StepStatus.Failed);
                                    summary.Errors.Add($"Not enough space on removable drive {removable}.");
                                    return Finish(doc, destRoot, summary, success: false);
                                }
                                break;
                            }

                            case BackupTaskType.CopyPrimaryBackupToSecondaryBackupLocation:
                            {
                                // With no secondary location set, "Budgie Backups" under the
                                // removable root is used.
                                string removableRoot = doc.GetRemovableRoot();
                                if (removableRoot.Length == 0)
                                {
                                    SetStep(step, StepStatus.Failed);
                                    summary.Errors.Add("Removable drive unknown.");
                                    continue;
                                }
                                string removableDest = string.IsNullOrWhiteSpace(doc.SecondaryBackupLocation)
                                    ? Path.Combine(removableRoot, "Budgie Backups")
                                    : doc.SecondaryBackupLocation.TrimEnd('\\');
                                // Zip parts are copied flat into removableDest under their own
                                // file names. The folder tree is not copied.
                                if (_zipParts.Count > 0 && _zipParts.Any(File.Exists))
                                {
                                    // Direct-to-zip with the secondary location: the
                                    // finished zip part(s) are copied out as they are.
                                    Directory.CreateDirectory(removableDest);
                                    // This plan only feeds progress reporting. Its DestFolderName
                                    // is the last segment of removableDest.
                                    var secplan = new CopyPlan
                                    {
                                        DestFolderName = Path.GetFileName(removableDest)
                                    };
                                    foreach (string part in _zipParts.Where(File.Exists))
                                    {
                                        long plen = 0;
                                        try { plen = new FileInfo(part).Length; } catch { }
                                        secplan.Files.Add((part, Path.GetFileName(part), plen));
                                        secplan.TotalBytes += plen;
                                    }
                                    // Adding to _overallTotal, and to _overallDone per chunk,
                                    // keeps overall progress correct while the secondary copy
                                    // runs.
                                    Interlocked.Add(ref _overallTotal, secplan.TotalBytes);
                                    long secDone = 0;
                                    long secFilesDone = 0;
                                    foreach (var (sourcePath, relativePath, _) in secplan.Files)
                                    {
                                        string destOut = Path.Combine(removableDest, relativePath);
                                        // The destination is registered as partial for the
                                        // duration of the copy and unregistered in finally,
                                        // whether the copy succeeds or throws.
                                        MarkPartial(destOut);
                                        try
                                        {
                                            // The callback receives the byte count of each chunk.
                                            // The counters are updated and a throttled progress
                                            // report may be sent.
                                            await CopyFileChunkedAsync(sourcePath, destOut, n =>
                                            {
                                                secDone += n;
                                                Interlocked.Add(ref _overallDone, n);
                                                MaybeReportCopy(step, secplan, relativePath, secFilesDone, secDone, force: false);
                                            });
                                        }
                                        finally { ClearPartial(destOut); }
                                        // A failed part throws out of this loop. This step type
                                        // then ends the run, so later parts are not attempted.
                                        secFilesDone++;
                                        summary.RemovableParts.Add(destOut);
                                    }
                                    // The forced final report makes the bar show the full total
                                    // even if the last throttled report was skipped.
                                    MaybeReportCopy(step, secplan, "", secFilesDone, secDone, force: true);
                                    summary.RemovableTarget = summary.RemovableParts.FirstOrDefault() ?? "";
                                    Log($"Removable copy complete: {summary.RemovableParts.Count} file(s) to {removableDest}");
                                    CopyLogFilesTo(destRoot, removableDest);
                                }
                                else
                                {
                                    // Without zip parts the whole destRoot tree is mirrored into
                                    // removableDest\BackupName. Here the enumeration runs on the
                                    // calling thread.
                                    var secplan = new CopyPlan
                                    {
                                        SourceRoot = destRoot,
                                        DestFolderName = doc.BackupName
                                    };
                                    foreach (var f in EnumerateFilesSafe(destRoot, token, null, null, null,
                                                 (path, ex) => summary.Warnings.Add($"Could not read \"{path}\": {ex.Message}")))
                                    {
                                        long flen = 0;
                                        try { flen = f.Length; } catch { }
                                        secplan.Files.Add((f.FullName,
                                            f.FullName.Substring(destRoot.TrimEnd('\\').Length).TrimStart('\\', '/'), flen));
                                        secplan.TotalBytes += flen;
                                    }
                                    Interlocked.Add(ref _overallTotal, secplan.TotalBytes);
                                    string secondaryBackupFolder = Path.Combine(removableDest, doc.BackupName);
                                    await CopyPlanAsync(secplan, secondaryBackupFolder, step, summary);
                                    summary.RemovableTarget = secondaryBackupFolder;
                                    CopyLogFilesTo(destRoot, secondaryBackupFolder);
                                }
                                break;
                            }

                            case BackupTaskType.EndStatisticsMessageBox:
                                // Elapsed is captured when this step runs, so later steps are not
                                // included in the time it reports.
                                summary.Elapsed = _runWatch.Elapsed;
                                summary.StatsText = BuildStats(doc, summary);
                                Log("Statistics prepared - full report is shown when the run ends.");
                                break;
                        }
                        // Only reached through break. Each continue above skips it and keeps that
                        // step's own status.
                        SetStep(step, StepStatus.Done);
                    }
                    catch (OperationCanceledException)
                    {
                        throw; // bubbles to outer handler -> run cancelled
                    }
                    catch (Exception ex)
                    {
                        Log($"Step {step.Number} {step.TaskName} FAILED: {ex.Message}");
                        // A StepAbortedException is logged but not added to summary.Errors here.
                        // Every other exception adds an error that makes the run unsuccessful.
                        if (ex is not StepAbortedException)
                            summary.Errors.Add($"Step {step.Number} ({step.TaskName}): {ex.Message}");
                        SetStep(step, StepStatus.Failed);
                        // A failure on a source copy or on the secondary copy ends the run
                        // immediately. Any other failing step is marked Failed and the loop goes
                        // on.
                        if (step.IsCopyStep ||
                            step.TaskType == BackupTaskType.CopyPrimaryBackupToSecondaryBackupLocation)
                            return Finish(doc, destRoot, summary, success: false);
                        // Non-copy steps just fail (red chip) and the run carries on.
                    }
                }

                // This is reached only when no step returned early.
                _allStepsRan = true;
                _stepIndexCur = steps.Count;
                // The index is placed past the last step and the phase set to 4, so progress shows
                // the post-step phase during validation.
                _phaseIndexCur = 4;

                // Validation runs on a pool thread and only when at least one copy plan exists.
                if (plans.Count > 0)
                {
                    ReportMessage("Validating backup - comparing source data against the destinations…");
                    summary.ValidationText = await Task.Run(() => VerifyDestinations(doc, plans, summary), token);
                    Log("Backup validation finished.");
                }

                // Only errors decide success. Warnings, including restore-point and
                // unreadable-file warnings, leave it true.
                return Finish(doc, destRoot, summary, success: summary.Errors.Count == 0);
            }
            catch (OperationCanceledException)
            {
                // Every cancellation path ends here, whether during the scan, a step or the pause
                // gate. Finish is called with success false.
                summary.Cancelled = true;
                Log("Backup cancelled by user");
                return Finish(doc, destRoot, summary, success: false);
            }
            finally
            {
                // Release VSS snapshots no matter how the run ended -
                // success, failure, cancel. A snapshot never deleted holds
                // copy-on-write space on the volume.
                if (_directZip != null)
                {
                    // This covers runs that end before the compress step closes the archive. A
                    // dispose failure is swallowed so the snapshot release below still runs.
                    // Finish has already been evaluated by the time this block runs.
                    try { _directZip.Dispose(); } catch { }
                    _directZip = null;
                }
                // TryDelete, NOT Delete: a snapshot that refuses to delete
                // must neither abort the OTHER volumes' releases nor vanish
                // from the books - its ID goes back to the run's ledger so
                // the next run can retry the release.
                var leaks = new List<VssSnapshot>();
                // Each snapshot is released on its own. A failure or exception on one only adds it
                // to leaks, and the rest are still tried.
                foreach (var snap in _snapshots.Values)
                {
                    bool released;
                    try { released = snap.TryDelete(); }
                    catch (Exception de)
                    {
                        released = false;
                        Log($"Could not delete VSS snapshot of {snap.Volume}: {de.Message}");
                    }
                    if (released)
                        Log($"VSS snapshot of {snap.Volume} deleted - copy-on-write space released.");
                    else
                    {
                        leaks.Add(snap);
                        Log($"VSS snapshot of {snap.Volume} could NOT be deleted (ID {snap.ShadowId}) - " +
                            "its copy-on-write space is still in use. Its ID has been kept in " +
                            $"\"{VssLedgerName}\" at the destination so the next run can retry it; " +
                            "to clear it by hand right now, run:  vssadmin delete shadows /shadow={" +
                            snap.ShadowId.Trim('{', '}') + "}");
                    }
                }
                // Once the list is cleared, a later run on this instance does not try to release
                // these snapshots again through this dictionary.
                _snapshots.Clear();
                // Rewrite the destination's pending-release ledger to
                // EXACTLY the IDs still standing (or remove it when
                // every snapshot is gone). Best-effort - never fails the run.
                try
                {
                    // The ledger is only touched if it exists. If writing it failed during the
                    // snapshot step, an unreleased snapshot is reported only in the log.
                    string ledgerPath = Path.Combine(destRoot, VssLedgerName);
                    if (File.Exists(ledgerPath))
                    {
                        if (leaks.Count == 0)
                            File.Delete(ledgerPath);
                        else
                        {
                            var keep = leaks.Select(l => l.ShadowId + "|" + l.Volume + Environment.NewLine);
                            // The file is overwritten so it holds exactly the unreleased
                            // snapshots, in the same "ShadowId|volume" line format used when each
                            // snapshot was taken.
                            File.WriteAllText(ledgerPath, string.Concat(keep));
                            Log($"VSS ledger kept with {leaks.Count} unconfirmed snapshot(s) - " +
                                "the next run to this destination will try again to release them.");
                        }
                    }
                }
                catch (Exception le)
                {
                    // A ledger problem is only logged; it never changes the result Finish already
                    // produced.
                    Log($"Could not update the VSS ledger: {le.Message}");
                }
            }
        }
    }
}
