namespace BudgieBackupSysTray
{
    /// <summary>The categories the badge ladders count: this computer's own backups, then cloud sync.</summary>
    internal enum BadgeCategory
    {
        /// <summary>
        /// No explicit values: reordering members changes their numbers.
        /// </summary>
        Runs, GB, Files, Folders, Hours,
        CloudSyncs, CloudGB, CloudFiles, CloudHours, CloudSpeed
    }
}
