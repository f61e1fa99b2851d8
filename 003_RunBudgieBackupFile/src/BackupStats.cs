using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace RunBudgieBackupFile
{
    // Persistent run statistics. Every real finished run is recorded TWICE -
    // INDEPENDENTLY, so a failure in either one never takes the other down as well:
    //   1. INTO the checklist/task file itself (so the statistics travel with the file).
    //   2. Into a GLOBAL per-user store in the registry (survives file changes / re-saves and
    //      feeds the badge high-water marks).
    internal static class BackupStats
    {
        /// <summary>
        /// Root key under HKEY_CURRENT_USER for the global totals. Each value is stored as an
        /// invariant-culture string, not a DWORD or QWORD.
        /// </summary>
        private const string RegAppKey = @"Software\Braroren.com\Budgie Backup";
        private const string RegBadgesKey = @"Software\Braroren.com\Budgie Backup\Badges";

        // Bump whenever the file layout changes.
        private const int StatsFormatVersion = 15;
        /// <summary>
        /// Cap on RunStats entries in the file. The oldest entries are dropped first once a run
        /// pushes the count past this.
        /// </summary>
        private const int MaxRunStatsEntries = 1000;
        // Safety net: never attempt to update a file larger than this (guards against a
        // runaway/garbage path).
        private const long MaxFileBytes = 5L * 1024 * 1024;  // 5 MB

        /// <summary>Record a finished run into the task file AND the global registry store.</summary>
        public static void RecordRun(string? filePath, RunSummary summary)
        {
            // Without a summary nothing is recorded, so neither the file nor the registry changes.
            if (summary == null) return;

            // Binary gigabytes: 1,610,612,736 bytes gives 1.5.
            double gb = summary.BytesCopied / (1024d * 1024 * 1024);
            double hours = summary.Elapsed.TotalHours;
            bool success = summary.Success;
            // One timestamp is shared by the file and the registry, so both stores carry the same
            // moment for this run.
            string whenUtc = DateTime.UtcNow.ToString("o");
            string summaryLine = BuildSummaryLine(summary);
            string tookHms = summary.Elapsed.ToString(@"hh\:mm\:ss");

            // Write to the file (independent of the registry step - a failure in either
            // one is caught and logged on its own, so it can never block the other).
            UpdateFile(filePath, success, summary.FilesCopied, summary.FoldersCopied, gb, hours, whenUtc, summaryLine, tookHms);

            // Write to the registry (the global store + badge high-water marks). UpdateRegistry
            // hands back the exact totals it just wrote (null if that failed), so the badge step
            // reuses the SAME numbers rather than re-reading them.
            BadgeTotals? afterTotals = UpdateRegistry(success, summary.FilesCopied, summary.FoldersCopied, gb, hours, whenUtc);
            // Badges are only judged against totals that were actually written. If the registry
            // step failed, no badge can be awarded from stale numbers.
            if (afterTotals.HasValue)
            {
                // Badges - award any stat-quantity badge crossed by THIS run, from the
                // registry totals just updated. Best-effort; a failure here never un-writes the
                // stats above.
                UpdateBadges(afterTotals.Value);
            }
        }

        /// <summary>
        /// Cancelled is checked before Success, so a cancelled run never reads as "Failed". Only
        /// the first error is appended, and only when the run did not succeed.
        /// </summary>
        private static string BuildSummaryLine(RunSummary s)
        {
            string result = s.Cancelled ? "Cancelled" : (s.Success ? "Success" : "Failed");
            string line = $"{result}: {s.FilesCopied:#,##0} file(s), {s.FoldersCopied:#,##0} folder(s), " +
                          $"{s.BytesCopied / (1024d * 1024 * 1024):0.00} GB in {s.Elapsed:hh\\:mm\\:ss}";
            if (!s.Success && s.Errors != null && s.Errors.Count > 0) line += " - " + s.Errors[0];
            return line;
        }

        // ----------------------------------------------------------------- task file
        private static void UpdateFile(string? filePath, bool success, long files, long folders,
            double gb, double hours, string whenUtc, string summaryLine, string tookHms)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                VerboseLog.Log("BackupStats: no source file path - file stats skipped.");
                return;
            }
            try
            {
                // The file is never recreated here. If it is missing, it is left missing.
                if (!File.Exists(filePath))
                {
                    // The checklist file is gone. Skip; the registry store keeps the statistics (UpdateRegistry).
                    return;
                }
                // The size is checked before reading, so an oversized file is never loaded into
                // memory.
                if (new FileInfo(filePath).Length > MaxFileBytes)
                {
                    VerboseLog.Log("BackupStats: file is over the size cap - stats not written to it.");
                    return;
                }

                // Keep every unknown field untouched.
                JsonObject root;
                try
                {
                    // Valid JSON whose root is not an object, such as an array, is left untouched
                    // and no stats are written to it.
                    root = JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject;
                    if (root == null) return;
                }
                catch (Exception ex)
                {
                    VerboseLog.Log("BackupStats: could not parse the file for stats - " + ex.Message);
                    return;
                }

                // The run count is read back as int here but as long in the registry. The per-file
                // count is what numbers the RunStats entries.
                int runs = GetInt(root, "TotalRuns") + 1;
                int ok = GetInt(root, "TotalRunsSuccess") + (success ? 1 : 0);
                int fail = GetInt(root, "TotalRunsErrors") + (success ? 0 : 1);

                root["TotalRuns"] = runs;
                root["TotalRunsSuccess"] = ok;
                root["TotalRunsErrors"] = fail;
                // The running totals are rounded to 3 places on every write, so tiny runs can be
                // absorbed. For example, 0.0004 GB added to 1.000 stays 1.000.
                root["TotalGBBackedUp"] = Round(GetDouble(root, "TotalGBBackedUp") + gb, 3);
                root["TotalFilesBackedUp"] = GetLong(root, "TotalFilesBackedUp") + files;
                root["TotalFoldersBackedUp"] = GetLong(root, "TotalFoldersBackedUp") + folders;
                root["TotalTimeBackingUpHours"] = Round(GetDouble(root, "TotalTimeBackingUpHours") + hours, 3);
                root["LastBackupRunUtc"] = whenUtc;
                root["LastBackupRunTime"] = tookHms;

                // A RunStats value that is not an array is replaced by a fresh empty array, and
                // its old contents are lost.
                JsonArray? runStats = root["RunStats"] as JsonArray;
                if (runStats == null)
                {
                    runStats = new JsonArray();
                    root["RunStats"] = runStats;
                }
                runStats.Add(new JsonObject
                {
                    ["Run"] = runs,
                    ["RunDateUtc"] = whenUtc,
                    ["Success"] = success,
                    ["Files"] = files,
                    ["Folders"] = folders,
                    ["GB"] = Round(gb, 3),
                    ["DurationHours"] = Round(hours, 4),
                    ["Summary"] = summaryLine
                });
                while (runStats.Count > MaxRunStatsEntries) runStats.RemoveAt(0);   // bounded growth

                // The version stamp is written after the data, on every run, whatever version the
                // file had before.
                root["FormatVersion"] = StatsFormatVersion;

                WriteAtomic(filePath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                VerboseLog.Log($"BackupStats: recorded run #{runs} into {Path.GetFileName(filePath)}.");
            }
            catch (Exception ex)
            {
                VerboseLog.Log("BackupStats: file stats update failed - " + ex.Message);
                VerboseLog.WriteEventLog(
                    "RunBudgieBackupFile: run-statistics write FAILED (file)." + Environment.NewLine +
                    "- File: " + filePath + Environment.NewLine + Environment.NewLine +
                    "Trace: " + Environment.NewLine + ex.Message,
                    System.Diagnostics.EventLogEntryType.Warning, 329);
            }
        }

        /// <summary>Write via a temp file + replace, so a crash mid-write can't leave a
        /// half-written (broken) task file.</summary>
        private static void WriteAtomic(string filePath, string content)
        {
            // The temp file sits next to the target so the replace stays on the same volume.
            string tmp = filePath + ".statstmp";
            File.WriteAllText(tmp, content);
            try
            {
                // File.Replace swaps the file in one step. Passing null means no backup copy is
                // kept.
                File.Replace(tmp, filePath, null);
            }
            catch
            {
                // Fallback when the replace fails: a plain overwrite, which is not atomic. The
                // temp file is deleted only on this path.
                File.Copy(tmp, filePath, true);
                try { File.Delete(tmp); } catch { /* harmless leftover */ }
            }
        }

        // ----------------------------------------------------------------- registry
        /// <summary>
        /// Update the independent per-user registry store and return the exact new
        /// totals it wrote.
        /// Returns null if the registry step failed (the caller then skips badges).
        /// </summary>
        private static BadgeTotals? UpdateRegistry(bool success, long files, long folders, double gb, double hours, string whenUtc)
        {
            try
            {
                // CreateSubKey opens or creates the key, so the first run starts every total at 0.
                using var app = Registry.CurrentUser.CreateSubKey(RegAppKey);
                if (app == null) return null;

                // Every read happens before any write. A throw partway through the writes can
                // leave some values updated and others not.
                long newRuns = GetRegLong(app, "GlobalTotalRuns") + 1;
                double newGB = GetRegDouble(app, "GlobalTotalGBBackedUp") + gb;
                long newFiles = GetRegLong(app, "GlobalTotalFilesBackedUp") + files;
                long newFolders = GetRegLong(app, "GlobalTotalFoldersBackedUp") + folders;
                double newHours = GetRegDouble(app, "GlobalTotalTimeBackingUpHours") + hours;

                SetLong(app, "GlobalTotalRuns", newRuns);
                SetLong(app, "GlobalTotalRunsSuccess", GetRegLong(app, "GlobalTotalRunsSuccess") + (success ? 1 : 0));
                SetLong(app, "GlobalTotalRunsErrors", GetRegLong(app, "GlobalTotalRunsErrors") + (success ? 0 : 1));
                SetDouble(app, "GlobalTotalGBBackedUp", newGB);
                SetLong(app, "GlobalTotalFilesBackedUp", newFiles);
                SetLong(app, "GlobalTotalFoldersBackedUp", newFolders);
                SetDouble(app, "GlobalTotalTimeBackingUpHours", newHours);
                app.SetValue("GlobalLastRunUtc", whenUtc, RegistryValueKind.String);
                VerboseLog.Log("BackupStats: global registry totals updated.");
                // The success and error counts are not part of the badge totals, since they are
                // written but not returned.
                return new BadgeTotals(newRuns, newGB, newFiles, newFolders, newHours);
            }
            catch (Exception ex)
            {
                VerboseLog.Log("BackupStats: registry stats update failed - " + ex.Message);
                VerboseLog.WriteEventLog(
                    "RunBudgieBackupFile: run-statistics write FAILED (registry)." + Environment.NewLine + Environment.NewLine +
                    "Trace: " + Environment.NewLine + ex.Message,
                    System.Diagnostics.EventLogEntryType.Warning, 329);
                return null;
            }
        }


        // ----------------------------------------------------------------- badges
        /// <summary>
        /// Award every stat-quantity badge whose threshold this run just crossed.
        /// totals is the registry state AFTER this run (written by UpdateRegistry). One-way: each badge's date is
        /// written once. Best-effort - never affects the run or the already-written stats.
        /// </summary>
        private static void UpdateBadges(BadgeTotals totals)
        {
            try
            {
                using var badgeKey = Registry.CurrentUser.CreateSubKey(RegBadgesKey);
                if (badgeKey == null) return;
                foreach (BadgeDef def in BadgeCatalog.All)
                {
                    // With a threshold of 100, a total of 99.9999999999 still counts as crossed.
                    const double eps = 1e-9;   // GB are floats; a hair of slack so exact thresholds still fire
                    double value = totals.For(def.Category);
                    // This means value >= threshold minus eps, written as a negation.
                    bool crossed = !(value + eps < def.Threshold);
                    // Whether a badge is held depends only on whether its value exists. A badge is
                    // never revoked, even if the totals drop later.
                    bool already = badgeKey.GetValue(def.Key) != null;
                    if (crossed && !already)
                    {
                        badgeKey.SetValue(def.Key, DateTime.UtcNow.ToString("o"), RegistryValueKind.String);
                        VerboseLog.Log("BackupStats: badge earned - " + def.Label);
                        VerboseLog.WriteEventLog(
                            "RunBudgieBackupFile: badge earned - " + def.Symbol + " " + def.Label + ".",
                            System.Diagnostics.EventLogEntryType.Information, 330);
                    }
                }
            }
            catch (Exception ex)
            {
                VerboseLog.Log("BackupStats: badge update failed - " + ex.Message);
            }
        }

        // ----------------------------------------------------------------- helpers
        private static double Round(double v, int digits) => Math.Round(v, digits, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Unchecked narrowing: a stored value above int.MaxValue wraps around instead of throwing.
        /// </summary>
        private static int GetInt(JsonObject o, string name) => (int)GetLong(o, name);

        private static long GetLong(JsonObject o, string name)
        {
            // A missing value, a non-number or a mismatched type reads as 0, so a damaged field
            // restarts from zero instead of blocking the update.
            try { return (o[name] as JsonValue)?.TryGetValue<long>(out long v) == true ? v : 0L; }
            catch { return 0L; }
        }

        private static double GetDouble(JsonObject o, string name)
        {
            try { return (o[name] as JsonValue)?.TryGetValue<double>(out double v) == true ? v : 0d; }
            catch { return 0d; }
        }

        /// <summary>
        /// Only string values parse. A value stored as DWORD or QWORD reads as 0 because the "as
        /// string" cast yields null.
        /// </summary>
        private static long GetRegLong(RegistryKey key, string name) =>
            long.TryParse(key.GetValue(name) as string, NumberStyles.Any, CultureInfo.InvariantCulture, out long v) ? v : 0L;

        private static double GetRegDouble(RegistryKey key, string name) =>
            double.TryParse(key.GetValue(name) as string, NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? v : 0d;

        private static void SetLong(RegistryKey key, string name, long v) =>
            key.SetValue(name, v.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);

        /// <summary>
        /// Doubles are stored rounded to 3 places, so the global GB and hours totals lose precision
        /// on every run, just as the file totals do.
        /// </summary>
        private static void SetDouble(RegistryKey key, string name, double v) =>
            key.SetValue(name, Round(v, 3).ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
    }
}
