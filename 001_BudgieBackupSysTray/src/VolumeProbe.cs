using System.Runtime.InteropServices;

namespace BudgieBackupSysTray;

/// <summary>The volume a path lives on, as the readiness checks see it.</summary>
internal sealed class VolumeInfo
{
    /// <summary>The volume is there and ready. When false, Reason says why.</summary>
    public bool Exists { get; set; }
    public string Reason { get; set; } = "";
    public bool FolderExists { get; set; }
    public string VolumeRoot { get; set; } = "";
    /// <summary>NTFS, FAT32, exFAT … or "" when the volume does not say (usual for a share).</summary>
    public string FileSystem { get; set; } = "";
    public DriveType DriveType { get; set; } = DriveType.Unknown;
    public long FreeBytes { get; set; }
    public long TotalBytes { get; set; }
    public string FreeText => BudgieBackupFileInfo.FormatSize(FreeBytes);
    public string TotalText => BudgieBackupFileInfo.FormatSize(TotalBytes);
    public bool IsRemovable => DriveType == DriveType.Removable;
    public bool IsNetwork => DriveType == DriveType.Network;
    /// <summary>Null when the file system is unknown; exFAT is not FAT here (no 4 GB limit).</summary>
    public bool? IsFat => FileSystem.Length == 0 ? null : FileSystem.StartsWith("FAT", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Looks at the volume behind a path, and whether a file can be written there. Never throws.</summary>
internal static class VolumeProbe
{
    public static VolumeInfo Probe(string path)
    {
        var v = new VolumeInfo();
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
            {
                v.Reason = "This is not a full path, so no drive on this PC holds it.";
                return v;
            }
            string full = Path.GetFullPath(path);
            v.VolumeRoot = Path.GetPathRoot(full) ?? "";
            v.FolderExists = Directory.Exists(full);

            // A UNC share has no DriveInfo: it is there when its root can be listed.
            if (v.VolumeRoot.StartsWith(@"\\"))
            {
                v.DriveType = DriveType.Network;
                if (!Directory.Exists(v.VolumeRoot))
                {
                    v.Reason = "The share " + v.VolumeRoot + " cannot be reached.";
                    return v;
                }
                v.Exists = true;
                if (GetDiskFreeSpaceEx(v.VolumeRoot, out ulong free, out ulong total, out _))
                {
                    v.FreeBytes = (long)free;
                    v.TotalBytes = (long)total;
                }
                return v;
            }

            var drive = new DriveInfo(v.VolumeRoot);
            v.DriveType = drive.DriveType;
            if (!drive.IsReady)
            {
                v.Reason = drive.DriveType == DriveType.NoRootDirectory
                    ? "There is no drive " + v.VolumeRoot + " on this PC - it is not connected."
                    : "Drive " + v.VolumeRoot + " is not ready (no media, or still starting up).";
                return v;
            }
            v.Exists = true;
            v.FileSystem = drive.DriveFormat ?? "";
            v.FreeBytes = drive.AvailableFreeSpace;
            v.TotalBytes = drive.TotalSize;
        }
        catch (Exception ex)
        {
            v.Reason = ex.Message;
        }
        return v;
    }

    /// <summary>
    /// Writes and deletes a small file in the folder, or in its nearest existing parent when the
    /// folder is still to be made (Run Budgie Backup creates it).
    /// </summary>
    public static bool CanWrite(string path, out string reason)
    {
        try
        {
            string? dir = Path.GetFullPath(path);
            while (dir != null && !Directory.Exists(dir))
                dir = Path.GetDirectoryName(dir);
            if (dir == null)
            {
                reason = "No part of the path exists.";
                return false;
            }
            string probe = Path.Combine(dir, ".budgie-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
            }
            reason = "";
            return true;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            return false;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes);
}
