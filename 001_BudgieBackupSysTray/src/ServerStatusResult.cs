using System.Drawing;
using System;

namespace BudgieBackupSysTray;

/// <summary>What the version check concluded about the backups server.</summary>
internal sealed class ServerStatusResult
{
    public required ServerStatusKind Kind { get; init; }

    /// <summary>Local time of this check.</summary>
    public required DateTime CheckedAt { get; init; }

    /// <summary>A short reason/version string for logs and balloons - never rendered on the menu item itself.</summary>
    public required string Detail { get; init; }

    /// <summary>
    /// Caption and colour are derived from Kind each time, so they can't drift from it.
    /// </summary>
    public string Caption => ServerStatus.CaptionFor(Kind);

    public Color Colour => ServerStatus.ColourFor(Kind);

    /// <summary>
    /// MinValue marks that no check has run yet. Callers can tell this apart from a real check
    /// time.
    /// </summary>
    public static ServerStatusResult NotCheckedYet() => new()
    {
        Kind      = ServerStatusKind.Unknown,
        CheckedAt = DateTime.MinValue,
        Detail    = "Not checked yet.",
    };
}
