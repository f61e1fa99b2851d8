using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CreateBudgieBackupFile;

/// <summary>
/// Browse Primary/Secondary, secondary-drive offer and checkbox-driven target UI.
/// </summary>
public partial class FormMain : Form
{
    private void BrowseForBackupLocation(bool bPrimary)
    {
        string sWhich = bPrimary ? "Primary" : "Secondary";
        // This holds the OTHER destination's path box, which is the one compared against for the
        // "same location twice" check further down.
        TextBox otherDestinationBox = bPrimary ? textBoxlSaveBackupToSecondary : textBoxlSaveBackupToPrimary;

        using FolderBrowserDialog folderBrowserDialog = new()
        {
            Description = "Select where to save this " + sWhich + " backup",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };

        DriveInfo? driveTarget = bPrimary ? DriveSelector.GetPrimaryDriveWithMostFreeSpace() : DriveSelector.GetSecondaryDriveWithMostFreeSpace();

        // Check if any drives have been found
        if (driveTarget != null)
        {
            // Update the dialog box to open to the largest free drive
            folderBrowserDialog.InitialDirectory = driveTarget.Name;
        }

        if (folderBrowserDialog.ShowDialog(this) != DialogResult.OK) return;

        string sPicked = folderBrowserDialog.SelectedPath;

        // We're about to COMPOSE the chosen folder and the name into the real
        // destination path, so each is validated on its own first - once the two
        // are joined there is nothing left to catch "..", drive roots or reserved
        // device names riding in with the name.
        if (!BackupPathValidator.IsBackupNameOK(textBoxBackupName.Text, out string sBackupNameReason))
        {
            DialogLog.Show(
                this,
                sBackupNameReason,
                "Backup name needs attention",
                icon: MessageBoxIcon.Warning);
            textBoxBackupName.Focus();
            return;
        }

        // Fold the backup name in first, so that the path we check and store is
        // the path the backup will actually be written to - not a bare drive
        //chosen under the assumption that a folder of the same name lives there
        string sChosen = Path.Combine(sPicked, textBoxBackupName.Text.Trim());

        #region Validate the chosen location
        // requirePlainFolder is passed so the composed destination has to be an ordinary folder
        // path.
        if (!BackupPathValidator.IsBackupPathOK(sChosen, out string sPathReason, requirePlainFolder: true))
        {
            VerboseLog.WriteEventLog(
                "CreateBudgieBackupFile: " + sWhich + " backup location rejected - the path is not safe to use." + Environment.NewLine +
                "- Chosen: " + sChosen + Environment.NewLine +
                "- Reason: " + sPathReason,
                EventLogEntryType.Warning,
                47);

            DialogLog.Show(
                this,
                sPathReason,
                "Unsafe backup location",
                icon: MessageBoxIcon.Warning);
            return;
        }

        // The destination must not overlap a ticked backup source, or the next
        // run would copy the backup into itself.
        string? sSourceProblem = BackupPathValidator.CheckAgainstSources(
            sChosen, GetTickedSourcePaths(), sWhich);
        if (sSourceProblem != null)
        {
            VerboseLog.WriteEventLog(
                "CreateBudgieBackupFile: " + sWhich + " backup location rejected - it overlaps a ticked backup source." + Environment.NewLine +
                "- Chosen: " + sChosen + Environment.NewLine +
                "- Reason: " + sSourceProblem,
                EventLogEntryType.Warning,
                48);

            DialogLog.Show(
                this,
                sSourceProblem,
                "Backup would copy itself",
                icon: MessageBoxIcon.Warning);
            return;
        }

        // Finally, the two destinations must not be the same place.
        if (BackupPathValidator.PathsAreSame(sChosen, otherDestinationBox.Text))
        {
            DialogLog.Show(
                this,
                "That is the same location as the " + (bPrimary ? "SECONDARY" : "PRIMARY") +
                " backup:" + Environment.NewLine + Environment.NewLine +
                sChosen + Environment.NewLine + Environment.NewLine +
                "A secondary backup only protects you if it goes somewhere different (ideally another physical drive). " +
                "Please choose a different folder.",
                "Same location twice",
                icon: MessageBoxIcon.Warning);
            return;
        }
        #endregion

        string? root;
        try
        {
            // The drive and write checks below use the folder as picked, because the composed name
            // folder does not exist yet.
            root = Path.GetPathRoot(sPicked);
        }
        catch (Exception ex)
        {
            VerboseLog.Log("BrowseForBackupLocation GetPathRoot Exception (" + sPicked + ")." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
            root = null;
        }

        if (string.IsNullOrEmpty(root))
        {
            DialogLog.Show(this, "That path has no recognisable drive.", "Invalid location", icon: MessageBoxIcon.Warning);
            return;
        }

        // UNC root does not map to DriveInfo - test it directly
        if (root.StartsWith(@"\\"))
        {
            if (!Directory.Exists(sPicked))
            {
                DialogLog.Show(this, "The network location is not reachable.", "Invalid location", icon: MessageBoxIcon.Warning);
                return;
            }
        }
        else
        {
            DriveInfo? drive = null;
            try
            {
                drive = new DriveInfo(root);
            }
            catch (Exception ex)
            {
                VerboseLog.Log("BrowseForBackupLocation DriveInfo Exception (" + root + ")." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
            }

            // A drive that cannot be built, or is not ready, is rejected before anything is
            // written to it.
            if (drive == null || !drive.IsReady)
            {
                VerboseLog.WriteEventLog(
                    "CreateBudgieBackupFile: " + sWhich + " backup location rejected - the drive is unavailable or not ready." + Environment.NewLine +
                    "- Drive: " + root,
                    EventLogEntryType.Warning,
                    49);

                DialogLog.Show(this, "Drive " + root + " is not available or not ready.", "Invalid drive", icon: MessageBoxIcon.Warning);
                return;
            }
        }

        // Writability probe
        try
        {
            // A random file name avoids clashing with an existing file or a probe from another
            // run.
            string probe = Path.Combine(sPicked, ".budgie-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "budgie");
            // The probe is deleted only if IsDeletePathOK allows it. Any exception from the write
            // or the delete rejects the location.
            if (IsDeletePathOK(probe)) File.Delete(probe);
        }
        catch (Exception ex)
        {
            VerboseLog.Log(sWhich + " backup location is not writable." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
            VerboseLog.WriteEventLog(
                "CreateBudgieBackupFile: " + sWhich + " backup location rejected - the write probe failed." + Environment.NewLine +
                "- Folder: " + sPicked + Environment.NewLine + Environment.NewLine +
                "Trace: " + Environment.NewLine +
                ex.Message,
                EventLogEntryType.Error,
                50);
            DialogLog.Show(this, "That folder is not writable: " + ex.Message, "Cannot write", icon: MessageBoxIcon.Warning);
            return;
        }

        // The bare picked folder is stored, not the composed path. The name is added in
        // ApplyDestinationPaths, so renaming later does not nest names.
        if (bPrimary) _sPrimaryFolder = sPicked; else _sSecondaryFolder = sPicked;
        ApplyDestinationPaths();  // chosen folder + name -> path text box

        if (bPrimary)
        {
            UpdateIconPrimary();
            // The bare folder is saved as the default as well, for the same reason.
            BudgieSettings.WritePrimaryBackupFolderDefault(sPicked);
            VerboseLog.WriteEventLog(
                "CreateBudgieBackupFile: Primary Backup Location Set: " + sChosen.ToString(),
                EventLogEntryType.Information,
                19);
        }
        else
        {
            UpdateIconSecondary();
            BudgieSettings.WriteSecondaryBackupFolderDefault(sPicked);
            VerboseLog.WriteEventLog(
                "CreateBudgieBackupFile: Secondary Backup Location Set: " + sChosen.ToString(),
                EventLogEntryType.Information,
                20);
        }
        VerboseLog.Log(sWhich + " backup location set by Browse: " + sChosen, VerboseLog.LogLevel.Normal);

        // These run last because they read the path boxes that ApplyDestinationPaths has just
        // filled.
        UpdateDestinationHealthButtons();
        UpdateFreeSpaceLabels();
        ValidateBackupTargets();
    }
    private void buttonShowPrimaryDriveHealth_Click(object sender, EventArgs e)
    {
        ShowDriveHealthDialog(textBoxlSaveBackupToPrimary.Text, "Drive Health - Primary");
    }

    private void buttonShowSecondaryDriveHealth_Click(object sender, EventArgs e)
    {
        ShowDriveHealthDialog(textBoxlSaveBackupToSecondary.Text, "Drive Health - Secondary");
    }

    /// <summary>
    /// Shows the S.M.A.R.T. health report for the drive holding the given
    /// backup destination. A network path or an absent drive has no health.
    /// </summary>
    private async void ShowDriveHealthDialog(string path, string caption)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            DialogLog.Show(this, "No backup location has been chosen yet.", caption, icon: MessageBoxIcon.Information);
            return;
        }

        // Refreshed rather than cached: a health display has to be current.
        DriveSmartInfo? info = await DriveSmart.GetInfoRefreshingAsync(path);
        // The await gives the form a chance to close. Once it is disposed, no dialog may be
        // parented to it.
        if (IsDisposed) return;

        if (info == null)
        {
            DialogLog.Show(this,
                "No S.M.A.R.T. data is available for \"" + path + "\".\n\n" +
                "Network locations have no local disk, and some USB enclosures and " +
                "RAID controllers do not pass S.M.A.R.T. through.",
                caption,
                icon: MessageBoxIcon.Information);
            return;
        }

        // Only the verdicts "Healthy" and "Unknown" get their own icons. Any other verdict is
        // shown as a warning.
        MessageBoxIcon icon = info.Verdict == "Healthy" ? MessageBoxIcon.Information
            : info.Verdict == "Unknown" ? MessageBoxIcon.Question
            : MessageBoxIcon.Warning;

        DialogLog.Show(this, info.Report, caption, icon: icon);
    }

    /// <summary>
    /// Labels the Primary / Secondary drive-health buttons with the health
    /// glyph of the drive each destination path sits on.
    /// </summary>
    private async void UpdateDestinationHealthButtons()
    {
        DriveSmartInfo? priHealth = await DriveSmart.GetInfoRefreshingAsync(textBoxlSaveBackupToPrimary.Text);
        // This is checked after each await, because the form can close while either lookup is
        // still running.
        if (IsDisposed) return;
        DriveSmartInfo? secHealth = await DriveSmart.GetInfoRefreshingAsync(textBoxlSaveBackupToSecondary.Text);
        if (IsDisposed) return;

        // Only the Primary caption carries the "&" mnemonic, so Alt+S goes to that button.
        buttonShowPrimaryDriveHealth.Text = "&Show Drive Health" + (priHealth == null ? "" : " (" + DriveSmart.Glyph(priHealth.Verdict) + ")");
        // A null result, such as a network path or an empty box, leaves the caption without a
        // glyph.
        buttonShowSecondaryDriveHealth.Text = "Show Drive Health" + (secHealth == null ? "" : " (" + DriveSmart.Glyph(secHealth.Verdict) + ")");
    }

    /// <summary>Draws the drive icon that a backup destination path actually sits on.</summary>
    private void UpdateIconPrimary()
    {
        SetDestinationIcon(pictureBoxPrimaryIcon, textBoxlSaveBackupToPrimary.Text);
    }

    private void UpdateIconSecondary()
    {
        SetDestinationIcon(pictureBoxSecondaryIcon, textBoxlSaveBackupToSecondary.Text);
    }

    /// <summary>
    /// Paints the drive icon that a destination path sits on. The picture box's
    /// Tag remembers the path it was last painted from, because path text
    /// changes several times on every keystroke and each repaint is a shell
    /// call.
    /// </summary>
    private static void SetDestinationIcon(PictureBox box, string sPath)
    {
        string driveKey = NearestExistingPath(sPath) ?? "";

        // Painting is skipped when the resolved path matches the one last painted, ignoring case
        // as Windows paths do. An unresolvable path is keyed as "", so it is painted blank once
        // and then left alone.
        if (string.Equals(box.Tag as string, driveKey, StringComparison.OrdinalIgnoreCase))
            return;

        box.Tag = driveKey;

        Bitmap? icon = null;
        if (driveKey.Length > 0)
        {
            try { icon = DriveIconHelper.GetDriveIconLarge(driveKey); }
            catch (Exception ex)
            {
                VerboseLog.Log("SetDestinationIcon Exception (" + driveKey + ")." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
            }
        }

        // The old image is disposed only once it is detached from the box. It is skipped when it
        // is the same object, so the image on show is never disposed.
        Image? previous = box.Image;
        box.Image = icon;
        if (!ReferenceEquals(previous, icon)) previous?.Dispose();
        box.Invalidate();
    }

    /// <summary>
    /// Walks a path up to the nearest thing that exists on disk and returns it,
    /// or null when not even its root can be resolved. A backup to be written
    /// does not exist yet, and must still resolve to the drive it will live on.
    /// Testable without a window - threading stays out of these helpers.
    /// </summary>
    internal static string? NearestExistingPath(string? sPath)
    {
        if (string.IsNullOrWhiteSpace(sPath)) return null;

        try
        {
            string current = sPath.Trim();
            // The climb is capped at 64 levels so a path that never bottoms out cannot loop
            // forever.
            for (int i = 0; i < 64 && !string.IsNullOrEmpty(current); i++)
            {
                if (Path.Exists(current))
                    return current;

                // Trailing backslashes are trimmed first, otherwise GetDirectoryName("D:\a\")
                // would return "D:\a" and the loop would stand still for one step.
                string? parent = Path.GetDirectoryName(current.TrimEnd('\\'));

                // A drive root like "C:\" has no parent to climb to
                if (string.IsNullOrEmpty(parent) || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
                    break;

                current = parent;
            }
        }
        catch (Exception ex)
        {
            VerboseLog.Log("NearestExistingPath Exception (" + sPath + ")." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
        }

        // This is reached when nothing on the way up exists, when the cap is hit, or after an
        // exception.
        return null;
    }

    /// <summary>
    /// Keeps the composed paths and the verdict in step with the name as it is
    /// typed. Validation only - the paths themselves are composed once the name
    /// passes IsBackupNameOK, so a half-typed name never invents a destination.
    /// </summary>
    private void textBoxBackupName_TextChanged(object? sender, EventArgs e)
    {
        string sName = textBoxBackupName.Text.Trim();

        // While the name cannot possibly be used, leave the PREVIOUS paths on
        // screen rather than erasing them: the banner explains the problem.
        if (!BackupPathValidator.IsBackupNameOK(sName, out _))
        {
            ValidateBackupTargets();
            return;
        }

        // Nothing to do when the name did not change: the composed path does
        // not change either.
        if (string.Equals(sName, _sLastAppliedBackupName, StringComparison.Ordinal)) return;

        ApplyDestinationPaths();
        ValidateBackupTargets();
    }

    /// <summary>
    /// Composes both destinations into their path boxes: Chosen folder + Backup
    /// name. The Secondary box is filled only while Secondary is ticked, and
    /// left empty otherwise.
    ///
    /// Does nothing while the name is unusable, so a half-typed or hostile name
    /// can never become a destination.
    /// </summary>
    private void ApplyDestinationPaths()
    {
        string sName = textBoxBackupName.Text.Trim();

        // An unusable name must not compose a path either - the validator has
        // to have passed before a destination is built at all.
        if (!BackupPathValidator.IsBackupNameOK(sName, out _)) return;

        // The name is recorded before composing, so the TextChanged check can skip a repeat of the
        // same name.
        _sLastAppliedBackupName = sName;

        string sPrimaryPath = ComposeDestination(_sPrimaryFolder, sName);
        // The boxes are written only when their text differs, which avoids firing their
        // TextChanged handlers for nothing.
        if (!string.Equals(textBoxlSaveBackupToPrimary.Text, sPrimaryPath, StringComparison.Ordinal))
            textBoxlSaveBackupToPrimary.Text = sPrimaryPath;

        // An unticked Secondary always shows an empty box, even when a folder is remembered.
        string sSecondaryPath = checkBoxSaveBackupSecondaryTo.Checked
            ? ComposeDestination(_sSecondaryFolder, sName)
            : "";
        if (!string.Equals(textBoxlSaveBackupToSecondary.Text, sSecondaryPath, StringComparison.Ordinal))
            textBoxlSaveBackupToSecondary.Text = sSecondaryPath;
    }

    /// <summary>
    /// "folder" + "name" -> "folder\name". Empty when either part is missing, never
    /// a path Path.GetDirectoryName would read as only half there.
    /// Testable without a window - threading stays out of these helpers.
    /// </summary>
    internal static string ComposeDestination(string? sFolder, string? sName)
    {
        // A blank folder or blank name gives "" rather than a bare folder or bare name, which the
        // callers treat as "no destination".
        if (string.IsNullOrWhiteSpace(sFolder) || string.IsNullOrWhiteSpace(sName))
            return "";

        try
        {
            // Trailing backslashes are trimmed and exactly one is put back, so "D:\" and
            // "D:\Backups\\" both join cleanly. For example, "D:\" + "Budgie" gives "D:\Budgie".
            return Path.Combine(sFolder.Trim().TrimEnd('\\') + "\\", sName.Trim());
        }
        catch (Exception ex)
        {
            VerboseLog.Log("ComposeDestination Exception (" + sFolder + " + " + sName + ")." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
            return "";
        }
    }

    /// <summary>
    /// Offers a second drive when the Backup Targets panel opens, if none is already
    /// chosen and the offer has not been declined.
    /// </summary>
    private void OfferSecondaryDriveOnPanelLoad()
    {
        try
        {
            // No offer is made when a secondary is already ticked or a folder is known, so a
            // choice the user has made is never overridden.
            if (checkBoxSaveBackupSecondaryTo.Checked) return;
            if (!string.IsNullOrWhiteSpace(_sSecondaryFolder)) return;

            if (_secondaryPromptDeclined) return;

            // The pending paint messages are pumped so the panel shows behind the modal prompt
            // rather than a blank area.
            Application.DoEvents();   // let the panel paint first

            OfferSecondaryDrive();
        }
        catch (Exception ex)
        {
            VerboseLog.Log("OfferSecondaryDriveOnPanelLoad Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
        }
    }

    /// <summary>
    /// Asks the user to plug a drive in, watches for the one that appears, and then
    /// confirms it before it is used. The confirmation is the whole point: a USB
    /// stick, camera, phone or portable drive would all reasonably ring the same
    /// "new volume" bell, and copying to one of those is not what they asked for.
    /// </summary>
    private void OfferSecondaryDrive()
    {
        string preamble = "";

        // There are three attempts at most. Each one after the first carries a preamble explaining
        // why the last attempt found nothing.
        for (int attempt = 1; attempt <= SecondaryDrivePrompt.MaxPlugInAttempts; attempt++)
        {
            // Taken BEFORE the prompt, not after it has been answered: a drive that is
            // plugged in while this dialog is still on screen has to count as new
            List<DriveSnapshotEntry> before = SecondaryDrivePrompt.Snapshot();

            if (!AskToPlugInSecondaryDrive(preamble, attempt))
            {
                DeclineSecondaryDrive(exhausted: false);
                return;
            }

            // The second snapshot is taken only after the user confirms, and Decide compares it
            // with the baseline to find which drives are new.
            SecondaryDriveDecision decision = SecondaryDrivePrompt.Decide(before, SecondaryDrivePrompt.Snapshot());

            // Any other choice, such as none found, gives "" and falls through to the retry
            // message.
            string chosenDrive = decision.Choice switch
            {
                SecondaryDriveChoice.UseOne   => decision.Drive,
                SecondaryDriveChoice.AskWhich => AskWhichSecondaryDrive(decision.Candidates),
                _                             => ""
            };

            if (chosenDrive.Length > 0)
            {
                UseSecondaryDrive(chosenDrive);
                return;
            }

            // Nothing was picked. Say which of the two it was, because telling someone
            // "no drive was detected" when one had just arrived and wasn't ready is a lie
            preamble = decision.SawDriveThatIsNotReady
                ? "A drive appeared, but Windows has not finished preparing it yet - it may still " +
                  "be starting up, or locked by BitLocker and waiting for its password." + "\n\n" +
                  "Give it a few seconds, unlock it if it asks, then try again." + "\n\n"
                : "No new drive was detected." + "\n\n" +
                  "Check the cable and that the drive has powered up, then try again." + "\n\n";
        }

        // This is reached only after three attempts with no drive chosen. The exhausted flag makes
        // the user see the closing notice.
        DeclineSecondaryDrive(exhausted: true);
    }

    /// <summary>
    /// Tells the user to plug a drive in for the second copy, and returns true once
    /// they say they have. Named after the drive rather than after BitLocker:
    /// BitLocker is only one reason a freshly attached drive might not be reachable yet.
    /// </summary>
    private bool AskToPlugInSecondaryDrive(string sPreamble, int iAttempt)
    {
        TaskDialogButton btnDecline = new("Do not back up to a secondary drive", enabled: true, allowCloseDialog: true);
        TaskDialogButton btnPlugged = new("I've plugged a drive in and can see it is explorer", enabled: true, allowCloseDialog: true);

        TaskDialogPage page = new()
        {
            Caption  = "No Secondary Backup Drive",
            Heading  = "There is no external drive plugged in for the second copy",
            Icon     = TaskDialogIcon.Information,
            Text     = sPreamble +
                       "A second copy on an external drive is what protects your backup when the " +
                       "computer itself is lost, stolen or fails. It is optional, and the backup " +
                       "will still run without it - the primary copy is unaffected either way." + "\n\n" +
                       "PLUG AN EXTERNAL DRIVE IN NOW and then click \"I've plugged a drive in\" " +
                       "below and wait until it is visible in Windows Explorer. Budgie Backup will " +
                       "spot the drive that just appeared and use it as the secondary destination, " +
                       "with the same backup-name folder as the primary copy." + "\n\n" +
                       "Or carry on without one. You can add a secondary drive later on this screen: " +
                       "tick \"Backup to a Secondary backup Location\" and then use \"Choose Secondary " +
                       "Backup Location\".",
            SizeToContent = true,
            AllowCancel   = true,

            Buttons       = { btnPlugged, btnDecline },
            DefaultButton = btnDecline,

            Footnote      = iAttempt > 1
                ? new TaskDialogFootnote($"Attempt {iAttempt} of 3.")
                : null
        };

        // Only the "plugged in" button counts as yes. Decline, Cancel, or closing the dialog all
        // return false.
        return DialogLog.ShowTaskDialog(this, page) == btnPlugged;
    }

    /// <summary>
    /// Several new drives appeared - which one is for the backup? Never guessed:
    /// the user is shown what each drive holds and how big it is, and can still
    /// decline outright from here.
    /// </summary>
    private string AskWhichSecondaryDrive(System.Collections.Generic.IReadOnlyList<string> listCandidates)
    {
        // A null or empty candidate list gives "", which the caller treats the same as nothing
        // picked.
        if (listCandidates == null || listCandidates.Count == 0) return "";

        TaskDialogButton btnDecline = new("Don't back up to a secondary drive", enabled: true, allowCloseDialog: true);

        TaskDialogPage page = new()
        {
            Caption  = "Which Drive?",
            Heading  = "More than one drive appeared - which one is for the backup?",
            Icon     = TaskDialogIcon.Information,
            Text     = "These drives were not there a moment ago. Pick the one you just " +
                       "plugged in and want the second copy to go to.",
            SizeToContent = true,
            AllowCancel   = true,

            Buttons       = { btnDecline },
            DefaultButton = btnDecline
        };

        // One button per drive. Capped defensively: a real second drive arrives alone,
        // and a page full of buttons would be its own way of being wrong
        Dictionary<TaskDialogButton, string> byButton = new();
        const int iMAX_CHOICES = SecondaryDrivePrompt.MaxDriveButtons;

        // At most six drive buttons are added, and any candidates past the sixth are not offered.
        for (int i = 0; i < listCandidates.Count && i < iMAX_CHOICES; i++)
        {
            string sDrive = listCandidates[i];
            TaskDialogButton btn = new(DescribeDriveForButton(sDrive), enabled: true, allowCloseDialog: true);
            page.Buttons.Add(btn);
            byButton[btn] = sDrive;
        }

        TaskDialogButton clicked = DialogLog.ShowTaskDialog(this, page);

        // The clicked button is matched by reference. The decline button, Cancel, or closing the
        // dialog match no entry and give "".
        foreach (var pair in byButton)
            if (ReferenceEquals(clicked, pair.Key)) return pair.Value;

        return "";
    }

    /// <summary>
    /// Small drive label for its choice button - "E:\  -  Backup Drive (512.3 GB free)".
    /// The button shows user-writable data, never the device path or serial.
    /// </summary>
    private static string DescribeDriveForButton(string sDrive)
    {
        try
        {
            DriveInfo info = new(sDrive);
            string sLabel = "";
            // Reading the volume label can throw on its own, so a failure there leaves the label
            // blank instead of losing the free-space text.
            try { sLabel = info.VolumeLabel ?? ""; } catch { }

            string sFree = SearchLogic.FormatBytes(info.TotalFreeSpace) + " free";

            return sLabel.Length > 0
                ? $"{info.Name}  -  {sLabel} ({sFree})"
                : $"{info.Name}  -  {sFree}";
        }
        catch (Exception ex)
        {
            VerboseLog.Log("DescribeDriveForButton (" + sDrive + ") Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
            // On any failure the bare drive string is shown, so the button still has a caption.
            return sDrive;
        }
    }

    /// <summary>Adopts the confirmed drive as the secondary destination.</summary>
    private void UseSecondaryDrive(string sDrive)
    {
        SecondaryFieldState next = SecondaryDrivePrompt.Apply(SecondaryDriveChoice.UseOne, sDrive);
        // If Apply does not tick the field, the drive is treated as declined rather than
        // half-adopted.
        if (!next.Ticked) { DeclineSecondaryDrive(exhausted: false); return; }

        _sSecondaryFolder = next.Folder;
        // Accepting a drive clears an earlier decline, so the offer state matches what is now on
        // screen.
        _secondaryPromptDeclined = false;

        // Any edit of the name in between must not leave this folder orphaned
        if (checkBoxSaveBackupSecondaryTo.Checked)
            ApplyTargetCheckboxStates();
        else
            checkBoxSaveBackupSecondaryTo.Checked = true;

        UpdateDestinationHealthButtons();
        ValidateBackupTargets();

        VerboseLog.Log(
            $" - Secondary drive plugged in mid-wizard and accepted: folder='{_sSecondaryFolder}' " +
            $"path='{textBoxlSaveBackupToSecondary.Text}' valid={_targetsValid}.",
            VerboseLog.LogLevel.Normal);
    }

    /// <summary>
    /// The user gave up waiting, or chose not to back up to a second drive.
    /// Applies the "no secondary drive" state and stops the offer being made again.
    ///
    /// "Exhausted" is the case that may warrant telling the user a second copy was
    /// attempted and then abandoned - an explicit choice ("don't back up to a
    /// secondary drive" / Cancel) is never nagged.
    /// </summary>
    private void DeclineSecondaryDrive(bool exhausted)
    {
        SecondaryFieldState next = SecondaryDrivePrompt.Apply(SecondaryDriveChoice.NoneFound, null);

        // Setting this flag stops OfferSecondaryDriveOnPanelLoad from asking again.
        _secondaryPromptDeclined = true;

        // The same rule holds here: change the box only if it differs, otherwise reapply the
        // states by hand so the path boxes still match.
        if (checkBoxSaveBackupSecondaryTo.Checked != next.Ticked)
            checkBoxSaveBackupSecondaryTo.Checked = next.Ticked;
        else
            ApplyTargetCheckboxStates();

        ValidateBackupTargets();

        VerboseLog.Log(exhausted
            ? " - No secondary drive after 3 attempts; carrying on without one."
            : " - User chose not to back up to a secondary drive.",
            VerboseLog.LogLevel.Normal);

        if (exhausted)
        {
            TaskDialogPage page = new()
            {
                Caption  = "No Secondary Backup Drive",
                Heading  = "Carrying on without a second copy",
                Icon     = TaskDialogIcon.Information,
                Text     = "No usable drive turned up, so the backup will make the primary copy only." + "\n\n" +
                           "To add one later on this screen: tick \"Backup to a Secondary backup Location\", " +
                           "then use \"Choose Secondary Backup Location\".",
                SizeToContent = true,
                AllowCancel   = true,
                Buttons       = { TaskDialogButton.OK }
            };

            DialogLog.ShowTaskDialog(this, page);
        }
    }

    /// <summary>
    /// Captures the realised target values that make up the backup selection into
    /// <see cref="Selection"/>.
    /// Raw values only - names, paths, drive. Nothing derived.
    /// </summary>
    private void CaptureBackupTargetsIntoSelection()
    {
        // The selection is created on first use. Later calls overwrite its fields in place.
        if (Selection == null)
            Selection = new BackupSelection();

        Selection.BackupName = textBoxBackupName.Text.Trim();
        Selection.BackupToPrimary = checkboxSaveBackupPrimaryTo.Checked;
        Selection.BackupToSecondary = checkBoxSaveBackupSecondaryTo.Checked;

        // Each destination is stored only when ticked: this object must not
        // carry a destination as though it applies.
        Selection.SaveToPrimary = checkboxSaveBackupPrimaryTo.Checked
            ? textBoxlSaveBackupToPrimary.Text.Trim().TrimEnd('\\')
            : "";
        Selection.SaveToSecondary = checkBoxSaveBackupSecondaryTo.Checked
            ? textBoxlSaveBackupToSecondary.Text.Trim().TrimEnd('\\')
            : "";

        // SaveTo mirrors the primary destination, and it is "" when Primary is unticked.
        Selection.SaveTo = Selection.SaveToPrimary;

        VerboseLog.Log(
            $" - Backup targets captured: name='{Selection.BackupName}' " +
            $"primary='{Selection.SaveToPrimary}' secondary='{Selection.SaveToSecondary}' " +
            $"(primary={Selection.BackupToPrimary}, secondary={Selection.BackupToSecondary}).",
            VerboseLog.LogLevel.Normal);
    }

    /// <summary>
    /// The backup selection built by the wizard.
    /// </summary>
    public BackupSelection Selection { get; private set; } = null!;
    /// <summary>
    /// The per-target working copies of the backup selection.
    /// </summary>
    public BackupSelectionsWiz Selections { get; private set; } = null!;

    private System.Windows.Forms.CheckBox[] BackupCheckBoxes()
    {
        // These are the backup source checkboxes. A new source needs adding here for code that
        // walks this list to see it.
        return new[]
        {
            checkBoxFilesDesktop, checkBoxFilesDocuments, checkBoxFilesDownloads,
            checkBoxFilesMusic, checkBoxFilesPictures, checkBoxFilesVideos,
            checkBoxAppData, checkBoxAppDataLocal2, checkBoxRoaming, checkBoxLocalLow,
            checkBoxBrowserEdge, checkBoxBrowserChrome, checkBoxBrowserFirefox,
            checkBoxBrowserOpera, checkBowserBrave,
            checkBoxEmailOutlook, checkBoxMozillaThunbderbird, checkBoxCloudStorageOneDrive,
            checkBoxCloudStorageDropBox, checkBoxWindowsStartMenu
        };
    }
}
