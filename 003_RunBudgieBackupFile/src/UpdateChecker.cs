/*
 * Asks the user before checking, then downloads a JSON version record from the registry-configured
 * location and compares its latestVersion with the entry assembly's version. When the online
 * version is newer, it offers to open a download link. That link comes from the record if it is an
 * absolute http or https URL, otherwise from the manual fallback page. Failures inside the check,
 * from network to JSON to version parsing, end in a logged warning dialog.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;

namespace RunBudgieBackupFile;

internal static class UpdateChecker
{
    private static string VersionUrl => UpdateLocations.LocationJson;

    /// <summary>
    /// Turns a missing version into an exception; CheckForUpdate calls CurrentVersion inside its
    /// try, so this ends in the failure dialog.
    /// </summary>
    internal static Version RequireVersion(Version? v) => v
        ?? throw new InvalidOperationException("Could not determine the running assembly's version.");

    private static Version CurrentVersion() => RequireVersion(Assembly.GetEntryAssembly()?.GetName().Version);

    private static string DownloadPage => UpdateLocations.LocationManualFallback;

    private static string ResolveDownloadUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return DownloadPage;

        string value = url.Trim();
        if (Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            return value;

        VerboseLog.Log($"CheckForUpdate: downloadUrl \"{value}\" is not a valid http/https URL - using the download page.");
        return DownloadPage;
    }

    /// <summary>
    /// Deserialized with case-insensitive names, so latestVersion, description and downloadUrl in
    /// the JSON fill these properties.
    /// </summary>
    private sealed class VersionInfo
    {
        public string? LatestVersion { get; set; }
        public string? Description { get; set; }
        public string? DownloadUrl { get; set; }
    }

    internal static async Task CheckForUpdate(IWin32Window? owner = null)
    {
        if (DialogLog.Show(owner, "Check for a newer version of Budgie Backup?", "Check for Updates",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"BudgieBackup-UpdateChecker/{CurrentVersion()}");

            // Current UTC ticks make each request URL unique, which stops caches from serving an
            // old version file.
            string json = await http.GetStringAsync(VersionUrl + "?t=" + DateTime.UtcNow.Ticks);
            VersionInfo? info = JsonSerializer.Deserialize<VersionInfo>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (info == null || string.IsNullOrWhiteSpace(info.LatestVersion))
                throw new InvalidOperationException("version.json is missing \"latestVersion\".");

            // Version.Parse needs two to four numeric parts; "2" or "v2.1" throws and reaches the
            // catch.
            var latest = Version.Parse(info.LatestVersion.Trim());
            var current = CurrentVersion();
            VerboseLog.Log($"CheckForUpdate: current={current}, online={latest}");

            // Comparison is by component, so 1.10 beats 1.9.5.
            if (latest > current)
            {
                string notes = string.IsNullOrWhiteSpace(info.Description) ? "" : "\n\n" + info.Description.Trim();
                string message = $"A newer version is available.\n\nInstalled:\t{current}\nLatest:\t{latest}{notes}\n\nOpen the download page now?";
                if (DialogLog.Show(owner, message, "Update Available",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = ResolveDownloadUrl(info.DownloadUrl),
                        UseShellExecute = true
                    });
                }
            }
            else
            {
                DialogLog.Show(owner, $"You have the latest version ({current}).",
                    "No Update Needed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            // The full exception, with stack trace, goes to the log, while the dialog shows only
            // its message.
            VerboseLog.Log($"CheckForUpdate FAILED: {ex}");
            DialogLog.Show(owner, "Could not check for updates:\n" + ex.Message,
                "Update Check Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
