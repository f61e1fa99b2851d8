using System.Management;

namespace RunBudgieBackupFile;

/// <summary>
/// A Volume Shadow Copy (snapshot) of a volume, used to copy files that are
/// held open by other processes. Created and deleted through the WMI
/// Win32_ShadowCopy provider; the files are then read directly off the
/// shadow device path (\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyN\...).
///
/// Creating shadow copies requires an elevated process.
/// </summary>
public sealed class VssSnapshot : IDisposable
{
    private bool _disposed;

    public string Volume { get; }
    public string ShadowId { get; }
    public string DeviceObject { get; }

    private VssSnapshot(string volume, string shadowId, string deviceObject)
    {
        Volume = volume;
        ShadowId = shadowId;
        DeviceObject = deviceObject;
    }

    /// <summary>
    /// Creates a shadow copy of <paramref name="volumeRoot"/> ("N:" / "N:\").
    /// Throws on failure - callers should treat that as "fall back to reading
    /// the live path".
    /// </summary>
    public static VssSnapshot Create(string volumeRoot)
    {
        if (string.IsNullOrWhiteSpace(volumeRoot))
            throw new ArgumentException("Volume root is empty.", nameof(volumeRoot));

        // "N:" and "N:\" both become "N:\". TranslatePath compares against this exact form.
        var vol = volumeRoot.TrimEnd('\\') + "\\";

        using var copyClass = new ManagementClass(
            new ManagementScope(@"\\.\root\cimv2"), new ManagementPath("Win32_ShadowCopy"), null);

        using var inParams = copyClass.GetMethodParameters("Create");
        inParams["Volume"] = vol;
        inParams["Context"] = "ClientAccessible";

        using var outParams = copyClass.InvokeMethod("Create", inParams, null);
        // Any nonzero code throws before a ShadowID is read.
        uint rc = (uint)outParams["ReturnValue"];
        if (rc != 0)
            throw new System.IO.IOException(
                $"Win32_ShadowCopy.Create for {vol} failed: {DescribeReturnCode(rc)} (code {rc})");

        string id = (string)outParams["ShadowID"];

        // The DeviceObject (\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyN)
        // is read back off the new shadow copy instance.
        using var search = new ManagementObjectSearcher(
            $"SELECT ID, DeviceObject FROM Win32_ShadowCopy WHERE ID = '{EscapeWql(id)}'");
        foreach (ManagementObject mo in search.Get())
        {
            string device = (string)mo["DeviceObject"];
            // Disposed before returning, because the loop exits early on the first match.
            mo.Dispose();
            if (!String.IsNullOrEmpty(device))
                return new VssSnapshot(vol, id, device);
        }

        // Reached only when the shadow copy was created but no matching instance reported a
        // device.
        throw new System.IO.IOException(
            $"Shadow copy {id} of {vol} was created but its DeviceObject could not be found.");
    }

    /// <summary>
    /// The volume a path lives on, in the form Create takes ("N:\"), or the share of a UNC path
    /// (\\server\share); "" when the path has no root.
    /// </summary>
    public static string VolumeOf(string path)
    {
        try { return System.IO.Path.GetPathRoot(path) ?? ""; }
        catch (ArgumentException) { return ""; }
    }

    /// <summary>
    /// Translates a live path to its equivalent inside this snapshot:
    /// N:\Online-Backups\... -> \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyM\Online-Backups\...
    /// </summary>
    public string TranslatePath(string livePath)
    {
        // With Volume "N:\", "N:\Data\" gives DeviceObject + "\Data", and "N:" gives DeviceObject
        // alone.
        var normalizedPath = livePath.TrimEnd('\\') + "\\";
        if (!normalizedPath.StartsWith(Volume, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Path '{livePath}' is not on volume {Volume}.");

        string rest = normalizedPath.Substring(Volume.Length).TrimEnd('\\');
        return rest.Length == 0 ? DeviceObject : DeviceObject + "\\" + rest;
    }

    /// <summary>
    /// True only after the snapshot was deleted without error (or was already
    /// gone). A snapshot that cannot be confirmed deleted should be recorded so
    /// a later leftover sweep can retry.
    /// </summary>
    public bool DeletionConfirmed { get; private set; }

    /// <summary>
    /// Deletes the snapshot. Idempotent: only the FIRST call touches WMI;
    /// later calls (e.g. the `using` scope's Dispose) see the settled result
    /// instead of firing a second delete.
    /// </summary>
    public bool TryDelete()
    {
        // _disposed marks "delete attempted". A failed first attempt is never retried here;
        // DeleteById with ShadowId can retry.
        if (_disposed) return DeletionConfirmed;
        _disposed = true;
        try
        {
            using var search = new ManagementObjectSearcher(
                $"SELECT * FROM Win32_ShadowCopy WHERE ID = '{EscapeWql(ShadowId)}'");
            // No matching instance counts as confirmed, since nothing remains.
            foreach (ManagementObject mo in search.Get())
                using (mo) { mo.Delete(); }

            DeletionConfirmed = true;
            return true;
        }
        catch
        {
            DeletionConfirmed = false;
            return false;
        }
    }

    public void Dispose() => TryDelete();

    /// <summary>
    /// Deletes a shadow copy by ID - for sweeping up snapshots that a previous
    /// run created but could not clean up. Safe to call for a copy that no
    /// longer exists. True only when the copy is verifiably gone.
    /// </summary>
    public static bool DeleteById(string shadowId) => TryDeleteById(shadowId, out _);

    /// <summary>
    /// Deletes a shadow copy by ID and reports HOW it went: true when nothing
    /// remains (deleted now, or already absent), false when the provider
    /// refused or could not be reached - the caller records the ID so the next
    /// run can retry. <paramref name="deleted"/> distinguishes actually removed
    /// from already-gone.
    /// </summary>
    public static bool TryDeleteById(string shadowId, out bool deleted)
    {
        deleted = false;
        try
        {
            using var search = new ManagementObjectSearcher(
                $"SELECT * FROM Win32_ShadowCopy WHERE ID = '{EscapeWql(shadowId)}'");
            foreach (ManagementObject mo in search.Get())
            {
                using (mo) { mo.Delete(); }
                deleted = true;
            }
            // With no match, this still returns true but leaves deleted false.
            return true; // no instance left afterwards
        }
        catch { return false; }
    }

    // Escapes a value for use inside a single-quoted WQL string literal.
    private static string EscapeWql(string value) =>
        (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'");

    private static string DescribeReturnCode(uint rc) => rc switch
    {
        1 => "Access denied (run elevated)",
        2 => "Invalid argument",
        3 => "Specified volume not found",
        4 => "Specified volume not supported (VSS needs a local NTFS/ReFS volume)",
        5 => "Unsupported shadow copy context",
        6 => "Insufficient storage for the shadow copy diff area",
        7 => "Volume is in use",
        8 => "Maximum number of shadow copies reached (delete old ones: vssadmin list shadows)",
        9 => "Another shadow copy operation is already in progress - retry shortly",
        10 => "Shadow copy provider vetoed the operation",
        11 => "Shadow copy provider not registered",
        12 => "Shadow copy provider failure",
        _ => "Unknown error"
    };
}
