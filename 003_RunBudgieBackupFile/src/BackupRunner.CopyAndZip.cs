/*
 * Copies, zips and cleans up the files a backup run has planned, and writes the run's logs to the
 * destination. There are two ways to copy. CopyPlanAsync stages files into destination folders,
 * with several workers taking files from one shared queue, and ZipFolderAsync later zips what was
 * staged. CopyPlanToZipAsync instead streams files one by one into the open output zip. Every copy
 * loop waits on the shared pause gate and the run token before each file. The output zip is used
 * in a set order: PrepareZipOutput, OpenZipOutput, the entries, then CloseZipOutput, which reopens
 * the archive to check it. A failed run calls AbortCleanup, which deletes whatever is listed in
 * _partialDestFiles, _zipParts and _freshDestFolders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RunBudgieBackupFile
{
    public partial class BackupRunner
    {
        // ---------------------------- Run-scoped state (copy, zip, cleanup) ----------------
        private CancellationToken _token;
        /// <summary>
        /// The system log's file name at the destination, used by WriteLogFiles, CopyLogFilesTo and
        /// ArchiveLogFiles.
        /// </summary>
        private string _systemLogName = "";
        /// <summary>
        /// WriteLogFiles does nothing when both flags are false.
        /// </summary>
        private bool _wantVerboseLog, _wantSystemLog;
        /// <summary>
        /// Starts set, meaning not paused. Wait blocks while it is reset. Pause resets it; Resume
        /// and CancelCopies set it again.
        /// </summary>
        private readonly ManualResetEventSlim _pauseGate = new ManualResetEventSlim(true);
        /// <summary>
        /// Counts only real changes from running to paused, because Pause returns early when the
        /// run is already paused.
        /// </summary>
        private long _pauseEpoch;                    // pauses in this run
        /// <summary>
        /// When this is not null, AbortCleanup disposes it before deleting the zip's files.
        /// </summary>
        private ZipArchive? _directZip;              // the open output zip (direct-to-zip mode)
        /// <summary>
        /// Counts each CreateEntry call, including entries that end up incomplete. CloseZipOutput
        /// compares this count with the entries the reopened archive lists.
        /// </summary>
        private long _directZipEntries;
        /// <summary>
        /// Chosen by DecideSplitZip. When set, OpenZipOutput writes through a SplitVolumeStream
        /// instead of a single FileStream.
        /// </summary>
        private bool _splitZip;                      // write 7-Zip style .zip.001, .002 … volumes
        /// <summary>
        /// ZipFolderAsync also uses this name to skip the backup zip and its volumes when it
        /// gathers files at the destination.
        /// </summary>
        private string _zipBasePath = "";            // destination + backup name, no extension
        /// <summary>
        /// PrepareZipOutput sets this to Name.zip, or to Name.zip.001 for a split zip.
        /// </summary>
        private string _zipPath = "";                // the zip, or its first volume
        /// <summary>
        /// Set by CloseZipOutput when the entry counts differ or the archive cannot be reopened.
        /// PrepareZipOutput clears it.
        /// </summary>
        private bool _zipVerifyFailed;
        /// <summary>
        /// Every file the output zip occupies. The split stream's callback adds each volume under a
        /// lock on the list. CloseZipOutput reads the list to verify the zip, and AbortCleanup
        /// reads it to delete the zip.
        /// </summary>
        private readonly List<string> _zipParts = new List<string>();
        /// <summary>
        /// Cleared by CleanupStagedFolders after it deletes these folders.
        /// </summary>
        private readonly List<string> _createdDestFolders = new List<string>();   // staged copies, removed once zipped
        /// <summary>
        /// AbortCleanup deletes each of these folders recursively when a run does not finish.
        /// </summary>
        private readonly List<string> _freshDestFolders = new List<string>();     // folders this run created
        /// <summary>
        /// Used as a thread-safe set, since parallel workers add and remove paths; the byte value
        /// is never read. Paths are compared ignoring case.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _partialDestFiles = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Makes AbortCleanup run at most once per runner.
        /// </summary>
        private bool _abortCleanupDone;
        /// <summary>
        /// Files that could not be opened or read. Both copy paths add to this set under
        /// _summaryLock.
        /// </summary>
        private readonly HashSet<string> _excludedSrc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // unreadable, left out
        /// <summary>
        /// Also added to _excludedSrc. These files have a zip entry under their name that holds
        /// only part of the data.
        /// </summary>
        private readonly HashSet<string> _corruptZipSrc = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // partly written into the zip
        /// <summary>
        /// Incremented under _summaryLock when a file cannot be read. In the streaming path this
        /// happens only when the file fails to open, not when it fails partway through.
        /// </summary>
        private long _excludedCount;
        private long _plannedFileCount;
        private string? _stepAbortReason;

        /// <summary>The snapshots a run could not release, kept at the destination for the next run.</summary>
        private const string VssLedgerName = "RunBudgieBackupFile-VSS-Pending.txt";
        /// <summary>The folder individually chosen files are copied into.</summary>
        private const string SingleFilesFolder = "Files";
        /// <summary>Split volumes are 3,800 MiB (3.7109375 GiB): under FAT32's 4 GB file limit.</summary>
        private const long SplitVolumeBytes = 3800L * 1024 * 1024;
        /// <summary>
        /// 1 MiB. Used both as the copy buffer size and as the internal buffer of every FileStream
        /// opened here.
        /// </summary>
        private const int CopyBufferBytes = 1024 * 1024;

        /// <summary>When set, creates the restore point instead of the built-in WMI path (true = created).</summary>
        public Func<string, bool>? CreateRestorePointHook { get; set; }

        /// <summary>The most files copied at the same time (the window's Copy speed tier).</summary>
        public int SpeedBoostMaxWorkers { get; set; } = 1;

        /// <summary>
        /// True from Pause until Resume or a cancel sets the gate again.
        /// </summary>
        public bool IsPaused => !_pauseGate.IsSet;

        /// <summary>The debug log's name for this run, paired with its verbose and system logs; null before a run.</summary>
        public string? DebugLogFileName =>
            _verboseLogName.Length > 0 ? _verboseLogName.Replace("-Verbose-Log-", "-System-Debug-Log-") : null;

        /// <summary>Hold the run: the file being copied finishes, then the run waits for Resume.</summary>
        public void Pause()
        {
            // A second Pause while already paused returns here, so it neither bumps the count nor
            // logs again. Copy loops check the gate only before each file, so a file already being
            // copied runs to its end.
            if (!_pauseGate.IsSet) return;
            _pauseEpoch++;
            _pauseGate.Reset();
            Log("Backup PAUSED by the user.");
        }

        /// <summary>
        /// Has no effect unless the run is paused.
        /// </summary>
        public void Resume()
        {
            if (_pauseGate.IsSet) return;
            _pauseGate.Set();
            Log("Backup RESUMED.");
        }

        /// <summary>Registered on the run's token: a cancel also releases a paused run so it can end.</summary>
        private void CancelCopies()
        {
            // Wait(_token) already throws once the token is cancelled. Setting the gate as well
            // leaves IsPaused false after a cancel.
            Log("Cancel requested - stopping the copies in flight.");
            _pauseGate.Set();
        }

        // ---------------------------- Planning -------------------------------------
        private static bool TryGetDriveRoot(string path, out string root)
        {
            // GetPathRoot can throw on an invalid path or return null. Both cases end as "" and a
            // false result. For example, "D:\Backups" gives "D:\", while a relative "Backups"
            // gives "" and false.
            root = "";
            try { root = Path.GetPathRoot(path) ?? ""; } catch { }
            return root.Length > 0;
        }

        /// <summary>The live path rewritten onto its volume's VSS snapshot, when there is one.</summary>
        private string TranslateToSnapshot(string path, out bool viaSnapshot)
        {
            // The live path is returned unchanged when its volume has no entry in _snapshots.
            viaSnapshot = false;
            string vol = VssSnapshot.VolumeOf(path);
            if (vol.Length == 0 || !_snapshots.TryGetValue(vol, out var snap)) return path;
            try
            {
                // The flag is set before TranslatePath runs, so the catch must set it back to
                // false when the translation is refused.
                viaSnapshot = true;
                return snap.TranslatePath(path);
            }
            catch (ArgumentException)
            {
                viaSnapshot = false;
                return path;
            }
        }

        /// <summary>
        /// The plan of one individually chosen file, or null when it is excluded, missing, or already
        /// inside a folder another step copies.
        /// </summary>
        private CopyPlan? BuildSingleFilePlan(BudgieBackupStep step, CopyFolderInfo copyInfo, List<string> allRootsNorm,
            BackupExclusionMatcher.Compiled matcher)
        {
            // The exclusion check passes false for "is folder", so only file rules apply.
            string file = copyInfo.Path;
            if (!matcher.IsEmpty && matcher.IsExcluded(file, false))
            {
                Log($"“{file}” matches a backup exclusion rule - the file is not copied.");
                return null;
            }
            // Adding a separator before comparing stops a sibling from matching. With root
            // "C:\Data", the file "C:\Data2\a.txt" is not treated as inside it, but
            // "C:\Data\a.txt" is. Both separator characters are tried.
            string? inside = allRootsNorm.FirstOrDefault(r => file.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase)
                                                           || file.StartsWith(r + "/", StringComparison.OrdinalIgnoreCase));
            if (inside != null)
            {
                Log($"“{file}” is inside “{inside}”, which another step backs up - not copied twice.");
                return null;
            }
            // The size is read from the snapshot copy when one exists, so it matches what will
            // actually be copied.
            string scanPath = TranslateToSnapshot(file, out _);
            long len;
            try { len = new FileInfo(scanPath).Length; }
            catch (Exception ex)
            {
                Log($"“{file}” cannot be read ({ex.Message}) - not copied.");
                return null;
            }
            var plan = new CopyPlan
            {
                Step = step,
                SourceRoot = Path.GetDirectoryName(file) ?? "",
                ScanRoot = Path.GetDirectoryName(scanPath) ?? "",
                IsSingleFile = true,
                DestFolderName = step.IsCopyRooted() ? SingleFilesFolder : SanitizeFolderName(step.BackupType),
                TotalBytes = len,
            };
            // The copy source is the snapshot path, while the relative destination is just the
            // file name. A single-file plan therefore copies to DestFolder\name.
            plan.Files.Add((scanPath, Path.GetFileName(file), len));
            return plan;
        }

        /// <summary>
        /// Every file under <paramref name="root"/>, depth first, skipping the folders in
        /// <paramref name="skipDirs"/>, what the exclusion rules exclude and online-only cloud files.
        /// A folder that cannot be listed is reported through <paramref name="onError"/> and left out.
        /// </summary>
        private IEnumerable<FileInfo> EnumerateFilesSafe(string root, CancellationToken token, HashSet<string>? skipDirs,
            Func<string, bool, bool>? isExcluded, CopyPlan? plan, Action<string, Exception> onError)
        {
            // Uses an explicit stack, not recursion, so a deep folder tree cannot overflow the
            // call stack. The token is checked once per folder.
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(root));
            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var dir = pending.Pop();
                FileSystemInfo[] entries;
                // Entries are sorted by name, ignoring case, so the order is the same from run to
                // run. Only listing errors are caught; the folder is reported through onError and
                // skipped, and the walk goes on.
                try { entries = dir.GetFileSystemInfos().OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToArray(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    onError(dir.FullName, ex);
                    continue;
                }
                // Subfolders are pushed in reverse so they are popped in ascending order. A, B and
                // C are pushed as C, B, A, so A comes off first. A folder's own files are yielded
                // before any of its subfolders is visited.
                foreach (var sub in entries.OfType<DirectoryInfo>().Reverse())
                {
                    // Compares the full path with trailing separators trimmed, so skipDirs must
                    // hold trimmed paths. Folders skipped this way are not counted in
                    // ExclusionSkipped.
                    if (skipDirs != null && skipDirs.Contains(sub.FullName.TrimEnd('\\', '/'))) continue;
                    if (isExcluded != null && isExcluded(sub.FullName, true))
                    {
                        // An excluded folder counts once, no matter how many files it holds.
                        if (plan != null) plan.ExclusionSkipped++;
                        continue;
                    }
                    pending.Push(sub);
                }
                foreach (var f in entries.OfType<FileInfo>())
                {
                    if (isExcluded != null && isExcluded(f.FullName, false))
                    {
                        if (plan != null) plan.ExclusionSkipped++;
                        continue;
                    }
                    // Online-only (Files On-Demand) files would be downloaded by reading them.
                    if (plan != null && ((int)f.Attributes & (FileAttributeRecallOnDataAccess | FileAttributeRecallOnOpen | (int)FileAttributes.Offline)) != 0)
                    {
                        // Each plan logs at most MaxCloudSkipLinesPerFolder names. The count and
                        // byte total keep growing past that limit for the summary.
                        if (plan.CloudSkipped < MaxCloudSkipLinesPerFolder)
                            Log($"Skipped online-only file (not downloaded): {f.FullName}");
                        plan.CloudSkipped++;
                        // If the length cannot be read, the file is still counted but adds no
                        // bytes.
                        try { plan.CloudSkippedBytes += f.Length; } catch { }
                        continue;
                    }
                    yield return f;
                }
            }
        }

        /// <summary>
        /// The Windows recall-on-open and recall-on-data-access attribute bits. They are tested
        /// together with FileAttributes.Offline.
        /// </summary>
        private const int FileAttributeRecallOnOpen = 0x40000, FileAttributeRecallOnDataAccess = 0x400000;

        private void LogCloudSkipSummary(CopyPlan plan)
        {
            if (plan.CloudSkipped == 0) return;
            // Bytes are divided by 1,048,576, so 5,242,880 bytes shows as "5.0 MB". The tail
            // saying the first names are listed above is added only when more files were skipped
            // than were logged.
            Log($"“{plan.SourceRoot}”: {plan.CloudSkipped:#,##0} online-only file(s) " +
                $"({plan.CloudSkippedBytes / 1048576.0:#,##0.0} MB) skipped, not downloaded" +
                (plan.CloudSkipped > MaxCloudSkipLinesPerFolder ? $" - the first {MaxCloudSkipLinesPerFolder} are named above." : "."));
        }

        private void LogExclusionSkipSummary(CopyPlan plan)
        {
            if (plan.ExclusionSkipped > 0)
                Log($"“{plan.SourceRoot}”: {plan.ExclusionSkipped:#,##0} file(s)/folder(s) skipped by the backup exclusion rules.");
        }

        // ---------------------------- Copying ---------------------------------------
        private void MarkPartial(string path) => _partialDestFiles[path] = 0;

        /// <summary>
        /// Removing a path that is not listed does nothing.
        /// </summary>
        private void ClearPartial(string path) => _partialDestFiles.TryRemove(path, out _);

        /// <summary>Copies one file in chunks, reporting each chunk; the copy keeps the source's time stamp.</summary>
        private async Task CopyFileChunkedAsync(string source, string dest, Action<long> onBytes)
        {
            // Creates the folders the relative path needs, since nested paths reach here straight
            // from the plan.
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            var buffer = new byte[CopyBufferBytes];
            // The source is shared for read, write and delete, so files other programs hold open
            // can still be read. The destination is opened with FileMode.Create, which overwrites
            // a file left by an earlier attempt.
            using (var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, CopyBufferBytes, true))
            using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, CopyBufferBytes, true))
            {
                int n;
                // The token is passed to each read and write, so a cancel stops a large file
                // partway through instead of after it.
                while ((n = await src.ReadAsync(buffer, 0, buffer.Length, _token).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buffer, 0, n, _token).ConfigureAwait(false);
                    // The run-wide byte total is updated per chunk with Interlocked, because
                    // several workers add to it at once.
                    Interlocked.Add(ref _copiedBytesTotal, n);
                    onBytes(n);
                }
            }
            // The time stamp is set after both streams are closed, so no final flush can change it
            // afterwards. A failure here is ignored and the copy is kept.
            try { File.SetLastWriteTimeUtc(dest, File.GetLastWriteTimeUtc(source)); } catch { }
        }

        /// <summary>
        /// Copies a plan's files under <paramref name="destPath"/>, with up to SpeedBoostMaxWorkers at
        /// once. A file that cannot be read is left out and listed (ExcludedFiles); a cancel leaves the
        /// file in flight marked partial for the cleanup.
        /// </summary>
        private async Task CopyPlanAsync(CopyPlan plan, string destPath, BudgieBackupStep step, RunSummary summary)
        {
            // Every worker takes files from this one queue until it is empty, so no file is handed
            // out twice.
            Directory.CreateDirectory(destPath);
            var queue = new ConcurrentQueue<(string Src, string Rel, long Size)>(plan.Files);
            // Worker count is at least 1 and at most the number of files. With
            // SpeedBoostMaxWorkers 4 and 2 files, 2 workers start. With 0 files, 1 worker starts
            // and finds the queue already empty.
            int workers = Math.Max(1, Math.Min(SpeedBoostMaxWorkers, plan.Files.Count));
            _currentWorkers = workers;
            long stepDone = 0, filesDone = 0;
            // Only a source step's own files count as copied; the secondary copy repeats them.
            bool countFiles = plan.Step != null;

            async Task Worker()
            {
                while (queue.TryDequeue(out var item))
                {
                    // Cancel and pause are checked between files, never within one.
                    _token.ThrowIfCancellationRequested();
                    _pauseGate.Wait(_token);
                    string dest = Path.Combine(destPath, item.Rel);
                    // The file is marked before copying starts. If the copy is cancelled, the path
                    // stays listed for AbortCleanup to delete.
                    MarkPartial(dest);
                    try
                    {
                        await CopyFileChunkedAsync(item.Src, dest, n =>
                        {
                            // stepDone and filesDone are shared by the workers, so they are
                            // changed and read only through Interlocked.
                            long done = Interlocked.Add(ref stepDone, n);
                            Interlocked.Add(ref _overallDone, n);
                            MaybeReportCopy(step, plan, item.Rel, Interlocked.Read(ref filesDone), done);
                        });
                        ClearPartial(dest);
                        if (countFiles)
                        {
                            lock (_summaryLock)
                            {
                                summary.FilesCopied++;
                                summary.BytesCopied += item.Size;
                            }
                            // Counts and folder tracking are updated only after the file finished
                            // without error.
                            TrackCopiedFolder(item.Src);
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && !_token.IsCancellationRequested)
                    {
                        // Removes the half-written copy so that only complete files stay at the
                        // destination.
                        try { File.Delete(dest); } catch { }
                        ClearPartial(dest);
                        lock (_summaryLock)
                        {
                            _excludedSrc.Add(item.Src);
                            summary.ExcludedFiles.Add(item.Src);
                            _excludedCount++;
                        }
                        Log($"EXCLUDED (could not be read): {item.Src} - {ex.Message}");
                    }
                    // Files that were left out still count as done, so the file progress reaches
                    // the plan's total.
                    Interlocked.Increment(ref filesDone);
                }
            }

            // Awaiting WhenAll rethrows a worker's exception, such as a cancel, to the caller.
            await Task.WhenAll(Enumerable.Range(0, workers).Select(_ => Task.Run(Worker)));
            // Set back to 1 so that later single-stream work reports one worker.
            _currentWorkers = 1;
            // force makes a final progress report even when a throttled one was just sent.
            MaybeReportCopy(step, plan, "", filesDone, stepDone, force: true);
            Log($"Copied “{plan.DisplaySource}” to {destPath}: {filesDone:#,##0} file(s), {stepDone / 1048576.0:#,##0.0} MB.");
        }

        // ---------------------------- Zip ------------------------------------------
        /// <summary>Split when the file forces it, or when the destination drive is FAT32 (4 GB file limit).</summary>
        private bool DecideSplitZip(BudgieBackupDocument doc, List<BudgieBackupStep> steps)
        {
            // The flag in the file wins over the drive check.
            if (doc.ForceSplitZipUnder4GB)
            {
                Log("Zip: split into 3.8 GB volumes - forced by the backup file (ForceSplitZipUnder4GB).");
                return true;
            }
            try
            {
                // DriveFormat "FAT32" or "FAT" starts with "FAT" and splits the zip. "exFAT" and
                // "NTFS" do not. When no drive root can be found, the result is one archive with
                // no log line.
                if (TryGetDriveRoot(doc.DestinationRoot, out string root)
                    && new DriveInfo(root).DriveFormat.StartsWith("FAT", StringComparison.OrdinalIgnoreCase))
                {
                    Log($"Zip: split into 3.8 GB volumes - {root} is a FAT drive, which cannot hold a file over 4 GB.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // For example, a drive that is not ready makes DriveFormat throw, and the backup
                // falls back to one unsplit archive.
                Log($"Zip: could not read the destination drive's format ({ex.Message}) - writing one archive.");
            }
            return false;
        }

        /// <summary>Names the output (Name.zip or Name.zip.001) and clears what a previous attempt of this run left.</summary>
        private void PrepareZipOutput()
        {
            // Cleared so that verification and AbortCleanup see only this attempt's files.
            _zipParts.Clear();
            _zipVerifyFailed = false;
            // SplitVolumeStream names its volumes base + ".zip" + ".001", so this first-volume
            // name matches the file it will create.
            _zipPath = _splitZip ? _zipBasePath + ".zip.001" : _zipBasePath + ".zip";
            Directory.CreateDirectory(Path.GetDirectoryName(_zipBasePath)!);
        }

        private void OpenZipOutput()
        {
            // Volumes join _zipParts only as the stream creates them. The single-file case adds
            // its one path right away.
            Stream output = _splitZip
                ? new SplitVolumeStream(_zipBasePath + ".zip", SplitVolumeBytes, part => { lock (_zipParts) _zipParts.Add(part); })
                : new FileStream(_zipPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, CopyBufferBytes);
            if (!_splitZip) _zipParts.Add(_zipPath);
            // leaveOpen is false, so disposing the archive also closes the file or the last
            // volume.
            _directZip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: false);
        }

        /// <summary>Writes the zip's directory, then reopens it and checks every entry is there.</summary>
        private void CloseZipOutput(RunSummary summary)
        {
            // Disposing the archive writes the zip's central directory; until then the archive
            // cannot be read.
            _directZip?.Dispose();
            _directZip = null;
            try
            {
                // Reads the zip back from the same parts it was written to, so a missing or short
                // volume shows up here as an error.
                using var check = OpenBackupArchiveForRead(_zipParts);
                long entries = check.Entries.Count;
                // Entries that hold only part of a file still count on both sides, so a partial
                // file alone does not cause a mismatch.
                if (entries != _directZipEntries)
                {
                    _zipVerifyFailed = true;
                    Log($"Zip verification: the archive lists {entries:#,##0} entries, {_directZipEntries:#,##0} were written.");
                }
                else
                    Log($"Zip verification: the archive reopens and lists all {entries:#,##0} entries.");
            }
            catch (Exception ex)
            {
                _zipVerifyFailed = true;
                // Only a failure to reopen is added to summary.Errors; a count mismatch is only
                // logged and flagged.
                summary.Errors.Add("The backup zip could not be reopened to verify it: " + ex.Message);
                Log("Zip verification: the archive could not be reopened - " + ex.Message);
            }
        }

        /// <summary>The backup's zip for reading - one file, or the split volumes read as one.</summary>
        private static ZipArchive OpenBackupArchiveForRead(List<string> parts)
        {
            // One part is read directly, even a split zip that needed only its .001 volume.
            // Several parts are joined by SplitVolumeStream.
            Stream input = parts.Count == 1
                ? new FileStream(parts[0], FileMode.Open, FileAccess.Read, FileShare.Read)
                : new SplitVolumeStream(parts);
            return new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: false);
        }

        /// <summary>Streams one copy step's files straight into the open output zip.</summary>
        private async Task CopyPlanToZipAsync(CopyPlan plan, CompressionLevel level, BudgieBackupStep step, RunSummary summary)
        {
            // Files are written one at a time, because a ZipArchive accepts one open entry at a
            // time.
            var buffer = new byte[CopyBufferBytes];
            long stepDone = 0, filesDone = 0;
            foreach (var (src, rel, size) in plan.Files)
            {
                _token.ThrowIfCancellationRequested();
                _pauseGate.Wait(_token);
                string entryName = plan.ZipEntryName(rel);
                FileStream input;
                // The source is opened before the entry is created, so a file that cannot be
                // opened leaves no entry in the zip.
                try { input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, CopyBufferBytes, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    lock (_summaryLock)
                    {
                        _excludedSrc.Add(src);
                        summary.ExcludedFiles.Add(src);
                        _excludedCount++;
                    }
                    Log($"EXCLUDED (could not be read): {src} - {ex.Message}");
                    filesDone++;
                    continue;
                }
                long written = 0;
                using (input)
                {
                    var entry = _directZip!.CreateEntry(entryName, level);
                    // ZipArchiveEntry keeps local time, so the local last-write time is used. A
                    // failure keeps the default stamp.
                    try { entry.LastWriteTime = File.GetLastWriteTime(src); } catch { }
                    // Counted as soon as the entry exists, before any data is written.
                    _directZipEntries++;
                    try
                    {
                        using var output = entry.Open();
                        int n;
                        while ((n = await input.ReadAsync(buffer, 0, buffer.Length, _token).ConfigureAwait(false)) > 0)
                        {
                            // Written synchronously, so an entry is filled in the same order as
                            // the reads.
                            output.Write(buffer, 0, n);
                            written += n;
                            stepDone += n;
                            Interlocked.Add(ref _copiedBytesTotal, n);
                            Interlocked.Add(ref _overallDone, n);
                            // filesDone does not yet include the current file while its bytes are
                            // reported.
                            MaybeReportCopy(step, plan, rel, filesDone, stepDone);
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // The entry exists under its name but holds only part of the file.
                        lock (_summaryLock)
                        {
                            _excludedSrc.Add(src);
                            _corruptZipSrc.Add(src);
                            summary.ExcludedFiles.Add(src);
                            summary.CorruptZipEntries.Add(entryName);
                        }
                        Log($"Zip entry INCOMPLETE: {entryName} - the source failed after {written:#,##0} bytes: {ex.Message}");
                        filesDone++;
                        // Skips the success counts below. A partial entry is not counted as
                        // copied.
                        continue;
                    }
                }
                lock (_summaryLock)
                {
                    summary.FilesCopied++;
                    // Adds the bytes actually read, which can differ from the planned size if the
                    // file changed since it was scanned.
                    summary.BytesCopied += written;
                }
                TrackCopiedFolder(src);
                filesDone++;
            }
            MaybeReportCopy(step, plan, "", filesDone, stepDone, force: true);
            Log($"“{plan.DisplaySource}” streamed into the zip: {filesDone:#,##0} file(s), {stepDone / 1048576.0:#,##0.0} MB.");
        }

        /// <summary>
        /// Zips what is already at the destination (the staged copies and logs) into the backup's
        /// zip; returns the number of entries.
        /// </summary>
        private async Task<int> ZipFolderAsync(string destRoot, CompressionLevel level, BudgieBackupStep step, RunSummary summary)
        {
            // A plan with no Step, used only to feed CopyPlanToZipAsync and its progress reports.
            var plan = new CopyPlan { SourceRoot = destRoot };
            // Skips "Name.zip" and its "Name.zip.001"-style volumes. A "Name-Logs.zip" does not
            // start with this prefix and is zipped like any other file.
            string zipPrefix = Path.GetFileName(_zipBasePath) + ".zip";
            foreach (var f in EnumerateFilesSafe(destRoot, _token, null, null, null,
                         (path, ex) => summary.Warnings.Add($"Could not read \"{path}\": {ex.Message}")))
            {
                if (f.Name.StartsWith(zipPrefix, StringComparison.OrdinalIgnoreCase) || f.Name == VssLedgerName) continue;
                long len = 0;
                try { len = f.Length; } catch { }
                // The entry name is the path below destRoot. With destRoot "D:\B\" and file
                // "D:\B\Docs\a.txt", the trimmed root is 4 characters long, which leaves
                // "Docs\a.txt".
                plan.Files.Add((f.FullName, f.FullName.Substring(destRoot.TrimEnd('\\', '/').Length).TrimStart('\\', '/'), len));
                plan.TotalBytes += len;
            }
            // Adds the zip pass to the overall total, so progress also covers this second read of
            // the data.
            Interlocked.Add(ref _overallTotal, plan.TotalBytes);
            // Uses _zipPath and _zipParts, so PrepareZipOutput must have been called earlier in
            // the run.
            OpenZipOutput();
            _directZipEntries = 0;
            long copiedBefore = summary.FilesCopied, bytesBefore = summary.BytesCopied;
            await CopyPlanToZipAsync(plan, level, step, summary);
            // These files were counted when they were copied; zipping them is not a second copy.
            summary.FilesCopied = copiedBefore;
            summary.BytesCopied = bytesBefore;
            CloseZipOutput(summary);
            // Returned as an int, so this assumes fewer than 2,147,483,648 entries.
            return (int)_directZipEntries;
        }

        // ---------------------------- Cleanup --------------------------------------
        /// <summary>Releases snapshots an earlier run to this destination could not (its ledger).</summary>
        private void CleanupOrphanedDebris(string destRoot)
        {
            // Each ledger line is expected as "id|…". Only the text before the first '|' is used.
            string ledger = Path.Combine(destRoot, VssLedgerName);
            if (!File.Exists(ledger)) return;
            var keep = new List<string>();
            // Lines without '|' are neither tried nor kept, so they drop out when the ledger is
            // rewritten.
            foreach (string line in File.ReadAllLines(ledger).Where(l => l.Contains('|')))
            {
                string id = line.Split('|')[0];
                // Both true outcomes, released now or already gone, drop the line. When the call
                // returns false, the line is kept for the next run.
                if (VssSnapshot.TryDeleteById(id, out bool deleted))
                    Log(deleted ? $"Released a VSS snapshot an earlier run left behind ({id})." : $"VSS snapshot {id} from an earlier run is already gone.");
                else
                    keep.Add(line);
            }
            // The ledger is deleted once every listed snapshot is gone.
            if (keep.Count == 0) File.Delete(ledger);
            else File.WriteAllLines(ledger, keep);
        }

        /// <summary>
        /// A run that did not finish takes back what it wrote: files in flight, the unfinished zip and
        /// the folders it created. Runs once per run.
        /// </summary>
        private void AbortCleanup(string destRoot, RunSummary summary, string outcome)
        {
            // The flag is set before any work is done, so a second call, even after a failure
            // partway through, returns at once.
            if (_abortCleanupDone) return;
            _abortCleanupDone = true;
            int removed = 0;
            if (_directZip != null)
            {
                // Disposing the archive first releases the handles on its files before they are
                // deleted. Errors from finishing an unfinished zip are ignored.
                try { _directZip.Dispose(); } catch { }
                _directZip = null;
            }
            // A path can appear in both lists, so Distinct stops it being counted twice. ToList
            // takes a fixed copy before deleting starts.
            foreach (string partial in _partialDestFiles.Keys.Concat(_zipParts).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                try
                {
                    if (File.Exists(partial)) { File.Delete(partial); removed++; }
                }
                catch (Exception ex) { summary.Warnings.Add($"Could not remove the incomplete file \"{partial}\": {ex.Message}"); }
            }
            _partialDestFiles.Clear();
            foreach (string folder in _freshDestFolders)
            {
                try
                {
                    // Deleted recursively. Each folder counts as one in removed, however many
                    // files it held.
                    if (Directory.Exists(folder)) { Directory.Delete(folder, true); removed++; }
                }
                catch (Exception ex) { summary.Warnings.Add($"Could not remove the incomplete folder \"{folder}\": {ex.Message}"); }
            }
            Log($"Run {outcome}: cleanup removed {removed:#,##0} incomplete file(s)/folder(s) this run had written at {destRoot}.");
        }

        /// <summary>The staged folder copies, once they are safely inside a verified zip.</summary>
        private void CleanupStagedFolders(string destRoot)
        {
            // Logs "removed" whenever no exception occurs, including when the folder was already
            // gone.
            foreach (string folder in _createdDestFolders)
            {
                try
                {
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                    Log($"Staged copy removed (it is in the zip): {folder}");
                }
                catch (Exception ex) { Log($"Could not remove the staged copy {folder}: {ex.Message}"); }
            }
            // Cleared so a second call does nothing.
            _createdDestFolders.Clear();
        }

        // ---------------------------- Logs -----------------------------------------
        /// <summary>Writes the verbose and/or system log the file asks for into the destination.</summary>
        private void WriteLogFiles(BudgieBackupDocument doc, string destRoot, string why)
        {
            if (!_wantVerboseLog && !_wantSystemLog) return;
            try
            {
                Directory.CreateDirectory(destRoot);
                if (_wantVerboseLog)
                {
                    string[] lines;
                    // Copied under _summaryLock because other threads add lines to the verbose log
                    // while this runs.
                    lock (_summaryLock) lines = _verboseLog.ToArray();
                    // A header line and a blank line come before the log lines. Any existing file
                    // with this name is overwritten.
                    File.WriteAllLines(Path.Combine(destRoot, _verboseLogName),
                        new[] { $"RunBudgieBackupFile verbose log - {doc.BackupName} - {why}", "" }.Concat(lines));
                }
                if (_wantSystemLog)
                    File.WriteAllText(Path.Combine(destRoot, _systemLogName), BuildSystemLog(doc, why));
            }
            catch (Exception ex)
            {
                // A failure does not throw. It is added to the in-memory verbose log instead, so a
                // later write or SaveFailureLog still records it.
                lock (_summaryLock) _verboseLog.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  Could not write the log files to {destRoot}: {ex.Message}");
            }
        }

        private static string BuildSystemLog(BudgieBackupDocument doc, string why)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"RunBudgieBackupFile system log - {doc.BackupName} - {why}");
            sb.AppendLine($"Written:   {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Computer:  {Environment.MachineName}   User: {Environment.UserName}");
            sb.AppendLine($"OS:        {Environment.OSVersion}   64-bit: {Environment.Is64BitOperatingSystem}");
            sb.AppendLine($"Runtime:   {Environment.Version}   Processors: {Environment.ProcessorCount}");
            sb.AppendLine($"File:      {doc.SourceFilePath} (format v{doc.FormatVersion}, saved {doc.SavedUtc} on {doc.Computer})");
            sb.AppendLine();
            sb.AppendLine("Drives:");
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // Sizes are divided by 1,073,741,824, so 536,870,912,000 free bytes shows as
                    // "500.0 GB".
                    sb.AppendLine(d.IsReady
                        ? $"   {d.Name}  {d.DriveType}  {d.DriveFormat}  {d.AvailableFreeSpace / 1073741824.0:0.0} GB free of {d.TotalSize / 1073741824.0:0.0} GB"
                        : $"   {d.Name}  {d.DriveType}  (not ready)");
                }
                catch (Exception ex) { sb.AppendLine($"   {d.Name}  ({ex.Message})"); }
            }
            return sb.ToString();
        }

        /// <summary>Copies this run's log files beside the secondary copy.</summary>
        private void CopyLogFilesTo(string destRoot, string target)
        {
            // A log that was never written at destRoot is skipped. An existing copy at the target
            // is overwritten.
            foreach (string name in new[] { _verboseLogName, _systemLogName })
            {
                string src = Path.Combine(destRoot, name);
                if (!File.Exists(src)) continue;
                try
                {
                    Directory.CreateDirectory(target);
                    File.Copy(src, Path.Combine(target, name), true);
                }
                catch (Exception ex) { Log($"Could not copy {name} to {target}: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Zips the run's logs (verbose, system and the app's debug log) into &lt;name&gt;-Logs.zip in the
        /// backup folder and removes the loose copies.
        /// </summary>
        private void ArchiveLogFiles(BudgieBackupDocument doc, string destRoot, RunSummary summary)
        {
            // ZipFile.Open in Create mode requires the file not to exist yet. If a -Logs.zip is
            // already there, the catch reports it and the logs stay loose.
            string zip = Path.Combine(destRoot, doc.BackupName + "-Logs.zip");
            // Only the logs that exist at destRoot are zipped and later deleted.
            var loose = new[] { _verboseLogName, _systemLogName }.Select(n => Path.Combine(destRoot, n)).Where(File.Exists).ToList();
            try
            {
                Directory.CreateDirectory(destRoot);
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                {
                    foreach (string f in loose)
                        archive.CreateEntryFromFile(f, Path.GetFileName(f), CompressionLevel.Optimal);
                    string debugLog = VerboseLog.LogPath;
                    if (debugLog.Length > 0 && File.Exists(debugLog))
                    {
                        // Read with ReadWrite and Delete sharing, so the debug log can be copied
                        // while another handle still has it open.
                        using var input = new FileStream(debugLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        // The entry takes this run's paired debug-log name when one is known,
                        // otherwise the file's own name.
                        using var output = archive.CreateEntry(DebugLogFileName ?? Path.GetFileName(debugLog), CompressionLevel.Optimal).Open();
                        input.CopyTo(output);
                    }
                }
                // The loose files are deleted only after the archive is closed and complete. On
                // any failure nothing is deleted.
                foreach (string f in loose) File.Delete(f);
                summary.LogsZipPath = zip;
                summary.LogsArchivedAt.Add(destRoot);
            }
            catch (Exception ex)
            {
                summary.Warnings.Add($"The log files could not be zipped ({ex.Message}) - they are left as loose files.");
            }
        }

        /// <summary>A failed or cancelled run keeps its whole verbose log, at the destination or else in the app's log folder.</summary>
        private void SaveFailureLog(BudgieBackupDocument doc, string destRoot, string outcome)
        {
            // Falls back to the app's log folder when the destination folder does not exist.
            string dir = Directory.Exists(destRoot) ? destRoot : VerboseLog.LogFolder;
            // With outcome "Cancelled", a name containing "-Verbose-Log-" becomes
            // "-Cancelled-Log-".
            string path = Path.Combine(dir, _verboseLogName.Replace("-Verbose-Log-", "-" + outcome + "-Log-"));
            try
            {
                string[] lines;
                lock (_summaryLock) lines = _verboseLog.ToArray();
                File.WriteAllLines(path, new[] { $"RunBudgieBackupFile - {doc.BackupName} - run {outcome}", "" }.Concat(lines));
                // Success and failure are both written to the app's VerboseLog, since this run's
                // own log may be the thing that failed.
                VerboseLog.Log($"Backup run {outcome}: its log was saved to {path}");
            }
            catch (Exception ex)
            {
                VerboseLog.Log($"Could not save the {outcome} log to {path}: {ex.Message}");
            }
        }

        private void ReportValidationProgress(string rel, long done, long total)
        {
            // File counts are also passed as byte counts, so the step bar moves per file.
            // OverallFraction is fixed at 1.
            _progress?.Report(new RunnerProgress
            {
                Kind = RunnerProgress.ProgressKind.CopyProgress,
                StepTitle = "Validating backup",
                Detail = rel,
                FilesDone = done,
                FilesTotal = total,
                StepBytesDone = done,
                StepBytesTotal = total,
                OverallBytesDone = Interlocked.Read(ref _overallDone),
                OverallBytesTotal = _overallTotal,
                OverallFraction = 1,
                PhaseIndex = _phaseIndexCur,
            });
        }
    }

    /// <summary>
    /// A zip written across 7-Zip style volumes (name.001, name.002 …, each a fixed size), or read
    /// back from them as one stream.
    /// </summary>
    internal sealed class SplitVolumeStream : Stream
    {
        /// <summary>
        /// Read mode: the volumes in order. Write mode: the volumes created so far.
        /// </summary>
        private readonly List<string> _parts = new List<string>();
        /// <summary>
        /// Read mode only: the offset in the whole stream where each volume starts.
        /// </summary>
        private readonly List<long> _starts = new List<long>();
        private readonly string _baseName = "";
        private readonly long _volumeBytes;
        private readonly Action<string>? _onNewPart;
        private readonly bool _writing;
        /// <summary>
        /// Only one volume is open at a time.
        /// </summary>
        private FileStream? _current;
        /// <summary>
        /// -1 means no volume has been opened for reading yet.
        /// </summary>
        private int _currentIndex = -1;
        /// <summary>
        /// In write mode both grow by the same amount on each write.
        /// </summary>
        private long _position, _length;

        /// <summary>Write: volumes are started as the data reaches them.</summary>
        public SplitVolumeStream(string baseName, long volumeBytes, Action<string> onNewPart)
        {
            // No file is created here. The first Write opens volume .001.
            _baseName = baseName;
            _volumeBytes = volumeBytes;
            _onNewPart = onNewPart;
            _writing = true;
        }

        /// <summary>Read: the volumes in order, as one seekable stream.</summary>
        public SplitVolumeStream(IEnumerable<string> parts)
        {
            // Each volume's start is the running total of the lengths before it. Volumes of 3,800
            // MiB, 3,800 MiB and 100 MiB start at 0, 3,984,588,800 and 7,969,177,600.
            foreach (string p in parts)
            {
                _starts.Add(_length);
                _parts.Add(p);
                _length += new FileInfo(p).Length;
            }
        }

        /// <summary>
        /// A stream writes or reads, never both. It can seek only when reading, so a ZipArchive
        /// writing to it has to write forward only.
        /// </summary>
        public override bool CanRead => !_writing;
        public override bool CanSeek => !_writing;
        public override bool CanWrite => _writing;
        public override long Length => _length;
        public override long Position
        {
            get => _position;
            // Goes through Seek, so setting Position while writing throws NotSupportedException.
            set => Seek(value, SeekOrigin.Begin);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                // A new volume starts when none is open or the current one has reached the volume
                // size.
                if (_current == null || _current.Length >= _volumeBytes)
                {
                    _current?.Dispose();
                    // The number is padded to three digits. With base "D:\B\Name.zip", the parts
                    // are "D:\B\Name.zip.001", "Name.zip.002" and so on.
                    string part = $"{_baseName}.{_parts.Count + 1:000}";
                    _current = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
                    _parts.Add(part);
                    // The callback lets the owner record each volume as soon as it exists, so
                    // AbortCleanup can find it.
                    _onNewPart?.Invoke(part);
                }
                // Writes only what still fits. With 800 bytes of room left and 1,000,000 to write,
                // 800 bytes go here, and the loop opens the next volume for the rest.
                int n = (int)Math.Min(count, _volumeBytes - _current.Length);
                _current.Write(buffer, offset, n);
                offset += n;
                count -= n;
                _position += n;
                _length += n;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Position at or past the end reads as end of stream, including a stream with no
            // volumes.
            if (_position >= _length) return 0;
            // The last volume starting at or before the position holds it.
            int index = _starts.FindLastIndex(s => s <= _position);
            // The file is reopened only when the read moves into a different volume.
            if (index != _currentIndex)
            {
                _current?.Dispose();
                _current = new FileStream(_parts[index], FileMode.Open, FileAccess.Read, FileShare.Read);
                _currentIndex = index;
            }
            _current!.Position = _position - _starts[index];
            // Reads never cross a volume boundary. The caller gets a short read, and the next call
            // moves to the next volume.
            int n = _current.Read(buffer, offset, (int)Math.Min(count, _current.Length - _current.Position));
            _position += n;
            return n;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (_writing) throw new NotSupportedException();
            // Computes the new position from the origin without any range check.
            _position = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? _position + offset : _length + offset;
            return _position;
        }

        /// <summary>
        /// Only the volume currently open can have unwritten data; earlier volumes were closed when
        /// the next one opened.
        /// </summary>
        public override void Flush() => _current?.Flush();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            // Closes the last volume. Earlier volumes were already closed as the stream moved past
            // them.
            if (disposing) _current?.Dispose();
            _current = null;
            base.Dispose(disposing);
        }
    }
}

// ----------------------------------------------------------------- pre-run validation model
namespace RunBudgieBackupFile
{
    /// <summary>
    /// One finding from the checks run before the backup starts, with its step, severity, message
    /// and an optional fix hint.
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// Values of 0 or less mean the finding belongs to no particular step.
        /// </summary>
        public int StepNumber;
        public string TaskName = "";
        public ValidationSeverity Severity;
        public string Message = "";

        // What the user can actually DO about the problem, as a short tail. Empty when no
        // action exists. Rendered as a "How to fix:" block by ToString.
        public string FixHint = "";

        public override string ToString()
        {
            // Severity Warning, StepNumber 2, TaskName "Copy", Message "x" and an empty FixHint
            // give "[Warning] Step 2 Copy: x".
            string prefix = $"[{Severity}]";
            // A StepNumber of 0 or less omits the "Step N" prefix, which marks results that belong
            // to no particular step.
            string where = StepNumber > 0 ? $"Step {StepNumber} " : "";
            // The fix hint goes on its own indented line, and only when it is non-empty. A null
            // FixHint would throw here.
            return $"{prefix} {where}{TaskName}: {Message}"
                + (FixHint.Length > 0 ? Environment.NewLine + "      ➤ How to fix: " + FixHint : "");
        }
    }

    /// <summary>
    /// Collects every ValidationResult from a pre-run check, along with the planned copy size.
    /// </summary>
    public class ValidationReport
    {
        /// <summary>
        /// HasErrors and HasWarnings scan this list each time they are read.
        /// </summary>
        public List<ValidationResult> Results = new List<ValidationResult>();

        /// <summary>
        /// A plain field that callers fill in. Nothing in this class computes it from Results.
        /// </summary>
        public long TotalCopyBytes;

        /// <summary>
        /// Both flags are false when Results is empty, and both can be true at once.
        /// </summary>
        public bool HasErrors => Results.Any(r => r.Severity == ValidationSeverity.Error);
        public bool HasWarnings => Results.Any(r => r.Severity == ValidationSeverity.Warning);
    }
}
