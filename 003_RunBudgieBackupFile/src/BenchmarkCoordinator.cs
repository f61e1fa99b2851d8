/*
 * Decides whether to benchmark the drives behind a backup before it starts, then hands the chosen
 * drives to the benchmark form. MaybeRun plans targets from the source and destination locations,
 * removes leftover test folders, and splits targets into those with a usable saved record and
 * those that need measuring. It then asks the user through one of two dialogs, depending on
 * whether anything needs measuring. Each target to measure gets a fresh, non-existing test folder
 * from ResolveTestFolder. An empty path there means that drive is not measured. Every early exit
 * maps to a BenchmarkOutcome, and any exception becomes Failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace RunBudgieBackupFile;

public static class BenchmarkCoordinator
{
    /// <summary>
    /// Shared by every call, and locked when used, because Random is not thread-safe.
    /// </summary>
    private static readonly Random Rng = new Random();
    /// <summary>
    /// How many random suffixes are tried before the user is told about a clash.
    /// </summary>
    private const int SuffixAttempts = 8;

    /// <summary>
    /// Returns BackupCancelled only when the user cancels in the first-run dialog. Declining,
    /// auto-start, nothing to measure and no usable test folder all return Skipped. Otherwise it
    /// returns whatever FormBenchmark.Run returns.
    /// </summary>
    public static BenchmarkOutcome MaybeRun(IWin32Window owner, IEnumerable<string> sourceFolders, string primaryLocation, string secondaryLocation, bool autoStartBackup = false, Action<string>? log = null)
    {
        try
        {
            var all = DriveBenchmark.PlanTargets(sourceFolders, primaryLocation, secondaryLocation);
            // Sweeping happens before any early return, so leftovers are cleaned even when an
            // automatic backup skips the benchmark.
            int swept = DriveBenchmark.SweepLeftovers(all, log);
            if (swept > 0 && log != null)
            {
                log($"Benchmark: {swept} leftover test folder(s) from an interrupted run removed.");
            }

            if (autoStartBackup)
            {
                if (log != null)
                {
                    log("Benchmark: skipped - this backup starts automatically, so there is nobody to ask. Any benchmark already saved for these drives is still used.");
                }
                return BenchmarkOutcome.Skipped;
            }

            if (all.Count == 0)
            {
                if (log != null)
                {
                    log("Benchmark: no volumes could be resolved from this backup - nothing to measure.");
                }
                return BenchmarkOutcome.Skipped;
            }

            var needed = new List<BenchmarkTarget>();
            var known = new List<(BenchmarkTarget target, string age)>();
            foreach (var target in all)
            {
                // The age text doubles as the reason shown when a saved record is not usable.
                if (BenchmarkStore.IsUsable(BenchmarkStore.Load(target.VolumeKey), target.Path, out var age))
                {
                    known.Add((target, age));
                }
                else
                {
                    needed.Add(target);
                    if (log != null)
                    {
                        log($"Benchmark: {target.Describe} needs measuring - {age}.");
                    }
                }
            }

            // Set when the user chose to remeasure every volume, so the second prompt is not shown
            // as well.
            bool everythingKnown = false;
            if (needed.Count == 0)
            {
                if (log != null)
                {
                    log($"Benchmark: all {all.Count} volume(s) already measured - asking whether to reuse those results.");
                }
                // AskWhenAllKnown returns true only for the remeasure button; any other answer
                // keeps the saved results.
                if (!AskWhenAllKnown(owner, all, known))
                {
                    if (log != null)
                    {
                        log("Benchmark: the user chose to start the backup on the saved results.");
                    }
                    return BenchmarkOutcome.Skipped;
                }
                // Every target is measured again, and the known list is cleared because nothing is
                // being skipped any more.
                needed = [..all];
                known.Clear();
                everythingKnown = true;
                if (log != null)
                {
                    log($"Benchmark: the user asked for all {needed.Count} volume(s) to be measured again.");
                }
            }

            if (!everythingKnown)
            {
                if (!AskToRun(owner, needed, known, out bool skip))
                {
                    return BenchmarkOutcome.BackupCancelled;
                }

                if (skip)
                {
                    if (log != null)
                    {
                        log("Benchmark: the user chose to skip it - the backup will estimate as it goes.");
                    }
                    return BenchmarkOutcome.Skipped;
                }
            }

            // ResolveTestFolder returns an empty string for a drive that must not be measured;
            // that drive stays in the list with an empty folder.
            foreach (var target in needed)
            {
                target.TestFolder = ResolveTestFolder(owner, target, log);
            }

            // If all drives came back empty, there is nothing the form could measure.
            if (needed.All(t => string.IsNullOrWhiteSpace(t.TestFolder)))
            {
                if (log != null)
                {
                    log("Benchmark: no test folder could be agreed for any volume - skipping.");
                }
                return BenchmarkOutcome.Skipped;
            }

            // The full target list is passed alongside the ones to measure, so the form can
            // include drives that were already measured.
            return FormBenchmark.Run(owner, needed, all, log);
        }
        catch (Exception ex)
        {
            // Any exception during planning, prompting or measuring is logged and turned into
            // Failed rather than stopping the caller.
            if (log != null)
            {
                log($"Benchmark: skipped after an unexpected error ({ex.GetType().Name}: {ex.Message}).");
            }
            return BenchmarkOutcome.Failed;
        }
    }

    /// <summary>Builds the "already measured" list shown whenever nothing needs measuring.</summary>
    public static string DescribeKnownVolumes(IEnumerable<(BenchmarkTarget target, string age)>? known, IEnumerable<BenchmarkReportRow>? rows)
    {
        var sb = new StringBuilder();
        if (known == null)
        {
            return "";
        }
        // Rows are keyed case-insensitively; with duplicate keys the last row wins, and rows
        // without a key are ignored.
        var byKey = new Dictionary<string, BenchmarkReportRow>(StringComparer.OrdinalIgnoreCase);
        if (rows != null)
        {
            foreach (var row in rows)
            {
                if (!string.IsNullOrWhiteSpace(row?.VolumeKey))
                {
                    byKey[row.VolumeKey] = row;
                }
            }
        }
        foreach (var (target, age) in known)
        {
            if (target == null)
            {
                continue;
            }
            sb.Append("   •  ").Append(target.Describe);
            if (!string.IsNullOrWhiteSpace(age))
            {
                sb.Append(" - ").Append(age);
            }
            // A volume with no matching row still gets its line, just without read and write
            // speeds.
            if (byKey.TryGetValue(target.VolumeKey ?? "", out var row))
            {
                sb.Append(" - read ").Append(BenchmarkReport.Rate(row.ReadLargeMBps)).Append(", write ").Append(BenchmarkReport.Rate(row.WriteLargeMBps));
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Everything is already measured: ask whether to reuse those results or measure again.
    /// </summary>
    private static bool AskWhenAllKnown(IWin32Window owner, List<BenchmarkTarget> all, List<(BenchmarkTarget target, string age)> known)
    {
        List<BenchmarkReportRow> rows;
        // A failed report build falls back to no rows, so the dialog still shows, listing drives
        // and ages without speeds.
        try
        {
            rows = BenchmarkReport.Build(all, null);
        }
        catch
        {
            rows = new List<BenchmarkReportRow>();
        }

        var remeasure = new TaskDialogButton("Measure these drives again now", true, true);
        var reuse = new TaskDialogButton("Use the saved results and start the backup", true, true);
        var dialogPage = new TaskDialogPage
        {
            Caption = "Drive benchmark",
            Heading = known.Count == 1 ? "This drive has already been measured" : $"These {known.Count} drives have already been measured",
            Icon = TaskDialogIcon.Information,
            SizeToContent = true,
            AllowCancel = true,
            Text =
                "Budgie Backup already knows how fast every drive in this backup is, so it can estimate " +
                "the time remaining from the first second rather than learning as it goes. There is nothing " +
                "to measure and the backup can start now.\n\n" +
                DescribeKnownVolumes(known, rows) +
                "\nSaved results are re-used for " + BenchmarkStore.StaleAfter.TotalDays.ToString("0") + " days, and are measured again on their own once a " +
                "drive's free space moves by more than " + 25d.ToString("0") + "%.\n\n" +
                "Measure again if something about a drive has changed - a USB disk moved to a different port, a drive replaced, " +
                "or the numbers above simply look wrong. It takes at most " + (BenchmarkBudget.DefaultTotalSeconds / 60).ToString() + " minutes for all of the drives " +
                "together, and the backup runs either way.",
            Expander = new TaskDialogExpander
            {
                CollapsedButtonText = "What do these numbers mean?",
                ExpandedButtonText = "Hide",
                Expanded = false,
                Text = "The read and write figures are large-file throughput - the best of the thread counts that were tried. A drive is far slower on thousands of small files than these figures suggest, which is exactly why the benchmark measures small, medium and large files separately and the estimate prices each folder by what is actually in it.",
            },
        };
        dialogPage.Buttons.Add(remeasure);
        dialogPage.Buttons.Add(reuse);
        // Reuse is the default, so pressing Enter starts the backup on the saved results.
        dialogPage.DefaultButton = reuse;

        var answer = DialogLog.ShowTaskDialog(owner, dialogPage);
        // Cancelling or closing the dialog also counts as reuse, because only the remeasure button
        // returns true.
        return ReferenceEquals(answer, remeasure);
    }

    /// <summary>
    /// Asks whether to measure now. Returns false only when the user cancels the backup itself.
    /// <paramref name="skip"/> distinguishes "no" (do not measure, but do back up).
    /// </summary>
    private static bool AskToRun(IWin32Window owner, List<BenchmarkTarget> needed, List<(BenchmarkTarget target, string age)> known, out bool skip)
    {
        skip = false;
        // Integer division by 1048576 bytes per megabyte truncates, so a figure just under 1 MB
        // shows as 0.
        long megabytesPerDrive = DriveBenchmark.BytesWrittenPerTarget() / 1048576;
        int budgetSeconds = BenchmarkBudget.DefaultTotalSeconds;

        var sb = new StringBuilder();
        sb.AppendLine("Budgie Backup can measure how fast these drives really are, so it can estimate");
        sb.AppendLine("how long this backup will take ahead of time instead of learning as it goes.");
        sb.AppendLine();
        sb.AppendLine($"It takes at most {budgetSeconds / 60} minutes - for ALL the drives together, not each one.");
        sb.AppendLine("Whatever it has measured when the time is up is kept and used, and it can be");
        sb.AppendLine("stopped at any point; the backup runs either way.");
        sb.AppendLine();
        sb.AppendLine("Two minutes now is worth it. Without these numbers the time remaining is worked");
        sb.AppendLine("out purely from what has already been copied, so it starts out optimistic and");
        sb.AppendLine("lurches every time the backup reaches a slower drive - a long backup can sit there");
        sb.AppendLine("claiming hours when the truth is most of a day. Measuring first is a short wait");
        sb.AppendLine("once, instead of a wrong estimate for the whole run.");
        sb.AppendLine();
        sb.AppendLine("At the end you get a chart comparing every drive, read and write, so you can see");
        sb.AppendLine("which of them is deciding how long your backups take.");
        sb.AppendLine();
        sb.AppendLine($"To measure ({needed.Count}):");
        foreach (var target in needed)
        {
            sb.AppendLine("    " + target.Describe);
        }
        sb.AppendLine();
        if (known.Count > 0)
        {
            sb.AppendLine($"Already measured, so these are skipped ({known.Count}):");
            foreach (var (knownTarget, age) in known)
            {
                sb.AppendLine($"    {knownTarget.Describe} - {age}");
            }
            sb.AppendLine();
        }
        sb.AppendLine($"It writes up to {megabytesPerDrive} MB of test files per drive - usually far less, because the");
        sb.AppendLine("clock stops it first - and removes them afterwards, from a folder called");
        sb.AppendLine(".budgiebackup_benchmark_##### that it creates itself.");
        sb.AppendLine();
        sb.AppendLine("Yes    - measure now, then start the backup");
        sb.AppendLine("No     - skip it and start the backup straight away");
        sb.AppendLine("Cancel - do not start the backup at all");

        var answer = DialogLog.Show(owner, sb.ToString(), "Benchmark drives before backing up", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
        // Only Cancel stops the backup; No still returns true but sets skip.
        if (answer == DialogResult.Cancel)
        {
            return false;
        }
        skip = answer == DialogResult.No;
        return true;
    }

    /// <summary>
    /// Random name, never a folder that already exists,
    /// so a benchmark can neither collide with a backup's own folders nor silently reuse an old one.
    /// </summary>
    private static string ResolveTestFolder(IWin32Window owner, BenchmarkTarget target, Action<string>? log)
    {
        string? clash = null;
        // Each attempt draws a new suffix from 0 to 99999 and stops at the first path where
        // neither a file nor a folder exists.
        for (int i = 0; i < SuffixAttempts; i++)
        {
            int suffix;
            lock (Rng)
            {
                suffix = Rng.Next(0, 100000);
            }
            string path = DriveBenchmark.ProposeTestFolder(target, suffix);
            // An empty proposal means no folder can be placed on this target, so it is skipped at
            // once without prompting.
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }
            bool exists;
            try
            {
                // A file with the same name blocks the name just as a folder does.
                exists = Directory.Exists(path) || File.Exists(path);
            }
            catch (Exception ex)
            {
                // If a path cannot be checked, this drive is skipped rather than risking a write
                // into a folder that might exist.
                log?.Invoke($"Benchmark: cannot examine \"{path}\" ({ex.Message}) - skipping {target.DriveLetter}.");
                return "";
            }
            if (!exists)
            {
                return path;
            }
            // Only the first clashing path is kept for the message shown to the user.
            clash ??= path;
        }

        var answer = DialogLog.Show(owner,
            "A benchmark folder is already there on " + target.DriveLetter + ":\r\n\r\n" + clash + "\r\n\r\n" +
            "Budgie Backup will not write into a folder it did not create - it may be left over from a run that was stopped, and it may still contain files.\r\n\r\n" +
            "Skip measuring this drive? (Choosing No cancels the benchmark entirely; either way the backup itself still runs.)",
            "Benchmark folder already exists", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);

        // The answer only changes the wording of this log entry; the empty return leaves this
        // drive without a test folder.
        log?.Invoke("Benchmark: name clash at \"" + clash + "\" - " + (answer == DialogResult.Yes ? "skipping this drive." : "cancelling the benchmark."));
        return "";
    }
}
