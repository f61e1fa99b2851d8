using System.Text.Json;
using System.Text.Json.Serialization;

namespace RunBudgieBackupFile;

/// <summary>
/// One step of a .budgiebackup file, as CreateBudgieBackupFile writes it. TaskName holds the
/// task type's name; a copy step keeps its source statistics as JSON in TaskDescription.
/// </summary>
public class BudgieBackupStep
{
    public int Number { get; set; }
    public bool Checked { get; set; }
    public string TaskName { get; set; } = "";
    public string TaskDescription { get; set; } = "";
    public string Command { get; set; } = "";
    public string BackupType { get; set; } = "";

    /// <summary>Steps run in the order of their numbers.</summary>
    [JsonIgnore]
    public int Order => Number;

    /// <summary>A name this version does not know is Unknown.</summary>
    [JsonIgnore]
    public BackupTaskType TaskType =>
        Enum.TryParse((TaskName ?? "").Trim(), true, out BackupTaskType t) && Enum.IsDefined(typeof(BackupTaskType), t)
            ? t : BackupTaskType.Unknown;

    [JsonIgnore]
    public bool IsCopyStep => TaskType is BackupTaskType.CopyFolder or BackupTaskType.CopyFile;

    [JsonIgnore]
    public bool IsOptionStep => BudgieBackupDocument.IsOptionTask(TaskType);

    /// <summary>The copy step's source details from the JSON in TaskDescription; null when it is missing or unreadable.</summary>
    public CopyFolderInfo? GetCopyInfo()
    {
        try
        {
            var info = JsonSerializer.Deserialize<CopyFolderInfo>(TaskDescription ?? "",
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (info != null && !string.IsNullOrWhiteSpace(info.Path))
            {
                info.Exclusions ??= new List<BackupExclusion>();
                return info;
            }
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>True when the step names its source by a full (rooted) path.</summary>
    public bool IsCopyRooted()
    {
        string? path = GetCopyInfo()?.Path;
        return !string.IsNullOrWhiteSpace(path) && System.IO.Path.IsPathRooted(path);
    }
}

/// <summary>The statistics CreateBudgieBackupFile stores for a copy step's source.</summary>
public class CopyFolderInfo
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("dirs")] public long DirCount { get; set; }
    [JsonPropertyName("files")] public long FileCount { get; set; }
    [JsonPropertyName("sizeMb")] public long SizeMB { get; set; }
    [JsonPropertyName("bytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("partial")] public bool Partial { get; set; }
    [JsonPropertyName("exclusions")] public List<BackupExclusion> Exclusions { get; set; } = new List<BackupExclusion>();

    /// <summary>Bytes when stored, else the megabyte figure scaled back.</summary>
    [JsonIgnore]
    public long EffectiveBytes => SizeBytes > 0 ? SizeBytes : SizeMB * 1024 * 1024;
}
