namespace RunBudgieBackupFile;

/// <summary>
/// One progress report from a running benchmark: where it is in the target's cells and,
/// once a cell has finished, the rate it measured.
/// </summary>
public sealed class BenchmarkProgress
{
    public BenchmarkTarget? Target { get; set; }

    public BenchmarkPhase Phase { get; set; }

    public BenchmarkDirection Direction { get; set; }

    public BenchmarkSizeClass SizeClass { get; set; }

    public int Threads { get; set; }

    public int CellsDone { get; set; }

    public int CellsTotal { get; set; }

    public int Rep { get; set; }

    public int RepsExpected { get; set; }

    public double SecondsLeftInCell { get; set; }

    // Zero until the cell has finished.
    public double MBps { get; set; }

    public double FilesPerSec { get; set; }

    public string Message { get; set; } = "";
}
