namespace CreateBudgieBackupFile
{
    /// <summary>What the wizard has gathered: the name, the destinations, the ticked folders and the global exclusions.</summary>
    public sealed class BackupSelection
    {
        public string BackupName { get; set; } = "";
        public string SaveTo { get; set; } = "";
        public string SaveToPrimary { get; set; } = "";
        public string SaveToSecondary { get; set; } = "";
        public bool BackupToPrimary { get; set; } = true;
        public bool BackupToSecondary { get; set; }
        /// <summary>A new backup starts with the built-in rules.</summary>
        public List<BackupExclusion> GlobalExclusions { get; set; } = BackupExclusionDefaults.CreateDefaults();
        public List<SelectedBackupFolder> Folders { get; set; } = new List<SelectedBackupFolder>();
        public long TotalDirs { get; set; }
        public long TotalFiles { get; set; }
        public long TotalSizeMb { get; set; }
    }
}
