using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Windows.Forms;

namespace CreateBudgieBackupFile
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Export order: validate the destinations against each other and against the sources,
        /// check the Primary label's path, create the Primary folder, ask for a file name, check
        /// the chosen folder, then write. Every early return leaves nothing saved.
        /// </summary>
        private void buttonCreateBudgieBackupFile_Click(object? sender, EventArgs? e)
        {
            VerboseLog.Log("buttonCreateBudgieBackupFile_Click - creating the .budgiebackup file", VerboseLog.LogLevel.Normal);
            VerboseLog.WriteEventLog("CreateBudgieBackupFile: \"Create .budgiebackup\" clicked - starting export of the backup definition.", EventLogEntryType.Information, 38);
            // Default file name: the field's text (the Budgie name). Falls back to a
            // timestamp only if Budgie name is blank.
            string defaultName = Selection?.BackupName;
            // A blank or whitespace-only Budgie name, or a null Selection, falls back to a
            // local-time stamp, so the Save dialog never opens with an empty name.
            if (string.IsNullOrWhiteSpace(defaultName))
                defaultName = "backup-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");

            // Final gate: refuse to export a backup whose destinations nest inside its sources.
            // Saving would write the .budgiebackup file and the logs inside a source tree the
            // next backup was supposed to measure and copy, so every later run would carry the
            // previous runs' files forward.
            if (Selection != null)
            {
                string gateReason = BackupPathValidator.ValidateDestinationPair(Selection.SaveToPrimary, Selection.SaveToSecondary);
                // The pair check runs first. The source checks only run when the destinations
                // themselves pass, so only one reason is ever reported.
                if (gateReason == null)
                {
                    var gateSources = new List<string>();
                    foreach (SelectedBackupFolder gateFolder in Selection.Folders)
                        gateSources.Add(gateFolder.Path);
                    // Because of the ?? chain, Secondary is only checked against the sources when
                    // Primary passes. The reason shown always names the first failing destination.
                    gateReason = BackupPathValidator.CheckAgainstSources(Selection.SaveToPrimary, gateSources, "Primary")
                              ?? BackupPathValidator.CheckAgainstSources(Selection.SaveToSecondary, gateSources, "Secondary");
                }
                // With a null Selection this whole gate is skipped, and only the label-based
                // checks below apply.
                if (gateReason != null)
                {
                    VerboseLog.WriteEventLog("CreateBudgieBackupFile: Export aborted - destination validation failed at the final gate." + Environment.NewLine + Environment.NewLine + "Reason: " + gateReason, EventLogEntryType.Error, 39);
                    DialogLog.Show(this,
                        gateReason + "\r\n\r\nNothing has been saved. Please go back and choose a safe backup location before creating the Budgie Backup file.",
                        "Backup locations need attention", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // This is the label text shown on screen, not Selection.SaveToPrimary. The safety
            // check and the Save dialog's start folder both follow what the user sees.
            string primaryLocation = labelPrimaryBackupLocationValue.Text?.Trim() ?? "";

            // Gate first: a non-blank Primary must be a rooted path and the shared backup-location
            // rules must pass (no drive roots, Windows folders, Program Data, or other obviously
            // unsafe locations). The Save dialog's chosen folder is checked again below, so the
            // .budgiebackup file can never be written to an unsafe place either.
            if (!string.IsNullOrWhiteSpace(primaryLocation) &&
                !BackupPathValidator.IsBackupPathOK(primaryLocation, out string saveReason, requireRootedPath: true))
            {
                VerboseLog.WriteEventLog("CreateBudgieBackupFile: Export aborted - the Primary backup location is not safe to use." + Environment.NewLine + "- Location: " + primaryLocation + Environment.NewLine + "- Reason:   " + saveReason, EventLogEntryType.Error, 40);
                DialogLog.Show(this,
                    "The Primary backup location shown on this screen is not safe to use:\r\n\r\n" + saveReason + "\r\n\r\nNothing has been saved.",
                    "Unsafe backup location", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The Save dialog opens in the chosen Primary location itself, created first if needed.
            string saveDir = "";
            try
            {
                // A non-blank path that is not rooted never reaches this point, because the gate
                // above uses requireRootedPath. The rooted test still guards the blank case, which
                // leaves saveDir empty so the dialog opens in its default folder.
                if (!string.IsNullOrWhiteSpace(primaryLocation) && Path.IsPathRooted(primaryLocation))
                {
                    saveDir = primaryLocation;
                    // Directory.CreateDirectory does nothing when the folder already exists. A
                    // failure here, such as no permission or a missing drive, aborts the export
                    // before the dialog opens.
                    Directory.CreateDirectory(saveDir);
                }
            }
            catch (Exception ex2)
            {
                VerboseLog.Log($"Could not create the backup folder.\r\nError details:\r\n{ex2.Message}", VerboseLog.LogLevel.High);
                VerboseLog.WriteEventLog("CreateBudgieBackupFile: Export aborted - could not create the backup folder." + Environment.NewLine + "- Folder: " + primaryLocation + Environment.NewLine + Environment.NewLine + "Trace: " + Environment.NewLine + ex2.Message, EventLogEntryType.Error, 41);
                DialogLog.Show(this, $"Could not create the backup folder: {ex2.Message}",
                             "Save Budgie Backup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Kx7Runtime.Wn4_Gate();
            var saveDialog = new SaveFileDialog
            {
                Title = "Save Budgie Backup file",
                FileName = defaultName + ".budgiebackup",
                InitialDirectory = saveDir,
                Filter = "Budgie Backup (*.budgiebackup)|*.budgiebackup|All Files (*.*)|*.*",
                DefaultExt = "budgiebackup"
            };

            try
            {
                // Cancel or close counts as a normal exit: it is logged as information and nothing
                // is written.
                if (saveDialog.ShowDialog(this) != DialogResult.OK)
                {
                    VerboseLog.WriteEventLog("CreateBudgieBackupFile: Export cancelled - the user closed the \"Save Budgie Backup file\" dialog.", EventLogEntryType.Information, 42);
                    return;
                }

                // Validate the folder the user chose to save the .budgiebackup file into, so it can
                // never be written to a drive root, a Windows/app folder, Program Data, or a system
                // special folder.
                string chosenDir = "";
                // If the chosen name cannot be parsed, chosenDir stays empty and is still passed
                // to the validator below, so the save is not allowed to bypass the check.
                try { chosenDir = Path.GetDirectoryName(saveDialog.FileName) ?? ""; }
                catch (Exception exPick)
                { VerboseLog.Log($"Could not read the chosen folder.\r\nError details:\r\n{exPick.Message}", VerboseLog.LogLevel.High); }
                // requireRootedPath is false here because a SaveFileDialog result is already a
                // full path. The remaining location rules still apply.
                if (!BackupPathValidator.IsBackupPathOK(chosenDir, out string saveReason2, requireRootedPath: false))
                {
                    VerboseLog.WriteEventLog("CreateBudgieBackupFile: Export aborted - the folder chosen in the Save dialog is not safe to use." + Environment.NewLine + "- Folder: " + chosenDir + Environment.NewLine + "- Reason: " + saveReason2, EventLogEntryType.Error, 43);
                    DialogLog.Show(this,
                        "The Budgie Backup file cannot be saved there.\r\n\r\n" + saveReason2,
                        "Unsafe save location", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                try
                {
                    Cursor = Cursors.WaitCursor;
                    // DoEvents lets the wait cursor appear before the synchronous write blocks the
                    // UI thread.
                    Application.DoEvents();
                    SaveBudgieBackupFile(saveDialog.FileName);
                    Cursor = Cursors.Default;

                    // Success is judged by the file actually being on disk, not just by the
                    // absence of an exception. A silent write failure falls to the error branch
                    // below.
                    if (File.Exists(saveDialog.FileName))
                    {
                        VerboseLog.Log($"Budgie Backup file saved: {saveDialog.FileName} - copying the session debug log to both backup locations.", VerboseLog.LogLevel.Normal);
                        // The session log is copied to both locations only after a confirmed save.
                        // A blank or null Secondary label is passed as it stands.
                        VerboseLog.CopyToFolder(labelPrimaryBackupLocationValue.Text?.Trim());
                        VerboseLog.CopyToFolder(labelSecondaryBackupLocationValue.Text?.Trim());

                        // Record the saved backup file as the most recently created/loaded one, so it
                        // shows at the top of the RunBudgieBackupFile 'recent backup files' list.
                        BudgieSettings.RecordRecentBackupFile(saveDialog.FileName);

                        VerboseLog.WriteEventLog(
                            "CreateBudgieBackupFile: Budgie Backup file created successfully."
                            + Environment.NewLine + "- File:      " + saveDialog.FileName
                            + Environment.NewLine + "- Primary:   " + labelPrimaryBackupLocationValue.Text?.Trim()
                            + Environment.NewLine + "- Secondary: " + labelSecondaryBackupLocationValue.Text?.Trim()
                            + Environment.NewLine + "- Steps:     " + listViewBackup.Items.Count,
                            EventLogEntryType.Information, 44);

                        // Only the file name is shown in the instructions. The full path is given
                        // once, on the "Saved to" line.
                        string savedBudgieName = Path.GetFileName(saveDialog.FileName);
                        var doneMessage = new TaskDialogPage()
                        {
                            Caption = "Budgie Backup File Created",
                            Heading = "Your Budgie Backup file was created successfully",
                            Icon = TaskDialogIcon.ShieldSuccessGreenBar,
                            SizeToContent = true,
                            Text = $"Saved to: {saveDialog.FileName}\n\n" +
                                   $"IMPORTANT: This saved Budgie Backup file ('{savedBudgieName}') only lists which folders and files you want copied (including settings). No folders or files have been copied yet.\n\n" +
                                   $"To start a backup, double click the '{savedBudgieName}' file, or run RunBudgieBackupFile.exe, load the file and click Start Backup. Always check the copied files yourself to confirm they are complete.",
                            Footnote = new TaskDialogFootnote()
                            {
                                Icon = TaskDialogIcon.Information,
                                Text = "Budgie Backup aims to help you keep 2 copies of the data you selected and is provided as-is with no warranty. For dependable backups, use a dedicated service such as Acronis or Backblaze."
                            }
                        };
                        doneMessage.Buttons.Add(TaskDialogButton.OK);
                        // This call shows the dialog modally, so the steps below only run after
                        // the user closes it.
                        DialogLog.ShowTaskDialog(this, doneMessage);

                        // Give the dialog a moment to fully close and the parent window to repaint
                        // BEFORE grabbing the window screenshot, so the close animation is not
                        // captured and ghosted behind the screenshot. No extra delay is added.
                        Application.DoEvents();
                        // The screenshot is taken after the DoEvents above, so it shows the form
                        // rather than the closing dialog.
                        DebugScreenshot.ScreenshotFormAndSave(this, "Budgie Backup file was created successfully");
                        VerboseLog.WriteEventLog("CreateBudgieBackupFile: Budgie Backup file was created successfully", EventLogEntryType.Information, 61);

                        // Show the created Budgie Backup file in Explorer (selected) before the app
                        // exits, so the user can see exactly where it was saved.
                        if (saveDialog.FileName.IndexOf('"') < 0)
                        {
                            var explorerInfo = new ProcessStartInfo("explorer.exe", $"/select,\"{saveDialog.FileName}\"")
                            {
                                UseShellExecute = false
                            };
                            // Only the Process handle is released. Explorer keeps running on its
                            // own, and a null return from Process.Start is tolerated.
                            Process.Start(explorerInfo)?.Dispose();
                        }

                        // A successful export ends the application. The error branch and the
                        // exception path keep the form open so the user can try again.
                        Application.Exit();
                    }
                    else
                    {
                        VerboseLog.WriteEventLog("CreateBudgieBackupFile: Budgie Backup file is missing after the save completed without error." + Environment.NewLine + "- Expected file: " + saveDialog.FileName, EventLogEntryType.Error, 45);
                        DialogLog.Show(
                            this,
                            $"The Budgie Backup file could NOT be saved:\n\n{saveDialog.FileName}\n\n" +
                            "Your backup settings were not saved, so no backup copy can be made. Please check that the location is writable and that you have permission, then try saving again.\n\n" +
                            "Remember: BudgieBackup only makes a local helper copy. For dependable backups, use a dedicated service such as Acronis or Backblaze.",
                            "Save Budgie Backup Failed",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                    // Both the success and the missing-file outcomes return here. The exception
                    // path below falls through to the finally block.
                    return; // Ok Success
                }
                catch (Exception ex)
                {
                    // The cursor is restored here as well, because an exception thrown by
                    // SaveBudgieBackupFile skips the reset above.
                    Cursor = Cursors.Default;
                    string msg =
                        $"The Budgie Backup file could NOT be saved:\n\n{saveDialog.FileName}\n\n" +
                        "Your backup settings were not saved, so no backup copy can be made. Please check that the location is writable and that you have permission, then try saving again.\n\n" +
                        $"Error details: {ex.Message}\n\n" +
                        "Remember: BudgieBackup only makes a local helper copy. For dependable backups, use a dedicated service such as Acronis or Backblaze.";
                    VerboseLog.Log($"The Budgie Backup file could NOT be saved.{Environment.NewLine}{msg}{Environment.NewLine}Error details:{Environment.NewLine}{ex.Message}", VerboseLog.LogLevel.High);
                    VerboseLog.WriteEventLog("CreateBudgieBackupFile: Exception while writing the Budgie Backup file." + Environment.NewLine + "- File: " + saveDialog.FileName + Environment.NewLine + Environment.NewLine + "Trace: " + Environment.NewLine + ex.ToString(), EventLogEntryType.Error, 46);
                    DialogLog.Show(this, msg,
                                 "Save Budgie Backup Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                // Runs on every exit from the try block, including cancel, an unsafe folder,
                // success and failure.
                saveDialog?.Dispose();
            }
        }

        // ---------------------------------------------------------------------
        // Simple-panel folder sizes (Backup Folder Space / selected-location free space).
        //
        // Measures the folders behind each tick box by enumerating them (folder-by-folder -
        // never drive-by-drive), caching each size on its row, so revisiting the page shows the
        // sizes at once without re-measuring. The measuring work runs off-thread; all UI
        // updates run on the UI thread.
        // ---------------------------------------------------------------------
        private void StartSimpleSizeScan()
        {
            try
            {
                // Rows are built once. Later calls only reuse them.
                EnsureSimpleSizeRows();

                // Progressive display: every row re-applies its CURRENT known bytes right now,
                // so rows still in the queue show their last known size immediately.
                foreach (SimpleSizeRow row in _simpleSizeRows)
                {
                    ApplySimpleRowText(row);
                    ApplySimpleRowToolTip(row);
                }

                // Set only when a pass ended with no row still scanning. Any cancellation or
                // exclusion change clears it, so a new pass is started.
                if (_simpleSizesComplete)
                {
                    // This measurement pass has already finished (the user is merely revisiting
                    // this page) - re-running it would just repeat the same work.
                    VerboseLog.Log("  - Simple panel folder sizes: already measured, not re-scanning.", VerboseLog.LogLevel.High);
                    return;
                }

                // Cancelling the old token before replacing it tells a pass still in progress to
                // stop taking new jobs.
                _simpleSizeCts?.Cancel();
                _simpleSizeCts = new System.Threading.CancellationTokenSource();

                // Chain behind any pass still winding down so this pass queues its jobs behind
                // the previous pass's not-yet-started jobs instead of running alongside them.
                System.Threading.Tasks.Task previous = _simpleSizeTask;
                // The new task awaits the previous one, so there is at most one active pass at a
                // time. The new pass then picks up only the paths still not marked measured.
                _simpleSizeTask = SimpleSizeChainAsync(previous, _simpleSizeCts.Token);
            }
            catch (Exception ex)
            {
                VerboseLog.Log($"StartSimpleSizeScan Exception.{Environment.NewLine}Error details:{Environment.NewLine}{ex.Message}", VerboseLog.LogLevel.High);
            }
        }

        // The simple panel's exclusion rules changed - every folder may now be a different
        // size, so all simple-panel sizes are dropped and the rows and space panels redrawn;
        // the next scan measures them again.
        private void InvalidateSimpleSizeMeasurements()
        {
            try
            {
                _simpleSizeCts?.Cancel();
                _simpleSizesComplete = false;
                foreach (SimpleSizeRow row in _simpleSizeRows)
                {
                    // Clearing keeps the arrays' lengths, so Bytes and Measured stay index-aligned
                    // with Paths. Paths is never rebuilt after EnsureSimpleSizeRows.
                    Array.Clear(row.Bytes, 0, row.Bytes.Length);
                    Array.Clear(row.Measured, 0, row.Measured.Length);
                    row.Partial = false;
                    ApplySimpleRowText(row);
                }
                UpdateBackupSpacePanels();
                VerboseLog.Log("  - Simple panel folder sizes dropped - the exclusion rules changed, so they will be measured again.", VerboseLog.LogLevel.Normal);
            }
            catch (Exception ex)
            {
                VerboseLog.Log($"InvalidateSimpleSizeMeasurements Exception.{Environment.NewLine}Error details:{Environment.NewLine}{ex.Message}", VerboseLog.LogLevel.High);
            }
        }

        // Cancel any running simple-panel measurement. Sizes already measured are kept.
        private void StopSimpleSizeScan()
        {
            try
            {
                _simpleSizeCts?.Cancel();
            }
            catch (Exception ex)
            {
                VerboseLog.Log($"StopSimpleSizeScan Exception.{Environment.NewLine}Error details:{Environment.NewLine}{ex.Message}", VerboseLog.LogLevel.High);
            }
        }

        // Build the CheckBox to folder(s) map once. Paths that do not exist on this PC are
        // excluded outright. Each row's suffix budget is measured from its own CheckBox.
        private void EnsureSimpleSizeRows()
        {
            // Set before any rows are added, so even a failure part-way through never adds the
            // same rows twice.
            if (_simpleSizeRowsBuilt)
            {
                return;
            }
            _simpleSizeRowsBuilt = true;

            // Shorter tooltip delays, so hovering a tick box tells you about its folders in a
            // sensible time.
            try
            {
                // Delays are in milliseconds. The tooltip appears after 0.4 s and stays up for 30
                // s, which leaves time to read the longer notes.
                toolTip1.InitialDelay = 400;
                toolTip1.ReshowDelay = 100;
                toolTip1.AutoPopDelay = 30000;
            }
            catch (Exception ex)
            {
                VerboseLog.Log($"Simple panel tooltip timing could not be set.{Environment.NewLine}Error details:{Environment.NewLine}{ex.Message}", VerboseLog.LogLevel.High);
            }

            VerboseLog.Log(" - Simple panel: finding the folders behind each tick box", VerboseLog.LogLevel.Normal);
            AddSimpleSizeRow(checkBoxFilesDesktop, "Desktop", new[] { KnownLocations.Desktop });
            AddSimpleSizeRow(checkBoxFilesDocuments, "Documents", new[] { KnownLocations.Documents });
            AddSimpleSizeRow(checkBoxFilesDownloads, "Downloads", new[] { KnownLocations.Downloads });
            AddSimpleSizeRow(checkBoxFilesMusic, "Music", new[] { KnownLocations.Music });
            AddSimpleSizeRow(checkBoxFilesPictures, "Pictures", new[] { KnownLocations.Pictures });
            AddSimpleSizeRow(checkBoxFilesVideos, "Videos", new[] { KnownLocations.Videos });
            // App Data excludes Local, LocalLow and Roaming - each of those has its OWN
            // tick box below, so counting them here too would measure the same files
            // up to 4 times. The four checkbox sizes add up: App Data = its own files,
            // App Data Local = Local, App Data Roaming = Roaming, App Data LocalLow = LocalLow.
            AddSimpleSizeRow(checkBoxAppData, "App Data", new[] { KnownLocations.AppDataRoot },
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) { KnownLocations.AppDataLocal, KnownLocations.AppDataLocalLow, KnownLocations.AppDataRoaming },
                "Local, LocalLow and Roaming are not counted here - each has its own tick box, so the four sizes add up instead of counting the same files several times.");
            AddSimpleSizeRow(checkBoxAppDataLocal2, "App Data Local", new[] { KnownLocations.AppDataLocal });
            AddSimpleSizeRow(checkBoxRoaming, "App Data Roaming", new[] { KnownLocations.AppDataRoaming });
            AddSimpleSizeRow(checkBoxLocalLow, "App Data LocalLow", new[] { KnownLocations.AppDataLocalLow });
            // The browser, mail and cloud providers return comma-separated lists. An empty list
            // gives a row with no paths, which takes no size.
            AddSimpleSizeRow(checkBoxBrowserEdge, "Edge", SplitFolderList(KnownLocations.GetBrowserEdgeFolders()));
            AddSimpleSizeRow(checkBoxBrowserChrome, "Chrome", SplitFolderList(KnownLocations.GetBrowserChromeFolders()));
            AddSimpleSizeRow(checkBoxBrowserFirefox, "Firefox", SplitFolderList(KnownLocations.GetBrowserFirefoxFolders()));
            AddSimpleSizeRow(checkBoxBrowserOpera, "Opera", SplitFolderList(KnownLocations.GetBrowserOperaFolders()));
            AddSimpleSizeRow(checkBowserBrave, "Brave", SplitFolderList(KnownLocations.GetBrowserBreaveFolders()));
            AddSimpleSizeRow(checkBoxEmailOutlook, "Outlook", SplitFolderList(KnownLocations.GetOutlookRelatedFolders()),
                note: "Account and server settings live in the registry, not in these folders, so a restore brings back the mail files but the accounts have to be set up again.");
            AddSimpleSizeRow(checkBoxMozillaThunbderbird, "Thunderbird", SplitFolderList(KnownLocations.GetThunderbirdRelatedFolders()));
            AddSimpleSizeRow(checkBoxCloudStorageOneDrive, "OneDrive", SplitFolderList(KnownLocations.GetOneDriveFolders()),
                note: "Files kept \"online only\" are not stored on this PC, so they are left out of this size and out of the backup. Use \"Always keep on this device\" in Explorer first if you want them included.");
            AddSimpleSizeRow(checkBoxCloudStorageDropBox, "Dropbox", SplitFolderList(KnownLocations.GetDropboxFolders()),
                note: "Files kept online only by Smart Sync are not stored on this PC, so they are left out of this size and out of the backup. Use \"Make available offline\" in Explorer first if you want them included.");
            AddSimpleSizeRow(checkBoxWindowsStartMenu, "Start Menu", new[] { KnownLocations.StartMenuCommon, KnownLocations.StartMenuUser });

            foreach (SimpleSizeRow row in _simpleSizeRows)
            {
                // An entry with no paths means none of its folders existed when the rows were
                // built. It is not rechecked until the application restarts.
                VerboseLog.Log("   - " + row.LogName.PadRight(18) + ": " + (row.Paths.Count == 0 ? "(no folders on this PC)" : string.Join(", ", row.Paths)) + "  [" + row.SuffixBudget.ToString() + "px for the size]", VerboseLog.LogLevel.High);
            }
        }

        // Comma split of a known-location provider's output (which may be "" or a single
        // path). AddSimpleSizeRow drops blanks and duplicates, so nothing more is needed here.
        internal static string[] SplitFolderList(string csv)
        {
            // Null, empty and whitespace-only input all give an empty array. RemoveEmptyEntries
            // drops gaps such as "a,,b" or a trailing comma.
            if (string.IsNullOrWhiteSpace(csv))
            {
                return Array.Empty<string>();
            }
            return csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private SimpleSizeRow AddSimpleSizeRow(CheckBox box, string logName, IEnumerable<string> paths, HashSet<string>? excludeDirs = null, string? note = null)
        {
            var row = new SimpleSizeRow(box, logName, box.Text, toolTip1.GetToolTip(box) ?? "", MeasureSuffixBudget(box))
            {
                Note = note,
                ExcludeDirs = excludeDirs,
            };

            foreach (string raw in paths)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }
                // The trailing backslash is removed so "C:\X\" and "C:\X" count as one folder.
                // Duplicates are compared case-insensitively, as Windows paths are.
                string path = raw.Trim().TrimEnd('\\');
                if (path.Length == 0 || row.Paths.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                bool exists;
                try
                {
                    // An unreachable path, such as an offline network share, is treated as missing
                    // and dropped rather than failing the whole row.
                    exists = Directory.Exists(path);
                }
                catch (Exception ex)
                {
                    VerboseLog.Log($"AddSimpleSizeRow could not reach '{path}'.{Environment.NewLine}Error details:{Environment.NewLine}{ex.Message}", VerboseLog.LogLevel.High);
                    exists = false;
                }
                if (exists)
                {
                    row.Paths.Add(path);
                }
            }
            // Bytes and Measured are sized to the filtered Paths and share its indexes. Every job
            // addresses its folder by that index.
            row.Bytes = new long[row.Paths.Count];
            row.Measured = new bool[row.Paths.Count];
            _simpleSizeRows.Add(row);
            return row;
        }

        // A cancelled pass must finish winding down before the next pass starts, so two
        // overlapping passes never measure the same disk at the same time.
        private async System.Threading.Tasks.Task SimpleSizeChainAsync(System.Threading.Tasks.Task previous, System.Threading.CancellationToken token)
        {
            // The earlier pass is awaited only for its completion. Any exception it ended with is
            // ignored, since that pass has already logged it.
            try { await previous; } catch { }
            // A newer StartSimpleSizeScan or a stop may have cancelled this token while the
            // earlier pass was still running.
            if (token.IsCancellationRequested || IsDisposed)
            {
                return;
            }
            await RunSimpleSizeScanAsync(token);
        }

        private async System.Threading.Tasks.Task RunSimpleSizeScanAsync(System.Threading.CancellationToken token)
        {
            var jobs = new List<SimpleSizeJob>();
            foreach (SimpleSizeRow row in _simpleSizeRows)
            {
                for (int i = 0; i < row.Paths.Count; i++)
                {
                    // Only unmeasured folders are queued. A pass that resumes after a cancellation
                    // skips the folders it already finished.
                    if (!row.Measured[i])
                    {
                        jobs.Add(new SimpleSizeJob(row, i, row.Paths[i]));
                    }
                }
            }

            // An empty job list also covers a PC where none of the folders exist. The pass still
            // counts as complete, so later visits return early.
            if (jobs.Count == 0)
            {
                // Everything measured already (a page revisit): nothing to do, and no "complete"
                // log line - the earlier pass logged it.
                _simpleSizesComplete = true;
                return;
            }

            VerboseLog.Log($" - Simple panel: measuring {jobs.Count} folder(s) in the background", VerboseLog.LogLevel.Normal);

            // One Global BackupExclusion list for all of the simple panel's folders, compiled
            // once for the whole pass. A null matcher (empty/unparseable list) changes nothing.
            BackupExclusionMatcher.Compiled exclusions = BackupExclusionMatcher.Compile(Selection?.GlobalExclusions);

            // Jobs are grouped per physical disk; a solid-state disk is split into up to three
            // lanes, any other disk gets one. All lanes run together. The grouping runs
            // off-thread: matching folders to a physical-disk id takes registry queries.
            try
            {
                // The token only prevents the grouping from starting. Once started, the grouping
                // runs to the end and is checked just after.
                List<List<SimpleSizeJob>> lanes = await System.Threading.Tasks.Task.Run(() =>
                    jobs.GroupBy(j => DriveMediaInfo.GetPhysicalDiskKey(j.Path))
                        .SelectMany(g => SplitSimpleDiskGroup(g.ToList()))
                        .ToList(), token);
                // After the await, execution continues on the captured context, so IsDisposed and
                // the lane start are both checked on the UI thread.
                if (token.IsCancellationRequested || IsDisposed)
                {
                    return;
                }
                await System.Threading.Tasks.Task.WhenAll(lanes.Select(lane => ScanSimpleLaneAsync(lane, exclusions, token)));
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                VerboseLog.Log($"RunSimpleSizeScanAsync Exception.{Environment.NewLine}Error details:{Environment.NewLine}{ex.Message}", VerboseLog.LogLevel.High);
                return;
            }

            if (token.IsCancellationRequested || IsDisposed)
            {
                return;
            }
            // Mark the pass complete ONLY if every row finished naturally: a row left cancelled
            // must be re-measured on the next visit, not frozen at its cancellation cap.
            _simpleSizesComplete = _simpleSizeRows.All(r => !r.Scanning);
            LogSimpleSizeTotals();
        }

        private static IEnumerable<List<SimpleSizeJob>> SplitSimpleDiskGroup(List<SimpleSizeJob> jobs)
        {
            // Only a solid-state disk gets several lanes, at most one per job and no more than
            // three. The media kind is compared with that exact text, so any other text gives a
            // single lane.
            int fanOut = jobs.Count > 0 && string.Equals(DriveMediaInfo.GetDriveMediaKind(jobs[0].Path), "Solid State Drive (Faster)", StringComparison.Ordinal)
                ? Math.Min(SsdConcurrentScans, jobs.Count) : 1;
            if (fanOut <= 1)
            {
                yield return jobs;
                yield break;
            }
            var lanes = new List<List<SimpleSizeJob>>();
            for (int i = 0; i < fanOut; i++)
            {
                lanes.Add(new List<SimpleSizeJob>());
            }
            for (int i = 0; i < jobs.Count; i++)
            {
                // Round-robin assignment. For example, seven jobs on a solid-state disk give lanes
                // of 3, 2 and 2 jobs, with jobs 0, 3 and 6 in the first lane.
                lanes[i % fanOut].Add(jobs[i]);
            }
            foreach (List<SimpleSizeJob> lane in lanes)
            {
                yield return lane;
            }
        }

        private async System.Threading.Tasks.Task ScanSimpleLaneAsync(List<SimpleSizeJob> lane, BackupExclusionMatcher.Compiled exclusions, System.Threading.CancellationToken token)
        {
            // Jobs in one lane run one after another. Parallel work comes only from running
            // several lanes at once.
            foreach (SimpleSizeJob job in lane)
            {
                if (token.IsCancellationRequested || IsDisposed)
                {
                    return;
                }

                SimpleSizeRow row = job.Row;
                // Progress<T> posts to the synchronization context that was current when it was
                // created. Built here on the UI thread, its callback can update the controls
                // directly.
                var progress = new Progress<ScanProgressSnapshot>(snapshot =>
                {
                    if (token.IsCancellationRequested || IsDisposed)
                    {
                        return;
                    }
                    // Each snapshot replaces the running total for this folder rather than adding
                    // to it.
                    row.Bytes[job.Index] = snapshot.Bytes;
                    ApplySimpleRowText(row);
                    UpdateBackupSpacePanels();
                });
                FolderScanResult result = null;
                try
                {
                    result = await System.Threading.Tasks.Task.Run(
                        () => ComputeFolderSizeInMB(job.Path, token, progress, row.ExcludeDirs, exclusions),
                        token);
                }
                catch (OperationCanceledException)
                {
                    // handled below
                }
                catch (Exception ex)
                {
                    VerboseLog.Log($"Simple panel size scan failed for '{job.Path}'.{Environment.NewLine}Error details:{Environment.NewLine}{ex.Message}", VerboseLog.LogLevel.High);
                }

                // The early return leaves this lane's remaining jobs unmeasured too, and they are
                // queued again on the next pass.
                if (token.IsCancellationRequested || IsDisposed)
                {
                    // Abandoned: NOT marked measured, zeroed only so a later partial can never
                    // lie about this folder's size; the next visit measures it from scratch.
                    row.Bytes[job.Index] = 0;
                    ApplySimpleRowText(row);
                    return;
                }

                // A failed scan or a negative size counts as 0 bytes but marks the row partial, so
                // the displayed total is flagged as incomplete rather than exact.
                if (result == null || result.SizeMb < 0)
                {
                    row.Bytes[job.Index] = 0;
                    // Partial is never cleared during a pass. Only
                    // InvalidateSimpleSizeMeasurements resets it.
                    row.Partial = true;
                }
                else
                {
                    row.Bytes[job.Index] = result.SizeBytes;
                    if (result.Partial)
                    {
                        row.Partial = true;
                    }
                }
                // Even a failed folder is marked measured, so it is not retried until the
                // exclusion rules change.
                row.Measured[job.Index] = true;
                ApplySimpleRowText(row);
                ApplySimpleRowToolTip(row);
                UpdateBackupSpacePanels();
                result = null;
            }
        }

    }
}
