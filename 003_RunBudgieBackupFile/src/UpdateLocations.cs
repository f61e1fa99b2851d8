using Microsoft.Win32;

namespace RunBudgieBackupFile;

/// <summary>
/// Where UpdateChecker looks for new versions, taken from the registry.
/// They can be edited by hand with regedit:
///
///   HKEY_CURRENT_USER\Software\Braroren.com\Budgie Backup\Updates
///     LocationBase            REG_SZ   https://downloads.example/updates/
///     LocationJSON            REG_SZ   https://downloads.example/updates/version.json
///     LocationManualFallback  REG_SZ   https://downloads.example/
///
/// A value that's missing, empty, or not a valid http/https URL falls back
/// to the built-in default.
/// </summary>
internal static class UpdateLocations
{
    private const string SubKey = @"Software\Braroren.com\Budgie Backup\Updates";

    public const string DefaultLocationBase = "https://downloads.example/updates/";
    public const string DefaultLocationJson = "https://downloads.example/updates/version.json";
    public const string DefaultLocationManualFallback = "https://downloads.example/";

    public static string LocationBase           => Resolve("LocationBase", DefaultLocationBase);
    public static string LocationJson           => Resolve("LocationJSON", DefaultLocationJson);
    public static string LocationManualFallback => Resolve("LocationManualFallback", DefaultLocationManualFallback);

    /// <summary>
    /// Reads one value under HKCU and returns it trimmed, or the fallback. Every failure path logs
    /// its reason, and nothing is thrown to the caller.
    /// </summary>
    internal static string Resolve(string valueName, string fallback)
    {
        string? raw;
        try
        {
            // Opened read-only on each call, so a hand edit in regedit takes effect on the next
            // check without a restart.
            using var key = RegistryRoot.HKCU.OpenSubKey(SubKey, writable: false); // null if no key
            // A value of any non-string type, such as REG_DWORD, becomes null here and is treated
            // as missing.
            raw = key?.GetValue(valueName) as string;
        }
        catch (Exception ex)
        {
            VerboseLog.Log($"UpdateLocations: could not read \"{valueName}\" from the registry ({ex.GetType().Name}: {ex.Message}) - using the default.");
            return fallback;
        }

        if (string.IsNullOrWhiteSpace(raw))
        {
            VerboseLog.Log($"UpdateLocations: \"{valueName}\" is missing or empty - using the default ({fallback}).");
            return fallback;
        }

        string value = raw.Trim();
        // Same absolute http/https rule as the download URL check, so a relative path or a file:
        // URL never reaches HttpClient or the shell.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            VerboseLog.Log($"UpdateLocations: \"{valueName}\" = \"{value}\" is not a valid http/https URL - using the default ({fallback}).");
            return fallback;
        }

        return value;
    }
}
