namespace CreateBudgieBackupFile
{
    /// <summary>One ticked folder or file of the backup selection, with its measured figures and own exclusions.</summary>
    public sealed class SelectedBackupFolder
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public string DriveKind { get; set; } = "";
        public string BackupType { get; set; } = "";
        public long DirCount { get; set; }
        public long FileCount { get; set; }
        public long SizeMb { get; set; }
        public long SizeBytes { get; set; }
        public bool Partial { get; set; }
        public bool IsFile { get; set; }
        public List<BackupExclusion> Exclusions { get; set; } = new List<BackupExclusion>();
    }
}
