using System.Diagnostics;
using System.Reflection;

namespace RunBudgieBackupFile
{
    /// <summary>
    /// Measures how fast each involved drive really is.
    ///
    /// <para>1. It writes through a <b>FileStream in write-through mode</b>,
    /// so the operating system has not silently parked the file in RAM and
    /// called the write finished — what gets timed is the disc.  It then
    /// <b>reads the files back unbuffered</b> (see <see cref="UnbufferedRead"/>),
    /// falling back to a buffered read only when the unbuffered one is
    /// refused, and the sample records whether that happened.</para>
    ///
    /// <para>2. Every folder it creates is named
    /// <c>.budgiebackup_benchmark_NNNNN</c>
    /// and <b>only ever deleted by its exact name</b>.  Never a pattern, and
    /// never when it holds anything this benchmark did not write.</para>
    ///
    /// <para>3. It measures one target per drive, taken from the backup's
    /// source folders, the primary location, and the secondary location
    /// when there is one.</para>
    /// </summary>
    public static class DriveBenchmark
    {
        /// <summary>
        /// How long a leftover test folder must have gone unwritten before
        /// it is swept: two minutes.
        /// </summary>
        private static readonly TimeSpan LeftoverQuietPeriod =
            TimeSpan.FromSeconds(120);

        private const int CleanUpAttempts = 3;

        /// <summary>
        /// Thread counts walked, in order, for every drive and every size.
        /// </summary>
        public static readonly int[] ThreadCounts = { 1, 2, 3, 4 };

        /// <summary>
        /// Size classes walked, in order, for every drive and thread count.
        /// </summary>
        public static readonly BenchmarkSizeClass[] SizeClasses =
            { BenchmarkSizeClass.Small, BenchmarkSizeClass.Medium, BenchmarkSizeClass.Large };

        /// <summary>Write passes are measured before read passes.</summary>
        public static readonly BenchmarkDirection[] Directions =
            { BenchmarkDirection.Write, BenchmarkDirection.Read };

        /// <summary>
        /// Folder name prefix.  The full name is this prefix plus a
        /// five-digit number (.budgiebackup_benchmark_00617).
        /// </summary>
        public const string TestFolderPrefix = ".budgiebackup_benchmark_";

        private const string TestFilePrefix = "bench_";
        private const string TestFileSuffix = ".tmp";

        // The three size classes and how many files each pass writes.
        public const int SmallFileBytes = 10 * 1024;            // 10 KB
        public const int MediumFileBytes = 500 * 1024;          // 500 KB
        public const int LargeFileBytes = 10 * 1024 * 1024;     // 10 MB
        public const int SmallFileCount = 400;
        public const int MediumFileCount = 60;
        public const int LargeFileCount = 6;

        /// <summary>
        /// How many files a pass always gets through before its time limit
        /// may cut it short.
        /// </summary>
        public static int MinFilesFor(BenchmarkSizeClass c)
        {
            switch (c)
            {
                case BenchmarkSizeClass.Small: return 16;
                case BenchmarkSizeClass.Medium: return 6;
                default: return 1;
            }
        }

        /// <summary>
        /// Reps at a cell: never more than five, stop once the spread has
        /// settled under 5%.
        /// </summary>
        public const int MinReps = 2;
        public const int MaxReps = 5;

        /// <summary>
        /// What a cell must be able to afford (headroom times its last
        /// measured pass) before it gets another rep.  Rep 1 always runs.
        /// </summary>
        public const double RepHeadroom = 1.35;

        /// <summary>Spread below which a cell stops taking reps early.</summary>
        public const double SettledSpread = 0.05;

        /// <summary>
        /// How many cells one target's full ladder has, counting read
        /// and write alike.
        /// </summary>
        public static int CellsPerTarget
        {
            get { return ThreadCounts.Length * SizeClasses.Length * Directions.Length; }
        }

        /// <summary>
        /// The denominator for a target whose ladder may be shortened: a
        /// one-rung ladder is six cells (three sizes, two directions).
        /// </summary>
        public static int CellsFor(int[] ladder)
        {
            // A null or empty ladder still counts as one rung, matching PlanLadder's minimum of
            // thread count 1.
            int rungs = Math.Max(1, ladder != null ? ladder.Length : 0);
            return rungs * SizeClasses.Length * Directions.Length;
        }

        /// <summary>
        /// The thread counts a target's pass will measure, given how long it
        /// has been allotted.  With room enough the whole 1-2-3-4 ladder
        /// runs; on a tighter slice the ladder loses rungs, down to thread
        /// count 1 alone.
        /// </summary>
        public static int[] PlanLadder(TimeSpan slice)
        {
            // Every cell of a rung must be able to have at least 0.7 s.
            var perRung = SizeClasses.Length * Directions.Length;
            var seconds = slice.TotalSeconds;
            // A rung is six cells, so the full four-rung ladder needs 24 × 0.7 = 16.8 s; 12.6 s
            // affords three rungs, 8.4 s two.
            bool Affords(int rungs) { return seconds / (rungs * perRung) >= BenchmarkBudget.MinCellSeconds; }

            if (Affords(ThreadCounts.Length)) return new[] { 1, 2, 3, 4 };
            // With three rungs, 1, 2 and 4 threads are kept, so both ends of the ladder are still
            // measured.
            if (Affords(3)) return new[] { 1, 2, 4 };
            if (Affords(2)) return new[] { 1, 4 };
            return new[] { 1 };
        }

