namespace RunBudgieBackupFile;

/// <summary>
/// One bar on the benchmark chart: the speed of one drive.
/// </summary>
public sealed class BenchmarkReportRow
{
    public BenchmarkRole Role { get; set; }
    /// <summary>
    /// Every non-source role, primary or secondary, counts as a destination.
    /// </summary>
    public bool IsDestination => Role != BenchmarkRole.Source;
    public DiskMediaKind MediaKind { get; set; }
    public string VolumeKey { get; set; } = "";
    public string DriveLetter { get; set; } = "";
    public string VolumeLabel { get; set; } = "";
    /// <summary>
    /// False when the figures come from a saved record rather than this run.
    /// </summary>
    public bool MeasuredThisRun { get; set; }
    public BenchmarkRecord? Record { get; set; }
    /// <summary>Large-file throughput, MB/s.</summary>
    public double ReadLargeMBps { get; set; }
    public double WriteLargeMBps { get; set; }
    public double ReadMediumMBps { get; set; }
    public double WriteMediumMBps { get; set; }
    /// <summary>Files per second.</summary>
    public double ReadSmallFilesPerSec { get; set; }
    public double WriteSmallFilesPerSec { get; set; }
    public double ReadSmallMBps { get; set; }
    public double WriteSmallMBps { get; set; }
    /// <summary>
    /// The thread count that gave the best figure, which is the one the large-file speeds report.
    /// </summary>
    public int BestReadThreads { get; set; }
    public int BestWriteThreads { get; set; }
    public int Score { get; set; }
    /// <summary>The drive letter, followed by the volume label in brackets when there is one.</summary>
    public string Name => string.IsNullOrWhiteSpace(VolumeLabel) ? DriveLetter : DriveLetter + " (" + VolumeLabel + ")";
    /// <summary>
    /// Any role other than primary or secondary is labelled as a source.
    /// </summary>
    public string RoleName => Role switch
    {
        BenchmarkRole.Primary => "Primary backup",
        BenchmarkRole.Secondary => "Secondary backup",
        _ => "Source",
    };
    public string MediaName => BenchmarkKindNames.Label(MediaKind);
    public string Caveat { get; set; } = "";
}
