// net48 gaps: members of the newer .NET the files were written for that neither net48, Mono
// nor the Polyfill package has. Given once here as C# 14 extension members, so the callers stay
// as they are.
using System.Net.Sockets;
using System.Security.Principal;

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace System
{
    /// <summary>The one figure of the newer GCMemoryInfo that the callers read.</summary>
    public readonly struct GCMemoryInfo
    {
        public long TotalAvailableMemoryBytes { get; init; }
    }
}

internal static class Net48Gaps
{
    extension(Environment)
    {
        /// <summary>True when the process runs as an administrator (root under Mono).</summary>
        public static bool IsPrivilegedProcess
        {
            get
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }

    extension(Application)
    {
        /// <summary>net48 takes its DPI mode from the manifest; nothing to switch at run time.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(TcpListener listener)
    {
        /// <summary>Stopping the listener is what ends a pending accept on net48.</summary>
        public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(listener.Stop))
            {
                try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48's dialog always shows the description inside it.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    extension(System.IO.Compression.CompressionLevel)
    {
        /// <summary>net48's strongest level is Optimal.</summary>
        public static System.IO.Compression.CompressionLevel SmallestSize => System.IO.Compression.CompressionLevel.Optimal;
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(Path)
    {
        /// <summary>A drive letter with a separator after it, or a UNC/device path (two separators).</summary>
        public static bool IsPathFullyQualified(string path) =>
            path.Length >= 3 && path[1] == ':' && char.IsLetter(path[0]) && (path[2] == '\\' || path[2] == '/')
            || path.Length >= 2 && (path[0] == '\\' || path[0] == '/') && (path[1] == '\\' || path[1] == '/')
            || Path.DirectorySeparatorChar == '/' && path.StartsWith("/");
    }

    extension(GC)
    {
        /// <summary>The installed memory, which is what the GC sees as available outside a container.</summary>
        public static GCMemoryInfo GetGCMemoryInfo() =>
            new() { TotalAvailableMemoryBytes = (long)new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory };
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48 opens the dialog at SelectedPath.</summary>
        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }
}
