using BudgieBackupSysTray;
using Xunit;

public class BadgeTests
{
    [Fact]
    public void CloudCategoriesAreKeptApartFromLocalOnes()
    {
        var totals = BadgeTotals.ForCloud(syncs: 3, gb: 2.5, files: 40, hours: 1, speedMBps: 9);
        Assert.Equal(0, totals.For(BadgeCategory.Runs));
        Assert.Equal(3, totals.For(BadgeCategory.CloudSyncs));
        Assert.All(BadgeCatalog.All, b => Assert.Equal(BadgeTotals.IsCloud(b.Category), b.Category >= BadgeCategory.CloudSyncs));
    }
}
