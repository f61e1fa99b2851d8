using System.Text.Json;
using System.Text.Json.Serialization;

namespace RunBudgieBackupFile;

/// <summary>
/// One disk measured by one benchmark run: what it was measured against, when, and every
/// throughput sample.
/// </summary>
public sealed class BenchmarkRecord
{
    // The stable volume identity a measurement applies to. Keyed on the volume rather than
    // the drive letter because a letter can be reassigned at any time.
    public string VolumeKey { get; set; } = "";

    // The drive letter the volume had *as of this benchmark* - kept so the report can say
    // which disk a record is about. A disk can have no letter at all, in which case this is
    // empty and the row shows the volume key instead.
    public string DriveLetter { get; set; } = "";

    public string VolumeLabel { get; set; } = "";

    public string MediaKind { get; set; } = "";

    // True when the run stopped with part of the benchmark still unrun.
    public bool StoppedEarly { get; set; }

    // Why the run stopped early, when it did.
    public string StopReason { get; set; } = "";

    // The budget that was in force, kept so "stopped because the benchmark ran out of time"
    // is not confused with "stopped because the operator cancelled".
    public int BudgetSeconds { get; set; }

    public DateTime BenchmarkedUtc { get; set; }

    // The measurement version these figures were taken under.
    public int MeasurementVersion { get; set; }

    public long FreeBytesAtTest { get; set; }

    public long TotalBytes { get; set; }

    // The Budgie Backup version that wrote this, so a figure can be traced to the code that produced it.
    public string AppVersion { get; set; } = "";

    public List<BenchmarkSample> Samples { get; set; } = new();

    /// <summary>How long ago this was measured.</summary>
    public TimeSpan Age => DateTime.UtcNow - BenchmarkedUtc;

    /// <summary>
    /// How many of the samples carry a real measurement.
    /// </summary>
    public int MeasuredCells
    {
        // Samples can be null after deserialisation despite the initialiser, hence the local null
        // check.
        get
        {
            List<BenchmarkSample>? samples = Samples;
            return samples is null ? 0 : samples.Count(s => s.Measured);
        }
    }

    // The whole benchmark is 24 cells (2 directions × 3 sizes × 4 thread counts).
    private const int CompleteCellCount = 24;

    /// <summary>
    /// True when every one of the 24 cells holds a measurement.
    /// </summary>
    public bool IsComplete
        => MeasuredCells >= CompleteCellCount;

    /// <summary>
    /// True when the measured cells span enough of the grid to rank a disk at all.
    ///
    /// A single cell - one size, one direction, one thread count - is a position, not a
    /// profile. Four cells is comfortably more than one lucky reading, and is still far
    /// too few for <see cref="IsComplete"/>.
    ///
    /// Both directions are required, because a disk that only reads would otherwise rank
    /// exactly as well as one that reads and writes.
    /// </summary>
    public bool HasUsableCoverage
    {
        // Four measured cells with at least one in each direction; any non-Read direction counts
        // as a write.
        get
        {
            if (Samples is null)
            {
                return false;
            }

            int usable = 0;
            bool anyRead = false;
            bool anyWrite = false;
            foreach (BenchmarkSample sample in Samples)
            {
                if (!sample.Measured)
                {
                    continue;
                }

                usable++;
                if (sample.DirectionKind == BenchmarkDirection.Read) anyRead = true;
                else anyWrite = true;
            }

            return usable >= 4 && anyRead && anyWrite;
        }
    }

    public BenchmarkSample? Find(BenchmarkDirection direction, int threads, BenchmarkSizeClass sizeClass)
    {
        // Returns the first match; duplicate cells are not detected, and Samples must not be null.
        foreach (BenchmarkSample sample in Samples)
        {
            if (sample.Threads == threads
                && sample.DirectionKind == direction
                && sample.SizeClassKind == sizeClass)
            {
                return sample;
            }
        }

        return null;
    }
}
