using System.IO;
using System.Text.Json;

namespace BudgieBackupSysTray;

/// <summary>
/// Remembers the last counted contents of each favourite folder, so the Favourite Folders window
/// can show figures immediately on open instead of "counting…". The counting runs again as usual;
/// this only supplies the starting figures, clearly dated, which the fresh count replaces as each one lands.
/// </summary>
internal static class FavFolderCountCache
{
    private const string SubKey = @"Software\Braroren.com\Budgie Backup\Fav Folders";
    private const string ValueName = "Counts";

    // A count is rewritten every time a fresh one lands, so this is normally a handful of entries.
    // The cap stops a LAN full of favourites from growing the HKCU value without bound.
    internal const int MaxEntries = 200;

    // After this long a remembered figure is no longer worth prefilling.
    internal static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    /// <summary>
    /// Case-insensitive names let the stored list still load if the stored property casing differs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    // Same folder typed with a different case or a trailing slash must find the same count.
    internal static string NormalisePath(string path) => (path ?? "").Trim().TrimEnd('\\', '/').ToUpperInvariant();

    /// <summary>Every remembered count, keyed by normalised path. Never throws.</summary>
    internal static Dictionary<string, Entry> LoadAll()
    {
        // Ordinal is enough because keys are already upper-cased by NormalisePath.
        var result = new Dictionary<string, Entry>(StringComparer.Ordinal);
        try
        {
            using var key = RegistryRoot.HKCU.OpenSubKey(SubKey);
            var json = key?.GetValue(ValueName) as string;
            if (string.IsNullOrWhiteSpace(json)) return result;

            var list = JsonSerializer.Deserialize<List<Entry>>(json, JsonOptions);
            if (list == null) return result;

            var now = DateTime.UtcNow;
            foreach (var e in list)
            {
                if (e == null) continue;
                e.Path ??= "";
                // Entries older than MaxAge are dropped here, and so are never written back by
                // Remember's save.
                if (e.Path.Length == 0 || now - e.WhenUtc > MaxAge) continue;
                // Two stored entries for the same folder collapse to one; the later one in the
                // list wins.
                result[NormalisePath(e.Path)] = e;
            }
        }
        catch (Exception ex)
        {
            VerboseLog.Log("FavFolderCountCache: could not read the remembered folder counts (" +
                           ex.GetType().Name + ": " + ex.Message + ") - they will simply be counted again.",
                           VerboseLog.LogLevel.Medium);
        }
        return result;
    }

    /// <summary>Replace the whole remembered set, keeping only the most recently counted ones. Never throws.</summary>
    internal static bool SaveAll(IEnumerable<Entry> entries)
    {
        try
        {
            // Newest first, so once more than MaxEntries exist the oldest counts are the ones
            // dropped.
            var kept = entries
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.Path))
                .OrderByDescending(e => e.WhenUtc)
                .Take(MaxEntries)
                .ToList();

            var json = JsonSerializer.Serialize(kept, JsonOptions);
            // The whole list is one string value, rewritten in full each save.
            using var key = RegistryRoot.HKCU.CreateSubKey(SubKey);
            if (key == null) return false;
            key.SetValue(ValueName, json, Microsoft.Win32.RegistryValueKind.String);
            return true;
        }
        catch (Exception ex)
        {
            VerboseLog.Log("FavFolderCountCache: could not save the remembered folder counts (" +
                           ex.GetType().Name + ": " + ex.Message + ").", VerboseLog.LogLevel.Medium);
            return false;
        }
    }

    /// <summary>Give the rows their remembered figures before counting starts, so nothing is blank.</summary>
    internal static void Seed(IReadOnlyList<FavFolderRow> rows)
    {
        if (rows.Count == 0) return;
        var cached = LoadAll();
        if (cached.Count == 0) return;
        foreach (var row in rows)
        {
            // A row that already has figures is not overwritten by a remembered, possibly older,
            // count.
            if (row.HasFigures) continue;
            if (cached.TryGetValue(NormalisePath(row.Path), out var entry))
            {
                row.ApplyCounts(new FavFolderCounts
                {
                    Folders = entry.Folders,
                    Files = entry.Files,
                    Bytes = entry.Bytes,
                    Partial = entry.Partial,
                    CloudOnlyFiles = entry.CloudOnlyFiles,
                    CloudOnlyBytes = entry.CloudOnlyBytes
                }, fromCache: true, entry.WhenUtc);
            }
        }
    }

    /// <summary>
    /// Remember every count that has just been freshly counted this run. Rows still showing a
    /// REMEMBERED result (fromCache) are skipped: rewriting each of them on every open would keep
    /// resetting a days-old list to "just now" and defeat the whole idea. Never throws.
    /// </summary>
    internal static void Remember(IReadOnlyList<FavFolderRow> rows)
    {
        try
        {
            // Only completed fresh counts are written; partial ones are stored too, keeping their
            // Partial flag.
            var fresh = rows.Where(r => r.State == FavFolderScanState.Done && r.HasFigures && !r.FromCache).ToList();
            if (fresh.Count == 0) return;

            // Merges into what is already stored so remembered counts for folders not shown this
            // run survive.
            var all = LoadAll();
            var when = DateTime.UtcNow;
            foreach (var row in fresh)
            {
                var key = NormalisePath(row.Path);
                // A blank path normalises to an empty key and is not stored.
                if (key.Length == 0) continue;
                // Every row saved in this call shares one timestamp, the save time rather than
                // when each count finished.
                all[key] = new Entry
                {
                    Path = row.Path,
                    Folders = row.Folders,
                    Files = row.Files,
                    Bytes = row.Bytes,
                    Partial = row.Partial,
                    CloudOnlyFiles = row.CloudOnlyFiles,
                    CloudOnlyBytes = row.CloudOnlyBytes,
                    WhenUtc = when
                };
            }
            SaveAll(all.Values);
        }
        catch (Exception ex)
        {
            VerboseLog.Log("FavFolderCountCache.Remember Exception." + Environment.NewLine +
                           "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.Medium);
        }
    }

    internal sealed class Entry
    {
        public string Path { get; set; } = "";
        public long Folders { get; set; }
        public long Files { get; set; }
        public long Bytes { get; set; }
        public bool Partial { get; set; }
        public long CloudOnlyFiles { get; set; }
        public long CloudOnlyBytes { get; set; }
        public DateTime WhenUtc { get; set; }
    }
}
