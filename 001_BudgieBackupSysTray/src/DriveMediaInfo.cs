using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BudgieBackupSysTray
{
    /// <summary>
    /// Detects whether a drive is an SSD or a magnetic hard drive, so a backup
    /// destination can warn that HDDs are the slower, older technology.
    ///
    /// Detection is layered because no single API tells the whole story:
    ///   1. DriveInfo.DriveType  - answers Network and CD-ROM as-is.
    ///   2. DeviceIoControl      - for Fixed and Removable drives, querying the
    ///                             device's seek-penalty descriptor: spinning
    ///                             media incurs a seek penalty, an SSD does not.
    ///
    /// Every step degrades gracefully: if the IOCTL fails (virtual disks,
    /// permission quirks) the drive is reported by its drive type rather than guessed.
    /// Results are cached per root because the IOCTL opens a handle.
    /// </summary>
    public static class DriveMediaInfo
    {
        // Drive media types. The UI colours them (SSD green, HDD and network
        // orange, removable red).
        public const string KindSsd = "Solid State Drive (Faster)";
        /// <summary>
        /// The UI matches these exact strings in DriveKindColor, so renaming one changes its
        /// colour.
        /// </summary>
        public const string KindHdd = "Magnetic Hard Drive (Slower)";
        public const string KindNetwork = "Network (Medium)";
        public const string KindRemovable = "Removable";
        public const string KindOptical = "Optical";
        /// <summary>
        /// Used when a fixed drive is present but did not answer the seek-penalty query.
        /// </summary>
        public const string KindDisk = "Disk";   // fixed drive whose media type is not queryable
        public const string KindUnknown = "Unknown";

        // IOCTL_STORAGE_QUERY_PROPERTY (winioctl.h)
        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;

        // CreateFile share/creation flags (winnt.h)
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING = 3;

        /// <summary>
        /// Keyed by root with case ignored, so "c:\" and "C:\" share one entry.
        /// </summary>
        private static readonly Dictionary<string, string> _driveKindCache =
            new(StringComparer.OrdinalIgnoreCase);

        // Root -> physical disk key, cached separately from the media kind.
        private static readonly Dictionary<string, string> _physicalDiskCache =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Forgets both caches, so a drive swapped since is detected again.</summary>
        public static void ResetCache()
        {
            lock (_driveKindCache) _driveKindCache.Clear();
            lock (_physicalDiskCache) _physicalDiskCache.Clear();
        }

        /// <summary>
        /// Classifies the drive that a path lives on. Pass a directory or file
        /// path; returns "" for an empty path, KindUnknown where media type
        /// cannot be told.
        /// </summary>
        public static string GetDriveMediaKind(string path)
        {
            // Blank input returns "", not KindUnknown, so "no path chosen" reads differently from
            // "cannot tell".
            if (string.IsNullOrWhiteSpace(path)) return "";

            string root;
            try
            {
                root = Path.GetPathRoot(path) ?? "";
            }
            catch (Exception ex)
            {
                // A path that GetPathRoot rejects is treated as having no drive.
                VerboseLog.Log(
                    $"GetDriveMediaKind Exception{Environment.NewLine}Error details:{Environment.NewLine}{ex.Message}",
                    VerboseLog.LogLevel.High);
                return "";
            }
            // A relative path has no root, e.g. "backup\x", so it cannot be classed.
            if (string.IsNullOrEmpty(root)) return "";

            // UNC path: no local drive root, always a network share.
            if (root.StartsWith(@"\\")) return KindNetwork;

            // The lock is held only for the lookup. Detection runs outside it, so a slow IOCTL
            // does not block lookups for other drives.
            lock (_driveKindCache)
            {
                if (_driveKindCache.TryGetValue(root, out string? cached)) return cached;
            }

            // Two threads may both detect an uncached root; the second write replaces the first.
            string kind = DetectDriveMediaKind(root);

            lock (_driveKindCache)
            {
                // Failures are cached too, as KindUnknown or KindDisk, so a drive that refuses the
                // query is not opened again on every call.
                _driveKindCache[root] = kind;
            }
            return kind;
        }

        private static string DetectDriveMediaKind(string root)
        {
            try
            {
                var di = new DriveInfo(root);
                switch (di.DriveType)
                {
                    case System.IO.DriveType.Network:
                        return KindNetwork;
                    case System.IO.DriveType.CDRom:
                        return KindOptical;
                    // Removable is checked with the same query as Fixed; only the fallback when
                    // the query fails differs.
                    case System.IO.DriveType.Removable:
                    {
                        // USB sticks are usually flash, but enclosures often carry an
                        // actual disk - the seek penalty tells the two apart.
                        bool? penalty = QuerySeekPenalty(root);
                        // penalty is three-valued: false means no seek penalty (SSD), true means
                        // spinning media, null means unknown.
                        if (penalty == false) return KindSsd;
                        if (penalty == true) return KindHdd;
                        return KindRemovable;
                    }
                    case System.IO.DriveType.Fixed:
                    {
                        bool? penalty = QuerySeekPenalty(root);
                        if (penalty == false) return KindSsd;
                        if (penalty == true) return KindHdd;
                        return KindDisk;
                    }
                    // Covers Ram, NoRootDirectory and Unknown drive types.
                    default:
                        return KindUnknown;
                }
            }
            catch (Exception ex)
            {
                VerboseLog.Log(
                    $"DetectDriveMediaKind Exception{Environment.NewLine}Error details:{Environment.NewLine}{ex.Message}",
                    VerboseLog.LogLevel.High);
                // DriveInfo throws for a root it cannot parse, so this also covers malformed
                // roots.
                return KindUnknown;
            }
        }

        /// <summary>
        /// Opens the volume (no read/write access needed) and issues
        /// IOCTL_STORAGE_QUERY_PROPERTY for StorageDeviceSeekPenaltyProperty.
        /// Returns true/false for seek penalty incurred/not, null when the
        /// device cannot be queried.
        /// </summary>
        private static bool? QuerySeekPenalty(string root)
        {
            // Turns "C:\" into "\\.\C:", the device path of the volume; the trailing slash would
            // open the root directory instead.
            string volumePath = @"\\.\" + root.TrimEnd('\\');

            try
            {
                using SafeFileHandle? handle = CreateFile(volumePath, 0,
                    FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero,
                    OPEN_EXISTING, 0, IntPtr.Zero);
                // Access 0 asks only for device metadata, so this works without admin rights.
                // Sharing read and write avoids a clash with other open handles.
                if (handle == null || handle.IsInvalid) return null;

                var query = new STORAGE_PROPERTY_QUERY
                {
                    PropertyId = 7,   // StorageDeviceSeekPenaltyProperty
                    QueryType = 0     // PropertyStandardQuery
                };

                // Drivers that do not support this property fail the call, which gives null and
                // the drive-type fallback.
                if (!DeviceIoControl(handle, IOCTL_STORAGE_QUERY_PROPERTY,
                    ref query, Marshal.SizeOf(typeof(STORAGE_PROPERTY_QUERY)),
                    out DEVICE_SEEK_PENALTY_DESCRIPTOR descriptor,
                    Marshal.SizeOf(typeof(DEVICE_SEEK_PENALTY_DESCRIPTOR)),
                    out int _, IntPtr.Zero))
                    return null;

                return descriptor.IncursSeekPenalty;
            }
            catch (Exception ex)
            {
                VerboseLog.Log(
                    $"QuerySeekPenalty Exception{Environment.NewLine}Error details:{Environment.NewLine}{ex.Message}",
                    VerboseLog.LogLevel.High);
                return null;
            }
        }

        /// <summary>
        /// A stable key for the physical disk a path lives on: "DISK:&lt;n&gt;"
        /// from IOCTL_STORAGE_GET_DEVICE_NUMBER. Two drives with the same key
        /// are partitions of ONE physical disk - that is a copy to the same
        /// device under a different label, and the guard for it must not be
        /// fooled by which letter each volume happens to carry.
        ///
        /// When no device number can be had, falls back to "ROOT:&lt;root&gt;"
        /// (root-specific, so two distinct drives never collide on a failed
        /// query). Returns "ROOT:?" for an empty path.
        /// </summary>
        public static string GetPhysicalDiskKey(string path)
        {
            // "ROOT:?" is one shared key, so every empty or unparseable path compares equal to
            // every other one.
            if (string.IsNullOrWhiteSpace(path)) return "ROOT:?";

            string root;
            try
            {
                root = Path.GetPathRoot(path) ?? "";
            }
            catch (Exception ex)
            {
                VerboseLog.Log(
                    $"GetPhysicalDiskKeyException.{Environment.NewLine}Error details:{Environment.NewLine}{ex.Message}",
                    VerboseLog.LogLevel.High);
                return "ROOT:?";
            }
            if (string.IsNullOrEmpty(root)) return "ROOT:?";

            // A UNC path is itself already the physical identity: two paths
            // under the same share are one disk, two shares are two disks.
            if (root.StartsWith(@"\\")) return "NET:" + root.TrimEnd('\\');

            lock (_physicalDiskCache)
            {
                if (_physicalDiskCache.TryGetValue(root, out string? cached)) return cached;
            }

            // Queried outside the lock for the same reason as the media-kind cache; results,
            // including fallbacks, are cached per root.
            int? device = QueryPhysicalDiskNumber(root);
            // "D:\" gives "DISK:1" when the query succeeds, else "ROOT:D:". The fallback never
            // equals a "DISK:" key, so a failed query never matches another drive.
            string key = device.HasValue ? "DISK:" + device.Value : "ROOT:" + root.TrimEnd('\\');

            lock (_physicalDiskCache)
            {
                _physicalDiskCache[root] = key;
            }
            return key;
        }

        /// <summary>
        /// IOCTL_STORAGE_GET_DEVICE_NUMBER against the volume. Null when the
        /// volume cannot be queried (some drivers refuse it) - the caller then
        /// falls back to the root-specific key rather than guessing.
        /// </summary>
        private static int? QueryPhysicalDiskNumber(string root)
        {
            // Same "\\.\C:" volume path as the seek-penalty query.
            string volumePath = @"\\.\" + root.TrimEnd('\\');

            try
            {
                using SafeFileHandle? handle = CreateFile(volumePath, 0,
                    FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero,
                    OPEN_EXISTING, 0, IntPtr.Zero);
                if (handle == null || handle.IsInvalid) return null;

                // This IOCTL takes no input buffer, so a zero pointer and zero size are passed.
                if (!DeviceIoControl(handle, IOCTL_STORAGE_GET_DEVICE_NUMBER,
                    IntPtr.Zero, 0,
                    out STORAGE_DEVICE_NUMBER descriptor,
                    Marshal.SizeOf(typeof(STORAGE_DEVICE_NUMBER)),
                    out int _, IntPtr.Zero))
                    return null;
                // A negative number is treated like a failed query, so it never becomes a "DISK:"
                // key.
                return descriptor.DeviceNumber >= 0 ? descriptor.DeviceNumber : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Status-view colour for a media kind: SSD green, spinning
        /// disk and network orange, removable red, anything else grey.</summary>
        public static Color DriveKindColor(string kind)
        {
            // Kinds not listed, such as Optical, Disk, Unknown and "", fall to grey.
            return kind switch
            {
                KindSsd => Color.Green,
                KindHdd => Color.Orange,
                KindNetwork => Color.Orange,
                KindRemovable => Color.Red,
                _ => Color.FromArgb(154, 154, 154),
            };
        }

        // DEVICE_SEEK_PENALTY_DESCRIPTOR (winioctl.h)
        [StructLayout(LayoutKind.Sequential)]
        private struct DEVICE_SEEK_PENALTY_DESCRIPTOR
        {
            public uint Version;
            public uint Size;
            /// <summary>
            /// The native field is a one-byte BOOLEAN; without U1 the marshaller would read four
            /// bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool IncursSeekPenalty;
        }

        // STORAGE_PROPERTY_QUERY (winioctl.h).
        [StructLayout(LayoutKind.Sequential)]
        private struct STORAGE_PROPERTY_QUERY
        {
            public int PropertyId;
            public int QueryType;
            /// <summary>
            /// The native struct ends in a one-byte array, so the size passed is that of the full
            /// native struct.
            /// </summary>
            public byte AdditionalParameters;
        }

        /// <summary>
        /// The handle is a volume handle; SafeFileHandle closes it when the using block in each
        /// caller ends.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition,
            uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice, uint dwIoControlCode,
            ref STORAGE_PROPERTY_QUERY lpInBuffer, int nInBufferSize,
            out DEVICE_SEEK_PENALTY_DESCRIPTOR lpOutBuffer, int nOutBufferSize,
            out int lpBytesReturned, IntPtr lpOverlapped);

        // ---- Physical disk identity (IOCTL_STORAGE_GET_DEVICE_NUMBER) ----

        private const uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x002D1080;

        // STORAGE_DEVICE_NUMBER (winioctl.h) - three plain DWORDs.
        [StructLayout(LayoutKind.Sequential)]
        private struct STORAGE_DEVICE_NUMBER
        {
            public int DeviceType;
            public int DeviceNumber;
            public int PartitionNumber;
        }

        /// <summary>
        /// This second overload differs only in the buffer types, so each IOCTL gets its own typed
        /// signature.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice, uint dwIoControlCode,
            IntPtr lpInBuffer, int nInBufferSize,
            out STORAGE_DEVICE_NUMBER lpOutBuffer, int nOutBufferSize,
            out int lpBytesReturned, IntPtr lpOverlapped);
    }
}
