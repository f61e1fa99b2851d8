/*
 * Collects the paths of the current user's well-known folders, including shell folders, AppData
 * levels, Start menus, browser profiles and mail stores, and tells whether a candidate path is
 * exactly one of them. Match calls All each time it runs, then compares normalised forms of the
 * candidate and each entry. All builds entries through small helpers that turn a failure or
 * missing piece into an empty string or empty list. Add drops blank paths, so an unresolved folder
 * leaves no entry instead of an error. Nothing is cached; each call reflects the folders as they
 * are at that moment.
 */
using System.Runtime.InteropServices;

namespace BudgieBackupSysTray
{
    /// <summary>
    /// A known-folder entry on this machine: its path and a readable label
    /// (Desktop, Documents, Downloads, Start menu, app-data, browser data, email).
    /// </summary>
    internal sealed class KnownFolderMatch
    {
        public string Path { get; init; } = "";
        public string Label { get; init; } = "";
    }

    /// <summary>Builds the live set of known-folder paths on THIS machine and matches
    /// candidate destinations against it.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static class KnownFolderGuard
    {
        /// <summary>
        /// Shell call used only for Downloads; it returns an HRESULT, 0 on success, plus a buffer
        /// the caller must free.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        /// <summary>The known-folder entry a candidate destination is (same folder),
        /// or null when the candidate is not protected.</summary>
        public static KnownFolderMatch? Match(string candidate)
        {
            var target = Normalise(candidate);
            if (target.Length == 0) return null;
            // The list is rebuilt on each call and the first equal entry is returned, so when two
            // entries share a path the earlier label wins.
            foreach (var known in All())
            {
                if (Normalise(known.Path) == target) return known;
            }
            return null;
        }

        /// <summary>Full known-folder set for this machine, with per-browser and
        /// per-email-client breakdown. Folders that do not exist on this machine are
        /// simply absent from the result.</summary>
        public static List<KnownFolderMatch> All()
        {
            var list = new List<KnownFolderMatch>();
            // One try covers every step; if a step throws, the entries added before it are kept
            // and the rest are left out.
            try
            {
                Add("Desktop", Folder(Environment.SpecialFolder.DesktopDirectory), list);
                Add("Documents", Folder(Environment.SpecialFolder.MyDocuments), list);
                Add("Downloads", DownloadsPath(), list);
                Add("Music", Folder(Environment.SpecialFolder.MyMusic), list);
                Add("Pictures", Folder(Environment.SpecialFolder.MyPictures), list);
                Add("Videos", Folder(Environment.SpecialFolder.MyVideos), list);
                // Local, LocalLow and Roaming are built under the derived AppData root, not read
                // from special folders.
                var appData = AppDataRoot();
                Add("App Data", appData, list);
                Add("App Data (Local)", Combine(appData, "Local"), list);
                Add("App Data (LocalLow)", Combine(appData, "LocalLow"), list);
                Add("App Data (Roaming)", Combine(appData, "Roaming"), list);
                Add("Start Menu", Folder(Environment.SpecialFolder.StartMenu), list);
                Add("Start Menu (all users)", Folder(Environment.SpecialFolder.CommonStartMenu), list);

                var local = Folder(Environment.SpecialFolder.LocalApplicationData);
                var roaming = Folder(Environment.SpecialFolder.ApplicationData);
                // Chromium browsers add one entry per profile folder; Firefox adds one per folder
                // under Profiles.
                Add("Browser data (Edge)", ChromiumProfiles(Combine(local, @"Microsoft\Edge\User Data")), list);
                Add("Browser data (Chrome)", ChromiumProfiles(Combine(local, @"Google\Chrome\User Data")), list);
                Add("Browser data (Brave)", ChromiumProfiles(Combine(local, @"BraveSoftware\Brave-Browser\User Data")), list);
                Add("Browser data (Firefox)", SubFolders(Combine(roaming, @"Mozilla\Firefox\Profiles")), list);
                foreach (var opera in new[] { "Opera Stable", "Opera GX Stable" })
                {
                    var p = Combine(roaming, Combine("Opera Software", opera));
                    // Opera entries are added only when the folder exists, while the plain shell
                    // folders above are kept whenever their path is non-blank.
                    if (DirExists(p)) Add("Browser data (Opera)", p, list);
                }

                foreach (var path in new[]
                {
                    Combine(local, @"Microsoft\Outlook"),
                    Combine(roaming, @"Microsoft\Outlook"),
                    Combine(roaming, @"Microsoft\Signatures"),
                    Combine(Folder(Environment.SpecialFolder.MyDocuments), "Outlook Files")
                })
                {
                    if (DirExists(path)) Add("Email (Outlook)", path, list);
                }
                Add("Email (Thunderbird)", SubFolders(Combine(roaming, @"Thunderbird\Profiles")), list);
            }
            catch (Exception ex)
            {
                VerboseLog.Log($"KnownFolderGuard: could not build the full known-folder list ({ex.GetType().Name}: {ex.Message}).");
            }
            return list;
        }

        private static string Folder(Environment.SpecialFolder which)
        {
            try { return Environment.GetFolderPath(which) ?? ""; }
            catch { return ""; }
        }

        private static string Combine(string a, string b)
        {
            // A blank part yields "", so a missing root empties every path built on it, and Add
            // then skips them.
            try { return string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b) ? "" : System.IO.Path.Combine(a, b); }
            catch { return ""; }
        }

