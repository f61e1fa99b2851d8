/*
 * Judges whether a parsed backup file can run from a schedule with nobody present, using only its
 * header fields, and collects the findings in a ReadinessReport. Evaluate runs the checks in a
 * fixed order, and each appends ReadinessCheck entries through Add to the one shared report. If
 * the file did not load, only the file check runs. The report derives its error and warning
 * counts, worst severity, one-line summary and plain-text listing from those entries, and
 * CanSchedule is true only when no entry is an Error. An exception in any check is logged and
 * added as one more Error, keeping the entries gathered before it.
 */
using System.Text;

namespace BudgieBackupSysTray
{

    /// <summary>
    /// One finding: a severity, the area it belongs to, a title, and optional detail and fix text.
    /// The properties are init-only, so an entry does not change after Add creates it.
    /// </summary>
    internal sealed class ReadinessCheck
    {
        public ReadinessSeverity Severity { get; init; }
        public string Area { get; init; } = "";
        public string Title { get; init; } = "";
        public string Detail { get; init; } = "";
        public string Fix { get; init; } = "";
        /// <summary>
        /// Error shows "[X]", Warning "[!]", and every other severity "[OK]"; ToText pads this to
        /// four characters.
        /// </summary>
        public string Marker => Severity == ReadinessSeverity.Error ? "[X]" : Severity == ReadinessSeverity.Warning ? "[!]" : "[OK]";
    }

    internal sealed class ReadinessReport
    {
        /// <summary>
        /// Must match the literal "Unattended" that CheckUnattended passes to Add, because
        /// UnattendedFlagsAreTheOnlyBlocker compares areas against this constant.
        /// </summary>
        public const string AreaUnattended = "Unattended";

        public string FilePath { get; init; } = "";
        public List<ReadinessCheck> Checks { get; } = new List<ReadinessCheck>();

        /// <summary>
        /// Counted afresh over Checks on every read, so these stay correct as entries are added.
        /// </summary>
        public int Errors => Checks.Count(c => c.Severity == ReadinessSeverity.Error);
        public int Warnings => Checks.Count(c => c.Severity == ReadinessSeverity.Warning);
        /// <summary>
        /// Warnings never block scheduling; only Error entries do.
        /// </summary>
        public bool CanSchedule => Errors == 0;

        /// <summary>
        /// True when the ONLY blocking errors are the unattended flags that
        /// "Make unattended" can write into the file.
        /// </summary>
        public bool UnattendedFlagsAreTheOnlyBlocker => Errors > 0 && Checks.Where(c => c.Severity == ReadinessSeverity.Error).All(c => c.Area == AreaUnattended);
        /// <summary>
        /// Errors outrank warnings; with neither, the report is Ok.
        /// </summary>
        public ReadinessSeverity Worst => Errors > 0 ? ReadinessSeverity.Error : Warnings > 0 ? ReadinessSeverity.Warning : ReadinessSeverity.Ok;

        /// <summary>
        /// Examples: no entries, or only Ok ones, gives "Ready"; 0 errors and 3 warnings gives "3
        /// warnings"; 2 errors and 1 warning gives "2 problems, 1 warning"; 1 error and 0 warnings
        /// gives "1 problem".
        /// </summary>
        public string Summary
        {
            get
            {
                if (Errors == 0 && Warnings == 0)
                    return "Ready";
                if (Errors == 0)
                    return $"{Warnings} warning{(Warnings == 1 ? "" : "s")}";
                return $"{Errors} problem{(Errors == 1 ? "" : "s")}" + (Warnings > 0 ? $", {Warnings} warning{(Warnings == 1 ? "" : "s")}" : "");
            }
        }

