/*
 * Classifies the storage behind a path into a display kind and a physical-disk key, caching both
 * per drive root. GetDriveMediaKind and GetPhysicalDiskKey reduce the path to its root and answer
 * network roots directly. Otherwise they consult a shared case-insensitive cache before probing
 * the volume. A probe starts from DriveInfo's drive type and, for fixed or removable drives, opens
 * the volume device and issues a seek-penalty or device-number query through DeviceIoControl.
 * Cache entries are never removed, so a result stays for the life of the process, and
 * DriveKindColor maps the kind strings to colors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CreateBudgieBackupFile
{
    public static class DriveMediaInfo
    {
        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x2D1400;

        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING = 3;

        /// <summary>
        /// The kind values are returned as display text and matched by DriveKindColor through these
        /// same constants, with case-sensitive comparison.
        /// </summary>
        public const string KindSsd = "Solid State Drive (Faster)";
        public const string KindHdd = "Magnetic Hard Drive (Slower)";
        public const string KindNetwork = "Network (Medium)";
        public const string KindRemovable = "Removable";
        public const string KindOptical = "Optical";
        public const string KindDisk = "Disk";
        public const string KindUnknown = "Unknown";

        /// <summary>
        /// Keyed by drive root without regard to case, so "c:\" and "C:\" share one entry. Each
        /// cache is guarded by locking on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, string> _driveKindCache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> _physicalDiskCache = new(StringComparer.OrdinalIgnoreCase);

        [StructLayout(LayoutKind.Sequential)]
        private struct STORAGE_PROPERTY_QUERY
        {
            public int PropertyId;
            public int QueryType;
            public byte AdditionalParameters;
        }

        /// <summary>
        /// Output of the seek-penalty query. IncursSeekPenalty is marshaled as one byte to match
        /// the native field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DEVICE_SEEK_PENALTY_DESCRIPTOR
        {
            public uint Version;
            public uint Size;
            [MarshalAs(UnmanagedType.U1)] public bool IncursSeekPenalty;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// This overload writes the output straight into the seek-penalty struct instead of an
        /// unmanaged buffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            ref STORAGE_PROPERTY_QUERY lpInBuffer,
            int nInBufferSize,
            out DEVICE_SEEK_PENALTY_DESCRIPTOR lpOutBuffer,
            int nOutBufferSize,
            out int lpBytesReturned,
            IntPtr lpOverlapped);

        public static string GetDriveMediaKind(string path)
        {
            // Returns an empty string, not KindUnknown, when no path or root can be derived, and
            // DriveKindColor shows that in gray.
            if (string.IsNullOrWhiteSpace(path)) return "";

            string root;
            try { root = Path.GetPathRoot(path); }
            catch (Exception ex) { VerboseLog.Log("GetDriveMediaKind Exception" + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); return ""; }
            if (string.IsNullOrEmpty(root)) return "";
            // A UNC root such as "\\server\share\" is classed as network without probing or
            // caching.
            if (root.StartsWith(@"\\")) return KindNetwork;

            // Lookup and store use separate locks so the slow device probe runs unlocked. Two
            // threads asking for the same uncached root both probe it, and the later store wins.
            lock (_driveKindCache)
            {
                if (_driveKindCache.TryGetValue(root, out var cached))
                    return cached;
            }

            string kind = DetectDriveMediaKind(root);

            lock (_driveKindCache)
            {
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
                    case DriveType.Network:
                        return KindNetwork;
                    case DriveType.CDRom:
                        return KindOptical;
                    case DriveType.Removable:
                    {
                        // Removable media is still probed: a reply picks SSD or HDD, and only a
                        // failed probe falls back to the generic removable kind.
                        bool? penalty = QuerySeekPenalty(root);
                        if (penalty == false) return KindSsd;
                        if (penalty == true) return KindHdd;
                        return KindRemovable;
                    }
                    // Example: a fixed "D:\" whose driver reports a seek penalty becomes KindHdd,
                    // and if the query fails it becomes KindDisk.
                    case DriveType.Fixed:
                    {
                        bool? penalty = QuerySeekPenalty(root);
                        if (penalty == false) return KindSsd;
                        if (penalty == true) return KindHdd;
                        return KindDisk;
                    }
                    // Any other drive type, such as a RAM disk or a root with no volume, is not
                    // probed.
                    default:
                        return KindUnknown;
                }
            }
            catch (Exception ex)
            {
                VerboseLog.Log("DetectDriveMediaKind Exception" + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                return KindUnknown;
            }
        }

        /// <summary>
        /// Returns the driver's seek-penalty flag as true or false. It returns null when the volume
        /// cannot be opened, the query is rejected or an exception is thrown.
        /// </summary>
        private static bool? QuerySeekPenalty(string root)
        {
            string volumePath = "\\\\.\\" + root.TrimEnd('\\');
            SafeFileHandle handle = null;
            try
            {
                handle = CreateFile(
                    volumePath,
                    0,
                    FILE_SHARE_READ | FILE_SHARE_WRITE,
                    IntPtr.Zero,
                    OPEN_EXISTING,
                    0,
                    IntPtr.Zero);

                if (handle == null || handle.IsInvalid) return null;

                // The property id selects the seek-penalty descriptor that the output struct
                // receives.
                var query = new STORAGE_PROPERTY_QUERY
                {
                    PropertyId = 7,
                    QueryType = 0
                };

                if (!DeviceIoControl(
                        handle,
                        IOCTL_STORAGE_QUERY_PROPERTY,
                        ref query,
                        Marshal.SizeOf(typeof(STORAGE_PROPERTY_QUERY)),
                        out var descriptor,
                        Marshal.SizeOf(typeof(DEVICE_SEEK_PENALTY_DESCRIPTOR)),
                        out var _,
                        IntPtr.Zero))
                {
                    return null;
                }

                return descriptor.IncursSeekPenalty;
            }
            catch (Exception ex)
            {
                VerboseLog.Log("QuerySeekPenalty Exception" + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                return null;
            }
            finally
            {
                handle?.Dispose();
            }
        }

        private const uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x2D1080;

        [StructLayout(LayoutKind.Sequential)]
        private struct STORAGE_DEVICE_NUMBER
        {
            public int DeviceType;
            public int DeviceNumber;
            public int PartitionNumber;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            int nInBufferSize,
            out STORAGE_DEVICE_NUMBER lpOutBuffer,
            int nOutBufferSize,
            out int lpBytesReturned,
            IntPtr lpOverlapped);

        /// <summary>
        /// Maps a path to a key that is equal for volumes on the same physical disk: "DISK:n" from
        /// the device number, "NET:\\server\share" for UNC roots, "ROOT:E:" when the number is
        /// unavailable, and "ROOT:?" when no root exists. Example: "C:\data" and "D:\x" on disk 0
        /// both give "DISK:0".
        /// </summary>
        public static string GetPhysicalDiskKey(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "ROOT:?";

            string root;
            try { root = Path.GetPathRoot(path); }
            catch (Exception ex) { VerboseLog.Log("GetPhysicalDiskKeyException." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); return "ROOT:?"; }
            if (string.IsNullOrEmpty(root)) return "ROOT:?";
            if (root.StartsWith(@"\\")) return "NET:" + root.TrimEnd('\\');

            lock (_physicalDiskCache)
            {
                if (_physicalDiskCache.TryGetValue(root, out var cached))
                    return cached;
            }

            int? diskNumber = QueryPhysicalDiskNumber(root);
            string key = diskNumber.HasValue
                ? "DISK:" + diskNumber.Value
                : "ROOT:" + root.TrimEnd('\\');

            lock (_physicalDiskCache)
            {
                _physicalDiskCache[root] = key;
            }

            return key;
        }

        private static int? QueryPhysicalDiskNumber(string root)
        {
            string volumePath = "\\\\.\\" + root.TrimEnd('\\');
            SafeFileHandle handle = null;
            try
            {
                handle = CreateFile(
                    volumePath,
                    0,
                    FILE_SHARE_READ | FILE_SHARE_WRITE,
                    IntPtr.Zero,
                    OPEN_EXISTING,
                    0,
                    IntPtr.Zero);

                if (handle == null || handle.IsInvalid) return null;

                // This query takes no input buffer, so the pointer overload is called with
                // IntPtr.Zero and length 0.
                if (!DeviceIoControl(
                        handle,
                        IOCTL_STORAGE_GET_DEVICE_NUMBER,
                        IntPtr.Zero, 0,
                        out var desc,
                        Marshal.SizeOf(typeof(STORAGE_DEVICE_NUMBER)),
                        out var _,
                        IntPtr.Zero))
                {
                    return null;
                }

                // A negative device number is treated as unknown, which makes the caller fall back
                // to the ROOT: key.
                return desc.DeviceNumber >= 0 ? desc.DeviceNumber : (int?)null;
            }
            catch
            {
                // Exceptions here are dropped without logging, unlike in the other probes.
                return null;
            }
            finally
            {
                handle?.Dispose();
            }
        }

        /// <summary>
        /// Matches the kind constants exactly. KindOptical, KindDisk, KindUnknown, the empty string
        /// and any other text all fall to the gray default.
        /// </summary>
        public static Color DriveKindColor(string kind) => kind switch
        {
            KindSsd => Color.Green,
            KindHdd => Color.Orange,
            KindNetwork => Color.Orange,
            KindRemovable => Color.Red,
            _ => Color.FromArgb(154, 154, 154)
        };
    }
}
