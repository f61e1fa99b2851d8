/*
 * Turns shell icons into managed bitmaps. Every public method funnels into GetIcon, which asks
 * SHGetFileInfo for a large or small icon handle, copies it into a Bitmap and then destroys the
 * native handle. Drive and executable lookups pass the real path. Extension lookups pass a made-up
 * file name with SHGFI_USEFILEATTRIBUTES, so no such file has to exist. A null result means the
 * shell returned no icon.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace CreateBudgieBackupFile
{
    public static class DriveIconHelper
    {
        /// <summary>
        /// The layout must match the native structure field for field, with the two strings
        /// marshalled inline at fixed widths of 260 and 80 characters. Its CharSet matches the
        /// DllImport's, so both sides agree on the string width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int    iIcon;
            public uint   dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        private const uint SHGFI_ICON = 0x000000100;
        private const uint SHGFI_LARGEICON = 0x000000000;
        private const uint SHGFI_SMALLICON = 0x000000001;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010; // lets file extensions work too

        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SHGetFileInfo(
            string pszPath,
            uint dwFileAttributes,
            ref SHFILEINFO psfi,
            uint cbSizeFileInfo,
            uint uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        private static Bitmap GetIcon(string path, uint sizeFlag, bool useFileAttributes = false)
        {
            SHFILEINFO shinfo = new SHFILEINFO();

            // For a small icon the flags are 0x100 | 0x1 = 0x101. SHGFI_LARGEICON is zero, so a
            // large request is just 0x100.
            uint flags = SHGFI_ICON | sizeFlag;
            uint fileAttributes = 0;

            if (useFileAttributes)
            {
                flags |= SHGFI_USEFILEATTRIBUTES;
                fileAttributes = FILE_ATTRIBUTE_NORMAL;
            }

            // The shell is told the marshalled size of the struct, not its managed size.
            Int32 cbFileInfo = Marshal.SizeOf(shinfo);

            IntPtr result = SHGetFileInfo(path, fileAttributes, ref shinfo, (uint)cbFileInfo, flags);

            // Either a zero return or a zero handle means no icon was produced, so the caller gets
            // null instead of an exception.
            if (result == IntPtr.Zero || shinfo.hIcon == IntPtr.Zero)
                return null;

            try
            {
                // Icon.FromHandle does not take ownership of the handle. ToBitmap copies the
                // pixels into a new bitmap, so the handle can be freed afterwards.
                using (Icon icon = Icon.FromHandle(shinfo.hIcon))
                {
                    return icon.ToBitmap();
                }
            }

            finally
            {
                // This runs even if ToBitmap throws, so the native icon handle is always released.
                DestroyIcon(shinfo.hIcon);
            }
        }

        /// <summary>
        /// A dummy file name with the given extension, so SHGetFileInfo (with SHGFI_USEFILEATTRIBUTES)
        /// returns the icon registered for that extension.
        /// </summary>
        private static string ExtToProbePath(string extension)
        {
            // Surrounding spaces, leading dots and case are removed: " .PDF " becomes "dummy.pdf",
            // while null or "." gives plain "dummy".
            var ext = (extension ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();
            return string.IsNullOrEmpty(ext) ? "dummy" : "dummy." + ext;
        }

        public static Bitmap GetDriveIconLarge(string drivePath)
        {
            return GetIcon(drivePath, SHGFI_LARGEICON);
        }

        public static Bitmap GetDriveIconSmall(string drivePath)
        {
            return GetIcon(drivePath, SHGFI_SMALLICON);
        }

        public static Bitmap GetAppIconLarge(string exePath)
        {
            return GetIcon(exePath, SHGFI_LARGEICON);
        }

        public static Bitmap GetAppIconSmall(string exePath)
        {
            return GetIcon(exePath, SHGFI_SMALLICON);
        }

        public static Bitmap GetFileExtensionImageLarge(string extension)
        {
            return GetIcon(ExtToProbePath(extension), SHGFI_LARGEICON, useFileAttributes: true);
        }

        public static Bitmap GetFileExtensionImageSmall(string extension)
        {
            return GetIcon(ExtToProbePath(extension), SHGFI_SMALLICON, useFileAttributes: true);
        }
    }
}
