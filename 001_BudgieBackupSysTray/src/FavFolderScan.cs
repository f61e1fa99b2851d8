using System.Diagnostics;
using System.Text;

namespace BudgieBackupSysTray;

/// <summary>
/// One row of the Favourite Folders list: the folder, its settled figures (counted this run or
/// remembered) and the live running totals while a count is in progress.
/// </summary>
internal sealed class FavFolderRow
{
    public readonly FavFolder Folder;
    public readonly int Index;

    // The figures
    public FavFolderScanState State;
    /// <summary>
    /// Set once any figures have been applied, counted or remembered; the display prefers these
    /// over the live totals even while a fresh count runs.
    /// </summary>
    public bool HasFigures;
    public long Folders, Files, Bytes;
    /// <summary>
    /// True when some items could not be read, so every figure is a lower bound and is shown with
    /// "≥".
    /// </summary>
    public bool Partial;
    /// <summary>
    /// Online-only files are kept out of Files and Bytes and tallied here instead.
    /// </summary>
    public long CloudOnlyFiles, CloudOnlyBytes;
    public bool FromCache;                                  // last remembered count, not counted this run
    public DateTime CachedWhenUtc = DateTime.MinValue;      // when those remembered figures came from

    // Live progress while scanning
    public long LiveFolders, LiveFiles, LiveBytes;
    public bool LivePartial;

    internal CancellationTokenSource? Cts;
    internal bool Cancelled;

    public FavFolderRow(FavFolder folder, int index)
    {
        Folder = folder;
        Index = index;
    }

    public string Path => Folder.Path ?? "";

    /// <summary>
    /// Replaces every settled figure at once, so a fresh count fully overwrites a remembered one,
    /// including Partial and the cloud-only tallies.
    /// </summary>
    internal void ApplyCounts(FavFolderCounts counts, bool fromCache, DateTime whenUtc)
    {
        Folders = counts.Folders;
        Files = counts.Files;
        Bytes = counts.Bytes;
        Partial = counts.Partial;
        CloudOnlyFiles = counts.CloudOnlyFiles;
        CloudOnlyBytes = counts.CloudOnlyBytes;
        HasFigures = true;
        FromCache = fromCache;
        CachedWhenUtc = whenUtc;
    }

    /// <summary>
    /// Resets the running totals so a new count does not start from the previous run's numbers.
    /// </summary>
    internal void ClearLive()
    {
        LiveFolders = 0;
        LiveFiles = 0;
        LiveBytes = 0;
        LivePartial = false;
    }
}

/// <summary>
/// Counts a favourite folder's contents: its subfolders, its files, and their total size.
/// </summary>
internal static class FavFolderScan
{
    /// <summary>
    /// Progress is reported at most once per this interval, measured from the last report, so a
    /// folder of many small files does not flood the UI.
    /// </summary>
    private const int ProgressIntervalMs = 500;

    // Windows cloud-files attributes for a file stored ONLINE (OneDrive / iCloud): its bytes live in
    // the cloud, not on this PC. Counting them into “size” would promise a backup they don’t make,
    // so we separate them out instead. Plain .NET, no shell load.
    private const int FILE_ATTRIBUTE_RECALL_ON_OPEN        = 0x00040000;
    private const int FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x00400000;

    /// <summary>
    /// Any failure reading the attributes is treated as "stored locally", so the file is still
    /// counted normally.
    /// </summary>
    private static bool IsCloudOnly(FileInfo f)
    {
        try { return (f.Attributes & ((FileAttributes)(FILE_ATTRIBUTE_RECALL_ON_OPEN | FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS))) != 0; }
        catch { return false; }
    }

