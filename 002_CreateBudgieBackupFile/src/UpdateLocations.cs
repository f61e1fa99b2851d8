using System;
using Microsoft.Win32;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// Where the updater looks for updates - missing or bad registry values silently fall back to the
    /// published default locations, so nothing needs configuring.
    ///
    /// The registry values under HKEY_CURRENT_USER let the locations be pointed at another http(s) site:
    ///
    ///   LocationBase          - the folder the update files live in.
    ///   LocationJSON          - the full URL of version.json.
    ///   LocationManualFallback - the short fallback URL to manually go download the installer from.
    /// </summary>
    internal static class UpdateLocations
    {
        private const string SubKey = @"Software\Braroren.com\Budgie Backup\Updates";

        /// <summary>The default locations - used whenever a value is missing or malformed.</summary>
        public const string DefaultLocationBase           = "https://downloads.example/updates/";
        public const string DefaultLocationJson           = "https://downloads.example/updates/version.json";
        public const string DefaultLocationManualFallback = "https://downloads.example/";

        /// <summary>The folder the update files live in.</summary>
        public static string LocationBase => Resolve("LocationBase", DefaultLocationBase);

        /// <summary>The full URL of version.json.</summary>
        public static string LocationJson => Resolve("LocationJSON", DefaultLocationJson);

        /// <summary>The short fallback URL to manually go download the installer from.</summary>
        public static string LocationManualFallback => Resolve("LocationManualFallback", DefaultLocationManualFallback);

        /// <summary>Returns the configured value for <paramref name="valueName"/>, or <paramref name="fallback"/> when it is missing, empty, or not a parseable absolute http(s) URL (logged either way).</summary>
        private static string Resolve(string valueName, string fallback)
        {
            string raw;

            try
            {
                // A missing key gives null here, and that is handled below as a missing value.
                using (RegistryKey key = RegistryRoot.HKCU.OpenSubKey(SubKey, writable: false))

                raw = key?.GetValue(valueName) as string;
            }

            catch (Exception ex)
            {
                // This catch handles read failures only; missing, blank and malformed values are
                // dealt with below.
                VerboseLog.Log($"UpdateLocations: could not read \"{valueName}\" from the registry ({ex.GetType().Name}: {ex.Message}) - using the default.");

                return fallback;
            }

            if (string.IsNullOrWhiteSpace(raw))
            {
                VerboseLog.Log($"UpdateLocations: \"{valueName}\" is missing or empty - using the default ({fallback}).");

                return fallback;
            }

            // The trimmed value is what gets checked and returned, so stray spaces in the registry
            // do no harm.
            string value = raw.Trim();

            // Only absolute http or https URLs are accepted, so relative paths, file: and ftp:
            // URLs all fall back to the default.
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri parsed) || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
            {
                VerboseLog.Log($"UpdateLocations: \"{valueName}\" = \"{value}\" is not a valid http/https URL - using the default ({fallback}).");

                return fallback;
            }

            return value;
        }
    }
}
