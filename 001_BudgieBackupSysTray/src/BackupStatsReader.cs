namespace BudgieBackupSysTray;

/// <summary>
/// Reads the BUDGIE totals the console writes into this user's registry after every run:
///   HKCU\Software\Braroren.com\Budgie Backup
///       GlobalTotalRuns                  (#)
///       GlobalTotalRunsSuccess           (#)
///       GlobalTotalRunsErrors            (#)
///       GlobalTotalGBBackedUp            (GB)
///       GlobalTotalFilesBackedUp         (#)
///       GlobalTotalFoldersBackedUp       (#)
///       GlobalTotalTimeBackingUpHours    (Hour)
///       GlobalLastRunUtc
/// Read-only; missing key / value reads back as zeros (never throws).
/// </summary>
internal sealed class BackupStatsReader
{
    public long   Runs, RunsSuccess, RunsErrors;
    public double GB;
    public long   Files, Folders;
    public double Hours;
    public string LastRunUtc = "";

    // Cloud uploads (BudgieBackupSync) - a second totals set alongside the local-backup ones. Written by the
    // cloud uploader:
    //   HKCU\...\Software\Braroren.com\Budgie Backup
    //       CloudTotalSyncs, CloudTotalSyncsSuccess, CloudTotalSyncsErrors   (#)
    //       CloudTotalGBUploaded    (GB),  CloudTotalFilesUploaded (#),  CloudTotalFilesDeleted (#)
    //       CloudTotalTimeUploadingHours (Hour)
    //       CloudLastAvgMBps (MB/s)  - last upload's average bytes/sec (bytes moved ÷ seconds taken)
    //       CloudBestAvgMBps (MB/s)  - the fastest-average upload ever
    //       CloudLastSyncUtc
    public long   CloudSyncs, CloudSyncsSuccess, CloudSyncsErrors;
    public double CloudGB, CloudHours, CloudLastAvgMBps, CloudBestAvgMBps;
    public long   CloudFiles, CloudDeleted;
    public string CloudLastSyncUtc = "";

    public static BackupStatsReader Read()
    {
        var s = new BackupStatsReader();
        // Any registry failure is logged and the totals read so far are still returned, so Read
        // never throws to the tray.
        try
        {
            using var k = RegistryRoot.HKCU.OpenSubKey(@"Software\Braroren.com\Budgie Backup");
            // A missing key is not an error: every field keeps its zero or empty default, and
            // HasRuns stays false.
            if (k is null) return s;   // tooltip falls back to the plain label

            s.Runs        = GetLong  (k, "GlobalTotalRuns");
            s.RunsSuccess = GetLong  (k, "GlobalTotalRunsSuccess");
            s.RunsErrors  = GetLong  (k, "GlobalTotalRunsErrors");
            s.GB          = GetDouble(k, "GlobalTotalGBBackedUp");
            s.Files       = GetLong  (k, "GlobalTotalFilesBackedUp");
            s.Folders     = GetLong  (k, "GlobalTotalFoldersBackedUp");
            s.Hours       = GetDouble(k, "GlobalTotalTimeBackingUpHours");
            // A non-string value reads back as empty, which the report shows as "never".
            s.LastRunUtc  = k.GetValue("GlobalLastRunUtc") as string ?? "";

            s.CloudSyncs        = GetLong  (k, "CloudTotalSyncs");
            s.CloudSyncsSuccess = GetLong  (k, "CloudTotalSyncsSuccess");
            s.CloudSyncsErrors  = GetLong  (k, "CloudTotalSyncsErrors");
            s.CloudGB           = GetDouble(k, "CloudTotalGBUploaded");
            s.CloudFiles        = GetLong  (k, "CloudTotalFilesUploaded");
            s.CloudDeleted      = GetLong  (k, "CloudTotalFilesDeleted");
            s.CloudHours        = GetDouble(k, "CloudTotalTimeUploadingHours");
            s.CloudLastAvgMBps  = GetDouble(k, "CloudLastAvgMBps");
            s.CloudBestAvgMBps  = GetDouble(k, "CloudBestAvgMBps");

            s.CloudLastSyncUtc  = k.GetValue("CloudLastSyncUtc") as string ?? "";
        }
        catch (Exception ex) { VerboseLog.Error("BackupStatsReader.Read", ex); }
        return s;
    }

    public bool HasRuns       => Runs       > 0;   // local backups
    public bool HasCloudSyncs => CloudSyncs > 0;   // cloud uploads

    public string CompactTooltip()
    {
        if (!HasRuns) return "Budgie Backup - no backups run yet";

        // The X's are the failures - a successful backup with some copy/delete errors still counts
        // toward the totals above; this is where those errors are visible.
        var backupLine = $"Runs {Runs:#,##0}  ✓{RunsSuccess:#,##0} ✗{RunsErrors:#,##0}";
        // Hours use "0.#", so 2.46 hours shows as "2.5h".
        var totals = $"{HumanSize(GB)} · {HumanCount(Files)} files · {Hours:0.#}h";

        // The cloud upload size is added only once there has actually been a cloud sync
        // (BudgieBackupSync isn't part of the local backup) - local backups are unchanged when there's
        // no cloud data.
        return backupLine + "\n" + (HasCloudSyncs ? totals + " · ☁" + HumanSize(CloudGB) : totals);
    }

