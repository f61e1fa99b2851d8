namespace RunBudgieBackupFile;

/// <summary>
/// What the remote monitor page shows, copied off the dashboard. Built whole by
/// FormMain.PublishRemoteMonitorSnapshot and never changed afterwards, so every request can read
/// it without a lock.
/// </summary>
internal sealed class RemoteMonitorSnapshot
{
    public string BackupName { get; init; } = "";
    public string AppVersion { get; init; } = "";
    /// <summary>Idle, Running, Paused, Cancelling, or the run's final state (Complete, Failed...).</summary>
    public string State { get; init; } = "Idle";
    public string Headline { get; init; } = "";
    public string Detail { get; init; } = "";
    public string StatusLine { get; init; } = "";
    public string PhaseText { get; init; } = "";
    public int PercentComplete { get; init; }
    public string EtaText { get; init; } = "";
    public string EtaScope { get; init; } = "";
    public string ElapsedText { get; init; } = "";
    public string CopiedText { get; init; } = "";
    public string FilesText { get; init; } = "";
    public string SpeedText { get; init; } = "";
    public string ErrorsText { get; init; } = "";
    public int StepsDone { get; init; }
    public int StepsTotal { get; init; }
    public string CompletedFilesText { get; init; } = "-";
    public string CompletedDirsText { get; init; } = "-";
    public string CompletedBytesText { get; init; } = "-";
    public IReadOnlyList<RemoteMonitorStep> Steps { get; init; } = Array.Empty<RemoteMonitorStep>();
    public bool Finished { get; init; }
    public DateTime StartedUtc { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>One line of the step list on the page.</summary>
internal sealed class RemoteMonitorStep
{
    public int Index { get; init; }
    public string Name { get; init; } = "";
    public string Status { get; init; } = "";
}
