using System.Net;
using CreateBudgieBackupFile;
using Xunit;

public class PreflightTests
{
    [Fact]
    public void AFailureNeverCountsAsFastEnoughNorCarriesThroughput()
    {
        var fail = WelcomeVideoPreflightResult.Fail("timed out", HttpStatusCode.GatewayTimeout);
        Assert.False(fail.IsFastEnough);
        Assert.Null(fail.ThroughputBytesPerSecond);
        Assert.Equal("FAIL - timed out - status 504 (GatewayTimeout)", fail.ToString());
    }
}
