namespace CreateBudgieBackupFile;

/// <summary>How a backup exclusion is matched against paths.</summary>
public enum BackupExclusionKind
{
    /// <summary>The saved path is an absolute folder.</summary>
    FolderPath,
    /// <summary>The saved path is an absolute file.</summary>
    FilePath,
    /// <summary>The saved text is a bare name pattern.</summary>
    NamePattern,
}
