namespace RunBudgieBackupFile;

/// <summary>One progress report from <see cref="BackupRunner"/> to the window.</summary>
public sealed class RunnerProgress
{
    public enum ProgressKind { Message, PrepStage, StepStatusChanged, CopyProgress }

    /// <summary>The preparation sub-stages, in the order a run passes them.</summary>
    public enum PrepStageKind
    {
        CleanupDone,
        VssBegin, VssDone, VssFailed, VssSkipped,
        ScanBegin, ScanFolder, ScanProgress, ScanDone,
        RestorePointBegin, RestorePointDone, RestorePointWarning, RestorePointSkipped,
        PrepFinished,
    }

    public ProgressKind Kind;
    public PrepStageKind PrepStage;
    public int StepNumber;
    public StepStatus Status;
    public string StepTitle = "";
    public string Detail = "";
    public long FilesDone;
    public long FilesTotal;
    public long StepBytesDone;
    public long StepBytesTotal;
    public long OverallBytesDone;
    public long OverallBytesTotal;
    public double MBPerSec;
    public double OverallFraction;
    public int PhaseIndex;
    public int WorkerThreads = 1;
    public double SpeedBoostPercent;
}

/// <summary>What one copy step will copy: its source, where it lands, and every file found by the scan.</summary>
public sealed class CopyPlan
{
    public BudgieBackupStep? Step;
    /// <summary>The path the user chose (logs, exclusion rules).</summary>
    public string SourceRoot = "";
    /// <summary>Where the files are read from - the VSS snapshot's path when there is one.</summary>
    public string ScanRoot = "";
    /// <summary>The folder under the destination root (or in the zip) that the files go to.</summary>
    public string DestFolderName = "";
    public bool IsSingleFile;
    public long TotalBytes;
    /// <summary>Online-only cloud files the scan skipped.</summary>
    public long CloudSkipped;
    public long CloudSkippedBytes;
    /// <summary>Files and folders the exclusion rules skipped.</summary>
    public long ExclusionSkipped;
    public readonly List<(string Src, string Rel, long Size)> Files = new List<(string, string, long)>();

    public string DisplaySource => IsSingleFile && Files.Count > 0 ? Files[0].Src : SourceRoot;

    /// <summary>The entry name of a file of this plan inside the zip: forward slashes, under DestFolderName.</summary>
    public string ZipEntryName(string rel) =>
        (DestFolderName.Length > 0 ? DestFolderName + "\\" + rel : rel).Replace('\\', '/');
}

/// <summary>How a run ended, with everything the final report, the stats and the logs need.</summary>
public sealed class RunSummary
{
    public bool Success;
    public bool Cancelled;
    public TimeSpan Elapsed;
    public long FilesCopied;
    public long BytesCopied;
    public long FoldersCopied;
    public readonly List<string> Errors = new List<string>();
    public readonly List<string> Warnings = new List<string>();
    public string ZipPath = "";
    public readonly List<string> ZipParts = new List<string>();
    public readonly List<string> CorruptZipEntries = new List<string>();
    public string RemovableTarget = "";
    public readonly List<string> RemovableParts = new List<string>();
    public string LogsZipPath = "";
    /// <summary>The destinations whose loose logs went into the logs zip.</summary>
    public readonly List<string> LogsArchivedAt = new List<string>();
    public readonly List<string> ExcludedFiles = new List<string>();
    public readonly List<string> UnreadableDirectories = new List<string>();
    public long SkippedCloudOnlyCount;
    public long SkippedCloudOnlyBytes;
    public readonly List<string> SkippedCloudOnlyFiles = new List<string>();
    public string StatsText = "";
    public string ValidationText = "";
}

/// <summary>A well-formed backup file whose settings cannot be run.</summary>
public sealed class BackupNotRunnableException : Exception
{
    public BackupNotRunnableException(string message) : base(message) { }
}

/// <summary>A step stopped after recording its own error in the summary.</summary>
public sealed class StepAbortedException : Exception
{
    public StepAbortedException(string message) : base(message) { }
}
