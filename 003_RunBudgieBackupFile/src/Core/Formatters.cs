using System;
using System.Globalization;

namespace RunBudgieBackupFile.Core;

/// <summary>Display formatting for the UI and the report, so sizes and speeds read the same everywhere.</summary>
internal static class Formatters
{
    /// <summary>
    /// Binary units: 1 KB is 1024 bytes, so 1,536,000 bytes shows as "1.5 MB".
    /// </summary>
    private const double KB = 1024d;
    private const double MB = 1024d * 1024;
    private const double GB = 1024d * 1024 * 1024;
    private const double TB = 1024d * 1024 * 1024 * 1024;

    /// <summary>Human-readable byte count: 1.23 GB, 512.0 MB, 850 KB, 12 B.</summary>
    public static string Bytes(long bytes)
    {
        // Negative counts display as "0 B".
        if (bytes < 0) return "0 B";
        if (bytes >= TB) return (bytes / TB).ToString("0.00", CultureInfo.CurrentCulture) + " TB";
        if (bytes >= GB) return (bytes / GB).ToString("0.00", CultureInfo.CurrentCulture) + " GB";
        if (bytes >= MB) return (bytes / MB).ToString("0.0", CultureInfo.CurrentCulture) + " MB";
        if (bytes >= KB) return (bytes / KB).ToString("0", CultureInfo.CurrentCulture) + " KB";
        return bytes.ToString(CultureInfo.CurrentCulture) + " B";
    }

    /// <summary>
    /// Values above long.MaxValue are capped at it.
    /// </summary>
    public static string Bytes(ulong bytes) => Bytes(bytes > long.MaxValue ? long.MaxValue : (long)bytes);

    /// <summary>Transfer rate, from a MB/s figure already measured.</summary>
    public static string RateMBs(double megabytesPerSecond)
    {
        if (megabytesPerSecond <= 0) return "0 MB/s";
        // Input is MB/s. 2048 shows as "2.00 GB/s". Below 1, 0.5 shows as "512 KB/s".
        if (megabytesPerSecond >= KB) return (megabytesPerSecond / KB).ToString("0.00", CultureInfo.CurrentCulture) + " GB/s";
        if (megabytesPerSecond >= 1) return megabytesPerSecond.ToString("0.0", CultureInfo.CurrentCulture) + " MB/s";
        return (megabytesPerSecond * KB).ToString("0", CultureInfo.CurrentCulture) + " KB/s";
    }

    /// <summary>Elapsed/ETA clock: 0:00:12, 1:23:07.</summary>
    public static string Clock(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // Under an hour the clock keeps the "0:MM:SS" shape. TotalHours is used, so 26 hours shows
        // "26:00:00" with no day wrap.
        return t.TotalHours >= 1
            ? ((int)t.TotalHours) + ":" + t.Minutes.ToString("00", CultureInfo.CurrentCulture) + ":" + t.Seconds.ToString("00", CultureInfo.CurrentCulture)
            : "0:" + t.Minutes.ToString("00", CultureInfo.CurrentCulture) + ":" + t.Seconds.ToString("00", CultureInfo.CurrentCulture);
    }

    /// <summary>Friendly time-remaining: "about 8 min", "less than a minute".</summary>
    public static string Remaining(TimeSpan? eta)
    {
        // Null means no estimate yet.
        if (eta == null) return "calculating";
        var t = eta.Value;
        // 90 minutes shows as "about 1.5 h". A negative ETA shows "less than a minute".
        if (t.TotalHours >= 1) return "about " + t.TotalHours.ToString("0.0", CultureInfo.CurrentCulture) + " h";
        if (t.TotalMinutes >= 1) return "about " + t.TotalMinutes.ToString("0", CultureInfo.CurrentCulture) + " min";
        return "less than a minute";
    }

    /// <summary>Plain count with thousands separators.</summary>
    public static string Count(long n) => n.ToString("#,##0", CultureInfo.CurrentCulture);

    /// <summary>Date and time stamp, with the current culture's separators.</summary>
    public static string LocalTime(DateTime t) => t.ToString("d/MM/yyyy h:mm:ss tt", CultureInfo.CurrentCulture);
}
