using System.Collections.Generic;
using System.Globalization;

namespace RunBudgieBackupFile
{
    /// <summary>One badge: it unlocks when its category's total reaches
    /// <see cref="Threshold"/>. Threshold unit per category:
    ///   Runs 1 run | GB 1 GB | Files 1 file | Folders 1 folder | Hours 1 hour
    ///   CloudSyncs 1 sync | CloudGB 1 GB | CloudFiles 1 file | CloudHours 1 hour
    ///   CloudSpeed 1 MB/s.</summary>
    internal sealed class BadgeDef
    {
        /// <summary>
        /// Category and Threshold together make up Key, so no two badges may share both.
        /// </summary>
        public BadgeCategory Category { get; init; }
        /// <summary>Category's native unit value at which the badge unlocks.</summary>
        public double Threshold { get; init; }
        /// <summary>Symbol shown for the badge.</summary>
        public string Symbol { get; init; } = "";
        /// <summary>One-line statement shown on hover, e.g. "100 GB backed up".</summary>
        public string Label { get; init; } = "";

        /// <summary>Stable key made of the category and the whole-number threshold,
        /// e.g. <c>Runs_100</c>.</summary>
        public string Key => Category + "_" + ((long)Threshold).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The badges RunBudgieBackupFile can award.</summary>
    internal static class BadgeCatalog
    {
        /// <summary>
        /// Each category's thresholds are listed in ascending order. Keys come from whole-number
        /// thresholds, so fractional thresholds would collide.
        /// </summary>
        private static BadgeDef[] BuildAll()
        {
            var list = new List<BadgeDef>();
            // This local helper adds to the shared list, so the order of the add calls is the
            // order of All.
            void add(BadgeCategory c, string sym, double t, string label)
                => list.Add(new BadgeDef { Category = c, Symbol = sym, Threshold = t, Label = label });

            // Runs
            add(BadgeCategory.Runs, "🔁", 100, "100 backup runs");
            // Runs and the other count categories compare against the whole-number totals in
            // BadgeTotals.
            add(BadgeCategory.Runs, "🔁", 1000, "1,000 backup runs");
            add(BadgeCategory.Runs, "🔁", 10000, "10,000 backup runs");
            // GB backed up
            add(BadgeCategory.GB, "💾", 1, "1 GB backed up");
            add(BadgeCategory.GB, "💾", 10, "10 GB backed up");
            add(BadgeCategory.GB, "💾", 100, "100 GB backed up");
            // GB thresholds use 1024 per TB, so the "1 TB" badge unlocks at 1,024 GB.
            add(BadgeCategory.GB, "💾", 1024, "1 TB backed up");
            add(BadgeCategory.GB, "💾", 10240, "10 TB backed up");
            // 102400 GB = 100 × 1024, matching the label's 100 TB.
            add(BadgeCategory.GB, "💾", 102400, "100 TB backed up");
            // Files backed up
            add(BadgeCategory.Files, "📄", 1000, "1,000 files backed up");
            add(BadgeCategory.Files, "📄", 10000, "10,000 files backed up");
            add(BadgeCategory.Files, "📄", 100000, "100,000 files backed up");
            add(BadgeCategory.Files, "📄", 1000000, "1 million files backed up");
            add(BadgeCategory.Files, "📄", 10000000, "10 million files backed up");
            // 100 million still fits a double exactly, so the comparison is exact.
            add(BadgeCategory.Files, "📄", 100000000, "100 million files backed up");
            // Folders backed up
            add(BadgeCategory.Folders, "📁", 1000, "1,000 folders backed up");
            add(BadgeCategory.Folders, "📁", 10000, "10,000 folders backed up");
            add(BadgeCategory.Folders, "📁", 100000, "100,000 folders backed up");
            add(BadgeCategory.Folders, "📁", 1000000, "1 million folders backed up");
            add(BadgeCategory.Folders, "📁", 10000000, "10 million folders backed up");
            // Hours backing up
            add(BadgeCategory.Hours, "⏱", 1, "1 hour backing up");
            add(BadgeCategory.Hours, "⏱", 10, "10 hours backing up");
            add(BadgeCategory.Hours, "⏱", 100, "100 hours backing up");
            add(BadgeCategory.Hours, "⏱", 1000, "1,000 hours backing up");

            // --- Cloud stats ---
            add(BadgeCategory.CloudSyncs, "☁", 1,   "First cloud sync");
            add(BadgeCategory.CloudSyncs, "☁", 10,  "10 cloud syncs");
            add(BadgeCategory.CloudSyncs, "☁", 100, "100 cloud syncs");
            add(BadgeCategory.CloudSyncs, "☁", 1000, "1,000 cloud syncs");
            // Uploaded to Backblaze — reuse the shared GB scale (1 GB .. 10 TB)
            add(BadgeCategory.CloudGB, "⬆", 1,      "1 GB uploaded to Backblaze");
            add(BadgeCategory.CloudGB, "⬆", 10,     "10 GB uploaded to Backblaze");
            add(BadgeCategory.CloudGB, "⬆", 100,    "100 GB uploaded to Backblaze");
            // Same binary TB step as the local GB badges: 1024.
            add(BadgeCategory.CloudGB, "⬆", 1024,   "1 TB uploaded to Backblaze");
            add(BadgeCategory.CloudGB, "⬆", 10240,  "10 TB uploaded to Backblaze");
            // Files uploaded — reuse shared file scale starting at 100.
            add(BadgeCategory.CloudFiles, "📤", 100,     "100 files uploaded");
            add(BadgeCategory.CloudFiles, "📤", 1000,    "1,000 files uploaded");
            add(BadgeCategory.CloudFiles, "📤", 10000,   "10,000 files uploaded");
            add(BadgeCategory.CloudFiles, "📤", 100000,  "100,000 files uploaded");
            add(BadgeCategory.CloudFiles, "📤", 1000000, "1 million files uploaded");
            // Hours of uploading — reuse the Hours scale (1 hr .. 100 hrs).
            add(BadgeCategory.CloudHours, "⏳", 1,   "1 hour uploading");
            add(BadgeCategory.CloudHours, "⏳", 10,  "10 hours uploading");
            add(BadgeCategory.CloudHours, "⏳", 100, "100 hours uploading");
            // Average upload speed (MB/s).
            add(BadgeCategory.CloudSpeed, "🚀", 1,  "1 MB/s average upload");
            add(BadgeCategory.CloudSpeed, "🚀", 5,  "5 MB/s average upload");
            add(BadgeCategory.CloudSpeed, "🚀", 10, "10 MB/s average upload");
            add(BadgeCategory.CloudSpeed, "🚀", 25, "25 MB/s average upload");
            add(BadgeCategory.CloudSpeed, "🚀", 50, "50 MB/s average upload");

            // This is built once through the static initializer, so All keeps the same array for
            // the life of the process.
            return list.ToArray();
        }

