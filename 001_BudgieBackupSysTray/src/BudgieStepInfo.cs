namespace BudgieBackupSysTray;

/// <summary>
/// One BUDGIE Scheduled Task — a backup job: its name, description and backup type, the latter taken
/// from the <c>Budgie Backup: type=</c> marker its description carries.
/// </summary>
internal sealed class BudgieStepInfo
{
    public string TaskName        { get; set; } = "";   // \Budgie Backup\BUDGIE Step N: type (backup type from marker)
    /// <summary>
    /// Numbering starts at 1.
    /// </summary>
    public int    Number          { get; set; }          // 1-based number of the task
    public string TaskDescription { get; set; } = "";    // the "Budgie Backup: type=… src=… dst=…" marker we stamped
    /// <summary>
    /// Empty when the description carries no marker.
    /// </summary>
    public string BackupType      { get; set; } = "";    // boost / mirror / cloud — taken from the marker when present
    public bool   Checked         { get; set; }          // does the Scheduled Task carry the checkmark?
}
