using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace BudgieBackupSysTray;

/// <summary>
/// Polls the public status page for Budgie Backup and turns the result into a
/// colour for the tray icon and the status dot beside the Status menu item.
///
/// The page is served by Instatus over a plain JSON API: <c>summary.json</c>
/// carries the overall <c>page.status</c> plus any currently active incidents -
/// which is all this class reads.
///
/// There is no prior state to keep on failure: "we could not find out" IS the
/// new state, so an unreachable page resolves to
/// <see cref="ServerStatusKind.Unknown"/>, which renders a neutral grey.
/// </summary>
/// <remarks>
/// Owns the <c>AutoCheckServerStatus</c> setting (default ON when never written).
/// </remarks>
internal static class ServerStatus
{
    /// <summary>One shared client with an explicit timeout.</summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>Guards <see cref="_current"/> and <see cref="_timer"/>.</summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Case-insensitive on the way in so a future casing change on the other side
    /// still parses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The Instatus <c>page.status</c> values that map directly to a colour.
    /// <c>HASISSUES</c> is deliberately absent: it means "an incident is active",
    /// and the real colour is the impact of the incident riding alongside it.
    /// </summary>
    private static readonly Dictionary<string, ServerStatusKind> PageStatusMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["UP"] = ServerStatusKind.Operational,
        ["UNDERMAINTENANCE"] = ServerStatusKind.Maintenance
    };

    /// <summary>
    /// Incident impact read when <c>page.status = HASISSUES</c>, WORST FIRST, and
    /// the colour each one means. Order is a contract: if a page reports several
    /// simultaneous incidents we show the worst one, and an unrecognised impact
    /// never outranks a recognised one.
    /// </summary>
    private static readonly (string Impact, ServerStatusKind Kind)[] ImpactRankingWorstFirst =
    {
        ("MAJOROUTAGE", ServerStatusKind.MajorOutage),
        ("PARTIALOUTAGE", ServerStatusKind.PartialOutage),
        ("DEGRADEDPERFORMANCE", ServerStatusKind.DegradedPerformance),
        ("UNDERMAINTENANCE", ServerStatusKind.Maintenance)
    };

    /// <summary>The most recent result, or the unchecked <see cref="ServerStatusKind.Unknown"/> before the first check.</summary>
    private static ServerStatusResult _current = ServerStatusResult.NotCheckedYet();

    /// <summary>
    /// Snapshot of the most recent result. Lets a surface that subscribed only
    /// after the first check show the current colour at once rather than
    /// waiting out a refresh interval.
    /// </summary>
    public static ServerStatusResult Current
    {
        get
        {
            // Reading under Gate pairs with Publish, so callers see either the old result or the
            // new one, never a torn read of the field.
            lock (Gate)
            {
                return _current;
            }
        }
    }

    /// <summary>
    /// Raised once per completed check. Subscribers marshal to the UI thread
    /// themselves.
    /// </summary>
    public static event Action<ServerStatusResult>? Changed;

    /// <summary>Background poll timer.</summary>
    private static System.Threading.Timer? _timer;

    /// <summary>Interlocked guard so a slow check cannot overlap the next one.</summary>
    private static int _busy;

    /// <summary>Human-readable caption for a colour kind.</summary>
    public static string CaptionFor(ServerStatusKind kind) => kind switch
    {
        ServerStatusKind.Operational => "Operational",
        ServerStatusKind.DegradedPerformance => "Degraded performance",
        ServerStatusKind.PartialOutage => "Partial outage",
        ServerStatusKind.MajorOutage => "Major outage",
        ServerStatusKind.Maintenance => "Maintenance",
        _ => "Unknown"
    };

    /// <summary>
    /// Semantic traffic-light colours: green operational, yellow degraded,
    /// orange partial outage, red major outage, DARK BLUE planned maintenance,
    /// neutral grey otherwise.
    /// </summary>
    public static Color ColourFor(ServerStatusKind kind) => kind switch
    {
        ServerStatusKind.Operational => Color.FromArgb(0x00, 0xB0, 0x93),
        ServerStatusKind.DegradedPerformance => Color.FromArgb(0xEC, 0xC9, 0x4B),
        ServerStatusKind.PartialOutage => Color.FromArgb(0xFF, 0x8C, 0x00),
        ServerStatusKind.MajorOutage => Color.FromArgb(0xE6, 0x00, 0x28),
        ServerStatusKind.Maintenance => Color.FromArgb(0x00, 0x49, 0x68),
        _ => Color.FromArgb(0x9A, 0x9A, 0x9A)
    };

    /// <summary>
    /// Whether the Help menu's server-status auto-check is ON. Default ON when
    /// the setting has never been written.
    /// </summary>
    public static bool IsAutoCheckEnabled()
    {
        try
        {
            using RegistryKey? ourKey = RegistryRoot.HKCU.OpenSubKey("Software\\Braroren.com\\Budgie Backup\\Settings");
            object? raw = ourKey?.GetValue("AutoCheckServerStatus");
            // null covers both a missing key and a missing value, and both mean the default ON.
            if (raw == null)
            {
                return true;
            }
            switch (raw)
            {
                // A DWord value comes back as int, and any nonzero value counts as ON.
                case int intSetting:
                    return intSetting != 0;
                case string stringSetting:
                {
                    string text = stringSetting.Trim();
                    // Typed string forms are accepted too. bool.TryParse below covers "true" and
                    // "false" in any letter case.
                    if (text == "1" || text.Equals("yes", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    if (text == "0" || text.Equals("no", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    if (bool.TryParse(text, out bool parsed))
                    {
                        return parsed;
                    }
                    // Any other string falls back to ON, the same as the default.
                    VerboseLog.Write(
                        $"Unrecognised AutoCheckServerStatus value: '{stringSetting}' " +
                        $"- assuming {true}.");
                    return true;
                }
                default:
                    VerboseLog.Write(
                        $"Unexpected AutoCheckServerStatus type: " +
                        $"{raw.GetType().Name} - assuming {true}.");
                    return true;
            }
        }
        catch (Exception ex)
        {
            VerboseLog.Error("IsAutoCheckEnabled", ex);
            // Any registry failure also resolves to ON, matching the unset default.
            return true;
        }
    }

    /// <summary>
    /// Persists <c>AutoCheckServerStatus</c>, then applies it to the poller.
    /// Failures are logged and the previous setting is left unchanged.
    /// </summary>
    /// <param name="enabled">True to allow background polling; false to stop it.</param>
    /// <returns>True when the registry value was written.</returns>
    public static bool SetAutoCheckEnabled(bool enabled)
    {
        bool ok;
        try
        {
            using RegistryKey? ourKey = RegistryRoot.HKCU.CreateSubKey(
                "Software\\Braroren.com\\Budgie Backup\\Settings",
                writable: true);
            // CreateSubKey can return null without throwing, so this path reports failure without
            // an exception.
            if (ourKey == null)
            {
                VerboseLog.Write(
                    "SetAutoCheckEnabled: could not open HKCU\\Software\\Braroren.com\\Budgie Backup\\Settings for writing.");
                ok = false;
            }
            else
            {
                ourKey.SetValue(
                    "AutoCheckServerStatus",
                    enabled ? 1 : 0,
                    RegistryValueKind.DWord);
                VerboseLog.Write(
                    $"AutoCheckServerStatus = {(enabled ? 1 : 0)}");
                ok = true;
            }
        }
        catch (Exception ex)
        {
            VerboseLog.Error($"SetAutoCheckEnabled({enabled})", ex);
            ok = false;
        }

        // The poller follows the requested state even when the registry write failed. It then runs
        // that way for this session while the stored value keeps its previous setting.
        ApplyPollingState(enabled, "user toggled Auto-check");
        return ok;
    }

    /// <summary>
    /// Persists the default ON value when <c>AutoCheckServerStatus</c> is absent,
    /// so a registry export shows the real state. An existing value, whatever it
    /// is, is left untouched.
    /// </summary>
    private static void SeedAutoCheckIfMissing()
    {
        try
        {
            using RegistryKey? ourKey = RegistryRoot.HKCU.OpenSubKey("Software\\Braroren.com\\Budgie Backup\\Settings");
            // Any existing value counts as set, even one IsAutoCheckEnabled cannot read, so a
            // user's entry is never overwritten.
            if (ourKey?.GetValue("AutoCheckServerStatus") != null)
            {
                return;
            }

            using RegistryKey? writeKey = RegistryRoot.HKCU.CreateSubKey("Software\\Braroren.com\\Budgie Backup\\Settings", writable: true);
            // If the key cannot be created, writeKey is null, nothing is written, and the log line
            // below still runs.
            writeKey?.SetValue(
                "AutoCheckServerStatus",
                1,
                RegistryValueKind.DWord);
            VerboseLog.Write(
                $"AutoCheckServerStatus was not set - seeded to {1}.");
        }
        catch (Exception ex)
        {
            VerboseLog.Error("SeedAutoCheckIfMissing", ex);
        }
    }

    /// <summary>Enable or disable the background check loop.</summary>
    /// <param name="enabled">True to start background checks; false to stop the timer.</param>
    /// <param name="reason">Logged so startup can be told apart from a toggle.</param>
    private static void ApplyPollingState(bool enabled, string reason)
    {
        lock (Gate)
        {
            // The old timer is disposed first so that turning auto-check on twice never leaves two
            // timers firing. This runs under Gate, so Rearm cannot Change a timer while it is
            // being replaced.
            _timer?.Dispose();
            _timer = null;

            if (!enabled)
            {
                VerboseLog.Write(
                    $"Server status auto-check is OFF ({reason}) - no background polling.");
                return;
            }

            // One-shot timer: it fires now, and each completed check re-arms it
            // for the next interval. A check still running when another one is
            // due is skipped rather than queued.
            VerboseLog.Write(
                $"Server status auto-check is ON ({reason}) - first check now, " +
                $"then every {AppConstants.ServerStatusPollInterval.TotalMinutes:0} minutes.");
            // A zero due time fires the first check at once. The infinite period makes the timer
            // one-shot, so every later tick comes only from Rearm.
            _timer = new System.Threading.Timer(
                OnTimerTick,
                state: null,
                dueTime: TimeSpan.Zero,
                period: Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Seeds the auto-check setting if it is missing and applies it to the poller.
    /// </summary>
    public static void Start()
    {
        SeedAutoCheckIfMissing();
        ApplyPollingState(IsAutoCheckEnabled(), "startup");
    }

    /// <summary>
    /// Stops the background poll timer.
    /// </summary>
    public static void Stop()
    {
        lock (Gate)
        {
            _timer?.Dispose();
            _timer = null;
        }

        VerboseLog.Write("Server status polling stopped.");
    }

    /// <summary>Fires from the <see cref="Timer"/> on a thread-pool thread.</summary>
    private static void OnTimerTick(object? state) => _ = RunCheckAsync(reason: "scheduled poll", rearm: true);

    /// <summary>
    /// Manual re-check - also when the Help menu's auto-check is OFF, so the
    /// status dialog can still poll once on demand and update its dot. Does not
    /// re-arm background polling.
    /// </summary>
    public static void RequestCheck(string reason) => _ = RunCheckAsync(reason, rearm: false);

    /// <summary>
    /// Runs one check (skipped when one is already running) and publishes the
    /// result.
    ///
    /// <paramref name="rearm"/>: background ticks schedule the next one;
    /// a manual re-check passes false.
    /// </summary>
    private static async Task RunCheckAsync(string reason, bool rearm)
    {
        // CompareExchange sets _busy to 1 only when it was 0, so a nonzero return means another
        // check holds the flag. A skipped scheduled tick must still re-arm: the timer is one-shot,
        // so returning without Rearm would end background polling for good.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            VerboseLog.Log(
                $"Server status check ({reason}) skipped - one is already running.",
                VerboseLog.LogLevel.Low);
            if (rearm)
            {
                Rearm();
            }
            return;
        }

        try
        {
            Publish(await CheckAsync(reason).ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            VerboseLog.Error($"RunCheckAsync({reason})", ex);
            // An unexpected failure is still published as Unknown, so every surface turns grey
            // instead of keeping a stale colour.
            Publish(new ServerStatusResult
            {
                Kind = ServerStatusKind.Unknown,
                CheckedAt = DateTime.Now,
                Detail = $"Check failed: {ex.GetType().Name}: {ex.Message}"
            });
        }
        finally
        {
            // The flag is cleared before Rearm so that a tick scheduled by this run never finds it
            // still set by this same run.
            Interlocked.Exchange(ref _busy, 0);
            if (rearm)
            {
                // Re-arming in finally keeps the one-shot timer going even after a failed check.
                // Manual checks pass rearm false, so they never move or restart the background
                // schedule.
                Rearm();
            }
        }
    }

    /// <summary>
    /// Schedules the next background check after <see cref="AppConstants.ServerStatusPollInterval"/>.
    /// </summary>
    private static void Rearm()
    {
        try
        {
            // Taking Gate here orders this call against ApplyPollingState and Stop replacing or
            // disposing the timer.
            lock (Gate)
            {
                // Timer may be null (auto-check OFF) or disposed (shutdown).
                _timer?.Change(
                    AppConstants.ServerStatusPollInterval,
                    Timeout.InfiniteTimeSpan);
            }
        }
        catch (ObjectDisposedException)
        {
            // Stop() won the race — timer already disposed; normal at app exit.
        }
        catch (Exception ex)
        {
            VerboseLog.Error(
                "ServerStatus.Rearm",
                ex);
        }
    }

    /// <summary>Stores the result, logs the change and notifies subscribers.</summary>
    private static void Publish(ServerStatusResult result)
    {
        ServerStatusKind previous;
        lock (Gate)
        {
            // The previous kind is read and replaced under the same lock, so the "was" text in the
            // log names exactly the value that this result overwrote.
            previous = _current.Kind;
            _current = result;
        }

        VerboseLog.Write(
            "Server status: " + result.Caption +
            (previous == result.Kind ? " (unchanged)" : " (was " + CaptionFor(previous) + ")") +
            " - " + result.Detail);
        try
        {
            // Subscribers are invoked outside the lock, so a handler that waits on another thread
            // reading Current cannot deadlock. If one subscriber throws, the rest of the
            // invocation list is not called, but the exception never reaches the timer thread.
            Changed?.Invoke(result);
        }
        catch (Exception ex)
        {
            VerboseLog.Error("ServerStatus.Changed subscriber", ex);
        }
    }

    /// <summary>Builds the shared client with its timeout and request headers.</summary>
    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = AppConstants.ServerStatusTimeout };
        // A header failure is only logged. The client is still returned with its timeout set, so
        // checks keep working without those headers.
        try
        {
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                $"BudgieBackupSysTray/{AppConstants.Version} " +
                $"(+{UpdateLocations.LocationManualFallback})");
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            // no-cache asks any cache along the way for a fresh summary rather than a stored copy.
            client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        }
        catch (Exception ex)
        {
            VerboseLog.Error("ServerStatus.CreateClient (headers)", ex);
        }
        return client;
    }

    /// <summary>One entry in the summary payload's <c>activeIncidents</c> array.</summary>
    private sealed class SummaryIncident
    {
        public string? Impact { get; set; }
    }

    /// <summary>The <c>page</c> object - only <c>status</c> is read from it.</summary>
    private sealed class SummaryPage
    {
        public string? Status { get; set; }
    }

    /// <summary>
    /// The summary payload. Only what the map and the incident ranking consume
    /// is read; the rest of the payload is ignored.
    /// </summary>
    private sealed class SummaryPayload
    {
        public SummaryPage? Page { get; set; }
        public List<SummaryIncident>? ActiveIncidents { get; set; }
    }

    /// <summary>
    /// Downloads <c>summary.json</c> and parses it into a result.
    ///
    /// No retry on failure: the next poll is the retry. An unreachable status
    /// page resolves to neutral grey rather than to a stale colour.
    /// </summary>
    private static async Task<ServerStatusResult> CheckAsync(string reason)
    {
        VerboseLog.Log(
            $"Server status check starting ({reason}).",
            VerboseLog.LogLevel.Low);

        if (!IsNetworkAvailable())
        {
            return new ServerStatusResult
            {
                Kind = ServerStatusKind.Unknown,
                CheckedAt = DateTime.Now,
                Detail = "No network connection - the status summary was not contacted."
            };
        }

        string body;
        string statusUrl = UpdateLocations.Resolve("LocationStatusJSON", AppConstants.StatusSummaryJsonUrl);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, statusUrl);
            using HttpResponseMessage response =
                await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
            // A non-success status returns Unknown without reading the body at all.
            if (!response.IsSuccessStatusCode)
            {
                return new ServerStatusResult
                {
                    Kind = ServerStatusKind.Unknown,
                    CheckedAt = DateTime.Now,
                    Detail = $"{statusUrl} returned " +
                        $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}."
                };
            }
            body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            return new ServerStatusResult
            {
                Kind = ServerStatusKind.Unknown,
                CheckedAt = DateTime.Now,
                Detail = $"Timed out after {AppConstants.ServerStatusTimeout.TotalSeconds:0} seconds."
            };
        }
        catch (HttpRequestException ex)
        {
            return new ServerStatusResult
            {
                Kind = ServerStatusKind.Unknown,
                CheckedAt = DateTime.Now,
                Detail = $"Could not reach {statusUrl}: {ex.Message}"
            };
        }
        catch (Exception ex)
        {
            VerboseLog.Error("ServerStatus.CheckAsync (fetch)", ex);
            return new ServerStatusResult
            {
                Kind = ServerStatusKind.Unknown,
                CheckedAt = DateTime.Now,
                Detail = $"{ex.GetType().Name}: {ex.Message}"
            };
        }

        // A whitespace-only body is rejected here so that it gets its own detail text. Parse
        // guards against the same case for direct callers.
        if (string.IsNullOrWhiteSpace(body))
        {
            return new ServerStatusResult
            {
                Kind = ServerStatusKind.Unknown,
                CheckedAt = DateTime.Now,
                Detail = "The status summary returned an empty body."
            };
        }

        VerboseLog.Log(
            $"Status summary downloaded: {body.Length:N0} characters.",
            VerboseLog.LogLevel.Medium);

        (ServerStatusKind kind, string detail) = Parse(body);
        return new ServerStatusResult
        {
            Kind = kind,
            CheckedAt = DateTime.Now,
            Detail = detail
        };
    }

    /// <summary>
    /// Cheap pre-flight; avoids a pointless timeout wait on obviously-offline
    /// machines. Not a guarantee - the HTTP timeout still bounds the check.
    /// </summary>
    private static bool IsNetworkAvailable()
    {
        try
        {
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                return true;
            }
            VerboseLog.Write("Server status: NetworkInterface.GetIsNetworkAvailable() is false - skipping the check.");
            return false;
        }
        catch (Exception ex)
        {
            VerboseLog.Error("IsNetworkAvailable", ex);
            // If the probe itself throws, the machine is treated as online and the HTTP timeout
            // still bounds the check.
            return true;
        }
    }

    /// <summary>
    /// Parses an Instatus <c>summary.json</c> body into a colour kind.
    ///
    /// <c>UP</c> and <c>UNDERMAINTENANCE</c> map directly; for <c>HASISSUES</c>
    /// the colour comes from the worst active incident's <c>impact</c>. Any other
    /// value resolves to <see cref="ServerStatusKind.Unknown"/> with its raw
    /// value in the detail text.
    /// </summary>
    public static (ServerStatusKind Kind, string Detail) Parse(string json)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return (ServerStatusKind.Unknown, "The status summary was empty.");
            }

            SummaryPayload? payload;
            try
            {
                payload = JsonSerializer.Deserialize<SummaryPayload>(json, JsonOptions);
            }
            catch (JsonException badJson)
            {
                // Only the first 200 characters of a malformed body are logged, which keeps a
                // large error page out of the log.
                VerboseLog.Log(
                    $"Status parse: malformed JSON ({badJson.Message}). Body was: \"{Truncate(json, 200)}\"",
                    VerboseLog.LogLevel.Low);
                return (ServerStatusKind.Unknown, "The status summary was not valid JSON: " + badJson.Message);
            }

            // Trimming lets " UP " still hit the map, whose lookup also ignores case.
            string? pageStatus = payload?.Page?.Status?.Trim();
            if (string.IsNullOrEmpty(pageStatus))
            {
                return (ServerStatusKind.Unknown, "The status summary had no page.status field.");
            }

            if (PageStatusMap.TryGetValue(pageStatus, out ServerStatusKind mapped))
            {
                return (mapped, "page.status = " + pageStatus + ".");
            }

            // HASISSUES is checked after the map lookup, because it is kept out of PageStatusMap
            // on purpose.
            if (string.Equals(pageStatus, "HASISSUES", StringComparison.OrdinalIgnoreCase))
            {
                // The colour comes from the incidents, not from the word "issues".
                // Rank ALL active incidents rather than reading the first: worst
                // recognised impact wins; if none is recognised, fall back to Unknown.
                (ServerStatusKind Kind, string Impact)? worst = WorstActiveIncidentKind(payload!.ActiveIncidents);
                if (worst.HasValue)
                {
                    return (worst.Value.Kind,
                        "page.status = HASISSUES; worst active incident impact = " + worst.Value.Impact + ".");
                }
                return (ServerStatusKind.Unknown, "page.status = HASISSUES, but no active incident details were given.");
            }

            VerboseLog.Log(
                "Status parse: unrecognised page.status \"" + pageStatus + "\".",
                VerboseLog.LogLevel.Low);
            return (ServerStatusKind.Unknown,
                "Unrecognised status reported by the page: \"" + pageStatus + "\".");
        }
        catch (Exception ex)
        {
            // Any other failure while parsing still yields Unknown with a reason, so Parse never
            // throws to its caller.
            VerboseLog.Error("ServerStatus.Parse", ex);
            return (ServerStatusKind.Unknown, "Could not parse the status summary: " + ex.Message);
        }
    }

    /// <summary>
    /// Chooses the colour for the WORST RECOGNISED impact among the currently
    /// active incidents, or null if none of them has a recognised impact.
    /// </summary>
    private static (ServerStatusKind Kind, string Impact)? WorstActiveIncidentKind(
        List<SummaryIncident>? incidents)
    {
        // A null or empty incident list yields null, which the caller reports as Unknown.
        if (incidents == null || incidents.Count == 0)
        {
            return null;
        }
        // The outer loop walks the ranking and the inner loop walks the incidents, so the first
        // match is the worst rank present, whatever order the incidents arrive in. For example,
        // incidents [DEGRADEDPERFORMANCE, MAJOROUTAGE] give MajorOutage. An impact that is not in
        // the ranking never matches, so it cannot outrank a recognised one.
        foreach ((string impact, ServerStatusKind kind) in ImpactRankingWorstFirst)
        {
            foreach (SummaryIncident incident in incidents)
            {
                // A null impact compares unequal to every entry and is skipped. Padding and letter
                // case are ignored.
                if (string.Equals(incident.Impact?.Trim(), impact, StringComparison.OrdinalIgnoreCase))
                {
                    return (kind, impact);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Shortens large API bodies before embedding them in logs.
    /// </summary>
    /// <param name="value">Raw string value.</param>
    /// <param name="max">Maximum allowed length.</param>
    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..max] + "...";
}
