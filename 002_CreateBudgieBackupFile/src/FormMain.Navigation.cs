/*
 * Runs the wizard's page flow: ShowPanel builds and shows one panel by index, and the Next and
 * Back handlers change iSELECTED_WIZARD_PANEL and then call ShowPanel to display the result.
 * Before moving forward, Next checks and captures the current panel's input. That input is the
 * destinations, the simple tick boxes into selUSER_BACKUP_SELECTIONS, or the ticked detailed rows
 * into Selection. When a check fails, Next returns early and leaves the panel in place. Load sets
 * the window title, starts the disclaimer countdown whose final tick enables the Accept and
 * Disagree buttons, and shows the welcome dialog. IsDeletePathOK is a standalone check that
 * refuses drives, well-known system and user folders, and any folder that contains one of them.
 */
using System.Windows.Forms.VisualStyles;

namespace CreateBudgieBackupFile
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Builds and shows the panel for index 0 to 5, then updates the footer, buttons, step
        /// label and logs. Any other index throws ArgumentOutOfRangeException. Next and Back change
        /// iSELECTED_WIZARD_PANEL before calling this, and this method sets it again from index.
        /// </summary>
        void ShowPanel(int index)
        {
            // A rule of two hundred '=' characters, written to the verbose log as a divider before
            // each panel's build entry.
            string sDivider = new string('=', 200);

            // Reset on every call because the export panel turns this button into Done, and every
            // other panel shows Next.
            buttonNext.Text = "&Next";

            // Leaving the Simple panel stops its background size scan, so the scan only runs while
            // that panel is the one being shown.
            if (index != (int)WizardPanel.SimpleBackupSelection)
                StopSimpleSizeScan();

            // The "X GB / X GB free" line belongs to the destination panels, the backup
            // selection panels and the export panel.
            ShowBackupSpaceFooter(
                index == (int)WizardPanel.BackupTargets
                || index == (int)WizardPanel.SimpleBackupSelection
                || index == (int)WizardPanel.BackupSelectionDetailed
                || index == (int)WizardPanel.SaveBudgieBackupFile);

            switch (index)
            {
                // Panel 0 - Disclaimer

                case 0:
                    // Disclaimer build failures are logged and rethrown, so the visibility,
                    // counter and button updates after the switch never run. The Backup Targets,
                    // Advanced and Export cases log the failure and carry on instead.
                    try
                    {
                        PanelBuildDisclaimerUI();

                        labelTitle.Text = "Create Budgie Backup File  - Terms and Disclaimer";
                        VerboseLog.Log(sDivider.ToString(), VerboseLog.LogLevel.Divider);
                        VerboseLog.Log(" Building the Disclaimer Panel", VerboseLog.LogLevel.Normal);
                    }
                    catch (System.Exception e)
                    {
                        // ExceptionDump.Describe turns the exception and a location tag into the
                        // text written to the log.
                        string sExceptionDescription = ExceptionDump.Describe(e, "Wizard -> PanelBuildDisclaimerUI");

                        VerboseLog.Log("- FormDisclaimer failed to build:" + Environment.NewLine + sExceptionDescription, VerboseLog.LogLevel.Normal);

                        throw;
                    }
                    break;

                // Panel 1 - Backup Targets

                case 1:
                    labelTitle.Text = "Create Budgie Backup File  - Backup Targets";

                    try
                    {
                        // These two are switched here directly; the loop after the switch sets
                        // visibility again for every panel in wizardPanels.
                        panelDisclaimer.Visible = false;
                        panelBackupTargets.Visible = true;

                        PanelBuildBackupTargetsUI();

                        // Start the cursor in the backup name box.
                        textBoxBackupName.Focus();
                        // Refreshes the space figures before the footer controls below are greyed
                        // out.
                        UpdateBackupSpacePanels();

                        // The six primary and secondary space controls in the footer stay on
                        // screen but are disabled while the Targets panel opens.
                        labelPrimaryBackupSpace.Enabled = false;
                        progressBarPrimaryBackupSpace.Enabled = false;
                        labelPrimaryBackupSpaceStats.Enabled = false;
                        labelSecondaryBackupSpace.Enabled = false;
                        progressBarSecondaryBackupSpace.Enabled = false;
                        labelSecondaryBackupSpaceStats.Enabled = false;

                        VerboseLog.Log("    - Footer Destination Icons", VerboseLog.LogLevel.High);
                        // The footer icons are chosen from the current primary and secondary
                        // folder paths.
                        pictureBoxPrimaryBackupLocation.Image = FooterDriveIcon(_sPrimaryFolder, bPrimary: true);
                        pictureBoxPrimarySecondaryocation.Image = FooterDriveIcon(_sSecondaryFolder, bPrimary: false);

                        // Runs after the name box has focus and the footer has been set up.
                        OfferSecondaryDriveOnPanelLoad();

                        VerboseLog.Log(sDivider.ToString(), VerboseLog.LogLevel.Divider);
                        VerboseLog.Log(" Building the Backup Targets Panel: PanelBuildBackupTargetsUI", VerboseLog.LogLevel.Normal);
                    }
                    catch (System.Exception e)
                    {
                        string sExceptionDescription = ExceptionDump.Describe(e, "Wizard - PanelBuildBackupTargetsUI");

                        VerboseLog.Log("- PanelBuildBackupTargetsUI failed to build:" + Environment.NewLine + sExceptionDescription, VerboseLog.LogLevel.Normal);
                    }
                    break;

                // Panel 2 - Simple Back Selection

                case 2:
                    try
                    {
                        PanelBuildSimpleBackupSelectionUI();

                        labelTitle.Text = "Create Budgie Backup File  - Simple Backup Selection";
                        VerboseLog.Log(sDivider.ToString(), VerboseLog.LogLevel.Divider);
                        VerboseLog.Log(" Building the Backup Selection Panel: PanelBuildSimpleBackupSelectionUI", VerboseLog.LogLevel.Normal);
                    }
                    catch (System.Exception e)

                    {
                        string sExceptionDescription = ExceptionDump.Describe(e, "Wizard - PanelBuildSimpleBackupSelectionUI");

                        VerboseLog.Log("- FormDisclaimer failed to build:" + Environment.NewLine + sExceptionDescription, VerboseLog.LogLevel.Normal);

                        throw;
                    }
                    break;

                // Panel 3 - Advanced Back Selection

                case 3:
                    try
                    {
                        // Unlike the other panels, the Advanced panel writes no divider or build
                        // entry to the verbose log.
                        PanelBuildAdvancedBackupSelectionUI();

                        labelTitle.Text = "Create Budgie Backup File  - Advanced Backup Selection";
                    }
                    catch (System.Exception e)

                    {
                        string sExceptionDescription = ExceptionDump.Describe(e, "Wizard - PanelBuildAdvancedBackupSelectionUI");

                        VerboseLog.Log("- FormDisclaimer failed to build:" + Environment.NewLine + sExceptionDescription, VerboseLog.LogLevel.Normal);
                    }
                    break;

                // Panel 4 - Export

                case 4:
                    labelTitle.Text = "Create Budgie Backup File  - Save Budgie Backup File";
                    try
                    {
                        PanelBuildExportUI();
                        VerboseLog.Log(sDivider.ToString(), VerboseLog.LogLevel.Divider);
                        VerboseLog.Log(" Building the Export Panel: PanelBuildExportUI", VerboseLog.LogLevel.Normal);
                    }
                    catch (System.Exception e)
                    {
                        string sExceptionDescription = ExceptionDump.Describe(e, "Wizard - PanelBuildExportUI");

                        VerboseLog.Log("- PanelBuildExportUI failed to build:" + Environment.NewLine + sExceptionDescription, VerboseLog.LogLevel.Normal);
                    }

                    // The export panel is the last step. Next is relabelled Done and hidden, Back
                    // and Cancel are hidden, and the create button becomes the way forward. These
                    // lines run even when the export build failed above.
                    buttonNext.Text = "&Done";
                    buttonNext.Enabled = true;
                    buttonCreateBudgieBackupFile.Visible = true;

                    buttonNext.Visible = false;
                    buttonBack.Visible = false;

                    buttonCancel.Visible = false;
                    break;

                // Panel 5 - Complete

                case 5:
                    // Index 5 ends the application instead of building a panel.
                    Application.Exit();
                    break;

                default:
                    // Indexes outside 0 to 5 stop here, so the code below only ever sees those six
                    // values.
                    throw new ArgumentOutOfRangeException(nameof(index), "Invalid wizard panel index.");
            }

            // The clamp keeps the stored index inside the wizardPanels array, so the visibility
            // loop and step label below cannot address a panel that does not exist.
            iSELECTED_WIZARD_PANEL = Math.Clamp(index, 0, wizardPanels.Length - 1);

            // Exactly one entry of wizardPanels is left visible: the one at the selected index.
            for (int i = 0; i < wizardPanels.Length; i++)
                wizardPanels[i].Visible = (i == iSELECTED_WIZARD_PANEL);

            // Until the disclaimer has been accepted, Back and Next keep whatever enabled state
            // they already had.
            if (bHASACCEPTED == true)
            {
                buttonBack.Enabled = iSELECTED_WIZARD_PANEL > 0;
                buttonNext.Enabled = iSELECTED_WIZARD_PANEL < wizardPanels.Length;

                if (iSELECTED_WIZARD_PANEL == (int)WizardPanel.BackupSelectionDetailed)
                {
                    // Entering the detailed panel refreshes its search controls, then lines up and
                    // repaints the objects list.
                    RefreshSearchGate();
                    AlignObjectsListToProgressBar();
                    RepaintObjectsList();
                }

                // Destinations that were loaded but are not valid must not be able to start a backup.
                if (iSELECTED_WIZARD_PANEL == (int)WizardPanel.BackupTargets
                    && _targetsLoaded && !_targetsValid)
                    buttonNext.Enabled = false;
            }


            // Shows a one-based step number; for example, index 2 with five panels reads "Step 3
            // of 5".
            labelStepsSumamry.Text = $"Step {iSELECTED_WIZARD_PANEL + 1} of {wizardPanels.Length}";

            // Writes one event-log entry per panel, each with its own event ID from 7 to 11. The
            // Simple panel also puts focus on its Desktop box. Index 5 writes nothing.
            switch (index)
            {
                case 0: VerboseLog.WriteEventLog("CreateBudgieBackupFile: Displaying Disclamer Panel", System.Diagnostics.EventLogEntryType.Information, 7); break;
                case 1: VerboseLog.WriteEventLog("CreateBudgieBackupFile: Displaying Backup Targets Panel", System.Diagnostics.EventLogEntryType.Information, 10); break;
                case 2: checkBoxFilesDesktop.Focus(); VerboseLog.WriteEventLog("CreateBudgieBackupFile: Displaying Simple Backup Panel", System.Diagnostics.EventLogEntryType.Information, 8); break;
                case 3: VerboseLog.WriteEventLog("CreateBudgieBackupFile: Displaying Advanced Backup Panel", System.Diagnostics.EventLogEntryType.Information, 9); break;
                case 4: VerboseLog.WriteEventLog("CreateBudgieBackupFile: Displaying Export Panel", System.Diagnostics.EventLogEntryType.Information, 11); break;
            }

            // Pumps pending window messages so the panel has painted before the screenshot is
            // taken.
            Application.DoEvents();

            // Captures the form under the "Panel Loaded" label.
            DebugScreenshot.ScreenshotFormAndSave(this, "Panel Loaded");
        }

        /// <summary>
        /// Opens the bug report window modally over the currently active form; the using block
        /// disposes it once it closes.
        /// </summary>
        private void buttonBugReport_Click(object sender, EventArgs e)
        {
            VerboseLog.WriteEventLog("CreateBudgieBackupFile: Bug Report Screen Shown ", System.Diagnostics.EventLogEntryType.Information, 13);
            using (var form = new FormBugReport())
                form.ShowDialog(Form.ActiveForm);
        }

        /// <summary>
        /// Called whenever a tick on the Simple panel changes. Records that the user has set the
        /// boxes (unless the panel is setting its defaults), enables Next on the Simple panel and
        /// refreshes the backup-space summaries.
        /// </summary>
        private void OnSimpleSelectionChanged()
        {
            // Ticks changed while defaults are being applied do not count as the user's own
            // choice.
            if (!bSETTING_DEFAULT_CHECKBOXES)
                bUSER_HAS_SET_CHECKBOXES = true;
            // Next is only enabled from here while the Simple panel is showing, so a tick change
            // made on another panel leaves that panel's Next alone.
            if (iSELECTED_WIZARD_PANEL == (int)WizardPanel.SimpleBackupSelection)
                buttonNext.Enabled = true;

            UpdateBackupSpacePanels();
        }

        // Returns false if sPath is a drive, a protected system or user folder, or a folder
        // that contains one of them.
        public static bool IsDeletePathOK(string sPath)
        {
            // Normalises the path to a full path without trailing separators, then compares it
            // against a protected list built fresh on each call. Any failure to resolve the path
            // gives false.
            VerboseLog.Log("  - IsDeletePathOK: " + sPath, VerboseLog.LogLevel.High);

            // Null, empty or blank input is refused outright.
            if (string.IsNullOrWhiteSpace(sPath))
                return false;

            string sFull;
            try
            {
                // Trimming the separators makes "C:\Data\" and "C:\Data" compare as the same path.
                // It also turns a drive root such as "C:\" into "C:", which then matches the
                // trimmed drive names below.
                sFull = Path.GetFullPath(sPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // A file is judged by the folder that holds it.
                if (File.Exists(sFull))
                {
                    // For example, an existing "C:\Temp\old\report.txt" is judged as
                    // "C:\Temp\old". A path that does not exist but has an extension, such as
                    // "D:\Archive\old.zip", is handled the same way and judged as "D:\Archive".
                    sFull = Path.GetDirectoryName(sFull)?.TrimEnd('\\') ?? sFull;

                    VerboseLog.Log("   - Exists: True", VerboseLog.LogLevel.High);
                }
                else if (!Directory.Exists(sFull) && Path.HasExtension(sFull))
                    sFull = Path.GetDirectoryName(sFull)?.TrimEnd('\\') ?? sFull;
            }
            catch (Exception ex)
            {
                // A path string that GetFullPath or the existence checks cannot handle is refused
                // rather than passed.
                VerboseLog.Log("IsDeletePathOK Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);

                return false;
            }

            // The list is rebuilt on every call from the current drives, special folders and
            // environment variables, so it follows the machine and the user running the check.
            var protectedPaths = new List<string>();

            VerboseLog.Log("   - Checking Protected Paths: " + protectedPaths.ToString(), VerboseLog.LogLevel.High);

            // Adds every drive root, trimmed to a form such as "C:", so a whole drive can never be
            // approved.
            foreach (var drive in System.IO.DriveInfo.GetDrives())
                protectedPaths.Add(drive.Name.TrimEnd('\\'));

            VerboseLog.Log("   - Checking Special Folders.", VerboseLog.LogLevel.High);

            // Resolves every SpecialFolder value; values that come back empty are skipped.
            foreach (Environment.SpecialFolder sf in Enum.GetValues(typeof(Environment.SpecialFolder)))
            {
                try
                {
                    string path = Environment.GetFolderPath(sf);
                    if (!string.IsNullOrEmpty(path))
                        protectedPaths.Add(path.TrimEnd('\\'));
                }
                catch
                {
                    // Some special folders are not mapped for every process.
                }
            }

            // Environment variables for the system, program, profile and temp folders. Unset
            // variables are skipped in the loop below.
            var variables = new[]
            {
                "SystemRoot", "windir", "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432",
                "ProgramData", "USERPROFILE", "ALLUSERSPROFILE", "APPDATA", "LOCALAPPDATA",
                "PUBLIC", "TEMP", "TMP"
            };

            VerboseLog.Log("   - Checking Other Folders: " + variables.ToString(), VerboseLog.LogLevel.High);

            foreach (var name in variables)
            {
                string value = Environment.GetEnvironmentVariable(name);
                if (!string.IsNullOrEmpty(value))
                    protectedPaths.Add(value.TrimEnd('\\'));
            }

            var userProfile = Environment.GetEnvironmentVariable("USERPROFILE");

            VerboseLog.Log("   - Checking User Profile" + userProfile, VerboseLog.LogLevel.High);

            if (!string.IsNullOrEmpty(userProfile))
                // The parent folder of the profile (C:\Users) is protected as well.
                protectedPaths.Add(Path.GetDirectoryName(userProfile)?.TrimEnd('\\') ?? "");

            // Paths are compared case-insensitively, so "c:\windows" matches "C:\Windows".
            var comparer = StringComparer.OrdinalIgnoreCase;

            // Empty entries are dropped and duplicates merged, because drives, special folders and
            // variables often name the same folder.
            foreach (var p in protectedPaths.Where(p => !string.IsNullOrEmpty(p)).Distinct(comparer))
            {
                // The path is refused when it is itself a protected folder.
                if (comparer.Equals(sFull, p))
                    return false;

                // The path is also refused when it contains a protected folder; for example,
                // "C:\Users" is an ancestor of "C:\Users\x\AppData". Appending the separator stops
                // a bare name prefix from matching, so "C:\Use" becomes "C:\Use\", which is not a
                // prefix of "C:\Users\...".
                if (p.StartsWith(sFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    VerboseLog.Log("   - Refusing: " + sFull + " is an ancestor of the protected path " + p, VerboseLog.LogLevel.High);

                    return false;
                }
            }

            VerboseLog.Log("  - This is OK to Delete", VerboseLog.LogLevel.High);

            // Only reached when the path neither equals nor contains any protected entry.
            return true;
        }

        /// <summary>
        /// Close ends the application from any panel, although its screenshot label names the
        /// disclaimer.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            Application.DoEvents();

            DebugScreenshot.ScreenshotFormAndSave(this, "User Disagreed to the Disclaimer");

            VerboseLog.WriteEventLog("CreateBudgieBackupFile: User Clicked Close", System.Diagnostics.EventLogEntryType.Information, 18);

            Application.Exit();
        }

        /// <summary>
        /// Checks and captures the current panel's input, then moves forward one panel and shows
        /// it. A failed check returns early, so both the counter and the visible panel stay where
        /// they were.
        /// </summary>
        private void buttonNext_Click(object sender, EventArgs e)
        {
            switch (iSELECTED_WIZARD_PANEL)
            {
                // ---- Backup Targets: the destinations must be valid before a backup is configured.
                case (int)WizardPanel.BackupTargets:
                    {
                        // ValidateBackupTargets makes the decision; the warning labels it leaves
                        // visible supply the reasons for both the log and the dialog.
                        if (!ValidateBackupTargets())
                        {
                            // Build this from the two status labels - they already carry one
                            // sentence each, which reads properly on its own line.
                            string sReasons = "";
                            // Each visible warning becomes a bullet; when both are shown, the
                            // primary one comes first, followed by a blank line and then the
                            // secondary one. When neither is visible, the reason text is empty.
                            if (labelPrimaryWarning.Visible)
                                sReasons += "• " + labelPrimaryWarning.Text + Environment.NewLine + Environment.NewLine;
                            if (labelSecondaryWarning.Visible)
                                sReasons += "• " + labelSecondaryWarning.Text;

                            VerboseLog.WriteEventLog("CreateBudgieBackupFile: Next blocked on the Backup Targets panel - destination validation failed." + Environment.NewLine
                                + Environment.NewLine + "Reason(s):" + Environment.NewLine
                                + sReasons,
                                System.Diagnostics.EventLogEntryType.Warning, 33);
                            DialogLog.Show("The backup locations need attention before you can continue:"
                            + Environment.NewLine + Environment.NewLine + sReasons, "Backup location needed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }

                        // The targets are captured only after validation passes. The Advanced case
                        // later copies the name, destinations and exclusions from Selection into
                        // its own record.
                        CaptureBackupTargetsIntoSelection();
                        VerboseLog.WriteEventLog("CreateBudgieBackupFile: Backup targets validated and captured." + Environment.NewLine
                        + "- Backup Name: " + textBoxBackupName.Text.Trim() + Environment.NewLine
                        + "- Primary:     " + (checkboxSaveBackupPrimaryTo.Checked ? textBoxlSaveBackupToPrimary.Text : "(not selected)") + Environment.NewLine
                        + "- Secondary:   " + (checkBoxSaveBackupSecondaryTo.Checked ? textBoxlSaveBackupToSecondary.Text : "(not selected)"),
                        System.Diagnostics.EventLogEntryType.Information, 34);
                        break;
                    }

                // ---- Simple panel: capture the ticked items into the selection record
                case (int)WizardPanel.SimpleBackupSelection:
                    {
                        // All off is not a block: the Advanced panel lists everything that can be
                        // backed up and still refuses to continue with nothing ticked. Moving on
                        // with nothing selected is recorded.
                        if (BackupCheckBoxes().Any(c => c.Checked) == false)
                        {
                            VerboseLog.WriteEventLog("CreateBudgieBackupFile: the Simple Backup panel was left with nothing ticked - continuing to the Advanced panel, which lists everything that can be backed up and still refuses to continue with nothing ticked.",
                            System.Diagnostics.EventLogEntryType.Information, 29);
                            VerboseLog.Log(" - Simple panel: nothing ticked - proceeding to the Advanced panel anyway.", VerboseLog.LogLevel.Normal);
                        }

                        // Logs every tick box state, so the log shows exactly what the record
                        // below was built from.
                        VerboseLog.Log(" - Wizard Checkbox State (End): ", VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - Desktop:           " + this.checkBoxFilesDesktop.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - Documents:         " + this.checkBoxFilesDocuments.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - Downloads:         " + this.checkBoxFilesDownloads.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - Music:             " + this.checkBoxFilesMusic.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - Pictures:          " + this.checkBoxFilesPictures.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - Videos:            " + this.checkBoxFilesVideos.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - App Data:          " + this.checkBoxAppData.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - App Data Local:    " + this.checkBoxAppDataLocal2.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - App Data Roaming:  " + this.checkBoxRoaming.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - App Data LocalLow: " + this.checkBoxLocalLow.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - Edge:              " + this.checkBoxBrowserEdge.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - Chrome:            " + this.checkBoxBrowserChrome.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - Firefox:           " + this.checkBoxBrowserFirefox.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - Opera:             " + this.checkBoxBrowserOpera.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - Brave:             " + this.checkBowserBrave.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - OneDrive:          " + this.checkBoxCloudStorageOneDrive.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - Dropbox:           " + this.checkBoxCloudStorageDropBox.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - Outlook:           " + this.checkBoxEmailOutlook.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - Thunderbird:       " + this.checkBoxMozillaThunbderbird.Checked, VerboseLog.LogLevel.Normal);
                        VerboseLog.Log("   - Start Menu:        " + this.checkBoxWindowsStartMenu.Checked, VerboseLog.LogLevel.Normal);

                        // Each item's flag comes from its tick box and is paired with a fixed
                        // category text such as "Personal Files" or "Browser Data".
                        var selection = new BackupSelectionsWiz
                        {
                            Desktop = this.checkBoxFilesDesktop.Checked,
                            DesktopBackupType = "Personal Files",
                            Documents = this.checkBoxFilesDocuments.Checked,
                            DocumentsBackupType = "Personal Files",
                            Downloads = this.checkBoxFilesDownloads.Checked,
                            DownloadsBackupType = "Personal Files",
                            Music = this.checkBoxFilesMusic.Checked,
                            MusicBackupType = "Personal Files",
                            Pictures = this.checkBoxFilesPictures.Checked,
                            PicturesBackupType = "Personal Files",
                            Videos = this.checkBoxFilesVideos.Checked,
                            VideosBackupType = "Personal Files",
                            Edge = this.checkBoxBrowserEdge.Checked,
                            EdgeBackupType = "Browser Data",
                            Chrome = this.checkBoxBrowserChrome.Checked,
                            ChromeBackupType = "Browser Data",
                            Firefox = this.checkBoxBrowserFirefox.Checked,
                            FirefoxBackupType = "Browser Data",
                            Opera = this.checkBoxBrowserOpera.Checked,
                            OperaBackupType = "Browser Data",
                            Brave = this.checkBowserBrave.Checked,
                            BraveBackupType = "Browser Data",
                            Outlook = this.checkBoxEmailOutlook.Checked,
                            OutlookBackupType = "Email",
                            Thunderbird = this.checkBoxMozillaThunbderbird.Checked,
                            ThunderbirdBackupType = "Email",
                            OneDrive = this.checkBoxCloudStorageOneDrive.Checked,
                            OneDriveBackupType = "OneDrive",
                            Dropbox = this.checkBoxCloudStorageDropBox.Checked,
                            DropboxBackupType = "Dropbox",
                            AppData = this.checkBoxAppData.Checked,
                            AppDataBackupType = "App Data",
                            AppDataLocal = this.checkBoxAppDataLocal2.Checked,
                            AppDataLocalBackupType = "App Data",
                            AppDataRoaming = this.checkBoxRoaming.Checked,
                            AppDataRoamingBackupType = "App Data",
                            AppDataLocalLow = this.checkBoxLocalLow.Checked,
                            AppDataLocalLowBackupType = "App Data",
                            StartMenu = this.checkBoxWindowsStartMenu.Checked,
                            StartMenuBackupType = "Misc"
                        };

                        // Counts against the same BackupCheckBoxes list as the nothing-ticked test
                        // above, giving text such as "3 of N item(s) ticked".
                        VerboseLog.WriteEventLog("CreateBudgieBackupFile: Simple Backup panel selections captured - "
                            + BackupCheckBoxes().Count(c => c.Checked) + " of " + BackupCheckBoxes().Length + " item(s) ticked.",
                            System.Diagnostics.EventLogEntryType.Information, 30);

                        // The detailed list is only rebuilt when the captured selections differ
                        // from what was already there, so walking back and forth with the simple
                        // list unchanged keeps its custom rows, exclusions and ticks.
                        bool bSimpleChanged = !BackupSelectionsWiz.AreEquivalent(selUSER_BACKUP_SELECTIONS, selection);

                        // The new capture replaces the old one whether or not it changed.
                        selUSER_BACKUP_SELECTIONS = selection;
                        // Once any capture differs, this flag stays true even if a later capture
                        // matches again; this code never clears it.
                        _simpleSelectionsChanged = _simpleSelectionsChanged || bSimpleChanged;

                        VerboseLog.Log(bSimpleChanged
                            ? " - Simple selections differ from the last capture - the detailed list will be rebuilt."
                            : " - Simple selections are unchanged - the detailed list (custom rows, exclusions, ticks) is kept as it is.",
                            VerboseLog.LogLevel.Normal);

                        break;
                    }

                // ---- Advanced panel: capture the checked rows into the detailed record
                case (int)WizardPanel.BackupSelectionDetailed:
                    {
                        // While the folder size scan is still running, the user decides whether
                        // to wait for it or to continue without full size estimates.
                        bool bScanStillRunning = ObjectsScanStillRunning();

                        // ResolveProceedFromDetailedPanel gets the scan state and a callback that
                        // asks the user through ConfirmProceedWhileScanning. A false result keeps
                        // the user on this panel.
                        if (!ResolveProceedFromDetailedPanel(bScanStillRunning, () => ConfirmProceedWhileScanning(this)))
                        {
                            VerboseLog.WriteEventLog("CreateBudgieBackupFile: Next held on the Advanced Backup panel - the user chose to let the folder size scan finish.",
                                System.Diagnostics.EventLogEntryType.Information, 63);
                            return;
                        }

                        // Continuing while the scan is still running stops it, so the size totals
                        // captured below may be partial.
                        if (bScanStillRunning)
                        {
                            VerboseLog.WriteEventLog("CreateBudgieBackupFile: Folder size scan stopped early on the Advanced Backup panel - the user chose to continue without full size estimates.",
                                System.Diagnostics.EventLogEntryType.Warning, 64);
                            StopObjectsSizeScan();
                        }

                        // Next is blocked only when both conditions hold: this panel requires a
                        // tick and no row is ticked.
                        if (MustHaveSomethingTicked(WizardPanel.BackupSelectionDetailed) && CountCheckedBackupRows() == 0)
                        {
                            VerboseLog.WriteEventLog("CreateBudgieBackupFile: Next blocked on the Advanced Backup panel - no rows were ticked.",
                                 System.Diagnostics.EventLogEntryType.Warning, 31);

                            DialogLog.Show("Select at least one item to include in the Budgie Backup before continuing."
                                + Environment.NewLine + Environment.NewLine + "Tick one or more rows in the list, or use Search / \"Add a folder\" / \"Add a file\" to add your own.",
                                   "Nothing selected", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }

                        // Builds a new record from the ticked rows only.
                        var detailed = BuildBackupSelectionFromCheckedRows();

                        // keep destination + exclusions + backup name from the backup targets panel
                        if (Selection != null)
                        {
                            // These fields are copied from the previous record so that replacing
                            // Selection below keeps the name, destinations and global exclusions.
                            // When Selection is null, the new record keeps whatever the builder
                            // gave it.
                            detailed.BackupName = Selection.BackupName;
                            detailed.SaveTo = Selection.SaveTo;
                            detailed.SaveToPrimary = Selection.SaveToPrimary;
                            detailed.SaveToSecondary = Selection.SaveToSecondary;
                            detailed.BackupToPrimary = Selection.BackupToPrimary;
                            detailed.BackupToSecondary = Selection.BackupToSecondary;
                            detailed.GlobalExclusions = Selection.GlobalExclusions;
                        }

                        Selection = detailed;

                        // FormatSize renders the total size for both this log line and the event
                        // entry.
                        VerboseLog.Log($" - Detailed backup selection captured: {Selection.Folders.Count} item(s), {Selection.TotalDirs:#,##0} folders, {Selection.TotalFiles:#,##0} files, " +
                              $"~{FormatSize(Selection.TotalSizeMb)}.", VerboseLog.LogLevel.Normal);

                        VerboseLog.WriteEventLog($"CreateBudgieBackupFile: Advanced Backup selection captured - {Selection.Folders.Count} item(s), {Selection.TotalDirs:#,##0} folder(s), {Selection.TotalFiles:#,##0} file(s), ~{FormatSize(Selection.TotalSizeMb)}.",
                            System.Diagnostics.EventLogEntryType.Information, 32);

                        break;
                    }

                // The disclaimer and export panels need no check and go straight to the move
                // forward.
                case (int)WizardPanel.Disclaimer:
                    {
                        break;
                    }

                case (int)WizardPanel.SaveBudgieBackupFile:
                    {
                        break;
                    }
            }

            // Moves forward one panel; ShowPanel below reads this value.
            iSELECTED_WIZARD_PANEL++;

            // Past iMAX_WIZARD_PANELS the buttons switch to the finishing layout, the same one
            // ShowPanel sets for the export panel.
            if (iSELECTED_WIZARD_PANEL > iMAX_WIZARD_PANELS)
            {
                buttonNext.Enabled = true;
                buttonNext.Text = "&Done";
                buttonCreateBudgieBackupFile.Visible = true;

                buttonNext.Visible = false;
                buttonBack.Visible = false;

                buttonCancel.Visible = false;
            }
            else
            {
                buttonNext.Enabled = true;
                buttonNext.Text = "&Next";
            }

            // Back is enabled on every panel after the first.
            if (iSELECTED_WIZARD_PANEL > 0)
            {
                buttonBack.Enabled = true;
            }
            else
            {
                buttonBack.Enabled = false;
            }

            // ShowPanel() sets the per-panel wizard heading right after this.
            labelTitle.Text =  "Create Budgie Backup File";

            // ShowPanel sets the panel heading, buttons and step label from the new index.
            ShowPanel(iSELECTED_WIZARD_PANEL);
            Application.DoEvents();
            VerboseLog.Log("- Clicked Next in the  CreateBudgieBackupFile Wizrd", VerboseLog.LogLevel.Normal);
        }

        /// <summary>
        /// Moves back one panel. Unlike Next, no check or capture runs for the panel being left.
        /// </summary>
        private void buttonBack_Click(object sender, EventArgs e)
        {
            buttonNext.Enabled = true; // Next is always available

            iSELECTED_WIZARD_PANEL--;

            // Next is enabled when the new index is below iMAX_WIZARD_PANELS and disabled
            // otherwise.
            if (iSELECTED_WIZARD_PANEL < iMAX_WIZARD_PANELS) // To insure we have not exceeded our allocated max.
            {
                buttonNext.Enabled = true;
            }
            else
            {
                buttonNext.Enabled = false;
            }

            // Back is disabled on the first panel.
            if (iSELECTED_WIZARD_PANEL < 1)
            {
                buttonBack.Enabled = false;
            }
            else
            {
                buttonBack.Enabled = true;
            }

            // An interim heading; ShowPanel replaces it for every panel that sets its own heading.
            labelTitle.Text = "Create Budgie Backup File  - Terms and Disclaimer";

            Application.DoEvents();
            DebugScreenshot.ScreenshotFormAndSave(this, "User Clicked Back");

            VerboseLog.WriteEventLog("CreateBudgieBackupFile: User Clicked Back", System.Diagnostics.EventLogEntryType.Information, 17);

            ShowPanel(iSELECTED_WIZARD_PANEL);
        }

        /// <summary>Version text for the title bar, or "?" when the version is unknown.</summary>
        internal static string AppVersionText(Version? appVersion)
            => appVersion?.ToString() ?? "?";

        /// <summary>
        /// Sets the window title, starts the disclaimer countdown and shows the welcome dialog,
        /// then writes the start-up screenshot and event entry.
        /// </summary>
        void FormMain_Load(object sender, EventArgs e)
        {
            // GetEntryAssembly can return null; in that case the version shows as "?" through
            // AppVersionText.
            System.Reflection.Assembly? assembly = System.Reflection.Assembly.GetEntryAssembly();
            System.Version? appVersion = assembly?.GetName().Version;

            if (appVersion == null)
                VerboseLog.Log("FormMain_Load: Assembly.GetEntryAssembly() returned null - window title will show an unknown version.", VerboseLog.LogLevel.High);

            // The title combines the version, appBuild, the upper-cased machine name and the value
            // from Kx7Runtime.GetExpiryDate, labelled as days.
            Text = "CreateBudgieBackupFile (v" + AppVersionText(appVersion) + ", " + appBuild + ", Computer: " + Environment.MachineName.ToUpper() + ") - Alpha Expires in " + FormMain.Kx7Runtime.GetExpiryDate().ToString() + " days.";
            labelTitle.Text = "Create Budgie Backup File  - Terms and Disclaimer";
            // The countdown starts before the welcome dialog, so it keeps running while that
            // dialog is open.
            timerCountdown.Start();

            // The form is shown first so that it is on screen when it becomes the welcome dialog's
            // owner.
            Show();

            // The welcome screen is shown here, on Load, as a dialog owned by this window;
            // leaving it with anything other than OK stops the rest of the start-up.
            if (BudgieSettings.ReadSkipWelcomeScreen())
                VerboseLog.Log("FormWelcome not shown: CreateSkipWelcomeScreen = 1.",
                    VerboseLog.LogLevel.Normal);
            else
            {
                using FormWelcome welcome = new FormWelcome();
                // Any result other than OK returns here and skips the screenshot and the start-up
                // event entry.
                if (welcome.ShowDialog(this) != DialogResult.OK)
                    return;
            }

            // Two message pumps let the form finish painting before the screenshot is taken.
            Application.DoEvents();
            Application.DoEvents();

            DebugScreenshot.ScreenshotFormAndSave(this, "Applciation Started");

            VerboseLog.WriteEventLog("CreateBudgieBackupFile: Main wizard window loaded." + Environment.NewLine
            + "- Version:      "   + appVersion + " (" + appBuild + ")" + Environment.NewLine
            + "- Machine:      " + Environment.MachineName.ToUpper() + Environment.NewLine
            + "- Alpha expires in: " + Kx7Runtime.GetExpiryDate() + " day(s).",
            System.Diagnostics.EventLogEntryType.Information, 28);
        }

        void buttonDisclaimerAccept_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Jumps the countdown to its last step, so the next timer tick enables the disclaimer
        /// buttons.
        /// </summary>
        private void pictureBox1_Click(object sender, EventArgs e)
        {
            labelCountdown2.Text = "1";
        }

        /// <summary>
        /// Each tick moves the label one step down, so from "5" it takes five ticks to finish. At
        /// "1" the label goes to "0" and is hidden, Accept and Disagree are enabled,
        /// bTimerDoneCanClose is set and the timer stops.
        /// </summary>
        private void timerCountdown_Tick(object sender, EventArgs e)
        {
            VerboseLog.Log("- Disclaimer Timer: " + labelCountdown2.Text.ToString(), VerboseLog.LogLevel.High);

            // The countdown state lives in the label's text; any text other than "1" to "5"
            // matches no case, so the label stays unchanged and the countdown never finishes.
            switch (labelCountdown2.Text)
            {
                case "5": labelCountdown2.Text = "4"; break;
                case "4": labelCountdown2.Text = "3"; break;
                case "3": labelCountdown2.Text = "2"; break;
                case "2": labelCountdown2.Text = "1"; break;
                case "1":
                    labelCountdown2.Text = "0";
                    labelCountdown2.Visible = false;
                    buttonDisclaimerAccept2.Enabled = true;
                    buttonDisclaimerDisagree2.Enabled = true;
                    VerboseLog.Log("- Disclaimer Timer Complete: ", VerboseLog.LogLevel.High);
                    VerboseLog.WriteEventLog("CreateBudgieBackupFile: Disclaimer countdown finished - Accept and Disagree buttons enabled.",
                        System.Diagnostics.EventLogEntryType.Information, 35);
                    bTimerDoneCanClose = true;
                    timerCountdown.Stop();
                    break;
            }
        }
    }
}
