/*
 * Checks three update-location values under a per-user registry key and rewrites any that are
 * missing, empty or not an absolute http/https URL with a fixed default, collecting one report
 * item per value. Run opens the key read-only once through RegistryRoot.HKCU and hands that
 * handle, possibly null, to CheckAndRepair for each value in turn. Each repair reopens the key for
 * writing with CreateSubKey. Errors are logged through VerboseLog and turned into Failed items
 * instead of being thrown, and Run returns the report even if something escapes the per-value
 * handling.
 */
using Microsoft.Win32;

namespace BudgieBackupSysTray
{
    internal static class RegistryRepair
    {
        /// <summary>
        /// Path relative to the HKCU root from RegistryRoot; both the read-only open and every
        /// write use it.
        /// </summary>
        private const string UpdatesKey = "Software\\Braroren.com\\Budgie Backup\\Updates";

        public static RegistryRepairReport Run()
        {
            RegistryRepairReport report = new RegistryRepairReport();
            try
            {
                // If the open throws, existing stays null, so every value below reads as missing
                // and a repair is attempted that creates the key.
                RegistryKey existing = null;
                try { existing = RegistryRoot.HKCU.OpenSubKey(UpdatesKey); }
                catch (Exception ex) { VerboseLog.Error("RegistryRepair: opening " + UpdatesKey, ex); }

                // A using block accepts a null resource; the read handle is disposed only after
                // all three values have been checked.
                using (existing)
                {
                    // The order of these calls fixes the order of the items in the report.
                    report.Items.Add(CheckAndRepair(existing, "Update server (base folder)",
                        "LocationBase", "https://updates.example/updates/"));
                    report.Items.Add(CheckAndRepair(existing, "Update manifest (version.json)",
                        "LocationJSON", "https://updates.example/updates/version.json"));
                    report.Items.Add(CheckAndRepair(existing, "Manual update page",
                        "LocationManualFallback", "https://updates.example/"));
                }
            }
            catch (Exception ex)
            {
                VerboseLog.Error("RegistryRepair.Run", ex);
            }
            return report;
        }

        private static bool IsWellFormedAbsoluteHttpUrl(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return false;
            return Uri.TryCreate(raw.Trim(), UriKind.Absolute, out Uri u)
                && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
        }

        private static RegistryRepairItem CheckAndRepair(RegistryKey readKey, string label, string valueName, string defaultValue)
        {
            string was;
            try
            {
                // A value stored with a non-string kind comes back as non-string, so the as cast
                // gives null and it is reported as missing and overwritten.
                was = readKey?.GetValue(valueName) as string;
            }
            catch (Exception ex)
            {
                VerboseLog.Error("RegistryRepair: reading " + valueName, ex);
                was = null;
            }

            if (IsWellFormedAbsoluteHttpUrl(was))
            {
                return new RegistryRepairItem
                {
                    Label = label,
                    ValueName = valueName,
                    Outcome = RegistryRepairOutcome.AlreadyCorrect,
                    Was = was,
                    Default = defaultValue
                };
            }

            // null gives "missing", whitespace-only gives "empty", and anything else that failed
            // the URL test gives "malformed".
            string reason = was == null ? "missing" : "malformed";
            if (was != null && string.IsNullOrWhiteSpace(was))
            {
                reason = "empty";
            }
            try
            {
                // A separate writable handle is opened because readKey was opened read-only;
                // CreateSubKey also creates the key if the read found none.
                using (RegistryKey writeKey = RegistryRoot.HKCU.CreateSubKey(UpdatesKey, writable: true))
                {
                    if (writeKey == null)
                        throw new InvalidOperationException("CreateSubKey returned null.");
                    writeKey.SetValue(valueName, defaultValue, RegistryValueKind.String);
                    // The old value is quoted in the log only when one existed.
                    VerboseLog.Write("RegistryRepair: " + valueName + " was " + reason + (was == null ? "" : " (\"" + was + "\")") + " - set to the default (" + defaultValue + ").");
                    return new RegistryRepairItem
                    {
                        Label = label,
                        ValueName = valueName,
                        Outcome = RegistryRepairOutcome.Repaired,
                        Was = was,
                        Reason = reason,
                        Default = defaultValue
                    };
                }
            }
            catch (Exception ex)
            {
                VerboseLog.Error("RegistryRepair: writing " + valueName, ex);
                // A failed write still records the old value and the reason, so the report shows
                // what was wrong even though nothing changed.
                return new RegistryRepairItem
                {
                    Label = label,
                    ValueName = valueName,
                    Outcome = RegistryRepairOutcome.Failed,
                    Was = was,
                    Reason = reason,
                    Default = defaultValue
                };
            }
        }
    }

    /// <summary>One item per value the repair checked.</summary>
    internal sealed class RegistryRepairReport
    {
        /// <summary>
        /// Filled by Run in check order, one entry per value.
        /// </summary>
        public List<RegistryRepairItem> Items { get; } = new List<RegistryRepairItem>();
    }
}
