namespace RunBudgieBackupFile;

/// <summary>
/// One volume a benchmark measures: the folder nearest the measurement, the role it plays in
/// the backup, and what is known about the disk under it.
/// </summary>
public sealed class BenchmarkTarget
{
    public string Path { get; set; } = "";

    public BenchmarkRole Role { get; set; }

    public string VolumeKey { get; set; } = "";

    public string DriveLetter { get; set; } = "";

    public string VolumeLabel { get; set; } = "";

    public DiskMediaKind MediaKind { get; set; }

    // -1 when the volume resolves to no physical disk.
    public int PhysicalDiskIndex { get; set; } = -1;

    public int SectorSize { get; set; }

    // Empty until a folder is agreed; an empty folder means this target is not measured.
    public string TestFolder { get; set; } = "";

    // The thread counts the run actually measures, set once its slice is known.
    public int[]? Ladder { get; set; }

    /// <summary>The drive letter (or the volume key when it has none), with its label in brackets.</summary>
    public string DescribeDrive
    {
        get
        {
            string name = string.IsNullOrWhiteSpace(DriveLetter) ? VolumeKey : DriveLetter;
            return string.IsNullOrWhiteSpace(VolumeLabel) ? name : name + " (" + VolumeLabel + ")";
        }
    }

    /// <summary>The drive and the part it plays in this backup, for lists and the log.</summary>
    public string Describe => Role switch
    {
        BenchmarkRole.Primary => DescribeDrive + " - primary backup location",
        BenchmarkRole.Secondary => DescribeDrive + " - secondary backup location",
        _ => DescribeDrive + " - source",
    };
}
