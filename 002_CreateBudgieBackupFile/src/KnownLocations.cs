using System.Text.Json;
using Microsoft.Win32;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// The folders the wizard offers, on THIS machine: the profile folders and AppData from
    /// 001's KnownFolderGuard, browser and mail profiles (comma-separated), and the folders
    /// OneDrive and Dropbox sync.
    /// </summary>
    internal static class KnownLocations
    {
        public static string Desktop => First("Desktop");
        public static string Documents => First("Documents");
        public static string Downloads => First("Downloads");
        public static string Music => First("Music");
        public static string Pictures => First("Pictures");
        public static string Videos => First("Videos");
        public static string AppDataRoot => First("App Data");
        public static string AppDataLocal => First("App Data (Local)");
        public static string AppDataRoaming => First("App Data (Roaming)");
        public static string AppDataLocalLow => First("App Data (LocalLow)");
        public static string StartMenuUser => First("Start Menu");
        public static string StartMenuCommon => First("Start Menu (all users)");

        public static string GetBrowserEdgeFolders() => Joined("Browser data (Edge)");
        public static string GetBrowserChromeFolders() => Joined("Browser data (Chrome)");
        public static string GetBrowserFirefoxFolders() => Joined("Browser data (Firefox)");
        public static string GetBrowserOperaFolders() => Joined("Browser data (Opera)");
        public static string GetBrowserBreaveFolders() => Joined("Browser data (Brave)");
        public static string GetOutlookRelatedFolders() => Joined("Email (Outlook)");
        public static string GetThunderbirdRelatedFolders() => Joined("Email (Thunderbird)");

        /// <summary>Every OneDrive folder: the ones Windows names in the environment and each signed-in account's.</summary>
        public static string GetOneDriveFolders()
        {
            var folders = new List<string>();
            // Unset variables add null, which JoinExisting drops.
            foreach (string name in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
                folders.Add(Environment.GetEnvironmentVariable(name));
            try
            {
                using RegistryKey accounts = RegistryRoot.HKCU.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts");
                // A missing Accounts key gives no accounts rather than an error.
                foreach (string account in accounts?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    using RegistryKey key = accounts.OpenSubKey(account);
                    folders.Add(key?.GetValue("UserFolder") as string);
                }
            }
            catch (Exception ex)
            {
                VerboseLog.Log("KnownLocations: OneDrive accounts could not be read: " + ex.Message, VerboseLog.LogLevel.High);
            }
            return JoinExisting(folders);
        }

        /// <summary>Every Dropbox folder named in Dropbox's info.json (personal and business).</summary>
        public static string GetDropboxFolders()
        {
            var folders = new List<string>();
            // info.json is looked for under both roaming and local app data; a folder named in
            // both is kept once.
            foreach (Environment.SpecialFolder root in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            {
                try
                {
                    string info = Path.Combine(Environment.GetFolderPath(root), "Dropbox", "info.json");
                    if (!File.Exists(info)) continue;
                    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(info));
                    // Each top-level property is an account. Non-object values and accounts
                    // without "path" are skipped; a non-string path throws, and the catch drops
                    // the rest of that file.
                    foreach (JsonProperty account in doc.RootElement.EnumerateObject())
                        if (account.Value.ValueKind == JsonValueKind.Object && account.Value.TryGetProperty("path", out JsonElement p))
                            folders.Add(p.GetString());
                }
                catch (Exception ex)
                {
                    VerboseLog.Log("KnownLocations: Dropbox info.json could not be read: " + ex.Message, VerboseLog.LogLevel.High);
                }
            }
            return JoinExisting(folders);
        }

        /// <summary>
        /// Empty string when no known folder has this label; the first match wins.
        /// </summary>
        private static string First(string label) =>
            KnownFolderGuard.All().FirstOrDefault(k => k.Label == label)?.Path ?? "";

        /// <summary>
        /// Comma-joined paths of every entry with this label; empty when none.
        /// </summary>
        private static string Joined(string label) =>
            string.Join(",", KnownFolderGuard.All().Where(k => k.Label == label).Select(k => k.Path));

        private static string JoinExisting(IEnumerable<string> folders) =>
            string.Join(",", folders.Where(f => !string.IsNullOrWhiteSpace(f) && Directory.Exists(f))
                                    .Select(f => f.TrimEnd('\\'))
                                    .Distinct(StringComparer.OrdinalIgnoreCase));
    }
}
