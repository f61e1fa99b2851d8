using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// Remembers each Fav Folder's last count so reopening the table shows the remembered
    /// figures right away rather than "counting..." every single time.
    ///
    /// Kept in the USER's own registry (HKCU, not HKLM), written without elevation, as a
    /// JSON value under a Budgie Backup sub-key.
    ///
    /// Best-effort throughout: a corrupt, stale or unwritable cache only costs a re-count.
    /// </summary>
    internal static class FavFolderCountCache
    {
        /// <summary>
        /// The sub-key sits under HKCU, so each Windows user keeps separate counts.
        /// </summary>
        private const string SubKey = @"Software\Braroren.com\Budgie Backup\Fav Folders";
        private const string ValueName = "Counts";

        // A cap: every distinct path ever listed leaves a record, so the value could
        // otherwise grow without limit. Oldest go first.
        internal const int MaxEntries = 200;

        // Entries older than this are dropped on load and simply counted again.
        internal static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>Matching key for a path: case-insensitive, no trailing slash.</summary>
        internal static string NormalisePath(string path)
        {
            // Upper-casing with the invariant culture matches the case-insensitive lookup used for
            // Windows paths. Trailing separators are trimmed, so "C:\Data\" and "c:/data" give the
            // same key. A bare "C:\" becomes "C:".
            return (path ?? "").Trim().TrimEnd('\\', '/').ToUpperInvariant();
        }

        /// <summary>
        /// Loads every fresh entry, keyed by normalised path. An absent/empty value, or a
        /// missing sub-key, are plain "nothing cached" - not news.
        /// </summary>
        internal static Dictionary<string, Entry> LoadAll()
        {
            // The comparer is ordinal because the keys are already upper-cased by NormalisePath.
            Dictionary<string, Entry> map = new Dictionary<string, Entry>(StringComparer.Ordinal);
            try
            {
                using (RegistryKey? key = RegistryRoot.HKCU.OpenSubKey(SubKey, writable: false))
                {
                    string? json = key?.GetValue(ValueName) as string;
                    if (string.IsNullOrWhiteSpace(json)) { return map; }

                    List<Entry>? entries = JsonSerializer.Deserialize<List<Entry>>(json, JsonOptions);
                    if (entries is null) { return map; }

                    DateTime now = DateTime.UtcNow;
                    foreach (Entry e in entries)
                    {
                        if (e is null || e.Path is null || e.Path.Length == 0) { continue; }
                        // The age is measured against the UTC time of the load, so stale entries
                        // drop out without any separate clean-up write.
                        if (now - e.WhenUtc > MaxAge) { continue; }    // stale - re-count instead
                        // When two entries normalise to the same path, the one later in the stored
                        // list wins.
                        map[NormalisePath(e.Path)] = e;
                    }
                }
            }
            catch (Exception ex)
            {
                VerboseLog.Log("FavFolderCountCache: could not read the remembered folder counts (" + ex.GetType().Name + ": " + ex.Message + ") - they will simply be counted again.", VerboseLog.LogLevel.Medium);
            }
            return map;
        }

        /// <summary>
        /// Saves entries, newest first, trimmed to <see cref="MaxEntries"/>. Returns true
        /// if the value was written.
        /// </summary>
        internal static bool SaveAll(IEnumerable<Entry> entries)
        {
            try
            {
                // Blank paths are dropped, the newest are kept, and the list is cut to MaxEntries,
                // so the registry value stays bounded. For example, 250 entries are saved as the
                // 200 with the latest WhenUtc.
                string value = JsonSerializer.Serialize(entries.Where(e => e is not null && !string.IsNullOrWhiteSpace(e.Path)).OrderByDescending(e => e.WhenUtc).Take(MaxEntries).ToList(), JsonOptions);
                using (RegistryKey? key = RegistryRoot.HKCU.CreateSubKey(SubKey, writable: true))
                {
                    if (key is null) { return false; }
                    key.SetValue(ValueName, value, RegistryValueKind.String);
                    return true;
                }
            }
            catch (Exception ex)
            {
                VerboseLog.Log("FavFolderCountCache: could not save the remembered folder counts (" + ex.GetType().Name + ": " + ex.Message + ").", VerboseLog.LogLevel.Medium);
                return false;
            }
        }

        /// <summary>
        /// Seeds rows that have no figures of their own from the cache - marked as
        /// counted previously. No write back: the count is unchanged.
        /// </summary>
        internal static void Seed(IReadOnlyList<FavFolderRow> rows)
        {
            if (rows.Count == 0) { return; }

            Dictionary<string, Entry> cache = LoadAll();
            if (cache.Count == 0) { return; }

            foreach (FavFolderRow row in rows)
            {
                // A row that already holds figures is the better answer.
                if (row.HasFigures) { continue; }
                if (!cache.TryGetValue(NormalisePath(row.Path), out Entry? e)) { continue; }

                // The final argument keeps the original count time, so the tool-tip can say how
                // old the figure is. The true flag marks the row as coming from the cache, so
                // Remember does not re-save it under a new time.
                row.ApplyCounts(new FavFolderCounts { Folders = e.Folders, Files = e.Files, Bytes = e.Bytes, Partial = e.Partial, CloudOnlyFiles = e.CloudOnlyFiles, CloudOnlyBytes = e.CloudOnlyBytes }, true, e.WhenUtc);
            }
        }

        /// <summary>
        /// Writes every Done count that actually came from a fresh scan, merged over what
        /// is already remembered (so a folder never scanned this session keeps its number).
        /// </summary>
        internal static void Remember(IReadOnlyList<FavFolderRow> rows)
        {
            try
            {
                // Only Done rows filled by a scan in this session are saved. Rows shown from the
                // cache keep their stored time, so the seven-day age limit is not reset.
                List<FavFolderRow> fresh = rows.Where(r => r.State == FavFolderScanState.Done && r.HasFigures && !r.FromCache).ToList();
                if (fresh.Count == 0) { return; }

                // Loading first keeps entries for folders that were not scanned this session.
                // Entries older than seven days are left out of the merge.
                Dictionary<string, Entry> merged = LoadAll();
                DateTime now = DateTime.UtcNow;
                foreach (FavFolderRow r in fresh)
                {
                    string key = NormalisePath(r.Path);
                    if (key.Length == 0) { continue; }
                    merged[key] = new Entry { Path = r.Path, Folders = r.Folders, Files = r.Files, Bytes = r.Bytes, Partial = r.Partial, CloudOnlyFiles = r.CloudOnlyFiles, CloudOnlyBytes = r.CloudOnlyBytes, WhenUtc = now };
                }
                SaveAll(merged.Values);
            }
            catch (Exception ex)
            {
                VerboseLog.Log("FavFolderCountCache.Remember Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.Medium);
            }
        }

        /// <summary>One remembered folder. Public properties for the JSON deserialiser.</summary>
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
}
