/*
 * Builds TrayApplicationContext against a fresh HKCU subkey and checks what its menu items do.
 * Each test writes the status URL for a free loopback port into the Updates key and turns the
 * automatic status check off before the tray is built. Clicks that open dialogs run inside an
 * Answer scope: a timer that answers each visible form and records its message in _answered until
 * the scope is disposed. Dispose clears the override and deletes both the subkey and the temp
 * folder. The class is in the "Registry" collection, so xUnit does not run it alongside other
 * classes in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using BudgieBackupSysTray;
using Microsoft.Win32;
using RunBudgieBackupFile;
using Xunit;
using static Ui;

// The tray as Program starts it: the context built with the registry in a throwaway subtree, its
// menu items clicked and every dialog answered from the test. The status check only ever reaches
// a stand-in on 127.0.0.1.
[Collection("Registry")]
public sealed class TrayTests : IDisposable
{
    /// <summary>
    /// Relative to _root, which stands in for HKCU while the override is set.
    /// </summary>
    private const string AppKey = @"Software\Braroren.com\Budgie Backup";
    private readonly string _regPath = @"Software\BudgieBackupTests\" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Kept open for the whole test and handed to RegistryRoot as the override.
    /// </summary>
    private readonly RegistryKey _root;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "traytests-" + Guid.NewGuid().ToString("N"));
    private readonly int _statusPort;
    /// <summary>
    /// Message texts in the order the dialogs appeared; tests index or Single it.
    /// </summary>
    private readonly List<string> _answered = new();

    public TrayTests()
    {
        Directory.CreateDirectory(_dir);
        _root = Registry.CurrentUser.CreateSubKey(_regPath);
        RegistryRoot.SetOverrideForTests(_root);
        // Port 0 lets the OS choose a free port. The listener is stopped at once so that
        // HttpListener can bind that port later.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _statusPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The status check reads this URL; nothing listens on it until a test starts the listener.
        using (var updates = _root.CreateSubKey(AppKey + @"\Updates"))
            updates.SetValue("LocationStatusJSON", $"http://127.0.0.1:{_statusPort}/summary.json");
        // Checks run only when a test asks for one.
        using (var settings = _root.CreateSubKey(AppKey + @"\Settings"))
            settings.SetValue("AutoCheckServerStatus", 0, RegistryValueKind.DWord);
    }

    public void Dispose()
    {
        // Cleared first, so no later registry call reaches a key that is about to be deleted.
        RegistryRoot.SetOverrideForTests(null);
        Registry.CurrentUser.DeleteSubKeyTree(_regPath, false);
        // Recursive, so log folders and executables written by a test go too.
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void TheMenuReachesEveryJobOfTheTray()
    {
        using var tray = new TrayApplicationContext(startMinimised: true);
        // OfType skips separators, and Plain strips the & mnemonics before comparing.
        var items = tray.TrayIcon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Select(i => Plain(i.Text)).ToArray();
        Assert.Equal(new[]
        {
            "Create Budgie Backup File...", "Run Budgie Backup File...", "Schedules", "Fav Folders...", "Fav Files...",
            "Find backup files...", "Sync iPhone photos...", "Programs", "Utility", "Application Info", "Help",
            "Start with Windows", "Registry repair", "Clear all log folders...", "Stats and badges", "About...", "Exit",
        }, items);
        // Each Utility group's submenu has as many items as its group in AppConstants.UtilityMenu.
        Assert.Equal(AppConstants.UtilityMenu.Select(g => g.Items.Length),
            Item(tray, "Utility").DropDownItems.OfType<ToolStripMenuItem>().Select(g => g.DropDownItems.Count));
        // The documentation submenu holds one item per documentation file plus two more.
        Assert.Equal(AppConstants.DocumentationFiles.Length + 2, Item(tray, "Application Info", "Documentation").DropDownItems.Count);
        Assert.StartsWith("Server status: ", Item(tray, "Help").DropDownItems[0].Text);
        Assert.Equal("Schedule a backup…", Plain(Item(tray, "Schedules").DropDownItems[0].Text));
        // The same Icon instance, not just an equal one.
        Assert.Same(AppIcon.Icon, tray.TrayIcon.Icon);
        // With no totals in the registry, the tooltip text shows no runs.
        Assert.Equal("Budgie Backup - no backups run yet", tray.TrayIcon.Text);
    }

    [Fact]
    public void StartWithWindowsWritesAndRemovesTheRunValueAndStartUpRestoresIt()
    {
        using (var tray = new TrayApplicationContext(startMinimised: true))
        {
            // The first click turns it on: the Run value ends with the quoted executable path and
            // then /silent.
            Item(tray, "Start with Windows").PerformClick();
            Assert.EndsWith("\" /silent", RunValue());
            // The preference is stored as the string "True" or "False" under that name as spelled.
            Assert.Equal("True", Setting("BudgieBackupSysTray-StartOnStarup"));

            Item(tray, "Start with Windows").PerformClick();
            Assert.Null(RunValue());
            Assert.Equal("False", Setting("BudgieBackupSysTray-StartOnStarup"));

            // A third click leaves it on, so the preference is True when the tray is disposed.
            Item(tray, "Start with Windows").PerformClick();
        }
        // Another tool removes the Run value: the next start puts it back, as the preference says.
        using (var run = _root.CreateSubKey(AppConstants.RunKey)) run.DeleteValue(AppConstants.RunValueName);
        // Building the context again writes the Run value back because the preference is still
        // True.
        using (new TrayApplicationContext(startMinimised: true))
            Assert.EndsWith("\" /silent", RunValue());
    }

    [Fact]
    public void RegistryRepairRestoresADeletedUpdatesValue()
    {
        // LocationBase holds a valid URL and is kept; the fallback is malformed; LocationJSON is
        // never written, so it is missing.
        using (var updates = _root.CreateSubKey(AppKey + @"\Updates"))
        {
            updates.SetValue("LocationBase", "http://127.0.0.1:8765/");
            updates.SetValue("LocationManualFallback", "not a url");
        }
        using var tray = new TrayApplicationContext(startMinimised: true);
        // Disposing the Answer scope after the click stops its timer; the single report dialog is
        // answered OK.
        using (Answer("OK")) Item(tray, "Registry repair").PerformClick();

        using var key = _root.OpenSubKey(AppKey + @"\Updates");
        // The missing value is written with the default that the repair uses.
        Assert.Equal("https://updates.example/updates/version.json", key.GetValue("LocationJSON"));
        // A well-formed value is left alone even though it is not the default.
        Assert.Equal("http://127.0.0.1:8765/", key.GetValue("LocationBase"));
        Assert.Equal("https://updates.example/", key.GetValue("LocationManualFallback"));
        // Exactly one dialog, the repair report.
        var report = Assert.Single(_answered);
        Assert.Contains("(LocationJSON): Repaired - was missing", report);
        Assert.Contains("(LocationBase): AlreadyCorrect", report);
        Assert.Contains("(LocationManualFallback): Repaired - was malformed", report);
    }

    [Fact]
    public void ClearAllLogFoldersDeletesTheOldLogsItFindsAndReportsTheCount()
    {
        // The executable need not exist; the test places the log folder at
        // Debug\CreateBudgieBackupFile under the same folder.
        string create = Path.Combine(_dir, "CreateBudgieBackupFile.exe");
        using (var app = _root.CreateSubKey(AppKey)) app.SetValue("CreateBudgieBackupFilePath", create);
        string logs = Path.Combine(_dir, "Debug", "CreateBudgieBackupFile");
        Directory.CreateDirectory(logs);
        // Log, dialog, event-log and screenshot names, all with a timestamp, as the cleaner is
        // expected to match.
        var old = new[]
        {
            "CreateBudgieBackupFile-Debug-Log-20200101000000.txt",
            "CreateBudgieBackupFile-Debug-Dialogs-20200101000000.txt",
            "CreateBudgieBackupFile-Debug-EventLogs-20200101000000.txt",
            "20200101000000-CreateBudgieBackupFile-001-Welcome.png",
        }.Select(f => Path.Combine(logs, f)).ToArray();
        foreach (var f in old) File.WriteAllText(f, "old");
        // Matches none of those patterns, so it must survive.
        File.WriteAllText(Path.Combine(logs, "notes.txt"), "not a log");
        // Starts this session's log, which the cleaner must keep.
        VerboseLog.Log("the log this session writes");

        using var tray = new TrayApplicationContext(startMinimised: true);
        // Counted before the click, so the number in both dialogs must equal this preview; the
        // second part of the tuple is ignored.
        var (files, _) = DebugFolders.Preview(DebugFolders.Resolve());
        // Two dialogs in turn: the confirmation answered Yes, then the result answered OK.
        using (Answer("Yes", "OK")) Item(tray, "Clear all log folders...").PerformClick();

        Assert.All(old, f => Assert.False(File.Exists(f)));
        Assert.True(File.Exists(Path.Combine(logs, "notes.txt")));
        Assert.True(File.Exists(VerboseLog.LogFilePath));
        Assert.Contains($"Delete {files} log file(s)", _answered[0]);
        Assert.Contains($"{files} log file(s) deleted", _answered[1]);
        Assert.Contains("kept the log this session is writing", _answered[1]);
    }

    [Fact]
    public void StatsAndBadgesShowTheTotalsRunBudgieBackupFileWrote()
    {
        // Written the way RunBudgieBackupFile's BackupStats writes them: invariant-culture strings.
        using (var app = _root.CreateSubKey(AppKey))
        {
            // All stored as strings in invariant format, the only form the tray is fed here.
            app.SetValue("GlobalTotalRuns", "3");
            app.SetValue("GlobalTotalRunsSuccess", "2");
            app.SetValue("GlobalTotalRunsErrors", "1");
            app.SetValue("GlobalTotalGBBackedUp", "1.5");
            app.SetValue("GlobalTotalFilesBackedUp", "1200");
            app.SetValue("GlobalTotalFoldersBackedUp", "40");
            app.SetValue("GlobalTotalTimeBackingUpHours", "0.75");
            app.SetValue("GlobalLastRunUtc", "2026-01-02T03:04:05.0000000Z");
        }
        using (var badges = _root.CreateSubKey(AppKey + @"\Badges"))
            badges.SetValue("GB_1", "2026-01-02T03:04:05.0000000Z");

        using var tray = new TrayApplicationContext(startMinimised: true);
        // Two lines: counts with ticks and crosses, then 1.5 GB, 1200 shown as 1.2k, and 0.75 h
        // rounded to 0.8h.
        Assert.Equal("Runs 3  ✓2 ✗1\n1.5 GB · 1.2k files · 0.8h", tray.TrayIcon.Text);
        using (Answer("OK")) Item(tray, "Stats and badges").PerformClick();

        var report = Assert.Single(_answered);
        // Each name is padded to a fixed width before the colon.
        Assert.Contains("GlobalTotalRuns              : 3", report);
        Assert.Contains("GlobalTotalGBBackedUp        : 1.5   (1.5 GB)", report);
        Assert.Contains("GlobalLastRunUtc             : 2026-01-02T03:04:05.0000000Z", report);
        // An earned badge shows only the date part of its stored time.
        Assert.Contains("1 GB backed up   (2026-01-02)", report);
        // Shown as earned even though Badges has no key for it, because the total of 1200 reaches
        // 1,000.
        Assert.Contains("1,000 files backed up   (earned)", report);
        // A badge not yet reached shows its progress: 3 of 100 runs is 3%.
        Assert.Contains("100 backup runs   3 / 100  (3%)", report);
    }

    [Fact]
    public void AboutDiagnosticsNameTheThreeProgramsPaths()
    {
        // Keys such as "RunBudgieBackupFilePath" map to executables in the temp folder.
        var paths = new[] { "CreateBudgieBackupFile", "RunBudgieBackupFile", "BudgieBackupSysTray" }
            .ToDictionary(n => n + "Path", n => Path.Combine(_dir, n + ".exe"));
        using (var app = _root.CreateSubKey(AppKey))
            foreach (var p in paths)
            {
                // Empty files, so each path exists on disk.
                File.WriteAllText(p.Value, "");
                app.SetValue(p.Key, p.Value);
            }
        AppPaths.Refresh();

        using var tray = new TrayApplicationContext(startMinimised: true);
        string diagnostics = "";
        // Takes the About window's multiline text box text; the timer then closes the window if it
        // is still open.
        using (Answer(form => diagnostics = Find<TextBox>(form, t => t.Multiline).Text))
            Item(tray, "About...").PerformClick();
        AppPaths.Refresh();

        foreach (var p in paths)
        {
            // The key is left-aligned in 26 characters, then "= path".
            Assert.Contains($"{p.Key,-26} = {p.Value}", diagnostics);
            Assert.Contains($"    path         : {p.Value}", diagnostics);
        }
    }

    [Fact]
    public void CheckingServerStatusShowsTheStandInsIncidentAndUnknownOnceItIsStopped()
    {
        const string body = "{\"page\":{\"status\":\"HASISSUES\"},\"activeIncidents\":[{\"name\":\"Uploads down\",\"impact\":\"MAJOROUTAGE\"}]}";
        using var tray = new TrayApplicationContext(startMinimised: true);
        // The first Help item is kept so its text can be watched as the check completes.
        var statusItem = Item(tray, "Help").DropDownItems[0];

        var standIn = new HttpListener();
        standIn.Prefixes.Add($"http://127.0.0.1:{_statusPort}/");
        standIn.Start();
        // BeginGetContext is called once, so the listener answers a single request with the body.
        standIn.BeginGetContext(ar =>
        {
            var context = standIn.EndGetContext(ar);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }, null);

        Item(tray, "Help", "Check server status now").PerformClick();
        // Waits until the item shows the parsed result; the check completes away from the click.
        Pump(() => statusItem.Text == "Server status: Major outage");
        Assert.Equal(ServerStatusKind.MajorOutage, ServerStatus.Current.Kind);
        Assert.Equal("page.status = HASISSUES; worst active incident impact = MAJOROUTAGE.", ServerStatus.Current.Detail);

        // With the listener stopped, the next request cannot connect.
        standIn.Stop();
        Item(tray, "Help", "Check server status now").PerformClick();
        Pump(() => statusItem.Text == "Server status: Unknown");
        // The detail begins with the URL that could not be reached.
        Assert.StartsWith($"Could not reach http://127.0.0.1:{_statusPort}/summary.json", ServerStatus.Current.Detail);
    }

    [Fact]
    public void TheWorstRecognisedIncidentImpactDecidesTheStatus()
    {
        // A page status of " up ", padded and in lower case, still counts as operational.
        Assert.Equal(ServerStatusKind.Operational, ServerStatus.Parse("{\"page\":{\"status\":\" up \"}}").Kind);
        Assert.Equal(ServerStatusKind.Maintenance, ServerStatus.Parse("{\"page\":{\"status\":\"UNDERMAINTENANCE\"}}").Kind);
        // The unrecognised impact is ignored, and PARTIALOUTAGE outranks DEGRADEDPERFORMANCE.
        Assert.Equal(ServerStatusKind.PartialOutage, ServerStatus.Parse(
            "{\"page\":{\"status\":\"HASISSUES\"},\"activeIncidents\":[{\"impact\":\"DEGRADEDPERFORMANCE\"},{\"impact\":\"SOMETHINGNEW\"},{\"impact\":\"PARTIALOUTAGE\"}]}").Kind);
        // When no impact is recognised, the result is Unknown even though the page reports issues.
        Assert.Equal(ServerStatusKind.Unknown, ServerStatus.Parse(
            "{\"page\":{\"status\":\"HASISSUES\"},\"activeIncidents\":[{\"impact\":\"SOMETHINGNEW\"}]}").Kind);
        // Text that is not JSON gives Unknown instead of throwing.
        Assert.Equal(ServerStatusKind.Unknown, ServerStatus.Parse("<html>").Kind);
    }

    /// <summary>
    /// Null when the Run key or the value is missing, or when the value is not a string.
    /// </summary>
    private string? RunValue()
    {
        using var run = _root.OpenSubKey(AppConstants.RunKey);
        return run?.GetValue(AppConstants.RunValueName) as string;
    }

    private string? Setting(string name)
    {
        using var settings = _root.OpenSubKey(AppConstants.RegSettingsKey);
        return settings?.GetValue(name) as string;
    }

    private static string Plain(string text) => text.Replace("&", "");

    /// <summary>
    /// Follows menu texts level by level; Single throws when a level has no match or more than one.
    /// </summary>
    private static ToolStripMenuItem Item(TrayApplicationContext tray, params string[] path)
    {
        ToolStripItemCollection items = tray.TrayIcon.ContextMenuStrip.Items;
        ToolStripMenuItem found = null!;
        foreach (var text in path)
        {
            found = items.OfType<ToolStripMenuItem>().Single(i => Plain(i.Text) == text);
            items = found.DropDownItems;
        }
        return found;
    }

    /// <summary>Answers the dialogs that open, in order, with the given buttons; their text is kept in _answered.</summary>
    private IDisposable Answer(params string[] buttons)
    {
        // Each dialog takes the next button text; a dialog with no text left makes Dequeue throw
        // inside the tick.
        var queue = new Queue<string>(buttons);
        return Answer(form =>
        {
            // Mono's MessageBox draws its text itself rather than in a Label.
            var message = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Uses the private msgbox_text field when the form has one, otherwise all of its texts
            // joined by spaces.
            _answered.Add(message?.GetValue(form) as string ?? string.Join(" ", Texts(form)));
            Find<Button>(form, b => Plain(b.Text) == queue.Dequeue()).PerformClick();
        });
    }

    /// <summary>
    /// Returns the timer itself, so disposing the scope stops the answering.
    /// </summary>
    private static IDisposable Answer(Action<Form> answer)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // A snapshot, because closing forms changes Application.OpenForms during the loop.
            foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
            {
                answer(open);
                // A form the answer left open is closed, so it cannot block the test.
                if (open.Visible) open.Close();
            }
        };
        timer.Start();
        return timer;
    }
}
