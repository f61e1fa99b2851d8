using Microsoft.Win32;

namespace RunBudgieBackupFile;

/// <summary>The Copy speed tiers: how many files may be copied at once.</summary>
internal static class SpeedBoostController
{
    /// <summary>Worker ceiling per tier; tier 0 is Normal, one file at a time.</summary>
    public static readonly int[] SpeedBoostTierCaps = { 1, 2, 4, 8 };

    /// <summary>A zip is written one entry at a time, so a zip backup always copies with one worker.</summary>
    public static int WorkersForTier(int tier, bool zipEnabled) =>
        zipEnabled || tier < 0 || tier >= SpeedBoostTierCaps.Length ? 1 : SpeedBoostTierCaps[tier];

    /// <summary>Any tier above one worker asks the user to accept the risk first.</summary>
    public static bool TierNeedsRiskConsent(int tier) => WorkersForTier(tier, false) > 1;
}

/// <summary>The Copy speed choice and the one-time risk consent, under HKCU.</summary>
internal static class SpeedBoostSettings
{
    private const string RegAppKey = @"Software\Braroren.com\Budgie Backup";

    public static bool HasAcceptedRisk()
    {
        using var key = RegistryRoot.HKCU.OpenSubKey(RegAppKey);
        return key?.GetValue("SpeedBoostRiskAccepted") is int v && v == 1;
    }

    public static void AcceptRisk() => Write("SpeedBoostRiskAccepted", 1);

    public static void SetTier(int tier) => Write("SpeedBoostTier", tier);

    private static void Write(string name, int value)
    {
        try
        {
            using var key = RegistryRoot.HKCU.CreateSubKey(RegAppKey);
            key?.SetValue(name, value, RegistryValueKind.DWord);
        }
        catch (Exception ex)
        {
            VerboseLog.Log($"Copy speed: could not save {name}: {ex.Message}");
        }
    }
}