        public static int FileCountFor(BenchmarkSizeClass c)
        {
            switch (c)
            {
                case BenchmarkSizeClass.Small: return SmallFileCount;
                case BenchmarkSizeClass.Medium: return MediumFileCount;
                default: return LargeFileCount;
            }
        }

        public static int FileBytesFor(BenchmarkSizeClass c)
        {
            switch (c)
            {
                case BenchmarkSizeClass.Small: return SmallFileBytes;
                case BenchmarkSizeClass.Medium: return MediumFileBytes;
                default: return LargeFileBytes;
            }
        }

        /// <summary>
        /// The size a test file actually is on a drive: the size class
        /// bytes rounded up to whole logical sectors, so it can be read
        /// back unbuffered.
        /// </summary>
        public static int ActualFileBytes(BenchmarkSizeClass c, int sectorSize)
        {
            return UnbufferedRead.AlignUp(FileBytesFor(c), sectorSize);
        }

        /// <summary>
        /// How many bytes one full run moves on one drive: three file sizes
        /// at their file counts, across every thread count, write and read
        /// pass alike.
        /// </summary>
        public static long BytesWrittenPerTarget()
        {
            long oneLadder = SizeClasses.Sum(c => (long)FileCountFor(c) * FileBytesFor(c));
            // Counts the full four-rung ladder and file sizes before sector rounding, so it is an
            // upper bound on a shortened or truncated run.
            return oneLadder * ThreadCounts.Length * Directions.Length;   // write pass and read pass
        }

        // ------------------------------------------------------------------
        // Planning.
        // ------------------------------------------------------------------

        /// <summary>
        /// Collapses a run's source folders and the two locations into one
        /// target per volume.  A folder and the location are usually on the
        /// same drive, and measuring it twice would double the run and
        /// record the same disc two ways.
        /// </summary>
        public static List<BenchmarkTarget> PlanTargets(
            IEnumerable<string> sourceFolders, string primaryLocation, string secondaryLocation)
        {
            // Volume keys compare without regard to case, so two spellings of one volume give one
            // target.
            var byKey = new Dictionary<string, BenchmarkTarget>(StringComparer.OrdinalIgnoreCase);

            void Consider(string path, BenchmarkRole role)
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                string key = BenchmarkStore.VolumeKeyFor(path);
                // A path whose volume cannot be keyed is dropped rather than measured under an
                // empty key.
                if (string.IsNullOrWhiteSpace(key)) return;

                BenchmarkTarget existing;
                if (byKey.TryGetValue(key, out existing))
                {
                    // A drive that is BOTH a source and a location is measured
                    // as the location - the location's own folder is what the
                    // backup writes to, which is the more load-bearing fact.
                    if (role != BenchmarkRole.Source && existing.Role == BenchmarkRole.Source)
                    {
                        existing.Role = role;
                        existing.Path = path;
                    }
                    return;
                }

                string root;
                // An unresolvable path still becomes a target, with an empty drive letter.
                try { root = Path.GetPathRoot(Path.GetFullPath(path)) ?? ""; }
                catch { root = ""; }

                byKey[key] = new BenchmarkTarget
                {
                    Path = path,                     // the folder nearest the measurement
                    Role = role,
                    VolumeKey = key,
                    DriveLetter = root.TrimEnd('\\'),
                    VolumeLabel = BenchmarkStore.VolumeLabelFor(path),
                    MediaKind = SafeDetect(path),
                    PhysicalDiskIndex = SafePhysicalIndex(path),
                    SectorSize = UnbufferedRead.SectorSizeFor(path),
                };
            }

            // Sources are considered first, so a location on the same drive always takes the
            // target over.
            if (sourceFolders != null)
                foreach (string f in sourceFolders) Consider(f, BenchmarkRole.Source);

            Consider(primaryLocation, BenchmarkRole.Primary);
            Consider(secondaryLocation, BenchmarkRole.Secondary);

            return byKey.Values.ToList();
        }

        private static DiskMediaKind SafeDetect(string path)
        {
            try { return DiskMediaDetector.DetectForPath(path); }
            catch { return DiskMediaKind.Unknown; }
        }

        private static int SafePhysicalIndex(string path)
        {
            try { return DiskMediaDetector.PhysicalDiskIndexForPath(path); }
            catch { return -1; }
        }

