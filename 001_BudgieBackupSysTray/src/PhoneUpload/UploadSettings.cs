/*
 * Reads and writes one destination-folder value and a small session record under the current
 * user's registry hive. Every method swallows exceptions, so a registry failure makes reads return
 * an empty string and writes do nothing. PublishSession writes six values with Active set to 1.
 * ClearSession sets Active to 0 and blanks Url and Password only. Port, Pid and StartedUtc keep
 * the last session's values after clearing, so Active is the value that tells a live session from
 * a cleared one.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace BudgieBackupSysTray.PhoneUpload
{
    /// <summary>
    /// Registry-backed settings for the upload receiver.
    ///
    /// The destination folder is a per-computer preference, so it lives under
    /// HKCU. The live phone-session handshake (URL + password) is NOT a
    /// preference — it's runtime state — so it lives under
    /// HKCU\Software\Braroren.com\Budgie Backup\SyncPhone\CurrentSession
    /// where it can be published and cleared.
    /// </summary>
    internal static class UploadSettings
    {
        private const string RegKey = @"Software\Braroren.com\Budgie Backup\SyncPhone";
        private const string RegCurKey = RegKey + @"\CurrentSession";

        public static string GetDestinationFolder()
        {
            try
            {
                using var k = RegistryRoot.HKCU.OpenSubKey(RegKey);
                // A missing key, a missing value, or a value stored as a non-string type such as a
                // DWORD all collapse to an empty string.
                return k?.GetValue("DestinationFolder") as string ?? "";
            }
            catch
            {
                return "";
            }
        }

        public static void SetDestinationFolder(string path)
        {
            try
            {
                using var k = RegistryRoot.HKCU.CreateSubKey(RegKey);
                // A null path is stored as an empty string, so a cleared folder reads back the
                // same as one that was never set.
                k?.SetValue("DestinationFolder", path ?? "", RegistryValueKind.String);
            }
            catch { }
        }

        public static void PublishSession(string url, string password, int port)
        {
            try
            {
                // CreateSubKey opens the key if it exists and creates it otherwise; the null check
                // covers the case where it hands back no key.
                using var k = RegistryRoot.HKCU.CreateSubKey(RegCurKey);
                if (k == null) return;
                k.SetValue("Active", 1, RegistryValueKind.DWord);
                k.SetValue("Url", url ?? "", RegistryValueKind.String);
                k.SetValue("Password", password ?? "", RegistryValueKind.String);
                k.SetValue("Port", port, RegistryValueKind.DWord);
                k.SetValue("Pid", Environment.ProcessId, RegistryValueKind.DWord);
                // The "o" round-trip format with the invariant culture gives an ISO 8601 UTC
                // timestamp that parses the same on any locale.
                k.SetValue("StartedUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), RegistryValueKind.String);
            }
            catch { }
        }

        public static void ClearSession()
        {
            try
            {
                // CreateSubKey rather than OpenSubKey means clearing before any publish still
                // leaves a key with Active set to 0.
                using var k = RegistryRoot.HKCU.CreateSubKey(RegCurKey);
                if (k == null) return;
                k.SetValue("Active", 0, RegistryValueKind.DWord);
                k.SetValue("Url", "", RegistryValueKind.String);
                k.SetValue("Password", "", RegistryValueKind.String);
            }
            catch { }
        }
    }
}
