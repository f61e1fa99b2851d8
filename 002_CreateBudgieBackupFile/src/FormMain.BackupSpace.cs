using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace CreateBudgieBackupFile
{
    public partial class FormMain : Form
    {
        #region Customizing the Progress Bar
        /// <summary>
        /// Red if in error state
        /// </summary>
        private static void SetProgressBarErrorState(ProgressBar bar, bool bError)
        {
            try
            {
                // SendMessage needs a live window handle. Reading Handle on a control with no
                // handle would create one, so those bars are skipped.
                if (bar == null || bar.IsDisposed || !bar.IsHandleCreated) return;
                bar.Style = ProgressBarStyle.Continuous;
                // Win32 progress bar state 2 paints the bar red (error) and 1 restores the normal
                // colour. The Continuous style is set first so the state colour shows across the
                // filled part.
                SendMessage(bar.Handle, PBM_SETSTATE, bError ? PBST_ERROR : PBST_NORMAL, IntPtr.Zero);
            }
            catch (Exception ex) { VerboseLog.Log("SetProgressBarErrorState Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); }
        }
        #endregion

        // Show total and used disk space for the drive containing a destination path.
        // Return total and used capacity for the drive containing sDestPath (e.g. primary or secondary backup root).
        // Return false if the path has no drive letter (UNC) or the drive is not ready.
        private static bool TryGetDriveCapacity(string sDestPath, out long totalBytes, out long usedBytes)
        {
            totalBytes = 0;
            usedBytes = 0;
            if (string.IsNullOrWhiteSpace(sDestPath)) return false;
            try
            {
                string sRoot = Path.GetPathRoot(sDestPath);
                // UNC roots begin with two backslashes and DriveInfo cannot describe them, so
                // network destinations report no capacity instead of throwing.
                if (string.IsNullOrEmpty(sRoot) || sRoot.StartsWith(@"\\")) return false;
                DriveInfo di = new DriveInfo(sRoot);
                if (!di.IsReady) return false;
                totalBytes = di.TotalSize;
                // Used space is taken as total minus the free space available to this user, so
                // quota-limited space counts as used. For example, 500 GB total with 120 GB
                // available reads as 380 GB used.
                usedBytes = di.TotalSize - di.AvailableFreeSpace;
                return true;
            }
            catch (Exception ex) { VerboseLog.Log($"TryGetDriveCapacity Exception ({sDestPath})." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); return false; }
        }

        // Simple mode: sum of the sizes counted so far for every checked source row.
        // Callers pair this with SimpleBackupSizeStillScanning() to treat the total as tentative.
        private  long RequiredSimpleBackupBytes()
        {
            // With no rows, or no row ticked, the total is 0 and the footer shows no requirement.
            if (_simpleSizeRows == null || _simpleSizeRows.Count == 0) return 0;
            long lTotal = 0;
            foreach (var row in _simpleSizeRows)
                if (row.Box != null && row.Box.Checked) lTotal += row.TotalBytes;
            return lTotal;
        }

        // True while any checked source row is still being measured.
        private  bool SimpleBackupSizeStillScanning()
        {
            if (_simpleSizeRows == null) return false;
            foreach (var row in _simpleSizeRows)
                if (row.Box != null && row.Box.Checked && row.Scanning) return true;
            return false;
        }

        // What a detailed backup "needs" (total and whether anything is still being measured), for the space footer
        // and the red-bar warning. Detailed: totals only the TICKED selections, and counts only what has actually
        // been measured - still-Pending rows read as 0 until a per-source size scan reaches them, and StillScanning
        // flags that a later total is not yet final.
        internal static SelectionSize SumDetailedSelection(IEnumerable<BackupItem> items)
        {
            // A null list gives the default SelectionSize: zero bytes and not scanning.
            if (items == null) return default;
            long lTotal = 0;
            bool bScanning = false;
            foreach (var item in items)
            {
                // The "add" row is a placeholder in the list, not a source, so it never
                // contributes bytes or a scanning flag.
                if (item == null || item.IsAdd || !item.Checked) continue;
                // Pending and Scanning both mark the total as tentative, so the footer avoids a
                // confident red while a later scan could still change the number.
                if (item.State == ScanState.Pending || item.State == ScanState.Scanning) bScanning = true;
                // Pending items add nothing because their SizeBytes is not measured yet. Scanning
                // items add their partial count so far, so the total can only grow as scans
                // finish.
                if (item.State == ScanState.Done || item.State == ScanState.Scanning || item.State == ScanState.Changed) lTotal += item.SizeBytes;
            }
            return new SelectionSize { TotalBytes = lTotal, StillScanning = bScanning };
        }

        // Used only so SumDetailedSelection can see the items (it takes an enumerable for testability).
        private  IEnumerable<BackupItem> DetailedBackupItems()
        {
            // Only list rows whose Tag is a BackupItem are yielded. Other rows are skipped
            // silently.
            if (listViewBackupObjects == null) yield break;
            foreach (ListViewItem lvi in listViewBackupObjects.Items)
                if (lvi.Tag is BackupItem b) yield return b;
        }

        // True when the Detailed panel is showing and its list is the live truth (ticked items).
        private  bool DetailedSelectionIsAuthoritative()
            => panelBackupSelectionDetailed != null && panelBackupSelectionDetailed.Visible;

        // What the backup needs right now, read from whichever panel is actually showing rather than from a stored total.
        // Both panels have their own ticks and their own size counting, so the space check belongs to the panel the
        // user is deciding on. Sized in bytes. Simple: the checked source rows. Detailed: the ticked items in the list.
        private  SelectionSize RequiredBackupSize()
        {
            // The visible panel decides the source of the size. A hidden panel's ticks can be
            // stale.
            if (!DetailedSelectionIsAuthoritative())                                      // Simple mode: the checked source rows.
            {
                return new SelectionSize { TotalBytes = RequiredSimpleBackupBytes(), StillScanning = SimpleBackupSizeStillScanning() };
            }
            // The detailed total is in exact bytes, so it compares directly with
            // AvailableFreeSpace.
            return SumDetailedSelection(DetailedBackupItems());                           // exact bytes, so it matches AvailableFreeSpace
        }

        // Allow or hide the target-space footer on the current panel, then refresh it.
        private  void ShowBackupSpaceFooter(bool bAllowedOnThisPanel)
        {
            // The flag is stored before the refresh so the footer reads the new permission.
            _bSpaceFooterAllowed = bAllowedOnThisPanel;
            UpdateBackupSpacePanels();
        }

        // Refresh the two drive-space panels (Primary + Secondary). Each shows the drive usage when that destination is OFF,
        // and USED = drive used NOW + the SELECTED backup's total space (counted FROM that drive -
        // Primary gets Primary's drive, Secondary gets Secondary's) when that destination is ON, so you see whether the backup would fit.
        // When Primary and Secondary are on the same drive the requirement is counted twice against the shared drive.
        private  void UpdateBackupSpacePanels()
        {
            if (IsDisposed) return;
            if (progressBarPrimaryBackupSpace == null || progressBarSecondaryBackupSpace == null) return;

            bool bPrimaryOn   = checkboxSaveBackupPrimaryTo != null && checkboxSaveBackupPrimaryTo.Checked;
            bool bSecondaryOn = checkBoxSaveBackupSecondaryTo != null && checkBoxSaveBackupSecondaryTo.Checked;

            string sPrimaryDest   = bPrimaryOn   ? textBoxlSaveBackupToPrimary?.Text?.Trim() ?? ""   : "";
            string sSecondaryDest = bSecondaryOn ? textBoxlSaveBackupToSecondary?.Text?.Trim() ?? "" : "";
            bool bPrimaryReady    = _bSpaceFooterAllowed && sPrimaryDest.Length > 0;

            bPrimaryReady = true;

            label1StorageSpace.Text = bPrimaryReady
                ? "Primary and Secondary backup storage estimates"
                : "Primary and Secondary backup storage estimates (soon)";

            labelPrimaryBackupSpace.Visible = bPrimaryReady;
            progressBarPrimaryBackupSpace.Visible = bPrimaryReady;
            labelPrimaryBackupSpaceStats.Visible = bPrimaryReady;

            if (!bPrimaryReady)
            {
                progressBarSecondaryBackupSpace.Visible = false;
                labelSecondaryBackupSpace.Visible = false;
                labelSecondaryBackupSpaceStats.Visible = false;
                return;
            }

            // Shared-drive detection needs both destinations on, because a switched-off
            // destination has an empty path here.
            bool bSharedDrive = bPrimaryOn && bSecondaryOn && IsSameDriveRoot(sPrimaryDest, sSecondaryDest);

            var req         = RequiredBackupSize();                            // what the selection needs, counted from whichever panel is showing
            long lRequired  = req.TotalBytes;                                 // Required Backup Size by the user, in bytes
            bool bScanning  = req.StillScanning;                              // a measurement is still running - tentative, never a confident red
            // When both destinations share one drive root, both copies land on that drive, so each
            // bar is measured against twice the selection. For example, a 40 GiB selection on a
            // shared drive is checked as 80 GiB against that drive's free space.
            long lReqEach   = bSharedDrive ? lRequired * 2 : lRequired;

            labelPrimaryBackupSpace.Text = ComposeBackupSpaceLabel("Primary Backup", sPrimaryDest);
            ApplyBackupSpaceBar(progressBarPrimaryBackupSpace, labelPrimaryBackupSpaceStats, sPrimaryDest, bPrimaryOn, lReqEach, bScanning, bSharedDrive);

            progressBarSecondaryBackupSpace.Visible = bSecondaryOn;
            labelSecondaryBackupSpace.Visible = bSecondaryOn;
            labelSecondaryBackupSpaceStats.Visible = bSecondaryOn;
            // The Secondary bar is drawn only when it is on. When off, its controls are hidden
            // rather than reset.
            if (bSecondaryOn)
            {
                labelSecondaryBackupSpace.Text = ComposeBackupSpaceLabel("Secondary Backup", sSecondaryDest);
                ApplyBackupSpaceBar(progressBarSecondaryBackupSpace, labelSecondaryBackupSpaceStats, sSecondaryDest, true, lReqEach, bScanning, bSharedDrive);
            }
        }

        // Point sDestPath's drive bar at that drive's capacity, and say what a copy of lRequiredBytes would leave free -
        // or, over capacity, render the whole bar red. The backup size is added on top of what is ALREADY used on
        // that drive, never measured against the empty drive.
        private  static void ApplyBackupSpaceBar(ProgressBar bar, Label statsLabel, string sDestPath, bool bInUse, long lRequiredBytes, bool bScanning, bool bSharedDrive)
        {
            // An unused destination and an unreadable drive both reset the bar to an empty 0-of-1
            // and clear the red state, so no stale reading is left from an earlier path.
            if (!bInUse || !TryGetDriveCapacity(sDestPath, out long totalBytes, out long usedBytes))
            {
                bar.Maximum = 1; bar.Value = 0; SetProgressBarErrorState(bar, false);
                statsLabel.ForeColor = SystemColors.ControlText;
                statsLabel.Text = bInUse ? "Drive information is not available yet." : "No backup location has been chosen for this destination.";
                return;
            }
            // The plan adds the required bytes to the space already used on the drive, not to an
            // empty drive, and decides OverCapacity from that sum.
            var plan = ComputeBackupSpace(totalBytes, usedBytes, lRequiredBytes);
            bar.Maximum = plan.MaximumGiB;
            bar.Value = plan.ValueGiB;
            SetProgressBarErrorState(bar, plan.OverCapacity);
            statsLabel.Text = ComposeBackupSpaceStats(usedBytes, lRequiredBytes, plan.FreeAfterBytes, bScanning, plan.OverCapacity, bSharedDrive);
            statsLabel.ForeColor = plan.OverCapacity ? Color.Red : SystemColors.ControlText;
        }

        private  void WireBackupTargetsEvents()
        {
            // The guard wires the lambda handlers below only once. They cannot be unsubscribed, so
            // running this again would stack duplicate validations.
            if (_targetsEventsWired) return;
            _targetsEventsWired = true;

            buttonBrowseForPrimaryBackupLocation.Click   -= buttonBrowseForPrimaryBackupLocation_Click;
            buttonBrowseForPrimaryBackupLocation.Click   += buttonBrowseForPrimaryBackupLocation_Click;
            buttonBrowseForSecondaryBackupLocation.Click -= buttonBrowseForSecondaryBackupLocation_Click;
            buttonBrowseForSecondaryBackupLocation.Click += buttonBrowseForSecondaryBackupLocation_Click;

            buttonShowPrimaryDriveHealth.Click   -= buttonShowPrimaryDriveHealth_Click;
            buttonShowPrimaryDriveHealth.Click   += buttonShowPrimaryDriveHealth_Click;
            buttonShowSecondaryDriveHealth.Click -= buttonShowSecondaryDriveHealth_Click;
            buttonShowSecondaryDriveHealth.Click += buttonShowSecondaryDriveHealth_Click;

            textBoxBackupName.TextChanged -= textBoxBackupName_TextChanged;
            textBoxBackupName.TextChanged += textBoxBackupName_TextChanged;
                textBoxlSaveBackupToPrimary.TextChanged += (s, e) => { UpdateIconPrimary(); ValidateBackupTargets(); };
                textBoxlSaveBackupToSecondary.TextChanged += (s, e) => { UpdateIconSecondary(); ValidateBackupTargets(); };

            // Checkbox toggles change which fields are enabled and what Secondary holds, so the
            // states are applied before validation reads the text.
            checkboxSaveBackupPrimaryTo.CheckedChanged += (s, e) =>
            {
                ApplyTargetCheckboxStates();
                ValidateBackupTargets();
            };
            checkBoxSaveBackupSecondaryTo.CheckedChanged += (s, e) =>
            {
                ApplyTargetCheckboxStates();
                ValidateBackupTargets();
            };
        }

        /// <summary>
        /// Show destination folders, icons, S.M.A.R.T. health buttons, and live validation. Runs each time the panel
        /// appears; folder/health work runs once, UI refreshes stay cheap.
        /// </summary>
        private  void PanelBuildBackupTargetsUI()
        {
            WireBackupTargetsEvents();

            // On a revisit the slow drive discovery is skipped and only the cheap refreshes run,
            // so the user's edits are kept.
            if (_targetsLoaded)
            {
                ApplyTargetCheckboxStates();
                UpdateFreeSpaceLabels();
                ValidateBackupTargets();
                return;
            }
            _targetsLoaded = true;

            // A default name is put in place so the derived destination paths and name validation
            // always have a value to work from.
            if (string.IsNullOrWhiteSpace(textBoxBackupName.Text)) textBoxBackupName.Text = "MyBudgieBackup";
            _sLastAppliedBackupName = textBoxBackupName.Text.Trim();
            // Pending paints are processed so the form is current before the screenshot and the
            // modal progress display.
            Application.DoEvents();
            DebugScreenshot.ScreenshotScreenAndSave(this, "Preparing Backup", 0);

            // Finding two drives, reading S.M.A.R.T. for both and loading their icons takes time, so the work runs
            // behind a progress display. Slow work is done OFF the UI thread and hops back before touching a control.
            FormLoadProgress.Run(this, "Preparing Backup Locations",
                "Checking your drives and choosing where the backup can go…",
                new[] { "Finding a Primary backup drive", "Finding a Secondary (external) backup drive",
                        "Reading drive health (S.M.A.R.T.)", "Loading destination drive icons" },
                async prog =>
                {
                    // The progress handle is exposed while the loader runs and cleared to null
                    // once Run returns.
                    _loadProgress = prog;
                    // S.M.A.R.T. comes from ONE cached pull, started now in the background so it runs while the
                    // destination steps below work; by the time the health step reads it, it may already be there.
                    DriveSmart.EnsureCacheAsync();

                    // --- Step 1: destinations. Read the saved default but check it still exists - a drive letter
                    // can be taken by a different drive. Scan only when there is no usable default (it can take several seconds).
                    prog.Begin(0, "reading the saved default, then scanning internal drives…");
                    // The saved folder is used only if it still exists. Otherwise drive selection
                    // runs off the UI thread because it can take seconds.
                    string dest = await Task.Run(() =>
                    {
                        string def = BudgieSettings.ReadPrimaryBackupFolderDefault();
                        if (!string.IsNullOrWhiteSpace(def) && Directory.Exists(def)) return def;
                        var d = DriveSelector.GetPrimaryDriveWithMostFreeSpace();
                        return d == null ? "" : d.Name;
                    });
                    // The form may have closed during the await, and touching its controls
                    // afterwards would fail.
                    if (IsDisposed) return;
                    if (dest.Length > 0) { _sPrimaryFolder = dest; ApplyDestinationPaths(); }
                    prog.End(0, dest.Length > 0 ? LoadStepState.Done : LoadStepState.Warn,
                        dest.Length > 0 ? textBoxlSaveBackupToPrimary.Text
                                        : "no suitable internal drive found - you'll need to choose a folder");

                    prog.Begin(1, "scanning for USB and removable drives…");
                    string sec = await Task.Run(() =>
                    {
                        string def = BudgieSettings.ReadSecondaryBackupFolderDefault();
                        if (!string.IsNullOrWhiteSpace(def) && Directory.Exists(def)) return def;
                        var d = DriveSelector.GetSecondaryDriveWithMostFreeSpace();
                        return d == null ? "" : d.Name;
                    });
                    if (IsDisposed) return;
                    if (sec.Length > 0) { _sSecondaryFolder = sec; ApplyDestinationPaths(); }
                    prog.End(1, sec.Length > 0 ? LoadStepState.Done : LoadStepState.Warn,
                        sec.Length > 0 ? textBoxlSaveBackupToSecondary.Text
                                       : "no external drive plugged in - the secondary copy is optional");
                    // With no secondary drive found, the optional copy is switched off so
                    // validation does not demand a location.
                    if (sec.Length == 0) checkBoxSaveBackupSecondaryTo.Checked = false;

                    // --- Step 3: S.M.A.R.T. health - READING it only, not the scan that fills the cache.
                    // Cancel is checked BEFORE the step runs (Begin), not after: otherwise a click would still have them waited on.
                    if (prog.Cancelled) { prog.SkipRemaining("cancelled"); return; }
                    prog.Begin(2, "querying WMI for physical disk health…");
                    // Health is looked up from the text field, which holds the composed
                    // destination and not the bare folder.
                    var pInfo = await DriveSmart.GetInfoRefreshingAsync(textBoxlSaveBackupToPrimary.Text);
                    if (IsDisposed) return;
                    prog.SetDetail("primary drive done - checking the secondary drive…");
                    var sInfo = await DriveSmart.GetInfoRefreshingAsync(textBoxlSaveBackupToSecondary.Text);
                    if (IsDisposed) return;
                    // Log the cached drive properties once.
                    DriveSmart.LogAllOnce();
                    prog.End(2, LoadStepState.Done,
                        "primary: " + (pInfo?.Verdict ?? "n/a") + "   ·   secondary: " + (sInfo?.Verdict ?? "n/a"));

                    // --- Step 4: icons for the two destinations
                    prog.Begin(3, null);
                    UpdateIconPrimary();
                    UpdateIconSecondary();

                    UpdateDestinationHealthButtons();
                    UpdateFreeSpaceLabels();
                    await prog.PumpAsync();
                    prog.End(3, LoadStepState.Done);
                },
                msg => VerboseLog.Log(msg, VerboseLog.LogLevel.Normal));
            // This runs after Run returns, so the progress handle no longer points at the closed
            // display.
            _loadProgress = null;

            VerboseLog.Log(
                $"Backup targets loaded. Primary='{textBoxlSaveBackupToPrimary.Text}' " +
                $"Secondary='{textBoxlSaveBackupToSecondary.Text}'",
                VerboseLog.LogLevel.Normal);

            ApplyTargetCheckboxStates();
            ValidateBackupTargets();
        }

        // Enable/disable browse + drive line + health buttons when the Primary/Secondary checkboxes toggle.
        private  void ApplyTargetCheckboxStates()
        {
            bool primaryOn = checkboxSaveBackupPrimaryTo.Checked;
            textBoxlSaveBackupToPrimary.Enabled = primaryOn;
            buttonBrowseForPrimaryBackupLocation.Enabled = primaryOn;
            buttonShowPrimaryDriveHealth.Enabled = primaryOn;
            labelDriveSpaceFreePrimary.Enabled = primaryOn;

            bool secondaryOn = checkBoxSaveBackupSecondaryTo.Checked;
            textBoxlSaveBackupToSecondary.Enabled = secondaryOn;
            buttonBrowseForSecondaryBackupLocation.Enabled = secondaryOn;
            buttonShowSecondaryDriveHealth.Enabled = secondaryOn;
            labelDriveSpaceFreeSecondary.Enabled = secondaryOn;

            // When secondary is on, its field is derived from the chosen folder + backup name; when off, it is cleared.
            string sDerived = secondaryOn ? ComposeDestination(_sSecondaryFolder, _sLastAppliedBackupName) : "";
            // The text is written only when it differs. Each write raises TextChanged, which
            // revalidates and refreshes the icon.
            if (!string.Equals(textBoxlSaveBackupToSecondary.Text, sDerived, StringComparison.Ordinal))
                textBoxlSaveBackupToSecondary.Text = sDerived;

            UpdateFreeSpaceLabels();
        }
        #region Target folder validation + drive space

        // Bytes the current selection needs, from its total in megabytes; 0 when there is no selection.
        private  long RequiredBackupBytes()
        {
            // TotalSizeMb is widened to long before multiplying, so large selections do not
            // overflow int. For example, 2048 MB becomes 2,147,483,648 bytes.
            if (Selection != null) return Selection.TotalSizeMb * 1024L * 1024L;
            return 0;
        }

        // Returns a human-readable problem with the destination, or null when it is fine.
        // sWhich is "Primary" / "Secondary" so the notice says which field to fix.
        private  string DescribeDestinationProblem(string sDest, string sWhich)
        {
            if (string.IsNullOrWhiteSpace(sDest))
                return "No " + sWhich + " backup location has been chosen. Click Browse to pick a folder.";

            // The backup name is checked first, then the destination path (can it be created?)
            if (!BackupPathValidator.IsBackupNameOK(textBoxBackupName.Text, out string sNameProblem))
                return sNameProblem;
            if (!BackupPathValidator.IsBackupPathOK(sDest, out string sDestProblem, true))
                return sDestProblem;

            // The destination is checked against the ticked sources before any drive lookups, so a
            // path inside a source is reported even when the drive is fine.
            string sSrcProblem = BackupPathValidator.CheckAgainstSources(sDest, GetTickedSourcePaths(), sWhich);
            if (sSrcProblem != null) return sSrcProblem;

            string sRoot;
            try { sRoot = Path.GetPathRoot(sDest); }
            catch (Exception ex) { VerboseLog.Log($"DescribeDestinationProblem GetPathRoot Exception ({sDest})." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); return "That path has no recognisable drive."; }

            if (string.IsNullOrEmpty(sRoot))
                return "That path has no recognisable drive.";

            if (sRoot.StartsWith(@"\\"))
            {
                // For a network path that does not exist yet, the destination counts as reachable
                // if its parent folder exists, since the backup folder can be created there.
                string sParent = Path.GetDirectoryName(sDest.TrimEnd('\\'));
                if (!Directory.Exists(sDest) && (sParent == null || !Directory.Exists(sParent)))
                    return "The network location is not reachable.";
                return null;
            }

            DriveInfo di = null;
            try { di = new DriveInfo(sRoot); }
            catch (Exception ex) { VerboseLog.Log($"DescribeDestinationProblem DriveInfo Exception ({sRoot})." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); }

            // DriveInfo threw during construction, and its exception is already logged. The user
            // sees a generic message.
            if (di == null) return "Drive " + sRoot + " could not be read (drive or WMI error).";

            try
            {
                if (!di.IsReady)
                    return "Drive " + sRoot.TrimEnd('\\') + " is not available or not ready.";

                long lRequired = RequiredBackupBytes();
                long lFree = di.AvailableFreeSpace;
                // A zero requirement, meaning no selection, never triggers the space warning.
                // Otherwise the whole selection must fit in this drive's own free space.
                if (lRequired > 0 && lFree < lRequired)
                {
                    return $"Drive {sRoot.TrimEnd('\\')} has only {FormatBytes(lFree)} free, " +
                           $"but the selected backup needs about {FormatBytes(lRequired)}. " +
                           "Choose a bigger drive or go Back and untick some items.";
                }
            }
            catch (Exception ex) { VerboseLog.Log($"DescribeDestinationProblem free-space Exception ({sRoot})." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                return "Drive " + sRoot.TrimEnd('\\') + " could not be queried for free space (drive or WMI error).";
            }

            return null;
        }

        // Validate Primary backup location (mandatory) and show a red warning under the drive info line.
        // Secondary is checked only when its checkbox is on - errors under secondary-drive info line alone.
        // Secondary-only problems return false (Next disabled) but do NOT change the Primary label.
        // Sets the Next button only while the Targets panel (1) is showing; the warning label is per destination.
        private  bool ValidateBackupTargets()
        {
            string sPrimaryProblem;
            string sSecondaryProblem = null;

            // An unticked Primary is itself an error, because a Primary location is mandatory.
            if (!checkboxSaveBackupPrimaryTo.Checked)
                sPrimaryProblem = "A Primary backup location is mandatory - tick \"Backup to a Primary backup Location\" and choose a folder.";
            else
                sPrimaryProblem = DescribeDestinationProblem(textBoxlSaveBackupToPrimary.Text.Trim(), "Primary");

            if (checkBoxSaveBackupSecondaryTo.Checked)
            {
                sSecondaryProblem = DescribeDestinationProblem(textBoxlSaveBackupToSecondary.Text.Trim(), "Secondary");
                // The "same location" check runs only after the Secondary path passes every other
                // check, so only one Secondary message shows at a time.
                if (sSecondaryProblem == null && BackupPathValidator.PathsAreSame(textBoxlSaveBackupToPrimary.Text.Trim(), textBoxlSaveBackupToSecondary.Text.Trim()))
                    sSecondaryProblem = "The Secondary location is the same as the Primary location. A second copy only protects you if it goes somewhere different - ideally an external drive.";
            }

            labelPrimaryWarning.Text = sPrimaryProblem ?? "";
            labelPrimaryWarning.Visible = sPrimaryProblem != null;

            labelSecondaryWarning.Text = sSecondaryProblem ?? "";
            labelSecondaryWarning.Visible = sSecondaryProblem != null;

            bool bOK = sPrimaryProblem == null && sSecondaryProblem == null;
            _targetsValid = bOK;
            // Only the Targets panel owns the Next button state. On other panels the result is
            // still stored in _targetsValid for later use.
            if (iSELECTED_WIZARD_PANEL == (int)WizardPanel.BackupTargets) buttonNext.Enabled = bOK;
            return bOK;
        }

        // Free space of each destination's drive, shown under its checkbox.
        // Secondary turned off: short explanation instead of a number.
        private  void UpdateFreeSpaceLabels()
        {
            labelDriveSpaceFreePrimary.Text = DescribeDriveSpace(
                textBoxlSaveBackupToPrimary.Text, "The internal drive with the most space will be selected automatically");
            labelDriveSpaceFreeSecondary.Text = !checkBoxSaveBackupSecondaryTo.Checked
                ? "Not in use - this backup will be saved to the Primary location only."
                : DescribeDriveSpace(textBoxlSaveBackupToSecondary.Text,
                    "The removable drive with the most free space will be selected automatically");
        }

        private  string DescribeDriveSpace(string sPath, string sFallback)
        {
            if (string.IsNullOrWhiteSpace(sPath)) return sFallback;
            try
            {
                string sRoot = Path.GetPathRoot(sPath);
                // Network and rootless paths fall back to the hint text, because DriveInfo cannot
                // describe them.
                if (string.IsNullOrEmpty(sRoot) || sRoot.StartsWith("\\")) return sFallback;
                DriveInfo di = new DriveInfo(sRoot);
                if (!di.IsReady) return sFallback;
                // The media kind is optional and is appended only when it is known.
                string sMedia = DriveMediaInfo.GetDriveMediaKind(sPath);
                return $"Drive {sRoot.TrimEnd('\\')} - {FormatBytes(di.AvailableFreeSpace)} free of {FormatBytes(di.TotalSize)}"
                       + (string.IsNullOrEmpty(sMedia) ? "" : "  ·  " + sMedia);
            }
            catch (Exception ex) { VerboseLog.Log($"DescribeDriveSpace Exception ({sPath})." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); return sFallback; }
        }

        private  void buttonBrowseForPrimaryBackupLocation_Click(object sender, EventArgs e)
            => BrowseForBackupLocation(true);

        private  void buttonBrowseForSecondaryBackupLocation_Click(object sender, EventArgs e)
            => BrowseForBackupLocation(false);
        #endregion
    }
}