        /// <summary>
        /// Targets whose drives can be timed at the same time, partitioned
        /// so no batch contains two targets on one physical drive.
        /// Batch members run concurrently; batches run one after another.
        /// A folder that resolves to no physical drive (network, virtual)
        /// runs alone.  Round-robin across the physical drives keeps the
        /// number of batches at the minimum possible.
        /// </summary>
        public static List<List<BenchmarkTarget>> BuildParallelBatches(List<BenchmarkTarget> targets)
        {
            var batches = new List<List<BenchmarkTarget>>();
            if (targets == null || targets.Count == 0) return batches;

            var byDisk = new Dictionary<int, List<BenchmarkTarget>>();
            var domainless = new List<BenchmarkTarget>();
            foreach (var t in targets)
            {
                // A negative index, which SafePhysicalIndex also returns on failure, means no
                // known physical drive.
                if (t.PhysicalDiskIndex < 0) domainless.Add(t);
                else
                {
                    List<BenchmarkTarget> group;
                    if (!byDisk.TryGetValue(t.PhysicalDiskIndex, out group))
                        byDisk[t.PhysicalDiskIndex] = group = new List<BenchmarkTarget>();
                    group.Add(t);
                }
            }

            // The batch count equals the largest number of targets sharing one disc, the fewest
            // possible without two on one disc.
            int rounds = byDisk.Count == 0 ? 0 : byDisk.Values.Max(v => v.Count);
            for (int r = 0; r < rounds; r++)
            {
                var batch = new List<BenchmarkTarget>();
                foreach (var group in byDisk.Values)
                    if (r < group.Count) batch.Add(group[r]);
                if (batch.Count > 0) batches.Add(batch);
            }
            // Domainless targets get one batch each, after the physical ones, since they cannot be
            // shown to share no disc.
            foreach (var t in domainless) batches.Add(new List<BenchmarkTarget> { t });
            return batches;
        }

        /// <summary>
        /// The folder a target will measure itself in, named with a fixed
        /// five-digit field width.
        /// </summary>
        public static string ProposeTestFolder(BenchmarkTarget target, int suffix)
        {
            string parent = TestFolderParent(target);
            return string.IsNullOrWhiteSpace(parent)
                ? ""
                : Path.Combine(parent, TestFolderPrefix + suffix.ToString("D5"));
        }

        /// <summary>
        /// Where a target's test folder lives.  For a SOURCE folder this is
        /// the drive root rather than the folder itself; for a location it
        /// is the location's own folder.
        /// </summary>
        public static string TestFolderParent(BenchmarkTarget target)
        {
            if (target == null || string.IsNullOrWhiteSpace(target.Path)) return "";
            try
            {
                if (target.Role == BenchmarkRole.Source)
                {
                    // A source folder is only read by the backup, so its test folder goes at the
                    // drive root rather than inside the user's folder.
                    string root = Path.GetPathRoot(Path.GetFullPath(target.Path));
                    return string.IsNullOrWhiteSpace(root) ? "" : root;
                }
                return target.Path;
            }
            catch { return ""; }
        }

        // ------------------------------------------------------------------
        // Measurement.
        // ------------------------------------------------------------------

        /// <summary>
        /// Measures one location with a fresh budget of its own.  The run
        /// itself allots slices through the budget-taking form below.
        /// </summary>
        public static BenchmarkRecord RunTarget(BenchmarkTarget target,
            Action<BenchmarkProgress> report, int cellsDoneBefore, int cellsTotal,
            CancellationToken token)
        {
            // This form ignores its cell counts; the fresh budget's measuring deadline becomes
            // this drive's end mark.
            var fresh = new BenchmarkBudget(1);
            return RunTarget(target, report, fresh, fresh.MeasureDeadline, token);
        }

