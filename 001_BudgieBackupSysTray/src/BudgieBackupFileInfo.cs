using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BudgieBackupSysTray;

/// <summary>
/// What a .budgiebackup file says, read for the schedule window: the header Create Budgie Backup
/// File writes, its steps, and the run history Run Budgie Backup File adds. Load never throws; a
/// file that cannot be read comes back with Loaded false and the reason in LoadError.
/// </summary>
internal sealed class BudgieBackupFileInfo
{
    /// <summary>A real file is a few KB; anything over this is not one of ours.</summary>
    private const long MaxFileBytes = 5L * 1024 * 1024;

    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    [JsonIgnore] public string FilePath { get; private set; } = "";
    [JsonIgnore] public bool Loaded { get; private set; }
    [JsonIgnore] public string LoadError { get; private set; } = "";
    /// <summary>SavedUtc in local time, or the file's own write time when SavedUtc is unreadable.</summary>
    [JsonIgnore] public DateTime FileWrittenLocal { get; private set; }

    // --- the header, as Create Budgie Backup File writes it ------------------------------------
    public int FormatVersion { get; set; }
    public string SavedUtc { get; set; } = "";
    public string Computer { get; set; } = "";
    public string BackupName { get; set; } = "";
    public string PrimaryBackupLocation { get; set; } = "";
    public string SecondaryBackupLocation { get; set; } = "";
    public bool BackupToPrimary { get; set; } = true;
    public bool BackupToSecondary { get; set; }
    public string ApproxNumFiles { get; set; } = "";
    public string ApproxNumDirectories { get; set; } = "";
    public string ApproxSize { get; set; } = "";
    public string CompressionLevel { get; set; } = "";
    public bool CompressToZip { get; set; }
    public bool ForceSplitZipUnder4GB { get; set; }
    public bool PauseOnLostFocus { get; set; }
    public bool ExitOnComplete { get; set; }
    public bool ShutdownOnComplete { get; set; }
    public bool AutoDoNotShowValidationPassedIfOK { get; set; }
    public bool AutoStartBackup { get; set; }
    public bool AutoRepalceBackup { get; set; }
    public List<BudgieStepInfo> Steps { get; set; } = new();

    // --- the run history, as Run Budgie Backup File records it -------------------------------
    public int TotalRuns { get; set; }
    public int TotalRunsSuccess { get; set; }
    public int TotalRunsErrors { get; set; }
    public List<BudgieRunStat> RunStats { get; set; } = new();

    [JsonIgnore] public BudgieRunStat? LastRun => RunStats.LastOrDefault();

    [JsonIgnore] public bool IsThisComputer => string.Equals((Computer ?? "").Trim(), Environment.MachineName, StringComparison.OrdinalIgnoreCase);

    /// <summary>The three flags a run with nobody watching needs.</summary>
    [JsonIgnore] public bool IsUnattendedReady => AutoStartBackup && AutoRepalceBackup && AutoDoNotShowValidationPassedIfOK;

    [JsonIgnore] public bool HasRestorePointStep => Steps.Any(s => s.Checked && s.TaskName == "CreateRestorePoint");

    [JsonIgnore] public int CopyStepCount => Steps.Count(s => s.Checked && IsCopyStep(s));

    /// <summary>The bytes the ticked copy steps declare (their stats JSON in TaskDescription).</summary>
    [JsonIgnore] public long CopyBytes => Steps.Where(s => s.Checked && IsCopyStep(s)).Sum(s => CopyInfo(s)?.EffectiveBytes ?? 0);

    /// <summary>CopyBytes when the steps declare any, else the ApproxSize text; 0 when neither is known.</summary>
    [JsonIgnore] public long PayloadBytes => CopyBytes > 0 ? CopyBytes : ParseSize(ApproxSize);

    public static string FormatSize(long bytes) => Formatters.Bytes(bytes);

    public static BudgieBackupFileInfo Load(string path)
    {
        var info = new BudgieBackupFileInfo { FilePath = path ?? "" };
        try
        {
            if (string.IsNullOrWhiteSpace(path)) { info.LoadError = "No file was chosen."; return info; }
            var file = new FileInfo(path);
            if (!file.Exists) { info.LoadError = "The file does not exist."; return info; }
            if (file.Length == 0) { info.LoadError = "The file is empty."; return info; }
            if (file.Length > MaxFileBytes) { info.LoadError = $"The file is {file.Length / (1024 * 1024)} MB - far larger than any Budgie Backup file."; return info; }

            var read = JsonSerializer.Deserialize<BudgieBackupFileInfo>(File.ReadAllText(path), ReadOptions);
            if (read == null) { info.LoadError = "This is not a Budgie Backup file."; return info; }

            read.FilePath = path;
            read.Steps ??= new();
            read.RunStats ??= new();
            read.FileWrittenLocal = DateTime.TryParse(read.SavedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime saved)
                ? saved.ToLocalTime()
                : file.LastWriteTime;
            read.Loaded = true;
            return read;
        }
        catch (JsonException ex) { info.LoadError = "This is not a valid Budgie Backup file (JSON error: " + ex.Message + ")."; }
        catch (Exception ex) { info.LoadError = ex.Message; }
        return info;
    }

    /// <summary>
    /// Sets AutoStartBackup, AutoRepalceBackup and AutoDoNotShowValidationPassedIfOK to true in the
    /// file, keeping the original beside it as .bak and every other field as it was.
    /// </summary>
    public static bool ApplyUnattendedFlags(string path, out string error)
    {
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root)
            {
                error = "The file does not hold a Budgie Backup header.";
                return false;
            }
            root["AutoStartBackup"] = true;
            root["AutoRepalceBackup"] = true;
            root["AutoDoNotShowValidationPassedIfOK"] = true;

            File.Copy(path, path + ".bak", overwrite: true);
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            error = "";
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static bool IsCopyStep(BudgieStepInfo s) => s.TaskName == "CopyFolder" || s.TaskName == "CopyFile";

    /// <summary>A copy step's stats, e.g. {"path":…,"sizeMb":3,"bytes":3145728}; null when unreadable.</summary>
    private static BudgieCopyInfo? CopyInfo(BudgieStepInfo s)
    {
        try
        {
            using var doc = JsonDocument.Parse(s.TaskDescription);
            JsonElement r = doc.RootElement;
            return new BudgieCopyInfo
            {
                SizeMB = r.TryGetProperty("sizeMb", out JsonElement mb) && mb.TryGetInt64(out long m) ? m : 0,
                SizeBytes = r.TryGetProperty("bytes", out JsonElement b) && b.TryGetInt64(out long n) ? n : 0,
            };
        }
        catch { return null; }
    }

    /// <summary>"1.5 GB", "850 KB", "12 GB *" (partial) → bytes; 0 when it does not read as a size.</summary>
    private static long ParseSize(string text)
    {
        string[] parts = (text ?? "").Replace("*", "").Trim().Split(' ');
        if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Number, CultureInfo.CurrentCulture, out double value)) return 0;
        int power = Array.IndexOf(new[] { "B", "KB", "MB", "GB", "TB" }, parts[1].ToUpperInvariant());
        return power < 0 ? 0 : (long)(value * Math.Pow(1024, power));
    }
}
