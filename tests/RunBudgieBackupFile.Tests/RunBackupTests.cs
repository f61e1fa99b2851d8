/*
 * Drives the backup runner's main window end to end: each test writes source folders and a JSON
 * backup definition under its own temp root, opens the definition on the form, clicks its buttons,
 * and then checks the copied files, archive, logs and registry counters. WithForm runs each body
 * on the shared UI thread. An Answerer timer clicks through every modal dialog and records its
 * caption and labels in Seen, and the tests assert on that record. PumpUntil and StartAndWait keep
 * window messages flowing while a run is in progress, so dialogs and progress updates can happen.
 * Dispose deletes the temp root.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using RunBudgieBackupFile;
using Xunit;

// The WinForms tests share Mono's one X11 connection: no two of them may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// RunBudgieBackupFile as the user drives it: FormMain opened behind the startup check, a
/// .budgiebackup file opened as the command line does, Start/Pause/Resume/Cancel clicked, and the
/// modal dialogs (validation report, final report, questions) answered from here.
/// </summary>
public class RunBackupTests : IDisposable
{
    /// <summary>
    /// xunit makes a new instance for each test, so every test gets a fresh folder and no files are
    /// shared between tests.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rbbf-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Cleanup errors are swallowed, so a file still held open cannot turn a passing test into
        // a failure.
        try { Directory.Delete(_root, true); } catch { }
    }

    /// <summary>
    /// Creates the folder if needed and returns its full path; calling it again with the same name
    /// returns the same folder.
    /// </summary>
    private string Dir(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    /// <summary>
    /// Writes `files` zero-filled files of `bytes` bytes each. Even indexes go in the top folder
    /// and odd ones in a "sub" folder, followed by one text file per extra name. For example,
    /// files=3 gives f000.bin, f002.bin and sub/f001.bin.
    /// </summary>
    private string Source(string name, int files, int bytes, params string[] extra)
    {
        string dir = Dir(name);
        for (int i = 0; i < files; i++)
            File.WriteAllBytes(Path.Combine(dir, i % 2 == 0 ? $"f{i:000}.bin" : Path.Combine(Dir(name + "/sub"), $"f{i:000}.bin")), new byte[bytes]);
        foreach (string e in extra)
            File.WriteAllText(Path.Combine(dir, e), "content of " + e);
        return dir;
    }

    /// <summary>
    /// TaskDescription is a JSON string nested inside the step, holding the path and the
    /// exclusions; its counts and sizes are fixed at 1.
    /// </summary>
    private static object CopyStep(int number, string path, params object[] exclusions) => new
    {
        Number = number, Checked = true, TaskName = "CopyFolder", BackupType = "",
        TaskDescription = JsonSerializer.Serialize(new { path, dirs = 1, files = 1, sizeMb = 1, bytes = 1L, partial = false, exclusions }),
        Command = $"Backup Type \"\"| Path \"{path}\"",
    };

    private static object Step(int number, string task) => new { Number = number, Checked = true, TaskName = task, TaskDescription = "", Command = "", BackupType = "" };

    /// <summary>
    /// Steps are the copy steps numbered from 1, then fixed numbers 10 to 13. The compress and
    /// secondary-copy steps are added only when requested, and BackupToSecondary follows whether a
    /// secondary path was given.
    /// </summary>
    private string BackupFile(string name, string saveTo, string[] sources, bool zip = false, string secondary = "", string backupName = "TestBackup")
    {
        var steps = new List<object>();
        for (int i = 0; i < sources.Length; i++)
            steps.Add(i == 0 ? CopyStep(i + 1, sources[i], new { Kind = "NamePattern", Value = "*.tmp", Enabled = true }) : CopyStep(i + 1, sources[i]));
        steps.Add(Step(10, "IncludeVerboseLog"));
        if (zip) steps.Add(Step(11, "CompressAfterBackup"));
        if (secondary.Length > 0) steps.Add(Step(12, "CopyPrimaryBackupToSecondaryBackupLocation"));
        steps.Add(Step(13, "EndStatisticsMessageBox"));
        string file = Path.Combine(_root, name + ".budgiebackup");
        File.WriteAllText(file, JsonSerializer.Serialize(new
        {
            FormatVersion = 16, BackupName = backupName, SaveTo = saveTo, PrimaryBackupLocation = saveTo,
            SecondaryBackupLocation = secondary, BackupToPrimary = true, BackupToSecondary = secondary.Length > 0,
            CompressToZip = zip, CompressionLevel = "Optimal", Steps = steps, Exclusions = new object[0],
        }));
        return file;
    }

    /// <summary>Answers every dialog that opens over the main window and keeps what it said.</summary>
    private sealed class Answerer : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks on the UI thread even while a modal dialog runs its own message
        /// loop, so it can click buttons in dialogs that are blocking the test code.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 150 };
        /// <summary>
        /// Each entry is the dialog caption, a newline, then its label texts joined by newlines;
        /// tests match the caption with StartsWith and the body with Contains.
        /// </summary>
        public readonly List<string> Seen = new List<string>();
        /// <summary>
        /// A form for which this returns true is neither recorded nor clicked.
        /// </summary>
        public Func<Form, bool>? Hold;
        /// <summary>
        /// Button texts in priority order; the first one found on a dialog is clicked, otherwise
        /// its first button. For example, a dialog with Yes and No gets No.
        /// </summary>
        public string[] Picks = { "No", "Use the saved results and start the backup", "OK", "Close" };

        public Answerer()
        {
            _timer.Tick += (_, _) =>
            {
                // The list is copied first because clicking closes forms, which changes OpenForms
                // during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (f is FormMain || f is FormLoadProgress || !f.Visible || f.IsDisposed || Hold?.Invoke(f) == true) continue;
                    var controls = All(f).ToList();
                    Seen.Add(f.Text + "\n" + string.Join("\n", controls.Where(c => c is Label).Select(c => c.Text)));
                    var buttons = controls.OfType<Button>().ToList();
                    var pick = Picks
                        .Select(t => buttons.FirstOrDefault(b => b.Text.Replace("&", "") == t)).FirstOrDefault(b => b != null)
                        ?? buttons.FirstOrDefault();
                    pick?.PerformClick();
                }
            };
            _timer.Start();
        }

        /// <summary>
        /// Walks every nested control depth-first, each parent before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control c) =>
            c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        public void Dispose() => _timer.Dispose();
    }

    /// <summary>
    /// Searches by Name through all nested controls; it throws if no control matches or if the
    /// match has a different type.
    /// </summary>
    private static T Ctl<T>(Form f, string name) where T : Control => (T)f.Controls.Find(name, true)[0];

    /// <summary>
    /// Polls done while processing window messages, so timers, dialogs and continuations on this
    /// thread keep running. It returns false on timeout instead of throwing, and with a done that
    /// is always false it works as a pumped delay.
    /// </summary>
    private static bool PumpUntil(Func<bool> done, int timeoutMs = 60000)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) return false;
            Application.DoEvents();
            Thread.Sleep(5);
        }
        return true;
    }

    /// <summary>FormMain as Program starts it, behind the startup check.</summary>
    private static void WithForm(Action<FormMain, Answerer> test) => UiThread.Run(() =>
    {
        // Both switches are set before the form is constructed, so they apply from the start.
        FormMain.SkipStartupCheckForTests = true;
        RemoteMonitorSettings.SetDisabled(true);
        // The answerer is created before the form, so its timer is already running when opening
        // the window brings up dialogs such as the update-check offer.
        using var answerer = new Answerer();
        using var form = new FormMain();
        form.Show();
        Application.DoEvents();
        try { test(form, answerer); }
        finally { form.Close(); Application.DoEvents(); }
    });

    private static void StartAndWait(FormMain form, Answerer answerer)
    {
        // Only dialogs recorded after this point count, so a report from an earlier run in the
        // same test cannot end the wait.
        int before = answerer.Seen.Count;
        Ctl<Button>(form, "btnStart").PerformClick();
        Assert.True(PumpUntil(() => answerer.Seen.Skip(before).Any(s => s.StartsWith("Backup Success") || s.StartsWith("Backup Failed"))),
            "the final report never appeared");
    }

    private static long RegistryTotal(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Braroren.com\Budgie Backup");
        // A missing key, a missing or non-string value, or unparsable text all read as 0.
        return long.TryParse(key?.GetValue(name) as string, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out long v) ? v : 0;
    }

    [Fact]
    public void OpeningAFileListsItsStepsAndPassesValidation_AMissingSourceIsReported()
    {
        string dest = Dir("dest");
        string good = BackupFile("good", dest, new[] { Source("docs", 2, 10), Source("photos", 2, 10) });
        string missing = BackupFile("missing", dest, new[] { Source("docs2", 2, 10), Path.Combine(_root, "gone") });
        WithForm((form, answerer) =>
        {
            // Started without a file on the command line, the window first offers the update check.
            Assert.StartsWith("Check for Updates", answerer.Seen[0]);
            // Seen is checked straight after this call, which relies on the validation report
            // having been shown and answered before the call returns.
            form.OpenBackupFile(good);
            var list = Ctl<ListView>(form, "lvSteps");
            // The four steps are two copy steps, the verbose-log step and the end-statistics step.
            Assert.Equal(4, list.Items.Count);
            Assert.Contains(list.Items.Cast<ListViewItem>(), i => i.SubItems[1].Text.Contains("Copy folder - photos"));
            Assert.Contains(answerer.Seen, s => s.Contains("Validation Passed"));
            Assert.True(Ctl<Button>(form, "btnStart").Enabled);

            form.OpenBackupFile(missing);
            // The second source path is never created, so validation has to fail.
            Assert.Contains(answerer.Seen, s => s.Contains("Validation FAILED") && s.Contains("does not exist on this computer"));
            Assert.False(Ctl<Button>(form, "btnStart").Enabled);
        });
    }

    [Fact]
    public void StartCopiesTheFoldersLeavesOutTheExcludedFileWritesTheLogsAndRecordsTheRun()
    {
        string dest = Dir("dest");
        string docs = Source("docs", 4, 1000, "notes.txt", "scratch.tmp");
        string file = BackupFile("copy", dest, new[] { docs, Source("photos", 3, 1000) });
        // The registry totals are per user and survive between runs, so the test compares the
        // change rather than absolute values.
        long runsBefore = RegistryTotal("GlobalTotalRuns"), filesBefore = RegistryTotal("GlobalTotalFilesBackedUp");
        WithForm((form, answerer) =>
        {
            form.OpenBackupFile(file);
            StartAndWait(form, answerer);
            Assert.Contains(answerer.Seen, s => s.StartsWith("Backup Success"));
        });
        string backup = Path.Combine(dest, "TestBackup");
        Assert.True(File.Exists(Path.Combine(backup, "docs", "notes.txt")));
        Assert.True(File.Exists(Path.Combine(backup, "docs", "sub", "f001.bin")));
        Assert.True(File.Exists(Path.Combine(backup, "photos", "f002.bin")));
        Assert.False(File.Exists(Path.Combine(backup, "docs", "scratch.tmp")));
        Assert.True(File.Exists(Path.Combine(backup, "TestBackup-Logs.zip")));
        // The run statistics are written back into the backup definition file itself.
        var stats = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
        Assert.Equal(1, stats.GetProperty("TotalRuns").GetInt32());
        Assert.Equal(1, stats.GetProperty("RunStats").GetArrayLength());
        Assert.Equal(runsBefore + 1, RegistryTotal("GlobalTotalRuns"));
        // Eight files: in docs, 4 .bin files plus notes.txt, with scratch.tmp excluded; in photos,
        // 3 .bin files.
        Assert.Equal(filesBefore + 8, RegistryTotal("GlobalTotalFilesBackedUp"));
    }

    [Fact]
    public void CompressToZipWritesAZipWhoseEntriesAreTheSourcesAndCopiesItToTheSecondary()
    {
        string dest = Dir("dest");
        string second = Dir("second");
        string file = BackupFile("zip", dest, new[] { Source("docs", 3, 500, "a.txt"), Source("music", 2, 500) }, zip: true, secondary: second);
        WithForm((form, answerer) =>
        {
            form.OpenBackupFile(file);
            StartAndWait(form, answerer);
            Assert.Contains(answerer.Seen, s => s.StartsWith("Backup Success"));
        });
        string zip = Path.Combine(dest, "TestBackup", "TestBackup.zip");
        using (var archive = ZipFile.OpenRead(zip))
        {
            // Every non-.txt entry is kept, but .txt entries only under docs, so any other text
            // entries do not affect the comparison.
            var names = archive.Entries.Select(e => e.FullName).Where(n => !n.EndsWith(".txt") || n.StartsWith("docs")).OrderBy(n => n).ToList();
            // docs holds three .bin files plus a.txt; music holds two, with the odd index placed
            // in sub.
            Assert.Equal(new[] { "docs/a.txt", "docs/f000.bin", "docs/f002.bin", "docs/sub/f001.bin", "music/f000.bin", "music/sub/f001.bin" }, names);
        }
        // After compression, no uncompressed copy of the sources is left beside the zip.
        Assert.False(Directory.Exists(Path.Combine(dest, "TestBackup", "docs")));
        Assert.Equal(new FileInfo(zip).Length, new FileInfo(Path.Combine(second, "TestBackup.zip")).Length);
    }

    [Fact]
    public void AFolderBackupIsCopiedToTheSecondaryLocation()
    {
        string dest = Dir("dest");
        string second = Dir("second");
        string file = BackupFile("secondary", dest, new[] { Source("docs", 3, 500, "a.txt") }, secondary: second);
        WithForm((form, answerer) =>
        {
            form.OpenBackupFile(file);
            StartAndWait(form, answerer);
            Assert.Contains(answerer.Seen, s => s.StartsWith("Backup Success"));
        });
        Assert.True(File.Exists(Path.Combine(second, "TestBackup", "docs", "a.txt")));
        Assert.True(File.Exists(Path.Combine(second, "TestBackup", "docs", "sub", "f001.bin")));
    }

    [Fact]
    public void PauseHoldsTheCopyUntilResume_CancelEndsCancelledWithNoPartialFileLeft()
    {
        string dest = Dir("dest");
        // 400 files of 256 KiB (100 MiB in all) make the run long enough to be paused partway
        // through.
        string file = BackupFile("long", dest, new[] { Source("big", 400, 256 * 1024) });
        string copied = Path.Combine(dest, "TestBackup", "big");
        // Returns 0 until the copy folder exists.
        int Count() => Directory.Exists(copied) ? Directory.GetFiles(copied, "*", SearchOption.AllDirectories).Length : 0;
        WithForm((form, answerer) =>
        {
            form.OpenBackupFile(file);

            // Pause as soon as copying has begun: the file in flight finishes, then nothing moves.
            Ctl<Button>(form, "btnStart").PerformClick();
            Assert.True(PumpUntil(() => Count() > 0));
            Ctl<Button>(form, "btnPause").PerformClick();
            // A pumped 500 ms delay lets the file being copied finish before the held count is
            // taken.
            PumpUntil(() => false, 500);
            int held = Count();
            PumpUntil(() => false, 1500);
            Assert.Equal(held, Count());
            // Fewer than 400 proves the pause took effect before the copy was complete.
            Assert.True(held < 400);

            // Resume carries on; Cancel then stops the run and removes its incomplete copy.
            Ctl<Button>(form, "btnResume").PerformClick();
            Assert.True(PumpUntil(() => Count() > held));
            Ctl<Button>(form, "btnCancel").PerformClick();
            Assert.True(PumpUntil(() => answerer.Seen.Any(s => s.StartsWith("Backup Failed"))));
            Assert.Contains("cancelled", Ctl<Label>(form, "lblHeadline").Text);
        });
        // What was copied stays (an incomplete mirror); the file in flight at the cancel does not.
        var left = Directory.GetFiles(copied, "*", SearchOption.AllDirectories);
        // At least one file was copied, but not all of them.
        Assert.InRange(left.Length, 1, 399);
        // Every remaining file is full length, so no truncated copy was left.
        Assert.All(left, f => Assert.Equal(256 * 1024, new FileInfo(f).Length));
    }

    [Fact]
    public void CancelAtTheBenchmarkQuestionStartsNothing_YesMeasuresStoresCleansUpAndBacksUp_ThenTheSavedResultIsOffered()
    {
        string dest = Dir("dest");
        string file = BackupFile("bench", dest, new[] { Source("docs", 2, 100) });
        string key = BenchmarkStore.VolumeKeyFor(dest);
        // The saved result for the destination volume is removed, so the benchmark question is
        // asked.
        Registry.CurrentUser.CreateSubKey(@"Software\Braroren.com\Budgie Backup\Benchmarks")!.DeleteValue(key, false);
        WithForm((form, answerer) =>
        {
            form.OpenBackupFile(file);
            // The benchmark window is left alone, so it runs without being clicked.
            answerer.Hold = f => f is FormBenchmark;
            answerer.Picks = new[] { "Cancel" };
            Ctl<Button>(form, "btnStart").PerformClick();
            Assert.StartsWith("Benchmark drives before backing up", answerer.Seen.Last());
            Assert.False(Directory.Exists(Path.Combine(dest, "TestBackup")));
            Assert.True(Ctl<Button>(form, "btnStart").Enabled);

            // Yes accepts the benchmark; OK and Close dismiss the results and the final report.
            answerer.Picks = new[] { "Yes", "OK", "Close" };
            StartAndWait(form, answerer);
            Assert.Contains(answerer.Seen, s => s.StartsWith("Drive benchmark results"));
            Assert.Contains(answerer.Seen, s => s.StartsWith("Backup Success"));
            BenchmarkRecord? record = BenchmarkStore.Load(key);
            Assert.Contains(record!.Samples, s => s.DirectionKind == BenchmarkDirection.Write && s.MBps > 0);
            Assert.Contains(record.Samples, s => s.DirectionKind == BenchmarkDirection.Read && s.MBps > 0);
            // The benchmark's test folders are removed from the destination.
            Assert.Empty(Directory.GetDirectories(dest, DriveBenchmark.TestFolderPrefix + "*"));

            // A saved record now exists, and the first pick chooses to use it.
            answerer.Picks = new[] { "Use the saved results and start the backup", "Yes", "OK", "Close" };
            int before = answerer.Seen.Count;
            StartAndWait(form, answerer);
            // The trailing newline matches a caption of exactly "Drive benchmark", not "Drive
            // benchmark results".
            Assert.Contains(answerer.Seen.Skip(before), s => s.StartsWith("Drive benchmark\n"));
            Assert.DoesNotContain(answerer.Seen.Skip(before), s => s.StartsWith("Benchmark drives before backing up"));
        });
    }
}
