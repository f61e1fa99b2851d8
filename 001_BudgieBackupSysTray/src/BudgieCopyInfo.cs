namespace BudgieBackupSysTray;

/// <summary>
/// One past backup (BUDGIE Copy): its path, directory and file counts and total size.
/// `SizeMB` stands in when `SizeBytes` wasn't stored.
/// </summary>
internal sealed class BudgieCopyInfo
{
    public string Path           { get; set; } = "";
    public long   DirCount       { get; set; }
    public long   FileCount      { get; set; }
    public long   SizeMB         { get; set; }
    public long   SizeBytes      { get; set; }
    public bool   Partial        { get; set; }   // the SUMMARY's end_state line says [PARTIAL] - this copy was cut
                                                 //   short while a drive it needed was away, and the missing files
                                                 //   are still owed (the ledger carries them to the next backup)
    public long EffectiveBytes => SizeBytes > 0 ? SizeBytes : SizeMB * 1024L * 1024L;
}

/// <summary>
/// One backup run's totals, read from a BUDGIE Copy's logs\summary.txt.
/// </summary>
internal sealed class BudgieRunStat
{
    public int  Run           { get; set; }
    /// <summary>
    /// Held as text as read from the summary, not as a DateTime.
    /// </summary>
    public string RunDateUtc    { get; set; } = "";   // parsed from "  03 Jun 2026  ·  19:49:36  UTC"
    /// <summary>
    /// True for a [SUCCESS] run, false for [FAIL].
    /// </summary>
    public bool Success       { get; set; }         // [SUCCESS] vs [FAIL]
    public long Files         { get; set; }
    public long Folders       { get; set; }
    public double GB          { get; set; }
    public double DurationHours { get; set; }       // run time, in hours
    public string Summary     { get; set; } = "";   // the run's one-line verdict (summary.txt)
}
