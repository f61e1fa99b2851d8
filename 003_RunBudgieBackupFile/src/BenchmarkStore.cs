using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace RunBudgieBackupFile;

/// <summary>
/// Saved benchmark results, one per volume, kept per user under
/// HKEY_CURRENT_USER\Software\Braroren.com\Budgie Backup\Benchmarks: the value name is the
/// volume key, the value the record as JSON. Also the volume facts a record is keyed and
/// judged by.
/// </summary>
public static class BenchmarkStore
{
    private const string RegBenchmarksKey = @"Software\Braroren.com\Budgie Backup\Benchmarks";

    /// <summary>How long a saved result is re-used before the drive is measured again.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(30);

    // A drive whose free space has moved by more than this fraction since it was measured is
    // measured again: how full a disk is changes how fast it writes.
    private const double FreeSpaceDrift = 0.25;

    // The stop reason DriveBenchmark.RunTarget gives when the clock ran out.
    private const string TimeLimitReason = "the two-minute limit";

    private static readonly JsonSerializerOptions JsonOptions = new() { IgnoreReadOnlyProperties = true };

    /// <summary>The saved record for a volume, or null when there is none or it cannot be read.</summary>
    public static BenchmarkRecord? Load(string volumeKey)
    {
        if (string.IsNullOrWhiteSpace(volumeKey)) return null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegBenchmarksKey);
            if (key?.GetValue(volumeKey) is not string json || string.IsNullOrWhiteSpace(json)) return null;
            return JsonSerializer.Deserialize<BenchmarkRecord>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            VerboseLog.Log($"Benchmark: the saved result for \"{volumeKey}\" could not be read ({ex.GetType().Name}: {ex.Message}).");
            return null;
        }
    }

    /// <summary>Saves a record over any earlier one for its volume. False when it could not be written.</summary>
    public static bool Save(BenchmarkRecord record)
    {
        if (record == null || string.IsNullOrWhiteSpace(record.VolumeKey)) return false;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegBenchmarksKey);
            if (key == null) return false;
            key.SetValue(record.VolumeKey, JsonSerializer.Serialize(record, JsonOptions), RegistryValueKind.String);
            return true;
        }
        catch (Exception ex)
        {
            VerboseLog.Log($"Benchmark: the result for \"{record.VolumeKey}\" could not be saved ({ex.GetType().Name}: {ex.Message}).");
            return false;
        }
    }

    /// <summary>
    /// True when a saved record can stand in for measuring again. <paramref name="age"/> says how
    /// old it is, or, when it cannot be used, why not.
    /// </summary>
    public static bool IsUsable(BenchmarkRecord? record, string path, out string age)
    {
        if (record == null)
        {
            age = "never measured";
            return false;
        }
        string when = "measured " + BenchmarkReport.Duration(record.Age.TotalSeconds) + " ago";
        if (!record.HasUsableCoverage)
        {
            age = $"{when}, but only {record.MeasuredCells} of 24 tests finished";
            return false;
        }
        if (record.Age > StaleAfter)
        {
            age = $"{when}, more than {StaleAfter.TotalDays:0} days";
            return false;
        }
        long freeNow = FreeBytes(path);
        if (record.FreeBytesAtTest > 0 && freeNow > 0)
        {
            double moved = Math.Abs(freeNow - record.FreeBytesAtTest) / (double)record.FreeBytesAtTest;
            if (moved > FreeSpaceDrift)
            {
                age = $"{when}, and its free space has moved by {moved * 100:0}% since";
                return false;
            }
        }
        age = when;
        return true;
    }

    /// <summary>True for the stop reason of a run the clock ended, not the user or a shortened ladder.</summary>
    public static bool IsTimeLimitReason(string reason) => string.Equals(reason, TimeLimitReason, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The volume a path lives on, stable when its drive letter changes: the volume GUID path
    /// where Windows gives one, else the path's root.
    /// </summary>
    public static string VolumeKeyFor(string path)
    {
        string root = RootOf(path);
        if (root.Length == 0) return "";
        try
        {
            var name = new StringBuilder(64);
            string mountPoint = root.EndsWith("\\") ? root : root + "\\";
            if (GetVolumeNameForVolumeMountPoint(mountPoint, name, name.Capacity) && name.Length > 0)
                return name.ToString();
        }
        catch
        {
            // No volume GUID to be had (a network drive, or the call is not there): the root stands in.
        }
        return root.TrimEnd('\\');
    }

    public static string VolumeLabelFor(string path)
    {
        try { return new DriveInfo(RootOf(path)).VolumeLabel ?? ""; }
        catch { return ""; }
    }

    /// <summary>Free bytes available to this user on the path's volume; 0 when unknown.</summary>
    public static long FreeBytes(string path)
    {
        try { return new DriveInfo(RootOf(path)).AvailableFreeSpace; }
        catch { return 0; }
    }

    /// <summary>The size of the path's volume; 0 when unknown.</summary>
    public static long TotalBytesFor(string path)
    {
        try { return new DriveInfo(RootOf(path)).TotalSize; }
        catch { return 0; }
    }

    private static string RootOf(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        try { return Path.GetPathRoot(Path.GetFullPath(path)) ?? ""; }
        catch { return ""; }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeNameForVolumeMountPoint(string lpszVolumeMountPoint, StringBuilder lpszVolumeName, int cchBufferLength);
}
