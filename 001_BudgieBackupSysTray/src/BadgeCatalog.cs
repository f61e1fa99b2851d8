namespace BudgieBackupSysTray;

/// <summary>
/// Badges for the backup totals report: milestones for local backups and cloud uploads, each earned once
/// its stat reaches the threshold. This replicates the console's badge ladder - if its thresholds
/// change, update these tables to match. The stats come from the shared vendor key read by BackupStatsReader.
/// </summary>
internal enum BadgeCategory
{
    /// <summary>
    /// The declaration order matters: IsCloud treats everything from CloudSyncs through CloudSpeed
    /// as cloud, so local categories must stay before CloudSyncs.
    /// </summary>
    Runs, GB, Files, Folders, Hours,                                      // local backups
    CloudSyncs, CloudGB, CloudFiles, CloudHours,                          // cloud uploads (Backblaze B2)
    CloudSpeed,                                                           // fastest average upload (MB/s)
}

/// <summary>The totals the badges are measured against, one value per category.</summary>
internal readonly struct BadgeTotals
{
    public readonly long   Runs;
    public readonly double GB;
    public readonly long   Files;
    public readonly long   Folders;
    public readonly double Hours;
    public readonly long   CloudSyncs;
    public readonly double CloudGB;
    public readonly long   CloudFiles;
    public readonly double CloudHours;
    public readonly double CloudSpeedMBps;

    /// <summary>
    /// Local-only totals, with every cloud value zero, so no cloud badge counts as reached.
    /// </summary>
    public BadgeTotals(long runs, double gb, long files, long folders, double hours)
        : this(runs, gb, files, folders, hours, 0, 0, 0, 0, 0) { }

    public BadgeTotals(long runs, double gb, long files, long folders, double hours,
                       long cloudSyncs, double cloudGb, long cloudFiles, double cloudHours, double cloudSpeedMBps)
    {
        Runs           = runs;
        GB             = gb;
        Files          = files;
        Folders        = folders;
        Hours          = hours;
        CloudSyncs     = cloudSyncs;
        CloudGB        = cloudGb;
        CloudFiles     = cloudFiles;
        CloudHours     = cloudHours;
        CloudSpeedMBps = cloudSpeedMBps;
    }

    /// <summary>
    /// Cloud-only totals, with every local value zero.
    /// </summary>
    public static BadgeTotals ForCloud(long syncs, double gb, long files, double hours, double speedMBps) =>
        new(0, 0, 0, 0, 0, syncs, gb, files, hours, speedMBps);

    /// <summary>
    /// A category with no case here measures as 0, so its badges never count as reached.
    /// </summary>
    public double For(BadgeCategory c) => c switch
    {
        BadgeCategory.Runs       => Runs,
        BadgeCategory.GB         => GB,
        BadgeCategory.Files      => Files,
        BadgeCategory.Folders    => Folders,
        BadgeCategory.Hours      => Hours,
        BadgeCategory.CloudSyncs => CloudSyncs,
        BadgeCategory.CloudGB    => CloudGB,
        BadgeCategory.CloudFiles => CloudFiles,
        BadgeCategory.CloudHours => CloudHours,
        BadgeCategory.CloudSpeed => CloudSpeedMBps,
        _                        => 0,
    };

    /// <summary>
    /// Relies on all cloud categories being declared together, from CloudSyncs to CloudSpeed, in
    /// the enum; a new cloud category must go inside that range.
    /// </summary>
    public static bool IsCloud(BadgeCategory c) => c >= BadgeCategory.CloudSyncs && c <= BadgeCategory.CloudSpeed;
}

/// <summary>
/// One badge: the stat it measures, the milestone that earns it, and how it is shown.
/// </summary>
internal sealed class BadgeDef
{
    public string Symbol { get; init; } = "";   // WinForms stand-in glyph
    public string Label { get; init; } = "";    // "100 backup runs", "1 GB backed up", ...
    public BadgeCategory Category { get; init; }    // which stat this badge measures
    public double Threshold { get; init; }      // milestone earning the badge: count, GB, file/folder count or hour

    /// <summary>Registry value name the earned date is stored under, e.g. "Runs_100".</summary>
    public string Key => Category.ToString() + "_" + ((long)Threshold).ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Holds all the badge defs, starting small so early progress is visible.</summary>
internal static class BadgeCatalog
{
    /// <summary>Every badge, in ascending threshold order within each category.</summary>
    public static readonly BadgeDef[] All = BuildAll();

