/*
 * Reports whether a drive root sits on a USB bus by opening the volume device and asking the
 * storage driver for its device descriptor through DeviceIoControl. IsUsbDrive builds the device
 * path and sends a property query whose output lands in an unmanaged buffer. It reads only the
 * fixed header of that descriptor and compares its bus type to the USB value. An unopenable
 * device, a rejected query or an exception all yield false, and the buffer and handle are released
 * on every path.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CreateBudgieBackupFile
{
    public static class DriveBusHelper
    {
        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x2D1400;

        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING = 3;

        private const uint BusTypeUsb = 7;

        /// <summary>
        /// Input for the property query. With sequential layout of two ints and a byte,
        /// Marshal.SizeOf pads it to 12 bytes, and that size is what the call receives.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct STORAGE_PROPERTY_QUERY
        {
            public int PropertyId;
            public int QueryType;
            public byte AdditionalParameters;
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

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            ref STORAGE_PROPERTY_QUERY lpInBuffer,
            int nInBufferSize,
            IntPtr lpOutBuffer,
            int nOutBufferSize,
            out int lpBytesReturned,
            IntPtr lpOverlapped);

        /// <summary>
        /// Mirrors only the fixed leading part of the descriptor. The U1 marshaling keeps the two
        /// flags at one byte each, so the later offsets and BusType line up with the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct STORAGE_DEVICE_DESCRIPTOR_HDR
        {
            public uint Version;
            public uint Size;
            public byte DeviceType;
            public byte DeviceTypeModifier;
            [MarshalAs(UnmanagedType.U1)] public bool RemovableMedia;
            [MarshalAs(UnmanagedType.U1)] public bool CommandQueueing;
            public uint VendorIdOffset;
            public uint ProductIdOffset;
            public uint ProductRevisionOffset;
            public uint SerialNumberOffset;
            public uint BusType;
            public uint RawPropertiesLength;
        }

        public static bool IsUsbDrive(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) return false;
            // Turns a root such as "E:\" into the device path "\\.\E:". The trailing backslash is
            // stripped so the path names the volume itself.
            string volumePath = "\\\\.\\" + root.TrimEnd('\\');

            SafeFileHandle handle = null;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // Desired access 0 requests no read or write rights, because the handle is used
                // only for the query below.
                handle = CreateFile(
                    volumePath,
                    0,
                    FILE_SHARE_READ | FILE_SHARE_WRITE,
                    IntPtr.Zero,
                    OPEN_EXISTING,
                    0,
                    IntPtr.Zero);

                if (handle == null || handle.IsInvalid)
                    return false;

                // The output of this query is read below as the descriptor header, whose BusType
                // decides the result.
                var query = new STORAGE_PROPERTY_QUERY
                {
                    PropertyId = 0,
                    QueryType = 0
                };

                // The buffer is larger than the header because the descriptor can carry more data
                // after it. Only the header is read back from it.
                const int bufferSize = 1024;
                buffer = Marshal.AllocHGlobal(bufferSize);

                if (!DeviceIoControl(
                        handle,
                        IOCTL_STORAGE_QUERY_PROPERTY,
                        ref query,
                        Marshal.SizeOf<STORAGE_PROPERTY_QUERY>(),
                        buffer,
                        bufferSize,
                        out int _,
                        IntPtr.Zero))
                {
                    return false;
                }

                var hdr = Marshal.PtrToStructure<STORAGE_DEVICE_DESCRIPTOR_HDR>(buffer);
                return hdr.BusType == BusTypeUsb;
            }
            catch (Exception ex)
            {
                VerboseLog.Log("DriveHelperBug Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                return false;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);

                handle?.Dispose();
            }
        }
    }
}
