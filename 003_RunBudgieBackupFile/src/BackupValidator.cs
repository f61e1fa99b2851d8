using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace RunBudgieBackupFile
{
    /// <summary>
    /// Checks a <see cref="BudgieBackupDocument"/> for problems BEFORE any file is
    /// moved, and returns every problem found (never just the first) as a
    /// <see cref="ValidationReport"/> with a plain-English fix for each one.
    ///
    /// <para>
    /// Why validate up-front: a zip archive is IMMUTABLE once written, so a backup
    /// that silently drops a missing source folder partway through would consume
    /// retention slots for a failure the user only discovers much later ("my backup
    /// went all winter and I never noticed"). Catching these early lets
    /// RunBudgieBackupFile stop with a message that names the broken step and tells
    /// the user exactly how to fix it in CreateBudgieBackupFile.
    /// </para>
    ///
    /// <para>
    /// The checks mirror what RunBudgieBackupFile's step engine would actually hit:
    /// source folders (exist? not a file? not inside the destination?),
    /// destination (drive exists and is really ready,
    /// writable — probed with a real test file, removable drive connected),
    /// space (estimate the copy total against free space), and secondary-copy layout.
    /// </para>
    /// </summary>
    public static class BackupValidator
    {
        /// <summary>
        /// Validates a backup document without touching anything on disk beyond a
        /// read-only drive query and a quick destination write probe (created & deleted).
        /// Safe and fast for the pre-run validation pass.
        /// </summary>
        public static ValidationReport Validate(BudgieBackupDocument doc)
        {
            // Every check appends to this one report instead of returning early, so a single pass
            // lists all the problems at once and the caller decides from the severities whether
            // the run may start.
            ValidationReport rep = new ValidationReport();

            // Illegal characters in the BACKUP NAME become the target folder name.
            // (They were silently remapped before, so Windows accepted it and the
            // destination did not match what the user saw.)
            if (doc.BackupName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                // Invalid characters are collected without duplicates, so a name with three '?'
                // lists '?' once in the message.
                string offending = new string(
                    doc.BackupName.Where(c => Path.GetInvalidFileNameChars().Contains(c))
                         .Distinct().ToArray());
                AddResult(ref rep, 0, "BackupName", ValidationSeverity.Error,
                    $"Backup name '{doc.BackupName}' contains characters that are invalid in a " +
                    $"folder name ({offending}), so the backup folder cannot be created.",
                    "Rename the backup in CreateBudgieBackupFile (letters, numbers, spaces, - and _ are safe) and re-save the file.");
            }

            // DestinationRoot is what the drive checks and the overlap checks use, while the write
            // probe further down uses SaveTo.
            string destRoot = doc.DestinationRoot;

            // Drive of the destination (e.g. "Z:\"). UNC paths (\\server\share) have no
            // simple drive letter; we can still test write access with a probe file.
            string destDrive = "";
            // GetPathRoot can throw on a malformed path. The empty string left behind then sends
            // the path into the "no recognisable drive" error below, not out of the method.
            try { destDrive = Path.GetPathRoot(destRoot) ?? ""; } catch { /* bad path */ }

            // This stays null for UNC shares and for drives that cannot be built. The write probe
            // and the free-space check both rely on that null to skip or pick their branch.
            DriveInfo destDi = null;
            // On an empty root, destDrive.StartsWith(@"\\") is false and destDi stays null, so the
            // write probe is skipped as well.
            if (string.IsNullOrEmpty(destDrive))
            {
                AddResult(ref rep, 0, "SaveTo", ValidationSeverity.Error,
                    $"The primary backup destination '{destRoot}' has no recognisable drive, so there is nowhere to copy your files to.",
                    "Check the 'Save to' path in the backup file - it must start with a drive letter (e.g. Z:\\) or a network share (\\\\server\\share). Fix it in CreateBudgieBackupFile and re-save.");
            }
            else if (!destDrive.StartsWith(@"\\"))
            {
                // Local / removable drive: it must be physically present and readable.
                try { destDi = new DriveInfo(destDrive); } catch { /* invalid letter */ }
                // IsReady catches drive letters that exist but have no media or are disconnected.
                // Querying free space on such a drive would throw later.
                if (destDi == null || !destDi.IsReady)
                {
                    // When the drive is not ready, destDi is still set, so the write probe below
                    // runs anyway and usually adds a second SaveTo error.
                    AddResult(ref rep, 0, "SaveTo", ValidationSeverity.Error,
                        $"The primary backup drive {destDrive} is not available right now - Windows cannot see it, so nothing can be copied there.",
                        $"Plug the {destDrive} drive in (or reconnect the mapped network drive), wait for it to appear in File Explorer, then reopen this backup file.");
                }
            }

            // Writability: create the backup root folder and prove we can write+delete
            // a probe file. This is the REAL check — a destination can be READY but
            // read-only (SysRescue boots, external enclosures, locked-down shares).
            // Runs for local AND UNC destinations, since either can be probed.
            if (destDi != null || destDrive.StartsWith(@"\\"))
            {
                // The probe creates the SaveTo folder as a side effect. That folder stays behind
                // even if the run never happens.
                try
                {
                    // CreateDirectory does nothing if the folder already exists, so running
                    // validation more than once is harmless.
                    Directory.CreateDirectory(doc.SaveTo);
                    // A GUID in the probe name keeps it from colliding with a real file or a
                    // leftover probe from another run.
                    string probe = Path.Combine(doc.SaveTo,
                        ".budgie-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
                    // Writing and then deleting tests both permissions. A share that allows create
                    // but not delete would fail here too, and would leave the probe file behind.
                    File.WriteAllText(probe, "budgie");
                    File.Delete(probe);
                }
                catch (Exception wex)
                {
                    // Any exception counts, including a missing drive or a path that is too long,
                    // and Windows' own message is passed through as is.
                    AddResult(ref rep, 0, "SaveTo", ValidationSeverity.Error,
                        $"A test file could not be written to '{doc.SaveTo}' - the backup would fail " +
                        $"on its very first copy. Windows said: {wex.Message}",
                        "Check the drive is not write-protected or full, that you have permission to write to that folder, and that RunBudgieBackupFile is running as administrator.");
                }

                // No ERROR raised above for the destination = it is present and writable.
                if (!rep.Results.Any(r => r.TaskName == "SaveTo" && r.Severity == ValidationSeverity.Error))
                    AddResult(ref rep, 0, "SaveTo", ValidationSeverity.Ok,
                        $"Primary destination '{doc.SaveTo}' exists and is writable (test file written and removed).", "");
            }

            // Version check: version-1 files lack the explicit target marker, so the removable
            // drive had to be parsed from display text (unreliable). Warn so the user re-saves.
            if (doc.FormatVersion == 1)
                AddResult(ref rep, 0, "FormatVersion", ValidationSeverity.Warning,
                    "This is a version-1 file - the removable-drive target must be parsed from display text, which is unreliable.",
                    "Re-save the backup with the latest CreateBudgieBackupFile to upgrade the file format.");

            // Only ticked steps are validated and sized. Unticked steps never contribute errors or
            // bytes.
            List<BudgieBackupStep> ticked = doc.Steps.Where(s => s.Checked).ToList();

            // ── BackupToSecondary combined with secondary-copy steps ──
            // A user who unticked this could still get a failure. Explain the
            // interaction clearly at validation time.
            if (!doc.BackupToSecondary)
            {
                // Suppressed secondary steps still get a per-step Ok "Will be SKIPPED" line in the
                // loop below. This gives one summary warning on top of those.
                var secondaryTicked = ticked.Where(s =>
                    BudgieBackupDocument.IsSecondaryTask(s.TaskType)).ToList();
                if (secondaryTicked.Any())
                    AddResult(ref rep, 0, "BackupToSecondary", ValidationSeverity.Warning,
                        "This backup is set NOT to copy to a secondary location, so the secondary steps will be SKIPPED - your backup will exist in one place only (" + doc.PrimaryBackupLocation + ").",
                        "If you wanted a second copy, open the file in CreateBudgieBackupFile, turn the secondary destination back on and re-save.");
            }

            // An empty step list is an error, but the loop still runs, so any other findings are
            // still reported.
            if (ticked.Count == 0)
                AddResult(ref rep, 0, "Steps", ValidationSeverity.Error,
                    "No steps in this backup file are ticked - there is nothing for the backup to do.",
                    "Open the file in CreateBudgieBackupFile and tick at least one step (usually one or more 'CopyFolder' or 'CopyFile' steps), then re-save.");

            // Folder entries are stored with exactly one trailing backslash. Prefix tests then
            // match whole path segments, so "C:\Data\" does not match "C:\Database\".
            List<string> sourceFolders = new List<string>();
            List<string> sourceFiles = new List<string>();
            foreach (BudgieBackupStep step in ticked)
            {
                // Suppressed steps are skipped before any path checks, so a missing secondary
                // drive raises no error when secondary copying is off.
                if (doc.IsStepSuppressed(step))
                {
                    AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Ok,
                        "Will be SKIPPED - this backup is not copying to a secondary location.", "");
                    continue;
                }

                // Task types without a case here produce no result line at all.
                switch (step.TaskType)
                {
                    // Unknown tasks are an Error, so a file saved by a newer
                    // CreateBudgieBackupFile blocks the run instead of skipping a step silently.
                    case BackupTaskType.Unknown:
                        // No silent WarnAndContinue default any more: unknown = hard error.
                        AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Error,
                            "Task '" + step.TaskName + "' is not recognised by this version of RunBudgieBackupFile - it cannot be executed safely, so the backup will not start.",
                            "Update RunBudgieBackupFile to a newer version that understands this task, or untick the step in CreateBudgieBackupFile and re-save.");
                        break;
                    case BackupTaskType.CopyFolder:
                        {
                            // GetCopyInfo returns null when the step's embedded data cannot be
                            // read.
                            CopyFolderInfo info = step.GetCopyInfo();
                            if (info == null || string.IsNullOrWhiteSpace(info.Path))
                            {
                                AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Error,
                                    "This CopyFolder step has no readable folder details (its embedded JSON is missing or corrupted), so RunBudgieBackupFile does not know what to copy.",
                                    "Re-create this step in CreateBudgieBackupFile and re-save the backup file.");
                                break;
                            }
                            // Folder that EXISTS but is actually a file → CopyFolder fails later
                            // with a confusing error. Detect up-front.
                            bool isFileNotDir;
                            // The out flag tells "exists but is a file" apart from "missing", so
                            // each case gets its own fix hint.
                            if (!BackupPathSafety.IsUsableSourceDirectory(info.Path, out isFileNotDir))
                            {
                                if (isFileNotDir)
                                    AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Error,
                                        "'" + info.Path + "' is a FILE, but this step is set up to copy a folder.",
                                        "Open the file in CreateBudgieBackupFile and either point this step at a folder, or re-add the item as a single-file step, then re-save.");
                                else
                                    AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Error,
                                        "The source folder '" + info.Path + "' does not exist on this computer - it may have been moved, renamed or deleted since the backup file was created.",
                                        "Restore/reconnect the folder, or open the file in CreateBudgieBackupFile, point the step at the folder's new location (or untick it) and re-save.");
                                break;
                            }
                            // EffectiveBytes comes from the saved scan, not a fresh measurement,
                            // so the total can be stale.
                            rep.TotalCopyBytes += info.EffectiveBytes;
                            // Example: "D:\Photos\\" and "D:\Photos" both become "D:\Photos\".
                            sourceFolders.Add(info.Path.TrimEnd('\\') + "\\");
                            // A partial scan still counts as valid. The warning only says the size
                            // total may be too low.
                            if (info.Partial)
                                AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Warning,
                                    "The original scan of " + info.Path + " was partial (some folders unreadable) - size estimate may be low.",
                                    "Run CreateBudgieBackupFile as administrator and rescan the folder for an accurate size.");
                            // Successful steps are also reported (Ok), so the summary lists every
                            // ticked step.
                            AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Ok,
                                $"{info.Path} - ~{info.SizeMB:#,##0} MB, {info.FileCount:#,##0} files.", "");
                            break;
                        }
                    case BackupTaskType.CopyFile:
                        {
                            // CopyFile reuses CopyFolderInfo for its path and size.
                            CopyFolderInfo info = step.GetCopyInfo();
                            if (info == null || string.IsNullOrWhiteSpace(info.Path))
                            {
                                AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Error,
                                    "This CopyFile step has no readable file details (its embedded JSON is missing or corrupted), so RunBudgieBackupFile does not know what to copy.",
                                    "Re-create this step in CreateBudgieBackupFile and re-save the backup file.");
                                break;
                            }
                            // The directory check comes before File.Exists, so a folder gets the
                            // "is a FOLDER" message instead of "does not exist".
                            if (Directory.Exists(info.Path))
                            {
                                AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Error,
                                    "'" + info.Path + "' is a FOLDER, but this step is set up to copy a single file.",
                                    "Open the file in CreateBudgieBackupFile, remove this step and add the folder with 'Add a folder' instead, then re-save.");
                                break;
                            }
                            if (!File.Exists(info.Path))
                            {
                                AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Error,
                                    "The file '" + info.Path + "' does not exist on this computer - it may have been moved, renamed or deleted since the backup file was created.",
                                    "Restore/reconnect the file, or open the backup in CreateBudgieBackupFile, remove this step (or re-add the file from its new location) and re-save.");
                                break;
                            }
                            // The scan estimate is only a fallback. The file's current length wins
                            // when it can be read.
                            long fileBytes = info.EffectiveBytes;
                            try { fileBytes = new FileInfo(info.Path).Length; } catch { /* keep scan estimate */ }
                            rep.TotalCopyBytes += fileBytes;
                            // File paths are kept without a trailing slash. They are only tested
                            // as the inner side of a prefix match.
                            sourceFiles.Add(info.Path);
                            AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Ok,
                                $"{info.Path} - single file, {fileBytes:#,##0} bytes.", "");
                            break;
                        }
                    case BackupTaskType.CopyPrimaryBackupToSecondaryBackupLocation:
                        {
                            // An empty string means no target could be found. The code tests
                            // Length, so null is not expected here.
                            string root = doc.GetRemovableRoot();
                            if (root.Length == 0)
                            {
                                AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Error,
                                    "The secondary (removable) drive target cannot be determined from this file, so the secondary copy step has nowhere to copy to.",
                                    "Re-save the backup with the latest CreateBudgieBackupFile so the secondary location is stored explicitly.");
                                break;
                            }
                            // DriveInfo throws on a bad root, and the catch leaves rdi null so it
                            // is reported as not connected.
                            DriveInfo rdi = null;
                            try { rdi = new DriveInfo(root); } catch { }
                            if (rdi == null || !rdi.IsReady)
                                AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Error,
                                    "The secondary backup drive " + root + " is not connected - the secondary copy step would fail.",
                                    $"Connect the {root} drive (check File Explorer shows it), then reopen this backup file. Or untick the secondary-copy steps in CreateBudgieBackupFile.");
                            else
                                AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Ok,
                                    "Secondary target " + root + " is connected and ready.", "");
                            break;
                        }
                    case BackupTaskType.CompressAfterBackup:
                        // This is informational only. The compression level is shown but not
                        // checked.
                        AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Ok,
                            $"Folders will be compressed straight into the zip while they are copied " +
                            $"(faster - no staged folder copies are made first). " +
                            $"Compression: {doc.GetCompressionLevelName()}.", "");
                        break;
                    // Setting steps all share one Ok line showing their stored ON/OFF value.
                    case BackupTaskType.AutoDoNotShowValidationMessage:
                    case BackupTaskType.AutoStartBackup:
                    case BackupTaskType.AutoReplaceExistingBackup:
                    case BackupTaskType.PreventScreenSaverDuringBackup:
                    case BackupTaskType.SplitZipVolumes:
                    case BackupTaskType.PlaySoundsAfterBackup:
                    case BackupTaskType.ExitAfterBackup:
                    case BackupTaskType.ShutdownAfterBackup:
                        {
                            // Option steps are SETTINGS, not hidden no-ops.
                            // Report what the user picked so the summary is not misleading.
                            bool? val = doc.OptionValueFor(step.TaskType);
                            // A null option value is shown as OFF.
                            AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Ok,
                                "Setting - " + BudgieBackupDocument.OptionStepLabel(step.TaskType) + ": " + (val == true ? "ON." : "OFF."),
                                "");
                            break;
                        }
                    // Without elevation this is only a warning, because the runner skips this step
                    // and carries on.
                    case BackupTaskType.CreateRestorePoint:
                        if (!IsElevated())
                            AddResult(ref rep, step.Number, step.TaskName, ValidationSeverity.Warning,
                                "Creating a Windows restore point requires administrator rights - this step will be skipped (the rest of the backup is unaffected).",
                                "Close RunBudgieBackupFile, right-click RunBudgieBackupFile.exe and choose 'Run as administrator'.");
                        break;
                }
            }

            // Safety: destination inside a source (would copy itself forever) or source
            // inside the destination (would recurse into its own output).
            string destNorm = destRoot.TrimEnd('\\') + "\\";
            // Both directions are checked. Equal paths match both tests and give two errors.
            foreach (string srcFolder in sourceFolders)
            {
                if (destNorm.StartsWith(srcFolder, StringComparison.OrdinalIgnoreCase))
                    AddResult(ref rep, 0, "SaveTo", ValidationSeverity.Error,
                        $"The destination {destRoot} is INSIDE source folder {srcFolder} - the backup would " +
                        "copy itself into itself forever and fill the drive.",
                        "Choose a destination that is not inside any of the folders being backed up (ideally a different drive).");
                if (srcFolder.StartsWith(destNorm, StringComparison.OrdinalIgnoreCase))
                    AddResult(ref rep, 0, "SaveTo", ValidationSeverity.Error,
                        "Source folder " + srcFolder + " is inside the destination - the backup would try to copy its own output.",
                        "Remove that folder from the backup in CreateBudgieBackupFile, or move the destination elsewhere.");
            }
            // Files can only sit inside the destination, so only one direction applies.
            foreach (string srcFile in sourceFiles)
            {
                if (srcFile.StartsWith(destNorm, StringComparison.OrdinalIgnoreCase))
                    AddResult(ref rep, 0, "SaveTo", ValidationSeverity.Error,
                        $"The file {srcFile} is inside the destination {destRoot} - the backup would try " +
                        "to copy its own output.",
                        "Remove that file from the backup in CreateBudgieBackupFile, or move the destination elsewhere.");
            }

            // The primary and secondary backup locations must also stay clear of every
            // source. A secondary overlap is only an error when the secondary copy will run.
            List<(string label, string act, string path, ValidationSeverity sev)> locs
                = new List<(string, string, string, ValidationSeverity)>();
            // A primary location equal to the already-checked destination root is not
            // checked again here.
            if (!string.IsNullOrWhiteSpace(doc.PrimaryBackupLocation)
                && !string.Equals(doc.PrimaryBackupLocation.TrimEnd('\\') + "\\",
                                  destNorm, StringComparison.OrdinalIgnoreCase))
                locs.Add(("PRIMARY backup location", "PrimaryLocation", doc.PrimaryBackupLocation,
                    ValidationSeverity.Error));
            // An explicit secondary location takes priority. Otherwise the removable root is used.
            string secRootGlobal = !string.IsNullOrWhiteSpace(doc.SecondaryBackupLocation)
                ? doc.SecondaryBackupLocation
                : doc.GetRemovableRoot();
            if (!string.IsNullOrWhiteSpace(secRootGlobal))
                locs.Add(("SECONDARY backup location", "SecondaryLocation", secRootGlobal,
                    doc.WillCopyToSecondary ? ValidationSeverity.Error : ValidationSeverity.Warning));
            // badSev makes a secondary overlap only a Warning when the secondary copy will not
            // run.
            foreach (var (label, act, path, badSev) in locs)
            {
                // The location is normalised the same way as the source folders, so the prefix
                // test works on whole path segments.
                string loc = path.TrimEnd('\\') + "\\";
                foreach (string srcFolder in sourceFolders)
                {
                    if (loc.StartsWith(srcFolder, StringComparison.OrdinalIgnoreCase))
                        AddResult(ref rep, 0, act, badSev,
                            $"The {label} '{path.TrimEnd('\\')}' is INSIDE source folder {srcFolder} - " +
                            $"every run would back up the previous backups too, an ever-growing loop that fills the drive.",
                            $"Open the file in CreateBudgieBackupFile and choose a {label} outside every folder " +
                            "being backed up (ideally a different drive), then re-save.");
                    if (srcFolder.StartsWith(loc, StringComparison.OrdinalIgnoreCase))
                        AddResult(ref rep, 0, act, badSev,
                            $"Source folder {srcFolder} is inside the {label} '{path.TrimEnd('\\')}' - " +
                            "the backup could overwrite the very files it is copying.",
                            $"Remove that folder from the backup in CreateBudgieBackupFile, or move the {label} elsewhere, then re-save the file.");
                }
                foreach (string srcFile in sourceFiles)
                {
                    if (srcFile.StartsWith(loc, StringComparison.OrdinalIgnoreCase))
                        AddResult(ref rep, 0, act, badSev,
                            $"The file {srcFile} is inside the {label} '{path.TrimEnd('\\')}' - " +
                            "the backup could overwrite the very file it is copying.",
                            $"Remove that file from the backup in CreateBudgieBackupFile, or move the {label} elsewhere, then re-save the file.");
                }
            }

            // Free-space check on a local destination drive, with a 5 % zip-overhead cushion.
            // Network shares have no DriveInfo here and are not checked.
            if (destDi != null && rep.TotalCopyBytes > 0)
            {
                // When CompressAfterBackup is ON, folders are compressed straight into the
                // archive, so the zip is usually smaller than the figure below.
                bool compressSooner = ticked.Any(
                    s => s.TaskType == BackupTaskType.CompressAfterBackup);
                // Example: 10,000 MB of sources needs 10,500 MB free. The cast truncates any
                // fractional byte.
                long needed = (long)(rep.TotalCopyBytes * 1.05);
                // Exclusion rules (for the whole file or a single step) and cloud sync folders
                // with online-only files make the estimate an over-count, so a shortfall is
                // then only a warning.
                bool cloudish = doc.Exclusions != null && doc.Exclusions.Any(x => x != null && x.Enabled)
                                || ticked.Any(s => s.GetCopyInfo()?.Exclusions?.Any(x => x != null && x.Enabled) == true)
                                || ticked.Any(s => IsCloudBackupType(s.BackupType));
                long freeBytes = 0L;
                // If free space cannot be read, it is taken as 0 and reported as a shortfall.
                try { freeBytes = destDi.AvailableFreeSpace; } catch { /* left 0 */ }
                if (freeBytes < needed)
                    AddResult(ref rep, 0, "FreeSpace", cloudish ? ValidationSeverity.Warning : ValidationSeverity.Error,
                        $"The destination drive has {freeBytes / (1024 * 1024):#,##0} MB free but this backup " +
                        $"needs ~{needed / (1024 * 1024):#,##0} MB" +
                        (compressSooner ? " (worst case - the zip will usually be smaller than the source)." : ".") +
                        (cloudish ? " That figure comes from the backup file and counts files this app will SKIP (exclusion rules, and online-only cloud files that are not on this PC), so the real requirement is smaller - possibly much smaller. RunBudgieBackupFile measures the true size itself and stops before copying anything if it genuinely will not fit." : " The backup would stop part-way through."),
                        $"Free up space on {destDrive} (delete old backups?) or choose a destination on a larger drive.");
                else
                    AddResult(ref rep, 0, "FreeSpace", ValidationSeverity.Ok,
                        $"Destination has {freeBytes / (1024L * 1024 * 1024):#,##0} GB free - enough for " +
                        $"~{needed / (1024 * 1024):#,##0} MB.", "");
            }

            // The report is returned even if it holds no results; callers look at the severities,
            // not at emptiness.
            return rep;
        }

        /// <summary>
        /// True when the step's BackupType is a cloud sync folder (OneDrive or Dropbox).
        /// Compared case-insensitively so "OneDrive" in the .rbbf matches regardless of casing.
        /// </summary>
        internal static bool IsCloudBackupType(string backupType)
        {
            // Surrounding whitespace is ignored, so " Dropbox " matches. Null or blank is never
            // cloud.
            return !string.IsNullOrWhiteSpace(backupType)
                   && (backupType.Trim().Equals("OneDrive", StringComparison.OrdinalIgnoreCase)
                       || backupType.Trim().Equals("Dropbox", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Any failure to read the identity is treated as not elevated, which only turns into a
        /// warning.
        /// </summary>
        private static bool IsElevated()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// Every outcome goes through here, Ok and Warning as well as Error.
        /// </summary>
        private static void AddResult(ref ValidationReport rep, int step, string task,
            ValidationSeverity sev, string msg, string fix = "")
        {
            // Results keep the order they were added in: name, destination, format, secondary,
            // then each step, then overlaps and space.
            rep.Results.Add(new ValidationResult
            {
                StepNumber = step,
                TaskName = task,
                Severity = sev,
                Message = msg,
                FixHint = fix
            });
        }
    }
}
