using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// Global Ctrl+Alt+F12 handler - "something is broken" from anywhere in the app.
    /// Registered as an application-wide message filter so it also works while a MODAL
    /// dialog runs the message loop. A second press while the bug report form is open is
    /// swallowed rather than stacking a second report over the first.
    /// </summary>
    internal sealed class BugReportKeyFilter : IMessageFilter
    {
        private const int WM_KEYDOWN = 0x0100;
        /// <summary>
        /// With Alt held, Windows delivers key presses as WM_SYSKEYDOWN, so both messages must be
        /// checked to catch Ctrl+Alt+F12.
        /// </summary>
        private const int WM_SYSKEYDOWN = 0x0104;

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WM_KEYDOWN && m.Msg != WM_SYSKEYDOWN)
            {
                return false;
            }
            // For key messages WParam is the virtual-key code, which Keys.F12 equals.
            if ((int)m.WParam != (int)Keys.F12)
            {
                return false;
            }
            // Only Control and Alt are masked, so an extra Shift still opens the form.
            if ((Control.ModifierKeys & (Keys.Control | Keys.Alt)) != (Keys.Control | Keys.Alt))
            {
                return false;
            }
            if (CrashReporter.BugReportOpen)
            {
                // Swallow the press rather than let a second form stack over the first.
                return true;
            }

            // The flag is set before ShowDialog because the dialog's nested message loop passes
            // keys through this same filter. It is reset in finally so a failed open does not
            // block every later press.
            CrashReporter.BugReportOpen = true;
            try
            {
                VerboseLog.Log("CTRL+ALT+F12 pressed - opening the bug report form.");
                using (var form = new FormBugReport())
                {
                    form.ShowDialog(Form.ActiveForm);
                }
            }
            catch (Exception ex)
            {
                VerboseLog.Log("Bug report form failed to open: " + ex.Message);
                VerboseLog.WriteEventLog(
                    "CreateBudgieBackupFile: Bug report form failed to open (CTRL+ALT+F12): " + ex.Message,
                    EventLogEntryType.Error,
                    eventID: 58);
            }
            finally
            {
                CrashReporter.BugReportOpen = false;
            }
            // Returning true consumes the key, so the focused control never sees it.
            return true;
        }
    }

    /// <summary>
    /// Redirectable root for every HKCU path this app reads or writes, so tests can run
    /// against a throwaway subtree. Without an override it is Registry.CurrentUser.
    /// </summary>
    internal static class RegistryRoot
    {
        private static RegistryKey? _testOverride;

        public static RegistryKey HKCU => _testOverride ?? Registry.CurrentUser;

        internal static void SetOverrideForTests(RegistryKey? root)
        {
            // Passing null restores Registry.CurrentUser.
            _testOverride = root;
        }
    }

    /// <summary>
    /// Scaling guard; currently disabled, so every run is allowed.
    /// </summary>
    internal static class ScalingGuard
    {
        internal static readonly bool Enabled;

        internal static bool AllowRun(bool quiet = false)
        {
            return true;
        }
    }

    /// <summary>
    /// In-memory file index stored in fixed-size chunks, bounded both by a file count and
    /// by an estimated memory budget. Once either limit is hit, further adds are refused
    /// and the index is marked capped.
    /// </summary>
    internal sealed class SearchIndex
    {
        internal const int MaxFiles = 8_000_000;
        internal const int ChunkSize = 65536;
        internal const long MinBudgetBytes = 128L * 1024 * 1024;
        internal const long MaxBudgetBytes = 768L * 1024 * 1024;
        internal const long UnknownMemoryBudgetBytes = 256L * 1024 * 1024;

        /// <summary>
        /// Entries live in jagged chunks of ChunkSize, each allocated on first use, rather than in
        /// one array sized for Capacity.
        /// </summary>
        private readonly Entry[][] _chunks;
        private int _count;
        private bool _capped;
        private long _bytes;

        internal int Capacity { get; }

        internal long BudgetBytes { get; }

        private readonly object _gate = new object();
        private readonly List<string> _dirs = new List<string>();
        /// <summary>
        /// The lookup is case-insensitive, so "C:\Data" and "c:\data" share one id and the first
        /// spelling is the one kept.
        /// </summary>
        private readonly Dictionary<string, int> _dirIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal DateTime TakenAt { get; } = DateTime.Now;

        internal SearchIndex(long budgetBytes = 0, int maxFiles = MaxFiles)
        {
            // A budget of zero or less means the budget is sized from this machine's memory.
            // Capacity is at least 1 whatever maxFiles says.
            BudgetBytes = budgetBytes > 0 ? budgetBytes : MachineBudgetBytes();
            Capacity = Math.Max(1, maxFiles);
            // This is ceiling division: 8,000,000 / 65,536 rounds up to 123 chunk slots.
            _chunks = new Entry[(Capacity + ChunkSize - 1) / ChunkSize][];
        }

        internal bool Complete { get; set; }

        internal bool Capped
        {
            get
            {
                lock (_gate)
                {
                    return _capped;
                }
            }
        }

        internal int Count
        {
            get
            {
                lock (_gate)
                {
                    return _count;
                }
            }
        }

        internal int DirectoryCount
        {
            get
            {
                lock (_gate)
                {
                    return _dirs.Count;
                }
            }
        }

        internal long EstimatedBytes
        {
            get
            {
                lock (_gate)
                {
                    return _bytes;
                }
            }
        }

        /// <summary>Adds one file. Returns false (and marks the index capped) when the
        /// file count or memory budget would be exceeded; a null name is ignored.</summary>
        internal bool Add(string directory, string name, long sizeBytes, DateTime modified, DateTime created, DateTime accessed, out int position)
        {
            position = -1;
            if (name == null)
            {
                return true;
            }
            if (directory == null)
            {
                directory = "";
            }

            lock (_gate)
            {
                bool newDirectory = !_dirIds.TryGetValue(directory, out int dirId);
                // The cost is the entry plus, for a directory not yet seen, its path. For example,
                // "report.pdf" in a new folder "C:\Docs" costs 72 + 20 + 56 + 14 = 162 bytes.
                long cost = FileBytes(name.Length) + (newDirectory ? DirectoryBytes(directory.Length) : 0L);
                // Limits are checked before anything changes, so a refused add leaves the index
                // untouched apart from the capped flag.
                if (_count >= Capacity || _bytes + cost > BudgetBytes)
                {
                    _capped = true;
                    return false;
                }
                if (newDirectory)
                {
                    dirId = _dirs.Count;
                    _dirs.Add(directory);
                    _dirIds[directory] = dirId;
                }

                // Entries fill slots 0 to Count-1 in order with no gaps, which ForEachMatch and
                // the watermark rely on.
                int slot = _count;
                int chunkIndex = slot / ChunkSize;
                var chunk = _chunks[chunkIndex] ??= new Entry[ChunkSize];
                chunk[slot % ChunkSize] = new Entry
                {
                    Name = name,
                    DirId = dirId,
                    SizeBytes = sizeBytes,
                    Modified = modified,
                    Created = created,
                    Accessed = accessed
                };
                _bytes += cost;
                position = slot;
                // _count advances only after the slot is written.
                _count = slot + 1;
                return true;
            }
        }

        /// <summary>
        /// There is no lock and no bounds check here, so position must be below Count.
        /// </summary>
        internal Entry GetEntry(int position)
        {
            return _chunks[position / ChunkSize][position % ChunkSize];
        }

        internal string Directory(int dirId)
        {
            lock (_gate)
            {
                return dirId >= 0 && dirId < _dirs.Count ? _dirs[dirId] : "";
            }
        }

        /// <summary>Calls onMatch for every entry below the watermark that passes the
        /// predicate, stopping early when cancelled.</summary>
        internal void ForEachMatch(int watermark, Func<Entry, bool> predicate, Action<string, Entry> onMatch, CancellationToken token)
        {
            if (predicate == null || onMatch == null)
            {
                return;
            }
            // Entries added after this snapshot of Count, or at or above the watermark, are not
            // visited.
            int limit = Math.Min(watermark, Count);
            for (int i = 0; i < limit; i++)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                var entry = GetEntry(i);
                if (predicate(entry))
                {
                    // Directory takes the lock once per match.
                    onMatch(Directory(entry.DirId), entry);
                }
            }
        }

        internal static long FileBytes(int nameLength)
        {
            // The per-file estimate is 72 fixed bytes plus 2 per UTF-16 character of the name.
            // EstimateBytes uses the same constants, so the two must change together.
            return 72L + 2L * nameLength;
        }

        internal static long DirectoryBytes(int pathLength)
        {
            return 56L + 2L * pathLength;
        }

        internal static long EstimateBytes(long fileCount, long nameChars, long directoryCount, long directoryChars)
        {
            return fileCount * 72L + nameChars * 2L + directoryCount * 56L + directoryChars * 2L;
        }

        /// <summary>A twentieth of physical memory, clamped between the minimum and
        /// maximum budget; unknown memory gets a fixed default.</summary>
        internal static long BudgetBytes_For(long totalPhysicalBytes)
        {
            if (totalPhysicalBytes <= 0)
            {
                return UnknownMemoryBudgetBytes;
            }
            // The budget is a twentieth of memory, clamped. 2 GB gives about 102 MB, raised to 128
            // MB; 8 GB gives about 410 MB; 16 GB gives about 820 MB, lowered to 768 MB.
            long budget = totalPhysicalBytes / 20;
            if (budget < MinBudgetBytes)
            {
                return MinBudgetBytes;
            }
            if (budget > MaxBudgetBytes)
            {
                return MaxBudgetBytes;
            }
            return budget;
        }

        internal static long MachineBudgetBytes()
        {
            long total = 0;
            try
            {
                // TotalAvailableMemoryBytes is the memory the GC considers available, which can be
                // a container or job limit rather than installed RAM.
                total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            }
            catch
            {
                // Unknown memory size: BudgetBytes_For falls back to the default budget.
            }
            return BudgetBytes_For(total);
        }

        internal struct Entry
        {
            public string Name;
            public int DirId;
            public long SizeBytes;
            public DateTime Modified;
            public DateTime Created;
            public DateTime Accessed;
        }
    }

    /// <summary>
    /// UI-independent rules of the file search: name matching, path helpers, size
    /// formatting, filters and the choice between walking the disk and filtering the index.
    /// </summary>
    public static class SearchLogic
    {
        /// <summary>Wildcards (* and ?) match the whole name; otherwise the pattern is a
        /// case-insensitive substring. An empty pattern matches nothing.</summary>
        public static Func<string, bool> BuildNameMatcher(string pattern)
        {
            // Leading and trailing spaces are ignored, and null counts as empty.
            pattern = pattern?.Trim() ?? "";
            if (pattern.Length == 0)
            {
                return _ => false;
            }
            if (pattern.IndexOfAny(new[] { '*', '?' }) >= 0)
            {
                // Regex.Escape turns * and ? into \* and \?, which are then swapped for .* and .
                // while everything else stays literal. "*.txt" becomes ^.*\.txt$, which is
                // anchored, so "notes.txt.bak" does not match.
                var rx = new Regex(
                    "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                return fn => fn != null && rx.IsMatch(fn);
            }
            // Without wildcards, "rep" also matches "Report.docx".
            return fn => fn != null && fn.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string NormalizeFolderPath(string path)
        {
            path = (path ?? "").Trim().TrimEnd('\\');
            // A bare "C:" means the current folder on that drive, so a root keeps its backslash.
            // "C:\" stays "C:\", while "D:\Backup\" becomes "D:\Backup".
            if (path.Length == 2 && path[1] == ':')
            {
                path += "\\";
            }
            return path;
        }

        public static string MakePrefix(string folder)
        {
            // The trailing backslash keeps "C:\Data" from matching "C:\Database\x". A root such as
            // "C:\" stays "C:\".
            return (folder ?? "").TrimEnd('\\') + "\\";
        }

        /// <summary>Returns (true, name) for the first location whose prefix starts the
        /// path, otherwise (false, "-").</summary>
        public static (bool, string) CheckBackedUp(string fullPath, (string, string)[] prefixes)
        {
            if (string.IsNullOrEmpty(fullPath) || prefixes == null)
            {
                return (false, "-");
            }
            // Item1 is the location name and Item2 its prefix. The first prefix in array order
            // wins, so with nested locations the more specific one must come first to be reported.
            foreach (var prefix in prefixes)
            {
                if (fullPath.StartsWith(prefix.Item2, StringComparison.OrdinalIgnoreCase))
                {
                    return (true, prefix.Item1);
                }
            }
            return (false, "-");
        }

        public static string FormatBytes(long b)
        {
            if (b < 0)
            {
                return "n/a";
            }
            // Units are binary. Values below 10 get one decimal and larger ones are whole numbers:
            // 1.5 GB shows "1.5 GB", 12.3 GB shows "12 GB". Formatting follows the current
            // culture.
            if (b >= 1024L * 1024 * 1024)
            {
                double gb = b / (1024d * 1024 * 1024);
                return gb.ToString(gb >= 10 ? "#,##0" : "0.0") + " GB";
            }
            if (b >= 1024L * 1024)
            {
                double mb = b / (1024d * 1024);
                return mb.ToString(mb >= 10 ? "#,##0" : "0.0") + " MB";
            }
            if (b >= 1024)
            {
                // Integer division truncates, so 1,536 bytes shows "1 KB".
                return (b / 1024).ToString("#,##0") + " KB";
            }
            return b.ToString("#,##0") + " B";
        }

        /// <summary>Shortens a long path to its head and tail joined by "...".</summary>
        public static string CompactPath(string path, int max)
        {
            if (string.IsNullOrEmpty(path) || path.Length <= max)
            {
                return path ?? "";
            }
            if (max < 5)
            {
                // This keeps at least one character on each side of the "...".
                max = 5;
            }
            // The result is never longer than max. With max 20, half is 8 and the result is 19
            // characters.
            int half = (max - 3) / 2;
            return path.Substring(0, half) + "..." + path.Substring(path.Length - half);
        }

        public static bool IsSingleSelection(int selectedCount)
        {
            return selectedCount == 1;
        }

        /// <summary>The one realized, selected row - or null when there is none or more
        /// than one.</summary>
        public static T? ResolveSingleSelection<T>(IEnumerable<T> rows, Func<T, bool> isRealized, Func<T, bool> isSelected) where T : class
        {
            if (rows == null)
            {
                return null;
            }
            T? selected = null;
            foreach (var row in rows)
            {
                if (row != null && isRealized(row) && isSelected(row))
                {
                    // A second selected row ends the search at once, so ambiguity yields null
                    // rather than the first row.
                    if (selected != null)
                    {
                        return null;
                    }
                    selected = row;
                }
            }
            return selected;
        }

        /// <summary>Combines a fully qualified folder with a bare file name; anything else
        /// gives null.</summary>
        public static string? ResultFullPath(string location, string fileName)
        {
            if (string.IsNullOrWhiteSpace(location) || string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }
            if (!Path.IsPathFullyQualified(location))
            {
                return null;
            }
            // A rooted name or one with folder parts would make Path.Combine drop or leave
            // location, so only plain names are combined.
            if (fileName.IndexOfAny(new[] { '\\', '/', ':' }) >= 0)
            {
                return null;
            }
            return Path.Combine(location, fileName);
        }

        public static SearchPlan ChooseSearchPlan(bool entireSystemScope, bool haveIndex)
        {
            return entireSystemScope && haveIndex ? SearchPlan.FilterIndex : SearchPlan.Walk;
        }

        public static bool ShouldAutoSearch(bool entireSystemScope, bool haveIndex, string text, string lastSearchedText)
        {
            if (!entireSystemScope || !haveIndex)
            {
                return false;
            }
            string current = (text ?? "").Trim();
            if (current.Length == 0)
            {
                return false;
            }
            // The comparison is trimmed and case-insensitive, so retyping the same text with
            // different case or spacing does not search again.
            return !string.Equals(current, (lastSearchedText ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The walk reports a file only when the index filter pass did not
        /// already cover it.</summary>
        public static bool WalkShouldMatch(int indexPosition, int watermark)
        {
            // Position -1 means the file is not in the index. This method and FilterPassCovers are
            // exact complements, so each file is reported by exactly one of the two passes.
            return indexPosition < 0 || indexPosition >= watermark;
        }

        public static bool FilterPassCovers(int indexPosition, int watermark)
        {
            return indexPosition >= 0 && indexPosition < watermark;
        }

        /// <summary>Minimum size plus an optional date range [from, to) on the chosen date
        /// field: 1 = created, 2 = accessed, anything else = modified.</summary>
        public static bool PassesFilters(long sizeBytes, DateTime modified, DateTime created, DateTime accessed, long minBytes, int dateField, DateTime? from, DateTime? to)
        {
            // The size minimum applies even when no date range is given. A minBytes of 0 admits
            // every non-negative size.
            if (sizeBytes < minBytes)
            {
                return false;
            }
            if (!from.HasValue && !to.HasValue)
            {
                return true;
            }
            DateTime date;
            switch (dateField)
            {
                case 1:
                    date = created;
                    break;
                case 2:
                    date = accessed;
                    break;
                default:
                    date = modified;
                    break;
            }
            if (from.HasValue && date < from.Value)
            {
                return false;
            }
            // to is exclusive, so a range from one midnight to the next covers exactly one day.
            if (to.HasValue && date >= to.Value)
            {
                return false;
            }
            return true;
        }

        public static LocationTarget ChooseLocationTarget(bool fileExists, bool folderExists)
        {
            // An existing file takes precedence over its folder.
            if (fileExists)
            {
                return LocationTarget.SelectFile;
            }
            return folderExists ? LocationTarget.Folder : LocationTarget.None;
        }

        /// <summary>Explorer arguments that select the file, or null for a path that
        /// cannot be quoted safely.</summary>
        public static string? ExplorerSelectArguments(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return null;
            }
            // A quote would end the quoted argument early, and a trailing backslash would escape
            // the closing quote under the usual argument-parsing rules.
            if (fullPath.IndexOf('"') >= 0 || fullPath.EndsWith("\\", StringComparison.Ordinal))
            {
                return null;
            }
            return "/select,\"" + fullPath + "\"";
        }

        public enum LocationTarget
        {
            None = 0,
            Folder = 1,
            SelectFile = 2,
        }

        public enum SearchPlan
        {
            Walk = 0,
            FilterIndex = 1,
        }
    }

    /// <summary>
    /// The state of the secondary backup location as shown in the UI.
    /// </summary>
    internal readonly struct SecondaryFieldState
    {
        public SecondaryFieldState(bool ticked, string folder)
        {
            Ticked = ticked;
            // null becomes empty, so Folder is never null.
            Folder = folder ?? "";
        }

        /// <summary>Whether the secondary location is ticked.</summary>
        public bool Ticked { get; }

        /// <summary>The secondary location's Backup Folder textbox, or empty.</summary>
        public string Folder { get; }
    }

    /// <summary>
    /// A record of ONE drive's state, captured once.
    /// </summary>
    internal readonly struct DriveSnapshotEntry
    {
        /// <summary>The name is trimmed; null becomes empty.</summary>
        public DriveSnapshotEntry(string name, bool isReady)
        {
            Name = (name ?? "").Trim();
            IsReady = isReady;
        }

        public string Name { get; }
        public bool IsReady { get; }
    }

    /// <summary>
    /// A verdict on which secondary-storage locations an operation may look at.
    /// </summary>
    internal sealed class SecondaryDriveDecision
    {
        /// <summary>The drive the verdict applies to, or empty.</summary>
        public string Drive { get; init; } = "";

        public SecondaryDriveChoice Choice { get; init; }

        /// <summary>The candidate locations, in the order they are tried.</summary>
        public IReadOnlyList<string> Candidates { get; init; } = System.Array.Empty<string>();

        /// <summary>True when a drive that was not ready was seen while deciding.</summary>
        public bool SawDriveThatIsNotReady { get; init; }
    }
}
