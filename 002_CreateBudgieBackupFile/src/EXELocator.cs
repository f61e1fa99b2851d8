using Microsoft.Win32;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// Finds an installed program's executable through the Windows "App Paths" registration
    /// (per-user first, then the machine's 64-bit and 32-bit views).
    /// </summary>
    internal static class EXELocator
    {
        private const string AppPathsKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths\";

        /// <summary>The full path of exeBase.exe, or "" when it is not registered or the file is gone.</summary>
        /// <param name="quiet">True leaves a failed lookup out of the log.</param>
        public static string GetAppPath(string exeBase, bool quiet = false)
        {
            string exeName = exeBase.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exeBase : exeBase + ".exe";
            foreach ((RegistryHive hive, RegistryView view) in new[]
            {
                (RegistryHive.CurrentUser, RegistryView.Default),
                (RegistryHive.LocalMachine, RegistryView.Registry64),
                (RegistryHive.LocalMachine, RegistryView.Registry32)
            })
            {
                try
                {
                    using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using RegistryKey key = baseKey.OpenSubKey(AppPathsKey + exeName);
                    string value = (key?.GetValue(null) as string)?.Trim().Trim('"');
                    if (string.IsNullOrEmpty(value)) continue;
                    string path = Environment.ExpandEnvironmentVariables(value);
                    if (File.Exists(path)) return path;
                }
                catch (Exception ex)
                {
                    VerboseLog.Log("EXELocator: App Paths lookup of " + exeName + " failed: " + ex.Message, VerboseLog.LogLevel.High);
                }
            }
            if (!quiet) VerboseLog.Log("EXELocator: " + exeName + " is not registered under App Paths.", VerboseLog.LogLevel.High);
            return "";
        }
    }
}
