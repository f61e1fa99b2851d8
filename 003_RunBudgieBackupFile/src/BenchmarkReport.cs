using System.Text;

namespace RunBudgieBackupFile;

/// <summary>
/// Plain-English reporting for drive benchmarks.
///
/// Figures come from the selected drives' own saved measurements and the words are chosen
/// by comparing one measurement with another.
/// </summary>
public static class BenchmarkReport
{
    // ---------------------------------------------------------------- scoring

    // Weights for one composite score per drive. Large-file throughput counts most, then
    // medium, then the small-file rate.
    public const double LargeWeight = 10.0;
    /// <summary>
    /// Medium counts half as much as large per MB/s; only the ratios between the three weights
    /// affect the ranking, not their absolute size.
    /// </summary>
    public const double MediumWeight = 5.0;
    public const double SmallWeight = 1.0;

    /// <summary>
    /// Shown verbatim under every text report, so it has to be edited together with the three
    /// weights above or it will describe a formula the code no longer uses.
    /// </summary>
    public const string ScoreExplanation =
        "Score = 10 points per MB/s of large-file throughput, 5 per MB/s of medium, and 1 per " +
        "file/second of small-file throughput, read and write added together.";

    /// <summary>
    /// Turns the selected drives' stored benchmarks into comparable rows. A drive with no
    /// usable measurement is silently omitted - the comparison page must never invent a
    /// figure for a drive that has not been measured.
    /// </summary>
    public static List<BenchmarkReportRow> Build(IEnumerable<BenchmarkTarget> targets, IEnumerable<BenchmarkRecord> measuredThisRun)
    {
        // The in-session result wins for the same volume, and the store supplies
        // everything measured earlier.
        Dictionary<string, BenchmarkRecord> byKey = new(StringComparer.OrdinalIgnoreCase);
        // A null or empty run list is allowed and simply means every row comes from the store.
        if (measuredThisRun is not null)
        {
            foreach (BenchmarkRecord record in measuredThisRun)
            {
                if (record is not null && !string.IsNullOrWhiteSpace(record.VolumeKey))
                {
                    // Indexer assignment, so a duplicate volume key in this run keeps the last
                    // record seen; the ignore-case comparer treats keys differing only in case as
                    // one volume.
                    byKey[record.VolumeKey] = record;
                }
            }
        }

        List<BenchmarkReportRow> rows = new();
        if (targets is null)
        {
            return rows;
        }

        foreach (BenchmarkTarget target in targets)
        {
            // Targets without a volume key cannot be looked up in either source and are skipped
            // rather than reported.
            if (target is null || string.IsNullOrWhiteSpace(target.VolumeKey))
            {
                continue;
            }

            // The flag is taken before the store fallback, so a record loaded from disk is always
            // marked as not measured this run.
            bool thisRun = byKey.TryGetValue(target.VolumeKey, out BenchmarkRecord? record);
            record ??= BenchmarkStore.Load(target.VolumeKey);

            // A record with no samples would produce an all-zero row scoring 0, so it is dropped
            // instead of shown.
            if (record is null || record.Samples is null || record.Samples.Count == 0)
            {
                continue;
            }

            rows.Add(RowFor(record, target.Role, target.MediaKind, thisRun));
        }

        // Descending by score, so the fastest drive is first; equal scores keep no guaranteed
        // order because List.Sort is unstable.
        rows.Sort((a, b) => b.Score.CompareTo(a.Score));
        return rows;
    }

