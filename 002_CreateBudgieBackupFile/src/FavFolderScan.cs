using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// Counts a single favourite folder for the Fav Folders count and size columns.
    /// Iterative (explicit stack) rather than recursive, so a failure in one folder only
    /// marks the figures as partial and keeps whatever counts were accumulated so far.
    ///
    /// Fav Folders are arbitrary user paths - including UNC shares and whole drive roots -
    /// so every enumeration can fail (access denied, vanished mid-walk, a slow or dead
    /// share, a path too long for classic enumeration). A failure does not abort the walk:
    /// the affected folder or file is skipped and the figures are flagged as partial.
    /// </summary>
    internal static class FavFolderScan
    {
        // How often the walk reports progress, in milliseconds.
        private const int ProgressIntervalMs = 500;

        // Win32 file attributes of an online-only (cloud placeholder) file. Reading one
        // would pull the whole file down from the cloud, so such files are counted
        // separately and never opened.
        private const int FILE_ATTRIBUTE_RECALL_ON_OPEN = 0x00040000;
        /// <summary>
        /// Both flags are tested together: either one marks a file whose data is not on this PC,
        /// and a file carrying neither is counted as local.
        /// </summary>
        private const int FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x00400000;

        /// <summary>True if the file is offline-only (placeholder shown in the cloud).</summary>
        private static bool IsCloudOnly(FileInfo f)
        {
            // An attribute read that throws is treated as "not cloud-only", so the file goes on to
            // the normal count, where the length read can still fail and flag the figures as
            // partial.
            try { return (f.Attributes & (FileAttributes)(FILE_ATTRIBUTE_RECALL_ON_OPEN | FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS)) != 0; }
            catch { return false; }
        }

        /// <summary>
        /// Walks the folder and tallies folders, files and bytes.
        /// Checks token on every directory AND every file so cancel is prompt even
        /// mid-way through a single very large folder.
        /// </summary>
        /// <remarks>
        /// progress, when given, is called at most every ~0.5s with the live partial
        /// counts so the grid can show a running figure instead of a bare "counting".
        /// </remarks>
        internal static FavFolderScanOutcome ScanFolder(string path, CancellationToken token, IProgress<FavFolderCounts>? progress = null)
        {
            // A fresh outcome has Missing, Cancelled and Counts all unset; each exit below sets
            // exactly the one the caller reads.
            FavFolderScanOutcome result = new FavFolderScanOutcome();

            // An empty or blank path is reported as Missing rather than thrown, so a bad favourite
            // shows a dash instead of failing the pass.
            if (string.IsNullOrWhiteSpace(path))
            {
                result.Missing = true;                  // not there -> dash, nothing to count
                return result;
            }

            // Unplugged drive / share offline / path no longer exists - or a path that
            // cannot even be checked: Missing state (dash), not Failed. A path that cannot
            // be checked is also logged at HIGH level.
            try
            {
                // Directory.Exists returns false for a path it cannot check as well as for an
                // absent one, so both end up as Missing here.
                if (!Directory.Exists(path)) { result.Missing = true; return result; }
            }
            catch (Exception ex)
            {
                VerboseLog.Log("FavFolderScan could not reach '" + path + "'." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                result.Missing = true;
                return result;
            }

            // The counters are long because a drive root can hold more files and bytes than an int
            // can represent.
            long folders = 0;
            long files = 0;
            long bytes = 0;
            long cloudOnlyFiles = 0;                    // offline-only (in the cloud) - COUNTED SEPARATELY
            long cloudOnlyBytes = 0;                    // ... and their size, reported as a footnote
            bool partial = false;
            Stopwatch progressClock = Stopwatch.StartNew();

            // Explicit stack instead of recursion: every failure is attributable to ONE
            // folder while the totals stay whole.
            Stack<string> pending = new Stack<string>();
            // The root is pushed but never counted: folders counts only the sub-folders found
            // below it, so an empty folder reports 0 folders.
            pending.Push(path);

            while (pending.Count > 0)
            {
                // A cancel returns with Counts left unset and Cancelled set, and the caller
                // discards any partial totals.
                if (token.IsCancellationRequested) { result.Cancelled = true; return result; }

                string folder = pending.Pop();

                DirectoryInfo dirInfo;
                try { dirInfo = new DirectoryInfo(folder); }
                // A folder that cannot be opened drops out of the count instead of
                // killing the whole folder's figures.
                catch (Exception ex) when (IsWalkFault(ex)) { partial = true; continue; }

                // Files in this folder. A per-FILE fault flags partial but does NOT discard
                // the other files: a file in use is an everyday event, not a reason to
                // abort the count.
                try
                {
                    // EnumerateFiles streams entries as they are read. A fault part way through
                    // keeps the files already counted and ends only this folder's file list; the
                    // sub-folder pass below still runs.
                    foreach (FileInfo fi in dirInfo.EnumerateFiles())
                    {
                        if (token.IsCancellationRequested) { result.Cancelled = true; return result; }
                        // Classify by cloud status BEFORE counting: an online-only file is
                        // not on this PC and is not backed up, so it is counted separately.
                        // Attributes and size come from the already-enumerated FileInfo, so
                        // a cloud-only file is never opened.
                        bool cloudOnly;
                        long len;
                        // If either read throws, the file is skipped completely and neither total
                        // changes, so a file is never half-counted.
                        try { cloudOnly = IsCloudOnly(fi); len = fi.Length; }
                        catch (Exception fex) when (IsWalkFault(fex)) { partial = true; continue; }
                        if (cloudOnly)
                        {
                            // Cloud-only files add nothing to files or bytes, so the headline
                            // figures cover only data actually on this PC.
                            cloudOnlyFiles++;               // visible in the folder but not backed up - a FOOTNOTE, not the headline
                            cloudOnlyBytes += len;
                            continue;
                        }
                        files++;
                        bytes += len;
                        // Throttle: one report every ~0.5s at most, so a million-file folder
                        // does not flood the UI thread.
                        if (progress is not null && progressClock.ElapsedMilliseconds >= ProgressIntervalMs)
                        {
                            // Progress gets a new FavFolderCounts each time, so a report still
                            // waiting on the UI thread is not changed by later increments.
                            progress.Report(new FavFolderCounts { Folders = folders, Files = files, Bytes = bytes, Partial = partial, CloudOnlyFiles = cloudOnlyFiles, CloudOnlyBytes = cloudOnlyBytes });
                            // The clock restarts only after a report. A folder with few files may
                            // therefore send no progress at all before the final result.
                            progressClock.Restart();
                        }
                    }
                }
                catch (Exception ex) when (IsWalkFault(ex))
                {
                    // The files counted before the fault are kept, so the figure is a lower bound.
                    partial = true;                     // keep what we had, count figure is a floor (>=)
                }

                // Sub-folders
                try
                {
                    foreach (DirectoryInfo sub in dirInfo.EnumerateDirectories())
                    {
                        if (token.IsCancellationRequested) { result.Cancelled = true; return result; }

                        // Do NOT follow reparse-point folders (junctions / symlinks / cloud
                        // placeholders): a junction loop or a target owned by another
                        // account would throw exactly like real damage. Such a folder is
                        // skipped entirely.
                        try
                        {
                            // A reparse-point folder is neither counted in folders nor walked, so
                            // there can be no junction loop and no double-counting through a link.
                            if ((sub.Attributes & FileAttributes.ReparsePoint) != 0) { continue; }
                        }
                        catch (Exception ex) when (IsWalkFault(ex)) { partial = true; continue; }

                        // A folder is counted when it is found, not when it is opened. A
                        // sub-folder that later fails to open still counts as one folder, and only
                        // its contents are lost.
                        folders++;
                        pending.Push(sub.FullName);
                    }
                }
                catch (Exception ex) when (IsWalkFault(ex))
                {
                    partial = true;
                }
            }

            // Counts is set only on a walk that runs to the end. A partial walk still gets here,
            // with Partial set.
            result.Counts = new FavFolderCounts
            {
                Folders = folders,
                Files = files,
                Bytes = bytes,
                Partial = partial,
                CloudOnlyFiles = cloudOnlyFiles,
                CloudOnlyBytes = cloudOnlyBytes,
            };
            return result;
        }

        // The exact fault list: exceptions of these types mean "this folder could not be
        // counted".
        private static bool IsWalkFault(Exception ex)
        {
            // IOException is already the base of DirectoryNotFoundException, FileNotFoundException
            // and PathTooLongException, so listing them separately changes nothing. Any other
            // exception type escapes ScanFolder to the caller.
            if (ex is UnauthorizedAccessException ||
                ex is System.Security.SecurityException ||
                ex is DirectoryNotFoundException ||
                ex is FileNotFoundException ||
                ex is PathTooLongException ||
                ex is IOException ||
                ex is ArgumentException ||
                ex is NotSupportedException)
            {
                return true;
            }
            return false;
        }

        /// <summary>Display text for the folder or file count cell of a row.</summary>
        internal static string CountText(FavFolderRow row, bool folders)
        {
            if (row.State == FavFolderScanState.Missing) { return "-"; }
            if (row.State == FavFolderScanState.Failed) { return "n/a"; }
            // Remembered figures are shown even while a re-scan is running, so a cached row does
            // not fall back to "counting…" during its new count.
            if (row.State == FavFolderScanState.Done || row.HasFigures)
            {
                long n = folders ? row.Folders : row.Files;
                string value = n.ToString("#,##0");
                return (row.Partial ? "≥ " : "") + value;
            }

            if (row.State == FavFolderScanState.Scanning)
            {
                // counting... until the first sample has arrived, then the live figure.
                long live = folders ? row.LiveFolders : row.LiveFiles;
                // The live value shows as soon as any sample has a non-zero count, even when this
                // column's own value is still 0. For example, a folder with 5 files and no
                // sub-folders shows "0…" in the folder column.
                if (live > 0 || row.LiveFiles > 0 || row.LiveFolders > 0) { return live.ToString("#,##0") + "…"; }
            }
            return "counting…";   // Pending / Scanning-with-no-sample-yet
        }

        internal static string SizeText(FavFolderRow row)
        {
            if (row.State == FavFolderScanState.Missing) { return "-"; }
            if (row.State == FavFolderScanState.Failed) { return "n/a"; }
            if (row.State == FavFolderScanState.Done || row.HasFigures)
            {
                return (row.Partial ? "≥ " : "") + FormatSize(row.Bytes);
            }

            if (row.State == FavFolderScanState.Scanning)
            {
                // LiveFolders is not tested here, so a sample with folders but no files or bytes
                // still shows "counting…" in the size column.
                if (row.LiveBytes > 0 || row.LiveFiles > 0) { return FormatSize(row.LiveBytes) + "…"; }
            }
            return "counting…";
        }

        /// <summary>TB/GB/MB/KB/B formatting.</summary>
        internal static string FormatSize(long bytes)
        {
            if (bytes < 0) { return "n/a"; }
            if (bytes >= 1024L * 1024 * 1024 * 1024)
            {
                // The size units are binary. For example, 1,649,267,441,664 bytes is 1.50 TB.
                return (bytes / (1024.0 * 1024 * 1024 * 1024)).ToString("#,##0.00") + " TB";
            }
            if (bytes >= 1024L * 1024 * 1024)
            {
                double gb = bytes / (1024.0 * 1024 * 1024);
                // From 100 GB upward the decimal is dropped. For example, 150.4 GB shows as "150
                // GB" and 12.34 GB as "12.3 GB".
                return gb.ToString(gb >= 100 ? "#,##0" : "#,##0.0") + " GB";
            }
            if (bytes >= 1024L * 1024)
            {
                return (bytes / (1024.0 * 1024)).ToString("#,##0") + " MB";
            }
            if (bytes >= 1024L)
            {
                // KB uses integer division, so it rounds down: 2047 bytes shows as "1 KB". MB and
                // GB use double division and are rounded by the format string instead.
                return (bytes / 1024).ToString("#,##0") + " KB";
            }
            return bytes.ToString("#,##0") + " B";
        }

        /// <summary>
        /// The tool-tip shown on the count/size cells: the path, any note, and a
        /// plain-English summary of what the numbers mean and any scan errors.
        /// </summary>
        internal static string RowToolTip(FavFolderRow row)
        {
            string newline = Environment.NewLine;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append(row.Path);

            if (!string.IsNullOrWhiteSpace(row.Folder.Note)) { sb.Append(newline).Append(row.Folder.Note.Trim()); }

            sb.Append(newline).Append(newline);

            switch (row.State)
            {
                case FavFolderScanState.Failed:
                    // With logging off, LogFilePath is null and the text names that instead of a
                    // path.
                    sb.Append("The contents of this folder could not be counted. See the log for details:").Append(newline).Append(VerboseLog.LogFilePath ?? "(logging disabled)");
                    return sb.ToString();
                case FavFolderScanState.Missing:
                    sb.Append("This folder is not there at the moment - the drive may not be plugged in, ").Append("the share may be offline, or it may have been moved or deleted.").Append(newline).Append("It is still saved as a favourite, so it will work again as soon as it is back.");
                    return sb.ToString();
                default:
                    break;
            }

            // A Done row shows its figures with no age. The "counted …" wording applies only to
            // remembered figures while a row is Scanning or Pending.
            if (row.State == FavFolderScanState.Done)
            {
                sb.Append(row.Folders.ToString("#,##0")).Append(" folder(s), ").Append(row.Files.ToString("#,##0")).Append(" file(s), ").Append(FormatSize(row.Bytes)).Append('.');
            }
            else if (row.HasFigures)
            {
                // Counted before and shown from the remembered number. Worth saying it is
                // the LAST count, not a live one.
                sb.Append(row.Folders.ToString("#,##0")).Append(" folder(s), ").Append(row.Files.ToString("#,##0")).Append(" file(s), ").Append(FormatSize(row.Bytes)).Append('.').Append(newline).Append("Counted ").Append(DescribeAge(row.CachedWhenUtc)).Append(row.State == FavFolderScanState.Scanning ? " - being counted again now." : " - queued to be counted again.");
            }
            else if (row.State == FavFolderScanState.Scanning)
            {
                sb.Append("Counting now - ").Append(row.LiveFiles.ToString("#,##0")).Append(" file(s) so far.");
            }
            else
            {
                sb.Append("Waiting its turn to be counted. Folders on the same drive are counted one at a time ").Append("so they do not slow each other down.");
            }

            if (row.Partial)
            {
                sb.Append(newline).Append(newline).Append("≥ means part of this folder could not be read (Windows permissions, or a file ").Append("in use), so the real figures are AT LEAST these.");
            }

            // Cloud-only files: visible in the folder, but NOT counted, NOT on this PC and
            // not backed up.
            if (row.CloudOnlyFiles > 0)
            {
                sb.Append(newline).Append(newline).Append(row.CloudOnlyFiles.ToString("#,##0")).Append(" file(s) here are stored online only (").Append(FormatSize(row.CloudOnlyBytes)).Append(" in the cloud) and are not counted - they are not on this PC and a backup skips them.");
            }

            return sb.ToString();
        }

        /// <summary>
        /// How stale a remembered count is, in ordinary English
        /// ("2 hours ago") - for the tool-tip text above.
        /// </summary>
        internal static string DescribeAge(DateTime whenUtc)
        {
            // An Entry with no stored time deserialises to default(DateTime), so "previously"
            // avoids showing a nonsense date.
            if (whenUtc == default) { return "previously"; }

            TimeSpan age = DateTime.UtcNow - whenUtc;
            // A timestamp in the future, for example after the clock is set back, reads as "just
            // now" instead of a negative age.
            if (age < TimeSpan.Zero) { return "just now"; }
            if (age.TotalMinutes < 2) { return "just now"; }
            if (age.TotalMinutes < 60) { return ((int)age.TotalMinutes).ToString() + " minutes ago"; }
            // This covers 60 to 119 minutes, so "1 hours ago" never appears. Likewise TotalDays
            // under 2 becomes "yesterday" rather than "1 days ago".
            if (age.TotalHours < 2) { return "an hour ago"; }
            if (age.TotalHours < 24) { return ((int)age.TotalHours).ToString() + " hours ago"; }
            if (age.TotalDays < 2) { return "yesterday"; }
            if (age.TotalDays < 7) { return ((int)age.TotalDays).ToString() + " days ago"; }
            // Only an age of 7 days or more reaches here. LoadAll drops entries older than MaxAge,
            // so this line is reached only for a value loaded some time before this call.
            return "on " + whenUtc.ToLocalTime().ToString("d MMM yyyy");
        }
    }
}