        /// <summary>
        /// Measures one location.  <paramref name="targetEndMark"/> is where
        /// this drive's slice of the clock ends - the thread ladder stops
        /// there.  On cancellation the record carries whatever finished,
        /// marked StoppedEarly "cancelled", and the test folder is removed
        /// either way.
        /// </summary>
        public static BenchmarkRecord RunTarget(BenchmarkTarget target,
            Action<BenchmarkProgress> report, BenchmarkBudget budget,
            TimeSpan targetEndMark, CancellationToken token)
        {
            if (budget == null) budget = new BenchmarkBudget(1);
            var record = new BenchmarkRecord
            {
                VolumeKey = target.VolumeKey,
                DriveLetter = target.DriveLetter,
                VolumeLabel = target.VolumeLabel,
                MediaKind = target.MediaKind.ToString(),
                BenchmarkedUtc = DateTime.UtcNow,
                FreeBytesAtTest = BenchmarkStore.FreeBytes(target.Path),
                TotalBytes = BenchmarkStore.TotalBytesFor(target.Path),
                AppVersion = AppVersion(),
                MeasurementVersion = 3,
                BudgetSeconds = (int)Math.Round(budget.Total.TotalSeconds),
            };

            // The ladder is planned once, from the time left when this target starts; cellsTotal
            // is then fixed for the progress count.
            int[] ladder = PlanLadder(budget.Until(targetEndMark));
            int cellsTotal = CellsFor(ladder);
            target.Ladder = ladder;             // for the progress denominator
            int cellsDone = 0;

            bool outOfTime = false;             // measuring wound down (budget)
            bool cancelled = false;             // hard stop: token

            ReportPhase(report, target, BenchmarkPhase.Preparing, cellsDone, cellsTotal,
                $"Preparing {target.DriveLetter} - creating the test folder " +
                $"({BenchmarkBudget.Clock(budget.Until(targetEndMark))} for this drive)");

            // Created before the try, so a failure here skips the finally and the cleanup of a
            // folder that was never made.
            Directory.CreateDirectory(target.TestFolder);

            try
            {
                foreach (int threads in ladder)
                {
                    foreach (var sizeClass in SizeClasses)
                    {
                        foreach (var direction in Directions)
                        {
                            if (token.IsCancellationRequested) { cancelled = true; break; }

                            // Checked before each cell, so a cell already running finishes its
                            // current pass against its own end mark.
                            if (budget.MeasuringExpired || budget.Past(targetEndMark))
                            { outOfTime = true; break; }

                            // An even share of what remains before this cell
                            // begins, floored at 0.7 s; the last cell takes
                            // all that is left.
                            TimeSpan sliceFor = SliceFor(budget, targetEndMark, cellsTotal - cellsDone);
                            // The cell's end mark is absolute on the budget clock, so overruns in
                            // earlier cells shrink the shares of later ones.
                            TimeSpan cellEndMark = budget.MarkFromNow(sliceFor);

                            BenchmarkSample sample = MeasureCell(
                                target, direction, sizeClass, threads, budget, cellEndMark,
                                cellsDone, cellsTotal, report, token);

                            // A cell with no reps counts as cancelled only when the token is set;
                            // otherwise an empty sample is still recorded and counted.
                            if (sample.Reps == 0 && token.IsCancellationRequested)
                            { cancelled = true; break; }

                            record.Samples.Add(sample);
                            cellsDone++;
                            Report(report, target, direction, sizeClass, threads,
                                cellsDone, cellsTotal, sample.MBps, sample.FilesPerSec, "");
                        }

                        if (outOfTime || cancelled) break;
                    }

                    if (outOfTime || cancelled) break;
                }
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }
            finally
            {
                ReportPhase(report, target, BenchmarkPhase.CleaningUp, cellsDone, cellsTotal,
                    $"Removing the test files from {target.DriveLetter}");
                // Runs on every exit from the ladder, including cancellation and a thrown
                // exception, so the test folder never outlives the run on purpose.
                CleanUp(target.TestFolder);
            }

            if (cancelled)
            {
                record.StoppedEarly = true;
                record.StopReason = "cancelled";
            }
            else if (outOfTime || cellsDone < cellsTotal)
            {
                record.StoppedEarly = true;
                record.StopReason = "the two-minute limit";
            }
            else if (ladder.Length < ThreadCounts.Length)
            {
                // The limit did not bite, but the slice could not afford the
                // full ladder.
                record.StoppedEarly = true;
                record.StopReason = "fewer thread counts, to fit the limit";
            }

            return record;
        }

        /// <summary>
        /// How long a cell may take: an equal share of what is left of the
        /// drive's slice, divided while cellsLeft still counts the cell about
        /// to run, and never less than 0.7 seconds.  The last cell takes
        /// what is left of the slice.
        /// </summary>
        private static TimeSpan SliceFor(BenchmarkBudget budget, TimeSpan targetEndMark, int cellsLeft)
        {
            TimeSpan remain = budget.Until(targetEndMark);
            if (cellsLeft <= 1) return remain;
            // cellsLeft still counts the cell about to run: 14 s left over 6 cells gives each 2.33
            // s.
            TimeSpan share = TimeSpan.FromTicks(remain.Ticks / cellsLeft);
            TimeSpan floor = TimeSpan.FromSeconds(BenchmarkBudget.MinCellSeconds);
            // The 0.7 s floor can push the sum of cells past the drive's end mark; the per-cell
            // Past check stops the ladder there.
            return share > floor ? share : floor;
        }

        private static void ReportPhase(Action<BenchmarkProgress> report, BenchmarkTarget target,
            BenchmarkPhase phase, int done, int total, string message)
        {
            if (report != null)
                report(new BenchmarkProgress
                {
                    Target = target,
                    Phase = phase,
                    CellsDone = done,
                    CellsTotal = total,
                    Message = message,
                });
        }

        private static string Describe(BenchmarkSizeClass c)
        {
            switch (c)
            {
                case BenchmarkSizeClass.Small: return "10 KB";
                case BenchmarkSizeClass.Medium: return "500 KB";
                default: return "10 MB";
            }
        }