        private static bool DirExists(string path)
        { try { return !string.IsNullOrWhiteSpace(path) && System.IO.Directory.Exists(path); } catch { return false; } }

        private static List<string> SubFolders(string root)
        {
            // Any enumeration error gives an empty list, leaving that browser or mail client with
            // no entries.
            try { if (DirExists(root)) return new List<string>(System.IO.Directory.GetDirectories(root)); }
            catch { }
            return new List<string>();
        }

        // Chromium profile layout: "Default", "Profile 1", "Profile 2", … Guest/System
        // profiles are not included.
        private static List<string> ChromiumProfiles(string userDataRoot)
        {
            var list = new List<string>();
            foreach (var profile in SubFolders(userDataRoot))
            {
                string name;
                try { name = System.IO.Path.GetFileName(profile) ?? ""; } catch { continue; }
                // Default and folders starting with "Profile " are kept; all other subfolders of
                // User Data are dropped.
                if (name.Equals("Default", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase))
                    list.Add(profile);
            }
            return list;
        }

        // No SpecialFolder for the user's AppData root, so derive the parent from
        // LocalApplicationData with the %USERPROFILE%\AppData fallback.
        private static string AppDataRoot()
        {
            try
            {
                var local = Folder(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrWhiteSpace(local))
                {
                    // For ...\AppData\Local the parent ...\AppData is accepted because it is named
                    // AppData; any other layout falls through to the profile-based fallback.
                    var parent = System.IO.Path.GetDirectoryName(local);
                    if (!string.IsNullOrWhiteSpace(parent)
                        && string.Equals(System.IO.Path.GetFileName(parent), "AppData", StringComparison.OrdinalIgnoreCase))
                        return parent;
                }
            }
            catch { }
            return Combine(Folder(Environment.SpecialFolder.UserProfile), "AppData");
        }

        private static string DownloadsPath()
        {
            try
            {
                var known = new Guid("374DE290-123F-4565-9164-39C4925E467B"); // FOLDERID_Downloads (stable, fixed by Microsoft)
                if (SHGetKnownFolderPath(ref known, 0, IntPtr.Zero, out var ptr) == 0 && ptr != IntPtr.Zero)
                {
                    // The string is copied before finally frees the shell's buffer with
                    // FreeCoTaskMem.
                    try { return Marshal.PtrToStringUni(ptr) ?? ""; }
                    finally { Marshal.FreeCoTaskMem(ptr); }
                }
            }
            catch { }
            return Combine(Folder(Environment.SpecialFolder.UserProfile), "Downloads"); // fallback (Downloads is not a .NET special folder)
        }

        private static string Normalise(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            var p = path.Trim();
            // A path that cannot be resolved keeps its trimmed form and is still compared.
            try { p = System.IO.Path.GetFullPath(p); } catch { } // resolves ".." and trailing-dot segments
            p = p.TrimEnd('\\', '/');
            // Trimming turns d:\ into d:, so the root separator is put back: d:\ normalises to
            // D:\.
            if (p.Length == 2 && p[1] == ':') p += "\\"; // C: → C:\
            return p.ToUpperInvariant(); // NTFS is case-insensitive: match accordingly
        }

        /// <summary>
        /// Blank paths are dropped, which is how failed lookups stay out of the list.
        /// </summary>
        private static void Add(string label, string path, List<KnownFolderMatch> list)
        { if (!string.IsNullOrWhiteSpace(path)) list.Add(new KnownFolderMatch { Label = label, Path = path }); }

        private static void Add(string label, IEnumerable<string> paths, List<KnownFolderMatch> list)
        { foreach (var p in paths) Add(label, p, list); }
    }
}
