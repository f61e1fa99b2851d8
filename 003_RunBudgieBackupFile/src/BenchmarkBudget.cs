/*
 * Tracks one wall-clock budget for a benchmark run, split into a measuring window followed by a
 * cleanup reserve. The stopwatch starts when the object is constructed. Every remaining-time query
 * is measured from that moment and clamped at zero. Marks handed out by MarkFromNow never pass the
 * measuring deadline, so callers can test them with Past and Until.
 */
using System;
using System.Diagnostics;

namespace RunBudgieBackupFile;

public sealed class BenchmarkBudget
{
    public const int DefaultTotalSeconds = 120;
    public const double CleanupReserveSecondsPerTarget = 3;
    public const double CleanupReserveSecondsMax = 18;
    public const double MinCellSeconds = 0.7;
    private readonly Stopwatch _sw = Stopwatch.StartNew();

    public BenchmarkBudget(TimeSpan total, int targetCount)
    {
        Total = total > TimeSpan.Zero ? total : TimeSpan.FromSeconds(DefaultTotalSeconds);
        TargetCount = Math.Max(1, targetCount);

        // Reserve 3 s per target, capped at 18 s and at a quarter of the total. For example, 120 s
        // with 4 targets gives min(18, 12) = 12 s, so measuring gets 108 s; 10 targets hit the 18
        // s cap, leaving 102 s.
        double reserveSeconds = Math.Min(CleanupReserveSecondsMax, CleanupReserveSecondsPerTarget * TargetCount);
        reserveSeconds = Math.Min(reserveSeconds, Total.TotalSeconds * 0.25);
        // At least 1 s of measuring is kept even when the reserve would eat the whole budget.
        double measureSeconds = Math.Max(1, Total.TotalSeconds - reserveSeconds);

        // Caps the 1 s floor at Total, so a tiny total such as 0.5 s gives a measuring deadline of
        // 0.5 s rather than 1 s.
        MeasureDeadline = TimeSpan.FromSeconds(Math.Min(Total.TotalSeconds, measureSeconds));
    }

    public BenchmarkBudget(int targetCount)
        : this(TimeSpan.FromSeconds(DefaultTotalSeconds), targetCount)
    {
    }

    public TimeSpan Total { get; }

    public int TargetCount { get; }

    public TimeSpan MeasureDeadline { get; }

    public TimeSpan Elapsed => _sw.Elapsed;

    public TimeSpan Remaining
    {
        get
        {
            var remaining = Total - _sw.Elapsed;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    public TimeSpan RemainingToMeasure
    {
        get
        {
            var remaining = MeasureDeadline - _sw.Elapsed;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    public bool MeasuringExpired => _sw.Elapsed >= MeasureDeadline;

    public bool Expired => _sw.Elapsed >= Total;

    public double FractionUsed
    {
        get
        {
            // The 1 ms floor keeps the division finite even if Total were zero.
            double fraction = _sw.Elapsed.TotalSeconds / Math.Max(0.001, Total.TotalSeconds);
            return fraction < 0 ? 0 : (fraction > 1 ? 1 : fraction);
        }
    }

    public TimeSpan MarkFromNow(TimeSpan fromNow)
    {
        // A negative offset counts as zero, so the mark is never earlier than now.
        var mark = _sw.Elapsed + (fromNow > TimeSpan.Zero ? fromNow : TimeSpan.Zero);
        return mark > MeasureDeadline ? MeasureDeadline : mark;
    }

    public bool Past(TimeSpan mark) => _sw.Elapsed >= mark;

    public TimeSpan Until(TimeSpan mark)
    {
        var remaining = mark - _sw.Elapsed;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    public TimeSpan ShareOfRemaining(int ways)
    {
        // Zero, negative or single shares all return the whole measuring time, which also avoids
        // dividing by zero.
        if (ways <= 1)
        {
            return RemainingToMeasure;
        }
        return TimeSpan.FromTicks(RemainingToMeasure.Ticks / ways);
    }

    public static string Clock(TimeSpan span)
    {
        if (span < TimeSpan.Zero)
        {
            span = TimeSpan.Zero;
        }
        // Whole minutes are not wrapped at the hour, so 125 s shows as "2:05" and 3700 s as
        // "61:40".
        return $"{(int)span.TotalMinutes}:{span.Seconds:00}";
    }
}
