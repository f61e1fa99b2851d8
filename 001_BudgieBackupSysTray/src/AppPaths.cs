using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace BudgieBackupSysTray;

/// <summary>
/// Finds the sibling executables and enforces the startup preference.
/// <para/>
/// <b>Sibling-exe rule:</b> the HKCU <c>BudgieBackup...Path</c> value FIRST, then
/// the HKLM App Paths fallback, then a guarded side-by-side path.
/// </summary>
internal static class AppPaths
{
    /// <summary>
    /// This caches results per app until Refresh. File.Exists is re-checked only through
    /// ResolvedApp.IsAvailable, not on a cache hit.
    /// </summary>
    private static readonly Dictionary<BudgieApp, ResolvedApp> Cache = new();
    /// <summary>
    /// All Cache access goes through this lock, because Dictionary is not thread-safe.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Forgets everything found before.</summary>
    public static void Refresh()
    {
        lock (Gate) Cache.Clear();
        VerboseLog.Write("AppPaths cache cleared - registry will be re-read.");
    }

    /// <summary>Resolves one app, using the cache unless it was refreshed.</summary>
    public static ResolvedApp Resolve(BudgieApp app)
    {
        lock (Gate)
        {
            // A "not found" result is cached as well, so a newly installed sibling only appears
            // after Refresh.
            if (Cache.TryGetValue(app, out var hit)) return hit;
            var resolved = ResolveCore(app);
            Cache[app] = resolved;
            return resolved;
        }
    }

    /// <summary>Resolves every app the tray knows about.</summary>
    public static IEnumerable<ResolvedApp> ResolveAll()
    {
        // The order matters: InstallFolder takes the first app that resolves, so Create's folder
        // wins when several resolve.
        yield return Resolve(BudgieApp.Create);
        yield return Resolve(BudgieApp.Run);
        yield return Resolve(BudgieApp.Updater);
        yield return Resolve(BudgieApp.SysTray);
        yield return Resolve(BudgieApp.Sync);
        yield return Resolve(BudgieApp.ScreenSaver);
    }

    private static ResolvedApp ResolveCore(BudgieApp app)
    {
        var (displayName, exeName, valueName) = app switch
        {
            BudgieApp.Create      => ("Create Budgie Backup File",    AppConstants.CreateExe,      AppConstants.ValCreatePath),
            BudgieApp.Run         => ("Run Budgie Backup File",       AppConstants.RunExe,         AppConstants.ValRunPath),
            BudgieApp.Updater     => ("Budgie Backup Updater",        AppConstants.UpdaterExe,     AppConstants.ValUpdaterPath),
            BudgieApp.SysTray     => ("Budgie Backup System Tray",    AppConstants.SysTrayExe,     AppConstants.ValSysTrayPath),
            BudgieApp.Sync        => ("Budgie Backup Sync",           AppConstants.SyncExe,        AppConstants.ValSyncPath),
            BudgieApp.ScreenSaver => ("Budgie Backup Screen Saver",   AppConstants.ScreenSaverScr, AppConstants.ValScreenSaverPath),
            _                     => throw new ArgumentOutOfRangeException(nameof(app)),
        };

        var resolved = new ResolvedApp
        {
            App = app,
            DisplayName = displayName,
            ExeFileName = exeName,
            RegistryValueName = valueName,
        };

        // 1. HKCU value first - per-user, no elevation.
        var hkcu = ReadHkcuString(AppConstants.RegAppKey, valueName);
        // The raw HKCU text is kept even when it fails. GetStartupTarget uses it to explain the
        // fallback.
        resolved.RegistryValue = hkcu;
        if (!string.IsNullOrWhiteSpace(hkcu))
        {
            // Surrounding quotes and whitespace are removed and %VARS% are expanded first, so a
            // quoted or env-based registry path still passes File.Exists.
            var expanded = Expand(hkcu);
            if (File.Exists(expanded))
            {
                resolved.ExePath = expanded;
                resolved.Source = @"HKCU\Software\Braroren.com\Budgie Backup";
                VerboseLog.Write($"Resolved {exeName} from HKCU -> {expanded}");
                return resolved;
            }
            VerboseLog.Write($"HKCU value for {valueName} points at a missing file: {expanded}");
        }
        else
        {
            VerboseLog.Write($"HKCU value {valueName} is absent or empty.");
        }

        // 2. HKLM App Paths, probed in BOTH registry views.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            // Both the 64-bit and 32-bit views are checked, because a 32-bit installer writes to
            // the WOW6432Node view, which a 64-bit process does not see by default.
            var fromAppPaths = ReadAppPathDefault(view, exeName);
            if (string.IsNullOrWhiteSpace(fromAppPaths)) continue;
            var expanded = Expand(fromAppPaths);
            if (File.Exists(expanded))
            {
                resolved.ExePath = expanded;
                resolved.Source = @"HKLM App Paths (" + (view == RegistryView.Registry64 ? "64-bit" : "32-bit") + " view)";
                VerboseLog.Write($"Resolved {exeName} from App Paths -> {expanded}");
                return resolved;
            }
        }

