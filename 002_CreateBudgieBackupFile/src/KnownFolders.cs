/*
 * Asks the shell for the path of the known folder whose GUID is held in FolderDownloads. If the
 * shell call fails, it logs the error and builds a Downloads sub-folder path under the user
 * profile instead.
 */
using System;
using System.Runtime.InteropServices;

namespace CreateBudgieBackupFile
{
    public static class KnownFolders
    {
        private static readonly Guid FolderDownloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into a COMException, which GetDownloadsPath
        /// catches.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        private static extern string SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken = default(IntPtr));

        public static string GetDownloadsPath()
        {
            try
            {
                return SHGetKnownFolderPath(FolderDownloads, 0, IntPtr.Zero);
            }

            catch (COMException ComE)
            {
                VerboseLog.Log("Unknwon Known Folder Downlaods Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ComE.Message, VerboseLog.LogLevel.High);
                // The fallback path is only built, never checked for existence.
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
        }
    }
}