    /// <summary>
    /// Walk <paramref name="path"/> and count what is in it. Iterative (explicit stack), so a
    /// folder nested beyond the stack limit cannot overflow it. Individual items that cannot be
    /// read are skipped and the figure is marked <see cref="FavFolderCounts.Partial"/> (a lower
    /// bound). The whole folder is never given up on over one unreadable item.
    /// </summary>
    internal static FavFolderScanOutcome ScanFolder(string path, CancellationToken token,
        IProgress<FavFolderCounts>? progress = null)
    {
        var outcome = new FavFolderScanOutcome();
        // A blank path is reported as Missing rather than scanned, so it shows "-" instead of
        // counting the working folder.
        if (string.IsNullOrWhiteSpace(path)) { outcome.Missing = true; return outcome; }

        try
        {
            // An existence check that throws (bad path, unreachable share) is also reported as
            // Missing, after logging.
            if (!Directory.Exists(path)) { outcome.Missing = true; return outcome; }
        }
        catch (Exception ex)
        {
            VerboseLog.Log("FavFolderScan could not reach '" + path + "'." + Environment.NewLine +
                           "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
            outcome.Missing = true;
            return outcome;
        }

        long folders = 0, files = 0, bytes = 0;
        long cloudOnlyFiles = 0, cloudOnlyBytes = 0;
        bool partial = false;
        var stopwatch = Stopwatch.StartNew();
        var pending = new Stack<string>();
        pending.Push(path);

        // Depth-first through an explicit stack; order does not matter because only totals are
        // kept.
        while (pending.Count > 0)
        {
            // A cancelled scan returns no Counts at all, never a half-finished figure.
            if (token.IsCancellationRequested) { outcome.Cancelled = true; return outcome; }

            string current = pending.Pop();
            DirectoryInfo info;
            try
            {
                info = new DirectoryInfo(current);
            }
            catch (Exception ex) when (IsWalkFault(ex))
            {
                partial = true;
                continue;
            }

            try
            {
                foreach (var file in info.EnumerateFiles())
                {
                    if (token.IsCancellationRequested) { outcome.Cancelled = true; return outcome; }
                    long length;
                    bool cloudOnly;
                    // The cloud check comes first; if reading the length then fails the file is
                    // skipped entirely and the count becomes partial.
                    try { cloudOnly = IsCloudOnly(file); length = file.Length; }
                    catch (Exception ex) when (IsWalkFault(ex)) { partial = true; continue; }

                    if (cloudOnly)
                    {
                        // Online-only (OneDrive / iCloud) counts as ZERO bytes: its figure is cloud
                        // quota, and it is held off this PC — counting it as backable would promise
                        // a backup the backup does not make. Split out and disclosed like partial.
                        cloudOnlyFiles++;
                        // The cloud size is tallied only for display, never into Bytes.
                        cloudOnlyBytes += length;
                        continue;
                    }

                    files++;
                    bytes += length;

                    // Progress is only checked after a local file is counted, so a run of folders
                    // or cloud-only files reports nothing until the next local file.
                    if (progress != null && stopwatch.ElapsedMilliseconds >= ProgressIntervalMs)
                    {
                        progress.Report(new FavFolderCounts
                        { Folders = folders, Files = files, Bytes = bytes, Partial = partial,
                          CloudOnlyFiles = cloudOnlyFiles, CloudOnlyBytes = cloudOnlyBytes });
                        stopwatch.Restart();
                    }
                }
            }
            catch (Exception ex) when (IsWalkFault(ex)) { partial = true; }

            try
            {
                foreach (var dir in info.EnumerateDirectories())
                {
                    if (token.IsCancellationRequested) { outcome.Cancelled = true; return outcome; }
                    // Do not follow NTFS junctions / symlinks. A folder linked back into itself would
                    // otherwise be counted forever. Count what is really under here, once.
                    try { if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) continue; }
                    catch (Exception ex) when (IsWalkFault(ex)) { partial = true; continue; }

                    // Only followed subfolders are counted; the starting folder itself is not
                    // included in Folders.
                    folders++;
                    pending.Push(dir.FullName);
                }
            }
            catch (Exception ex) when (IsWalkFault(ex)) { partial = true; }
        }

        outcome.Counts = new FavFolderCounts
        { Folders = folders, Files = files, Bytes = bytes, Partial = partial,
          CloudOnlyFiles = cloudOnlyFiles, CloudOnlyBytes = cloudOnlyBytes };
        return outcome;
    }

