using Microsoft.Win32;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// Finds installed programs whose display name holds one of the keywords, in the per-user
    /// Uninstall list first, then the machine-wide 64-bit and 32-bit lists.
    /// </summary>
    internal static class InstalledProductDetector
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Null or empty keywords give an empty list, and blank keywords never match. Results
        /// follow the order per-user, then 64-bit, then 32-bit.
        /// </summary>
        public static List<InstalledProduct> FindCandidates(string[] keywords)
        {
            var found = new List<InstalledProduct>();
            if (keywords == null || keywords.Length == 0) return found;
            foreach ((RegistryHive hive, RegistryView view) in new[]
            {
                (RegistryHive.CurrentUser, RegistryView.Default),
                (RegistryHive.LocalMachine, RegistryView.Registry64),
                (RegistryHive.LocalMachine, RegistryView.Registry32)
            })
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
                using RegistryKey uninstall = baseKey.OpenSubKey(UninstallKey);
                // A view without the Uninstall key is skipped.
                if (uninstall == null) continue;
                foreach (string name in uninstall.GetSubKeyNames())
                {
                    using RegistryKey app = uninstall.OpenSubKey(name);
                    // app is null if the subkey vanished or could not be opened after being
                    // listed.
                    string displayName = app?.GetValue("DisplayName") as string;
                    if (string.IsNullOrWhiteSpace(displayName)) continue;
                    if (!keywords.Any(k => !string.IsNullOrWhiteSpace(k) && displayName.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    // For example "LocalMachine
                    // (Registry64)\Software\Microsoft\Windows\CurrentVersion\Uninstall\{name}";
                    // per-user entries carry no view.
                    string source = hive + (hive == RegistryHive.LocalMachine ? " (" + view + ")" : "") + "\\" + UninstallKey + "\\" + name;
                    // The same program can show in both machine views; it is listed once.
                    if (found.Any(f => f.DisplayName == displayName && f.Source.EndsWith("\\" + name))) continue;
                    found.Add(new InstalledProduct
                    {
                        DisplayName = displayName,
                        Publisher = app.GetValue("Publisher") as string,
                        Version = app.GetValue("DisplayVersion") as string,
                        InstallLocation = (app.GetValue("InstallLocation") as string)?.Trim().Trim('"'),
                        MainExecutablePath = ExeFromDisplayIcon(app.GetValue("DisplayIcon") as string),
                        Source = source
                    });
                }
            }
            return found;
        }

        /// <summary>DisplayIcon is "path[,index]", sometimes quoted; only an .exe counts.</summary>
        private static string ExeFromDisplayIcon(string displayIcon)
        {
            if (string.IsNullOrWhiteSpace(displayIcon)) return null;
            string path = displayIcon.Trim();
            int comma = path.LastIndexOf(',');
            // Drops a trailing icon index such as ",0". A comma not followed by a whole number is
            // left in place, because it may belong to the path.
            if (comma > 0 && int.TryParse(path.Substring(comma + 1).Trim(), out _)) path = path.Substring(0, comma);
            // Quotes come off only after the index is gone, so "\"C:\\App\\app.exe\",0" ends as
            // C:\App\app.exe.
            path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? path : null;
        }
    }
}
