namespace CreateBudgieBackupFile
{
    /// <summary>The Simple Selection page's 20 ticks, each with the backup type its folders are filed under.</summary>
    public sealed class BackupSelectionsWiz
    {
        public bool Desktop { get; set; }
        public string DesktopBackupType { get; set; }
        public bool Documents { get; set; }
        public string DocumentsBackupType { get; set; }
        public bool Downloads { get; set; }
        public string DownloadsBackupType { get; set; }
        public bool Music { get; set; }
        public string MusicBackupType { get; set; }
        public bool Pictures { get; set; }
        public string PicturesBackupType { get; set; }
        public bool Videos { get; set; }
        public string VideosBackupType { get; set; }
        public bool AppData { get; set; }
        public string AppDataBackupType { get; set; }
        public bool AppDataLocal { get; set; }
        public string AppDataLocalBackupType { get; set; }
        public bool AppDataRoaming { get; set; }
        public string AppDataRoamingBackupType { get; set; }
        public bool AppDataLocalLow { get; set; }
        public string AppDataLocalLowBackupType { get; set; }
        public bool Edge { get; set; }
        public string EdgeBackupType { get; set; }
        public bool Chrome { get; set; }
        public string ChromeBackupType { get; set; }
        public bool Firefox { get; set; }
        public string FirefoxBackupType { get; set; }
        public bool Opera { get; set; }
        public string OperaBackupType { get; set; }
        public bool Brave { get; set; }
        public string BraveBackupType { get; set; }
        public bool Outlook { get; set; }
        public string OutlookBackupType { get; set; }
        public bool Thunderbird { get; set; }
        public string ThunderbirdBackupType { get; set; }
        public bool OneDrive { get; set; }
        public string OneDriveBackupType { get; set; }
        public bool Dropbox { get; set; }
        public string DropboxBackupType { get; set; }
        public bool StartMenu { get; set; }
        public string StartMenuBackupType { get; set; }

        /// <summary>True when both hold the same ticks and types (two nulls are equivalent).</summary>
        public static bool AreEquivalent(BackupSelectionsWiz a, BackupSelectionsWiz b)
        {
            if (a == null || b == null) return ReferenceEquals(a, b);
            return a.Desktop == b.Desktop && a.DesktopBackupType == b.DesktopBackupType &&
                   a.Documents == b.Documents && a.DocumentsBackupType == b.DocumentsBackupType &&
                   a.Downloads == b.Downloads && a.DownloadsBackupType == b.DownloadsBackupType &&
                   a.Music == b.Music && a.MusicBackupType == b.MusicBackupType &&
                   a.Pictures == b.Pictures && a.PicturesBackupType == b.PicturesBackupType &&
                   a.Videos == b.Videos && a.VideosBackupType == b.VideosBackupType &&
                   a.AppData == b.AppData && a.AppDataBackupType == b.AppDataBackupType &&
                   a.AppDataLocal == b.AppDataLocal && a.AppDataLocalBackupType == b.AppDataLocalBackupType &&
                   a.AppDataRoaming == b.AppDataRoaming && a.AppDataRoamingBackupType == b.AppDataRoamingBackupType &&
                   a.AppDataLocalLow == b.AppDataLocalLow && a.AppDataLocalLowBackupType == b.AppDataLocalLowBackupType &&
                   a.Edge == b.Edge && a.EdgeBackupType == b.EdgeBackupType &&
                   a.Chrome == b.Chrome && a.ChromeBackupType == b.ChromeBackupType &&
                   a.Firefox == b.Firefox && a.FirefoxBackupType == b.FirefoxBackupType &&
                   a.Opera == b.Opera && a.OperaBackupType == b.OperaBackupType &&
                   a.Brave == b.Brave && a.BraveBackupType == b.BraveBackupType &&
                   a.Outlook == b.Outlook && a.OutlookBackupType == b.OutlookBackupType &&
                   a.Thunderbird == b.Thunderbird && a.ThunderbirdBackupType == b.ThunderbirdBackupType &&
                   a.OneDrive == b.OneDrive && a.OneDriveBackupType == b.OneDriveBackupType &&
                   a.Dropbox == b.Dropbox && a.DropboxBackupType == b.DropboxBackupType &&
                   a.StartMenu == b.StartMenu && a.StartMenuBackupType == b.StartMenuBackupType;
        }
    }
}
