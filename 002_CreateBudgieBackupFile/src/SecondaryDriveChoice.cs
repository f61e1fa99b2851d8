namespace CreateBudgieBackupFile
{
    /// <summary>What the secondary-drive search found: one drive to use, several to ask about, or none.</summary>
    internal enum SecondaryDriveChoice
    {
        UseOne,
        AskWhich,
        NoneFound
    }
}