        /// <summary>The whole catalogue, including the cloud badges.</summary>
        public static readonly BadgeDef[] All = BuildAll();
    }

    /// <summary>Category totals that the badge thresholds are measured against.</summary>
    internal readonly struct BadgeTotals
    {
        /// <summary>
        /// Count categories are long and measured categories are double. For() widens everything to
        /// double for the comparison.
        /// </summary>
        public readonly long Runs;
        public readonly double GB;   // gigabytes backed up
        public readonly long Files;
        public readonly long Folders;
        public readonly double Hours; // hours spent backing up
        public readonly long CloudSyncs;
        public readonly double CloudGB;    // uploaded Gigabytes
        public readonly long CloudFiles;   // uploaded file count
        public readonly double CloudHours; // hours spent uploading
        public readonly double CloudSpeedMBps; // upload speed in MB/s

        /// <summary>
        /// The local-only constructor sets every cloud total to zero, so cloud badges never unlock
        /// from local totals.
        /// </summary>
        public BadgeTotals(long runs, double gb, long files, long folders, double hours)
            : this(runs, gb, files, folders, hours, 0, 0, 0, 0, 0) { }

        public BadgeTotals(long runs, double gb, long files, long folders, double hours,
                           long cloudSyncs, double cloudGb, long cloudFiles, double cloudHours,
                           double cloudSpeedMBps)
        {
            Runs = runs; GB = gb; Files = files; Folders = folders; Hours = hours;
            CloudSyncs = cloudSyncs; CloudGB = cloudGb; CloudFiles = cloudFiles; CloudHours = cloudHours;
            CloudSpeedMBps = cloudSpeedMBps;
        }

        /// <summary>
        /// This is the mirror case: all local totals are zero, so a cloud-only value unlocks no
        /// local badge.
        /// </summary>
        public static BadgeTotals ForCloud(long syncs, double gb, long files, double hours, double speedMBps)
            => new BadgeTotals(0, 0, 0, 0, 0, syncs, gb, files, hours, speedMBps);

        /// <summary>
        /// Unlisted categories return 0, which never reaches a positive threshold.
        /// </summary>
        public double For(BadgeCategory c) => c switch
        {
            BadgeCategory.Runs => Runs,
            BadgeCategory.GB => GB,
            BadgeCategory.Files => Files,
            BadgeCategory.Folders => Folders,
            BadgeCategory.Hours => Hours,
            BadgeCategory.CloudSyncs => CloudSyncs,
            BadgeCategory.CloudGB => CloudGB,
            BadgeCategory.CloudFiles => CloudFiles,
            BadgeCategory.CloudHours => CloudHours,
            BadgeCategory.CloudSpeed => CloudSpeedMBps,
            _ => 0
        };

        /// <summary>
        /// Must match the Cloud* cases in For(). A new cloud category has to be added to both.
        /// </summary>
        public static bool IsCloud(BadgeCategory c) => c switch
        {
            BadgeCategory.CloudSyncs or BadgeCategory.CloudGB or BadgeCategory.CloudFiles
            or BadgeCategory.CloudHours or BadgeCategory.CloudSpeed => true,
            _ => false
        };
    }
}