    private static BadgeDef[] BuildAll()
    {
        (BadgeCategory cat, string sym, double t, string label)[] rows =
        [
            (BadgeCategory.Runs, "🔁", 100,    "100 backup runs"),
            (BadgeCategory.Runs, "🔁", 1000,   "1,000 backup runs"),
            (BadgeCategory.Runs, "🔁", 10000,  "10,000 backup runs"),

            (BadgeCategory.GB,   "💾", 1,      "1 GB backed up"),
            (BadgeCategory.GB,   "💾", 10,     "10 GB backed up"),
            (BadgeCategory.GB,   "💾", 100,    "100 GB backed up"),
            (BadgeCategory.GB,   "💾", 1024,   "1 TB backed up"),
            (BadgeCategory.GB,   "💾", 10240,  "10 TB backed up"),
            (BadgeCategory.GB,   "💾", 102400, "100 TB backed up"),

            (BadgeCategory.Files,   "📄", 1e3, "1,000 files backed up"),
            (BadgeCategory.Files,   "📄", 1e4, "10,000 files backed up"),
            (BadgeCategory.Files,   "📄", 1e5, "100,000 files backed up"),
            (BadgeCategory.Files,   "📄", 1e6, "1 million files backed up"),
            (BadgeCategory.Files,   "📄", 1e7, "10 million files backed up"),
            (BadgeCategory.Files,   "📄", 1e8, "100 million files backed up"),

            (BadgeCategory.Folders, "📁", 1e3, "1,000 folders backed up"),
            (BadgeCategory.Folders, "📁", 1e4, "10,000 folders backed up"),
            (BadgeCategory.Folders, "📁", 1e5, "100,000 folders backed up"),
            (BadgeCategory.Folders, "📁", 1e6, "1 million folders backed up"),
            (BadgeCategory.Folders, "📁", 1e7, "10 million folders backed up"),

            (BadgeCategory.Hours,   "⏱",  1,   "1 hour backing up"),
            (BadgeCategory.Hours,   "⏱",  10,  "10 hours backing up"),
            (BadgeCategory.Hours,   "⏱",  100, "100 hours backing up"),
            (BadgeCategory.Hours,   "⏱",  1000,"1,000 hours backing up"),

            // ---- cloud uploads (Backblaze B2) ----
            (BadgeCategory.CloudSyncs, "☁", 1,      "First cloud sync"),
            (BadgeCategory.CloudSyncs, "☁", 10,     "10 cloud syncs"),
            (BadgeCategory.CloudSyncs, "☁", 100,    "100 cloud syncs"),
            (BadgeCategory.CloudSyncs, "☁", 1000,   "1,000 cloud syncs"),

            (BadgeCategory.CloudGB,    "⬆", 1,      "1 GB uploaded to Backblaze"),
            (BadgeCategory.CloudGB,    "⬆", 10,     "10 GB uploaded to Backblaze"),
            (BadgeCategory.CloudGB,    "⬆", 100,    "100 GB uploaded to Backblaze"),
            (BadgeCategory.CloudGB,    "⬆", 1024,   "1 TB uploaded to Backblaze"),
            (BadgeCategory.CloudGB,    "⬆", 10240,  "10 TB uploaded to Backblaze"),

            (BadgeCategory.CloudFiles, "📤", 100,    "100 files uploaded"),
            (BadgeCategory.CloudFiles, "📤", 1000,   "1,000 files uploaded"),
            (BadgeCategory.CloudFiles, "📤", 10000,  "10,000 files uploaded"),
            (BadgeCategory.CloudFiles, "📤", 100000, "100,000 files uploaded"),
            (BadgeCategory.CloudFiles, "📤", 1e6,    "1 million files uploaded"),

            (BadgeCategory.CloudHours, "⏳", 1,      "1 hour uploading"),
            (BadgeCategory.CloudHours, "⏳", 10,     "10 hours uploading"),
            (BadgeCategory.CloudHours, "⏳", 100,    "100 hours uploading"),

            (BadgeCategory.CloudSpeed, "🚀", 1,      "1 MB/s average upload"),
            (BadgeCategory.CloudSpeed, "🚀", 5,      "5 MB/s average upload"),
            (BadgeCategory.CloudSpeed, "🚀", 10,     "10 MB/s average upload"),
            (BadgeCategory.CloudSpeed, "🚀", 25,     "25 MB/s average upload"),
            (BadgeCategory.CloudSpeed, "🚀", 50,     "50 MB/s average upload"),
        ];

        var defs = new BadgeDef[rows.Length];
        for (int i = 0; i < rows.Length; i++)
        {
            var r = rows[i];
            defs[i] = new BadgeDef
            {
                Category  = r.cat,
                Symbol    = r.sym,
                Threshold = r.t,
                Label     = r.label,
            };
        }
        return defs;
    }
}
