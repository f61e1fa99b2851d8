/*
 * With invariant culture, negatives show "0 B", the unit is the largest that fits (1536 KiB gives
 * "1.5 MB"), and 26 hours stays 26:00:00.
 */
using System.Globalization;
using RunBudgieBackupFile.Core;
using Xunit;

public class FormattersTests
{
    [Fact]
    public void BytesPicksTheLargestUnitAndNegativeShowsZero()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("0 B", Formatters.Bytes(-5));
        Assert.Equal("2 KB", Formatters.Bytes(2048));
        Assert.Equal("1.5 MB", Formatters.Bytes(1536L * 1024));
        Assert.Equal("26:00:00", Formatters.Clock(TimeSpan.FromHours(26)));
    }
}