    /// <summary>
    /// True for a walking-time fault worth recording as "partial": a browse-permission denial, a
    /// vanished folder, path too long, or another I/O / argument fault. OperationCanceled and
    /// OutOfMemory are deliberately NOT caught by this filter.
    /// </summary>
    private static bool IsWalkFault(Exception ex)
    {
        // IOException already covers the not-found and path-too-long types; they are listed for
        // clarity. Any other exception type escapes the walk to the caller.
        return ex is UnauthorizedAccessException ||
               ex is System.Security.SecurityException ||
               ex is DirectoryNotFoundException ||
               ex is FileNotFoundException ||
               ex is PathTooLongException ||
               ex is IOException ||
               ex is ArgumentException ||
               ex is NotSupportedException;
    }

    // -------------------------------------------------------------------------
    //  Formatting
    // -------------------------------------------------------------------------

    internal static string CountText(FavFolderRow row, bool folders)
    {
        if (row.State == FavFolderScanState.Missing) return "-";
        if (row.State == FavFolderScanState.Failed) return "n/a";
        // Settled figures win over live totals, so a remembered count stays on screen while it is
        // being recounted.
        if (row.State == FavFolderScanState.Done || row.HasFigures)
        {
            long value = folders ? row.Folders : row.Files;
            return (row.Partial ? "≥ " : "") + value.ToString("#,##0");
        }
        if (row.State == FavFolderScanState.Scanning)
        {
            long live = folders ? row.LiveFolders : row.LiveFiles;
            // Shows a live figure once anything at all has been found, so the folders column reads
            // "0…" while only files have turned up.
            if (live > 0 || row.LiveFiles > 0 || row.LiveFolders > 0)
                return live.ToString("#,##0") + "…";
        }
        return "counting…";
    }

    internal static string SizeText(FavFolderRow row)
    {
        if (row.State == FavFolderScanState.Missing) return "-";
        if (row.State == FavFolderScanState.Failed) return "n/a";
        if (row.State == FavFolderScanState.Done || row.HasFigures)
            return (row.Partial ? "≥ " : "") + FormatSize(row.Bytes);
        if (row.State == FavFolderScanState.Scanning && (row.LiveBytes > 0 || row.LiveFiles > 0))
            return FormatSize(row.LiveBytes) + "…";
        return "counting…";
    }

    internal static string FormatSize(long bytes)
    {
        if (bytes < 0) return "n/a";
        // Binary units: 1,610,612,736 bytes is 1.5 GB; from 100 GB up the decimal is dropped, so
        // 150 GB not 150.0 GB.
        if (bytes >= 1024L * 1024 * 1024 * 1024) return (bytes / (double)(1024L * 1024 * 1024 * 1024)).ToString("#,##0.00") + " TB";
        if (bytes >= 1024L * 1024 * 1024) { double gb = bytes / (double)(1024L * 1024 * 1024); return gb.ToString(gb >= 100 ? "#,##0" : "#,##0.0") + " GB"; }
        if (bytes >= 1024L * 1024) return (bytes / (double)(1024L * 1024)).ToString("#,##0") + " MB";
        // Whole kilobytes by integer division: 1,536 bytes shows as 1 KB.
        if (bytes >= 1024L) return (bytes / 1024L).ToString("#,##0") + " KB";
        return bytes.ToString("#,##0") + " B";
    }