    /// <summary>
    /// Full report: the local-run totals, the cloud (BudgieBackupSync) totals, then the badges both
    /// belong to, each flagged earned/not-yet.
    /// </summary>
    public string FullReport()
    {
        var report = new System.Text.StringBuilder();
        report.AppendLine("Budgie Backup - global run statistics");
        report.AppendLine(@"(HKCU\Software\Braroren.com\Budgie Backup)");
        report.AppendLine();
        report.AppendLine($"GlobalTotalRuns              : {Runs:#,##0}");
        report.AppendLine($"GlobalTotalRunsSuccess       : {RunsSuccess:#,##0}");
        report.AppendLine($"GlobalTotalRunsErrors        : {RunsErrors:#,##0}");
        report.AppendLine($"GlobalTotalGBBackedUp        : {GB:#,##0.###}   ({HumanSize(GB)})");
        report.AppendLine($"GlobalTotalFilesBackedUp     : {Files:#,##0}");
        report.AppendLine($"GlobalTotalFoldersBackedUp   : {Folders:#,##0}");
        report.AppendLine($"GlobalTotalTimeBackingUpHours: {Hours:#,##0.###}");
        report.AppendLine($"GlobalLastRunUtc             : {(string.IsNullOrEmpty(LastRunUtc) ? "never" : LastRunUtc)}");
        report.AppendLine();
        report.AppendLine("Budgie Backup - cloud upload statistics (Backblaze B2)");
        report.AppendLine("(written by BudgieBackupSync)");
        report.AppendLine();
        report.AppendLine($"CloudTotalSyncs              : {CloudSyncs:#,##0}");
        report.AppendLine($"CloudTotalSyncsSuccess       : {CloudSyncsSuccess:#,##0}");
        report.AppendLine($"CloudTotalSyncsErrors        : {CloudSyncsErrors:#,##0}");
        report.AppendLine($"CloudTotalGBUploaded         : {CloudGB:#,##0.###}   ({HumanSize(CloudGB)})");
        report.AppendLine($"CloudTotalFilesUploaded      : {CloudFiles:#,##0}");
        report.AppendLine($"CloudTotalFilesDeleted       : {CloudDeleted:#,##0}");
        report.AppendLine($"CloudTotalTimeUploadingHours : {CloudHours:#,##0.###}");
        report.AppendLine($"CloudLastAvgMBps             : {CloudLastAvgMBps:#,##0.##} MB/s");
        report.AppendLine($"CloudBestAvgMBps             : {CloudBestAvgMBps:#,##0.##} MB/s");
        report.AppendLine($"CloudLastSyncUtc             : {(string.IsNullOrEmpty(CloudLastSyncUtc) ? "never" : CloudLastSyncUtc)}");
        if (!HasCloudSyncs)
            report.AppendLine("  (no cloud syncs yet - run BudgieBackupSync to upload a backup to Backblaze B2)");
        report.AppendLine();
        report.Append(BadgeReport());
        return report.ToString();
    }