        // The screen saver may sit in the System folder or the Windows folder without any
        // registry pointer, so both are looked for here.
        if (app == BudgieApp.ScreenSaver)
        {
            // The System folder is tried before the Windows folder.
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var candidates = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), exeName),
                Path.Combine(windows, exeName),
            };
            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    resolved.ExePath = candidate;
                    resolved.Source = "Windows folder";
                    VerboseLog.Write($"Resolved {exeName} in the Windows folder -> {candidate}");
                    return resolved;
                }
            }
        }

        // 3. Side-by-side, guarded by File.Exists - NEVER assumed.
        var sideBySide = Path.Combine(AppContext.BaseDirectory, exeName);
        // The tray's own folder is the last resort. AppContext.BaseDirectory ends with a
        // separator, and Path.Combine handles that.
        if (File.Exists(sideBySide))
        {
            resolved.ExePath = sideBySide;
            resolved.Source = "alongside " + AppConstants.SysTrayExe;
            VerboseLog.Write($"Resolved {exeName} side-by-side -> {sideBySide}");
            return resolved;
        }

        if (!string.IsNullOrWhiteSpace(hkcu))
        {
            // ExePath is set to a missing file here, so IsAvailable is still false. Only the text
            // is kept, to be shown.
            resolved.ExePath = Expand(hkcu); // kept so "not found" can show it
            resolved.Source = "HKCU value present but file missing";
        }
        VerboseLog.Write($"Could NOT resolve {exeName}.");
        return resolved;
    }

    /// <summary>
    /// The suite install folder - the folder of the first app that resolves, else the
    /// tray's own folder.
    /// </summary>
    public static string InstallFolder
    {
        get
        {
            foreach (var app in ResolveAll())
            {
                var folder = app.InstallFolder;
                // The directory is re-checked because the resolved exe's folder could have been
                // removed since it was cached.
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) return folder;
            }
            // BaseDirectory's trailing separator is trimmed, for example "C:\App\" becomes
            // "C:\App", to match GetDirectoryName's form.
            return AppContext.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        }
    }

    private static string? ReadHkcuString(string subKey, string valueName)
    {
        try
        {
            using var key = RegistryRoot.HKCU.OpenSubKey(subKey);
            // The "as string" cast means a non-string value, such as a DWORD, reads as absent
            // rather than throwing.
            return key?.GetValue(valueName) as string;
        }
        catch (Exception ex)
        {
            VerboseLog.Error($"ReadHkcuString({subKey}, {valueName})", ex);
            return null;
        }
    }

    private static string? ReadAppPathDefault(RegistryView view, string exeFileName)
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = hklm.OpenSubKey(AppConstants.AppPathsKey + @"\" + exeFileName);
            return key?.GetValue(string.Empty) as string; // registry "" = the (Default) value
        }
        catch (Exception ex)
        {
            VerboseLog.Error($"ReadAppPathDefault({view}, {exeFileName})", ex);
            return null;
        }
    }

    private static string Expand(string raw) =>
        Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"'));

    // =====================================================================
    // Startup
    // =====================================================================

    /// <summary>
    /// The exe path to register for start-on-startup, plus a note of HOW it was chosen so
    /// the verbose log can show it. Falls back to the running executable's own location
    /// when the registered path is unusable.
    /// </summary>
    public static (string? Path, string Source) GetStartupTarget()
    {
        var sysTray = Resolve(BudgieApp.SysTray);
        // IsAvailable re-checks File.Exists, so a cached path to an exe that has since been
        // deleted falls through to the running process.
        if (sysTray.IsAvailable) return (sysTray.ExePath, sysTray.Source);

        VerboseLog.Write(!string.IsNullOrWhiteSpace(sysTray.RegistryValue)
            ? $"GetStartupTarget: {AppConstants.ValSysTrayPath} = '{sysTray.RegistryValue}' " +
              "but that file does not exist - falling back to the running executable."
            : $"GetStartupTarget: {AppConstants.ValSysTrayPath} is not set - falling back to the running executable.");

        var running = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(running))
            return (running, "this running executable (registry path unusable)");

        return (null, "unknown - Environment.ProcessPath is null");
    }

    /// <summary>
    /// The exact command string that will be written to the HKCU Run value, or null when
    /// no usable path can be found.
    /// </summary>
    public static string? BuildRunCommand()
    {
        var (path, _) = GetStartupTarget();
        // The path is quoted so that spaces in it survive. For example, "C:\Program
        // Files\X\BudgieBackupSysTray.exe" /silent.
        return string.IsNullOrWhiteSpace(path) ? null : "\"" + path + "\" " + AppConstants.ArgSilent;
    }

    /// <summary>The full HKCU Run command, or null when absent.</summary>
    public static string? GetRunCommand()
    {
        try
        {
            using var key = RegistryRoot.HKCU.OpenSubKey(AppConstants.RunKey);
            return key?.GetValue(AppConstants.RunValueName) as string;
        }
        catch (Exception ex)
        {
            VerboseLog.Error("GetRunCommand", ex);
            return null;
        }
    }

    /// <summary>
    /// Whether start-on-startup is enabled. The presence of the HKCU Run value is the truth.
    /// </summary>
    public static bool IsRunAtStartupEnabled() => !string.IsNullOrWhiteSpace(GetRunCommand());

    /// <summary>
    /// The USER'S INTENT, read from its own registry value - independent of whether the
    /// Run value currently exists (see <see cref="AppConstants"/>'s
    /// <c>ValStartOnStartup</c>).
    /// </summary>
    public static bool? GetStartupPreference()
    {
        try
        {
            using var key = RegistryRoot.HKCU.OpenSubKey(AppConstants.RegSettingsKey);
            var raw = key?.GetValue(AppConstants.ValStartOnStartup);
            if (raw is null) return null;
            // A REG_DWORD comes back as int. Any value other than zero counts as enabled.
            if (raw is int i) return i != 0;
            if (raw is string s)
            {
                var t = s.Trim();
                // bool.TryParse ignores case, so "true" and "FALSE" are accepted too.
                if (bool.TryParse(t, out var b)) return b;          // "True" / "False"
                if (t == "1" || t.Equals("yes", StringComparison.OrdinalIgnoreCase)) return true;
                if (t == "0" || t.Equals("no", StringComparison.OrdinalIgnoreCase)) return false;
                VerboseLog.Write($"Unrecognised {AppConstants.ValStartOnStartup} value: '{s}'");
                // Unreadable text counts as "no record". Reconcile then reseeds it from the Run
                // value.
                return null;
            }
            VerboseLog.Write($"Unexpected {AppConstants.ValStartOnStartup} type: {raw.GetType().Name}");
            return null;
        }
        catch (Exception ex)
        {
            VerboseLog.Error("GetStartupPreference", ex);
            return null;
        }
    }

    /// <summary>
    /// Records the user's intent as the word "True"/"False".
    /// </summary>
    private static bool WriteStartupPreference(bool enabled)
    {
        try
        {
            using var key = RegistryRoot.HKCU.CreateSubKey(AppConstants.RegSettingsKey, writable: true);
            if (key is null) return false;
            // The value is always written as REG_SZ "True"/"False", whatever type was read before,
            // so old DWORD or text values get normalised.
            key.SetValue(AppConstants.ValStartOnStartup, enabled ? "True" : "False", RegistryValueKind.String);
            return true;
        }
        catch (Exception ex)
        {
            VerboseLog.Error($"WriteStartupPreference({enabled})", ex);
            return false;
        }
    }

    /// <summary>Writes or removes the HKCU Run value. Per-user, needs no UAC elevation.</summary>
    private static bool WriteRunKey(bool enabled)
    {
        try
        {
            // CreateSubKey opens the key if it exists and creates it otherwise, so a missing Run
            // key does not fail the write.
            using var key = RegistryRoot.HKCU.CreateSubKey(AppConstants.RunKey, writable: true);
            if (key is null) return false;

            if (enabled)
            {
                var (path, source) = GetStartupTarget();
                if (string.IsNullOrWhiteSpace(path))
                {
                    VerboseLog.Write("WriteRunKey: no usable " + AppConstants.SysTrayExe + " path - cannot register.");
                    return false;
                }
                // This must build the same string as BuildRunCommand. ReconcileStartupState
                // compares the two, and any difference makes it rewrite the value at every start.
                var cmd = "\"" + path + "\" " + AppConstants.ArgSilent;
                key.SetValue(AppConstants.RunValueName, cmd, RegistryValueKind.String);
                VerboseLog.Write($"Run key SET -> {cmd}   (path source: {source})");
            }
            else
            {
                // throwOnMissingValue:false keeps this a no-op (not an exception) when the
                // value is already absent.
                key.DeleteValue(AppConstants.RunValueName, throwOnMissingValue: false);
                VerboseLog.Write("Run key REMOVED.");
            }
            return true;
        }
        catch (Exception ex)
        {
            VerboseLog.Error($"WriteRunKey({enabled})", ex);
            return false;
        }
    }

    /// <summary>Turns start-on-startup on or off, keeping the preference and the Run value in step.</summary>
    public static bool SetRunAtStartup(bool enabled)
    {
        // Both writes are attempted even when the first one fails, so the preference still records
        // the intent. The result is true only when both succeed.
        var runOk = WriteRunKey(enabled);
        var prefOk = WriteStartupPreference(enabled);
        VerboseLog.Write($"SetRunAtStartup({enabled}): Run key {(runOk ? "ok" : "FAILED")}, {AppConstants.ValStartOnStartup} {(prefOk ? "ok" : "FAILED")}");
        return runOk && prefOk;
    }

    /// <summary>
    /// Runs once at startup to keep the preference and the Run value in step.
    /// </summary>
    public static void ReconcileStartupState()
    {
        try
        {
            var pref = GetStartupPreference();
            var runValue = GetRunCommand();
            var hasRecord = pref.HasValue;
            var hasValue = !string.IsNullOrWhiteSpace(runValue);

            // A missing record, or one that could not be parsed, is seeded from the Run value. A
            // Run entry added by hand is therefore adopted rather than removed.
            if (!hasRecord)
            {
                // No recorded intent: the Run value is the best evidence there is, so seed
                // the preference from it.
                WriteStartupPreference(hasValue);
                VerboseLog.Write($"Startup: no preference recorded - seeded {AppConstants.ValStartOnStartup}={hasValue}.");
                return;
            }

            // The preference wins over the Run value. For example, a Run entry removed by another
            // tool is restored at the next start.
            if (pref!.Value && !hasValue)
            {
                VerboseLog.Write("Startup: preference is True but the Run value is missing - restoring it.");
                WriteRunKey(true);
                return;
            }

            if (!pref.Value && hasValue)
            {
                VerboseLog.Write("Startup: preference is False but a Run value exists - removing it.");
                WriteRunKey(false);
                return;
            }

            // Both agree. Still rewrite the Run value when the executable has moved since
            // it was registered, so it never points at a stale install.
            if (pref.Value && hasValue)
            {
                var expected = BuildRunCommand();
                // The comparison ignores case and surrounding whitespace, because Windows paths
                // are case-insensitive. A change in the exe path counts as stale.
                if (expected is not null && !string.Equals(runValue!.Trim(), expected, StringComparison.OrdinalIgnoreCase))
                {
                    VerboseLog.Write("Startup: Run value is stale.\r\n  was: " + runValue + "\r\n  now: " + expected);
                    WriteRunKey(true);
                    return;
                }
            }

            VerboseLog.Write($"Startup: Run key and {AppConstants.ValStartOnStartup} agree ({pref.Value}).");
        }
        catch (Exception ex)
        {
            VerboseLog.Error("ReconcileStartupState", ex);
        }
    }
}

