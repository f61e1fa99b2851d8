using System.Diagnostics;
using System.Runtime.Versioning;

namespace BudgieBackupSysTray;

/// <summary>
/// The tray icon and its menu: every job of the tray app starts from here.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class TrayApplicationContext : ApplicationContext
{
    internal readonly NotifyIcon TrayIcon;
    private readonly ContextMenuStrip _menu = new ContextMenuStrip { ShowItemToolTips = true };
    private readonly SynchronizationContext _ui;
    private readonly ShowInstanceWindow _showWindow;
    private ToolStripMenuItem _schedulesItem = null!, _statusItem = null!, _autoCheckItem = null!, _startWithWindowsItem = null!;

    public TrayApplicationContext(bool startMinimised)
    {
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        BuildMenu();
        _menu.Opening += (_, _) => RefreshMenu();

        TrayIcon = new NotifyIcon { Icon = AppIcon.Icon, ContextMenuStrip = _menu, Text = TooltipText(), Visible = true };
        _showWindow = new ShowInstanceWindow(() => TrayIcon.ShowBalloonTip(5000, AppConstants.AppName,
            "Budgie Backup is already running - its menu is on this tray icon.", ToolTipIcon.Info));

        AppPaths.ReconcileStartupState();
        ServerStatus.Changed += OnServerStatusChanged;
        ServerStatus.Start();

        VerboseLog.Write("Tray icon shown" + (startMinimised ? " (started minimised)." : "."));
        if (!startMinimised)
            TrayIcon.ShowBalloonTip(5000, AppConstants.AppName, "Budgie Backup is running in the tray.", ToolTipIcon.Info);
    }

    private void BuildMenu()
    {
        Add(_menu.Items, "&Create Budgie Backup File...", () => Launch(BudgieApp.Create));
        Add(_menu.Items, "&Run Budgie Backup File...", () => Launch(BudgieApp.Run));
        _menu.Items.Add(new ToolStripSeparator());
        _schedulesItem = Sub(_menu.Items, "Sc&hedules");
        Add(_menu.Items, "Fav F&olders...", () => ShowDialog(new FormFavFolders(AppIcon.Icon)));
        Add(_menu.Items, "Fav &Files...", () => ShowDialog(new FormFavFiles(AppIcon.Icon)));
        Add(_menu.Items, "Fi&nd backup files...", () => ShowDialog(new FormSearchBudgieBackup(AppIcon.Icon)));
        Add(_menu.Items, "Sync i&Phone photos...", () => ShowDialog(new FormReceiveIPhonePhotos(AppIcon.Icon)));
        _menu.Items.Add(new ToolStripSeparator());

        var programs = Sub(_menu.Items, "&Programs");
        Add(programs.DropDownItems, "Budgie Backup &Updater", () => Launch(BudgieApp.Updater));
        Add(programs.DropDownItems, "Budgie Backup &Sync", () => Launch(BudgieApp.Sync));
        Add(programs.DropDownItems, "Budgie Backup Screen &Saver", () => Launch(BudgieApp.ScreenSaver));

        var utility = Sub(_menu.Items, "&Utility");
        foreach (var (group, items) in AppConstants.UtilityMenu)
        {
            var sub = Sub(utility.DropDownItems, group);
            foreach (var (text, target, arguments, description) in items)
                Add(sub.DropDownItems, text, () => LaunchUtility(text, target, arguments)).ToolTipText = description;
        }

        var info = Sub(_menu.Items, "Application &Info");
        var docs = Sub(info.DropDownItems, "&Documentation");
        foreach (var (label, fileName) in AppConstants.DocumentationFiles)
            Add(docs.DropDownItems, label, () => OpenDocument(Locations.FindDocument(fileName), fileName));
        docs.DropDownItems.Add(new ToolStripSeparator());
        Add(docs.DropDownItems, "Intro &Video", () => OpenDocument(Locations.IntroVideoPath, AppConstants.IntroVideoFileName));
        info.DropDownItems.Add(new ToolStripSeparator());
        info.DropDownItems.Add(new ToolStripMenuItem("Budgie Backup on the web") { Enabled = false });
        foreach (var (label, url) in AppConstants.BrarorenLinks)
            Add(info.DropDownItems, label, () => ProcessLauncher.OpenUrl(url));
        info.DropDownItems.Add(new ToolStripSeparator());
        info.DropDownItems.Add(new ToolStripMenuItem("For backups and recovery") { Enabled = false });
        foreach (var (label, url) in AppConstants.BackupAppLinks)
            Add(info.DropDownItems, label, () => ProcessLauncher.OpenUrl(url));

        var help = Sub(_menu.Items, "&Help");
        _statusItem = Add(help.DropDownItems, "Server status", () => ProcessLauncher.OpenUrl(AppConstants.StatusPageUrl));
        Add(help.DropDownItems, "&Check server status now", () => ServerStatus.RequestCheck("user asked from the Help menu"));
        _autoCheckItem = Add(help.DropDownItems, "&Auto-check server status", () => ServerStatus.SetAutoCheckEnabled(!ServerStatus.IsAutoCheckEnabled()));

        _menu.Items.Add(new ToolStripSeparator());
        _startWithWindowsItem = Add(_menu.Items, "Start with &Windows", () => AppPaths.SetRunAtStartup(!AppPaths.IsRunAtStartupEnabled()));
        Add(_menu.Items, "Re&gistry repair", RepairRegistry);
        Add(_menu.Items, "C&lear all log folders...", ClearLogFolders);
        Add(_menu.Items, "&Stats and badges", () => Message(BackupStatsReader.Read().FullReport(), MessageBoxIcon.Information));
        Add(_menu.Items, "&About...", () => ShowDialog(new AboutForm(AppIcon.Icon)));
        _menu.Items.Add(new ToolStripSeparator());
        Add(_menu.Items, "E&xit", ExitThread);
        RefreshMenu();
    }

    private static ToolStripMenuItem Add(ToolStripItemCollection items, string text, Action onClick)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) =>
        {
            VerboseLog.Write("Tray menu: " + text.Replace("&", ""));
            onClick();
        };
        items.Add(item);
        return item;
    }

    private static ToolStripMenuItem Sub(ToolStripItemCollection items, string text)
    {
        var item = new ToolStripMenuItem(text);
        items.Add(item);
        return item;
    }

    /// <summary>Reads the settings the menu shows, so it is current each time it opens.</summary>
    private void RefreshMenu()
    {
        ScheduleMenu.Fill(_schedulesItem);
        _startWithWindowsItem.Checked = AppPaths.IsRunAtStartupEnabled();
        _autoCheckItem.Checked = ServerStatus.IsAutoCheckEnabled();
        ShowServerStatus(ServerStatus.Current);
        if (TrayIcon != null) TrayIcon.Text = TooltipText();
    }

    /// <summary>NotifyIcon.Text holds at most 63 characters.</summary>
    private static string TooltipText()
    {
        var text = BackupStatsReader.Read().CompactTooltip();
        return text.Length > 63 ? text[..63] : text;
    }

    private void OnServerStatusChanged(ServerStatusResult result) => _ui.Post(_ => ShowServerStatus(result), null);

    private void ShowServerStatus(ServerStatusResult result)
    {
        var dot = new Bitmap(12, 12);
        using (var g = Graphics.FromImage(dot))
        using (var brush = new SolidBrush(result.Colour))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.FillEllipse(brush, 1, 1, 10, 10);
        }
        _statusItem.Image?.Dispose();
        _statusItem.Image = dot;
        _statusItem.Text = "Server status: " + result.Caption;
        _statusItem.ToolTipText = result.Detail;
    }

    private static void Launch(BudgieApp which)
    {
        var app = AppPaths.Resolve(which);
        var outcome = ProcessLauncher.ActivateOrLaunch(app);
        if (outcome == LaunchOutcome.NotInstalled)
            Message(app.DisplayName + " was not found.\r\n\r\nLooked for " + app.ExeFileName + " (" + app.Source + ").", MessageBoxIcon.Warning);
        else if (outcome == LaunchOutcome.Failed)
            Message("Could not start " + app.DisplayName + ".\r\n\r\n" + app.ExePath, MessageBoxIcon.Warning);
    }

    private static void LaunchUtility(string text, string target, string arguments)
    {
        if (!ProcessLauncher.LaunchUtility(target, arguments, out bool cancelledAtUac))
            Message(cancelledAtUac
                ? text.Replace("&", "") + " was not opened - the administrator prompt was declined."
                : "Could not open " + text.Replace("&", "") + " (" + target + ").", MessageBoxIcon.Warning);
    }

    private static void OpenDocument(string? path, string fileName)
    {
        if (path is null || !ProcessLauncher.OpenDocument(path))
            Message("Could not open " + fileName + ".\r\n\r\nLooked in " + AppPaths.InstallFolder, MessageBoxIcon.Warning);
    }

    private static void RepairRegistry()
    {
        var report = RegistryRepair.Run();
        var text = new System.Text.StringBuilder("Registry repair (HKCU\\Software\\Braroren.com\\Budgie Backup\\Updates):\r\n\r\n");
        foreach (var item in report.Items)
            text.AppendLine($"{item.Label} ({item.ValueName}): {item.Outcome}" + (item.Reason is null ? "" : $" - was {item.Reason}, set to {item.Default}"));
        Message(text.ToString(), MessageBoxIcon.Information);
    }

    private static void ClearLogFolders()
    {
        var folders = DebugFolders.Resolve();
        var (files, bytes) = DebugFolders.Preview(folders);
        if (files == 0)
        {
            Message("There are no log files to clear.", MessageBoxIcon.Information);
            return;
        }
        if (DialogLog.Show($"Delete {files} log file(s) ({DebugFolders.FormatBytes(bytes)}) from the Budgie Backup log folders?",
                AppConstants.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        var result = DebugFolders.ClearAll(folders);
        Message($"{result.Deleted} log file(s) deleted, {DebugFolders.FormatBytes(result.BytesFreed)} freed." +
                (result.Skipped + result.Failed == 0 ? "" : $"\r\n{result.Skipped} skipped, {result.Failed} failed.") +
                (result.Notes.Count == 0 ? "" : "\r\n\r\n" + string.Join("\r\n", result.Notes)), MessageBoxIcon.Information);
    }

    private static void Message(string text, MessageBoxIcon icon) =>
        DialogLog.Show(text, AppConstants.AppName, MessageBoxButtons.OK, icon);

    private static void ShowDialog(Form form)
    {
        using (form) form.ShowDialog();
    }

    protected override void ExitThreadCore()
    {
        TrayIcon.Visible = false;
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ServerStatus.Changed -= OnServerStatusChanged;
            ServerStatus.Stop();
            TrayIcon.Dispose();
            _menu.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Hidden window that answers a second copy's "show existing instance" broadcast (Program.Main).</summary>
    private sealed class ShowInstanceWindow : NativeWindow
    {
        private readonly uint _message;
        private readonly Action _show;

        public ShowInstanceWindow(Action show)
        {
            _show = show;
            _message = NativeMethods.RegisterWindowMessage("BudgieBackupSysTray.ShowExistingInstance");
            CreateHandle(new CreateParams { Caption = AppConstants.TrayAppName });
        }

        protected override void WndProc(ref Message m)
        {
            if (_message != 0 && (uint)m.Msg == _message) _show();
            base.WndProc(ref m);
        }
    }
}
