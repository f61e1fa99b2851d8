using RunBudgieBackupFile.Core;

namespace RunBudgieBackupFile;

/// <summary>
/// If these enums are stored as numbers, inserting or reordering members changes what saved values
/// mean.
/// </summary>
public enum StepStatus { Waiting, Running, Done, Failed, Skipped, Warning }

/// <summary>
/// One value per backup task type.
/// </summary>
public enum BackupTaskType
{
    /// <summary>
    /// Unknown is 0, the value an unset field holds.
    /// </summary>
    Unknown,
    StartBackupMessageBox,
    CreateRestorePoint,
    IncludeVerboseLog,
    IncludeSystemLog,
    CheckBackupDestFreeSpace,
    CopyFolder,
    CopyFile,
    CompressAfterBackup,
    CheckSecondaryBackupLocationFreeSpace,
    CopyPrimaryBackupToSecondaryBackupLocation,
    EndStatisticsMessageBox,
    AutoDoNotShowValidationMessage,
    AutoStartBackup,
    AutoReplaceExistingBackup,
    PreventScreenSaverDuringBackup,
    SplitZipVolumes,
    PlaySoundsAfterBackup,
    ExitAfterBackup,
    ShutdownAfterBackup
}

/// <summary>What the app does after a backup finishes.</summary>
public enum PostBackupAction
{
    /// <summary>Close the app.</summary>
    ExitApp,

    /// <summary>Switch the PC off.</summary>
    ShutdownPc,
}

/// <summary>State of one loading step, as the loading screen shows it.</summary>
public enum LoadStepState
{
    /// <summary>
    /// Pending is 0, the default state of a new step.
    /// </summary>
    Pending,
    Running,
    Done,
    Warn,
    Fail,
    Skipped,
}

/// <summary>How severe a validation issue is.</summary>
public enum ValidationSeverity { Ok, Warning, Error }

/// <summary>
/// The style of one run of report text in the PDF writer.
/// </summary>
public enum PdfStyle
{
    Title,
    Heading,
    Body,
    Bullet,
    Small,
    Space,
    Rule,
}

/// <summary>
/// Which location a benchmark job tests:
///   Source  — the source material,
///   Primary — the primary backup location,
///   Secondary — the secondary backup location.
/// </summary>
public enum BenchmarkRole
{
    Source,
    Primary,
    Secondary,
}

/// <summary>Which way bytes travel in one test.</summary>
public enum BenchmarkDirection
{
    Read,
    Write,
}

/// <summary>
/// Size bucket of a benchmark's test material.
/// </summary>
public enum BenchmarkSizeClass
{
    /// <summary>Small test material.</summary>
    Small,

    /// <summary>Medium test material.</summary>
    Medium,

    /// <summary>Large test material.</summary>
    Large,
}

/// <summary>How a benchmark run ended.</summary>
public enum BenchmarkOutcome
{
    /// <summary>Finished.</summary>
    Completed,
    /// <summary>Cancelled.</summary>
    Cancelled,
    /// <summary>Declined before anything was scheduled.</summary>
    Skipped,
    /// <summary>A step could not run.</summary>
    Failed,
    /// <summary>The user cancelled the backup itself at the benchmark question.</summary>
    BackupCancelled,
}

/// <summary>Phase of a benchmark job.
///
/// Preparing  — getting ready before any files are written.
/// Measuring  — the timed body of the test.
/// CleaningUp — deleting the test material after the measurement.
/// Finished   — the job has ended.</summary>
public enum BenchmarkPhase
{
    /// <summary>
    /// Members are listed in the order a job passes through them.
    /// </summary>
    Preparing,
    Measuring,
    CleaningUp,
    Finished,
}

public enum DiskMediaKind
{
    /// <summary>
    /// Unknown is 0, the default when the media type was not set.
    /// </summary>
    Unknown,
    Hdd,
    Ssd,
    /// <summary>Externally removable (USB) media.</summary>
    Removable,
    /// <summary>Network path (UNC or mapped network drive).</summary>
    Network,
}

/// <summary>Reasons a path is rejected by the path syntax check.</summary>
internal enum PathRejection
{
    /// <summary>
    /// None is 0 and means the path passed every check.
    /// </summary>
    None,
    Empty,
    NotRooted,
    TooLong,
    ComponentTooLong,
    ControlCharacter,
    InvalidCharacter,
    Wildcard,
    TraversalSegment,
    DeviceNamespace,
    ReservedDeviceName,
    AlternateDataStream,
    NotASingleName,
}

/// <summary>Categories of badges.</summary>
internal enum BadgeCategory
{
    Runs,
    GB,
    Files,
    Folders,
    Hours,
    CloudSyncs,
    CloudGB,
    CloudFiles,
    CloudHours,
    CloudSpeed,
}
