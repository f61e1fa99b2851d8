namespace RunBudgieBackupFile;

/// <summary>
/// The words and colours a disk's media kind is shown with, the same ones the wizard and the
/// tray use (DriveMediaInfo).
/// </summary>
public static class BenchmarkKindNames
{
    public static string Label(DiskMediaKind kind) => kind switch
    {
        DiskMediaKind.Ssd => DriveMediaInfo.KindSsd,
        DiskMediaKind.Hdd => DriveMediaInfo.KindHdd,
        DiskMediaKind.Removable => DriveMediaInfo.KindRemovable,
        DiskMediaKind.Network => DriveMediaInfo.KindNetwork,
        _ => DriveMediaInfo.KindUnknown,
    };

    public static Color Colour(DiskMediaKind kind) => DriveMediaInfo.DriveKindColor(Label(kind));
}
