using System.IO;
using RunBudgieBackupFile;
using Xunit;

public class BenchmarkStoreTests
{
    private static BenchmarkRecord Record(string path, TimeSpan age, int cells, long freeBytes)
    {
        var record = new BenchmarkRecord { BenchmarkedUtc = DateTime.UtcNow - age, FreeBytesAtTest = freeBytes };
        for (int i = 0; i < cells; i++)
        {
            record.Samples.Add(new BenchmarkSample
            {
                Direction = (i % 2 == 0 ? BenchmarkDirection.Write : BenchmarkDirection.Read).ToString(),
                SizeClass = BenchmarkSizeClass.Large.ToString(),
                Threads = 1 + i / 2,
                MBps = 100,
                Reps = 1,
            });
        }
        return record;
    }

    [Fact]
    public void SavedResultIsReusedOnlyWhileFreshCoveredAndTheFreeSpaceHolds()
    {
        string path = Path.GetTempPath();
        long free = BenchmarkStore.FreeBytes(path);

        Assert.True(BenchmarkStore.IsUsable(Record(path, TimeSpan.FromDays(2), 6, free), path, out string age));
        Assert.StartsWith("measured 2 days", age);

        Assert.False(BenchmarkStore.IsUsable(null, path, out age));
        Assert.Equal("never measured", age);
        Assert.False(BenchmarkStore.IsUsable(Record(path, TimeSpan.FromDays(2), 3, free), path, out age));
        Assert.Contains("only 3 of 24 tests", age);
        Assert.False(BenchmarkStore.IsUsable(Record(path, BenchmarkStore.StaleAfter + TimeSpan.FromDays(1), 6, free), path, out age));
        Assert.False(BenchmarkStore.IsUsable(Record(path, TimeSpan.FromDays(2), 6, free * 2), path, out age));
        Assert.Contains("free space has moved by 50%", age);
    }

    [Fact]
    public void SweepRemovesOnlyQuietLeftoversThatHoldNothingButTestFiles()
    {
        string root = Path.Combine(Path.GetTempPath(), "sweep-" + Guid.NewGuid().ToString("N"));
        string Leftover(string name, string file, bool old)
        {
            string dir = Path.Combine(root, name);
            Directory.CreateDirectory(Path.Combine(dir, "Small_1"));
            File.WriteAllText(Path.Combine(dir, "Small_1", file), "x");
            if (old) Directory.SetLastWriteTimeUtc(dir, DateTime.UtcNow.AddHours(-1));
            return dir;
        }
        string debris = Leftover(DriveBenchmark.TestFolderPrefix + "00001", "bench_00000.tmp", true);
        string stranger = Leftover(DriveBenchmark.TestFolderPrefix + "00002", "holiday.jpg", true);
        string running = Leftover(DriveBenchmark.TestFolderPrefix + "00003", "bench_00000.tmp", false);
        string notOurs = Leftover(DriveBenchmark.TestFolderPrefix + "0004", "bench_00000.tmp", true);
        try
        {
            var target = new BenchmarkTarget { Path = root, Role = BenchmarkRole.Primary };

            Assert.Equal(1, DriveBenchmark.SweepLeftovers(new[] { target }, _ => { }));
            Assert.False(Directory.Exists(debris));
            Assert.True(Directory.Exists(stranger));
            Assert.True(Directory.Exists(running));
            Assert.True(Directory.Exists(notOurs));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