        /// <summary>
        /// Plain-text rendering: a summary line and a 78-dash rule, then each check with its detail
        /// and fix lines beneath it.
        /// </summary>
        public string ToText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"READINESS: {Summary}");
            sb.AppendLine(new string('-', 78));
            // Sorted by severity in descending enum order. OrderByDescending is a stable sort, so
            // checks of equal severity keep the order the checks added them.
            foreach (ReadinessCheck c in Checks.OrderByDescending(x => x.Severity))
            {
                // The marker is padded to 4 characters and the area to 10, so titles start in one
                // column.
                sb.AppendLine($"{c.Marker,-4} {c.Area,-10} {c.Title}");
                // Detail and Fix are re-indented by turning each CRLF into CRLF plus 15 spaces, so
                // continuation lines line up under the first line's text. Empty strings print
                // nothing.
                if (c.Detail.Length > 0)
                    sb.AppendLine($"               {c.Detail.Replace("\r\n", "\r\n               ")}");
                if (c.Fix.Length > 0)
                    sb.AppendLine($"     FIX:      {c.Fix.Replace("\r\n", "\r\n               ")}");
                // A blank line separates one check from the next.
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Works out whether a .budgiebackup file can actually be run unattended, from
    /// the HEADER ALONE and without opening Run Budgie Backup.
    ///
    /// A scheduled run has no person to press Start, so the file has to carry the
    /// unattended flags itself. The checks cover the file, the computer it was made
    /// on, the runner exe, the size, the destinations (availability, write access,
    /// free space, the FAT 4 GB per-file limit), the unattended flags and the steps.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static class ScheduleReadiness
    {
        /// <summary>
        /// runWithHighestPrivileges is used only by CheckSteps, to decide how a restore-point step
        /// is reported.
        /// </summary>
        public static ReadinessReport Evaluate(BudgieBackupFileInfo info, bool runWithHighestPrivileges = false)
        {
            var report = new ReadinessReport { FilePath = info.FilePath };

            try
            {
                CheckFile(info, report);
                // An unreadable file gets only the error from CheckFile; no later check has header
                // fields to work with.
                if (!info.Loaded)
                    return report;

                // This order sets the order entries are added in, which ToText keeps among entries
                // of equal severity.
                CheckComputer(info, report);
                CheckRunner(report);
                CheckSize(info, report);
                CheckDestinations(info, report);
                CheckUnattended(info, report);
                CheckSteps(info, report, runWithHighestPrivileges);
            }
            catch (Exception ex)
            {
                VerboseLog.Error("ScheduleReadiness.Evaluate", ex);
                // A throw inside any check ends the remaining checks; the entries already added
                // stay, and this Error keeps CanSchedule false.
                Add(report, "File", ReadinessSeverity.Error, "The readiness checks could not be completed.", ex.Message,
                    "Try again; if it keeps happening, send a bug report (CTRL+ALT+F12).");
            }

            return report;
        }

        // --- 1. The file itself ----------------------------------------------

        private static void CheckFile(BudgieBackupFileInfo info, ReadinessReport report)
        {
            // The load error becomes the detail text, and the return skips the version and
            // location checks below.
            if (!info.Loaded)
            {
                Add(report, "File", ReadinessSeverity.Error, "This file cannot be read.", info.LoadError,
                    "Pick a .budgiebackup file saved by Create Budgie Backup File.");
                return;
            }

            // The Ok entry sums up the header: name, format version, save time, number of copy
            // steps and how many steps are ticked.
            Add(report, "File", ReadinessSeverity.Ok, $"\"{info.BackupName}\" read (format v{info.FormatVersion}, saved {info.FileWrittenLocal:yyyy-MM-dd HH:mm}).",
                $"{info.CopyStepCount} copy step(s), {info.Steps.Count(s => s.Checked)} of {info.Steps.Count} steps ticked.", "");

            // Newer files than this code knows are still checked, but only with a warning.
            if (info.FormatVersion > AppConstants.BudgieBackupMaxFormatVersion)
            {
                Add(report, "File", ReadinessSeverity.Warning,
                    $"The file is format v{info.FormatVersion}; this build knows v{AppConstants.BudgieBackupMaxFormatVersion}.",
                    "It was written by a newer Budgie Backup than the one on this PC. The header fields checked here " +
                    "were read, but a newer file can contain steps this version has never heard of, and Run Budgie " +
                    "Backup will say so when it opens it.",
                    "Run Budgie Backup Updater and take the latest build before relying on this schedule.");
            }

            // Probes the folder that holds the backup file; if GetDirectoryName returns null, an
            // empty path is probed instead.
            VolumeInfo fileVolume = VolumeProbe.Probe(Path.GetDirectoryName(info.FilePath) ?? "");
            // Only a removable or network location warns; a file on an internal drive adds no
            // entry here.
            if (fileVolume.IsRemovable || fileVolume.IsNetwork)
            {
                Add(report, "File", ReadinessSeverity.Warning,
                    "The backup file itself lives on a " + (fileVolume.IsNetwork ? "network share." : "removable drive."),
                    "The scheduled task opens it by full path. If " + fileVolume.VolumeRoot +
                    " is not connected when the task runs, the run fails before it starts.",
                    "Keep a copy of the .budgiebackup file on an internal drive and schedule that copy instead.");
            }
        }

        private static void CheckComputer(BudgieBackupFileInfo info, ReadinessReport report)
        {
            // When the file reports this computer, the check passes and nothing more is compared.
            if (info.IsThisComputer)
            {
                Add(report, "Computer", ReadinessSeverity.Ok, "Built for this PC (" + Environment.MachineName + ").", "", "");
                return;
            }

            // A blank Computer field is shown as "(not recorded)", and both names are upper-cased
            // so the message reads the same either way.
            string built = string.IsNullOrWhiteSpace(info.Computer) ? "(not recorded)" : info.Computer.ToUpperInvariant();
            Add(report, "Computer", ReadinessSeverity.Error, $"This file was made on {built}, not on {Environment.MachineName.ToUpperInvariant()}.",
                "Run Budgie Backup checks the Computer field when it opens a file and stops if it does not match. A scheduled run would fail on that check every single " +
                "time, with nobody there to see the message. The folders inside are that PC's folders in any case.",
                "Open Create Budgie Backup File on THIS PC and make a backup file here, then schedule that one.");
        }

        // --- 2. The program --------------------------------------------------

        private static void CheckRunner(ReadinessReport report)
        {
            // AppPaths.Resolve locates the runner exe; an available result reports the path and
            // the source it was found from.
            ResolvedApp exe = AppPaths.Resolve(BudgieApp.Run);
            if (exe.IsAvailable)
            {
                Add(report, "Runner", ReadinessSeverity.Ok, "Run Budgie Backup found.", exe.ExePath + "\r\n(from " + exe.Source + ")", "");
                return;
            }

            // RegistryValue?.Length is null when RegistryValue is null, and null > 0 is false, so
            // a null and an empty value both give the "is not set" text.
            Add(report, "Runner", ReadinessSeverity.Error, "Run Budgie Backup could not be found on this PC.",
                (exe.RegistryValue?.Length > 0 ? $"HKCU\\Software\\Braroren.com\\Budgie Backup\\RunBudgieBackupFilePath says:\r\n{exe.RegistryValue}\r\n...but that file does not exist." : "HKCU\\Software\\Braroren.com\\Budgie Backup\\RunBudgieBackupFilePath is not set.") +
                "\r\n\r\nThe scheduled task has to name the exe, so there is nothing to schedule until this resolves.",
                "Reinstall Budgie Backup, or run the installer's repair, so the registry points at the real exe.");
        }

        // --- 3. How much it copies and whether it will fit -------------------

        private static void CheckSize(BudgieBackupFileInfo info, ReadinessReport report)
        {
            // PayloadBytes is the size the later free-space and FAT checks use. Zero or less is
            // reported once here, and those checks then skip or warn on their own.
            long bytes = info.PayloadBytes;
            if (bytes <= 0)
            {
                Add(report, "Size", ReadinessSeverity.Warning, "The size of this backup could not be worked out.",
                    $"ApproxSize reads \"{info.ApproxSize}\" and the ticked copy steps declare no bytes. Without a size, the free-space and 4 GB checks below cannot be made.",
                    "Open the file in Create Budgie Backup File and re-scan the folders, then re-save it.");
                return;
            }

            // The Ok message names where the size came from: the ticked copy steps when they
            // declare bytes, otherwise ApproxSize.
            string source = info.CopyBytes > 0 ? "the ticked copy steps" : "the file's ApproxSize";
            Add(report, "Size", ReadinessSeverity.Ok, $"About {BudgieBackupFileInfo.FormatSize(bytes)} to copy (from {source}).",
                $"ApproxSize: {info.ApproxSize}   ·   copy steps total: {(info.CopyBytes > 0 ? BudgieBackupFileInfo.FormatSize(info.CopyBytes) : "(none declared)")}   ·   {info.ApproxNumFiles} files, {info.ApproxNumDirectories} folders." +
                (info.CompressToZip ? $"\r\nCompressed to a zip ({info.CompressionLevel}), so the destination usually needs less than this." : ""), "");
        }

        // --- 4. Destinations -------------------------------------------------

        private static void CheckDestinations(BudgieBackupFileInfo info, ReadinessReport report)
        {
            // With the primary switched off there is no primary probe at all, only this Error; the
            // secondary is still checked below.
            if (!info.BackupToPrimary)
            {
                Add(report, "Primary", ReadinessSeverity.Error, "The primary backup location is switched off in this file.",
                    "\"BackupToPrimary\": false. The primary location is where the backup is actually written - every copy step writes there, and the secondary copy is made "
                    + "FROM it. Run Budgie Backup refuses to open a file like this and closes.",
                    "Open the file in Create Budgie Backup File, tick the primary backup location, and re-save it.");
            }
            else
            {
                CheckOneDestination(info, report, "Primary", info.PrimaryBackupLocation);
            }

            // Each enabled destination gets its own probe, and then the two are compared.
            if (info.BackupToSecondary)
            {
                CheckOneDestination(info, report, "Secondary", info.SecondaryBackupLocation);

                // Both locations are probed again for the same-volume test, which runs only when
                // both exist and the primary reports a volume root. The roots are compared
                // case-insensitively, so "D:\" and "d:\" count as one volume.
                VolumeInfo pv = VolumeProbe.Probe(info.PrimaryBackupLocation);
                VolumeInfo sv = VolumeProbe.Probe(info.SecondaryBackupLocation);
                if (pv.Exists && sv.Exists && pv.VolumeRoot.Length > 0 && string.Equals(pv.VolumeRoot, sv.VolumeRoot, StringComparison.OrdinalIgnoreCase))
                {
                    Add(report, "Secondary", ReadinessSeverity.Warning, "Both destinations are on the same volume (" + pv.VolumeRoot + ").",
                        "The second copy is meant to survive the first drive failing. On one volume it survives nothing, and it doubles the space each run needs.",
                        "Point the secondary location at a different drive in Create Budgie Backup File.");
                }
            }
            else
            {
                // Switched off is Ok; if a secondary path is still named, the detail says the
                // header flag decides.
                Add(report, "Secondary", ReadinessSeverity.Ok, "No secondary copy (\"BackupToSecondary\": false).",
                    info.SecondaryBackupLocation.Length > 0 ? $"The file still names {info.SecondaryBackupLocation}, but the header switches it off, and the header is what Run Budgie Backup obeys." : "", "");
            }
        }

        /// <summary>
        /// Adds entries in a fixed order for one destination: availability and drive type, a
        /// missing folder, write access, free space, then the FAT per-file limit. An empty path or
        /// an unavailable volume stops early with one Error.
        /// </summary>
        private static void CheckOneDestination(BudgieBackupFileInfo info, ReadinessReport report, string area, string path)
        {
            // A whitespace-only path counts as unset, and no probe is made.
            if (string.IsNullOrWhiteSpace(path))
            {
                Add(report, area, ReadinessSeverity.Error, "No " + area.ToLowerInvariant() + " backup location is set.",
                    "The file switches this destination ON but names no folder for it.",
                    "Open the file in Create Budgie Backup File and set the location, then re-save it.");
                return;
            }

            VolumeInfo vol = VolumeProbe.Probe(path);
            // An unavailable volume returns at once, so write access, space and file system are
            // never probed. The fix text depends on whether the probe saw a network location.
            if (!vol.Exists)
            {
                Add(report, area, ReadinessSeverity.Error, "The " + area.ToLowerInvariant() + " destination is not available.", path + "\r\n" + vol.Reason,
                    vol.IsNetwork
                        ? "Connect (or sign in to) the share and re-check. A share that is not mounted at run time takes the whole backup down with it."
                        : "Plug the drive in - or point the backup at a drive that is always connected - and re-check.");
                return;
            }

            // Shared detail text for the drive-type entries: path, volume root, file system (or
            // "file system unknown"), drive type, and free and total space.
            string what = $"{path}\r\nVolume {vol.VolumeRoot}  ·  {(vol.FileSystem.Length > 0 ? vol.FileSystem : "file system unknown")}  ·  {vol.DriveType}  ·  {vol.FreeText} free of {vol.TotalText}";
            // Removable is tested before network, so a volume that reports both is described as
            // removable.
            if (vol.IsRemovable)
            {
                Add(report, area, ReadinessSeverity.Warning, "The " + area.ToLowerInvariant() + " destination is a removable drive.", what + "\r\nIt is connected now. A scheduled run only works on the nights it still is.",
                    "Either leave the drive connected, or accept that runs will fail when it is not.");
            }
            else if (vol.IsNetwork)
            {
                Add(report, area, ReadinessSeverity.Warning, "The " + area.ToLowerInvariant() + " destination is a network share.", what + "\r\nMapped drives are per-logon: a task running before you sign in may not see it.",
                    "Use the full \\\\server\\share path in the backup file rather than a mapped letter, and keep the schedule to times you are signed in.");
            }
            else
            {
                Add(report, area, ReadinessSeverity.Ok, area + " destination is connected.", what, "");
            }

            // A missing folder only warns, because the runner creates it on the first run; the
            // checks below still go ahead on the same path.
            if (!vol.FolderExists)
            {
                Add(report, area, ReadinessSeverity.Warning, "The destination folder does not exist yet.", path +
                    "\r\nRun Budgie Backup creates it on the first run; this is normal for a backup that has never run.", "");
            }

            // CanWrite gives its reason through writeWhy, which becomes the detail line; this
            // Error sits alongside any drive-type entry above.
            if (!VolumeProbe.CanWrite(path, out string writeWhy))
            {
                Add(report, area, ReadinessSeverity.Error, "Nothing can be written to the " + area.ToLowerInvariant() + " destination.", path + "\r\n" + writeWhy,
                    "Check the folder's permissions, and that the drive is not write-protected or full.");
            }

            // Space: the file's own estimate, plus 5%.
            long payload = info.PayloadBytes;
            // With no known size, free space is not judged at all; the FAT check below handles the
            // unknown size itself.
            if (payload > 0)
            {
                // With the 5% headroom the wording assumes, a payload of 2,000,000,000 bytes needs
                // 2,100,000,000; the cast to long drops any fraction of a byte.
                long need = (long)(payload * AppConstants.ScheduleFreeSpaceHeadroom);
                // Zip output is USUALLY smaller than the source, so "need" is a
                // worst case and the wording says so.
                if (vol.FreeBytes < need)
                {
                    // Short on space is an Error even for a zip, since the estimate is the
                    // uncompressed size; the extra sentence appears only when CompressToZip is
                    // set.
                    Add(report, area, ReadinessSeverity.Error, "Not enough free space on the " + area.ToLowerInvariant() + " destination.",
                        $"{vol.VolumeRoot} has {vol.FreeText} free; this backup needs about {BudgieBackupFileInfo.FormatSize(need)} (its size plus 5%)." +
                        (info.CompressToZip ? "\r\nThat is the worst case - the zip is usually smaller than the source - but a run that fills the drive stops part-way and leaves a broken backup behind." : ""),
                        "Free up space on " + vol.VolumeRoot + " (older backups are the usual culprit), or choose a bigger drive.");
                }
                else
                {
                    // Enough room adds an Ok entry with the free and needed amounts.
                    Add(report, area, ReadinessSeverity.Ok, "Room on the " + area.ToLowerInvariant() + " destination.",
                        vol.FreeText + " free, about " + BudgieBackupFileInfo.FormatSize(need) + " needed.", "");
                }
            }

            // FAT's 4 GB PER-FILE limit (not total size).
            CheckPartitionForSize(info, report, area, vol, payload);
        }

        /// <summary>
        /// Decides whether the backup fits the destination's file system, using IsFat as three
        /// states: null means unknown, false means no 4 GB per-file limit, true means FAT. Only the
        /// FAT case looks at the size, and ForceSplitZipUnder4GB and CompressToZip then choose the
        /// entry.
        /// </summary>
        private static void CheckPartitionForSize(BudgieBackupFileInfo info, ReadinessReport report, string area, VolumeInfo vol, long payload)
        {
            string fs = vol.FileSystem.Length > 0 ? vol.FileSystem : "unknown";
            // Read once into a local so the branches below test one value.
            bool? fat = vol.IsFat;

            // Unknown file system is a warning. When the file already forces split zips, the
            // detail says so and the fix text is left empty.
            if (fat == null)
            {
                Add(report, area, ReadinessSeverity.Warning, "The " + area.ToLowerInvariant() + " destination's file system could not be read.",
                    $"{vol.VolumeRoot} did not report one" + (vol.IsNetwork ? " - usual for a network share." : ".") +
                    "\r\nSo whether it can hold a file over 4 GB is unknown." +
                    (info.ForceSplitZipUnder4GB ? " The file has \"ForceSplitZipUnder4GB\": true, so the zip is written in parts under 4 GB either way." : ""),
                    info.ForceSplitZipUnder4GB ? "" : "If that share is FAT-formatted, tick \"Force split zip under 4 GB\" in Create Budgie Backup File.");
                return;
            }

            // For a file system other than FAT the size only matters as a note, added when it is
            // over uint.MaxValue (4,294,967,295 bytes), more than FAT could hold in one file.
            if (fat == false)
            {
                Add(report, area, ReadinessSeverity.Ok, area + " volume is " + fs + " - no 4 GB file limit.",
                    payload > uint.MaxValue ? $"The backup is about {BudgieBackupFileInfo.FormatSize(payload)}, which {fs} holds in one file." : "", "");
                return;
            }

            // FAT. Nothing larger than 4,294,967,295 bytes can be one file on it.
            if (payload <= 0)
            {
                // FAT with an unknown size can't be judged, so it warns and suggests re-scanning.
                Add(report, area, ReadinessSeverity.Warning, area + " volume is " + fs + " (4 GB maximum per file) and the backup's size is unknown.",
                    "Without a size there is no way to say whether the finished archive would fit.",
                    "Re-scan the folders in Create Budgie Backup File so the file carries a size again.");
                return;
            }

            // uint.MaxValue is the FAT per-file ceiling: 4,294,967,295 bytes fits, and
            // 4,294,967,296 falls through to the split cases below.
            if (payload <= uint.MaxValue)
            {
                Add(report, area, ReadinessSeverity.Ok, $"{area} volume is {fs}, and about {BudgieBackupFileInfo.FormatSize(payload)} fits inside its 4 GB per-file limit.", "", "");
                return;
            }

            // Bigger than one file: the archive has to be split.
            if (info.ForceSplitZipUnder4GB)
            {
                // Forced splitting is tested first, so it wins even when CompressToZip is also
                // set.
                Add(report, area, ReadinessSeverity.Ok, area + " volume is " + fs + " (4 GB per file) and the file forces the zip to be split.",
                    $"About {BudgieBackupFileInfo.FormatSize(payload)} is written as .zip.001, .zip.002 … parts under 4 GB, which is exactly what " +
                    "\"ForceSplitZipUnder4GB\": true is for.", "");
            }
            else if (info.CompressToZip)
            {
                // Compressed but not forced to split only warns, because the text says the runner
                // splits by itself on FAT.
                Add(report, area, ReadinessSeverity.Warning, $"{area} volume is {fs}: one zip of about {BudgieBackupFileInfo.FormatSize(payload)} cannot exist on it.",
                    "Run Budgie Backup notices a FAT destination when it runs and splits the archive into parts under 4 GB by itself, so this should still work. But the file " +
                    "does not say so - \"ForceSplitZipUnder4GB\" is false - and nothing tells you which behaviour you got until it runs.",
                    "Tick \"Force split zip under 4 GB\" in Create Budgie Backup File so the split is the file's decision, not a run-time rescue.");
            }
            else
            {
                // Uncompressed on FAT warns because the cap is per file, so a large total may
                // still copy file by file.
                Add(report, area, ReadinessSeverity.Warning, $"{area} volume is {fs} (4 GB maximum per file) and this backup is not compressed.",
                    $"About {BudgieBackupFileInfo.FormatSize(payload)} is copied as loose files. The TOTAL is fine - the 4 GB cap is per file - but any single source file above " +
                    $"4 GB cannot be written to {fs} at all, and that step would fail.",
                    "Format the drive as exFAT or NTFS, or turn zip compression on with \"Force split zip under 4 GB\".");
            }
        }

        // --- 5. The unattended flags -----------------------------------------

        private static void CheckUnattended(BudgieBackupFileInfo info, ReadinessReport report)
        {
            // Each flag adds exactly one entry in the "Unattended" area. The two false-flag cases
            // that block are Errors, and they are what UnattendedFlagsAreTheOnlyBlocker looks for;
            // the third flag only warns.
            if (info.AutoStartBackup)
                Add(report, "Unattended", ReadinessSeverity.Ok, "\"AutoStartBackup\": true - the run starts on its own.", "", "");
            else
                Add(report, "Unattended", ReadinessSeverity.Error, "\"AutoStartBackup\" is false - the backup would never start.",
                    "Run Budgie Backup opens the file, validates it, and then waits for someone to press Start. At 2am nobody does. The window sits there until morning and " +
                    "no files are backed up.",
                    "Use \"Make unattended\" on this window - it sets the three flags in the file for you and keeps a .bak of the original - or tick them in Create Budgie Backup File.");

            // The property name is used as spelled, in code and in the messages, so the text
            // matches the key in the file.
            if (info.AutoRepalceBackup)
                Add(report, "Unattended", ReadinessSeverity.Ok, "\"AutoRepalceBackup\": true - an existing backup is replaced without asking.", "", "");
            else
                Add(report, "Unattended", ReadinessSeverity.Error, "\"AutoRepalceBackup\" is false - the second run onwards would stop and ask.",
                    "The first run may well work. Every run after it finds the previous backup already in the destination and asks whether to replace it - and a " +
                    "schedule is, by definition, more than one run.",
                    "Use \"Make unattended\" on this window - it sets the three flags in the file for you and keeps a .bak of the original - or tick them in Create Budgie Backup File.");

            // False is only a Warning, since with AutoStartBackup on the run goes ahead after
            // validation; it never counts toward CanSchedule.
            if (info.AutoDoNotShowValidationPassedIfOK)
                Add(report, "Unattended", ReadinessSeverity.Ok, "\"AutoDoNotShowValidationPassedIfOK\": true - no validation dialog on a clean file.", "", "");
            else
                Add(report, "Unattended", ReadinessSeverity.Warning, "\"AutoDoNotShowValidationPassedIfOK\" is false - a validation report is shown first.",
                    "With AutoStartBackup on, Run Budgie Backup goes ahead anyway once validation passes, so this does not block the run. It does leave a report window on the " +
                    "desktop after every scheduled run.",
                    "Use \"Make unattended\" on this window - it sets the three flags in the file for you and keeps a .bak of the original - or tick them in Create Budgie Backup File.");
        }

        // --- 6. What the backup will do, and whether it will be allowed to ---

        private static void CheckSteps(BudgieBackupFileInfo info, ReadinessReport report, bool runWithHighestPrivileges)
        {
            // No ticked copy step is an Error. A restore-point step warns when the task will not
            // run elevated and is Ok when it will; a file with no such step adds no entry for it.
            if (info.CopyStepCount == 0)
                Add(report, "Steps", ReadinessSeverity.Error, "Nothing would be copied.", "No CopyFolder or CopyFile step is ticked, so a run would do everything except back anything up.",
                    "Open the file in Create Budgie Backup File and tick the folders to back up, then re-save it.");

            // A restore point needs administrator rights, so the task has to run elevated.
            if (info.HasRestorePointStep && !runWithHighestPrivileges)
                Add(report, "Steps", ReadinessSeverity.Warning, "\"Create a System Restore Point\" is ticked, but the task will not run elevated.",
                    "Creating a restore point needs administrator rights. Run without them and that step fails; the rest of the backup carries on.",
                    "Tick \"Run with highest privileges\" on the schedule (no UAC prompt - Task Scheduler elevates it silently for an administrator account), or untick the restore point step.");
            else if (info.HasRestorePointStep)
                Add(report, "Steps", ReadinessSeverity.Ok, "\"Create a System Restore Point\" is ticked and the task runs with highest privileges.", "", "");

            // Each of these setting checks stands alone and only warns, so none of them affects
            // CanSchedule.
            if (info.PauseOnLostFocus)
                Add(report, "Steps", ReadinessSeverity.Warning, "\"PauseOnLostFocus\": true - the run pauses whenever its window is not in front.",
                    "That is a sensible setting for a backup you are watching and a poor one for a scheduled run: click anything else and the backup stops until you click back.",
                    "Untick \"Pause on lost focus\" in Create Budgie Backup File for a file you intend to schedule.");

            // Listed only when shutdown is on, with no fix text, since it may be intended.
            if (info.ShutdownOnComplete)
                Add(report, "Steps", ReadinessSeverity.Warning, "\"ShutdownOnComplete\": true - this PC will shut down when the backup finishes.",
                    "Deliberate for an overnight backup, and a surprise for a midday one. It is listed here so it is never a surprise.", "");

            // ExitOnComplete false warns and true adds an Ok entry, so this setting always appears
            // in the report.
            if (!info.ExitOnComplete)
                Add(report, "Steps", ReadinessSeverity.Warning, "\"ExitOnComplete\": false - Run Budgie Backup stays open after the backup.",
                    "Nothing fails, but each scheduled run leaves a window behind, and the task counts as still running until it is closed - so the next run is skipped (a task " +
                    "will not start a second copy of itself).",
                    "Tick \"Exit when complete\" in Create Budgie Backup File so each scheduled run finishes cleanly.");
            else
                Add(report, "Steps", ReadinessSeverity.Ok, "\"ExitOnComplete\": true - the run closes itself when it is done.", "", "");
        }

        /// <summary>
        /// Every entry goes through here. A null detail or fix is stored as "", so ToText can test
        /// Length without null checks; entries are only ever appended.
        /// </summary>
        private static void Add(ReadinessReport report, string area, ReadinessSeverity severity, string title, string detail, string fix) => report.Checks.Add(new ReadinessCheck
        {
            Area = area,
            Severity = severity,
            Title = title,
            Detail = detail ?? "",
            Fix = fix ?? ""
        });
    }
}
