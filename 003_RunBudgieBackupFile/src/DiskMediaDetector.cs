namespace RunBudgieBackupFile;

/// <summary>
/// The media kind and physical disk of a path, as the benchmark and the runner need them,
/// from DriveMediaInfo's per-root detection.
/// </summary>
public static class DiskMediaDetector
{
    /// <summary>Forgets every cached answer, so a drive swapped since is detected again.</summary>
    public static void ResetCache() => DriveMediaInfo.ResetCache();

    public static DiskMediaKind DetectForPath(string path) => DriveMediaInfo.GetDriveMediaKind(path) switch
    {
        DriveMediaInfo.KindSsd => DiskMediaKind.Ssd,
        DriveMediaInfo.KindHdd => DiskMediaKind.Hdd,
        DriveMediaInfo.KindRemovable => DiskMediaKind.Removable,
        DriveMediaInfo.KindNetwork => DiskMediaKind.Network,
        // Optical, a fixed disk that did not answer, and anything undetectable.
        _ => DiskMediaKind.Unknown,
    };

    /// <summary>The physical disk number a path lives on, or -1 when it has none that is known.</summary>
    public static int PhysicalDiskIndexForPath(string path)
    {
        string key = DriveMediaInfo.GetPhysicalDiskKey(path);
        return key.StartsWith("DISK:", StringComparison.Ordinal) && int.TryParse(key.Substring(5), out int index) ? index : -1;
    }
}