        internal static string RowToolTip(FavFolderRow row)
    {
        var nl = Environment.NewLine;
            var sb = new StringBuilder();
        sb.Append(row.Path);
        if (!string.IsNullOrWhiteSpace(row.Folder.Note)) sb.Append(nl).Append(row.Folder.Note!.Trim());
        sb.Append(nl).Append(nl);
        switch (row.State)
        {
            case FavFolderScanState.Failed:
                sb.Append("The contents of this folder could not be counted. See the log for details:").Append(nl)
                  .Append(VerboseLog.LogFilePath ?? "(logging disabled)");
                break;
            case FavFolderScanState.Missing:
                sb.Append("This folder is not there at the moment - the drive may not be plugged in, ")
                  .Append("the share may be offline, or it may have been moved or deleted.").Append(nl)
                  .Append("It is still saved as a favourite, so it will work again as soon as it is back.");
                break;
            default:
                if (row.State == FavFolderScanState.Done)
                {
                    sb.Append(row.Folders.ToString("#,##0")).Append(" folder(s), ")
                      .Append(row.Files.ToString("#,##0")).Append(" file(s), ")
                      .Append(FormatSize(row.Bytes)).Append('.');
                }
                else if (row.HasFigures) // a result remembered from an earlier scan, being counted again
                {
                    sb.Append(row.Folders.ToString("#,##0")).Append(" folder(s), ")
                      .Append(row.Files.ToString("#,##0")).Append(" file(s), ")
                      .Append(FormatSize(row.Bytes)).Append('.').Append(nl)
                      .Append("Counted ").Append(DescribeAge(row.CachedWhenUtc))
                      .Append(row.State == FavFolderScanState.Scanning ? " - being counted again now." : " - queued to be counted again.");
                }
                else if (row.State == FavFolderScanState.Scanning)
                {
                    sb.Append("Counting now - ").Append(row.LiveFiles.ToString("#,##0")).Append(" file(s) so far.");
                }
                else
                {
                    sb.Append("Waiting its turn to be counted. Folders on the same drive are counted one at a time ")
                      .Append("so they do not slow each other down.");
                }
                // Partial and the cloud note apply to whichever figures were shown above,
                // remembered or fresh.
                if (row.Partial)
                {
                    sb.Append(nl).Append(nl)
                      .Append("≥ means part of this folder could not be read (Windows permissions, or a file ")
                      .Append("in use), so the real figures are AT LEAST these.");
                }
                if (row.CloudOnlyFiles > 0)
                {
                    sb.Append(nl).Append(nl)
                      .Append(row.CloudOnlyFiles.ToString("#,##0")).Append(" file(s) here are stored online only (")
                      .Append(FormatSize(row.CloudOnlyBytes))
                      .Append(" in the cloud) and are not counted - they are not on this PC and a backup skips them.");
                }
                break;
        }
        return sb.ToString();
    }

    /// <summary>
    /// How long ago previously counted figures were counted, in words.
    /// </summary>
    internal static string DescribeAge(DateTime whenUtc)
    {
        // MinValue marks figures with no known time.
        if (whenUtc == DateTime.MinValue) return "previously";
        var age = DateTime.UtcNow - whenUtc;
        // A time in the future, such as after a clock change, reads as "just now" rather than a
        // negative age.
        if (age < TimeSpan.Zero) return "just now";
        if (age.TotalMinutes < 2) return "just now";
        // 59.9 minutes truncates to "59 minutes ago"; 60 to 119 minutes both read "an hour ago".
        if (age.TotalMinutes < 60) return ((int)age.TotalMinutes) + " minutes ago";
        if (age.TotalHours < 2) return "an hour ago";
        if (age.TotalHours < 24) return ((int)age.TotalHours) + " hours ago";
        if (age.TotalDays < 2) return "yesterday";
        if (age.TotalDays < 7) return ((int)age.TotalDays) + " days ago";
        // Older than a week shows the local date instead of a relative age.
        return "on " + whenUtc.ToLocalTime().ToString("d MMM yyyy");
    }
}
