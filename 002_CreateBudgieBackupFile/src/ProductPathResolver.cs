using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// Finds a known third-party product's main EXE from its registry records plus a list
    /// of exe file names tried in priority order. A registry record's InstallLocation can
    /// exist without the binary in it, so resolution works from what is actually on disk
    /// and falls back to conventional install folders.
    /// </summary>
    internal static class ProductPathResolver
    {
        /// <param name="keywords">
        /// Keywords for registry discovery (InstalledProductDetector.FindCandidates).
        /// </param>
        /// <param name="preferredExeNames">
        /// Exe file names, highest priority first. Matched case-insensitively against the
        /// basename; the first name in list order that a candidate folder contains wins.
        /// </param>
        /// <param name="requireDisplayNameContains">
        /// Optional guard: candidates whose DisplayName lacks this substring
        /// (case-insensitive) are discarded. Acronis needs it, since "Acronis" alone also
        /// matches other Acronis products.
        /// </param>
        /// <param name="fallbackBaseDirs">
        /// Folders probed recursively when no registry candidate resolves. Empty or
        /// nonexistent folders are skipped.
        /// </param>
        /// <param name="allowAnyExeFallback">
        /// When no preferred name matches within a candidate's install folder, return the
        /// first exe found there instead of moving on.
        /// </param>
        public static string ResolveExecutable(
            string[] keywords,
            string[] preferredExeNames,
            string? requireDisplayNameContains = null,
            string[]? fallbackBaseDirs = null,
            bool allowAnyExeFallback = false)
        {
            string keywordsDesc = string.Join(", ", keywords);
            VerboseLog.Log("- Keywords:        " + keywordsDesc.ToString(), VerboseLog.LogLevel.Normal);

            string exeNamesDesc = string.Join(", ", preferredExeNames);
            VerboseLog.Log("- Exe Names:       " + exeNamesDesc.ToString(), VerboseLog.LogLevel.Normal);
            
            List<InstalledProduct> candidates;
            try
            {
                // Discovery failures are logged and treated as no candidates, so the fallback
                // folders below are still probed and the call does not throw.
                candidates = InstalledProductDetector.FindCandidates(keywords);
            }
            catch (Exception ex)
            {
                VerboseLog.Log(
                    $"ResolveExecutable Exception (Keywords: {keywordsDesc}, Preferred Exe Names: {exeNamesDesc})." + Environment.NewLine +
                    "Error details:" + Environment.NewLine +
                    ex.Message,
                    VerboseLog.LogLevel.High);
                candidates = new List<InstalledProduct>();
            }

            // The filter runs after discovery because the keywords cast a wider net. With
            // "Acronis" as a keyword, other Acronis products would otherwise be scanned too.
            if (!string.IsNullOrWhiteSpace(requireDisplayNameContains))
            {
                candidates = candidates
                    .Where(c => c.DisplayName.Contains(requireDisplayNameContains, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            // Candidates are tried in the order FindCandidates returns them. The first one that
            // resolves wins, and later candidates are never looked at.
            foreach (var candidate in candidates)
            {
                // 1) The registry can name the main exe directly.
                if (!string.IsNullOrWhiteSpace(candidate.MainExecutablePath) &&
                    File.Exists(candidate.MainExecutablePath) &&
                    NameMatches(candidate.MainExecutablePath, preferredExeNames))
                {
                    return candidate.MainExecutablePath;
                }

                // 2) Else scan the product's install folder by priority. A stale record
                //    without the exe there lets the next candidate have its turn.
                if (!string.IsNullOrWhiteSpace(candidate.InstallLocation) &&
                    Directory.Exists(candidate.InstallLocation))
                {
                    // The walk is materialized once because both PickPreferred and the any-exe
                    // fallback read it, and each enumeration would walk the disk again.
                    var exes = SafeEnumerateExes(candidate.InstallLocation).ToList();
                    var preferred = PickPreferred(exes, preferredExeNames);
                    if (preferred != null)
                    {
                        return preferred;
                    }
                    if (allowAnyExeFallback && exes.Count > 0)
                    {
                        // This is the first exe in walk order, so files in the install folder
                        // itself come before any subfolder's.
                        return exes[0];
                    }
                }
            }

            // 3) Conventional install folders when the registry knew of nothing usable.
            if (fallbackBaseDirs != null)
            {
                // Fallback folders are tried in array order and only by preferred name.
                // allowAnyExeFallback does not apply here.
                foreach (var baseDir in fallbackBaseDirs)
                {
                    if (string.IsNullOrWhiteSpace(baseDir) || !Directory.Exists(baseDir))
                    {
                        continue;
                    }
                    // The walk is passed lazily, but PickPreferred materializes all of it before
                    // matching. A large folder is therefore scanned in full even when the hit is
                    // near the top.
                    var preferred = PickPreferred(SafeEnumerateExes(baseDir), preferredExeNames);
                    if (preferred != null)
                    {
                        return preferred;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Only the basename is compared; the folder part of path plays no role.
        /// </summary>
        private static bool NameMatches(string path, string[] names)
        {
            return names.Any(n => string.Equals(Path.GetFileName(path), n, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>First exe name in PRIORITY order that any candidate contains.</summary>
        private static string? PickPreferred(IEnumerable<string> exes, string[] preferredExeNames)
        {
            // A list is reused as is. Anything else is copied once, so the per-name loop does not
            // restart a disk walk for every preferred name.
            var list = exes as IList<string> ?? exes.ToList();
            // The outer loop runs over names, not files. A lower-priority exe found early in the
            // walk still loses to a higher-priority one found later. Within one name, the first
            // file in walk order wins.
            foreach (var preferred in preferredExeNames)
            {
                var hit = list.FirstOrDefault(p =>
                    string.Equals(Path.GetFileName(p), preferred, StringComparison.OrdinalIgnoreCase));
                if (hit != null)
                {
                    return hit;
                }
            }
            return null;
        }

        /// <summary>Recursive *.exe walk that SKIPS unreadable subfolders instead of
        /// abandoning the whole scan.</summary>
        private static IEnumerable<string> SafeEnumerateExes(string root)
        {
            var pending = new Stack<string>();
            // An explicit stack is used instead of recursion, giving a depth-first walk.
            // Subfolders are pushed in listing order, so the last one listed is visited first.
            pending.Push(root);
            while (pending.Count > 0)
            {
                var dir = pending.Pop();

                string[] files;
                try
                {
                    // Only this folder's own files are listed here; subfolders come from the
                    // separate GetDirectories step. A folder whose files cannot be listed still
                    // has its subfolders tried, and vice versa.
                    files = Directory.GetFiles(dir, "*.exe");
                }
                catch (Exception ex)
                {
                    VerboseLog.Log(
                        "SafeEnumerateExes Directories Exception." + Environment.NewLine +
                        "Error details:" + Environment.NewLine +
                        ex.Message,
                        VerboseLog.LogLevel.High);
                    files = Array.Empty<string>();
                }
                foreach (var f in files)
                {
                    // Because this is an iterator, nothing runs until the caller enumerates, and
                    // the exception logging happens then too.
                    yield return f;
                }

                string[] subs;
                try
                {
                    subs = Directory.GetDirectories(dir);
                }
                catch (Exception ex)
                {
                    VerboseLog.Log(
                        "SafeEnumerateExes Sub Directories Exception." + Environment.NewLine +
                        "Error details:" + Environment.NewLine +
                        ex.Message,
                        VerboseLog.LogLevel.High);
                    subs = Array.Empty<string>();
                }
                foreach (var sub in subs)
                {
                    pending.Push(sub);
                }
            }
        }

        /// <summary>Diagnostic dump of the registry candidates behind a detection —
        /// for UI/log messages about what else WAS found.</summary>
        public static string DescribeCandidates(params string[] keywords)
        {
            var sb = new System.Text.StringBuilder();
            List<InstalledProduct> candidates;
            try
            {
                candidates = InstalledProductDetector.FindCandidates(keywords);
            }
            catch (Exception ex)
            {
                VerboseLog.Log(
                    "DescribeCandidates Exception." + Environment.NewLine +
                    "Error details:" + Environment.NewLine +
                    ex.Message,
                    VerboseLog.LogLevel.High);
                // The failure text is returned rather than thrown, so the caller always has
                // something to show.
                return "FindCandidates threw: " + ex.Message;
            }
            sb.AppendLine($"Found {candidates.Count} candidate(s) for: {string.Join(", ", keywords)}");
            foreach (var c in candidates)
            {
                sb.AppendLine($"  [{c.Source}] {c.DisplayName}");
                sb.AppendLine($"      Publisher  : {c.Publisher ?? "(null)"}");
                sb.AppendLine($"      Version    : {c.Version ?? "(null)"}");
                sb.AppendLine($"      InstallLoc : {c.InstallLocation ?? "(null)"}");
                sb.AppendLine($"      MainExe    : {c.MainExecutablePath ?? "(null)"}");
            }
            return sb.ToString();
        }

        private static string ProgramFilesX86 =>
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        private static string ProgramFiles =>
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        /// <summary>
        /// Backblaze's main UI EXE (bzbui.exe). Falls back to the conventional install
        /// folders when the registry knows of nothing that resolves.
        /// </summary>
        public static string? ResolveBackblaze()
        {
            // The x86 folder is probed before the 64-bit one.
            string fallback = Path.Combine(ProgramFilesX86, "Backblaze");

            string fallback2 = Path.Combine(ProgramFiles, "Backblaze");

            return ResolveExecutable(
                new[] { "Backblaze" },
                new[] { "bzbui.exe" },
                fallbackBaseDirs: new[] { fallback, fallback2 });
        }

        /// <summary>
        /// Acronis True Image's TrueImageMonitor.exe. Only products whose DisplayName
        /// contains "True Image" are considered, since "Acronis" alone matches other
        /// Acronis products as well.
        /// </summary>
        public static string? ResolveAcronis()
        {
            // Newer versions install under a "TrueImageHome" subfolder; the vendor root is
            // probed as well, recursively.
            string fallback = Path.Combine(ProgramFilesX86, "Acronis", "TrueImageHome");

            string fallback2 = Path.Combine(ProgramFiles, "Acronis", "TrueImageHome");

            // The vendor roots also contain the TrueImageHome folders above, so those are walked a
            // second time when the first pass finds nothing.
            string fallback3 = Path.Combine(ProgramFilesX86, "Acronis");

            string fallback4 = Path.Combine(ProgramFiles, "Acronis");

            return ResolveExecutable(
                new[] { "Acronis", "True Image" },
                new[] { "TrueImageMonitor.exe" },
                requireDisplayNameContains: "True Image",
                fallbackBaseDirs: new[] { fallback, fallback2, fallback3, fallback4 });
        }
    }
}
