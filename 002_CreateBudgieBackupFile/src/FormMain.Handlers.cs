/*
 * Handles the wizard form's button, link and checkbox events. Every selection checkbox's
 * CheckedChanged handler logs the new state and calls OnSimpleSelectionChanged. Its Enter and
 * MouseMove handlers call the same Show...Help method, which overwrites the one shared labelHelp,
 * so the box last focused or hovered decides the help text. Link and help handlers pass a URL or
 * mailto: string to the shell. The disclaimer buttons either end the process or set bHASACCEPTED
 * and move the wizard on through buttonNext. A double-click on pictureBox2 flips the selection
 * checkboxes between all-off and all-on, with bAllToggledOnce holding which way the next flip
 * goes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace CreateBudgieBackupFile
{
    public partial class FormMain : Form
    {

        /// <summary>
        /// Opens the Windows certificate dialog for the executable whose path was stored in the
        /// verified-executable field, and falls back to a message box when the dialog cannot be
        /// shown.
        /// </summary>
        private void buttonShowAcronisCert_Click(object sender, EventArgs e)
        {
            // The click is logged before the path check, so a click with nothing to show still
            // leaves a trace in the verbose log.
            VerboseLog.Log("- Clicked Show Acronis Certificate: ", VerboseLog.LogLevel.Normal);

            // A null or empty path means no executable was verified, so there is nothing to
            // inspect and the click does nothing visible.
            if (string.IsNullOrEmpty(_acronisVerifiedExePath))
                return;

            // Lets pending paint messages run first, so the debug screenshot below shows the
            // settled form rather than a half-redrawn one.
            Application.DoEvents();

            // The screenshot is taken before the certificate dialog opens, so it captures the
            // screen state that led to the click.
            DebugScreenshot.ScreenshotScreenAndSave(this, "Acronis Certificate Viewed");

            // Attempt the certificate dialog. Some Acronis builds are catalog-signed only (no embedded
            // signature), so the OS has nothing to show - don't leave the user wondering if the click worked.

            if (!CertificateViewer.ShowCertificate(_acronisVerifiedExePath, this.Handle))
            {
                // Logged at High level, so this outcome only shows up when verbose logging is set
                // high enough.
                VerboseLog.Log("  - No Acronis Certificate to Dispaly", VerboseLog.LogLevel.High);

                // Passing this as the owner keeps the message box modal to the form and centred on
                // it.
                DialogLog.Show(this,
                    "No certificate to display.",
                    "Certificate",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Opens a vendor page in the user's default browser; the form takes no other action and
        /// keeps no state.
        /// </summary>
        private void linkLabelBackBlaze_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ProcessStartInfo sInfo = new ProcessStartInfo("https://www.backblaze.com/cloud-backup/personal");
            // Set explicitly because a URL is not an executable: with shell execute the OS opens
            // it in the registered browser. On .NET Core and later the default is false, and
            // Process.Start would then throw for a URL.
            sInfo.UseShellExecute = true;

            // Any failure from the shell, such as no registered browser, is not caught here and
            // propagates out of the event handler.
            Process.Start(sInfo);
        }

        /// <summary>
        /// Same pattern as the handler above; only the target page differs.
        /// </summary>
        private void linkLabelBackBlazeBusiness_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ProcessStartInfo sInfo = new ProcessStartInfo("https://www.backblaze.com/cloud-backup/business");
            sInfo.UseShellExecute = true;

            Process.Start(sInfo);
        }

        /// <summary>
        /// Opens the project's own review article in the default browser through the shell.
        /// </summary>
        private void linkLabelMyBackBlazePost_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ProcessStartInfo sInfo = new ProcessStartInfo("https://www.budgiebackup.example/article/backblaze_review_unlimited_cloud_backup_for_your_pc_or_mac/");
            sInfo.UseShellExecute = true;

            Process.Start(sInfo);
        }

        /// <summary>
        /// Opens a vendor purchasing page, following the same shell-execute pattern as the other
        /// link handlers.
        /// </summary>
        private void linkLabelAcronisHome_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ProcessStartInfo sInfo = new ProcessStartInfo("https://www.acronis.com/en/products/true-image/purchasing/");
            sInfo.UseShellExecute = true;

            Process.Start(sInfo);
        }

        /// <summary>
        /// Same as the previous handler, with a different product purchasing page.
        /// </summary>
        private void linkLabelAcronisCyber_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ProcessStartInfo sInfo = new ProcessStartInfo("https://www.acronis.com/en/products/cyber-protect/purchasing/");
            sInfo.UseShellExecute = true;

            Process.Start(sInfo);
        }

        private void buttonDisclaimerAccept_Click_1(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Ends the application as soon as the user declines the disclaimer; nothing after the
        /// message box runs conditionally.
        /// </summary>
        private void buttonDisclaimerDisagree2_Click(object sender, EventArgs e)
        {
            VerboseLog.Log("- User Disagreed with the Disclaimer", VerboseLog.LogLevel.Normal);

            // The message box blocks until the user presses OK, so the exit below only happens
            // after the user has seen why.
            DialogLog.Show("You have chosen to disagree with the disclaimer. The application will now exit.", "Disclaimer Disagreement",
                MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);

            VerboseLog.Log("- Exiting the App", VerboseLog.LogLevel.Normal);

            VerboseLog.Log("Application Exiting", VerboseLog.LogLevel.Normal);

            // Written to the Windows event log with event id 16. The accept and help handlers use
            // ids 15 and 14, so each action can be told apart in the log.
            VerboseLog.WriteEventLog("CreateBudgieBackupFile: User Disagreed with the Disclaimer", EventLogEntryType.Information, 16);

            // Environment.Exit stops the process at once with exit code 0. Closing events of the
            // form do not get a normal chance to cancel it, so any cleanup that must happen has to
            // be done before this line.
            System.Environment.Exit(0); // Hand nicely back to Windows & Exit the Application.
        }

        /// <summary>
        /// Records acceptance, swaps the accept and disagree buttons for a confirmation label,
        /// reveals the navigation buttons and then advances the wizard automatically.
        /// </summary>
        private void buttonDisclaimerAccept2_Click(object sender, EventArgs e)
        {
            // bHASACCEPTED is the flag other wizard code can read to know the disclaimer was
            // accepted. It is only set here and never cleared in this handler.
            bHASACCEPTED = true;

            // Next must be enabled, and made visible further down, before PerformClick at the end.
            // Button.PerformClick does nothing when the button cannot be selected, so reordering
            // these steps would silently stop the auto-advance.
            buttonNext.Enabled = true;

            buttonNext.Focus();

            buttonDisclaimerAccept2.Visible = false;
            buttonDisclaimerDisagree2.Visible = false;
            labelUserAgreed.Visible = true;

            // Repaints the hidden buttons and the shown label before the navigation buttons
            // appear, so the change shows up in two visible steps.
            Application.DoEvents();

            buttonBack.Visible = true;
            buttonNext.Visible = true;
            buttonCancel.Visible = true;

            // Flushes painting again so the form screenshot below shows the final accepted layout
            // rather than a stale frame.
            Application.DoEvents();

            DebugScreenshot.ScreenshotFormAndSave(this, "User Agreed to the Disclaimer");

            // Event id 15 marks acceptance in the Windows event log, next to id 16 for
            // disagreement.
            VerboseLog.WriteEventLog("CreateBudgieBackupFile: I have Read, Understand and &Accept the Terms Clicked", EventLogEntryType.Information, 15);


            // Simulates the user pressing Next, so accepting moves straight on to the following
            // wizard page through the same code path as a real click.
            buttonNext.PerformClick();

        }

        /// <summary>
        /// Opens the manual location from UpdateLocations in the default handler for that address,
        /// after first logging event id 14.
        /// </summary>
        private void buttonHelp_Click(object sender, EventArgs e)
        {
            VerboseLog.WriteEventLog("CreateBudgieBackupFile: Help Screen Shown ", EventLogEntryType.Information, 14);

            ProcessStartInfo sInfo = new ProcessStartInfo(UpdateLocations.LocationManualFallback);
            // Shell execute lets the OS choose the program for the address, whether it is a web
            // URL or a local document.
            sInfo.UseShellExecute = true;

            Process.Start(sInfo);

        }

        /// <summary>
        /// The 20 selection checkbox handlers from here on all follow one pattern: log the new
        /// Checked value at High level, then call OnSimpleSelectionChanged so the form can react to
        /// the changed selection.
        /// </summary>
        private void checkBoxFilesDesktop_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox Files Desktop Checked Changed: " + checkBoxFilesDesktop.Checked.ToString(), VerboseLog.LogLevel.High);
            // WinForms raises CheckedChanged only when the value actually changes, so setting
            // Checked to the value it already has does not reach this call.
            OnSimpleSelectionChanged();
        }

        private void checkBoxFilesDocuments_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox Files Documents Checked Changed: " + checkBoxFilesDocuments.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        private void checkBoxFilesDownloads_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox Files Downloads Checked Changed: " + checkBoxFilesDownloads.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        private void checkBoxFilesMusic_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox Files Music Checked Changed: " + checkBoxFilesMusic.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        private void checkBoxFilesPictures_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox Files Pictures Checked Changed: " + checkBoxFilesPictures.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        private void checkBoxFilesVideos_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox Files Videos Checked Changed: " + checkBoxFilesVideos.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        private void checkBoxAppData_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox App Data Checked Changed: " + checkBoxAppData.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        private void checkBoxAppDataLocal2_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox App Data Local Checked Changed: " + checkBoxAppDataLocal2.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        private void checkBoxRoaming_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox App Data Roaming Checked Changed: " + checkBoxRoaming.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        private void checkBoxLocalLow_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox App Data Local Low Checked Changed: " + checkBoxLocalLow.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        private void checkBoxBrowserEdge_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox Browser Edge Checked Changed: " + checkBoxBrowserEdge.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        private void checkBoxBrowserChrome_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox Browser Chrome Checked Changed: " + checkBoxBrowserChrome.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        private void checkBoxBrowserFirefox_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox Browser Firefox Checked Changed: " + checkBoxBrowserFirefox.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        private void checkBoxBrowserOpera_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox Browser Opera Checked Changed: " + checkBoxBrowserOpera.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        /// <summary>
        /// The control is named checkBowserBrave; the handler name has to match it for the designer
        /// wiring.
        /// </summary>
        private void checkBowserBrave_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox Browser Brave Checked Changed: " + checkBowserBrave.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        private void checkBoxEmailOutlook_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox Email Outlook Checked Changed: " + checkBoxEmailOutlook.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        /// <summary>
        /// The control name keeps its spelling checkBoxMozillaThunbderbird, and the event wiring
        /// depends on that exact name.
        /// </summary>
        private void checkBoxMozillaThunbderbird_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox Email Thunderbird Checked Changed: " + checkBoxMozillaThunbderbird.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        private void checkBoxCloudStorageOneDrive_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox Cloud Storage OneDrive Checked Changed: " + checkBoxCloudStorageOneDrive.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        private void checkBoxCloudStorageDropBox_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox Cloud Storage Dropbox Checked Changed: " + checkBoxCloudStorageDropBox.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();
        }

        /// <summary>
        /// Unlike the app checkboxes, the Start Menu box is always ticked by the tick-all
        /// double-click, with no installed check.
        /// </summary>
        private void checkBoxWindowsStartMenu_CheckedChanged(object sender, EventArgs e)
        {
            VerboseLog.Log("   - Checkbox Misc Start Menu Checked Changed: " + checkBoxWindowsStartMenu.Checked.ToString(), VerboseLog.LogLevel.High);
            OnSimpleSelectionChanged();

        }

        /// <summary>
        /// Keyboard focus shows the same help as hovering, so users who tab through the options
        /// still get the description.
        /// </summary>
        private void checkBoxFilesDesktop_Enter(object sender, EventArgs e)
        {
            ShowFilesDesktopHelp();
        }

        /// <summary>
        /// The Show...Help methods below each replace the whole of labelHelp.Text, so the help
        /// panel shows one option's description at a time and keeps nothing from the previous one.
        /// </summary>
        void ShowFilesDesktopHelp()
        {
            labelHelp.Text = "The Windows Desktop folder is a special directory that stores all the files, folders, and shortcuts displayed on your main screen. Anything you save here can also be accessed directly via File Explorer.";
        }

        void ShowFilesDocumentsHelp()
        {
            labelHelp.Text = "The Windows Documents folder (historically named \"My Documents\") is a built-in, personal directory designed to store your non-shared files. It serves as the primary default save location for most desktop applications, such as Microsoft Word and saved games,";
        }

        void ShowFilesDownloadsHelp()
        {
            labelHelp.Text = "The Windows Downloads folder is the default local directory where web browsers (like Chrome, Edge, and Firefox) automatically save files, installers, and email attachments.";
        }

        void ShowFilesMusicHelp()
        {
            labelHelp.Text = "The default Windows Music folder is a personal directory designated for storing audio files like songs, podcasts, and audiobooks. By default, it is located at: C:\\Users\\[Your Username]\\Music";
        }

        void ShowFilesPicturesHelp()
        {
            labelHelp.Text = "The Windows Pictures folder is a default personal directory designed to store and organize image files. Located at C:\\Users\\[YourUsername]\\Pictures, it typically includes built-in subfolders like Camera Roll, Saved Pictures, and Screenshots, where system apps and web browsers automatically save images.";
        }

        void ShowFilesVideosHelp()
        {
            labelHelp.Text = "The Windows Videos folder is a default personal directory designed to store and organize your video files. It is located at C:\\Users\\[YourUsername]\\Videos. Windows automatically optimizes this folder with viewing layouts and media-centric properties to help you manage your digital video library.";
        }

        /// <summary>
        /// Describes the parent AppData folder; the Local, LocalLow and Roaming boxes have their
        /// own narrower help texts.
        /// </summary>
        void ShowAppDataHelp()
        {
            labelHelp.Text = "C:\\Users\\%user%\\AppData is a hidden folder with three subfolders (Local, LocalLow and Roaming) along with other folders at the root. Roaming, is usually the most valuable one. If in doubt backup everything.";
        }

        void ShowAppDataLocalHelp()
        {
            labelHelp.Text = "AppData\\\\Local is a machine-specific folder that doesn't roam. A mix of junk and gold: Chrome and Edge profiles (bookmarks, history, saved passwords) live in Local\\\\Google\\\\Chrome\\\\User Data, Outlook OST files in Local\\\\Microsoft\\\\Outlook, plus";
        }

        void ShowAppDataLocalLowHelp()
        {
            labelHelp.Text = "AppData\\LocalLow is similar to Local but for \"low integrity\" (sandboxed) processes. Mostly caches, but Unity-engine games commonly store saves here (LocalLow\\<company>\\<game>). Lowest value overall.";
        }
        /// <summary>
        /// Roaming help is the one that calls that folder the most valuable to recover, which lines
        /// up with the AppData help above recommending it.
        /// </summary>
        void ShowAppDataRoamingHelp()
        {
            labelHelp.Text = "AppData\\\\Roaming folder is a per-user app data designed to follow the user between machines on a domain. This is where the irreplaceable stuff could live: Firefox/Thunderbird crash reports, app configs, signatures, templates, many game saves, Sticky Notes. Highest recovery value.";
        }

        void ShowEmailOutlookHelp()
        {
            labelHelp.Text = "Microsoft Outlook is a comprehensive personal information manager and email service developed by Microsoft. It functions as a central hub to send and receive emails, schedule appointments, manage contacts, and track tasks.";
        }

        /// <summary>
        /// The help text tells users that online-only files are skipped, so the copy step is
        /// expected to leave cloud placeholders undownloaded.
        /// </summary>
        void ShowCloudStorageDropboxHelp()
        {
            labelHelp.Text = "Dropbox is a cloud storage and file sync service. Your Dropbox folder is copied like any other folder. Files kept \"online only\" by Smart Sync are NOT downloaded during the backup - only the files already stored on this PC are copied, so a backup never pulls gigabytes down from the internet. Use \"Make available offline\" in Explorer first if you want a file included.";
        }

        /// <summary>
        /// Mirrors the Dropbox help text and points users to the OneDrive option for keeping a file
        /// on the device.
        /// </summary>
        void ShowCloudStorageOneDriveHelp()
        {
            labelHelp.Text = "Microsoft OneDrive is Microsoft's cloud storage and file sync service. Your OneDrive folder is copied like any other folder. Files marked \"online only\" are NOT downloaded during the backup - only the files already stored on this PC are copied, so a backup never pulls gigabytes down from the internet. Use \"Always keep on this device\" in Explorer first if you want a file included.";
        }

        /// <summary>
        /// Explains that only the Start Menu shortcuts are copied, not the programs they point to.
        /// </summary>
        void ShowWindowsStartMenuHelp()
        {
            labelHelp.Text = "Backup the Windows Start Menu Icons. The app are not backed up but the icons may be of use in a Disaster Recovery situation (what was installed).";
        }

        void ShowEmailThunderbirdHelp()
        {
            labelHelp.Text = "Mozilla Thunderbird is a free, open-source email client and personal information manager. It allows you to manage multiple email, calendar, and chat accounts in one offline-capable desktop application rather than using separate web browsers.";
        }

        void ShowBrowserEdgeHelp()
        {
            labelHelp.Text = "Microsoft Edge is the default web browser developed by Microsoft, designed to replace Internet Explorer. Built on the Chromium open-source engine (the same technology as Google Chrome)";
        }

        void ShowBrowserChromeHelp()
        {
            labelHelp.Text = "Google Chrome is a free, fast, and secure web browser developed by Google. It is a software application used to access and navigate the internet, load websites, and run web-based applications. It is the most widely used web browser globally";
        }

        void ShowBrowserFirefoxHelp()
        {
            labelHelp.Text = "Firefox is a free, open-source web browser developed by the Mozilla Foundation and Mozilla Corporation. Renowned for its focus on privacy and user control, it is designed to automatically block web trackers and comes with built-in protections like Total Cookie Protection.";
        }

        void ShowBrowserOperaHelp()
        {
            labelHelp.Text = "The Opera web browser is a fast, secure, and feature-rich internet browser developed by Opera Software. Built on the Chromium platform (the same foundation as Google Chrome), it is widely recognized for its built-in tools like a free VPN, ad blocker, and AI assistant, making it a highly customizable alternative to mainstream browsers.";
        }

        void ShowBrowserBraveHelp()
        {
            labelHelp.Text = "The Brave web browser is a free, privacy-focused alternative to mainstream browsers like Google Chrome or Microsoft Edge. Built on the Chromium foundation, it automatically blocks invasive ads, trackers, and malicious scripts by default, resulting in significantly faster page loading speeds and reduced battery/data consumption.";
        }

        /// <summary>
        /// Enter and MouseMove are paired for every option from here on: tabbing to a box and
        /// moving the pointer over it call the same Show...Help method.
        /// </summary>
        private void checkBoxFilesDocuments_Enter(object sender, EventArgs e)
        {
            ShowFilesDocumentsHelp();
        }

        /// <summary>
        /// MouseMove fires repeatedly while the pointer moves over the box, so the label text is
        /// set again on every move. This is harmless because the text is identical each time.
        /// </summary>
        private void checkBoxFilesDocuments_MouseMove(object sender, MouseEventArgs e)
        {
            ShowFilesDocumentsHelp();
        }

        private void checkBoxFilesDesktop_MouseMove(object sender, MouseEventArgs e)
        {
            ShowFilesDesktopHelp();
        }

        private void checkBoxFilesDownloads_Enter(object sender, EventArgs e)
        {
            ShowFilesDownloadsHelp();
        }

        private void checkBoxFilesDownloads_MouseMove(object sender, MouseEventArgs e)
        {
            ShowFilesDownloadsHelp();
        }

        private void checkBoxFilesMusic_Enter(object sender, EventArgs e)
        {
            ShowFilesMusicHelp();
        }

        private void checkBoxFilesMusic_MouseMove(object sender, MouseEventArgs e)
        {
            ShowFilesMusicHelp();
        }

        private void checkBoxFilesPictures_Enter(object sender, EventArgs e)
        {
            ShowFilesPicturesHelp();
        }

        private void checkBoxFilesPictures_MouseMove(object sender, MouseEventArgs e)
        {
            ShowFilesPicturesHelp();
        }

        private void checkBoxFilesVideos_Enter(object sender, EventArgs e)
        {
            ShowFilesVideosHelp();
        }

        private void checkBoxFilesVideos_MouseMove(object sender, MouseEventArgs e)
        {
            ShowFilesVideosHelp();
        }

        /// <summary>
        /// The AppData parent box and its three subfolder boxes each have their own Enter and
        /// MouseMove pair, so the help changes as the pointer crosses between them.
        /// </summary>
        private void checkBoxAppData_Enter(object sender, EventArgs e)
        {
            ShowAppDataHelp();
        }

        private void checkBoxAppData_MouseMove(object sender, MouseEventArgs e)
        {
            ShowAppDataHelp();
        }

        private void checkBoxAppDataLocal2_Enter(object sender, EventArgs e)
        {
            ShowAppDataLocalHelp();
        }

        private void checkBoxAppDataLocal2_MouseMove(object sender, MouseEventArgs e)
        {
            ShowAppDataLocalHelp();
        }

        private void checkBoxRoaming_Enter(object sender, EventArgs e)
        {
            ShowAppDataRoamingHelp();
        }

        private void checkBoxRoaming_MouseMove(object sender, MouseEventArgs e)
        {
            ShowAppDataRoamingHelp();
        }

        private void checkBoxLocalLow_Enter(object sender, EventArgs e)
        {
            ShowAppDataLocalLowHelp();
        }

        private void checkBoxLocalLow_MouseMove(object sender, MouseEventArgs e)
        {
            ShowAppDataLocalLowHelp();
        }

        private void checkBoxBrowserEdge_Enter(object sender, EventArgs e)
        {
            ShowBrowserEdgeHelp();
        }

        private void checkBoxBrowserEdge_MouseMove(object sender, MouseEventArgs e)
        {
            ShowBrowserEdgeHelp();
        }

        private void checkBoxBrowserChrome_Enter(object sender, EventArgs e)
        {
            ShowBrowserChromeHelp();
        }

        private void checkBoxBrowserChrome_MouseMove(object sender, MouseEventArgs e)
        {
            ShowBrowserChromeHelp();
        }

        private void checkBoxBrowserFirefox_Enter(object sender, EventArgs e)
        {
            ShowBrowserFirefoxHelp();
        }

        private void checkBoxBrowserFirefox_MouseMove(object sender, MouseEventArgs e)
        {
            ShowBrowserFirefoxHelp();
        }

        private void checkBoxBrowserOpera_Enter(object sender, EventArgs e)
        {
            ShowBrowserOperaHelp();
        }

        private void checkBoxBrowserOpera_MouseMove(object sender, MouseEventArgs e)
        {
            ShowBrowserOperaHelp();
        }

        /// <summary>
        /// The handler names keep the checkBowserBrave spelling of the control they are attached
        /// to.
        /// </summary>
        private void checkBowserBrave_Enter(object sender, EventArgs e)
        {
            ShowBrowserBraveHelp();
        }

        private void checkBowserBrave_MouseMove(object sender, MouseEventArgs e)
        {
            ShowBrowserBraveHelp();
        }

        private void checkBoxEmailOutlook_Enter(object sender, EventArgs e)
        {
            ShowEmailOutlookHelp();
        }

        private void checkBoxEmailOutlook_MouseMove(object sender, MouseEventArgs e)
        {
            ShowEmailOutlookHelp();
        }

        /// <summary>
        /// The Thunderbird handlers call ShowEmailThunderbirdHelp, whose name differs from the
        /// control's spelling.
        /// </summary>
        private void checkBoxMozillaThunbderbird_Enter(object sender, EventArgs e)
        {
            ShowEmailThunderbirdHelp();
        }

        private void checkBoxMozillaThunbderbird_MouseMove(object sender, MouseEventArgs e)
        {
            ShowEmailThunderbirdHelp();
        }

        private void checkBoxCloudStorageOneDrive_Enter(object sender, EventArgs e)
        {
            ShowCloudStorageOneDriveHelp();
        }

        private void checkBoxCloudStorageOneDrive_MouseMove(object sender, MouseEventArgs e)
        {
            ShowCloudStorageOneDriveHelp();
        }

        private void checkBoxCloudStorageDropBox_Enter(object sender, EventArgs e)
        {
            ShowCloudStorageDropboxHelp();
        }

        private void checkBoxCloudStorageDropBox_MouseMove(object sender, MouseEventArgs e)
        {
            ShowCloudStorageDropboxHelp();
        }

        /// <summary>
        /// Last Enter and MouseMove pair; the Start Menu box has no installed-app condition
        /// anywhere in this file.
        /// </summary>
        private void checkBoxWindowsStartMenu_Enter(object sender, EventArgs e)
        {
            ShowWindowsStartMenuHelp();
        }

        private void checkBoxWindowsStartMenu_MouseMove(object sender, MouseEventArgs e)
        {
            ShowWindowsStartMenuHelp();
        }

        /// <summary>
        /// Hidden shortcut: double-clicking the picture flips all selection checkboxes.
        /// bAllToggledOnce false means untick everything; true means tick everything. The flag is
        /// flipped on each call, so successive double-clicks alternate.
        /// </summary>
        private void pictureBox2_DoubleClick(object sender, EventArgs e)
        {
            VerboseLog.Log("- Disclaimer Form Budgie Double Clicked", VerboseLog.LogLevel.High);

            // Example: starting with bAllToggledOnce false, the first double-click unticks all 20
            // boxes and sets the flag true, the second ticks them again and sets it false, and so
            // on.
            if (!bAllToggledOnce)
            {

                // The flag is flipped before the boxes change, so the next double-click takes the
                // other branch even while this one is still running its DoEvents calls.
                bAllToggledOnce = true;

                VerboseLog.Log("  - Untick All", VerboseLog.LogLevel.High);

                // Each uncheck raises that box's CheckedChanged handler, so
                // OnSimpleSelectionChanged runs once per box that was actually ticked.
                checkBoxFilesDesktop.Checked = false;
                // DoEvents after every uncheck lets each box repaint in turn, so the unticking is
                // seen one box at a time rather than all at once at the end.
                Application.DoEvents();
                checkBoxFilesDocuments.Checked = false;
                Application.DoEvents();
                checkBoxFilesDownloads.Checked = false;
                Application.DoEvents();
                checkBoxFilesMusic.Checked = false;
                Application.DoEvents();
                checkBoxFilesPictures.Checked = false;
                Application.DoEvents();
                checkBoxFilesVideos.Checked = false;
                Application.DoEvents();

                // AppData and its three subfolder boxes are cleared independently here. No code in
                // this file links the parent box to its subfolders.
                checkBoxAppData.Checked = false;
                Application.DoEvents();
                checkBoxAppDataLocal2.Checked = false;
                Application.DoEvents();
                checkBoxRoaming.Checked = false;
                Application.DoEvents();
                checkBoxLocalLow.Checked = false;
                Application.DoEvents();

                // Browser boxes are unticked whether or not the browser is installed, unlike the
                // tick branch, which checks installation first.
                checkBoxBrowserEdge.Checked = false;
                Application.DoEvents();
                checkBoxBrowserChrome.Checked = false;
                Application.DoEvents();
                checkBoxBrowserFirefox.Checked = false;
                Application.DoEvents();
                checkBoxBrowserOpera.Checked = false;
                Application.DoEvents();
                checkBowserBrave.Checked = false;
                Application.DoEvents();

                // Email client boxes, cleared the same way as the others.
                checkBoxEmailOutlook.Checked = false;
                Application.DoEvents();
                checkBoxMozillaThunbderbird.Checked = false;
                Application.DoEvents();

                // Cloud storage boxes, cleared the same way as the others.
                checkBoxCloudStorageOneDrive.Checked = false;
                Application.DoEvents();
                checkBoxCloudStorageDropBox.Checked = false;
                Application.DoEvents();

                // Start Menu is the last box cleared, which matches the order of the tick branch
                // below.
                checkBoxWindowsStartMenu.Checked = false;
                Application.DoEvents();


            }
            else
            {

                // Resets the flag, so the following double-click goes back to unticking
                // everything.
                bAllToggledOnce = false;
                VerboseLog.Log("  - Tick All", VerboseLog.LogLevel.High);

                // The tick branch sets Checked with no DoEvents between boxes, so the boxes
                // repaint together once the handler returns.
                checkBoxFilesDesktop.Checked = true;
                checkBoxFilesDocuments.Checked = true;
                checkBoxFilesDownloads.Checked = true;
                checkBoxFilesMusic.Checked = true;
                checkBoxFilesPictures.Checked = true;
                checkBoxFilesVideos.Checked = true;

                // The folder and AppData boxes are ticked unconditionally because these locations
                // are not tied to an installed application.
                checkBoxAppData.Checked = true;
                checkBoxAppDataLocal2.Checked = true;
                checkBoxRoaming.Checked = true;
                checkBoxLocalLow.Checked = true;

                // Only tick the apps that are actually installed.

                if (InstalledApps.IsEdgeInstalled())
                    checkBoxBrowserEdge.Checked = true;
                // A browser that is not installed leaves its box in whatever state it already had,
                // not forced off. After an untick-all it stays unticked.
                if (InstalledApps.IsChromeInstalled())
                    checkBoxBrowserChrome.Checked = true;
                if (InstalledApps.IsFirefoxInstalled())
                    checkBoxBrowserFirefox.Checked = true;
                if (InstalledApps.IsOperaInstalled())
                    checkBoxBrowserOpera.Checked = true;
                if (InstalledApps.IsBraveInstalled())
                    checkBowserBrave.Checked = true;

                // The email client boxes follow the same rule: ticked only when the InstalledApps
                // check reports the client as present.
                if (InstalledApps.IsMicrosoftOutlookInstalled())
                    checkBoxEmailOutlook.Checked = true;
                if (InstalledApps.IsMozillaThunderbirdInstalled())
                    checkBoxMozillaThunbderbird.Checked = true;

                // The cloud storage boxes are likewise ticked only for clients that InstalledApps
                // detects.
                if (InstalledApps.IsMicrosoftOneDriveInstalled())
                    checkBoxCloudStorageOneDrive.Checked = true;
                if (InstalledApps.IsDropboxInstalled())
                    checkBoxCloudStorageDropBox.Checked = true;

                // Start Menu is ticked with no install check, the same as the folder boxes.
                checkBoxWindowsStartMenu.Checked = true;
            }

            // Called once more after all changes because CheckedChanged only fires on a real
            // change. If every box already held its target value, this is the only notification
            // the form receives.
            OnSimpleSelectionChanged();
        }

        /// <summary>
        /// Opens the user's default mail client with a prefilled subject and body asking for
        /// something new to find and back up.
        /// </summary>
        private void linkLabelSuggestAFeature_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Spaces and line breaks in the subject and body are percent-encoded, because the
            // mailto: string is passed to the shell as a single URI.
            ProcessStartInfo sInfo = new ProcessStartInfo("mailto:budgiebackup@budgiebackup.example?subject=Budgie%20Backup%0A-Suggest%20something%20to%20find%20and%20backup&body=Hello%20Budgie%20Backup%0A%0AI%20have%20a%20suggestion%20for%20something%20to%20find%20and%20backup:");
            sInfo.UseShellExecute = true;

            Process.Start(sInfo);

        }

        /// <summary>
        /// Same mailto: pattern as the handler above, but the prefilled text asks for a feature
        /// suggestion or a greeting.
        /// </summary>
        private void linkLabelSuggest_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ProcessStartInfo sInfo = new ProcessStartInfo("mailto:budgiebackup@budgiebackup.example?subject=Budgie%20Backup%0A-Suggest%20a%20feature%20(or%20say%20hello)&body=Hello%20Budgie%20Backup%0A%0ASuggest%20a%20feature%20(or%20say%20hello):");
            sInfo.UseShellExecute = true;

            Process.Start(sInfo);

        }

        private void label8_Click(object sender, EventArgs e)
        {

        }

        private void checkBoxBackupStepsStartMessageBox_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void checkBoxBackupStepsStartCreateRestorPoint_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void checkBoxBackupStepsStartDestFreeSpace_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void checkBoxBackupStepsStartSystemLog_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void checkBoxBackupStepsStartVerboseLog_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void checkBoxBackupStepsStartPreventScreenSaverDuringBackup_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void checkBoxBackupStepsEndZipFolder_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void checkBoxBackupStepsEndPlaySounds_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void checkBoxBackupStepsStartDestDiskCheck_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void checkBoxBackupStepsEndExitOnComplete_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void checkBoxBackupStepsEndCopyToRemovableDrive_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void checkBoxBackupStepsEndShutdownOnComplete_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void checkBoxBackupStepsEndStat5sMessagebox_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void checkBoxBackupStepsEndSplitZipUnder4GB_CheckedChanged(object sender, EventArgs e)
        {

        }


        private void checkBoxBackupStepsAutomationAutoDoNotShowValidationPassIfOK_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void checkBoxBackupStepsAutomationAutoStartBackup_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void checkBoxBackupStepsAutomationAutoRepalceBackup_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Opens the vendor documentation page in the default browser, following the same
        /// shell-execute pattern as the other link handlers.
        /// </summary>
        private void linkLabelBackblazeB2_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ProcessStartInfo sInfo = new ProcessStartInfo("https://www.backblaze.com/docs/cloud-storage-about-backblaze-b2-cloud-storage");
            sInfo.UseShellExecute = true;

            Process.Start(sInfo);

        }
    }
}
