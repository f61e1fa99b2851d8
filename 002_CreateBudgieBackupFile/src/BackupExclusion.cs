using System.Text.Json.Serialization;

namespace CreateBudgieBackupFile;

/// <summary>
/// One exclusion rule, saved in the .budgiebackup file (globally or per copy step) and applied by
/// RunBudgieBackupFile when it copies.
/// </summary>
public sealed class BackupExclusion
{
    /// <summary>The <see cref="BackupExclusionKind"/> name, kept as text in the file.</summary>
    public string Kind { get; set; } = nameof(BackupExclusionKind.FolderPath);

    /// <summary>A folder or file path (may start with an environment token), or a name pattern.</summary>
    public string Value { get; set; } = "";

    public string Note { get; set; } = "";

    public bool Enabled { get; set; } = true;

    /// <summary>True for the built-in rules of <see cref="BackupExclusionDefaults"/>.</summary>
    public bool IsDefault { get; set; }

    /// <summary>Kind as the enum; text that names no kind reads as the first one.</summary>
    [JsonIgnore]
    public BackupExclusionKind KindEnum =>
        Enum.TryParse(Kind, true, out BackupExclusionKind kind) && Enum.IsDefined(typeof(BackupExclusionKind), kind)
            ? kind
            : BackupExclusionKind.FolderPath;
}
