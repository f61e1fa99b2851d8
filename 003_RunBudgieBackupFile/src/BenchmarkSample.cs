namespace RunBudgieBackupFile;

/// <summary>
/// One measured cell of a drive benchmark: a direction, a file-size class and a thread
/// count, with the throughput that was actually achieved.
///
/// Samples are stored as strings rather than enums so an older record keeps deserialising
/// if a new direction or size class is ever added - an unknown value falls back to a
/// default rather than taking the whole file down with it.
/// </summary>
public sealed class BenchmarkSample
{
    // Written out as strings on purpose: see the class comment. Use the *Kind properties
    // when code wants the enum.
    public string Direction { get; set; } = "";

    /// <summary>
    /// Unknown text reads back as Medium through SizeClassKind, as an unknown Direction reads back
    /// as Read.
    /// </summary>
    public string SizeClass { get; set; } = "";

    public int Threads { get; set; }

    public double MBps { get; set; }

    public double FilesPerSec { get; set; }

    public int Reps { get; set; }

    public int Files { get; set; }

    public double Seconds { get; set; }

    /// <summary>True when the cell was cut short by the time budget rather than finishing its plan.</summary>
    public bool Truncated { get; set; }

    public double SpreadPct { get; set; }

    // Whether this cell was measured without the cache. Defaults to true.
    public bool Unbuffered { get; set; } = true;

    /// <summary>True when this cell holds real data.</summary>
    public bool Measured => Reps > 0 && (MBps > 0 || FilesPerSec > 0);

    /// <summary>
    /// Unparsed or empty text becomes Read, so a damaged direction still counts in reads.
    /// </summary>
    public BenchmarkDirection DirectionKind
        => Enum.TryParse(Direction, true, out BenchmarkDirection d) ? d : BenchmarkDirection.Read;

    public BenchmarkSizeClass SizeClassKind
        => Enum.TryParse(SizeClass, true, out BenchmarkSizeClass c) ? c : BenchmarkSizeClass.Medium;
}
