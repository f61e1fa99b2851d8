using Microsoft.Win32;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// The wizard's remembered settings in the suite's registry key (HKCU): the default backup
    /// folders, whether the welcome screen is skipped, and the recent .budgiebackup files that
    /// BudgieBackupSysTray and RunBudgieBackupFile read.
    /// </summary>
    internal static class BudgieSettings
    {
        private const string SettingsKey = @"Software\Braroren.com\Budgie Backup\Settings";
        private const string RecentKey = @"Software\Braroren.com\Budgie Backup\Recent";
        private const string ValPrimaryDefault = "PrimaryBackupFolderDefault";
        private const string ValSecondaryDefault = "SecondaryBackupFolderDefault";
        private const string ValSkipWelcome = "CreateSkipWelcomeScreen";
        /// <summary>Spelled as the other programs read it.</summary>
        private const string ValLastSaved = "LastSavesBudgieBackupFile";
        private const int RecentFileCount = 10;

        public static string ReadPrimaryBackupFolderDefault() => ReadString(ValPrimaryDefault);
        public static string ReadSecondaryBackupFolderDefault() => ReadString(ValSecondaryDefault);
        public static void WritePrimaryBackupFolderDefault(string folder) => WriteString(ValPrimaryDefault, folder);
        public static void WriteSecondaryBackupFolderDefault(string folder) => WriteString(ValSecondaryDefault, folder);

        /// <summary>True when CreateSkipWelcomeScreen is 1 (or "true"); unset shows the welcome screen.</summary>
        public static bool ReadSkipWelcomeScreen()
        {
            try
            {
                using RegistryKey key = RegistryRoot.HKCU.OpenSubKey(SettingsKey);
                object value = key?.GetValue(ValSkipWelcome);
                if (value is int i) return i != 0;
                return value is string s && (s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                VerboseLog.Log("BudgieSettings: " + ValSkipWelcome + " could not be read: " + ex.Message, VerboseLog.LogLevel.High);
                return false;
            }
        }

        /// <summary>Makes the file the last saved one and puts it first in RecentFile01…10 (no repeats).</summary>
        public static void RecordRecentBackupFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                using RegistryKey key = RegistryRoot.HKCU.CreateSubKey(RecentKey);
                var recent = new List<string> { path };
                for (int i = 1; i <= RecentFileCount; i++)
                {
                    if (key.GetValue($"RecentFile{i:00}") is string old && !string.IsNullOrWhiteSpace(old)
                        && !recent.Contains(old, StringComparer.OrdinalIgnoreCase))
                        recent.Add(old);
                }
                for (int i = 1; i <= RecentFileCount; i++)
                {
                    if (i <= recent.Count) key.SetValue($"RecentFile{i:00}", recent[i - 1], RegistryValueKind.String);
                    else key.DeleteValue($"RecentFile{i:00}", false);
                }
                key.SetValue(ValLastSaved, path, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                VerboseLog.Log("BudgieSettings: the recent file list could not be written: " + ex.Message, VerboseLog.LogLevel.High);
            }
        }

        private static string ReadString(string name)
        {
            try
            {
                using RegistryKey key = RegistryRoot.HKCU.OpenSubKey(SettingsKey);
                return key?.GetValue(name) as string ?? "";
            }
            catch (Exception ex)
            {
                VerboseLog.Log("BudgieSettings: " + name + " could not be read: " + ex.Message, VerboseLog.LogLevel.High);
                return "";
            }
        }

        private static void WriteString(string name, string value)
        {
            try
            {
                using RegistryKey key = RegistryRoot.HKCU.CreateSubKey(SettingsKey);
                key.SetValue(name, value ?? "", RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                VerboseLog.Log("BudgieSettings: " + name + " could not be written: " + ex.Message, VerboseLog.LogLevel.High);
            }
        }
    }
}
