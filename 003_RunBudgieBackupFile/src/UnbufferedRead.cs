using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RunBudgieBackupFile;

/// <summary>
/// Reads a file past the operating system's cache (FILE_FLAG_NO_BUFFERING), so a read
/// benchmark times the disc rather than RAM. Unbuffered I/O moves whole sectors into
/// sector-aligned memory, which is why test files are sized in whole sectors.
/// </summary>
public static class UnbufferedRead
{
    // Used when a volume's sector size cannot be asked: a multiple of every common sector size.
    private const int DefaultSectorSize = 4096;
    private const int ChunkBytes = 1024 * 1024;

    private const uint GENERIC_READ = 0x80000000;
    private const uint FILE_SHARE_READ = 0x00000001;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_FLAG_NO_BUFFERING = 0x20000000;
    private const uint FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;

    /// <summary>Rounds <paramref name="value"/> up to a whole number of sectors.</summary>
    public static int AlignUp(int value, int sectorSize)
    {
        if (sectorSize <= 0) return value;
        return (value + sectorSize - 1) / sectorSize * sectorSize;
    }

    /// <summary>The logical sector size of the path's volume.</summary>
    public static int SectorSizeFor(string path)
    {
        try
        {
            string root = Path.GetPathRoot(Path.GetFullPath(path)) ?? "";
            if (root.Length > 0
                && GetDiskFreeSpace(root, out uint _, out uint bytesPerSector, out uint _, out uint _)
                && bytesPerSector > 0)
                return (int)bytesPerSector;
        }
        catch
        {
        }
        return DefaultSectorSize;
    }

    /// <summary>
    /// Reads the whole file unbuffered and returns the bytes read, or -1 when the file or the
    /// volume refuses an unbuffered read (the caller then reads it buffered).
    /// </summary>
    public static long ReadWholeFile(string path, int sectorSize)
    {
        int sector = sectorSize > 0 ? sectorSize : DefaultSectorSize;
        int chunk = AlignUp(ChunkBytes, sector);
        IntPtr raw = IntPtr.Zero;
        try
        {
            using SafeFileHandle handle = CreateFile(path, GENERIC_READ, FILE_SHARE_READ, IntPtr.Zero,
                OPEN_EXISTING, FILE_FLAG_NO_BUFFERING | FILE_FLAG_SEQUENTIAL_SCAN, IntPtr.Zero);
            if (handle == null || handle.IsInvalid) return -1;

            // The buffer's address must itself be sector-aligned.
            raw = Marshal.AllocHGlobal(chunk + sector);
            var aligned = new IntPtr((raw.ToInt64() + sector - 1) / sector * sector);
            long total = 0;
            for (;;)
            {
                if (!ReadFile(handle, aligned, chunk, out int read, IntPtr.Zero)) return -1;
                if (read == 0) return total;
                total += read;
            }
        }
        catch
        {
            return -1;
        }
        finally
        {
            if (raw != IntPtr.Zero) Marshal.FreeHGlobal(raw);
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(SafeFileHandle hFile, IntPtr lpBuffer, int nNumberOfBytesToRead,
        out int lpNumberOfBytesRead, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpace(string lpRootPathName, out uint lpSectorsPerCluster,
        out uint lpBytesPerSector, out uint lpNumberOfFreeClusters, out uint lpTotalNumberOfClusters);
}
