namespace CreateBudgieBackupFile;

/// <summary>The built-in global exclusions a new backup starts with and Restore Defaults brings back.</summary>
public static class BackupExclusionDefaults
{
    /// <summary>A fresh list each call, so editing it never changes the defaults.</summary>
    public static List<BackupExclusion> CreateDefaults() => new()
    {
        Rule(BackupExclusionKind.FolderPath, "%TEMP%", "The user's temporary files"),
        Rule(BackupExclusionKind.NamePattern, "*.tmp", "Temporary files"),
        Rule(BackupExclusionKind.NamePattern, "~$*", "Office lock files of open documents"),
        Rule(BackupExclusionKind.NamePattern, "Thumbs.db", "Windows thumbnail cache"),
    };

    private static BackupExclusion Rule(BackupExclusionKind kind, string value, string note) => new()
    {
        Kind = kind.ToString(),
        Value = value,
        Note = note,
        Enabled = true,
        IsDefault = true,
    };
}
