/*
 * Defines the favourite entry record and two static stores, for folders and for files, that
 * forward each load, save and add to FavStore with a kind selector. It also holds the containers a
 * background folder scan fills in and a ListView comparer that sorts favourite rows by the clicked
 * column. The comparer reads FavFolderRow objects from each item's Tag and always falls back to
 * the rows' Index for a stable order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace BudgieBackupSysTray
{
    // One favourited folder.
    internal sealed class FavFolder
    {
        public string Path { get; set; } = "";
        public string Note { get; set; } = "";
    }

    internal static class FavFolders // One store of favourited folders.
    {
        public static List<FavFolder> LoadAll() => FavStore.LoadAll(FavKind.Folders);

        public static bool SaveAll(List<FavFolder> folders) => FavStore.SaveAll(FavKind.Folders, folders);

        public static FavAddResult AddIfNew(string path, string note) => FavStore.AddIfNew(FavKind.Folders, path, note);
    }

    internal static class FavFiles // One store of favourited files - same shape as FavFolders above, different store.
    {
        /// <summary>
        /// Favourite files reuse the FavFolder record, so an entry here is a path and a note like a
        /// folder entry.
        /// </summary>
        public static List<FavFolder> LoadAll() => FavStore.LoadAll(FavKind.Files);
        public static bool SaveAll(List<FavFolder> files) => FavStore.SaveAll(FavKind.Files, files);
        public static FavAddResult AddIfNew(string path, string note) => FavStore.AddIfNew(FavKind.Files, path, note);
    }

    // Totals for one favourite folder, filled by a background scan.
    internal sealed class FavFolderCounts
    {
        public long Folders;
        public long Files;
        public long Bytes;
        /// <summary>
        /// The cloud-only figures are a subset of Files and Bytes, not extra to them.
        /// </summary>
        public bool Partial;
        // The portion of Files/Bytes that is cloud-only.
        public long CloudOnlyFiles;
        public long CloudOnlyBytes;
        public FavFolderCounts() { }
    }

    // What one folder scan settles.
    internal sealed class FavFolderScanOutcome
    {
        public bool Missing;
        public bool Cancelled;
        public FavFolderCounts Counts = new FavFolderCounts();
    }

    // Sorts the favourites list by whichever column was clicked.
    internal sealed class FavFolderRowComparer : IComparer
    {
        private readonly int _column;
        private readonly bool _ascending;

        internal FavFolderRowComparer(int column, bool ascending)
        {
            _column = column;
            _ascending = ascending;
        }

        public int Compare(object x, object y)
        {
            // Items whose Tag is not a FavFolderRow compare as equal, so they keep no defined
            // order against other items.
            FavFolderRow a = (x as ListViewItem)?.Tag as FavFolderRow;
            FavFolderRow b = (y as ListViewItem)?.Tag as FavFolderRow;
            if (a == null || b == null)
            {
                return 0;
            }
            // Column 0 sorts by path, 1 by note with null treated as empty, and 2 to 4 by the
            // folder, file and byte totals. Any other column index keeps the original Index order.
            switch (_column)
            {
                case 0:
                    return Finish(string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase), a, b);
                case 1:
                    return Finish(string.Compare(a.Folder.Note ?? "", b.Folder.Note ?? "", StringComparison.OrdinalIgnoreCase), a, b);
                case 2:
                    return Numeric(a, b, r => r.Folders);
                case 3:
                    return Numeric(a, b, r => r.Files);
                case 4:
                    return Numeric(a, b, r => r.Bytes);
                default:
                    return Tiebreak(a, b);
            }
        }

        // Rows without usable figures always sort after those with them, whichever the direction.
        private int Numeric(FavFolderRow a, FavFolderRow b, Func<FavFolderRow, long> value)
        {
            bool knownA = IsKnown(a);
            bool knownB = IsKnown(b);
            if (!knownA && !knownB)
            {
                return Tiebreak(a, b);
            }
            if (!knownA)
            {
                // These fixed 1/-1 results bypass Finish, so they are not inverted for descending
                // order.
                return 1;
            }
            if (!knownB)
            {
                return -1;
            }
            // For a descending sort where a.Files is 10 and b.Files is 5, CompareTo gives 1 and
            // Finish flips it to -1, so a comes first.
            return Finish(value(a).CompareTo(value(b)), a, b);
        }

        internal static bool IsKnown(FavFolderRow row)
        {
            // A row counts as known only when it has figures and its scan state is neither Missing
            // nor Failed.
            return row.HasFigures && row.State != FavFolderScanState.Missing && row.State != FavFolderScanState.Failed;
        }

        private int Finish(int comparison, FavFolderRow a, FavFolderRow b)
        {
            if (comparison != 0)
            {
                return _ascending ? comparison : -comparison;
            }
            return Tiebreak(a, b);
        }

        /// <summary>
        /// The tiebreak is never inverted, so equal rows stay in Index order in either sort
        /// direction.
        /// </summary>
        private static int Tiebreak(FavFolderRow a, FavFolderRow b)
        {
            return a.Index.CompareTo(b.Index);
        }
    }
}
