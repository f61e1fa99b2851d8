using System.IO;
using Microsoft.Win32;
using RunBudgieBackupFile;
using Xunit;

public class BenchmarkCoordinatorTests
{
    private const string StoreKey = @"Software\Braroren.com\Budgie Backup\Benchmarks";

    [Fact]
    public void MeasuresStoresAndCleansUpThenOffersTheSavedResult() => UiThread.Run(() =>
    {
        string root = Path.Combine(Path.GetTempPath(), "bench-" + Guid.NewGuid().ToString("N"));
        string source = Path.Combine(root, "Source");
        string primary = Path.Combine(root, "Primary");
        Directory.CreateDirectory(source);
        Directory.CreateDirectory(primary);
        File.WriteAllText(Path.Combine(source, "a.txt"), "a");
        string key = BenchmarkStore.VolumeKeyFor(primary);
        // Whatever this user already has saved for the volume is put back afterwards.
        object? before = Registry.CurrentUser.OpenSubKey(StoreKey)?.GetValue(key);
        Registry.CurrentUser.CreateSubKey(StoreKey)!.DeleteValue(key, false);
        var seen = new List<string>();
        var log = new List<string>();
        using var owner = new Form { Text = "Budgie Backup test owner" };
        owner.Show();
        using var answerer = new System.Windows.Forms.Timer { Interval = 200 };
        answerer.Tick += (s, e) =>
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                switch (form.Text)
                {
                    case "Benchmark drives before backing up":
                        Click(form, "Yes", seen);
                        break;
                    case "Drive benchmark results":
                        Click(form, "Close", seen);
                        break;
                    case "Drive benchmark":
                        Click(form, "Use the saved results and start the backup", seen);
                        break;
                }
            }
        };
        answerer.Start();
        try
        {
            var first = BenchmarkCoordinator.MaybeRun(owner, new[] { source }, primary, "", false, log.Add);

            Assert.Equal(BenchmarkOutcome.Completed, first);
            BenchmarkRecord? record = BenchmarkStore.Load(key);
            Assert.NotNull(record);
            Assert.Contains(record!.Samples, s => s.DirectionKind == BenchmarkDirection.Write && s.MBps > 0);
            Assert.Contains(record.Samples, s => s.DirectionKind == BenchmarkDirection.Read && s.MBps > 0);
            Assert.Empty(Directory.GetDirectories(primary, DriveBenchmark.TestFolderPrefix + "*"));
            Assert.Equal(new[] { "Benchmark drives before backing up", "Drive benchmark results" }, seen);

            seen.Clear();
            var second = BenchmarkCoordinator.MaybeRun(owner, new[] { source }, primary, "", false, log.Add);

            Assert.Equal(BenchmarkOutcome.Skipped, second);
            Assert.Equal(new[] { "Drive benchmark" }, seen);
            Assert.Contains(log, l => l.Contains("the user chose to start the backup on the saved results"));
        }
        finally
        {
            answerer.Stop();
            using (var store = Registry.CurrentUser.CreateSubKey(StoreKey)!)
            {
                if (before != null) store.SetValue(key, before);
                else store.DeleteValue(key, false);
            }
            Directory.Delete(root, true);
        }
    });

    private static void Click(Form form, string text, List<string> seen)
    {
        Button? button = All(form).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == text);
        if (button == null) return;
        seen.Add(form.Text);
        button.PerformClick();
    }

    private static IEnumerable<Control> All(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            yield return c;
            foreach (Control child in All(c)) yield return child;
        }
    }
}
