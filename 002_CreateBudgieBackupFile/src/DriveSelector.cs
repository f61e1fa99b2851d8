/*
 * Chooses backup target drives from the machine's logical drives, each by most free space. The
 * primary pick is an internal fixed drive and the secondary pick is a removable or USB-attached
 * one. USB status comes from a WMI-derived set of drive letters gathered once per call, with a
 * per-drive IOCTL bus check as fallback. Drives that are not ready or report no free space are
 * skipped, and both pickers return null when nothing qualifies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace CreateBudgieBackupFile
{
    public static class DriveSelector
    {
        /// <summary>
        /// Returns the uppercase letters of every logical disk on a physical drive whose WMI
        /// InterfaceType is "USB" (Win32_DiskDrive → Win32_DiskPartition → Win32_LogicalDisk).
        /// IsUsb() additionally falls back to IsUsbDrive(), which checks the bus type via IOCTL.
        /// </summary>
        private static HashSet<char> GetUsbDriveLetters()
        {
            var usb = new HashSet<char>();

            try
            {
                using var physDisks = new ManagementObjectSearcher(
                    "SELECT DeviceID FROM Win32_DiskDrive WHERE InterfaceType='USB'");
                foreach (ManagementObject d in physDisks.Get())
                {
                    foreach (ManagementObject part in d.GetRelated("Win32_DiskPartition"))
                    {
                        foreach (ManagementObject logicalDisk in part.GetRelated("Win32_LogicalDisk"))
                        {
                            // A logical disk's DeviceID is its drive name, such as "E:", so its
                            // first character is the letter.
                            string drv = ((string)logicalDisk["DeviceID"]).ToUpperInvariant();
                            usb.Add(drv[0]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                VerboseLog.Log("GetUsbDriveLetters: WMI query FAILED - " + ex.Message + " (falling back to IOCTL bus detection only).", VerboseLog.LogLevel.High);
            }

            return usb;
        }

        /// <summary>
        /// The bus check runs only for letters missing from the WMI set, since || short-circuits.
        /// It opens the volume device each time it runs.
        /// </summary>
        private static bool IsUsb(DriveInfo d, HashSet<char> usb) =>
            usb.Contains(char.ToUpperInvariant(d.Name[0])) || DriveBusHelper.IsUsbDrive(d.Name);

        public static DriveInfo GetPrimaryDriveWithMostFreeSpace()
        {
            var usb = GetUsbDriveLetters();
            // Null when SystemDirectory is empty, in which case no drive matches it and none is
            // ranked last.
            string systemRoot = string.IsNullOrEmpty(Environment.SystemDirectory) ? null : Path.GetPathRoot(Environment.SystemDirectory);

            // Example: C: is the system drive with 200 GB free and D: has 50 GB free. D: is
            // returned because the system drive is ordered after every other candidate, so C: wins
            // only when it is the sole candidate.
            return DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && !IsUsb(d, usb))
                .Where(SafeIsReady)
                .OrderBy(d => string.Equals(d.Name, systemRoot, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                .ThenByDescending(d => d.TotalFreeSpace)
                .FirstOrDefault();
        }

        public static DriveInfo GetSecondaryDriveWithMostFreeSpace()
        {
            var usb = GetUsbDriveLetters();
            DriveInfo best = null;

            foreach (var drive in DriveInfo.GetDrives())
            {
                bool ready;
                bool isCandidate;
                long freeSpace = -1;

                try
                {
                    ready = SafeIsReady(drive);
                    // Removable drives qualify whatever their bus, while fixed drives qualify only
                    // if USB, so IsUsb is evaluated only for fixed drives.
                    isCandidate = drive.DriveType == DriveType.Removable
                        || (drive.DriveType == DriveType.Fixed && IsUsb(drive, usb));
                    if (ready) freeSpace = drive.TotalFreeSpace;
                }
                catch (Exception ex)
                {
                    VerboseLog.Log("GetSecondaryDriveWithMostFreeSpace Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                    ready = false;
                    isCandidate = false;
                }

                if (!ready || !isCandidate) continue;

                // The strict comparison keeps the earlier drive on a tie. The current best's
                // TotalFreeSpace is read again on each comparison.
                if (best == null || freeSpace > best.TotalFreeSpace)
                    best = drive;
            }

            VerboseLog.Log(best == null
                ? "Secondary drive scan: NO external drive found."
                : "Secondary drive scan: selected " + best.Name + " (most free space).", VerboseLog.LogLevel.Normal);

            return best;
        }

        /// <summary>
        /// Treats a drive as usable only if it is ready and reports free space; any exception while
        /// reading IsReady/TotalFreeSpace marks it as not usable.
        /// </summary>
        private static bool SafeIsReady(DriveInfo d)
        {
            try
            {
                return d.IsReady && d.TotalFreeSpace > 0;
            }
            catch (Exception ex)
            {
                VerboseLog.Log("SafeIsReady Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                return false;
            }
        }
    }
}
