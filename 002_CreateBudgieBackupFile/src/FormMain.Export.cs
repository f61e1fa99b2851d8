/*
 * Builds the export panel of the main form: an ordered, tickable list of backup steps derived from
 * the current Selection and the option checkboxes, with totals, per-step icons and a JSON save.
 * PanelBuildExportUI fills the labels and enabled states, then calls RebuildBackupSteps. That
 * method remembers unticked rows, clears the list, re-adds rows through BuildStepsInOrder and
 * AddStep, renumbers and assigns icons, then recomputes totals. The shared _exportRebuilding flag
 * stops nested rebuilds and keeps ItemChecked from recomputing totals during programmatic changes.
 * Copy rows carry stats JSON in their description column, which untick memory, totals and icon
 * choice all parse back, and SaveBudgieBackupFile writes rows and options as they stand.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace CreateBudgieBackupFile
{
    public partial class FormMain
    {
        // =====================================================================
        // UI build + rebuild
        // =====================================================================

        private void PanelBuildExportUI()
        {
            // WireExportEvents and EnsureStepIconList each return at once after their first run,
            // so calling them on every panel build is harmless.
            WireExportEvents();
            EnsureStepIconList();
            HideMachineColumns();

            var s = Selection;

            // While this flag is set, any RebuildBackupSteps fired by the CheckedChanged handlers
            // below returns at once, and ItemChecked skips totals, so the list is rebuilt a single
            // time at the end.
            _exportRebuilding = true;
            try
            {
                // A null Selection leaves all three labels empty rather than throwing.
                labelBackupNameValue.Text = s?.BackupName ?? "";
                labelPrimaryBackupLocationValue.Text = s?.SaveToPrimary ?? "";
                labelSecondaryBackupLocationValue.Text = s?.SaveToSecondary ?? "";
                // The icons are read from the label text, so this call must follow the three
                // assignments above.
                UpdateExportIcons();

                // The secondary-location steps are only available when
                // "Backup to Secondary Store" is on and a location is set.
                bool secondaryOn = s != null && s.BackupToSecondary &&
                    !string.IsNullOrWhiteSpace(s.SaveToSecondary);
                checkBoxBackupStepsEndCopyToRemovableDrive.Enabled = secondaryOn;
                checkBoxBackupStepsStartDestDiskCheck.Enabled = secondaryOn;
                // Clearing the disabled boxes keeps a greyed-out secondary step from still being
                // built into the list.
                if (!secondaryOn)
                {
                    checkBoxBackupStepsEndCopyToRemovableDrive.Checked = false;
                    checkBoxBackupStepsStartDestDiskCheck.Checked = false;
                }

                // Picks the first level when none is selected, so the zip step command and the
                // saved compression level are not built from empty text (MapCompressionLevel maps
                // "" to "None").
                if (comboBoxBackupStepsEndCompression.SelectedIndex < 0 &&
                    comboBoxBackupStepsEndCompression.Items.Count > 0)
                    comboBoxBackupStepsEndCompression.SelectedIndex = 0;

                ApplyZipDependentStates();
            }
            finally
            {
                // Clearing the flag in finally matters: if it stayed set after an exception, every
                // later rebuild would return early.
                _exportRebuilding = false;
            }

            // Called after the flag is cleared, because RebuildBackupSteps does nothing while it
            // is set.
            RebuildBackupSteps();
        }

        private void WireExportEvents()
        {
            // Without this guard, each panel build would attach the handlers again and one click
            // would trigger several rebuilds.
            if (_exportEventsWired) return;
            _exportEventsWired = true;

            var stepBoxes = new[]
            {
                checkBoxBackupStepsStartMessageBox,
                checkBoxBackupStepsStartCreateRestorPoint,
                checkBoxBackupStepsStartVerboseLog,
                checkBoxBackupStepsStartSystemLog,
                checkBoxBackupStepsStartDestFreeSpace,
                checkBoxBackupStepsStartPreventScreenSaverDuringBackup,
                checkBoxBackupStepsEndSplitZipUnder4GB,
                checkBoxBackupStepsStartDestDiskCheck,
                checkBoxBackupStepsEndCopyToRemovableDrive,
                checkBoxBackupStepsEndStat5sMessagebox,
                checkBoxBackupStepsEndPlaySounds,
                checkBoxBackupStepsEndExitOnComplete,
                checkBoxBackupStepsEndShutdownOnComplete,
                checkBoxBackupStepsAutomationAutoDoNotShowValidationPassIfOK,
                checkBoxBackupStepsAutomationAutoStartBackup,
                checkBoxBackupStepsAutomationAutoRepalceBackup,
            };
            // Any step option change rebuilds the whole list; untick decisions survive through
            // CaptureUntickedStepKeys.
            foreach (CheckBox cb in stepBoxes)
                cb.CheckedChanged += (s, e) => RebuildBackupSteps();

            // The zip box goes through its own handler instead of a plain rebuild, so a tick can
            // be vetoed by the risk dialog.
            checkBoxBackupStepsEndZipFolder.CheckedChanged += OnZipCheckedChanged;
            comboBoxBackupStepsEndCompression.SelectedIndexChanged += (s, e) => RebuildBackupSteps();

            // Tick/untick drives the Total line
            listViewBackup.ItemChecked += (s, e) =>
            {
                // Rebuilds end with their own totals update, so ticks made while rebuilding are
                // ignored here.
                if (!_exportRebuilding) UpdateTotalsOfSelected();
            };
        }

        // Hide the two machine-only columns and keep them from being resized.
        private void HideMachineColumns()
        {
            // Zero width hides the columns, but their subitems still hold the stats JSON and
            // command read back through the ColIdx constants.
            colTaskDesc.Width = 0;
            colCommand.Width = 0;

            listViewBackup.ColumnWidthChanging += (s, e) =>
            {
                // Forcing the width to 0 and cancelling keeps the user from dragging the hidden
                // columns open.
                if (e.ColumnIndex == colCommand.Index || e.ColumnIndex == colTaskDesc.Index)
                {
                    e.NewWidth = 0;
                    e.Cancel = true;
                }
            };
        }

        private void ApplyZipDependentStates()
        {
            // Compression level and splitting only make sense for a zip; clearing the split box
            // here backs up the check in BuildStepsInOrder that adds the split step only alongside
            // zip.
            bool zip = checkBoxBackupStepsEndZipFolder.Checked;
            comboBoxBackupStepsEndCompression.Enabled = zip;
            checkBoxBackupStepsEndSplitZipUnder4GB.Enabled = zip;
            if (!zip) checkBoxBackupStepsEndSplitZipUnder4GB.Checked = false;
        }

        // User ticks get the risk dialog; changes made by this handler itself
        // are ignored.
        private void OnZipCheckedChanged(object? sender, EventArgs e)
        {
            // Setting Checked below fires this handler again; the flag makes that nested call
            // return so the dialog is not shown twice.
            if (_settingZipCheckedProgrammatically) return;

            bool wasChecked = checkBoxBackupStepsEndZipFolder.Checked;
            // Checked already holds the new state. A user tick gives wasChecked true, the dialog
            // runs, and a decline returns false, which the block below writes back to untick the
            // box.
            bool nowChecked = ResolveZipCheckedState(
                wasChecked, () => ConfirmZipCompressionRisk(this));

            // Writing back only on a change avoids an extra CheckedChanged when the user accepts
            // or unticks.
            if (nowChecked != wasChecked)
            {
                _settingZipCheckedProgrammatically = true;
                try { checkBoxBackupStepsEndZipFolder.Checked = nowChecked; }
                finally { _settingZipCheckedProgrammatically = false; }
            }

            // Runs for every outcome, including an untick, so dependent controls and the list
            // follow the final state.
            ApplyZipDependentStates();
            RebuildBackupSteps();
        }

        // Ticking is honoured only on explicit acceptance of the risk;
        // unticking always passes straight through.
        internal static bool ResolveZipCheckedState(bool isNowChecked, Func<bool> confirmRiskAccepted)
            => isNowChecked ? confirmRiskAccepted() : false;

        // Explains the risk of a zip container; returns true only when the
        // user picks the accept button.
        private bool ConfirmZipCompressionRisk(IWin32Window owner)
        {
            // Both buttons close the dialog; with AllowCancel, Esc or the close box also ends it
            // without returning the accept button.
            var dontCompress = new TaskDialogButton("Don't compress (recommended)", true, true);
            var accept = new TaskDialogButton(
                "Compress into a zip - I accept the risk", true, true);
            var page = new TaskDialogPage
            {
                Caption         = "Compress the Backup?",
                Heading         = "Compressing your backup carries a real risk if the zip file is ever damaged",
                Icon            = TaskDialogIcon.Warning,
                SizeToContent   = true,
                AllowCancel     = true,
                Text            =
                    "Budgie Backup can compress your backup into a single (or split) zip file(s) " +
                    "and validate the backup right after copying finishes.\n\n" +

                    "That validation only proves the zip was fine at that moment. " +
                    "If the zip file is damaged later on (a failing drive, an interrupted " +
                    "copy, bit rot), the damage is not limited to one file the way a plain " +
                    "folder copy is - a zip's central directory and compressed data are " +
                    "shared structure, so corruption can make large parts of the archive, " +
                    "or the whole archive, unreadable. A plain folder copy only loses the " +
                    " one damaged file.\n\n" +

                    "This is about the zip container itself, not the compression level - " +
                    "even \"None (Store)\" still puts every file inside one container and " +
                    "carries the same risk.\n\n" +

                    "The upside: one file is easier to move, upload and keep track of, and " +
                    "takes less space on disk when compression is switched on.\n\n" +

                    "Only tick this if you're comfortable with that trade-off and are confident " +
                    "your backup is on good storage media."
            };
            page.Buttons.Add(dontCompress);
            page.Buttons.Add(accept);
            // Enter lands on the non-compressing choice.
            page.DefaultButton = dontCompress;

            // Only the accept button object compared by reference yields true, so any other way of
            // closing counts as a decline.
            return DialogLog.ShowTaskDialog(owner, page, nameof(ConfirmZipCompressionRisk)) == accept;
        }

        // Shows the drive icon of each backup location, when it exists
        private void UpdateExportIcons()
        {
            string prim = labelPrimaryBackupLocationValue.Text?.Trim() ?? "";
            // An empty or non-existent path clears the picture instead of leaving a stale icon.
            pictureBox3.Image = (prim.Length > 0 && Path.Exists(prim))
                ? DriveIconHelper.GetDriveIconSmall(prim) : null;

            string sec = labelSecondaryBackupLocationValue.Text?.Trim() ?? "";
            pictureBox4.Image = (sec.Length > 0 && Path.Exists(sec))
                ? DriveIconHelper.GetDriveIconSmall(sec) : null;
        }

        // =====================================================================
        // Step-list construction
        // =====================================================================

        private void RebuildBackupSteps()
        {
            // Guards against re-entry, since checkbox and item events can fire while rows are
            // being replaced.
            if (_exportRebuilding) return;
            _exportRebuilding = true;

            // Must run before Items.Clear, which would otherwise lose which rows the user had
            // unticked.
            HashSet<string> unticked = CaptureUntickedStepKeys();

            // Suspends repainting so the clear-and-refill shows as one update.
            listViewBackup.BeginUpdate();
            try
            {
                listViewBackup.Items.Clear();
                BuildStepsInOrder(unticked);
                // Numbers and icons are assigned only after every row exists, since the step
                // number is the row position.
                RenumberBackupSteps();
            }
            finally
            {
                listViewBackup.EndUpdate();
                _exportRebuilding = false;
            }

            // Caption of the Create button shows the final file path
            var s = Selection;
            // Example: SaveToPrimary "D:\Backups" and name "Docs" give
            // "D:\Backups\Docs.budgiebackup"; with no Selection the caption uses the relative
            // "backup.budgiebackup".
            string file = Path.Combine(s?.SaveToPrimary ?? "", (s?.BackupName ?? "backup") + ".budgiebackup");
            buttonCreateBudgieBackupFile.Text = $"Create '{file}'";

            // Runs after the flag is cleared, and also refreshes the free-space command and the
            // Create button state.
            UpdateTotalsOfSelected();
        }

        // Adds one step per ticked option and per selected folder/file, in run order
        private void BuildStepsInOrder(HashSet<string> unticked)
        {
            // The locations are taken from the trimmed label text, not straight from the
            // Selection.
            var s = Selection;
            string prim = labelPrimaryBackupLocationValue.Text?.Trim() ?? "";
            string sec = labelSecondaryBackupLocationValue.Text?.Trim() ?? "";

            // ---- automation options ----
            if (checkBoxBackupStepsAutomationAutoDoNotShowValidationPassIfOK.Checked)
                AddStep(unticked, StepAutoSkipValidationMsg,
                    "Do not show the validation message when this file is opened, if everything passes.",
                    "%AUTO_SKIP_VALIDATION_MESSAGE%");
            if (checkBoxBackupStepsAutomationAutoStartBackup.Checked)
                AddStep(unticked, StepAutoStartBackup,
                    "Start the backup automatically when this file is opened and validation passes.",
                    "%AUTO_START_BACKUP%");
            if (checkBoxBackupStepsAutomationAutoRepalceBackup.Checked)
                AddStep(unticked, StepAutoReplaceBackup,
                    "Automatically replace an existing backup at the destination (WARNING: overwrites).",
                    "%AUTO_REPLACE_EXISTING_BACKUP%");

            // ---- prompt + restore point ----
            if (checkBoxBackupStepsStartMessageBox.Checked)
                AddStep(unticked, StepStartMessageBox,
                    "Ask the user if they want to start the backup?",
                    "%StartBackupMessageBox%");
            // The command embeds the backup name and the current local time, so its text changes
            // on every rebuild.
            if (checkBoxBackupStepsStartCreateRestorPoint.Checked)
                AddStep(unticked, StepCreateRestorePoint,
                    "Create a Windows System Restore Point.",
                    $"CREATE_RESTORE_POINT 'Budgie Backup - {labelBackupNameValue.Text} - {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}'");

            // ---- screen saver ----
            if (checkBoxBackupStepsStartPreventScreenSaverDuringBackup.Checked)
                AddStep(unticked, StepPreventScreenSaver,
                    "Stop the screen saver and sleep while the backup is running.",
                    "%PREVENT_SCREENSAVER%");

            // ---- log files ----
            if (checkBoxBackupStepsStartVerboseLog.Checked)
                AddStep(unticked, StepIncludeVerboseLog,
                    "Include a verbose log in the backup to aid debug in future",
                    $"CREATE_VERBOSE_LOG '{Path.Combine(prim, "log.txt")}'");
            // Log paths sit under the primary location; with an empty location the path becomes
            // the bare file name.
            if (checkBoxBackupStepsStartSystemLog.Checked)
                AddStep(unticked, StepIncludeSystemLog,
                    "Include a system log in the backup to aid debug in future",
                    $"CREATE_SYS_LOG '{Path.Combine(prim, "syslog.txt")}'");

            // ---- free-space pre-check ----
            if (checkBoxBackupStepsStartDestFreeSpace.Checked)
                AddStep(unticked, StepCheckPrimaryFreeSpace,
                    "Does the PrimaryBackupLocation have enough free space",
                    FreeSpaceCommand());

            // ---- folders and files, one step each ----
            if (s?.Folders != null)
                foreach (var f in s.Folders)
                {
                    // This JSON goes into the description column, and the three readers
                    // deserialize it into StepStats, so these names and that type must stay in
                    // step. A null exclusion list is written as an empty array.
                    string stats = JsonSerializer.Serialize(new
                    {
                        path = f.Path,
                        dirs = f.DirCount,
                        files = f.FileCount,
                        sizeMb = f.SizeMb,
                        bytes = f.SizeBytes,
                        partial = f.Partial,
                        exclusions = f.Exclusions ?? new List<BackupExclusion>()
                    });

                    // Files and folders differ only in the File or Path keyword of the command.
                    string cmd = f.IsFile
                        ? $"Backup Type \"{f.BackupType}\"| File \"{f.Path}\""
                        : $"Backup Type \"{f.BackupType}\"| Path \"{f.Path}\"";

                    // The folder path as key suffix makes untick memory per folder, so two folders
                    // under the same task name are remembered apart.
                    AddStep(unticked,
                        f.IsFile ? StepCopyFile : StepCopyFolder,
                        stats,
                        cmd,
                        backupType: f.BackupType ?? "",
                        keySuffix: f.Path,
                        summary: BuildCopySummary(f));
                }

            // ---- zip / split ----
            if (checkBoxBackupStepsEndZipFolder.Checked)
            {
                // The raw combo text goes into the command, while the saved file uses the name
                // from MapCompressionLevel.
                string level = comboBoxBackupStepsEndCompression.Text;
                AddStep(unticked, StepCompressAfterBackup,
                    "Zip up the Backup",
                    $"COPY FROM '{prim}' TO '{sec}', ' COMPRESSION: " + $"'{level}'");
            }
            // The split step needs both boxes, so a stale split tick without zip adds nothing.
            if (checkBoxBackupStepsEndZipFolder.Checked && checkBoxBackupStepsEndSplitZipUnder4GB.Checked)
                AddStep(unticked, StepSplitZipVolumes,
                    "Split the zip into 3.8 GB volumes (.zip.001) so it fits on FAT32 drives.",
                    "SPLIT_ZIP INTO 3.8GB VOLUMES");

            // ---- secondary-store free-space check ----
            if (checkBoxBackupStepsStartDestDiskCheck.Checked)
                AddStep(unticked, StepCheckSecondaryFreeSpace,
                    "Does the Secondary Backup Location have enough free space",
                    $"TODO: CHKDSK SPACE: {sec}");

            // ---- end-of-backup copy + statistics ----
            if (checkBoxBackupStepsEndCopyToRemovableDrive.Checked)
                AddStep(unticked, StepCopyToSecondary,
                    "Copy the primary backup to the secondary backup drive",
                    $"TODO COPY FROM '{prim}' TO '{sec}'");
            if (checkBoxBackupStepsEndStat5sMessagebox.Checked)
                AddStep(unticked, StepEndStatistics,
                    "Show the backup process statistics after the backup is made.",
                    "TODO: MESSAGEBOX %SHOW_STATS% AND ADVICE");

            // ---- finish behaviour (sounds before exit/shutdown) ----
            if (checkBoxBackupStepsEndPlaySounds.Checked)
                AddStep(unticked, StepPlaySounds,
                    "Play a sound when the backup finishes (success or failure).",
                    "%PLAY_SOUNDS%");
            if (checkBoxBackupStepsEndExitOnComplete.Checked)
                AddStep(unticked, StepExitAfterBackup,
                    "Close Budgie Backup when the backup completes successfully.",
                    "%EXIT_ON_COMPLETE%");
            // Shutdown is the last step added, after sounds and exit.
            if (checkBoxBackupStepsEndShutdownOnComplete.Checked)
                AddStep(unticked, StepShutdownAfterBackup,
                    "Shut down the PC when the backup completes successfully.",
                    "%SHUTDOWN_ON_COMPLETE%");
        }

        private void AddStep(HashSet<string> unticked, string taskName, string description,
            string command, string backupType = "", string? keySuffix = null, string? summary = null)
        {
            // Subitem order here must match the ColIdx constants used by the readers and by the
            // save.
            var item = new ListViewItem("");                              // 0 Step #
            item.SubItems.Add(taskName);                                  // 1 Task
            // The visible Options column shows the readable summary when one is given and falls
            // back to the description.
            item.SubItems.Add(summary ?? description);                   // 2 Options line
            item.SubItems.Add(description);                               // 3 Description / stats JSON
            item.SubItems.Add(command);                                   // 4 Backup command
            // The Tag carries the backup type that the save writes as BackupType; non-copy steps
            // keep "".
            item.Tag = backupType ?? "";
            // New rows start ticked unless their key was captured as unticked, so untick choices
            // persist while newly added steps default to ticked.
            item.Checked = !unticked.Contains(StepKey(taskName, keySuffix));
            listViewBackup.Items.Add(item);
        }

        // Readable one-liner for the Options column of a copy step
        internal static string BuildCopySummary(SelectedBackupFolder f)
        {
            // SizeBytes wins when positive; otherwise megabytes are scaled, e.g. SizeMb 5 gives
            // 5,242,880 bytes. A partial scan appends " *".
            string size = FormatBytes(f.SizeBytes > 0 ? f.SizeBytes : f.SizeMb * 1024L * 1024L)
                          + (f.Partial ? " *" : "");
            return f.IsFile
                ? $"Copy the file \"{f.Path}\" (size {size})"
                : $"Copy \"{f.Path}\" containing {f.DirCount:#,##0} directories " +
                  $"and {f.FileCount:#,##0} files (size {size})";
        }

        // The free-space step asks for the size the totals label shows.
        private string FreeSpaceCommand() => $"CHECK_FREE_SPACE #?1?, > {labelBackupSizeValue.Text}";

        /// <summary>
        /// Example: StepKey(StepCopyFolder, @"C:\Data") gives the task name followed by "|C:\Data";
        /// a null or empty suffix gives the task name alone, matching rows added without keySuffix.
        /// </summary>
        internal static string StepKey(string taskName, string? suffix)
            => string.IsNullOrEmpty(suffix) ? taskName : taskName + "|" + suffix;

        // Untick decisions survive a rebuild, keyed by (task [+ folder path])
        private HashSet<string> CaptureUntickedStepKeys()
        {
            // Case-insensitive keys so folder paths differing only in letter case are treated as
            // the same step.
            var unticked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ListViewItem it in listViewBackup.Items)
            {
                if (it == null || it.Checked) continue;
                // Rows with no task column cannot form a key and are skipped.
                if (it.SubItems.Count <= 1) continue;
                string task = it.SubItems[ColIdxTaskName].Text;
                string? suffix = null;
                // Only a description starting with "{" is read as stats JSON; plain descriptions
                // yield a key of the task name alone.
                if (it.SubItems.Count > 3 && it.SubItems[ColIdxTaskDesc].Text.StartsWith("{"))
                {
                    // A parse failure leaves the suffix null, so the key falls back to the task
                    // name.
                    try { suffix = JsonSerializer.Deserialize<StepStats>(it.SubItems[ColIdxTaskDesc].Text)?.Path; }
                    catch { }
                }
                unticked.Add(StepKey(task, suffix));
            }
            return unticked;
        }

        private void RenumberBackupSteps()
        {
            // Numbers are 1-based positions; the save reads them back as each step's Number.
            for (int i = 0; i < listViewBackup.Items.Count; i++)
            {
                var it = listViewBackup.Items[i];
                if (it == null) continue;
                it.Text = (i + 1).ToString();
                // Icons are set only after EnsureStepIconList has created the list.
                if (_stepIcons != null)
                    it.ImageKey = IconKeyForStep(it);
            }
        }

        private void UpdateTotalsOfSelected()
        {
            // Long counters keep large byte and file totals from overflowing int.
            long bytes = 0, files = 0, dirs = 0;
            int ticked = 0;
            bool partial = false;

            foreach (ListViewItem it in listViewBackup.Items)
            {
                // Only ticked rows are counted, and the "{" test below skips every step without
                // stats JSON.
                if (it == null || !it.Checked || it.SubItems.Count <= 3) continue;
                string desc = it.SubItems[ColIdxTaskDesc].Text;
                if (string.IsNullOrEmpty(desc) || desc[0] != '{') continue;
                try
                {
                    var st = JsonSerializer.Deserialize<StepStats>(desc);
                    if (st == null) continue;
                    // Counts only copy rows that parse, so the Create button is enabled only when
                    // at least one folder or file step is ticked.
                    ticked++;
                    bytes += st.EffectiveBytes;
                    files += st.FileCount;
                    dirs += st.DirCount;
                    partial |= st.Partial;
                }
                catch { }
            }

            // " *" marks a total that includes a partially scanned folder.
            labelBackupSizeValue.Text = FormatBytes(bytes) + (partial ? " *" : "");
            // The free-space command embeds this label's text, so it is refreshed only after the
            // label is set above.
            foreach (ListViewItem it in listViewBackup.Items)
                if (it != null && it.SubItems.Count > 4 && it.SubItems[ColIdxTaskName].Text == StepCheckPrimaryFreeSpace)
                    it.SubItems[ColIdxCommand].Text = FreeSpaceCommand();
            labelBackupFilesValue.Text = files.ToString("#,##0");
            labelBackupDirectoriesValue.Text = dirs.ToString("#,##0");
            // With no ticked copy step there is nothing to back up, so creating the file is
            // blocked.
            buttonCreateBudgieBackupFile.Enabled = ticked > 0;
        }

        // =====================================================================
        // Icons
        // =====================================================================

        // Small icon from the system's SHELL32.dll, tried by index and then
        // by the negated index (resource id).
        private static Bitmap? GetShell32IconSmall(int index)
        {
            // Uses Environment.SystemDirectory so the DLL is taken from the system folder.
            string shell32 = Path.Combine(Environment.SystemDirectory, "SHELL32.dll");
            foreach (int i in new[] { index, -index })
            {
                IntPtr[] small = new IntPtr[1];
                // A negative index asks ExtractIconEx for a resource id instead of a position.
                ExtractIconEx(shell32, i, null, small, 1);
                if (small[0] == IntPtr.Zero) continue;
                try
                {
                    // ToBitmap yields a separate bitmap, so destroying the handle in finally, even
                    // after the return, does not affect the result.
                    using (Icon icon = Icon.FromHandle(small[0]))
                        return icon.ToBitmap();
                }
                finally
                {
                    DestroyIcon(small[0]);
                }
            }
            // Null when neither lookup found an icon; EnsureStepIcon then falls back to its
            // default.
            return null;
        }

        // Caches one icon under 'key'; when the fetch returns nothing, the
        // default icon is used instead, so the returned key is always present.
        private string EnsureStepIcon(string key, Func<Bitmap?> fetch)
        {
            // Cache hit: each key is fetched once for the life of the image list.
            if (_stepIcons!.Images.ContainsKey(key)) return key;

            Bitmap? bmp = null;
            // Fetch exceptions are logged and handled like a null result.
            try { bmp = fetch(); }
            catch (Exception e) { VerboseLog.Log("EnsureStepIcon Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + e.Message, VerboseLog.LogLevel.High); }

            if (bmp == null)
            {
                // If even the default cannot be fetched, a blank 16x16 image stands in, which ends
                // the recursion.
                if (key == "_default")
                {
                    _stepIcons.Images.Add(key, new Bitmap(16, 16));
                    return key;
                }
                // Recurses at most one level, since the "_default" call either finds, fetches or
                // blanks that key.
                return EnsureStepIcon("_default", () => GetShell32IconSmall(DefaultStepIconIndex));
            }

            // The image list holds the bitmap from here on under this key.
            _stepIcons.Images.Add(key, bmp);
            return key;
        }

        // Copy folders/files get the drive icon of their path, the zip step
        // gets the ".zip" extension icon, everything else a SHELL32 icon.
        private string IconKeyForStep(ListViewItem it)
        {
            // Rows without a task column fall through to the default icon.
            string task = it.SubItems.Count > 1 ? it.SubItems[ColIdxTaskName].Text : "";

            if (task.Equals(StepCopyFolder, StringComparison.OrdinalIgnoreCase) ||
                task.Equals(StepCopyFile, StringComparison.OrdinalIgnoreCase))
            {
                string? path = null;
                try
                {
                    if (it.SubItems.Count > 3)
                        path = JsonSerializer.Deserialize<StepStats>(it.SubItems[ColIdxTaskDesc].Text)?.Path;
                }
                catch (Exception e) { VerboseLog.Log("IconKeyForStep Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + e.Message, VerboseLog.LogLevel.High); }

                // Keys use the lowercased path, so each distinct path, regardless of case, fetches
                // its drive icon once.
                if (!string.IsNullOrEmpty(path))
                    return EnsureStepIcon(
                        "path:" + path.ToLowerInvariant(),
                        () => DriveIconHelper.GetDriveIconSmall(path));
            }

            if (task.Equals(StepCompressAfterBackup, StringComparison.OrdinalIgnoreCase))
                return EnsureStepIcon(
                    "ext:zip",
                    () => DriveIconHelper.GetFileExtensionImageSmall("zip"));

            // Tasks missing from StepIconIndex share the default SHELL32 index.
            int idx = StepIconIndex.TryGetValue(task, out int mapped) ? mapped : DefaultStepIconIndex;
            return EnsureStepIcon(
                $"shell:{idx}",
                () => GetShell32IconSmall(idx));
        }

        private void EnsureStepIconList()
        {
            // Built once; later panel builds reuse the same list and its cached icons.
            if (_stepIcons != null) return; // already built
            _stepIcons = new ImageList
            {
                ImageSize = new Size(16, 16),
                ColorDepth = ColorDepth.Depth32Bit,
            };
            // RenumberBackupSteps assigns ImageKey values that refer into this list.
            listViewBackup.SmallImageList = _stepIcons;
        }

        // =====================================================================
        // Save
        // =====================================================================

        /// <summary>Writes the current setup and steps list as a JSON backup file.</summary>
        public void SaveBudgieBackupFile(string filePath)
        {
            // The save reads the form controls and list at call time, so the list should be
            // rebuilt before saving.
            VerboseLog.Log($"SaveBudgieBackupFile('{filePath}')", VerboseLog.LogLevel.Normal);

            var s = Selection;
            string backupName = s?.BackupName ?? "";
            // Example: SaveToPrimary "D:\Backups\Docs\" and name "Docs" give SaveTo "D:\Backups".
            string saveTo = StripTrailingBackupName(s?.SaveToPrimary ?? "", backupName);

            // With no Selection, primary backup defaults to on and secondary to off.
            var file = new BudgieBackupFile
            {
                SavedUtc = DateTime.UtcNow.ToString("o"),
                Computer = Environment.MachineName,
                BackupName = backupName,

                SaveTo = saveTo, // The root directory the backup is saved to.
                PrimaryBackupLocation = s?.SaveToPrimary ?? "",
                SecondaryBackupLocation = s?.SaveToSecondary ?? "",
                BackupToPrimary = s?.BackupToPrimary ?? true,
                BackupToSecondary = s?.BackupToSecondary ?? false,

                ApproxNumFiles = labelBackupFilesValue.Text,
                ApproxNumDirectories = labelBackupDirectoriesValue.Text,
                ApproxSize = labelBackupSizeValue.Text,

                CompressToZip = checkBoxBackupStepsEndZipFolder.Checked,
                CompressionLevel = MapCompressionLevel(comboBoxBackupStepsEndCompression.Text),
                ForceSplitZipUnder4GB = checkBoxBackupStepsEndSplitZipUnder4GB.Checked,
                PauseOnLostFocus = false,

                PlaySounds = checkBoxBackupStepsEndPlaySounds.Checked,
                ExitOnComplete = checkBoxBackupStepsEndExitOnComplete.Checked,
                ShutdownOnComplete = checkBoxBackupStepsEndShutdownOnComplete.Checked,
                PreventScreenSaverDuringBackup = checkBoxBackupStepsStartPreventScreenSaverDuringBackup.Checked,

                AutoDoNotShowValidationPassedIfOK = checkBoxBackupStepsAutomationAutoDoNotShowValidationPassIfOK.Checked,
                AutoStartBackup = checkBoxBackupStepsAutomationAutoStartBackup.Checked,
                AutoRepalceBackup = checkBoxBackupStepsAutomationAutoRepalceBackup.Checked,

                Exclusions = s?.GlobalExclusions ?? new List<BackupExclusion>(),
            };

            VerboseLog.Log("Save - options as read from the form: " +
                           $"CompressToZip={file.CompressToZip} · CompressionLevel={file.CompressionLevel} · " +
                           $"ForceSplitZipUnder4GB={file.ForceSplitZipUnder4GB} · PlaySounds={file.PlaySounds} · " +
                           $"ExitOnComplete={file.ExitOnComplete} · ShutdownOnComplete={file.ShutdownOnComplete} · " +
                           $"PreventScreenSaver={file.PreventScreenSaverDuringBackup} · " +
                           $"BackupToPrimary={file.BackupToPrimary} · BackupToSecondary={file.BackupToSecondary}",
                           VerboseLog.LogLevel.Normal);

            // Every row is saved, ticked or not, with its Checked state.
            foreach (ListViewItem it in listViewBackup.Items)
            {
                if (it == null) continue;
                // The number comes from the row text; text that does not parse falls back to the
                // next position in Steps.
                file.Steps.Add(new BudgieBackupStep
                {
                    Number = int.TryParse(it.Text, out int n) ? n : file.Steps.Count + 1,
                    Checked = it.Checked,
                    TaskName = it.SubItems.Count > 1 ? it.SubItems[ColIdxTaskName].Text : "",
                    TaskDescription = it.SubItems.Count > 3 ? it.SubItems[ColIdxTaskDesc].Text : "",
                    Command = it.SubItems.Count > 4 ? it.SubItems[ColIdxCommand].Text : "",
                    BackupType = it.Tag as string ?? ""
                });
            }

            // WriteAllText replaces any existing file, and IO exceptions reach the caller
            // uncaught.
            var json = JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(filePath, json);
            VerboseLog.Log($"Saved {file.Steps.Count} steps to {filePath}", VerboseLog.LogLevel.Normal);
        }

        // Drops a trailing \<BackupName> from the path, so SaveTo holds the
        // parent folder; a path that doesn't end in the backup name is kept.
        internal static string StripTrailingBackupName(string sPath, string sBackupName)
        {
            // Blank inputs are returned as given, so nothing is stripped without a name to
            // compare.
            if (string.IsNullOrWhiteSpace(sPath) || string.IsNullOrWhiteSpace(sBackupName)) return sPath;
            // Trailing backslashes are removed so GetFileName returns the last folder name instead
            // of "".
            string sTrimmed = sPath.Trim().TrimEnd('\\');
            // GetDirectoryName returns null for a root, in which case the original path is kept.
            return string.Equals(Path.GetFileName(sTrimmed), sBackupName.Trim(), StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(sTrimmed) ?? sPath
                : sPath;
        }

        // Maps the combo text to a compression level name
        // ("None", "Fastest", "Optimal", "SmallestSize").
        internal static string MapCompressionLevel(string comboText)
        {
            // A null text becomes "" and ends in the final "None".
            string text = (comboText ?? "").Trim().ToLowerInvariant();
            // Prefix checks run first, so "Medium (Optimal)" maps to "Optimal" before any looser
            // match is tried.
            if (text.StartsWith("none")) return "None";
            if (text.StartsWith("low")) return "Fastest";
            if (text.StartsWith("medium")) return "Optimal";
            if (text.StartsWith("best")) return "SmallestSize";
            // Looser matches for other spellings
            if (text.Contains("smallest") || text.Contains("best")) return "SmallestSize";
            // Order matters: "Fastest optimal" would map to "Optimal" here before the "fast" test
            // below.
            if (text.Contains("medium") || text.Contains("optimal") || text.Contains("normal") || text.Contains("balanced")) return "Optimal";
            if (text.Contains("store") || text.Contains("none")) return "None";
            if (text.Contains("fast") || text.Contains("low")) return "Fastest";
            // Text matching none of the words saves as "None".
            return "None"; // no match at all
        }
    }
}