        private static void Report(Action<BenchmarkProgress> report, BenchmarkTarget t,
            BenchmarkDirection dir, BenchmarkSizeClass cls, int threads,
            int done, int total, double mbps, double fps, string message)
        {
            if (report != null)
                report(new BenchmarkProgress
                {
                    Target = t, Direction = dir, SizeClass = cls, Threads = threads,
                    CellsDone = done, CellsTotal = total, MBps = mbps, FilesPerSec = fps, Message = message,
                });
        }

        /// <summary>
        /// One cell, measured.  Repeats it until the spread of its passes
        /// has settled under 5%, or it runs out of room in its time slice,
        /// or it has had <see cref="MaxReps"/> passes.  Rep 1 always runs;
        /// a later rep only runs if the slice still holds the last pass's
        /// time, RepHeadroom included.
        /// </summary>
        private static BenchmarkSample MeasureCell(BenchmarkTarget target,
            BenchmarkDirection direction, BenchmarkSizeClass sizeClass, int threads,
            BenchmarkBudget budget, TimeSpan cellEndMark,
            int cellsDone, int cellsTotal, Action<BenchmarkProgress> report,
            CancellationToken token)
        {
            int fileCount = FileCountFor(sizeClass);
            int fileBytes = ActualFileBytes(sizeClass, target.SectorSize);
            string folder = Path.Combine(target.TestFolder, CellFolderName(sizeClass, threads));
            // Capped at the file count, so a class with few files never waits on more files than
            // exist.
            int minFiles = Math.Min(fileCount, MinFilesFor(sizeClass));

            var reps = new List<double>();          // MB per second, one per rep
            var filesPerSecAll = new List<double>();
            var passSeconds = new List<double>();
            bool allUnbuffered = true;
            bool truncated = false;
            int lastDone = 0;
            // Seconds of the previous pass; 0 means none has run yet, and then the headroom test
            // is skipped.
            double lastPassSeconds = 0;   // elapsed s of the last pass

            for (int rep = 0; rep < MaxReps; rep++)
            {
                if (token.IsCancellationRequested) break;

                if (rep > 0)
                {
                    TimeSpan remainCell = budget.Until(cellEndMark);
                    // A later rep runs only if the cell still has headroom times the last pass
                    // left: a 2.0 s pass needs 2.7 s.
                    if (remainCell <= TimeSpan.Zero
                        || (lastPassSeconds > 0 && remainCell.TotalSeconds < lastPassSeconds * RepHeadroom))
                        break;
                }

                if (report != null)
                    report(new BenchmarkProgress
                    {
                        Target = target, Direction = direction, SizeClass = sizeClass, Threads = threads,
                        Phase = BenchmarkPhase.Measuring, CellsDone = cellsDone, CellsTotal = cellsTotal,
                        Rep = rep + 1, RepsExpected = MaxReps,
                        SecondsLeftInCell = budget.Until(cellEndMark).TotalSeconds,
                        Message = $"{threads} thread{(threads == 1 ? "" : "s")} - " +
                                  $"{(direction == BenchmarkDirection.Write ? "Writing" : "Reading")} " +
                                  $"{fileCount} × {Describe(sizeClass)} · " +
                                  $"pass {rep + 1} · " +
                                  $"{budget.Until(cellEndMark).TotalSeconds:0.0}s left",
                    });

                double seconds;
                int done;
                if (direction == BenchmarkDirection.Write)
                {
                    done = TimeWrite(folder, fileCount, fileBytes, threads, minFiles,
                        budget, cellEndMark, token, out seconds);
                }
                else
                {
                    bool unbuf;
                    done = TimeRead(folder, fileCount, threads, target.SectorSize, minFiles,
                        budget, cellEndMark, token, out seconds, out unbuf);
                    if (!unbuf) allUnbuffered = false;
                }
                // Kept even when the pass did no files, so the next rep's headroom check still
                // uses real elapsed time.
                lastPassSeconds = seconds;

                // A pass that finished nothing, or took no measurable time, adds no rep instead of
                // a zero or infinite rate.
                if (seconds > 0 && done > 0)
                {
                    long bytes = (long)done * fileBytes;
                    // Bytes use the sector-aligned file size, so the rate counts what really went
                    // to the disc; 60 × 500 KB in 3 s is 10 MB/s.
                    reps.Add((bytes / (1024.0 * 1024.0)) / seconds);
                    filesPerSecAll.Add(done / seconds);
                    passSeconds.Add(seconds);
                    lastDone = done;
                    // Truncated if any pass was cut short by its deadline, even when other passes
                    // finished every file.
                    if (done < fileCount) truncated = true;
                }

                // Settled spread stops the cell early.
                if (reps.Count >= MinReps && Spread(reps) <= SettledSpread) break;
            }

            // No completed rep, so the sample reports zero rates with Reps 0; RunTarget reads
            // that, together with a cancelled token, as a cancellation.
            if (reps.Count == 0)
                return new BenchmarkSample
                {
                    Direction = direction.ToString(),
                    SizeClass = sizeClass.ToString(),
                    Threads = threads,
                    MBps = 0, FilesPerSec = 0, Reps = 0, Files = 0, Seconds = 0,
                    SpreadPct = 0, Truncated = true,
                    Unbuffered = direction == BenchmarkDirection.Read && allUnbuffered,
                };

            return new BenchmarkSample
            {
                Direction = direction.ToString(),
                SizeClass = sizeClass.ToString(),
                Threads = threads,
                MBps = reps.Average(),
                FilesPerSec = filesPerSecAll.Average(),
                Reps = reps.Count,
                Files = lastDone,
                Seconds = passSeconds.Average(),
                SpreadPct = Spread(reps) * 100,
                Truncated = truncated,
                // Writes are always measured write-through; a read cell
                // counts only if no file fell back to a buffered read.
                Unbuffered = direction == BenchmarkDirection.Write || allUnbuffered,
            };
        }