/// <summary>
/// One resolved sibling executable.
/// </summary>
internal sealed class ResolvedApp
{
    public required BudgieApp App { get; init; }
    public required string DisplayName { get; init; }
    public required string ExeFileName { get; init; }
    public required string RegistryValueName { get; init; }

    /// <summary>Full path to the exe, or null when it could not be found.</summary>
    public string? ExePath { get; set; }

    /// <summary>Raw value read from HKCU, kept even when it pointed at a missing file.</summary>
    public string? RegistryValue { get; set; }

    /// <summary>Where the path came from, for verbose logging.</summary>
    public string Source { get; set; } = "not found";

    /// <summary>
    /// This is checked live against the disk every time, so it can change after the app has been
    /// cached.
    /// </summary>
    public bool IsAvailable => !string.IsNullOrWhiteSpace(ExePath) && File.Exists(ExePath);

    /// <summary>
    /// The install folder that owns this exe - the directory of the resolved path, or null when
    /// the app could not be found.
    /// </summary>
    public string? InstallFolder => IsAvailable ? Path.GetDirectoryName(ExePath!) : null;

    /// <summary>
    /// The process name: the exe file name without its extension.
    /// </summary>
    public string ProcessName => Path.GetFileNameWithoutExtension(ExeFileName);
}
