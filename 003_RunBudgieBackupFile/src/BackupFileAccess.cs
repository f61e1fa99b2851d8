using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RunBudgieBackupFile;

/// <summary>
/// SeBackupPrivilege for this process, so files whose ACL would refuse even an administrator can
/// still be read (with backup semantics).
/// </summary>
internal static class BackupFileAccess
{
    /// <summary>
    /// True only after AdjustTokenPrivileges succeeded and reported no error.
    /// </summary>
    public static bool PrivilegeEnabled { get; private set; }

    /// <summary>What the last attempt said, for the logs and the startup check.</summary>
    public static string EnableResult { get; private set; } = "not attempted";

    /// <summary>
    /// Never throws. Any failure leaves PrivilegeEnabled false and its text in EnableResult.
    /// </summary>
    public static bool EnableBackupPrivilege()
    {
        try
        {
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out IntPtr token))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The token handle is closed whether or not the adjustment worked.
            try
            {
                if (!LookupPrivilegeValue(null, "SeBackupPrivilege", out long luid))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
                // No previous state is requested, so the buffer length is 0 and both out pointers
                // are zero.
                bool ok = AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                // Read straight after the call, before any other call can overwrite the last
                // error.
                int err = Marshal.GetLastWin32Error();
                // AdjustTokenPrivileges succeeds with ERROR_NOT_ALL_ASSIGNED when the token lacks it.
                PrivilegeEnabled = ok && err == 0;
                EnableResult = PrivilegeEnabled ? "enabled"
                    : err == ERROR_NOT_ALL_ASSIGNED ? "the account does not hold SeBackupPrivilege - run as administrator"
                    : new Win32Exception(err).Message;
            }
            finally { CloseHandle(token); }
        }
        catch (Exception ex)
        {
            PrivilegeEnabled = false;
            EnableResult = ex.Message;
        }
        return PrivilegeEnabled;
    }

    private const uint TOKEN_ADJUST_PRIVILEGES = 0x20, TOKEN_QUERY = 0x8, SE_PRIVILEGE_ENABLED = 0x2;
    private const int ERROR_NOT_ALL_ASSIGNED = 1300;

    /// <summary>
    /// Pack = 4 puts Luid at offset 4, as in the native layout where a LUID is two DWORDs; default
    /// packing would align the long to 8 and shift Luid and Attributes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES newState,
        uint bufferLength, IntPtr previousState, IntPtr returnLength);
}
