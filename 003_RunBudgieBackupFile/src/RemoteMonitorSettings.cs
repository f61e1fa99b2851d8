using System.Globalization;
using Microsoft.Win32;

namespace RunBudgieBackupFile;

/// <summary>
/// The remote monitor's registry side, under HKCU like 001's SyncPhone settings:
///
///   HKEY_CURRENT_USER\Software\Braroren.com\Budgie Backup\RemoteMonitor
///     RemoteMonitorDisabled   REG_DWORD  1 = the tick box was cleared (remembered for every run)
///   ...\RemoteMonitor\CurrentSession
///     Active, Url, Password, Ip, Port, BackupName, Pid, StartedUtc   - while a page is up
///     State, PercentComplete, Headline, StepsDone, StepsTotal, EtaText, UpdatedUtc - the progress
///
/// The session is runtime state for readers outside this program. Every failure is swallowed:
/// the monitor is only a window onto the backup.
/// </summary>
internal static class RemoteMonitorSettings
{
    private const string RegKey = @"Software\Braroren.com\Budgie Backup\RemoteMonitor";
    private const string RegCurKey = RegKey + @"\CurrentSession";
    private const string DisabledValue = "RemoteMonitorDisabled";

    public static bool IsDisabled()
    {
        try
        {
            using var k = RegistryRoot.HKCU.OpenSubKey(RegKey);
            return k?.GetValue(DisabledValue) is int v && v != 0;
        }
        catch { return false; }
    }

    public static void SetDisabled(bool disabled)
    {
        try
        {
            using var k = RegistryRoot.HKCU.CreateSubKey(RegKey);
            k?.SetValue(DisabledValue, disabled ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { }
    }

    public static void PublishSession(string url, string password, string ip, int port, string backupName)
    {
        try
        {
            using var k = RegistryRoot.HKCU.CreateSubKey(RegCurKey);
            if (k == null) return;
            k.SetValue("Active", 1, RegistryValueKind.DWord);
            k.SetValue("Url", url ?? "", RegistryValueKind.String);
            k.SetValue("Password", password ?? "", RegistryValueKind.String);
            k.SetValue("Ip", ip ?? "", RegistryValueKind.String);
            k.SetValue("Port", port, RegistryValueKind.DWord);
            k.SetValue("BackupName", backupName ?? "", RegistryValueKind.String);
            k.SetValue("Pid", Environment.ProcessId, RegistryValueKind.DWord);
            k.SetValue("StartedUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), RegistryValueKind.String);
        }
        catch { }
    }

    public static void PublishProgress(RemoteMonitorSnapshot snapshot)
    {
        if (snapshot == null) return;
        try
        {
            using var k = RegistryRoot.HKCU.CreateSubKey(RegCurKey);
            if (k == null) return;
            k.SetValue("State", snapshot.State ?? "", RegistryValueKind.String);
            k.SetValue("PercentComplete", snapshot.PercentComplete, RegistryValueKind.DWord);
            k.SetValue("Headline", snapshot.Headline ?? "", RegistryValueKind.String);
            k.SetValue("StepsDone", snapshot.StepsDone, RegistryValueKind.DWord);
            k.SetValue("StepsTotal", snapshot.StepsTotal, RegistryValueKind.DWord);
            k.SetValue("EtaText", snapshot.EtaText ?? "", RegistryValueKind.String);
            k.SetValue("UpdatedUtc", snapshot.UpdatedUtc.ToString("o", CultureInfo.InvariantCulture), RegistryValueKind.String);
        }
        catch { }
    }

    /// <summary>The page is gone: Active=0, the address and code wiped, the final state kept.</summary>
    public static void ClearSession(string finalState)
    {
        try
        {
            using var k = RegistryRoot.HKCU.CreateSubKey(RegCurKey);
            if (k == null) return;
            k.SetValue("Active", 0, RegistryValueKind.DWord);
            k.SetValue("Url", "", RegistryValueKind.String);
            k.SetValue("Password", "", RegistryValueKind.String);
            if (!string.IsNullOrEmpty(finalState))
                k.SetValue("State", finalState, RegistryValueKind.String);
        }
        catch { }
    }
}
