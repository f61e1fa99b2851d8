namespace CreateBudgieBackupFile
{
    /// <summary>Which of the programs the Simple page offers are installed: registered under App Paths, or for the sync clients, a synced folder.</summary>
    internal static class InstalledApps
    {
        public static bool IsEdgeInstalled() => Registered("msedge");
        public static bool IsChromeInstalled() => Registered("chrome");
        public static bool IsFirefoxInstalled() => Registered("firefox");
        public static bool IsOperaInstalled() => Registered("opera");
        public static bool IsBraveInstalled() => Registered("brave");
        public static bool IsMicrosoftOutlookInstalled() => Registered("outlook");
        public static bool IsMozillaThunderbirdInstalled() => Registered("thunderbird");
        public static bool IsMicrosoftOneDriveInstalled() => Registered("onedrive") || KnownLocations.GetOneDriveFolders().Length > 0;
        public static bool IsDropboxInstalled() => Registered("dropbox") || KnownLocations.GetDropboxFolders().Length > 0;

        private static bool Registered(string exeBase) => EXELocator.GetAppPath(exeBase, true).Length > 0;
    }
}