    private static BenchmarkReportRow RowFor(
        BenchmarkRecord rec,
        BenchmarkRole role,
        DiskMediaKind kind,
        bool thisRun)
    {
        // Each size class is taken at whichever thread count did best, so one row can mix thread
        // counts across reads, writes and sizes.
        BenchmarkSample? largeRead = Best(rec, BenchmarkDirection.Read, BenchmarkSizeClass.Large);
        BenchmarkSample? largeWrite = Best(rec, BenchmarkDirection.Write, BenchmarkSizeClass.Large);
        BenchmarkSample? medRead = Best(rec, BenchmarkDirection.Read, BenchmarkSizeClass.Medium);
        BenchmarkSample? medWrite = Best(rec, BenchmarkDirection.Write, BenchmarkSizeClass.Medium);
        // Small files are chosen by files per second; the small MB/s shown later comes from that
        // same sample, not from the highest small MB/s.
        BenchmarkSample? smallRead = BestByFiles(rec, BenchmarkDirection.Read, BenchmarkSizeClass.Small);
        BenchmarkSample? smallWrite = BestByFiles(rec, BenchmarkDirection.Write, BenchmarkSizeClass.Small);

        DiskMediaKind mediaKind = kind;
        // The caller's media kind wins; the one saved in the record is only used when the caller
        // does not know it, and an unparseable saved value leaves it Unknown.
        if (mediaKind == DiskMediaKind.Unknown
            && Enum.TryParse(rec.MediaKind, true, out DiskMediaKind persisted))
        {
            mediaKind = persisted;
        }

        BenchmarkReportRow row = new()
        {
            VolumeKey = rec.VolumeKey,
            // A volume can carry no drive letter, so the row falls back to the volume key.
            DriveLetter = string.IsNullOrWhiteSpace(rec.DriveLetter) ? rec.VolumeKey : rec.DriveLetter,
            VolumeLabel = rec.VolumeLabel ?? "",
            Role = role,
            MediaKind = mediaKind,
            MeasuredThisRun = thisRun,
            Record = rec,
            ReadLargeMBps = largeRead?.MBps ?? 0,
            WriteLargeMBps = largeWrite?.MBps ?? 0,
            ReadMediumMBps = medRead?.MBps ?? 0,
            WriteMediumMBps = medWrite?.MBps ?? 0,
            ReadSmallFilesPerSec = smallRead?.FilesPerSec ?? 0,
            WriteSmallFilesPerSec = smallWrite?.FilesPerSec ?? 0,
            ReadSmallMBps = smallRead?.MBps ?? 0,
            WriteSmallMBps = smallWrite?.MBps ?? 0,
            BestReadThreads = largeRead?.Threads ?? 0,
            BestWriteThreads = largeWrite?.Threads ?? 0,
        };
        // Computed after the row is filled, because the score reads the row's own figures.
        row.Score = ScoreFor(row);
        row.Caveat = CaveatFor(rec);
        return row;
    }

    /// <summary>
    /// One plain sentence explaining why a drive's figures should be taken with care, or
    /// empty when there is nothing to warn about.
    /// </summary>
    public static string CaveatFor(BenchmarkRecord rec)
    {
        if (rec is null)
        {
            return "";
        }

        // Checked first, so a cached read is the only caveat shown even when the run also stopped
        // early or was truncated.
        if (rec.Samples is not null
            && rec.Samples.Any(s => !s.Unbuffered))
        {
            return "read speed may be flattered - this volume would not allow an uncached read";
        }

        if (rec.StoppedEarly)
        {
            int count = rec.Samples?.Count ?? 0;
            // The "of 24" totals mirror the 24-cell grid in BenchmarkRecord and must change with
            // it.
            return rec.StopReason switch
            {
                "cancelled" => $"stopped after {count} of 24 tests",
                "fewer thread counts, to fit the limit" => $"all {count} tests done, but over fewer thread counts to fit the {rec.BudgetSeconds}s limit",
                _ => $"measured {count} of 24 tests before the {rec.BudgetSeconds}s limit",
            };
        }

        if (rec.Samples is not null && rec.Samples.Any(s => s.Truncated))
        {
            return "some tests moved fewer files than planned to stay inside the time limit";
        }

        return "";
    }

    /// <summary>
    /// The composite score. Large-file speed dominates, then medium, then small-file
    /// rate.
    /// </summary>
    public static int ScoreFor(BenchmarkReportRow row)
    {
        if (row is null)
        {
            return 0;
        }

        // Example: 500 MB/s read and 400 MB/s write large (9,000), 200 and 150 medium (1,750),
        // 3,000 and 2,000 small files/s (5,000) gives 15,750.
        double score =
            LargeWeight * (row.ReadLargeMBps + row.WriteLargeMBps) +
            MediumWeight * (row.ReadMediumMBps + row.WriteMediumMBps) +
            SmallWeight * (row.ReadSmallFilesPerSec + row.WriteSmallFilesPerSec);

        // A negative or non-finite figure anywhere would poison the total, so the whole score
        // becomes 0 and the drive is left out of the verdict.
        if (double.IsNaN(score) || double.IsInfinity(score) || score < 0)
        {
            return 0;
        }

        // Clamp so an unrealistic result cannot overflow the score.
        return (int)Math.Round(Math.Min(score, (double)int.MaxValue));
    }

    // ---------------------------------------------------------------- selection

    public static BenchmarkSample? Best(BenchmarkRecord rec, BenchmarkDirection dir, BenchmarkSizeClass cls)
    {
        if (rec is null)
        {
            return null;
        }

        BenchmarkSample? best = null;
        // Samples must not be null here, unlike in Build and CaveatFor, where a null list is
        // checked.
        foreach (BenchmarkSample s in rec.Samples)
        {
            if (s.DirectionKind != dir || s.SizeClassKind != cls)
            {
                continue;
            }

            // Strictly greater, so on a tie the first sample in stored order is kept.
            if (best is null || s.MBps > best.MBps)
            {
                best = s;
            }
        }

        return best;
    }

