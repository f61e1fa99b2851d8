using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CreateBudgieBackupFile
{
    public partial class FormMain : Form
    {

        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancel and stop the background size scans and folder watchers first, before the
            // close can be refused below; a refused close leaves them stopped.
            _sizeCts?.Cancel();
            StopSimpleSizeScan();
            DisposeFolderWatchers();
            // Only a close started by the user is gated by the disclaimer countdown; closes from
            // Windows shutdown, the task manager or Application.Exit pass straight through.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // While the countdown runs the close is refused and the form stays open; the
                // background work stopped above is not restarted here.
                if (!bTimerDoneCanClose)
                {
                    VerboseLog.WriteEventLog("CreateBudgieBackupFile: Window close refused - the disclaimer countdown has not finished.",System.Diagnostics.EventLogEntryType.Information,eventID: 36);
                    e.Cancel = true;
                    return;
                }
                else
                {
                    //
                    // Tell them they have chosen not to agree and the program will exit.
                    //
                    VerboseLog.WriteEventLog("CreateBudgieBackupFile: User closed the window without accepting the disclaimer - application exiting.",System.Diagnostics.EventLogEntryType.Information,eventID: 37);
                    // The close is not cancelled after this message, so the form goes on to close
                    // once it is dismissed.
                    DialogLog.Show(
                        "You have chosen to skip agreeing with the disclaimer. "
                        + "The application will now exit.",
                        "Disclaimer Skipped",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    
                }
            }
        }

        private void buttonDisclaimerDisagree_Click(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Checks the two backup tools in turn, Backblaze then Acronis, setting a running label, a
        /// certificate label and, when the signature checks out, a button to view the certificate.
        /// </summary>
        private void PanelBuildDisclaimerUI()
        {
            VerboseLog.Log(new string('=', 200), VerboseLog.LogLevel.Divider);
            VerboseLog.Log($"Opening the Disclaimer Form.", VerboseLog.LogLevel.Normal);

            // Backblaze: falls back to the default install path when the path cannot be resolved.
            string backblazeExe = ProductPathResolver.ResolveBackblaze() ?? string.Empty;
            // An unresolved path falls back to the default install location, so the process name
            // below is always the one from that default path rather than empty.
            if (string.IsNullOrWhiteSpace(backblazeExe))
            {
                backblazeExe = @"C:\Program Files (x86)\Backblaze\bzbui.exe";
            }
            // Process.ProcessName carries no ".exe", so the file name is compared without its
            // extension, ignoring case.
            string justthebackblazeexename = Path.GetFileNameWithoutExtension(backblazeExe) ?? string.Empty;
            bool isBackBlazeRunning = false;
            // Process enumeration can throw; on failure the tool is reported as not running rather
            // than stopping the form.
            try
            {
                isBackBlazeRunning = Process.GetProcesses().Any(p => string.Equals(p.ProcessName, justthebackblazeexename, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                VerboseLog.Log($"Error enumerating processes: {ex.Message}", VerboseLog.LogLevel.High);
            }

            if (isBackBlazeRunning)
            {
                this.labelBackBlaseRunning.Text = "BACKBLAZE PROCESS DETECTED";
                this.labelBackBlaseRunning.ForeColor = System.Drawing.Color.Green;
            }
            else
            {
                this.labelBackBlaseRunning.Text = "BACKBLAZE PROCESS NOT DETECTED (RISKY)";
                this.labelBackBlaseRunning.ForeColor = System.Drawing.Color.Red;
            }

            //
            // Get the Backblaze Certificate
            //
            if (isBackBlazeRunning)
            {
                // The signature is checked only while the process is running; a tool that is
                // installed but stopped shows the "not detected" text and no certificate details.
                var bzinfo = AuthenticodeVerifier.Verify(backblazeExe, extractSignerEmail: false);

                // An error from the verifier is reported first, ahead of the unsigned case.
                if (bzinfo.Error != null)
                {
                    this.labelBackBlaseRunningCert.Text = $"Error getting BackBlaze cert: { bzinfo.Error.ToString() }";
                    this.labelBackBlaseRunningCert.ForeColor = System.Drawing.Color.Red;
                }
                else if (!bzinfo.IsSigned)
                {
                    this.labelBackBlaseRunningCert.Text = $"The Backblaze EXE is not signed";
                    this.labelBackBlaseRunningCert.ForeColor = System.Drawing.Color.Red;
                }
                else
                {
                    this.labelBackBlaseRunningCert.Text =
                        $"Application is signed by {bzinfo.SignerName}, " +
                        $"Chain Valid: {bzinfo.IsChainValid}, " +
                        $"Authentic: {bzinfo.IsAuthentic}, " +
                        $"Algorithm: {bzinfo.DigestAlgorithm}, " +
                        $"Signing Certificate Expiry: {bzinfo.CertificateValidToUtc}";
                    this.labelBackBlaseRunningCert.ForeColor = System.Drawing.Color.Green;
                    // Only a signed executable stores a path for the view button; an error or
                    // unsigned file leaves the button as it was and the path unset.
                    this._backblazeVerifiedExePath = bzinfo.FilePath;

                    // Enable and pop up the button to show the certificate
                    this.buttonShowBackblazeCert.Visible = true;
                    this.buttonShowBackblazeCert.Enabled = true;
                    // Only name the executable on the button - no path - so the button stays on one line
                    this.buttonShowBackblazeCert.Text = "View " + Path.GetFileName(backblazeExe) + " certificate";
                }
            }
            else
            {
                
                this.labelBackBlaseRunningCert.Text = "Without Backblaze you will not have automated unlimited cloud backups for your data files.";
                this.labelBackBlaseRunningCert.ForeColor = Color.Red;
            }
            VerboseLog.Log($"- Backblaze: {this.labelBackBlaseRunning.Text.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"- Backblaze Executable: {backblazeExe.ToString()}", VerboseLog.LogLevel.Normal);

            // Acronis TI: falls back to the default install path when the path cannot be resolved.
            string acronisExe = ProductPathResolver.ResolveAcronis() ?? string.Empty;
            // Same fallback rule as Backblaze: an empty or blank resolved path is replaced with
            // the default install location.
            if (string.IsNullOrWhiteSpace(acronisExe))
            {
                acronisExe = @"C:\Program Files (x86)\Acronis\TrueImageHome\TrueImageMonitor.exe";
            }
            string justtheacronisexename = Path.GetFileNameWithoutExtension(acronisExe) ?? string.Empty;
            bool isAcroannisRunning = false;
            try
            {
                // Same enumeration as for Backblaze, repeated once more for this process name.
                isAcroannisRunning = Process.GetProcesses().Any(p => string.Equals(p.ProcessName, justtheacronisexename, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                VerboseLog.Log($"Error enumerating processes: {ex.Message}", VerboseLog.LogLevel.High);
            }

            if (isAcroannisRunning)
            {
                this.labelAcronisRunning.Text = "ACRONIS PROCESS DETECTED";
                this.labelAcronisRunning.ForeColor = System.Drawing.Color.Green;
            }
            else
            {
                this.labelAcronisRunning.Text = "ACRONIS PROCESS NOT DETECTED (RISKY) ";
                this.labelAcronisRunning.ForeColor = System.Drawing.Color.Red;
            }

            //
            // Get the Acronis Certificate
            //
            if (isAcroannisRunning)
            {
                var atiinfo = AuthenticodeVerifier.Verify(acronisExe, extractSignerEmail: false);

                if (atiinfo.Error != null)
                {
                    this.labelAcronisRunningCert.Text = $"Error getting Acronis cert: {atiinfo.Error.ToString()}";
                    this.labelAcronisRunningCert.ForeColor = System.Drawing.Color.Red;
                }
                else if (!atiinfo.IsSigned)
                {
                    this.labelAcronisRunningCert.Text = $"The Acronis EXE is not signed";
                    this.labelAcronisRunningCert.ForeColor = System.Drawing.Color.Red;
                }
                else
                {
                    this.labelAcronisRunningCert.Text = 
                        $"Application is signed by {atiinfo.SignerName}, " +
                        $"Chain Valid: {atiinfo.IsChainValid}, " + 
                        $"Authentic: {atiinfo.IsAuthentic}, " +
                        $"Algorithm: {atiinfo.DigestAlgorithm}, " + 
                        $"Signing Certificate Expiry: {atiinfo.CertificateValidToUtc}";
                    this.labelAcronisRunningCert.ForeColor = System.Drawing.Color.Green;

                    // Store the verified executable path so the button
                    // can display this information
                    this._acronisVerifiedExePath = atiinfo.FilePath;

                    // Enable and pop up the button to show the certificate
                    this.buttonShowAcronisCert.Visible = true;
                    this.buttonShowAcronisCert.Enabled = true;
                    // Only name the executable on the button - no path - so the button stays on one line
                    this.buttonShowAcronisCert.Text = "View " + Path.GetFileName(acronisExe) + " certificate";
                }
            }
            else 
            {
                this.labelAcronisRunningCert.Text = $"Without Acronis True Image installed you will not have automated backups of your Windows partition";
                this.labelAcronisRunningCert.ForeColor = Color.Red;
            }
            VerboseLog.Log($"- Acronis True Image: {this.labelAcronisRunning.Text.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"- Acronis Executable: {acronisExe.ToString()}", VerboseLog.LogLevel.Normal);
        }
        
        /// <summary>
        /// The large header icon for the destination whose location is saved in sDestination.
        ///
        /// The icon shows the drive the saved path sits on, falling back to the drive with the most
        /// free space only when there is no saved drive at all.
        /// </summary>
        private static System.Drawing.Bitmap FooterDriveIcon(string sDestination, bool bPrimary)
        {
            string sDriveRoot = "";
            try
            {
                // Path.GetPathRoot handles a bare drive ("C:"), a drive root ("D:\") and a full folder path.
                if (!string.IsNullOrWhiteSpace(sDestination))
                {
                    // Trim first so surrounding whitespace in a saved setting does not change the
                    // root; Path.GetPathRoot can throw on malformed input, which the catch below
                    // turns into a blank root.
                    sDriveRoot = Path.GetPathRoot(sDestination.Trim()) ?? "";
                }
            }
            catch (Exception ex)
            {
                VerboseLog.Log(
                    "FooterDriveIcon: could not read the root of '" + sDestination + "'." + Environment.NewLine
                    + "Error details:" + Environment.NewLine
                    + ex.Message,
                    VerboseLog.LogLevel.High);
                sDriveRoot = "";
            }

            // The most-free-space fallback applies only when the saved value yields no root, so a
            // saved drive that is currently unplugged still shows its own drive letter.
            if (string.IsNullOrWhiteSpace(sDriveRoot))
            {
                // No usable path/drive saved - fall back to the drive with the most free space.
                System.IO.DriveInfo di = bPrimary
                    ? DriveSelector.GetPrimaryDriveWithMostFreeSpace()
                    : DriveSelector.GetSecondaryDriveWithMostFreeSpace();
                // A null from the selector, when no drive qualifies, leaves the root blank and
                // leads to the null return below.
                sDriveRoot = di != null ? di.Name : "";
            }

            if (string.IsNullOrWhiteSpace(sDriveRoot))
            {
                VerboseLog.Log(
                    "    - " + (bPrimary ? "Primary" : "Secondary") + " destination icon: no drive to show (leaving it blank).",
                    VerboseLog.LogLevel.High);
                return null;
            }

            return DriveIconHelper.GetDriveIconLarge(sDriveRoot);
        }

        /// <summary>
        /// Sets default ticks only until the user has changed the checkboxes, then always refreshes
        /// the icons, re-applies the installed-app ticks and enabled states under the same flag,
        /// logs the start state and starts size scanning.
        /// </summary>
        private void PanelBuildSimpleBackupSelectionUI()
        {

            // The defaults here are set once more in the installed-app pass further down, which
            // also disables boxes for apps that are not installed; that later pass decides the
            // final state. The ticks set here and there are not the user's.
            bSETTING_DEFAULT_CHECKBOXES = true;
            if (!bUSER_HAS_SET_CHECKBOXES)
            {
                //
                // Sets the Checkbox Options that we like
                //
                this.checkBoxFilesDesktop.Checked = true;
                this.checkBoxFilesDocuments.Checked = true;
                this.checkBoxFilesDownloads.Checked = false;
                this.checkBoxFilesMusic.Checked = false;
                this.checkBoxFilesPictures.Checked = false;
                this.checkBoxFilesVideos.Checked = false;

                this.checkBoxAppData.Checked = true;
                this.checkBoxAppDataLocal2.Checked = true;
                this.checkBoxRoaming.Checked = true;
                this.checkBoxLocalLow.Checked = false;
                
                //
                // Browsers
                // see if the Edge Install Path Exists
                //
                if (InstalledApps.IsEdgeInstalled())
                {
                    //
                    // Microsoft Edge is installed and so lets check it
                    // in the checkboxes
                    //
                    this.checkBoxBrowserEdge.Checked = true;

                }
                else
                {
                    //
                    // Microsoft Edge is not installed and so lets uncheck it
                    // in the checkboxes
                    //
                    this.checkBoxBrowserEdge.Checked = false;
                }

                //
                // Chrome
                // see if the Chrome Install Path Exists
                //
                if (InstalledApps.IsChromeInstalled())
                {
                    //
                    // Google Chrome is installed and so lets check it
                    // in the checkboxes
                    //
                    this.checkBoxBrowserChrome.Checked = true;

                }
                else
                {
                    // This branch ticks Chrome even when it is not installed, but the
                    // installed-app pass below, under the same flag, unticks and disables it.
                    this.checkBoxBrowserChrome.Checked = true; // CCleaner does not cause this bug so for chrome
                                                               // it does not need hidden by default anymore
                }

                //
                // Firefox
                // see if the Firefox Install Path Exists
                //
                if (InstalledApps.IsFirefoxInstalled())
                {
                    //
                    // Mozilla Firefox is installed and so lets check it
                    // in the checkboxes
                    //
                    this.checkBoxBrowserFirefox.Checked = true;

                }
                else
                {
                    // As with Chrome, the later pass unticks and disables Firefox when it is not
                    // installed.
                    this.checkBoxBrowserFirefox.Checked = true; // CCleaner does not cause this bug so for Firefox
                                                                // it does not need hidden by default anymore
                }

                //
                // Opera
                // see if the Opera Install Path Exists
                //
                if (InstalledApps.IsOperaInstalled())
                {
                    //
                    // Opera is installed and so lets check it
                    // in the checkboxes
                    //
                    this.checkBoxBrowserOpera.Checked = true;

                }
                else
                {
                    // As with Chrome, the later pass unticks and disables Opera when it is not
                    // installed.
                    this.checkBoxBrowserOpera.Checked = true; // CCleaner does not cause this bug so for Opera
                                                              // it does not need hidden by default anymore
                }

                //
                // Brave
                // see if the Brave Install Path Exists
                //
                if (InstalledApps.IsBraveInstalled())
                {
                    //
                    // Brave is installed and so lets check it
                    // in the checkboxes
                    this.checkBowserBrave.Checked = true;

                }
                else
                {
                    //
                    // Brave is not installed and so lets uncheck it
                    // in the checkboxes
                    //
                    this.checkBowserBrave.Checked = false;
                }

                //
                // Outlook
                //
                // see if Microsoft Outlook Exists
                //
                if (InstalledApps.IsMicrosoftOutlookInstalled())
                {
                    //
                    // Microsoft Outlook is installed and so lets check it
                    // in the checkboxes
                    //
                    this.checkBoxEmailOutlook.Checked = true;
                }
                else
                {
                    //
                    // Microsoft Outlook is not installed and so lets uncheck it
                    // in the checkboxes
                    //
                    this.checkBoxEmailOutlook.Checked = false;
                }

                //
                // Thunderbird
                //
                // see if Mozilla Thunderbird Exists
                //
                if (InstalledApps.IsMozillaThunderbirdInstalled())
                {
                    //
                    // Mozilla Thunderbird is installed and so lets check it
                    // in the checkboxes
                    //
                    this.checkBoxMozillaThunbderbird.Checked = true;
                }
                else
                {
                    //
                    // Mozilla Thunderbird is not installed and so lets uncheck it
                    // in the checkboxes
                    //
                    this.checkBoxMozillaThunbderbird.Checked = false;
                }

                //
                // OneDrive
                //
                // see if Microsoft OneDrive Exists
                //
                if (InstalledApps.IsMicrosoftOneDriveInstalled())
                {
                    //
                    // Microsoft OneDrive is installed and so lets check it
                    // in the checkboxes
                    //
                    this.checkBoxCloudStorageOneDrive.Checked = true;
                }
                else
                {
                    //
                    // Microsoft OneDrive is not installed and so lets uncheck it
                    // in the checkboxes
                    //
                    this.checkBoxCloudStorageOneDrive.Checked = false;
                }

                //
                // Dropbox
                //
                // see if Dropbox Exists
                //
                if (InstalledApps.IsDropboxInstalled())
                {
                    //
                    // Dropbox is installed and so lets check it
                    // in the checkboxes
                    //
                    this.checkBoxCloudStorageDropBox.Checked = true;
                }
                else
                {
                    //
                    // Dropbox is not installed and so lets uncheck it
                    // in the checkboxes
                    //
                    this.checkBoxCloudStorageDropBox.Checked = false;
                }


                //
                // Miscellaneous Menu
                //

                //
                // These items are checked by default
                //
                this.checkBoxWindowsStartMenu.Checked = true;
            }

            //
            // Image Images and Icons
            //
            VerboseLog.Log("  - Getting Icons", VerboseLog.LogLevel.High );

            // Personal Folders
            VerboseLog.Log("    - Personal Folder Icons", VerboseLog.LogLevel.High );
            pictureBoxPersonalDesktop.Image = DriveIconHelper.GetDriveIconSmall(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            pictureBoxPersonalDocuments.Image = DriveIconHelper.GetDriveIconSmall(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            pictureBoxPersonalDownloads.Image = DriveIconHelper.GetDriveIconSmall(KnownFolders.GetDownloadsPath());
            pictureBoxPersonalMusic.Image = DriveIconHelper.GetDriveIconSmall(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
            pictureBoxPersonalPictuers.Image = DriveIconHelper.GetDriveIconSmall(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            pictureBoxPersonalVideos.Image = DriveIconHelper.GetDriveIconSmall(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));

            // App Data
            VerboseLog.Log("    - App Data Icons", VerboseLog.LogLevel.High );
            pictureBoxAppData.Image = DriveIconHelper.GetDriveIconSmall(KnownLocations.AppDataRoot);
            pictureBoxAppDataLocal.Image = DriveIconHelper.GetDriveIconSmall(KnownLocations.AppDataLocal);
            pictureBoxAppDataRoaming.Image = DriveIconHelper.GetDriveIconSmall(KnownLocations.AppDataRoaming);
            pictureBoxAppDataLocalLow.Image = DriveIconHelper.GetDriveIconSmall(KnownLocations.AppDataLocalLow);

            // Browsers
            VerboseLog.Log("    - Browser Icons", VerboseLog.LogLevel.High );
            // The browser, mail and cloud icons take a path from EXELocator and use the large
            // icon, while folder rows use the small one.
            pictureBoxBrowserEdge.Image = DriveIconHelper.GetDriveIconLarge(EXELocator.GetAppPath("msedge", true));
            pictureBoxBrowserChrome.Image = DriveIconHelper.GetDriveIconLarge(EXELocator.GetAppPath("chrome", true));
            pictureBoxBrowserFirefox.Image = DriveIconHelper.GetDriveIconLarge(EXELocator.GetAppPath("firefox", true));
            pictureBoxBrowserOpera.Image = DriveIconHelper.GetDriveIconLarge(EXELocator.GetAppPath("opera", true));
            pictureBoxBrowserBrave.Image = DriveIconHelper.GetDriveIconLarge(EXELocator.GetAppPath("brave", true));

            // Email    
            VerboseLog.Log("    - Email Icons", VerboseLog.LogLevel.High );
            pictureBoxEmailOutlook.Image = DriveIconHelper.GetDriveIconLarge(EXELocator.GetAppPath("outlook", true));
            pictureBoxEmailThunderbird.Image = DriveIconHelper.GetDriveIconLarge(EXELocator.GetAppPath("thunderbird", true));

            // Cloud Storage Clients
            VerboseLog.Log("    - Cloud Storage Icons", VerboseLog.LogLevel.High );
            pictureBoxCloudStorageOneDrive.Image = DriveIconHelper.GetDriveIconLarge(EXELocator.GetAppPath("onedrive", true));
            pictureBoxCloudStorageDropbox.Image = DriveIconHelper.GetDriveIconLarge(EXELocator.GetAppPath("dropbox", true));

            // Miscellaneous
            VerboseLog.Log("    - Misc Icons", VerboseLog.LogLevel.High );
            pictureBoxMiscStartMenu.Image = DriveIconHelper.GetDriveIconSmall(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu));

            // Generic File Icons
            pictureBoxFileLarge.Image = DriveIconHelper.GetFileExtensionImageLarge("budgiebackup");
            pictureBoxFileSmall.Image = DriveIconHelper.GetFileExtensionImageSmall("budgiebackup");
            // These sample icons use fixed paths; they do not depend on the backup selection.
            pictureBoxDrive.Image = DriveIconHelper.GetDriveIconLarge("C:\\");
            pictureBoxFolder.Image = DriveIconHelper.GetDriveIconLarge("C:\\Temp");
            pictureBoxSystemFolder.Image = DriveIconHelper.GetDriveIconLarge(Environment.GetFolderPath(Environment.SpecialFolder.System));

            //
            // The big "drive" icons in the footer show the drive the backup goes on, so they follow
            // the primary and secondary destination paths.
            //
            VerboseLog.Log("    - Footer Destination Icons", VerboseLog.LogLevel.High);
            // The footer icons follow the saved primary and secondary destinations; see
            // FooterDriveIcon for the fallback when none is saved.
            pictureBoxPrimaryBackupLocation.Image = FooterDriveIcon(_sPrimaryFolder, bPrimary: true);
            pictureBoxPrimarySecondaryocation.Image = FooterDriveIcon(_sSecondaryFolder, bPrimary: false);

            //
            // Now that we know what is installed, set the checkboxes
            //

            //
            // Microsoft Edge
            //
            // see if the Edge Install Path Exists
            //
            if (InstalledApps.IsEdgeInstalled())
            {
                VerboseLog.Log("    - Edge Browser Installed: True", VerboseLog.LogLevel.High );
                // A user's own choices are never overwritten here; the Enabled state also changes
                // only under this flag, so after user edits a box for a missing app can stay
                // enabled.
                if (!bUSER_HAS_SET_CHECKBOXES)
                {
                    //
                    // Microsoft Edge is installed and so lets check it
                    // in the checkboxes
                    //
                    this.checkBoxBrowserEdge.Checked = true;
                    this.checkBoxBrowserEdge.Enabled = true;
                }
            }
            else
            {
                VerboseLog.Log("    - Edge Browser Installed: False", VerboseLog.LogLevel.High );
                if (!bUSER_HAS_SET_CHECKBOXES)
                {
                    //
                    // Microsoft Edge is not installed and so lets uncheck it
                    // in the checkboxes
                    //
                    this.checkBoxBrowserEdge.Checked = false;
                    this.checkBoxBrowserEdge.Enabled = false;
                }
            }

            //
            // Chrome
            // see if the Chrome Install Path Exists
            //
            if (InstalledApps.IsChromeInstalled())
            {
                VerboseLog.Log("    - Chrome Browser Installed: True", VerboseLog.LogLevel.High );
                if (!bUSER_HAS_SET_CHECKBOXES)
                {
                    //
                    // Google Chrome is installed and so lets check it
                    // in the checkboxes
                    //
                    this.checkBoxBrowserChrome.Checked = true;
                    this.checkBoxBrowserChrome.Enabled = true;
                }
            }
            else
            {
                VerboseLog.Log( "    - Chrome Browser Installed: False", VerboseLog.LogLevel.High );
                if ( ! bUSER_HAS_SET_CHECKBOXES )
                {
                    //
                    // Google Chrome is not installed and so lets uncheck it
                    // in the checkboxes
                    //
                    this.checkBoxBrowserChrome.Checked = false;
                    this.checkBoxBrowserChrome.Enabled = false;
                }
            }

            //
            // Firefox
            // see if the Firefox Install Path Exists
            //
            if (InstalledApps.IsFirefoxInstalled())
            {
                VerboseLog.Log( "    - Firefox Browser Installed: True" , VerboseLog.LogLevel.High );
                if ( ! bUSER_HAS_SET_CHECKBOXES )
                {
                    //
                    // Mozilla Firefox is installed and so lets check it
                    // in the checkboxes
                    //
                    this.checkBoxBrowserFirefox.Checked = true;
                    this.checkBoxBrowserFirefox.Enabled = true;
                }
            }
            else
            {
                VerboseLog.Log("    - Firefox Browser Installed: Fasle" , VerboseLog.LogLevel.High );
                if ( !bUSER_HAS_SET_CHECKBOXES )
                {
                    //
                    // Mozilla Firefox is not installed and so lets uncheck it
                    // in the checkboxes
                    //
                    this.checkBoxBrowserFirefox.Checked = false;
                    this.checkBoxBrowserFirefox.Enabled = false;
                }
            }

            //
            // Opera
            // see if the Opera Install Path Exists
            //
            if (InstalledApps.IsOperaInstalled())
            {
                VerboseLog.Log("    - Opera Browser Installed: True" , VerboseLog.LogLevel.High );
                if ( !bUSER_HAS_SET_CHECKBOXES )
                {
                    //
                    // Opera is installed and so lets check it
                    // in the checkboxes
                    //
                    this.checkBoxBrowserOpera.Checked = true;
                    this.checkBoxBrowserOpera.Enabled = true;
                }
            }
            else
            {
                VerboseLog.Log("    - Opera Browser Installed: False" , VerboseLog.LogLevel.High );
                if (!bUSER_HAS_SET_CHECKBOXES)
                {
                    //
                    // Opera is not installed and so lets uncheck it
                    // in the checkboxes
                    //
                    this.checkBoxBrowserOpera.Checked = false;
                    this.checkBoxBrowserOpera.Enabled = false;
                }
            }

            //
            // Brave Browser
            //
            if (InstalledApps.IsBraveInstalled())
            {
                VerboseLog.Log("    - Brave Browser Installed: True", VerboseLog.LogLevel.High );
                if (!bUSER_HAS_SET_CHECKBOXES)
                {
                    checkBowserBrave.Checked = true;
                    checkBowserBrave.Enabled = true;
                }
            }
            else
            {
                VerboseLog.Log("    - Brave Browser Installed: False", VerboseLog.LogLevel.High );
                if (!bUSER_HAS_SET_CHECKBOXES)
                {
                    checkBowserBrave.Checked = false;
                    checkBowserBrave.Enabled = false;
                }
            }

            //
            // Microsoft Outlook
            //
            // see if Microsoft Outlook Exists
            //
            if (InstalledApps.IsMicrosoftOutlookInstalled())
            {
                VerboseLog.Log("    - Outlook Installed: True", VerboseLog.LogLevel.High );
                if (!bUSER_HAS_SET_CHECKBOXES)
                {
                    //
                    // Microsoft Outlook is installed and so lets check it
                    // in the checkboxes
                    //
                    this.checkBoxEmailOutlook.Checked = true;
                    this.checkBoxEmailOutlook.Enabled = true;
                }
            }
            else
            {
                VerboseLog.Log("    - Outlook Installed: False", VerboseLog.LogLevel.High );
                // Unlike the other apps, Outlook is unticked whenever it is not installed, even
                // after the user has set the checkboxes.
                this.checkBoxEmailOutlook.Checked = false;
                if (!bUSER_HAS_SET_CHECKBOXES)
                {
                    //
                    // Microsoft Outlook is not installed and so lets uncheck it
                    // in the checkboxes
                    //
                    this.checkBoxEmailOutlook.Checked = false;
                    this.checkBoxEmailOutlook.Enabled = false;
                }
            }

            //
            // Mozilla Thunderbird
            //
            // see if Mozilla Thunderbird Exists
            //
            if (InstalledApps.IsMozillaThunderbirdInstalled())
            {
                VerboseLog.Log("    - Mozilla Thunderbird Installed: True", VerboseLog.LogLevel.High );
                if (!bUSER_HAS_SET_CHECKBOXES)
                {
                    //
                    // Mozilla Thunderbird is installed and so lets check it
                    // in the checkboxes
                    //
                    this.checkBoxMozillaThunbderbird.Checked = true;
                    this.checkBoxMozillaThunbderbird.Enabled = true;
                }
            }
            else
            {
                VerboseLog.Log("    - Mozilla Thunderbird Installed: False", VerboseLog.LogLevel.High );
                if (!bUSER_HAS_SET_CHECKBOXES)
                {
                    //
                    // Mozilla Thunderbird is not installed and so lets uncheck it
                    // in the checkboxes
                    //
                    this.checkBoxMozillaThunbderbird.Checked = false;
                    this.checkBoxMozillaThunbderbird.Enabled = false;
                }
            }

            //
            // Microsoft OneDrive
            //
            // see if Microsoft OneDrive Exists
            //
            if (InstalledApps.IsMicrosoftOneDriveInstalled())
            {
                VerboseLog.Log("    - Microsoft OneDrive Installed: True", VerboseLog.LogLevel.High );
                if (!bUSER_HAS_SET_CHECKBOXES)
                {
                    //
                    // Microsoft OneDrive is installed and so lets check it
                    // in the checkboxes
                    //
                    this.checkBoxCloudStorageOneDrive.Checked = true;
                    this.checkBoxCloudStorageOneDrive.Enabled = true;
                }
            }
            else
            {
                VerboseLog.Log("    - Microsoft OneDrive Installed: False", VerboseLog.LogLevel.High );
                if (!bUSER_HAS_SET_CHECKBOXES)
                {
                    //
                    // Microsoft OneDrive is not installed and so lets uncheck it
                    // in the checkboxes
                    //
                    this.checkBoxCloudStorageOneDrive.Checked = false;
                    this.checkBoxCloudStorageOneDrive.Enabled = false;
                }
            }

            //
            // Dropbox
            //
            // see if Dropbox Exists
            //
            if (InstalledApps.IsDropboxInstalled())
            {
                VerboseLog.Log("    - Dropbox Installed: True", VerboseLog.LogLevel.High );
                if (!bUSER_HAS_SET_CHECKBOXES)
                {
                    //
                    // Dropbox is installed and so lets check it
                    // in the checkboxes
                    //
                    this.checkBoxCloudStorageDropBox.Checked = true;
                    this.checkBoxCloudStorageDropBox.Enabled = true;
                }
            }
            else
            {
                VerboseLog.Log("    - Dropbox Installed: False", VerboseLog.LogLevel.High );
                if (!bUSER_HAS_SET_CHECKBOXES)
                {
                    //
                    // Dropbox is not installed and so lets uncheck it
                    // in the checkboxes
                    //
                    this.checkBoxCloudStorageDropBox.Checked = false;
                    this.checkBoxCloudStorageDropBox.Enabled = false;
                }
            }
            bSETTING_DEFAULT_CHECKBOXES = false;

            //
            // Logging - These Are the Start Checkbox Settings, We Are Using Either The Default or User Override
            // here
            //
            VerboseLog.Log($" - Wizard Checkbox State (Start): ", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - Desktop:           {this.checkBoxFilesDesktop.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - Documents:         {this.checkBoxFilesDocuments.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - Downloads:         {this.checkBoxFilesDownloads.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - Music:             {this.checkBoxFilesMusic.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - Pictures:          {this.checkBoxFilesPictures.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - Videos:            {this.checkBoxFilesVideos.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - App Data:          {this.checkBoxAppData.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - App Data Local:    {this.checkBoxAppDataLocal2.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - App Data Roaming:  {this.checkBoxRoaming.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - App Data LocalLow: {this.checkBoxLocalLow.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - Edge:              {this.checkBoxBrowserEdge.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - Chrome:            {this.checkBoxBrowserChrome.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - Firefox:           {this.checkBoxBrowserFirefox.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - Opera:             {this.checkBoxBrowserOpera.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - Brave:             {this.checkBowserBrave.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            // GetOneDriveFolders and GetDropboxFolders are each called twice per line, once for
            // the empty check and once for the text.
            VerboseLog.Log($"   - OneDrive:          {this.checkBoxCloudStorageOneDrive.Checked.ToString()} (installed: {InstalledApps.IsMicrosoftOneDriveInstalled().ToString()}, folder(s): {(string.IsNullOrEmpty(KnownLocations.GetOneDriveFolders()) ? "none" : KnownLocations.GetOneDriveFolders())})", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - Dropbox:           {this.checkBoxCloudStorageDropBox.Checked.ToString()} (installed: {InstalledApps.IsDropboxInstalled().ToString()}, folder(s): {(string.IsNullOrEmpty(KnownLocations.GetDropboxFolders()) ? "none" : KnownLocations.GetDropboxFolders())})", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - Outlook:           {this.checkBoxEmailOutlook.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - Thunderbird:       {this.checkBoxMozillaThunbderbird.Checked.ToString()}", VerboseLog.LogLevel.Normal);
            VerboseLog.Log($"   - Start Menu:        {this.checkBoxWindowsStartMenu.Checked.ToString()}", VerboseLog.LogLevel.Normal);

            // Size scanning starts only after the ticks are final, so the first totals match what
            // is ticked; the space panels are then updated from it.
            StartSimpleSizeScan();
            UpdateBackupSpacePanels();
        }

        /// <summary>
        /// Builds the advanced rows once and rebuilds only after the simple page marks its
        /// selections changed; otherwise it refreshes totals and resumes sizing.
        /// </summary>
        private void PanelBuildAdvancedBackupSelectionUI()
        {
            //
            // Build the advanced list, and rebuild it whenever the simple page's choices have changed since,
            // so the Advanced tab never shows stale state such as an earlier destination.
            //
            InitObjectsList();
            if (_objectsListBuilt && !_simpleSelectionsChanged)
            {
                //
                // Already built, and nothing on the Simple page has changed since. Keep the rows as they
                // are; just refresh the totals and resume the sizer if it had stopped.
                //
                UpdateBackupTotals();
                ResumeSizingIfStopped();
                return;
            }
            // The flags are set before the sweep, so a failure part way through is not retried on
            // the next visit unless the simple page changes again; a cancel clears the built flag.
            _objectsListBuilt = true;
            _simpleSelectionsChanged = false;

            // Switch from the simple page: reveal the selection panel with its tabs BEFORE the folder
            // sweep, so a failure below can never leave the user on the simple panel with no Back button.
            panelBackupSelection.Visible = false;
            panelBackupSelectionDetailed.Visible = true;

            //
            // LOADING page: reading drive health and finding the folders, browsers and mail clients to
            // back up runs behind a small progress page with step rows instead of freezing the window.
            //
            FormLoadProgress.Run(this,
                "Preparing Budgie Backup",
                "Checking your drives and finding what can be backed up…",
                new[]
                {
                    "Reading drive health (S.M.A.R.T.)",
                    "Finding your folders, browsers and mail clients"
                },
                async prog =>
                {
                    // Holds the progress page while loading runs; it is cleared after Run returns.
                    _loadProgress = prog;
                    prog.Begin(LoadStep.Smart, "querying WMI for physical disk health…");
                    try
                    {
                        await DriveSmart.EnsureCacheAsync();
                        DriveSmart.LogAllOnce();
                        prog.End(LoadStep.Smart, LoadStepState.Done, "drive health read");
                    }
                    catch (Exception ex)
                    {
                        // S.M.A.R.T. is advisory: a failed WMI query must never stop the folder discovery below.
                        VerboseLog.Log(
                            "S.M.A.R.T. sweep failed." + Environment.NewLine
                            + "Error details:" + Environment.NewLine
                            + ex.Message,
                            VerboseLog.LogLevel.High);
                        VerboseLog.WriteEventLog(
                            "CreateBudgieBackupFile: S.M.A.R.T. drive-health sweep failed - rows will show "
                            + "no health verdict (WMI error)." + Environment.NewLine + Environment.NewLine
                            + "Trace: " + Environment.NewLine + ex.Message,
                            System.Diagnostics.EventLogEntryType.Warning, eventID: 55);
                        prog.End(LoadStep.Smart, LoadStepState.Warn, "no drive health available (WMI error)");
                    }

                    // The await above can finish after the form has closed; touching its controls
                    // then would fail, so stop here.
                    if (this.IsDisposed)
                    {
                        return;
                    }
                    // A cancel during the health read skips the discovery step and clears the built
                    // flag, so a later visit rebuilds the rows.
                    if (prog.Cancelled)
                    {
                        _objectsListBuilt = false;
                        prog.SkipRemaining("cancelled");
                        return;
                    }

                    prog.Begin(LoadStep.Discover, "starting…");
                    SetupObjectsList();
                    //
                    // Mark each row with the health of the drive it reads from, once the rows and the
                    // S.M.A.R.T. cache both exist.
                    //
                    StampHealthTagsOnAllRows();
                    // The start-up sweep is over: paint the rows now (the folder sizing continues in the
                    // background).
                    await prog.PumpAsync();
                    VerboseLog.WriteEventLog(
                        "CreateBudgieBackupFile: Backup object discovery finished - " + listViewBackupObjects.Items.Count + " row(s) found (folder sizing continues in the background).",
                        System.Diagnostics.EventLogEntryType.Information, eventID: 56);
                    prog.End(LoadStep.Discover, LoadStepState.Done,
                        listViewBackupObjects.Items.Count + " row(s) - folder sizes are still being "
                        + "measured and will fill in behind this window");
                },
                msg => VerboseLog.Log(msg, VerboseLog.LogLevel.Normal));
            // Loading is over: clear the progress reference.
            _loadProgress = null;
        }

        private void buttonShowBackblazeCert_Click(object sender, EventArgs e)
        {
            VerboseLog.Log("- Clicked Show Backbaze Certificate: ", VerboseLog.LogLevel.Normal );
            // Pumps pending messages so the click is painted before the screenshot is taken.
            Application.DoEvents();
            DebugScreenshot.ScreenshotScreenAndSave(this, "Backblaze Certificate Viewed",1);
            // Unset until a signed Backblaze executable has been verified, so the click does
            // nothing then beyond the log and screenshot.
            if (string.IsNullOrEmpty(_backblazeVerifiedExePath))
                    return;

            // A false result, when no certificate can be shown, gets an information message
            // instead.
            if (!CertificateViewer.ShowCertificate(_backblazeVerifiedExePath, this.Handle))
            {
                VerboseLog.Log("  - No Backblaze Certificate to Dispaly", VerboseLog.LogLevel.High );
                DialogLog.Show(this,
                    "No certificate to display.",
                    "Certificate",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
    }
}
