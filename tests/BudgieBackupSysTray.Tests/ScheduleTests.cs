/*
 * Tests the tray's schedule editor and schedule storage by driving the real editor window through
 * its private fields, with a WinForms timer that acts while the editor's modal call blocks. A
 * static constructor creates an empty runner executable in a per-process temp folder, puts the
 * repo's stubs/bin first on PATH, and points environment variables at a tasks text file and a stub
 * log, so task creation is written to that text file. Each test instance points HKCU at a fresh
 * subkey, records the runner path there, refreshes AppPaths and deletes the tasks file. Dispose
 * clears the override and deletes the subkey. WriteBackupFile generates the backup files that
 * every test reads.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using BudgieBackupSysTray;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The tray's schedule jobs end to end: the schedule window on a file as Create Budgie Backup File
/// writes it, saved through the tray's Schedules menu into ScheduleStore and the schtasks stand-in.
/// HKCU is a throw-away key (RegistryRoot's test seam) and stubs/bin is on the PATH.
/// </summary>
public class ScheduleTests : IDisposable
{
    /// <summary>
    /// Static, so all tests in the class share one folder; the Guid keeps separate test processes
    /// apart.
    /// </summary>
    private static readonly string Temp = Path.Combine(Path.GetTempPath(), "budgie-sched-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// BUDGIE_SCHTASKS_FILE points the stub at this file; each line is one task, with its fields
    /// separated by tabs.
    /// </summary>
    private static readonly string TasksFile = Path.Combine(Temp, "schtasks.txt");
    /// <summary>
    /// Created empty in the static constructor and stored as the runner path in HKCU; the weekly
    /// test expects it as the task's program.
    /// </summary>
    private static readonly string RunnerExe = Path.Combine(Temp, "app", "RunBudgieBackupFile.exe");

    /// <summary>
    /// An instance field, so every test gets its own registry subkey.
    /// </summary>
    private readonly string TestKey = @"Software\BudgieBackupTests\" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Runs once before the first test; the environment changes apply to the whole process.
    /// </summary>
    static ScheduleTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RunnerExe)!);
        File.WriteAllText(RunnerExe, "");
        // Walks up from the test binaries until it finds a folder holding BudgieBackup.slnx, so
        // the tests must run from inside the repo tree.
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "BudgieBackup.slnx"))) repo = Path.GetDirectoryName(repo)!;
        // Prepended, so the stubs are found ahead of any program of the same name later on PATH.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("BUDGIE_SCHTASKS_FILE", TasksFile);
        Environment.SetEnvironmentVariable("BUDGIE_STUB_LOG", Path.Combine(Temp, "stubs.log"));
    }

    public ScheduleTests()
    {
        // The override must be in place before RegistryRoot.HKCU is used on the next lines, or the
        // value would go to the real key.
        RegistryRoot.SetOverrideForTests(Registry.CurrentUser.CreateSubKey(TestKey));
        // Installed as the installer leaves it: Run Budgie Backup File's path in HKCU.
        using (var key = RegistryRoot.HKCU.CreateSubKey(@"Software\Braroren.com\Budgie Backup"))
            key.SetValue("RunBudgieBackupFilePath", RunnerExe);
        // Called after the runner path is written, so AppPaths sees that value.
        AppPaths.Refresh();
        // Each test starts with no tasks file; File.Delete does not throw when the file is
        // missing.
        File.Delete(TasksFile);
    }

    public void Dispose()
    {
        // null! passes null through the non-nullable parameter to remove the override.
        RegistryRoot.SetOverrideForTests(null!);
        // With throwOnMissingSubKey false, a subkey that was never created does not throw.
        Registry.CurrentUser.DeleteSubKeyTree(TestKey, throwOnMissingSubKey: false);
    }

    [Fact]
    public void WeeklyScheduleFromTheMenuIsSavedAndHandedToTaskScheduler()
    {
        // unattended: true sets the three auto flags, so the readiness check can pass and enable
        // OK.
        string file = WriteBackupFile("Docs", Path.Combine(Temp, "dest"), unattended: true);

        // Drive calls the step on each timer tick until it returns true. Returning false just
        // waits for the next tick: the first tick drops the file, and later ticks wait until OK is
        // enabled.
        bool saved = Drive(() => ScheduleMenu.ShowEditor(null), form =>
        {
            if (Text(form, "_txtFile").Length == 0) { Drop(form, file); return false; }
            if (!Field<Button>(form, "_btnOk").Enabled) return false;
            // Index 1 is the weekly choice; the Frequency assertion below depends on it.
            Field<ComboBox>(form, "_cboFrequency").SelectedIndex = 1;
            // Ticks only the Mon and Wed boxes and clears every other day.
            foreach (CheckBox day in Field<CheckBox[]>(form, "_dayBoxes"))
                day.Checked = day.Text is "Mon" or "Wed";
            // Click posts the click, so any message box it raises opens after this tick has
            // returned.
            Click(Field<Button>(form, "_btnOk"));
            return true;
        });

        Assert.True(saved);
        // Assert.Single fails if there are no entries or more than one.
        ScheduleEntry entry = Assert.Single(ScheduleStore.LoadAll());
        // Mono keeps registry key names in lower case.
        Assert.Equal("Budgie Backup - Docs", entry.TaskName, ignoreCase: true);
        Assert.Equal(file, entry.FilePath);
        Assert.Equal(ScheduleFrequency.Weekly, entry.Frequency);
        Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Wednesday }, entry.Days);

        // The stub writes one line per task: task path, program, quoted file argument and a
        // schedule description.
        string task = Assert.Single(File.ReadAllLines(TasksFile));
        // Take(3) compares only the first three fields.
        Assert.Equal(new[] { @"\Budgie Backup\Budgie Backup - Docs", RunnerExe, "\"" + file + "\"" }, task.Split('\t').Take(3));
        // The description ends with a start time that changes from run to run, so only its start
        // is compared.
        Assert.StartsWith("Weekly on Monday,Wednesday from ", task.Split('\t')[3]);
    }

    [Fact]
    public void MissingDestinationVolumeIsShownAndBlocksTheSchedule()
    {
        // No drive Q: on this PC.
        string file = WriteBackupFile("Offsite", @"Q:\Budgie Backups", unattended: true);
        // Its destination is a real temp folder, so this file passes the destination check.
        string good = WriteBackupFile("Local", Path.Combine(Temp, "dest"), unattended: true);
        // Opening the editor with an existing entry loads the unreachable Offsite file first.
        var existing = new ScheduleEntry { FilePath = file, BackupName = "Offsite", TaskName = "Budgie Backup - Offsite" };
        List<string> rows = new();
        string verdict = "";
        // Makes the double drop happen only once, on the first tick after the first check is done.
        bool redropped = false;

        // Every assertion inside the step runs on the UI thread. A failure is caught by Drive,
        // which closes the forms and rethrows once ShowEditor returns.
        bool saved = Drive(() => ScheduleMenu.ShowEditor(existing), form =>
        {
            // Each step waits until _btnRecheck is enabled before it acts.
            if (Field<Button>(form, "_btnRecheck").Enabled == false) return false;
            // The Offsite file dropped again while the check of a good one is still running is
            // checked in its turn: the good file's report must not enable OK.
            if (!redropped) { Drop(form, good); Drop(form, file); redropped = true; return false; }
            verdict = Field<Label>(form, "_lblVerdict").Text;
            // Each row is the first column plus the third, for example "[X] The primary
            // destination is not available.".
            rows = Field<ListView>(form, "_checks").Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[2].Text).ToList();
            Assert.False(Field<Button>(form, "_btnOk").Enabled);
            // Cancel closes the editor without saving, which the next asserts check.
            Click(Field<Button>(form, "_btnCancel"));
            return true;
        });

        Assert.False(saved);
        Assert.StartsWith("Cannot be scheduled yet - 1 problem to fix.", verdict);
        Assert.Contains("[X] The primary destination is not available.", rows);
        Assert.Empty(ScheduleStore.LoadAll());
        // The tasks file may be absent or empty; either way, no task was created.
        Assert.False(File.Exists(TasksFile) && File.ReadAllText(TasksFile).Length > 0);
    }

    [Fact]
    public void MakeUnattendedSetsTheThreeFlagsAndKeepsABak()
    {
        // unattended: false writes all three flags as false, so the editor offers the fix button.
        string file = WriteBackupFile("Photos", Path.Combine(Temp, "dest"), unattended: false);
        // Kept so the .bak can be compared with the file as it was before the fix.
        string original = File.ReadAllText(file);
        // The step works in two phases: click the fix once, then wait for the file to be read
        // again.
        bool fixedIt = false;

        Drive(() => ScheduleMenu.ShowEditor(null), form =>
        {
            if (Text(form, "_txtFile").Length == 0) { Drop(form, file); return false; }
            Button fix = Field<Button>(form, "_btnFix");
            if (!fixedIt)
            {
                // Waits until the readiness check has shown the fix button and enabled it.
                if (!fix.Visible || !fix.Enabled) return false;
                // The & marks the mnemonic, and the label ends with a single ellipsis character.
                Assert.Equal("Make &unattended…", fix.Text);
                fixedIt = true;
                Click(fix);
                return false;
            }
            // The file is read again; with the flags set the button goes and the check passes.
            if (fix.Visible || !Field<Button>(form, "_btnOk").Enabled) return false;
            // Cancel, so only the rewrite of the file is checked here and no schedule is saved.
            Click(Field<Button>(form, "_btnCancel"));
            return true;
        });

        // The backup copy holds the exact text from before the fix.
        Assert.Equal(original, File.ReadAllText(file + ".bak"));
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        // These names must match, exactly, the JSON keys that WriteBackupFile writes.
        foreach (string flag in new[] { "AutoStartBackup", "AutoRepalceBackup", "AutoDoNotShowValidationPassedIfOK" })
            Assert.True(doc.RootElement.GetProperty(flag).GetBoolean(), flag);
        // The rewrite keeps the rest of the content: the name and both steps.
        Assert.Equal("Photos", doc.RootElement.GetProperty("BackupName").GetString());
        Assert.Equal(2, doc.RootElement.GetProperty("Steps").GetArrayLength());
    }

    [Fact]
    public void ScheduleIsListedInTheMenuAndDeletedFromBothPlaces()
    {
        string file = WriteBackupFile("Music", Path.Combine(Temp, "dest"), unattended: true);
        // Built directly, without the editor: daily, every 2 days, with a task name from
        // SanitiseTaskName. No TimeOfDay is set, yet the menu text expected below shows 02:00.
        var entry = new ScheduleEntry { FilePath = file, BackupName = "Music", TaskName = WindowsTaskScheduler.SanitiseTaskName("Music"), Frequency = ScheduleFrequency.Daily, DaysInterval = 2 };
        // On failure, why is passed as the assertion message.
        Assert.True(WindowsTaskScheduler.CreateOrUpdate(entry, out string why), why);
        Assert.True(ScheduleStore.Save(entry));

        var menu = new ToolStripMenuItem("Schedules");
        // Fill adds the schedule entries under the given item, after "Schedule a backup…".
        ScheduleMenu.Fill(menu);
        var listed = menu.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text.StartsWith("Music"));
        Assert.Equal("Music  -  Every 2 days at 02:00", listed.Text);

        // Delete is clicked inside Drive so its confirmation box is answered Yes. The step returns
        // true at once, because no editor window opens.
        Drive(() => { listed.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "&Delete").PerformClick(); return true; }, _ => true);

        Assert.Empty(ScheduleStore.LoadAll());
        // The tasks file is still there but has no lines left.
        Assert.Empty(File.ReadAllLines(TasksFile));
    }

    [Fact]
    public void FileInfoReadsWhatTheOtherProgramsWriteAndNeverThrows()
    {
        // extra is spliced in right after the opening brace, so these stats become top-level
        // properties.
        string file = WriteBackupFile("Stats", Path.Combine(Temp, "dest"), unattended: true,
            extra: "\"TotalRuns\": 2, \"TotalRunsSuccess\": 1, \"TotalRunsErrors\": 1, \"RunStats\": [ { \"Run\": 2, \"Success\": false, \"Summary\": \"Failed: 3 file(s)\" } ],");
        var info = BudgieBackupFileInfo.Load(file);
        Assert.True(info.Loaded, info.LoadError);
        // 3 MiB is the copy step's default bytes value, read from the stats JSON in its
        // TaskDescription.
        Assert.Equal(3L * 1024 * 1024, info.PayloadBytes);
        // Only step 1 is a CopyFolder step; step 2 is ExitAfterBackup.
        Assert.Equal(1, info.CopyStepCount);
        Assert.Equal("Failed: 3 file(s)", info.LastRun!.Summary);

        // Without declared bytes, the ApproxSize text is the size.
        WriteBackupFile("Stats", Path.Combine(Temp, "dest"), unattended: true, copyBytes: 0);
        // The same name writes to the same path, so the file is replaced. With bytes 0, the size
        // comes from "1.5 GB": 1.5 × 1024³ = 1,610,612,736.
        Assert.Equal((long)(1.5 * 1024 * 1024 * 1024), BudgieBackupFileInfo.Load(file).PayloadBytes);

        // Malformed JSON, a missing file and an empty path must each give Loaded false; an
        // exception would fail the test.
        File.WriteAllText(file, "{ not json");
        Assert.False(BudgieBackupFileInfo.Load(file).Loaded);
        Assert.False(BudgieBackupFileInfo.Load(Path.Combine(Temp, "gone.budgiebackup")).Loaded);
        Assert.False(BudgieBackupFileInfo.Load("").Loaded);
    }

    [Fact]
    public void OnlyFormatsNewerThanCreateWritesAreFlagged()
    {
        string file = WriteBackupFile("Version", Path.Combine(Temp, "dest"), unattended: true);
        // A local function that reloads the file on each call and looks for a check whose title
        // contains that phrase.
        bool Flagged() => ScheduleReadiness.Evaluate(BudgieBackupFileInfo.Load(file)).Checks.Any(c => c.Title.Contains("this build knows"));

        Assert.False(Flagged());
        // The replace relies on indented output writing "FormatVersion": 16 with one space after
        // the colon; 17 is one version past what the test files use.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"FormatVersion\": 16", "\"FormatVersion\": 17"));
        Assert.True(Flagged());
    }

    [Fact]
    public void DaysWrittenByHandWithSpacesStillRead()
    {
        // Written straight under the Schedules subkey, without ScheduleStore, the way a hand edit
        // would be.
        using (var key = RegistryRoot.HKCU.CreateSubKey(@"Software\Braroren.com\Budgie Backup\Schedules\Budgie Backup - Hand"))
        {
            key.SetValue("File", @"C:\x.budgiebackup");
            key.SetValue("Frequency", "Weekly");
            // Expected to read back as Monday and Friday: items are trimmed and matched without
            // regard to case, and the empty and unknown items are skipped.
            key.SetValue("Days", " Monday , friday,,nonsense ");
        }
        Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Friday }, Assert.Single(ScheduleStore.LoadAll()).Days);
    }

    [Fact]
    public void TheTimeSavedUnderACultureWithADotTimeSeparatorReadsBack()
    {
        // Cloned because the InvariantCulture instance is read-only and cannot take a new
        // separator.
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.DateTimeFormat.TimeSeparator = ".";
        var before = CultureInfo.CurrentCulture;
        // Only the save runs under the dot culture. finally restores the culture even if Save
        // throws, so LoadAll runs under the original culture.
        CultureInfo.CurrentCulture = culture;
        try { Assert.True(ScheduleStore.Save(new ScheduleEntry { FilePath = @"C:\x.budgiebackup", TaskName = "Budgie Backup - Evening", TimeOfDay = new TimeSpan(21, 30, 0) })); }
        finally { CultureInfo.CurrentCulture = before; }
        Assert.Equal(new TimeSpan(21, 30, 0), Assert.Single(ScheduleStore.LoadAll()).TimeOfDay);
    }

    // --- helpers -----------------------------------------------------------------------------

    /// <summary>A .budgiebackup as Create Budgie Backup File saves it (FormatVersion 16, indented, stats JSON in the copy step).</summary>
    private static string WriteBackupFile(string name, string destination, bool unattended, string extra = "", long copyBytes = 3L * 1024 * 1024)
    {
        // One source folder per backup name; CreateDirectory does nothing if the folder already
        // exists.
        string source = Path.Combine(Temp, "source-" + name);
        Directory.CreateDirectory(source);
        // Serialised to a string and stored in the step's TaskDescription. sizeMb uses integer
        // division: 3 MiB gives 3, and 0 gives 0.
        string stats = JsonSerializer.Serialize(new { path = source, dirs = 2, files = 10, sizeMb = copyBytes / (1024 * 1024), bytes = copyBytes, partial = false, exclusions = Array.Empty<object>() });
        // An anonymous object, serialised with its properties in the order declared here.
        var backup = new
        {
            FormatVersion = 16,
            SavedUtc = DateTime.UtcNow.ToString("o"),
            Computer = Environment.MachineName,
            BackupName = name,
            SaveTo = destination,
            PrimaryBackupLocation = destination,
            SecondaryBackupLocation = "",
            BackupToPrimary = true,
            BackupToSecondary = false,
            ApproxNumFiles = "10",
            ApproxNumDirectories = "2",
            ApproxSize = "1.5 GB",
            CompressionLevel = "None",
            CompressToZip = false,
            ForceSplitZipUnder4GB = false,
            PauseOnLostFocus = false,
            PlaySounds = false,
            ExitOnComplete = true,
            ShutdownOnComplete = false,
            PreventScreenSaverDuringBackup = false,
            AutoDoNotShowValidationPassedIfOK = unattended,
            AutoStartBackup = unattended,
            AutoRepalceBackup = unattended,
            Steps = new[]
            {
                new { Number = 1, Checked = true, TaskName = "CopyFolder", TaskDescription = stats, Command = $"Backup Type \"Mirror\"| Path \"{source}\"", BackupType = "Mirror" },
                new { Number = 2, Checked = true, TaskName = "ExitAfterBackup", TaskDescription = "Close Budgie Backup when the backup completes successfully.", Command = "%EXIT_ON_COMPLETE%", BackupType = "" },
            },
            Exclusions = Array.Empty<object>(),
        };
        string json = JsonSerializer.Serialize(backup, new JsonSerializerOptions { WriteIndented = true });
        // Replaces the opening brace with "{" + extra. extra must end with a comma, as the stats
        // test's does, to keep the JSON valid.
        if (extra.Length > 0) json = "{" + extra + json.Substring(1);
        // The file is named after the backup name, so writing the same name again overwrites it.
        string path = Path.Combine(Temp, name + ".budgiebackup");
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// Runs the tray's call with a UI timer beside it: each tick answers any message box with Yes (or OK),
    /// else hands the open schedule window to step until step says it is done.
    /// </summary>
    private static T Drive<T>(Func<T> call, Func<Form, bool> step)
    {
        // Holds the first exception a tick raises; it is rethrown only after call has returned.
        Exception? failure = null;
        // inStep stops a tick that fires while step is still running, for example inside a nested
        // message loop, from calling step again.
        bool done = false, inStep = false;
        var started = DateTime.UtcNow;
        // A WinForms timer ticks on the UI thread, and only while that thread pumps messages, as
        // the modal loop in call does.
        using var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (_, _) =>
        {
            try
            {
                Form[] open = Application.OpenForms.Cast<Form>().ToArray();
                // Any visible form other than the editor counts as a message box to answer.
                Form? box = open.FirstOrDefault(f => f.GetType().Name != "FormScheduleEdit" && f.Visible);
                Button? yes = box?.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") is "Yes" or "OK");
                // Returns without stepping, so open message boxes are always answered before the
                // editor is touched.
                if (yes != null) { Click(yes); return; }
                Form? form = open.FirstOrDefault(f => f.GetType().Name == "FormScheduleEdit" && f.Visible);
                // IsHandleCreated makes sure the window and its controls exist before the step
                // reads them.
                if (!done && !inStep && form != null && form.IsHandleCreated)
                {
                    inStep = true;
                    try { done = step(form); } finally { inStep = false; }
                }
                // Measured from the start of Drive and checked on every tick; the throw lands in
                // the catch below.
                if (DateTime.UtcNow - started > TimeSpan.FromSeconds(60)) throw new TimeoutException("The schedule window did not reach the expected state.");
            }
            catch (Exception ex)
            {
                failure ??= ex;
                timer.Stop();
                // Closes every open form, so the blocking call returns and the failure can be
                // rethrown.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Close();
            }
        };
        timer.Start();
        // Runs on the test thread and blocks; the ticks above happen inside its message loop.
        T result = call();
        timer.Stop();
        if (failure != null) throw new Xunit.Sdk.XunitException("UI step failed: " + failure);
        return result;
    }

    /// <summary>Clicked once the timer tick has returned: a tick does not fire again inside a dialog it opened.</summary>
    private static void Click(Button button) => button.BeginInvoke(new Action(button.PerformClick));

    /// <summary>
    /// Reads a private instance field of the form. A missing field fails with
    /// NullReferenceException, and a field of the wrong type fails the cast.
    /// </summary>
    private static T Field<T>(Form form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    private static string Text(Form form, string name) => Field<TextBox>(form, name).Text;

    /// <summary>Drops the file on the window, as Explorer would.</summary>
    private static void Drop(Form form, string file)
    {
        // FileDrop with a string array is the format Explorer supplies when files are dropped.
        var data = new DataObject(DataFormats.FileDrop, new[] { file });
        // Calls the protected OnDragDrop directly, so the form's DragDrop handling runs at once,
        // with no real drag.
        typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(form, new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
    }
}