    /// <summary>The thread count giving the most small files per second - not the fastest in MB/s.</summary>
    public static BenchmarkSample? BestByFiles(BenchmarkRecord rec, BenchmarkDirection dir, BenchmarkSizeClass cls)
    {
        if (rec is null)
        {
            return null;
        }

        BenchmarkSample? best = null;
        foreach (BenchmarkSample s in rec.Samples)
        {
            if (s.DirectionKind != dir || s.SizeClassKind != cls)
            {
                continue;
            }

            if (best is null || s.FilesPerSec > best.FilesPerSec)
            {
                best = s;
            }
        }

        return best;
    }

    // ---------------------------------------------------------------- wording

    /// <summary>
    /// One sentence naming the limiting drive and saying how much faster the fastest disk
    /// is, by comparing the two ends of a score-ranked list.
    /// </summary>
    public static string Verdict(List<BenchmarkReportRow> rows)
    {
        if (rows is null || rows.Count < 2)
        {
            return "";
        }

        // Zero-score rows are left out of both ends, so an unmeasured drive is never named slowest
        // and Math.Max below only guards division.
        BenchmarkReportRow? slowest = rows.Where(r => r.Score > 0).OrderBy(r => r.Score).FirstOrDefault();
        BenchmarkReportRow? fastest = rows.Where(r => r.Score > 0).OrderByDescending(r => r.Score).FirstOrDefault();
        // With one positive-score drive both ends are the same row, and there is nothing to
        // compare.
        if (slowest is null || fastest is null || ReferenceEquals(slowest, fastest))
        {
            return "";
        }

        StringBuilder sb = new();
        // Example: 15,750 against 1,500 gives 10.5, printed as "11×"; below 10 one decimal is
        // kept, e.g. "3.2×".
        double ratio = fastest.Score / (double)Math.Max(1, slowest.Score);
        sb.Append($"{slowest.Name} is the slowest drive in this backup - about ");
        sb.Append(ratio >= 10 ? $"{ratio:0}×" : $"{ratio:0.0}×");
        sb.Append($" slower overall than {fastest.Name}. ");

        // The destination is the normal limiter - say what writing actually costs.
        BenchmarkReportRow? destination = rows
            .Where(r => r.IsDestination && r.Score > 0)
            .OrderBy(r => r.Score)
            .FirstOrDefault();
        if (destination is not null && destination.WriteLargeMBps > 0)
        {
            sb.Append($"Writing to {destination.Name} was measured at {Rate(destination.WriteLargeMBps)} for large files");
            if (destination.WriteSmallFilesPerSec > 0)
            {
                sb.Append($" and {destination.WriteSmallFilesPerSec:#,0} files/s for small ones");
            }
            // How long 100 GB of *large* files would take is the best case.
            const double hundredGbInMb = 100 * 1024.0;
            // 102,400 MB at 200 MB/s is 512 seconds, shown as "9 minutes".
            sb.Append($", so 100 GB of large files alone would take about {Duration(hundredGbInMb / destination.WriteLargeMBps)}. ");
        }

        sb.Append("That is what the drive can do - it is not Budgie Backup being slow, and no setting will make the drive faster than this.");
        return sb.ToString();
    }

    /// <summary>
    /// A general point about file size: it explains why an estimate based on total size
    /// can be wrong even when the benchmark was right.
    /// </summary>
    public static string SmallFileNote(List<BenchmarkReportRow> rows)
    {
        if (rows is null || rows.Count == 0)
        {
            return "";
        }

        // Pick the drive with the widest gap between its large and small write rates.
        BenchmarkReportRow? worstSmall = null;
        double ratio = 0;
        foreach (BenchmarkReportRow row in rows)
        {
            // Both rates must exist or the ratio would divide by zero or come out as 0.
            if (row.WriteLargeMBps <= 0 || row.WriteSmallMBps <= 0)
            {
                continue;
            }

            double r = row.WriteLargeMBps / row.WriteSmallMBps;
            if (r > ratio)
            {
                ratio = r;
                worstSmall = row;
            }
        }

        // Under 1.5× the gap is too small to be worth a note about file size.
        if (worstSmall is null || ratio < 1.5)
        {
            return "";
        }

        return $"Size matters as much as speed. {worstSmall.Name} writes large files {ratio:0.#}× faster than small ones " +
               $"({Rate(worstSmall.WriteLargeMBps)} against {Rate(worstSmall.WriteSmallMBps)}), because almost all of the cost of a small file is " +
               "opening and closing it rather than moving its contents. A folder of 200,000 photos " +
               "therefore takes far longer than one 20 GB video, even though the video is bigger - " +
               "which is exactly why an estimate based on total size alone goes wrong.";
    }