        /// <summary>The gap between the slowest and fastest passes, over the average: 0.00-1.00.</summary>
        public static double Spread(List<double> values)
        {
            // Fewer than two values give 0, not an error; a zero or negative average also gives 0,
            // to avoid dividing by it.
            if (values == null || values.Count < 2) return 0;      // one rep says nothing about its own spread
            double avg = values.Average();
            if (avg <= 0) return 0;
            return (values.Max() - values.Min()) / avg;
        }

        /// <summary>
        /// The write pass: recreate the cell folder (so a previous pass's
        /// files are not folded into this one) and write <paramref name="fileCount"/> files,
        /// <paramref name="threads"/> at a time, through a write-through stream.  Once
        /// <paramref name="endMark"/> passes, the remaining files are skipped: a slow drive
        /// then reports what it did manage rather than hanging the whole run on
        /// itself.
        /// </summary>
        private static int TimeWrite(string folder, int fileCount, int fileBytes, int threads, int minFiles,
            BenchmarkBudget budget, TimeSpan endMark, CancellationToken token, out double elapsedSeconds)
        {
            // A leftover folder from an earlier rep is removed first, so the read pass only ever
            // sees this pass's files.
            CleanUp(folder);
            Directory.CreateDirectory(folder);

            byte[] payload = Payload(fileBytes);
            var t = Stopwatch.StartNew();

            int done = RunParallel(fileCount, threads, minFiles, budget, endMark, token, i =>
            {
                string path = Path.Combine(folder,
                    TestFilePrefix + i.ToString("D5") + TestFileSuffix);
                // Write-through: the timer stops after the bytes are on
                // the drive, not after they are in a buffer somewhere.
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write,
                    FileShare.None, 64 * 1024, FileOptions.WriteThrough))
                {
                    fs.Write(payload, 0, payload.Length);
                    // Flush(true) also flushes the operating system's buffers to the device before
                    // the stream closes, so the timer covers the disc.
                    fs.Flush(true);
                }
            });

            t.Stop();
            elapsedSeconds = t.Elapsed.TotalSeconds;
            return done;
        }

        /// <summary>
        /// The read pass: reads up to <c>fileCount</c> of the cell's test
        /// files back, unbuffered where the drive allows it, and reports
        /// through <paramref name="wasUnbuffered"/> whether any file had to
        /// be read buffered instead.
        /// </summary>
        private static int TimeRead(string folder, int fileCount, int threads, int sectorSize, int minFiles,
            BenchmarkBudget budget, TimeSpan endMark, CancellationToken token, out double elapsedSeconds,
            out bool wasUnbuffered)
        {
            wasUnbuffered = true;
            elapsedSeconds = 0;
            if (!Directory.Exists(folder)) return 0;

            // One directory listing, in memory: it is measurement overhead,
            // paid before the clock starts.
            string[] corpus;
            try { corpus = Directory.GetFiles(folder, TestFilePrefix + "*" + TestFileSuffix); }
            catch (Exception ex)
            {
                VerboseLog.Log($"Benchmark: could not list \"{folder}\" ({ex.GetType().Name}: {ex.Message}).");
                return 0;
            }
            if (corpus.Length == 0) return 0;

            // The file names are generated fixed-width, so the name sorts.
            Array.Sort(corpus, StringComparer.OrdinalIgnoreCase);
            // Reversed, so reading starts at the highest-numbered files, the ones written last,
            // rather than at the first files of the write pass.
            Array.Reverse(corpus);

            int total = Math.Min(corpus.Length, fileCount);
            int fellBack = 0;        // set from any worker thread, read after

            var t = Stopwatch.StartNew();
            int done = RunParallel(total, threads, minFiles, budget, endMark, token, i =>
            {
                string src = corpus[i];
                // A negative result means the unbuffered read was refused, so the same file is
                // read again through a buffered, sequential-scan stream.
                if (UnbufferedRead.ReadWholeFile(src, sectorSize) >= 0) return;

                Interlocked.Exchange(ref fellBack, 1);
                using (var s = new FileStream(src, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
                {
                    var buf = new byte[64 * 1024];
                    while (s.Read(buf, 0, buf.Length) > 0) { }
                }
            });
            // Stopped before the fallback flag is read, so the flag is only read once every worker
            // has finished.
            t.Stop();

            elapsedSeconds = t.Elapsed.TotalSeconds;
            // Volatile read of a flag that workers set through Interlocked.Exchange; it stays 0
            // only if every file took the unbuffered path.
            wasUnbuffered = Volatile.Read(ref fellBack) == 0;
            return done;
        }

        /// <summary>
        /// Runs body(i) for i in [0, count), <paramref name="threads"/> at a time, and
        /// returns how many completed.  Every worker takes the next file in
        /// the list through an atomic index.  Once <paramref name="minFiles"/>
        /// files have been started, no new file starts after
        /// <paramref name="endMark"/>.
        /// </summary>
        private static int RunParallel(int count, int threads, int minFiles, BenchmarkBudget budget,
            TimeSpan endMark, CancellationToken token, Action<int> body)
        {
            // Starts at -1 so the first Interlocked.Increment hands out index 0.
            int next = -1;
            int done = 0;
            int workers = Math.Max(1, threads);

            Task[] tasks = new Task[workers];
            for (int w = 0; w < workers; w++)
            {
                tasks[w] = Task.Run(() =>
                {
                    for (;;)
                    {
                        // Each index is claimed exactly once across all workers, so no file is
                        // touched by two threads.
                        int i = Interlocked.Increment(ref next);
                        if (i >= count) break;
                        // Files below minFiles ignore the deadline, so even a late pass finishes a
                        // minimum sample (16 small, 6 medium, 1 large); only cancellation stops
                        // them.
                        if (token.IsCancellationRequested
                            || (i >= minFiles && budget.Past(endMark)))
                            break;   // done reports what actually finished
                        body(i);
                        Interlocked.Increment(ref done);
                    }
                });
            }

            // An aggregate made only of cancellations becomes one OperationCanceledException,
            // which RunTarget catches as "cancelled". Any other failure propagates as the
            // aggregate.
            try { Task.WaitAll(tasks); }
            catch (AggregateException ae)
                when (ae.InnerExceptions.All(ex => ex is OperationCanceledException))
            { throw new OperationCanceledException(token); }

            // Only files whose body returned are counted, so a pass cut short reports the files
            // that actually finished.
            return Volatile.Read(ref done);
        }

        /// <summary>
        /// A deliberately INCOMPRESSIBLE fill: a corpus of zeros would prove
        /// nothing about a disc.  Seeded from the size, so every run writes
        /// the same bytes.
        /// </summary>
        private static byte[] Payload(int bytes)
        {
            var b = new byte[bytes];
            // The multiplier spreads nearby sizes to unrelated seeds; the same size always gives
            // the same seed, so the same bytes.
            new Random((bytes * 2654435761L).GetHashCode()).NextBytes(b);
            return b;
        }

        // ------------------------------------------------------------------
        // Cleanup and leftovers.
        // ------------------------------------------------------------------

        /// <summary>
        /// The cell folder for a size/thread-count pair.  <c>{sizeClass}_{threads}</c> is
        /// the one name both the measurement and the leftover check use.
        /// </summary>
        internal static string CellFolderName(BenchmarkSizeClass sizeClass, int threads)
        {
            return sizeClass + "_" + threads;
        }

        /// <summary>True for a folder name this benchmark made - exactly, never by wildcard alone.</summary>
        public static bool IsTestFolderName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (!name.StartsWith(TestFolderPrefix, StringComparison.OrdinalIgnoreCase)) return false;
            string suffix = name.Substring(TestFolderPrefix.Length);
            // Exactly five digits after the prefix; "_0617" or "_00617a" are not test folders.
            if (suffix.Length != 5) return false;
            foreach (char ch in suffix)
                if (ch < '0' || ch > '9') return false;
            return true;
        }

        /// <summary>
        /// True when every file and folder under <paramref name="folder"/>
        /// matches the NAMES THIS BENCHMARK WRITES.  A leftover holding
        /// anything else is <b>never</b> swept: the tidier cannot delete
        /// what it did not make.
        /// </summary>
        public static bool ContainsOnlyBenchmarkDebris(string folder, out string stranger)
        {
            stranger = "";
            try
            {
                foreach (string f in Directory.GetFiles(folder))
                    if (!IsTestFileName(Path.GetFileName(f)))
                    { stranger = f; return false; }

                foreach (string d in Directory.GetDirectories(folder))
                {
                    if (!IsCellFolderName(Path.GetFileName(d)))
                    { stranger = d; return false; }
                    foreach (string f in Directory.GetFiles(d))
                        if (!IsTestFileName(Path.GetFileName(f)))
                        { stranger = f; return false; }
                    // A cell folder holding any subfolder is not debris, since the benchmark
                    // writes only files at that depth.
                    string[] sub = Directory.GetDirectories(d);
                    if (sub.Length > 0) { stranger = sub[0]; return false; }
                }
                return true;
            }
            catch (Exception ex)
            {
                stranger = folder + " (" + ex.GetType().Name + ": " + ex.Message + ")";
                return false;
            }
        }

        private static bool IsTestFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.StartsWith(TestFilePrefix, StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(TestFileSuffix, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCellFolderName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (var c in SizeClasses)
                foreach (var threads in ThreadCounts)
                    if (string.Equals(name, CellFolderName(c, threads),
                        StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Removes any benchmark folder a previous run did not get to tidy up.
        /// Called before a run begins.  Only folders of the exact name
        /// pattern, and only after two minutes of the folder not being
        /// written to — a benchmark that is still running must never be swept
        /// out from under itself.
        /// </summary>
        public static int SweepLeftovers(IEnumerable<BenchmarkTarget> targets, Action<string> log)
        {
            if (targets == null) return 0;
            int removed = 0;
            var swept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var t in targets)
            {
                string parent = TestFolderParent(t);
                // A parent shared by several targets is searched once.
                if (string.IsNullOrWhiteSpace(parent) || !swept.Add(parent)) continue;

                try
                {
                    if (!Directory.Exists(parent)) continue;
                    // List by the prefix, then check each name exactly.
                    string[] dirs = Directory.GetDirectories(parent, TestFolderPrefix + "*");
                    foreach (string dir in dirs)
                    {
                        string name = Path.GetFileName(dir);
                        if (!IsTestFolderName(name)) continue;

                        DateTime lastWrite;
                        try { lastWrite = Directory.GetLastWriteTimeUtc(dir); }
                        catch { lastWrite = DateTime.MinValue; }

                        // A folder written in the last two minutes may belong to a benchmark still
                        // running.
                        if (DateTime.UtcNow - lastWrite < LeftoverQuietPeriod)
                        {
                            if (log != null)
                                log($"Benchmark: leaving \"{dir}\" alone - it was written to less than " +
                                    $"{LeftoverQuietPeriod.TotalMinutes:0} minutes ago, so a benchmark may still be using it.");
                            continue;
                        }

                        // If anything in here is not a file THIS benchmark
                        // writes, the folder carries somebody else's data: leave
                        // it entirely, and say so.
                        string stranger;
                        if (!ContainsOnlyBenchmarkDebris(dir, out stranger))
                        {
                            if (log != null)
                                log($"Benchmark: leftover folder \"{dir}\" has something in it that Budgie Backup " +
                                    $"did not put there (\"{stranger}\") - it has been left exactly as it is. " +
                                    "You can delete it yourself once you are happy nothing in it is wanted.");
                            continue;
                        }

                        try
                        {
                            // Delete is recursive, but only after the contents check has passed
                            // moments before.
                            Directory.Delete(dir, true);
                            removed++;
                            if (log != null)
                                log($"Benchmark: removed \"{dir}\", left behind by a benchmark that was killed before it could tidy up.");
                        }
                        catch (Exception ex)
                        {
                            if (log != null)
                                log($"Benchmark: could not remove the leftover folder \"{dir}\" " +
                                    $"({ex.GetType().Name}: {ex.Message}).");
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                        log($"Benchmark: could not look for leftovers in \"{parent}\" " +
                            $"({ex.GetType().Name}: {ex.Message}).");
                }
            }
            return removed;
        }

        /// <summary>
        /// Removes a test folder and everything in it, retrying a few times
        /// with a short pause.  A folder that still cannot be removed is
        /// logged and left for <see cref="SweepLeftovers"/> to tidy later.
        /// </summary>
        public static void CleanUp(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return;
            for (int attempt = 1; attempt <= CleanUpAttempts; attempt++)
            {
                try
                {
                    // A folder already gone counts as removed, including one removed between
                    // attempts.
                    if (!Directory.Exists(folder)) return;
                    Directory.Delete(folder, true);
                    return;
                }
                catch (Exception ex)
                {
                    if (attempt == CleanUpAttempts)
                    {
                        VerboseLog.Log($"Benchmark: could not remove the test folder \"{folder}\" after {CleanUpAttempts} attempts " +
                            $"({ex.GetType().Name}: {ex.Message}). It will be swept up before the next backup instead.");
                        return;
                    }
                    // The pause grows with each attempt, 100 ms and then 200 ms, before the last
                    // try.
                    Thread.Sleep(100 * attempt);
                }
            }
        }

        private static string AppVersion()
        {
            // A missing version gives an empty string rather than null.
            try { return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? ""; }
            catch { return ""; }
        }
    }
}
