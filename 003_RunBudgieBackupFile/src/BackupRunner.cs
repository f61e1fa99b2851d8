/*
 * Builds a plain-text validation report that compares each planned source file with the primary
 * backup, then checks an optional secondary copy on a removable target. The primary backup is
 * either a zip archive, possibly split into volumes, or a folder tree. Each plan's file list is
 * walked, files recorded as excluded are skipped, and only sizes are compared, never content.
 * Results go into counters, a shared list of up to ten sample problems, and Errors or Warnings on
 * the RunSummary, so the summary is changed as well as the report returned. The loops honour
 * _token cancellation and report progress every 250 files, reading the shared _excludedSrc and
 * _corruptZipSrc sets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace RunBudgieBackupFile
{
    public partial class BackupRunner
    {
        /// <summary>
        /// Expected paths and zip entry names are rebuilt from each plan's DestFolderName,
        /// ZipEntryName and relative path, so the plans passed in should be the ones the copy ran
        /// with.
        /// </summary>
        string VerifyDestinations(BudgieBackupDocument doc, List<CopyPlan> plans, RunSummary summary)
        {
            var b = new StringBuilder();
            b.AppendLine("BACKUP VALIDATION - source data vs backup destinations");
            b.AppendLine();

            // Counted once across all plans and used as the progress denominator and headline
            // count, even when the zip later fails to open and nothing is checked.
            long totalFiles = plans.Sum(p => (long)p.Files.Count);
            long checkedFiles = 0;
            var problems = new List<string>();
            long missing = 0;
            long sizeBad = 0;
            long excluded = 0;
            long shorter = 0;

            // Picks the primary archive files: the recorded volumes that still exist on disk,
            // otherwise the single ZipPath if it exists, otherwise none. For example, three
            // recorded volumes with one deleted leave two, and only those two are opened.
            List<string> zipParts = summary.ZipParts.Count > 0
                ? summary.ZipParts.Where(File.Exists).ToList()
                : (summary.ZipPath.Length > 0 && File.Exists(summary.ZipPath)
                    ? new List<string> { summary.ZipPath }
                    : new List<string>());
            // With no archive file on disk, validation falls through to the folder branch and
            // checks DestinationRoot instead.
            bool isZip = zipParts.Count > 0;

            if (isZip)
            {
                Dictionary<string, long> entries = null;
                try
                {
                    // Maps each entry name to its uncompressed Length; keys ignore case, and a
                    // repeated name keeps the last entry's size.
                    entries = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                    using (ZipArchive archive = OpenBackupArchiveForRead(zipParts))
                    {
                        // Backslashes are turned into forward slashes so a stored name matches the
                        // plan's entry name whichever separator was written.
                        foreach (ZipArchiveEntry entry in archive.Entries)
                            entries[entry.FullName.Replace('\\', '/')] = entry.Length;
                    }
                }
                catch (Exception ex)
                {
                    // Discarding a partly filled dictionary skips the whole per-file check, so all
                    // counters stay zero and the report shows nothing verified.
                    entries = null;
                    b.AppendLine($"PRIMARY (zip): could NOT open the archive: {ex.Message}");
                    summary.Errors.Add("Validation: could not open the backup zip: " + ex.Message);
                }

                if (entries != null)
                {
                    b.AppendLine(zipParts.Count > 1
                        ? $"PRIMARY (zip, {zipParts.Count} volumes of 3.8 GB): {summary.ZipPath} …"
                        : "PRIMARY (zip): " + summary.ZipPath);

                    foreach (var plan in plans)
                    {
                        foreach (var (src, rel, size) in plan.Files)
                        {
                            _token.ThrowIfCancellationRequested();
                            // A file that failed partway into the zip is still checked even if it
                            // is also excluded, since such entries sit in the archive under their
                            // names; only other excluded files are skipped.
                            if (!_corruptZipSrc.Contains(src) && _excludedSrc.Contains(src))
                            {
                                // Excluded files still advance checkedFiles so progress can reach
                                // totalFiles.
                                excluded++;
                                checkedFiles++;
                                continue;
                            }

                            string entryName = plan.ZipEntryName(rel);
                            if (!entries.TryGetValue(entryName, out long zipSize))
                            {
                                missing++;
                                // The problem list is shared by every section below, so early
                                // primary problems can fill all ten slots and hide secondary ones.
                                if (problems.Count < 10)
                                    problems.Add("Missing from zip: " + entryName);
                            }
                            else if (zipSize != size)
                            {
                                // Shorter is a subset of sizeBad: source 1,000 B with a 900 B
                                // entry counts in both, while a 1,100 B entry counts only in
                                // sizeBad.
                                sizeBad++;
                                if (zipSize < size)
                                    shorter++;
                                if (problems.Count < 10)
                                    problems.Add($"Size differs: {entryName} (source {size:#,##0} B, zip {zipSize:#,##0} B)"
                                        + (zipSize < size ? " - the copy in the backup is SHORTER than the source" : ""));
                            }

                            checkedFiles++;
                            // Progress is reported at 250, 500, 750 and so on, excluded files
                            // included.
                            if (checkedFiles % 250 == 0)
                                ReportValidationProgress(rel, checkedFiles, totalFiles);
                        }
                    }
                }
            }
            else
            {
                b.AppendLine($"PRIMARY (folders): {doc.DestinationRoot}");
                foreach (var plan in plans)
                {
                    foreach (var (src, rel, size) in plan.Files)
                    {
                        _token.ThrowIfCancellationRequested();
                        if (_excludedSrc.Contains(src))
                        {
                            excluded++;
                            checkedFiles++;
                            continue;
                        }

                        // The expected copy sits at DestinationRoot, then the plan's folder, then
                        // the relative path.
                        string dest = Path.Combine(doc.DestinationRoot, plan.DestFolderName, rel);
                        if (!File.Exists(dest))
                        {
                            missing++;
                            if (problems.Count < 10)
                                problems.Add("Missing: " + dest);
                        }
                        else
                        {
                            // If reading the length throws, -1 stays in place, so the file counts
                            // as a size difference and as shorter whenever the source size is zero
                            // or more.
                            long destSize = -1;
                            try { destSize = new FileInfo(dest).Length; } catch { }
                            if (destSize != size)
                            {
                                sizeBad++;
                                if (destSize < size)
                                    shorter++;
                                if (problems.Count < 10)
                                    problems.Add($"Size differs: {dest} (source {size:#,##0} B, copy {destSize:#,##0} B)"
                                        + (destSize < size ? " - the copy in the backup is SHORTER than the source" : ""));
                            }
                        }

                        checkedFiles++;
                        if (checkedFiles % 250 == 0)
                            ReportValidationProgress(rel, checkedFiles, totalFiles);
                    }
                }
            }

            // Excluded files are counted in checkedFiles but are not counted as verified. For
            // example, 1,000 files with 3 missing, 2 size differences and 5 excluded give 990
            // verified. When the zip cannot be opened, no file is checked, so none shows as
            // verified.
            long verified = checkedFiles - missing - sizeBad - excluded;
            b.AppendLine($"   {totalFiles:#,##0} source files checked - {verified:#,##0} verified ✓, {missing:#,##0} missing, {sizeBad:#,##0} size differences"
                + (excluded > 0 ? $", {excluded:#,##0} excluded during copy (unreadable - not validated)." : "."));

            // Missing files are errors and size differences warnings; a short file is both, adding
            // a warning here and an error below.
            if (missing > 0)
                summary.Errors.Add($"Validation: {missing:#,##0} file(s) missing from the primary backup.");
            if (sizeBad > 0)
                summary.Warnings.Add($"Validation: {sizeBad:#,##0} file(s) in the primary backup differ in size from "
                    + "their source. A source file that was being written while the backup ran explains a file that GREW; it does not explain one that is short.");
            if (shorter > 0)
                summary.Errors.Add($"Validation: {shorter:#,##0} file(s) in the primary backup are SHORTER than "
                    + "their source - those copies are incomplete. Do not rely on restoring them; run the backup again.");

            b.AppendLine();

            // Removable parts mean the secondary holds copies of the zip volumes; each is paired
            // with a primary volume by file name alone, ignoring case.
            if (summary.RemovableParts.Count > 0)
            {
                long mismatched = 0;
                long totalBytes = 0;
                foreach (string remPart in summary.RemovableParts)
                {
                    string primaryPart = zipParts.FirstOrDefault(z =>
                        string.Equals(Path.GetFileName(z), Path.GetFileName(remPart), StringComparison.OrdinalIgnoreCase));
                    // A part with no primary counterpart gets -1 and is always a mismatch; a
                    // missing removable part also gets -1 and cannot match.
                    long primarySize = primaryPart != null && File.Exists(primaryPart) ? new FileInfo(primaryPart).Length : -1;
                    long remSize = File.Exists(remPart) ? new FileInfo(remPart).Length : -1;
                    // Only existing, non-empty parts add to the total shown in the success line.
                    if (remSize > 0)
                        totalBytes += remSize;
                    if (primarySize < 0 || remSize != primarySize)
                    {
                        mismatched++;
                        if (problems.Count < 10)
                            problems.Add($"Secondary zip mismatch: {remPart} ({remSize:#,##0} B vs primary {primarySize:#,##0} B)");
                    }
                }

                // Shows the target's folder when it has one, otherwise the target string itself.
                string remDir = Path.GetDirectoryName(summary.RemovableTarget);
                b.AppendLine($"SECONDARY (zip copy, {summary.RemovableParts.Count} file(s)): "
                    + (!string.IsNullOrEmpty(remDir) ? remDir : summary.RemovableTarget));
                b.AppendLine(mismatched != 0
                    ? $"   MISMATCH - {mismatched} file(s) differ from the primary zip."
                    : $"   Verified ✓ - every file matches the primary zip in size ({totalBytes:#,##0} bytes total).");
                if (mismatched > 0)
                    summary.Errors.Add("Validation: the secondary zip copy does not match the primary zip.");
            }
            else if (summary.RemovableTarget.Length > 0)
            {
                // A single-file target is compared with the primary zip; without a primary zip
                // primarySize stays -1, so it is always reported as a mismatch.
                if (File.Exists(summary.RemovableTarget))
                {
                    long primarySize = isZip ? new FileInfo(summary.ZipPath).Length : -1;
                    long secondarySize = new FileInfo(summary.RemovableTarget).Length;
                    bool same = primarySize >= 0 && secondarySize == primarySize;
                    b.AppendLine($"SECONDARY (zip copy): {summary.RemovableTarget}");
                    b.AppendLine(same
                        ? $"   Verified ✓ - same size as the primary zip ({secondarySize:#,##0} bytes)."
                        : $"   MISMATCH - secondary zip is {secondarySize:#,##0} bytes, primary is {primarySize:#,##0} bytes.");
                    if (!same)
                        summary.Errors.Add("Validation: the secondary zip copy does not match the primary zip.");
                }
                else if (Directory.Exists(summary.RemovableTarget))
                {
                    // Repeats the primary folder check against RemovableTarget, but excluded files
                    // are skipped without being counted and no progress is reported.
                    long missing2 = 0;
                    long sizeBad2 = 0;
                    long shorter2 = 0;
                    foreach (var plan in plans)
                    {
                        foreach (var (src, rel, size) in plan.Files)
                        {
                            _token.ThrowIfCancellationRequested();
                            if (_excludedSrc.Contains(src))
                                continue;

                            string dest = Path.Combine(summary.RemovableTarget, plan.DestFolderName, rel);
                            if (!File.Exists(dest))
                            {
                                missing2++;
                                if (problems.Count < 10)
                                    problems.Add("Missing from secondary: " + dest);
                            }
                            else
                            {
                                long destSize = -1;
                                try { destSize = new FileInfo(dest).Length; } catch { }
                                if (destSize != size)
                                {
                                    sizeBad2++;
                                    // Only shorter secondary copies get a problem line; copies
                                    // that grew are counted but not listed.
                                    if (destSize < size)
                                    {
                                        shorter2++;
                                        if (problems.Count < 10)
                                            problems.Add($"Secondary copy is SHORTER than its source: {dest} (source {size:#,##0} B, copy {destSize:#,##0} B)");
                                    }
                                }
                            }
                        }
                    }

                    b.AppendLine($"SECONDARY (folders): {summary.RemovableTarget}");
                    b.AppendLine($"   {totalFiles:#,##0} source files checked - {totalFiles - missing2 - sizeBad2:#,##0} verified ✓, {missing2:#,##0} missing, {sizeBad2:#,##0} size differences"
                        + (shorter2 > 0 ? $" ({shorter2:#,##0} SHORTER than the source)." : "."));

                    if (missing2 > 0)
                        summary.Errors.Add($"Validation: {missing2:#,##0} file(s) missing from the secondary backup.");
                    if (sizeBad2 > 0)
                        summary.Warnings.Add($"Validation: {sizeBad2:#,##0} file(s) in the secondary backup differ in size "
                            + "from their source.");
                    if (shorter2 > 0)
                        summary.Errors.Add($"Validation: {shorter2:#,##0} file(s) in the secondary backup are SHORTER than "
                            + "their source - those copies are incomplete.");
                }
                else
                {
                    // A target was recorded but is now neither a file nor a folder.
                    b.AppendLine("SECONDARY: " + summary.RemovableTarget + " was not found - cannot validate (was the drive disconnected?).");
                    summary.Errors.Add("Validation: the secondary backup target was not found.");
                }
            }
            else
            {
                // An empty RemovableTarget means no secondary copy was made.
                b.AppendLine("SECONDARY: no secondary copy was made in this run - nothing to validate.");
            }

            if (problems.Count > 0)
            {
                b.AppendLine();
                // The heading gives the actual count, which may be fewer than ten.
                b.AppendLine($"First {problems.Count} problem(s):");
                foreach (string problem in problems)
                    b.AppendLine("   • " + problem);
            }

            if (sizeBad > 0)
            {
                b.AppendLine();
                // The wording depends on whether any size difference is a short copy; if none is,
                // every difference was a source larger than its copy.
                b.AppendLine(shorter > 0
                    ? $"PROBLEM: {shorter:#,##0} of the {sizeBad:#,##0} size difference(s) are files that are "
                        + "SHORTER in the backup than at the source. A source file that changed while the backup was running can explain a file that grew - it does not explain one that is short. Treat those copies as incomplete and run the backup again."
                    : "Note: every size difference here is a file that is LARGER at the source than in the backup copy, which normally means the source file changed while the backup was running (open documents, browser profiles, etc.).");
            }

            if (summary.CorruptZipEntries.Count > 0)
            {
                b.AppendLine();
                // Entries that failed partway are listed from the summary, at most five, in
                // addition to any size checks above.
                b.AppendLine($"PROBLEM: {summary.CorruptZipEntries.Count:#,##0} zip entr(ies) were only partly "
                    + "written before they failed. They are in the archive under the right names but "
                    + $"are INCOMPLETE, first {Math.Min(5, summary.CorruptZipEntries.Count)}:");
                foreach (string entry in summary.CorruptZipEntries.Take(5))
                    b.AppendLine("   • " + entry);
            }

            if (summary.UnreadableDirectories.Count > 0)
            {
                b.AppendLine();
                // Folders that could not be listed never entered the plans, so their files appear
                // in no count above.
                b.AppendLine($"Note: {summary.UnreadableDirectories.Count:#,##0} folder(s) could not be listed "
                    + "during the scan, so their contents are NOT in this backup and were NOT checked "
                    + $"above, first {Math.Min(5, summary.UnreadableDirectories.Count)}:");
                foreach (string dir in summary.UnreadableDirectories.Take(5))
                    b.AppendLine("   • " + dir);
            }

            if (summary.ExcludedFiles.Count > 0)
            {
                b.AppendLine();
                // Only the count is shown here; the names are in the verbose log.
                b.AppendLine($"Note: {summary.ExcludedFiles.Count:#,##0} file(s) were unreadable even via the VSS "
                    + "snapshot and backup semantics, and were excluded from the backup. They are listed in " + _verboseLogName + " and were not validated.");
            }

            if (summary.SkippedCloudOnlyBytes > 0)
            {
                b.AppendLine();
                // Bytes are shown as GB with two decimals, e.g. 1,610,612,736 bytes prints as
                // 1.50.
                b.AppendLine($"Note: {summary.SkippedCloudOnlyCount:#,##0} file(s) ({summary.SkippedCloudOnlyBytes / 1073741824.0:0.00} GB) are stored "
                    + "ONLINE ONLY (OneDrive Files On-Demand) and are not on this PC. They were skipped rather than downloaded, so they are not in the backup and were not validated. To include one, right-click it in Explorer and choose \"Always keep on this device\", then run the backup again.");
            }

            // checkedFiles equals totalFiles after a full primary pass, but stays zero when the
            // zip could not be opened.
            ReportValidationProgress("validation complete", checkedFiles, totalFiles);
            // The log line carries only the primary counts; secondary results appear in the report
            // and summary.
            Log($"Validation: {verified:#,##0}/{totalFiles:#,##0} primary files verified, {missing:#,##0} missing, {sizeBad:#,##0} size differences.");
            return b.ToString();
        }
    }
}