    // ---------------------------------------------------------------- plain text for copying

    /// <summary>Plain text version of the result, for screenshots, chat and email.</summary>
    public static string AsText(List<BenchmarkReportRow> rows)
    {
        StringBuilder sb = new();
        sb.AppendLine("Budgie Backup - drive benchmark comparison");
        // Local time in the user's culture, because the text is meant for people to read, not to
        // parse back.
        sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture));
        sb.AppendLine();

        if (rows is null || rows.Count == 0)
        {
            sb.AppendLine("No drives were measured.");
            return sb.ToString();
        }

        foreach (BenchmarkReportRow row in rows)
        {
            sb.AppendLine($"{row.Name}  -  {row.RoleName}, {row.MediaName}");
            sb.AppendLine($"    Score            {row.Score:#,0}");
            sb.AppendLine($"    Read  large      {Rate(row.ReadLargeMBps)}  (best at {row.BestReadThreads} thread(s))");
            sb.AppendLine($"    Write large      {Rate(row.WriteLargeMBps)}  (best at {row.BestWriteThreads} thread(s))");
            sb.AppendLine($"    Read  medium     {Rate(row.ReadMediumMBps)}");
            sb.AppendLine($"    Write medium     {Rate(row.WriteMediumMBps)}");
            sb.AppendLine($"    Read  small      {row.ReadSmallFilesPerSec:#,0} files/s  ({Rate(row.ReadSmallMBps)})");
            sb.AppendLine($"    Write small      {row.WriteSmallFilesPerSec:#,0} files/s  ({Rate(row.WriteSmallMBps)})");
            if (!string.IsNullOrEmpty(row.Caveat))
            {
                sb.AppendLine($"    Note             {row.Caveat}");
            }
            // Independent of the caveat, so a reused record can carry two notes.
            if (!row.MeasuredThisRun)
            {
                sb.AppendLine("    Note             figures reused from an earlier benchmark");
            }
            sb.AppendLine();
        }

        string verdict = Verdict(rows);
        if (!string.IsNullOrEmpty(verdict))
        {
            sb.AppendLine(verdict);
            sb.AppendLine();
        }

        string note = SmallFileNote(rows);
        if (!string.IsNullOrEmpty(note))
        {
            sb.AppendLine(note);
            sb.AppendLine();
        }

        sb.AppendLine(ScoreExplanation);
        return sb.ToString();
    }

    /// <summary>Formats a rate for display, showing a dash when there is no figure.</summary>
    public static string Rate(double mbps)
    {
        if (mbps <= 0)
        {
            return "-";
        }

        if (mbps >= 1024)
        {
            // 1,536 MB/s prints as "1.5 GB/s"; the same 1,024 factor as the 100 GB estimate.
            return $"{mbps / 1024:0.##} GB/s";
        }

        // Whole MB/s from 100 upwards, one decimal below it, e.g. "87.3 MB/s".
        return mbps >= 100 ? $"{mbps:0} MB/s" : $"{mbps:0.#} MB/s";
    }

    /// <summary>Formats a duration as seconds, minutes, hours or days depending on its length.</summary>
    public static string Duration(double seconds)
    {
        if (seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
        {
            return "-";
        }

        TimeSpan time = TimeSpan.FromSeconds(seconds);
        if (time.TotalMinutes < 1)
        {
            return $"{time.TotalSeconds:0} seconds";
        }

        if (time.TotalHours < 1)
        {
            return $"{time.TotalMinutes:0} minutes";
        }

        // Truncated, so 90.5 minutes shows as 1 hour 30 minutes.
        int hours = (int)time.TotalHours;
        int minutes = time.Minutes;
        if (time.TotalHours >= 24)
        {
            int days = (int)time.TotalDays;
            // Minutes are dropped from a day or more: 26.5 hours shows as "1 day 2 hours".
            return $"{days} day{(days == 1 ? "" : "s")} {time.Hours} hour{(time.Hours == 1 ? "" : "s")}";
        }

        return minutes == 0 ? $"{hours} hour{(hours == 1 ? "" : "s")}" : $"{hours} hour{(hours == 1 ? "" : "s")} {minutes} minute{(minutes == 1 ? "" : "s")}";
    }
}
