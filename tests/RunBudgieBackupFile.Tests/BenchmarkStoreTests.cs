/*
 * Checks that the benchmark sweep removes only the leftover that has the prefix with a five-digit
 * number, holds nothing but bench_ files, and is backdated by an hour. A folder with another file,
 * a fresh folder, or a four-digit number is kept.
 */
using System.IO;
using RunBudgieBackupFile;
using Xunit;

public class BenchmarkStoreTests
{
    [Fact]
    public void SweepRemovesOnlyQuietLeftoversThatHoldNothingButTestFiles()
    {
        string root = Path.Combine(Path.GetTempPath(), "sweep-" + Guid.NewGuid().ToString("N"));
        string Leftover(string name, string file, bool old)
        {
            string dir = Path.Combine(root, name);
            Directory.CreateDirectory(Path.Combine(dir, "Small_1"));
            File.WriteAllText(Path.Combine(dir, "Small_1", file), "x");
            // Backdated after the file is written, because writing inside the folder would refresh
            // its time.
            if (old) Directory.SetLastWriteTimeUtc(dir, DateTime.UtcNow.AddHours(-1));
            return dir;
        }
        string debris = Leftover(DriveBenchmark.TestFolderPrefix + "00001", "bench_00000.tmp", true);
        string stranger = Leftover(DriveBenchmark.TestFolderPrefix + "00002", "holiday.jpg", true);
        string running = Leftover(DriveBenchmark.TestFolderPrefix + "00003", "bench_00000.tmp", false);
        // Differs from debris only in having four digits after the prefix.
        string notOurs = Leftover(DriveBenchmark.TestFolderPrefix + "0004", "bench_00000.tmp", true);
        try
        {
            var target = new BenchmarkTarget { Path = root, Role = BenchmarkRole.Primary };

            // The return value counts the folders removed, which is only debris here.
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
