/*
 * Runs the detailed backup-selection step of the setup wizard and holds the form's shared state,
 * Win32 interop declarations and designer control fields. The detailed list keeps a BackupItem in
 * each row's Tag, and rows flagged IsAdd are left out of bulk ticking and scan checks. The search
 * box and button stay disabled until the list is built and no row is still Pending or Scanning.
 * WireDetailedPanelEvents has to run before the search row can get its idle label back. Drive
 * icons are cached per path, and drive health tags come from DriveSmart either for all rows at
 * once or for one row in the background. Leaving the step while a scan runs needs the user's
 * confirmation, and F5 starts a rescan of the whole list.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Windows.Forms;
using DrawingColor = System.Drawing.Color;
using IoPath = System.IO.Path;
using WfPictureBox = System.Windows.Forms.PictureBox;

namespace CreateBudgieBackupFile
{
    public partial class FormMain : Form
    {
        private FormLoadProgress _loadProgress;
        private const string SingleFilesFolder = "Files";

        // ---- detailed folder scan bookkeeping ----
        private bool _objectsScanInProgress;   // a walker batch is in flight
        private bool _objectsListBuilt;        // rows exist for the current folders
        private bool _simpleSelectionsChanged; // user ticked/unticked a Simple card

        /// <summary>
        /// Guard for WireDetailedPanelEvents, so that coming back to the detailed panel does not
        /// subscribe the handlers again. Without it, each click would run SetAllChecked or open the
        /// search dialog once per earlier visit.
        /// </summary>
        private bool _detailedEventsWired;
        private string _searchLabelIdleText;   // the label's own idle text

        // Set once the search row's enabled state has been applied;
        // later refreshes skip re-writing it when nothing changed.
        private bool _searchGateApplied;

        // ---- ListView theming / geometry ---------------------------------

        private const int GWL_STYLE = -16;
        /// <summary>
        /// Style bit tested against the GetWindowLong(GWL_STYLE) result in
        /// AlignObjectsListToProgressBar to find out whether the list currently shows a vertical
        /// scroll bar.
        /// </summary>
        private const int WS_VSCROLL = 0x00200000;
        private const int LVM_FIRST = 0x1000;
        private const int LVM_SETEXTENDEDLISTVIEWSTYLE = LVM_FIRST + 54;   // 0x1036
        /// <summary>
        /// Extended list-view style flag for double-buffered painting, meant to be sent with
        /// LVM_SETEXTENDEDLISTVIEWSTYLE.
        /// </summary>
        private const int LVS_EX_DOUBLEBUFFER = 0x00010000;

        /// <summary>
        /// Reads a window long; called here with GWL_STYLE to get the style bits of the list's
        /// native handle.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        /// <summary>
        /// Native message send. WPARAM and LPARAM are declared as nint so that they match pointer
        /// size on both 32-bit and 64-bit processes.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, nint wParam, nint lParam);
        /// <summary>
        /// Applies a visual-style class to a native control; passing null for a part leaves that
        /// part unchanged.
        /// </summary>
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] private static extern int SetWindowTheme(IntPtr hWnd, string sub, string id);
        /// <summary>
        /// Extracts icon handles from a file into the supplied arrays and returns how many it
        /// extracted. Each handle it returns must be released with DestroyIcon.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)] private static extern uint ExtractIconEx(string szFileName, int nIconIndex, IntPtr[] phiconLarge, IntPtr[] phiconSmall, uint nIcons);
        /// <summary>
        /// Frees an icon handle obtained from ExtractIconEx. Handles that are never destroyed stay
        /// allocated as GDI resources for the life of the process.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)] private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Re-entry guard for AlignObjectsListToProgressBar, because that method moves and resizes
        /// the list itself. It is cleared in a finally block, so an exception cannot leave
        /// alignment blocked.
        /// </summary>
        private bool _aligningObjectsList;

        // ---- SSD concurrent scanning -------------------------------------
        private const int SsdConcurrentScans = 3;

        // Cloud placeholder file attributes.
        private const int FILE_ATTRIBUTE_RECALL_ON_OPEN = 0x00040000;
        /// <summary>
        /// Windows cloud-placeholder attribute bits. A file carrying either bit has contents that
        /// the system fetches on open or on read, so opening or reading it can trigger a download.
        /// </summary>
        private const int FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x00400000;

        // Progress bar state messages.
        private const int PBM_SETSTATE = 0x0410;  // WM_USER + 16
        /// <summary>
        /// Progress bar states sent with PBM_SETSTATE. PBST_ERROR draws a themed bar in the error
        /// colour and PBST_NORMAL restores the usual look.
        /// </summary>
        private const int PBST_NORMAL = 0x0001;
        private const int PBST_ERROR = 0x0002;

        // ---------------- STATE ----------------
        private bool _bSpaceFooterAllowed;
        private bool _targetsLoaded;
        private bool _targetsEventsWired;
        private bool _targetsValid;
        private bool _secondaryPromptDeclined;
        /// <summary>
        /// Index of the wizard panel on screen, compared against (int)WizardPanel values.
        /// SetProceedEnabled and the F5 handler only act when it equals BackupSelectionDetailed.
        /// </summary>
        private int iSELECTED_WIZARD_PANEL = 0;
        private bool bHASACCEPTED;
        private bool bTimerDoneCanClose;
        private BackupSelectionsWiz selUSER_BACKUP_SELECTIONS;
        private bool bUSER_HAS_SET_CHECKBOXES;
        private bool bSETTING_DEFAULT_CHECKBOXES;

        private int _driveColWidth;
        private CancellationTokenSource _sizeCts;

        // ---------------- SELECTED OBJECTS LIST RELATED ----------------
        private const int ChangedNoticeMs = 1500;
        private System.Windows.Forms.Timer _changedGraceTimer;
        /// <summary>
        /// Turns true once the detailed list can be drawn. Until then RepaintObjectsList does
        /// nothing and F5 does not start a rescan.
        /// </summary>
        private bool _objectsListReady;
        private bool bOnlySetFocusToAddCustomFolderOnce = false;
        private string _acronisVerifiedExePath;
        private string _backblazeVerifiedExePath;
        private bool bAllToggledOnce = false;
        private bool bPersoalFiledToggledOnce = false;
        private bool bAppDataToggledOnce = false;
        private bool bBrowserToggledOnce = false;
        private bool bEmailToggledOnce = false;
        private bool bMiscToggledOnce = false;

        private System.Windows.Forms.Panel[] wizardPanels;

        // ---------------- DESIGNER CONTROLS ----------------
        private IContainer components;
        private GroupBox groupBoxFooter;
        private Button buttonHelp;
        private Button buttonCancel;
        private Button buttonBack;
        private Button buttonNext;
        private Button buttonBugReport;
        private System.Windows.Forms.Panel panelDisclaimer;
        private Label labelTitle;
        private System.Windows.Forms.Panel panelBackupSelectionDetailed;
        private System.Windows.Forms.Panel panelBackupSelection;
        private System.Windows.Forms.Panel panelBackupTargets;
        private System.Windows.Forms.Panel panelExport;
        private Label labelTOS;
        private TextBox textBoxTOS;
        private Button buttonShowAcronisCert;
        private Button buttonShowBackblazeCert;
        private Label labelAcronisRunningCert;
        private Label labelBackBlaseRunningCert;
        private Label labelAcronisRunning;
        private Label labelBackBlaseRunning;
        private WfPictureBox pictureBox1;
        private LinkLabel linkLabelAcronisCyber;
        private Label label4;
        private Label label5;
        private Label label3;
        private Label label2;
        private LinkLabel linkLabelAcronisHome;
        private Label labelAcronisDesc;
        private Label label1;
        private LinkLabel linkLabelMyBackBlazePost;
        private Label labelBackBlazeDesc;
        private LinkLabel linkLabelBackBlazeBusiness;
        private LinkLabel linkLabelBackBlaze;
        private Label labelDisclaimer1;
        private System.Windows.Forms.Timer timerCountdown;
        private ToolTip toolTip;
        private WfPictureBox pictureBox2;
        private Label labelAddOther;
        private WfPictureBox pictureBoxFileSmall;
        private WfPictureBox pictureBoxFileLarge;
        private WfPictureBox pictureBoxMiscStartMenu;
        private WfPictureBox pictureBoxEmailThunderbird;
        private WfPictureBox pictureBoxEmailOutlook;
        private WfPictureBox pictureBoxBrowserBrave;
        private WfPictureBox pictureBoxBrowserOpera;
        private WfPictureBox pictureBoxBrowserFirefox;
        private WfPictureBox pictureBoxBrowserChrome;
        private WfPictureBox pictureBoxBrowserEdge;
        private WfPictureBox pictureBoxAppDataLocalLow;
        private WfPictureBox pictureBoxAppDataRoaming;
        private WfPictureBox pictureBoxAppDataLocal;
        private WfPictureBox pictureBoxAppData;
        private WfPictureBox pictureBoxPersonalVideos;
        private WfPictureBox pictureBoxPersonalPictuers;
        private WfPictureBox pictureBoxPersonalMusic;
        private WfPictureBox pictureBoxPersonalDownloads;
        private WfPictureBox pictureBoxPersonalDocuments;
        private WfPictureBox pictureBoxPersonalDesktop;
        private WfPictureBox pictureBoxSystemFolder;
        private WfPictureBox pictureBoxFolder;
        private WfPictureBox pictureBoxDrive;
        private CheckBox checkBoxWindowsStartMenu;
        private ToolTip toolTip1;
        private Button buttonSelectAll;
        private Label labelMisc;
        private Label labelAppDataSub;
        private CheckBox checkBoxAppDataLocal2;
        private CheckBox checkBoxLocalLow;
        private CheckBox checkBoxRoaming;
        private CheckBox checkBoxAppData;
        private Label labelAppData;
        private CheckBox checkBoxMozillaThunbderbird;
        private CheckBox checkBoxEmailOutlook;
        private Label labelEmail;
        private CheckBox checkBowserBrave;
        private CheckBox checkBoxBrowserOpera;
        private CheckBox checkBoxBrowserFirefox;
        private CheckBox checkBoxBrowserChrome;
        private CheckBox checkBoxBrowserEdge;
        private Label labelBrowserData;
        private CheckBox checkBoxFilesVideos;
        private CheckBox checkBoxFilesPictures;
        private CheckBox checkBoxFilesMusic;
        private CheckBox checkBoxFilesDownloads;
        private CheckBox checkBoxFilesDocuments;
        private Label labelPersonalFiles;
        private CheckBox checkBoxFilesDesktop;
        private Label labelTitleDesc;
        private Label label6;
        private Label label7;
        private Button buttonDisclaimerAccept2;
        private Button buttonDisclaimerDisagree2;
        private Label labelCountdown2;
        private Label labelStepsSumamry;
        private Label labelUserAgreed;
        private LinkLabel linkLabelSuggestAFeature;
        private LinkLabel linkLabelSuggest;
        /// <summary>
        /// Layout reference for the detailed list: AlignObjectsListToProgressBar copies this bar's
        /// left edge and width onto the list.
        /// </summary>
        private ProgressBar progressBarScanningFolderSize;
        /// <summary>
        /// Each row carries a BackupItem in its Tag. Ticking, scan state and health tags live on
        /// that object, not on the ListViewItem.
        /// </summary>
        private ListView listViewBackupObjects;
        private Button buttonSelectNone;
        /// <summary>
        /// Wired to SetAllChecked(true) in WireDetailedPanelEvents, so it acts as the select-all
        /// button.
        /// </summary>
        private Button button1;
        private CheckBox checkBoxSelectAllInCategory;
        private Button buttonSearch;
        private Label labelSearchBackup;
        /// <summary>
        /// Enabled and disabled together with buttonSearch by RefreshSearchGate. Pressing Enter in
        /// it opens the search dialog.
        /// </summary>
        private TextBox textBoxSearechBackup;
        private Label labelWarning;
        private Label labelCategorySummary;
        private Label labelDesc;
        private Label labelBackupSummary;
        private Button buttonShowSecondaryDriveHealth;
        private Button buttonShowPrimaryDriveHealth;
        private WfPictureBox pictureBoxSecondaryIcon;
        private WfPictureBox pictureBoxPrimaryIcon;
        private Button buttonBrowseForSecondaryBackupLocation;
        private Label labelDriveSpaceFreeSecondary;
        private TextBox textBoxlSaveBackupToSecondary;
        private Label labelDriveSpaceFreePrimary;
        private Button buttonBrowseForPrimaryBackupLocation;
        private TextBox textBoxlSaveBackupToPrimary;
        private TextBox textBoxBackupName;
        private Label labelBackupName;
        private Label label9;
        private Label label8;
        private CheckBox checkBoxSaveBackupNetworkDrive;
        private CheckBox checkBoxSaveBackupSecondaryTo;
        private CheckBox checkboxSaveBackupPrimaryTo;
        private CheckBox checkBoxSaveBackupCloudBackBlazeBucket;
        private Label labelSecondaryWarning;
        private Label labelPrimaryWarning;
        private ListView listViewBackup;
        private ColumnHeader colTask;
        private ColumnHeader colTaskName;
        private ColumnHeader colSummary;
        private ColumnHeader colTaskDesc;
        private ColumnHeader colCommand;
        private WfPictureBox pictureBox3;
        private WfPictureBox pictureBox4;
        private Label labelSecondaryBackupLocationValue;
        private Label labelSecondaryBackupLocation;
        private Label labelBackupDirectoriesValue;
        private Label labelBackupDirectories;
        private Label labelBackupFilesValue;
        private Label labelBackupFiles;
        private Label labelBackupSizeValue;
        private Label labelBackupSize;
        private Label labelBackupNameValue;
        private Label label10;
        private Label labelPrimaryBackupLocationValue;
        private Label labelPrimaryBackupLocation;
        private GroupBox groupBoxBackupAutimatonm;
        private CheckBox checkBoxBackupStepsAutomationAutoRepalceBackup;
        private CheckBox checkBoxBackupStepsAutomationAutoDoNotShowValidationPassIfOK;
        private CheckBox checkBoxBackupStepsAutomationAutoStartBackup;
        private GroupBox groupBoxBackupStepsSend;
        private CheckBox checkBoxBackupStepsEndShutdownOnComplete;
        private CheckBox checkBoxBackupStepsEndExitOnComplete;
        private CheckBox checkBoxBackupStepsEndPlaySounds;
        private CheckBox checkBoxBackupStepsStartDestDiskCheck;
        private CheckBox checkBoxBackupStepsEndCopyToRemovableDrive;
        private CheckBox checkBoxBackupStepsEndStat5sMessagebox;
        private Label groupBoxBackupStepsEndlabelCompression;
        private ComboBox comboBoxBackupStepsEndCompression;
        private CheckBox checkBoxBackupStepsEndZipFolder;
        private CheckBox checkBoxBackupStepsEndSplitZipUnder4GB;
        private GroupBox groupBoxBackupStepsStart;
        private CheckBox checkBoxBackupStepsStartPreventScreenSaverDuringBackup;
        private CheckBox checkBoxBackupStepsStartDestFreeSpace;
        private CheckBox checkBoxBackupStepsStartSystemLog;
        private CheckBox checkBoxBackupStepsStartVerboseLog;
        private CheckBox checkBoxBackupStepsStartCreateRestorPoint;
        private CheckBox checkBoxBackupStepsStartMessageBox;
        private CheckBox checkBoxMobileAndroid;
        private CheckBox checkBoxMobileiPhone;
        private Label labeMobilePhone;
        private Button buttonMobileAndroidBackupTool;
        private Button buttonMobileiPhoneBackupTool;
        private Button buttonCreateBudgieBackupFile;
        private Label labelCloudStorage;
        private WfPictureBox pictureBoxCloudStorageOneDrive;
        private CheckBox checkBoxCloudStorageOneDrive;
        private Label labelOneDriveWarning;
        private Label labelSizeEstimateNote;
        private Label labelSizeEstimateNoteDetailed;
        private CheckBox checkBoxCloudStorageDropBox;
        private WfPictureBox pictureBoxCloudStorageDropbox;
        private Label label1AndroidHelp;
        private Label label1iPhoneHelp;
        private CheckBox checkBoxCloudBackblazeB2;
        private Label label1Misc;
        private Label label1BackBlazeDisclaimer;
        private LinkLabel linkLabelBackblazeB2Pricing;
        private LinkLabel linkLabelBackblazeB2;
        private Label label11;
        private Label labelSecondaryBackupSpaceStats;
        private Label labelPrimaryBackupSpaceStats;
        private ProgressBar progressBarSecondaryBackupSpace;
        private ProgressBar progressBarPrimaryBackupSpace;
        private Label labelSecondaryBackupSpace;
        private Label labelPrimaryBackupSpace;
        private Label labelHelp;
        private Label label1StorageSpace;
        private WfPictureBox pictureBoxPrimarySecondaryocation;
        private WfPictureBox pictureBoxPrimaryBackupLocation;
        private LinkLabel linkLabelBuyCoffee;

        // ---------------- EXPORT STEPS ----------------
        private bool _exportEventsWired;
        private bool _exportRebuilding;
        private bool _settingZipCheckedProgrammatically;
        /// <summary>
        /// SubItem indices for the export steps list. Index 0 is the ListViewItem's own text, so
        /// these indices start at 1.
        /// </summary>
        private const int ColIdxTaskName = 1;
        private const int ColIdxSummary = 2;
        private const int ColIdxTaskDesc = 3;
        private const int ColIdxCommand = 4;
        /// <summary>
        /// String identifiers, one per export step, kept as constants so that each step's name has
        /// a single spelling in this class.
        /// </summary>
        private const string StepAutoSkipValidationMsg = "AutoDoNotShowValidationMessage";
        private const string StepAutoStartBackup = "AutoStartBackup";
        private const string StepAutoReplaceBackup = "AutoReplaceExistingBackup";
        private const string StepStartMessageBox = "StartBackupMessageBox";
        private const string StepCreateRestorePoint = "CreateRestorePoint";
        private const string StepIncludeVerboseLog = "IncludeVerboseLog";
        private const string StepIncludeSystemLog = "IncludeSystemLog";
        private const string StepCheckPrimaryFreeSpace = "CheckBackupDestFreeSpace";
        private const string StepCopyFolder = "CopyFolder";
        private const string StepCopyFile = "CopyFile";
        private const string StepPreventScreenSaver = "PreventScreenSaverDuringBackup";
        private const string StepCompressAfterBackup = "CompressAfterBackup";
        private const string StepSplitZipVolumes = "SplitZipVolumes";
        private const string StepCheckSecondaryFreeSpace = "CheckSecondaryBackupLocationFreeSpace";
        private const string StepCopyToSecondary = "CopyPrimaryBackupToSecondaryBackupLocation";
        private const string StepEndStatistics = "EndStatisticsMessageBox";
        private const string StepPlaySounds = "PlaySoundsAfterBackup";
        private const string StepExitAfterBackup = "ExitAfterBackup";
        private const string StepShutdownAfterBackup = "ShutdownAfterBackup";
        private ImageList _stepIcons;
        private const int DefaultStepIconIndex = 324;

        // ---------------- SIMPLE SIZE ROWS ----------------
        private bool _simpleSizeRowsBuilt;
        private CancellationTokenSource _simpleSizeCts;
        private bool _simpleSizesComplete;
        private const int SimpleSizeGutter = 6;

        /// <summary>
        /// Returns the large drive icon for a path, looking it up in a static cache shared by every
        /// FormMain instance. Each result is stored, null included, so a later request for the same
        /// path returns the same Bitmap instance without calling DriveIconHelper again. Since that
        /// instance is shared, callers must not dispose it.
        /// </summary>
        private static Bitmap IconForPath(string path)
        {
            // A null or empty path returns null without touching the cache, which means no
            // dictionary key is ever null.
            if (string.IsNullOrEmpty(path))
                return null;

            Bitmap icon;
            if (_pathIconCache.TryGetValue(path, out icon))
                return icon;

            // Only reached on a cache miss; whatever the helper returns is cached as it is.
            icon = DriveIconHelper.GetDriveIconLarge(path);
            _pathIconCache[path] = icon;
            return icon;
        }

        /// <summary>
        /// Thin pass-through to DriveSmart, kept static so that row code can ask for a path's
        /// health tag without an instance.
        /// </summary>
        private static string HealthTagForPath(string path)
        {
            return DriveSmart.HealthTagForPath(path);
        }

        /// <summary>
        /// Maps a verdict string to its display glyph through DriveSmart.
        /// </summary>
        private static string HealthGlyph(string verdict)
        {
            return DriveSmart.Glyph(verdict);
        }

        /// <summary>
        /// Re-tags every backup-source row at once from DriveSmart's synchronous lookup. Rows with
        /// no BackupItem, or that are not backup sources, keep their existing tag.
        /// </summary>
        private void StampHealthTagsOnAllRows()
        {
            if (IsDisposed)
                return;

            foreach (ListViewItem item in listViewBackupObjects.Items)
            {
                BackupItem backupItem = item.Tag as BackupItem;
                if (backupItem != null && backupItem.IsBackupSource)
                    backupItem.HealthTag = HealthTagForPath(backupItem.path);
            }
            // One invalidate after the loop repaints every tag together, instead of one redraw per
            // row.
            listViewBackupObjects.Invalidate();
        }

        /// <summary>
        /// Fetches refreshed drive info for one row in the background, then writes its tag on the
        /// UI thread once the await resumes. Because it is async void, nothing can await it or
        /// catch its exceptions.
        /// </summary>
        private async void StampHealthTagAsync(ListViewItem item, BackupItem backupItem)
        {
            DriveSmartInfo info = await DriveSmart.GetInfoRefreshingAsync(backupItem.path);
            // The form may have closed, or the row may have been removed from the list, while the
            // lookup was pending. A removed row has a null ListView, and in either case the result
            // is dropped.
            if (IsDisposed || item.ListView == null)
                return;

            // A null result and an "Unknown" verdict both clear the tag, so no badge is drawn. Any
            // other verdict string is stored exactly as returned.
            backupItem.HealthTag = info == null || info.Verdict == "Unknown" ? null : info.Verdict;
            SafeInvalidate(item);
        }

        /// <summary>
        /// Builds a rounded-rectangle outline from four quarter arcs going clockwise from the
        /// top-left corner, and CloseFigure draws the straight edges between them. For bounds
        /// (0,0,100,40) with radius 8, the diameter is 16 and the arcs sit at (0,0), (84,0),
        /// (84,24) and (0,24). The caller owns the returned GraphicsPath and must dispose it.
        /// </summary>
        private static GraphicsPath RoundedPath(Rectangle bounds, int radius)
        {
            int diameter = radius * 2;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Returns the first letter in s, upper-cased with the current culture, or "#" if s has no
        /// letters. For example, "_3abc" gives "A" and "123" gives "#". s must not be null, because
        /// foreach over a null string throws.
        /// </summary>
        private static string FirstLetter(string s)
        {
            foreach (char ch in s)
            {
                if (char.IsLetter(ch))
                    return ch.ToString().ToUpper();
            }
            return "#";
        }

        /// <summary>
        /// Finds the first IsAdd row and returns its index, or the item count when there is none.
        /// The result can therefore be used as an insertion index that keeps new rows above the add
        /// row. For rows [A, B, Add] it returns 2, and for rows [A, B] it also returns 2.
        /// </summary>
        private static int FirstAddRowIndex(ListView lv)
        {
            for (int i = 0; i < lv.Items.Count; i++)
            {
                BackupItem backupItem = lv.Items[i].Tag as BackupItem;
                if (backupItem != null && backupItem.IsAdd)
                    return i;
            }
            return lv.Items.Count;
        }

        /// <summary>
        /// Only affects the Next button while the detailed panel is on screen; on any other panel
        /// the call does nothing.
        /// </summary>
        private void SetProceedEnabled(bool on)
        {
            if (iSELECTED_WIZARD_PANEL == (int)WizardPanel.BackupSelectionDetailed)
                buttonNext.Enabled = on;
        }

        /// <summary>
        /// Hooks the search, select-all, select-none and category checkbox handlers a single time,
        /// then applies the first search gate.
        /// </summary>
        private void WireDetailedPanelEvents()
        {
            if (_detailedEventsWired)
                return;
            _detailedEventsWired = true;

            // Keeps the label's designer text before any gating happens, so that RefreshSearchGate
            // can put it back once search becomes available.
            _searchLabelIdleText = labelSearchBackup.Text;

            buttonSearch.Click += (s, e) => OpenSearchDialog();
            textBoxSearechBackup.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // Stops the Enter key from reaching the text box, so it neither beeps nor is
                    // handled a second time.
                    e.SuppressKeyPress = true;
                    OpenSearchDialog();
                }
            };
            button1.Click += (s, e) => SetAllChecked(true);
            buttonSelectNone.Click += (s, e) => SetAllChecked(false);
            // CheckedChanged also fires when code sets Checked, so changing this checkbox from
            // code ticks or unticks every row as well.
            checkBoxSelectAllInCategory.CheckedChanged += (s, e) => SetAllChecked(checkBoxSelectAllInCategory.Checked);

            // Without this call the search row would keep its designer enabled state until some
            // other refresh happened.
            RefreshSearchGate();
        }

        /// <summary>
        /// A scan counts as running while a walker batch is flagged, or while any non-add row is
        /// still Pending or Scanning. An empty list with no batch running returns false.
        /// </summary>
        private bool ObjectsScanStillRunning()
        {
            if (_objectsScanInProgress)
                return true;

            foreach (ListViewItem item in listViewBackupObjects.Items)
            {
                BackupItem backupItem = item.Tag as BackupItem;
                if (backupItem != null && !backupItem.IsAdd)
                {
                    if (backupItem.State == ScanState.Pending || backupItem.State == ScanState.Scanning)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Proceeds straight away when no scan is running, and only in that case is the
        /// confirmation delegate left uncalled. While a scan runs, the delegate's answer decides
        /// whether to proceed.
        /// </summary>
        internal static bool ResolveProceedFromDetailedPanel(bool scanRunning, Func<bool> confirmProceed)
        {
            if (!scanRunning)
                return true;
            return confirmProceed();
        }

        /// <summary>
        /// True only for the detailed selection panel; every other panel lets the user move on with
        /// nothing ticked.
        /// </summary>
        internal static bool MustHaveSomethingTicked(WizardPanel panel)
        {
            return panel == WizardPanel.BackupSelectionDetailed;
        }

        /// <summary>
        /// Asks whether to leave the step while sizes are still being measured. It returns true
        /// only when the dialog result is the stop button. Choosing stay, or any other result such
        /// as cancelling with Esc, returns false, so the user stays on the step. Stay is the
        /// default button.
        /// </summary>
        private bool ConfirmProceedWhileScanning(IWin32Window owner)
        {
            TaskDialogButton stayButton = new TaskDialogButton("Stay and let the size scan finish (recommended)", true, true);
            TaskDialogButton stopButton = new TaskDialogButton("Stop the scan, I do not need size estimates", true, true);

            TaskDialogPage page = new TaskDialogPage
            {
                Caption = "Folder Size Scan Still Running",
                Heading = "Moving on now will stop the scan",
                Icon = TaskDialogIcon.Warning,
                SizeToContent = true,
                AllowCancel = true,
                Text = "Budgie Backup is still gathering the size of your folders and files.\n\n" +
                       "If you continue now, that scan will stop and you won't see the size of all your backupable data.\n\n" +
                       "You can continue anyway, or stay on this step and let the scan finish."
            };
            page.Buttons.Add(stayButton);
            page.Buttons.Add(stopButton);
            page.DefaultButton = stayButton;

            return DialogLog.ShowTaskDialog(owner, page) == stopButton;
        }

        private void RefreshSearchGate()
        {
            if (IsDisposed)
                return;

            // Search opens up only when the list has been built and no scan is running, because it
            // searches the measured rows.
            bool ready = _objectsListBuilt && !ObjectsScanStillRunning();

            // After the first pass, a refresh returns early if the box and button already match
            // the wanted state. The label and the tooltips are only rewritten when that state
            // actually changes.
            if (_searchGateApplied && textBoxSearechBackup.Enabled == ready && buttonSearch.Enabled == ready)
                return;
            _searchGateApplied = true;

            textBoxSearechBackup.Enabled = ready;
            buttonSearch.Enabled = ready;
            labelSearchBackup.Enabled = ready;

            if (ready)
            {
                // Falls back to the current text if WireDetailedPanelEvents has not yet stored the
                // idle text.
                labelSearchBackup.Text = _searchLabelIdleText ?? labelSearchBackup.Text;
                toolTip.SetToolTip(textBoxSearechBackup, "Search across all detected backup items by name or path.");
                toolTip.SetToolTip(buttonSearch, "Run the search using the text entered.");
                return;
            }

            toolTip.SetToolTip(textBoxSearechBackup, "Search is unavailable until every folder size has finished scanning - the search works off the measured folder list.");
            toolTip.SetToolTip(buttonSearch, "Search is unavailable until every folder size has finished scanning - the search works off the measured folder list.");
            // Focus moves to the list while search is unavailable, so keyboard input is not left
            // on a disabled box.
            if (textBoxSearechBackup.Focused)
                listViewBackupObjects.Focus();
        }

        /// <summary>
        /// Stretches the single column to the list's client width minus one, and skips the work
        /// when the width matches the one already painted. For example, a client width of 500 gives
        /// a column width of 499. Math.Max keeps the column at least 1 pixel wide when the client
        /// width is 0 or 1.
        /// </summary>
        private void SyncObjectsListWidth()
        {
            ListView lv = listViewBackupObjects;
            if (lv == null || lv.IsDisposed || lv.Columns.Count == 0)
                return;

            int width = lv.ClientSize.Width;
            if (width == _objectsListPaintedWidth)
                return;
            _objectsListPaintedWidth = width;

            int columnWidth = Math.Max(1, width - 1);
            if (lv.Columns[0].Width != columnWidth)
                lv.Columns[0].Width = columnWidth;
            // Invalidates every time the width changes, even if the column width was already
            // right, so rows are redrawn at the new width.
            lv.Invalidate();
        }

        /// <summary>
        /// Re-syncs the column width and repaints, but only once the list is ready and neither the
        /// form nor the list has been disposed.
        /// </summary>
        private void RepaintObjectsList()
        {
            if (!_objectsListReady || IsDisposed)
                return;

            ListView lv = listViewBackupObjects;
            if (lv == null || lv.IsDisposed)
                return;

            SyncObjectsListWidth();
            lv.Invalidate();
        }

        /// <summary>
        /// Gives the list the progress bar's left edge and width, plus the width of its vertical
        /// scroll bar when one is visible, so the row area lines up under the bar. For example, a
        /// 600-pixel bar with a 17-pixel scroll bar makes the list 617 pixels wide.
        /// </summary>
        private void AlignObjectsListToProgressBar()
        {
            if (IsDisposed || _aligningObjectsList)
                return;

            ListView lv = listViewBackupObjects;
            ProgressBar bar = progressBarScanningFolderSize;
            if (lv == null || bar == null)
                return;

            _aligningObjectsList = true;
            try
            {
                int scrollBarWidth = 0;
                // The style is only read once the handle exists, because reading Handle earlier
                // would create the native window.
                if (lv.IsHandleCreated && (GetWindowLong(lv.Handle, GWL_STYLE) & WS_VSCROLL) != 0)
                    scrollBarWidth = SystemInformation.VerticalScrollBarWidth;

                int left = bar.Left;
                int width = bar.Width + scrollBarWidth;
                // Left and Width are only written when they differ, which avoids needless layout
                // passes.
                if (lv.Left != left || lv.Width != width)
                {
                    lv.Left = left;
                    lv.Width = width;
                }
                SyncObjectsListWidth();
            }
            finally
            {
                _aligningObjectsList = false;
            }
        }

        /// <summary>
        /// Sets the BackupItem.Checked flag on every non-add row, not ListViewItem.Checked, so the
        /// list is invalidated to redraw the ticks. The totals are then recomputed from the new
        /// selection.
        /// </summary>
        private void SetAllChecked(bool on)
        {
            foreach (ListViewItem item in listViewBackupObjects.Items)
            {
                BackupItem backupItem = item.Tag as BackupItem;
                if (backupItem != null && !backupItem.IsAdd)
                    backupItem.Checked = on;
            }
            listViewBackupObjects.Invalidate();
            UpdateBackupTotals();
        }

        /// <summary>
        /// F5 rescans every row, but only on the detailed panel once the list is ready, and
        /// returning true consumes the key. keyData includes modifier keys, so a combination such
        /// as Ctrl+F5 does not match and goes on to normal handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F5 && iSELECTED_WIZARD_PANEL == (int)WizardPanel.BackupSelectionDetailed && _objectsListReady)
            {
                RescanAllObjects();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
