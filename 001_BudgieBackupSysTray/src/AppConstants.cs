using System;

namespace BudgieBackupSysTray;

/// <summary>
/// Every magic string the tray app needs - kept in one place so they cannot drift.
/// </summary>
internal static class AppConstants
{
    // ---- identity -----------------------------------------------------------

    public const string AppName = "Budgie Backup";
    public const string CompanyName = "Braroren.com";

    /// <summary>Our own version, for show only - never compared against anything.</summary>
    public static string Version { get; } = ReadOwnVersion();

    /// <summary>
    /// Reflection can throw or return a null version in unusual hosting. Either way the fallback
    /// string is shown, so the version display never fails.
    /// </summary>
    private static string ReadOwnVersion()
    {
        try
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (v is not null) return v.ToString();
        }
        catch
        {
            // fall through to the fixed fallback below
        }
        // This is only a display string. Nothing parses or compares it, so any fixed text would
        // do.
        return "0.0.0.0";
    }

    /// <summary>ProcessName.</summary>
    public const string TrayAppName = "BudgieBackupSysTray";

    // ---- registry -----------------------------------------------------------

    /// <summary>The one registry key the whole suite keeps its settings under. HKCU.</summary>
    public const string RegAppKey = @"Software\Braroren.com\Budgie Backup";

    /// <summary>
    /// This is nested under RegAppKey. Keep the two prefixes identical, or the Settings values end
    /// up under a different root from the path values.
    /// </summary>
    public const string RegSettingsKey = @"Software\Braroren.com\Budgie Backup\Settings";
    /// <summary>
    /// The Recent subkey sits beside Settings under the same app key.
    /// </summary>
    public const string RegRecentKey = @"Software\Braroren.com\Budgie Backup\Recent";

    /// <summary>
    /// The value name is spelled exactly as it stands, because other programs in the suite read and
    /// write this name. Correcting the spelling here would lose the existing value.
    /// </summary>
    public const string ValLastSavedBackupFile = "LastSavesBudgieBackupFile";
    public const string ValRecentActivity = "RecentActivity";
    /// <summary>
    /// This is the cap on how many recent-file entries are kept.
    /// </summary>
    public const int RecentFileCount = 10;

    /// <summary>
    /// Recent activity is re-read on this timer. It is shorter than nothing, so changes made by
    /// other apps show up within about three minutes.
    /// </summary>
    public static readonly TimeSpan RecentActivityPollInterval = TimeSpan.FromMinutes(3);

    /// <summary>The suite's Schedules subkey.</summary>
    public const string RegSchedulesKey = @"Software\Braroren.com\Budgie Backup\Schedules";

    /// <summary>The suite's SyncPhone subkey.</summary>
    public const string RegSyncPhoneKey = @"Software\Braroren.com\Budgie Backup\SyncPhone";

    // ---- scheduling ---------------------------------------------------------

    /// <summary>The Task Scheduler folder the suite's scheduled tasks live in.</summary>
    public const string TaskFolder = @"\Budgie Backup";

    /// <summary>All tasks we own start with this so a list can find them.</summary>
    public const string TaskNamePrefix = "Budgie Backup - ";

    /// <summary>
    /// A SchTasks call that runs past 45 seconds is treated as hung, not waited on forever.
    /// </summary>
    public static readonly TimeSpan SchTasksTimeout = TimeSpan.FromSeconds(45);

    /// <summary>Highest .budgiebackup format version the suite understands.</summary>
    public const int BudgieBackupMaxFormatVersion = 16;

    /// <summary>
    /// The extension includes the leading dot, so it can be compared directly with
    /// Path.GetExtension results.
    /// </summary>
    public const string BudgieBackupExtension = ".budgiebackup";
    /// <summary>
    /// The filter is pipe-separated pairs of label and pattern, in the form WinForms file dialogs
    /// expect. Keep an even number of parts.
    /// </summary>
    public const string BudgieBackupFileFilter = "Budgie Backup files (*.budgiebackup)|*.budgiebackup|All files (*.*)|*.*";

    /// <summary>FAT32's per-FILE ceiling. NOT the volume ceiling - only individual files
    /// cap at 4 GiB.</summary>
    public const long FatMaxSingleFileBytes = 0xFFFFFFFFL;

    /// <summary>Free-space headroom required for a scheduled backup.</summary>
    public const double ScheduleFreeSpaceHeadroom = 1.05;  // +5%

    /// <summary>
    /// This is the upper bound on how many schedules may exist at once.
    /// </summary>
    public const int MaxSchedules = 50;

    // ---- sibling executables + their own registry values (HKCU\Software\Braroren.com\Budgie Backup) -

    public const string ValCreatePath = "CreateBudgieBackupFilePath";
    /// <summary>
    /// Each Val...Path name must match the value the sibling installer writes under RegAppKey.
    /// AppPaths.ResolveCore pairs each one with its exe.
    /// </summary>
    public const string ValRunPath = "RunBudgieBackupFilePath";
    public const string ValSysTrayPath = "BudgieBackupSysTrayPath";
    public const string ValUpdaterPath = "BudgieBackupUpdaterPath";
    public const string ValSyncPath = "BudgieBackupSyncPath";
    public const string ValScreenSaverPath = "BudgieBackupScreenSaverPath";

    // ---- HKLM App Paths fallback --------------------------------------------

    public const string AppPathsKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths";

    // ---- startup ------------------------------------------------------------

    /// <summary>HKCU Run. Per-user, needs no UAC elevation.</summary>
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// This is the Run value name under RunKey. AppPaths reads, writes and deletes it by this exact
    /// name, so renaming it orphans any existing entry.
    /// </summary>
    public const string RunValueName = "BudgieBackupSysTray";

    /// <summary>
    /// The user's intent, stored next to the rest of the suite's registry settings.
    /// Deliberately SEPARATE from the Run value, so an absent Run value does not by itself
    /// mean the user switched it off.
    /// <para/>
    /// Value is the string "True"/"False". Reads tolerate REG_DWORD 1/0 and stray text too.
    /// </summary>
    public const string ValStartOnStartup = "BudgieBackupSysTray-StartOnStarup";

    // ---- server status ------------------------------------------------------

    /// <summary>
    /// Service status source: the public Instatus status page and its summary.json.
    /// No account, token or API keys involved.
    /// </summary>
    public const string StatusPageUrl = "https://braroren.instatus.com/";

    /// <summary>
    /// Polling reads this JSON endpoint. StatusPageUrl is the page shown to people.
    /// </summary>
    public const string StatusSummaryJsonUrl = "https://braroren.instatus.com/summary.json";

    /// <summary>
    /// This boolean setting is stored under the suite's registry. When it is missing,
    /// AutoCheckServerStatusDefault applies.
    /// </summary>
    public const string ValAutoCheckServerStatus = "AutoCheckServerStatus";

    /// <summary>Default when the value is missing.</summary>
    public const bool AutoCheckServerStatusDefault = true;

    /// <summary>
    /// With a 5-minute poll and a 20-second timeout, a hung request always ends long before the
    /// next poll is due.
    /// </summary>
    public static readonly TimeSpan ServerStatusPollInterval = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan ServerStatusTimeout = TimeSpan.FromSeconds(20);

    // ---- CreateBudgieBackupFile ---------------------------------------------

    public const string ValCreateSkipWelcomeScreen = "CreateSkipWelcomeScreen";
    /// <summary>
    /// By default the welcome screen is shown.
    /// </summary>
    public const bool CreateSkipWelcomeScreenDefault = false;

    // ---- executables --------------------------------------------------------

    public const string CreateExe = "CreateBudgieBackupFile.exe";
    /// <summary>
    /// These file names are the keys that App Paths is probed with under HKLM, and the names looked
    /// for side-by-side. They must match the installed files exactly.
    /// </summary>
    public const string RunExe = "RunBudgieBackupFile.exe";
    public const string SysTrayExe = "BudgieBackupSysTray.exe";
    public const string UpdaterExe = "BudgieBackupUpdater.exe";
    public const string SyncExe = "BudgieBackupSync.exe";
    /// <summary>
    /// The screen saver is a .scr file and its name contains a space. ResolvedApp.ProcessName still
    /// strips only the extension.
    /// </summary>
    public const string ScreenSaverScr = "Budgie Backup.scr";

    /// <summary>The intro video file name.</summary>
    public const string IntroVideoFileName = "intro.mp4";

    /// <summary>
    /// The documentation subfolder: <c>&lt;install folder&gt;\Documentation</c>.
    /// </summary>
    public const string DocSubFolder = "Documentation";

    /// <summary>The name of the verbose/debug output folder.</summary>
    public const string DebugFolderName = "Debug";

    /// <summary>Start-up flag: do everything, draw nothing.</summary>
    public const string ArgSilent = "/silent";

    /// <summary>Start-up flag: start minimised but normal otherwise.</summary>
    public const string ArgMinimised = "/minimised";

    // ---- documentation ------------------------------------------------------

    /// <summary>
    /// The FIXED documentation list, in fixed order, under
    /// <c>&lt;install folder&gt;\Documentation\</c>.
    /// </summary>
    public static readonly (string Label, string FileName)[] DocumentationFiles =
    {
        ("&Change Log", "change_log.txt"),
        ("&Disclaimer", "disclaimer.txt"),
        ("&Features", "features.txt"),
        ("&Known Bugs", "known_bugs.txt"),
        ("&Privacy", "privacy.txt"),
        ("&Read Me", "readme.txt"),
        ("Road&Map", "roadmap.txt"),
        ("Third Party &Licences", "third_party_licences.txt"),
    };

    /// <summary>
    /// The debug subfolders, one folder per app, named by file stem.
    /// </summary>
    public static readonly string[] DebugSubFolders =
    {
        "CreateBudgieBackupFile",
        "RunBudgieBackupFile",
        "BudgieBackupUpdater",
        "BudgieBackupSysTray",
        "BudgieBackupSync",
    };

    // ---- "For backups and recovery" links (Application Info) ----------------

    /// <summary>
    /// The "For backups and recovery" group: each product's own site, opened in the
    /// default browser.
    /// </summary>
    public static readonly (string Label, string Url)[] BackupAppLinks =
    {
        ("&Acronis True Image", "https://www.acronis.com/en/products/true-image/"),
        ("&Backblaze Cloud Backup", "https://www.backblaze.com/cloud-backup/personal"),
    };

    // ---- "Budgie Backup on the web" links (Application Info) -----------------

    /// <summary>
    /// The "Budgie Backup on the web" group: each page opened in the default browser.
    /// </summary>
    public static readonly (string Label, string Url)[] BrarorenLinks =
    {
        ("BudgieBackup.example", "https://budgiebackup.example"),
        ("&Braroren.com", "https://braroren.com/"),
        ("Braroren.com - &Budgie Backup - Alpha Tetsers", "https://braroren.com/utilities/budgiebackup/"),
    };

    // ---- Utility menu -------------------------------------------------------

    /// <summary>
    /// The Utility menu: top-level groups, each with one or more items.
    /// <para/>
    /// The tuple's four elements are: Text (the item's caption), Target (the file or protocol
    /// URI to launch), Arguments, and Description (the tooltip blurb).
    /// </summary>
    public static readonly (string Group, (string Text, string Target, string Arguments, string Description)[] Items)[] UtilityMenu =
    {
        ("&Backup and Recovery", new[]
        {
            ("&System Restore...", "rstrui.exe", "",
                "Roll Windows back to an earlier restore point. Does not touch your documents."),
            ("&Create a Restore Point...", "SystemPropertiesProtection.exe", "",
                "System Protection: create a restore point now, or turn protection on for a drive."),
            ("&Recovery Options", "control.exe", "/name Microsoft.Recovery",
                "Control Panel recovery hub - System Restore, reset this PC, advanced startup."),
            ("&File History", "control.exe", "/name Microsoft.FileHistory",
                "Windows' own file versioning. Complements a Budgie Backup, it does not replace it."),
            ("Backup and Restore (&Windows 7)", "control.exe", "/name Microsoft.BackupAndRestoreCenter",
                "The legacy image-backup tool, still shipped in Windows 11."),
            ("Recovery (&Settings)", "ms-settings:recovery", "",
                "The modern Settings page for reset and advanced startup."),
        }),

        ("&Disks and Storage", new[]
        {
            ("Disk &Cleanup...", "cleanmgr.exe", "",
                "Free space by removing temporary files, old updates and recycle bin contents."),
            ("&Defragment and Optimise Drives...", "dfrgui.exe", "",
                "Optimise Drives: defragment HDDs and send TRIM to SSDs."),
            ("Disk &Management", "diskmgmt.msc", "",
                "Partitions, drive letters and volume health. Prompts for administrator."),
            ("&Storage Settings", "ms-settings:storagesense", "",
                "What is using your disk space, plus Storage Sense automatic cleanup."),
            ("&This PC (drives)", "explorer.exe", "shell:MyComputerFolder",
                "Open This PC in Explorer to see free space on every drive."),
            ("&BitLocker Drive Encryption", "control.exe",
                "/name Microsoft.BitLockerDriveEncryption",
                "Manage drive encryption. Windows Pro and Enterprise only."),
        }),

        ("System &Information", new[]
        {
            ("&System Information", "msinfo32.exe", "",
                "msinfo32: the full hardware, driver and component inventory."),
            ("&About Windows", "winver.exe", "",
                "winver: the exact Windows version and build number."),
            ("&DirectX Diagnostics", "dxdiag.exe", "",
                "dxdiag: display, sound and input device details."),
            ("System &Properties", "SystemPropertiesAdvanced.exe", "",
                "Advanced system settings: performance, user profiles, startup and recovery."),
            ("&Environment Variables...", "rundll32.exe",
                "sysdm.cpl,EditEnvironmentVariables",
                "Edit the user and system PATH and other environment variables."),
            ("About (&Settings)", "ms-settings:about", "",
                "The Settings version of the device and Windows specification page."),
        }),

        ("&Performance and Processes", new[]
        {
            ("&Task Manager", "taskmgr.exe", "",
                "Running processes, CPU, memory and disk usage."),
            ("&Resource Monitor", "resmon.exe", "",
                "Live disk, network, CPU and memory detail - useful while a backup runs."),
            ("&Performance Monitor", "perfmon.exe", "",
                "Performance counters and data collector sets."),
            ("Reliability &History", "perfmon.exe", "/rel",
                "A timeline of crashes and failures on this PC. Good first stop for 'it broke last Tuesday'."),
        }),

        ("&Management Consoles", new[]
        {
            ("&Computer Management", "compmgmt.msc", "",
                "The combined console: Event Viewer, Shared Folders, Services, Disk Management."),
            ("&Event Viewer", "eventvwr.msc", "",
                "Windows Logs > Application is where every Budgie Backup event ID is written."),
            ("&Services", "services.msc", "",
                "Windows services - including Volume Shadow Copy (VSS), which backups depend on."),
            ("&Device Manager", "devmgmt.msc", "",
                "Hardware and driver status."),
            ("&Task Scheduler", "taskschd.msc", "",
                "Scheduled tasks - where an automated backup would be set up."),
            ("Shared &Folders", "fsmgmt.msc", "",
                "Shares, open sessions and open files on this PC."),
            ("&Local Users and Groups", "lusrmgr.msc", "",
                "User accounts and groups. Windows Pro and Enterprise only."),
            ("&Registry Editor", "regedit.exe", "",
                "regedit. Budgie Backup's own settings live under HKCU\\Software\\Braroren.com."),
        }),

        ("&Security", new[]
        {
            ("&Windows Security", "windowsdefender:", "",
                "Virus and threat protection, firewall and account protection."),
            ("Windows Defender &Firewall", "control.exe", "firewall.cpl",
                "Firewall status and allowed apps."),
            ("Firewall (&Advanced Rules)", "wf.msc", "",
                "Inbound and outbound rules - useful if an upload is being blocked."),
            ("&User Account Control Settings", "UserAccountControlSettings.exe", "",
                "How often Windows asks for administrator confirmation."),
            ("&Certificate Manager", "certmgr.msc", "",
                "Certificates for the current user, including code-signing roots."),
        }),

        ("&Network", new[]
        {
            ("Network &Connections", "control.exe", "ncpa.cpl",
                "Adapters, their status and their properties."),
            ("Network and &Internet Settings", "ms-settings:network", "",
                "The Settings network hub - status, Wi-Fi, VPN and proxy."),
            ("Internet &Options", "control.exe", "inetcpl.cpl",
                "System-wide internet and proxy settings. A bad proxy can block bug report uploads."),
        }),

        ("Pro&grams and Updates", new[]
        {
            ("&Programs and Features", "control.exe", "appwiz.cpl",
                "Uninstall or change installed desktop programs."),
            ("&Installed Apps (Settings)", "ms-settings:appsfeatures", "",
                "The Settings version of the installed apps list."),
            ("Windows &Update", "ms-settings:windowsupdate", "",
                "Check for and install Windows updates."),
            ("&Optional Features", "ms-settings:optionalfeatures", "",
                "Add or remove optional Windows components."),
            ("&Startup Apps", "ms-settings:startupapps", "",
                "What starts when you log on - Budgie Backup System Tray appears here."),
            ("System &Configuration", "msconfig.exe", "",
                "msconfig: boot options and services."),
        }),
    };
}