    /// <summary>
    /// Local-backup and cloud-upload badges: those whose threshold the totals have already reached (with the
    /// date each was earned) first, then the next goal still to go in each category.
    /// </summary>
    public string BadgeReport()
    {
        // The cloud speed badge is measured against the best average ever, not the last one, so a
        // slower later upload never takes it away.
        var totals = new BadgeTotals(Runs, GB, Files, Folders, Hours, CloudSyncs, CloudGB, CloudFiles, CloudHours, CloudBestAvgMBps);
        var dates  = ReadBadgeDates();

        var earned      = new System.Text.StringBuilder();
        var toGo        = new System.Text.StringBuilder();
        var cloudEarned = new System.Text.StringBuilder();
        var cloudToGo   = new System.Text.StringBuilder();
        var nextShown   = new HashSet<BadgeCategory>();

        foreach (var def in BadgeCatalog.All)
        {
            // The 1e-9 slack lets a double total that lands a hair under its threshold through
            // float rounding still count as reached, e.g. 0.9999999999 GB earns the 1 GB badge.
            bool won   = totals.For(def.Category) + 1e-9 >= def.Threshold;
            bool cloud = BadgeTotals.IsCloud(def.Category);
            if (won)
            {
                // Shows only the first ten characters of the stored date, the yyyy-MM-dd part; a
                // badge reached with no date stored, or a date shorter than ten characters, shows
                // "earned" instead.
                string when = dates.TryGetValue(def.Key, out var d) && d.Length >= 10 ? d[..10] : "earned";
                (cloud ? cloudEarned : earned).AppendLine($"  {def.Symbol}  {def.Label}   ({when})");
            }
            else if (nextShown.Add(def.Category))
            {
                double n = totals.For(def.Category);
                // Progress is capped at 100 and a zero threshold gives 0 rather than dividing by
                // zero; the cast truncates, so 99.9% shows as 99.
                int pct  = def.Threshold > 0 ? (int)(n * 100.0 / def.Threshold) : 0; if (pct > 100) pct = 100;
                (cloud ? cloudToGo : toGo).AppendLine($"  {def.Symbol}  {def.Label}   {CompactNumber(n)} / {CompactNumber(def.Threshold)}  ({pct}%)");
            }
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("🏆 Badges earned - local backups");
        // Each empty section gets a placeholder line so no heading is left with nothing under it.
        sb.Append(earned.Length == 0 ? "  (none yet - run a few backups!)\r\n" : earned.ToString());
        sb.AppendLine();
        sb.AppendLine("⏳ Next up - local backups");
        sb.Append(toGo.Length == 0 ? "  (every badge earned - legend!)\r\n" : toGo.ToString());
        sb.AppendLine();
        sb.AppendLine("🏆 Badges earned - cloud uploads (Backblaze B2)");
        sb.Append(cloudEarned.Length == 0 ? "  (none yet - upload a backup with BudgieBackupSync!)\r\n" : cloudEarned.ToString());
        sb.AppendLine();
        sb.AppendLine("⏳ Next up - cloud uploads (Backblaze B2)");
        sb.Append(cloudToGo.Length == 0 ? "  (every cloud badge earned - legend!)\r\n" : cloudToGo.ToString());
        return sb.ToString();
    }

    /// <summary>Badge key -> yyyy-MM-… UTC date from HKCU\...\Software\Braroren.com\Budgie Backup\Badges.</summary>
    private static Dictionary<string, string> ReadBadgeDates()
    {
        // Value names are matched case-insensitively, as registry names are, so a key stored as
        // "runs_100" still finds the badge with Key "Runs_100".
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var k = RegistryRoot.HKCU.OpenSubKey(@"Software\Braroren.com\Budgie Backup\Badges");
            if (k is null) return map;
            foreach (var name in k.GetValueNames())
                map[name] = k.GetValue(name) as string ?? "";
        }
        catch (Exception ex) { VerboseLog.Error("BackupStatsReader.ReadBadgeDates", ex); }
        return map;
    }

    /// <summary>
    /// Compacts a count with decimal steps, e.g. 1,250,000 -&gt; "1.3M" and 999 -&gt; "999";
    /// invariant culture keeps the dot as decimal separator.
    /// </summary>
    private static string CompactNumber(double v) =>
        v >= 1e9 ? (v / 1e9).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "B"
      : v >= 1e6 ? (v / 1e6).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "M"
      : v >= 1e3 ? (v / 1e3).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "k"
      : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    private static string HumanCount(long n) => CompactNumber(n);

    /// <summary>GB total → human-readable size (PB above 1 PB, TB above 1 TB, GB above 1 GB, else MB).
    /// 1 PB = 1024*1024 GB; 1 TB = 1024 GB (binary, matches the rest of BUDGIE's sizing).</summary>
    private static string HumanSize(double gb)
    {
        const double PbInGb = 1024.0 * 1024.0;
        const double TbInGb = 1024.0;

        // Binary steps: 1536 GB -> "1.5 TB", 0.5 GB -> "512 MB"; zero or negative falls through to
        // "0 MB".
        if (gb >= PbInGb) return (gb / PbInGb).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " PB";
        if (gb >= TbInGb) return (gb / TbInGb).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " TB";
        if (gb >= 1.0)    return gb.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " GB";
        if (gb > 0)       return (gb * 1024.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " MB";
        return "0 MB";
    }

    // Wrong type / garbled value → 0, with a log note.
    private static long GetLong(Microsoft.Win32.RegistryKey key, string name)
    {
        var raw = key.GetValue(name);
        if (raw is null) return 0;
        // Registry DWORD values come back as int and QWORD values as long; strings are parsed with
        // invariant culture so a comma or dot decimal separator set by the user's locale does not
        // change the number.
        if (raw is int i) return i;
        if (raw is long l) return l;
        if (raw is string s && long.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed)) return parsed;
        NoteUnreadable(name, raw);
        return 0;
    }

    private static double GetDouble(Microsoft.Win32.RegistryKey key, string name)
    {
        var raw = key.GetValue(name);
        if (raw is null) return 0;
        // Doubles may be stored as whole DWORD/QWORD values or as invariant-culture strings such
        // as "12.5".
        if (raw is int i) return i;
        if (raw is long l) return l;
        if (raw is string s && double.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed)) return parsed;
        NoteUnreadable(name, raw);
        return 0;
    }

    /// <summary>
    /// GetLong/GetDouble treat an unreadable value as 0 on purpose - this is a read-only view and a
    /// corrupt number shouldn't break the tooltip. Name the actual type so when a number's missing the
    /// log already says why.
    /// </summary>
    private static void NoteUnreadable(string name, object raw) =>
        VerboseLog.Log($"BackupStatsReader: {name} is present but unreadable ({raw.GetType().Name}) - reading it as 0.");
}
