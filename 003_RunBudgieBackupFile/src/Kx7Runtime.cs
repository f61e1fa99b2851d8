namespace Kx7
{
    /// <summary>The alpha build's expiry, shown in the title. RunBudgieBackupFile has no gate of its own.</summary>
    internal static class Kx7Runtime
    {
        private const long ExpiryKey = 6510615555426900570L;
        private static readonly long EncodedExpiryTicks = 5946278436421507674L;

        /// <summary>Whole days until the build expires; negative once it has.</summary>
        internal static int GetExpiryDate() => (new DateTime(EncodedExpiryTicks ^ ExpiryKey).Date - DateTime.Now.Date).Days;
    }
}
