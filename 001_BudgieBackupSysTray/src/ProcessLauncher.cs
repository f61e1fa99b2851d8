using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace BudgieBackupSysTray
{
    /// <summary>
    /// Starts the product's tools from the <b>stored EXE path</b>, and gives the running instance
    /// back to the user if the EXE is already open.
    /// <para>
    /// <b>Finding the running instance:</b>
    /// <list type="bullet">
    /// <item>Candidates by process name. Whether it is the RIGHT instance is confirmed by comparing
    /// the full path from which the process was started to the stored EXE path. Name-only
    /// comparison would falsely focus a copy of the same EXE running from another folder.</item>
    /// <item>If the path cannot be read (another user, not elevated), the process NAME alone is used as a fallback —
    /// logged as such. This can only report that the EXE is running, never launch a second copy,
    /// so the error is always in the safe direction.</item>
    /// </list>
    /// </para>
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static class ProcessLauncher
    {
        /// <summary>Launch the EXE, or bring its existing window forward if it is already open.</summary>
        /// <param name="app">The EXE to launch or find.</param>
        /// <param name="arguments">
        /// Command-line arguments for the EXE, or <c>null</c>/empty for none. Ignored when the
        /// EXE is already running.
        /// </param>
        public static LaunchOutcome ActivateOrLaunch(ResolvedApp app, string? arguments = null)
        {
            if (!app.IsAvailable)
            {
                VerboseLog.Write($"ActivateOrLaunch({app.DisplayName}): not installed. " +
                                 $"Registry value = {app.RegistryValue ?? "(absent)"}");
                return LaunchOutcome.NotInstalled;
            }

            // The check for a running copy comes before any launch, so a second copy is only
            // started when no instance, confirmed or name-only, was found.
            Process? running = FindRunning(app);
            if (running != null)
            {
                try
                {
                    // The handle comes from the process this method now owns, and the finally
                    // below disposes it on every path, including the early returns.
                    IntPtr hWnd = GetBestWindowHandle(running);
                    if (hWnd != IntPtr.Zero && NativeMethods.FocusWindow(hWnd))
                    {
                        VerboseLog.Write($"{app.DisplayName} already running (PID {running.Id}) - " +
                                         $"focused window 0x{hWnd:X}.");
                        return LaunchOutcome.FocusedExisting;
                    }

                    // The EXE runs but has no window that could be focused (e.g. it is still starting up).
                    // Report that rather than starting a second copy.
                    VerboseLog.Write($"{app.DisplayName} is running (PID {running.Id}) but has no " +
                                     "focusable window.");
                    // A running process counts as handled even without a window, so a
                    // slow-starting tool is never doubled by a second click.
                    return LaunchOutcome.AlreadyRunningNoWindow;
                }
                catch (Exception ex)
                {
                    VerboseLog.Error("Focusing " + app.DisplayName, ex);
                    return LaunchOutcome.AlreadyRunningNoWindow;
                }
                finally
                {
                    running.Dispose();
                }
            }

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName         = app.ExePath!,
                    UseShellExecute  = true,
                    // Start in the EXE's own folder.
                    WorkingDirectory = app.InstallFolder ?? AppContext.BaseDirectory
                };

                if (!string.IsNullOrWhiteSpace(arguments))
                {
                    psi.Arguments = arguments;
                }

                // With UseShellExecute, Process.Start may return null (for example when an
                // existing process handles the request), so every use below is guarded.
                using var process = Process.Start(psi);

                VerboseLog.Write($"Started {app.DisplayName} -> {app.ExePath} (PID {process?.Id.ToString() ?? "?"})");

                // Best-effort: bring the new window forward. Most EXEs raise their own window, so a
                // failure here is harmless and is not reported as a launch failure.
                if (process != null)
                {
                    // This waits at most 4000 ms for the new process to reach an idle message
                    // loop. It throws for processes without a GUI, and that exception is ignored.
                    try { process.WaitForInputIdle(4000); } catch { }
                    try
                    {
                        // Refresh is needed because MainWindowHandle is cached. Without it, the
                        // handle read before the window existed would come back as zero.
                        process.Refresh();
                        IntPtr hWnd = GetBestWindowHandle(process);
                        if (hWnd != IntPtr.Zero) NativeMethods.FocusWindow(hWnd);
                    }
                    catch { }
                }

                // StartedNew is reported even when focusing failed, because the launch itself
                // succeeded.
                return LaunchOutcome.StartedNew;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED - user declined a UAC prompt
            {
                VerboseLog.Write($"Launch of {app.DisplayName} cancelled at the UAC prompt.");
                return LaunchOutcome.CancelledByUser;
            }
            catch (Exception ex)
            {
                VerboseLog.Error("Starting " + app.DisplayName, ex);
                return LaunchOutcome.Failed;
            }
        }

        /// <summary>
        /// The already-running instance of this EXE, matched as precisely as the process table allows:
        /// by process name, confirmed by the full module path when it can be read. Returns the first
        /// confirmed match (and disposes the other candidates), falls back to a name-only match if
        /// and only if one exists, and returns <c>null</c> when nothing matches.
        /// </summary>
        public static Process? FindRunning(ResolvedApp app)
        {
            // With no stored path nothing can be matched, so null is returned before the process
            // table is read at all.
            if (string.IsNullOrWhiteSpace(app.ExePath)) return null;

            string expected = NormalisePath(app.ExePath!);
            // The tray app's own PID is excluded so it can never match itself when a tool shares
            // its process name.
            int self = Environment.ProcessId;

            Process[] candidates;
            try { candidates = Process.GetProcessesByName(app.ProcessName); }
            catch (Exception ex)
            {
                VerboseLog.Error("GetProcessesByName(" + app.ProcessName + ")", ex);
                return null;
            }

            Process? pathMatch = null;
            Process? nameOnly  = null;

            foreach (Process p in candidates)
            {
                // Once a path match is found the loop stops, and the candidates not yet inspected
                // are disposed in the second loop.
                if (pathMatch != null) break;

                try
                {
                    // A process that has exited between enumeration and inspection is skipped, and
                    // so is this one. The continue runs inside the try, so it also applies to
                    // exceptions from HasExited.
                    if (p.Id == self || p.HasExited) continue;

                    string? actualPath = null;
                    try { actualPath = p.MainModule?.FileName; }
                    catch { /* cross-user / less-privileged - expected, not an error */ }

                    if (actualPath == null)
                    {
                        // Only the first process whose path could not be read is kept, so later
                        // unreadable candidates are disposed rather than chosen.
                        nameOnly ??= p;
                    }
                    else if (string.Equals(NormalisePath(actualPath), expected,
                                           StringComparison.OrdinalIgnoreCase))
                    {
                        pathMatch = p; // the rest are disposed below
                    }
                }
                catch (Exception ex)
                {
                    VerboseLog.Error("Inspecting process for " + app.ExeFileName, ex);
                    continue;
                }
            }

            // A confirmed path match always beats a name-only match. When neither exists, chosen
            // is null and every candidate is disposed.
            Process? chosen = pathMatch ?? nameOnly;

            foreach (Process p in candidates)
            {
                // The chosen process is handed to the caller undisposed, so the caller owns it and
                // must dispose it.
                if (ReferenceEquals(p, chosen)) continue;
                try { p.Dispose(); } catch { }
            }

            if (chosen != null && pathMatch == null)
            {
                VerboseLog.Write(app.DisplayName + ": matched by process name only " +
                                 "(module path unreadable).");
            }

            return chosen;
        }

        /// <summary>Whether the EXE is currently running. Does not raise anything.</summary>
        public static bool IsRunning(ResolvedApp app)
        {
            Process? p = FindRunning(app);
            if (p == null) return false;
            // Only the yes/no answer is wanted, so the process handle is released straight away.
            p.Dispose();
            return true;
        }

        private static IntPtr GetBestWindowHandle(Process process)
        {
            // Prefer the GUI's own main window if it has one.
            try
            {
                process.Refresh();
                IntPtr main = process.MainWindowHandle;
                // An invisible main window is skipped because focusing a hidden window would not
                // show the user anything.
                if (main != IntPtr.Zero && NativeMethods.IsWindowVisible(main))
                {
                    return main;
                }
            }
            catch { }

            // Otherwise find any visible, titled, unowned top-level window of this process.
            int pid;
            try { pid = process.Id; }
            catch { return IntPtr.Zero; }

            IntPtr found = IntPtr.Zero;
            NativeMethods.EnumWindowsProc filter = (hWnd, _) =>
            {
                NativeMethods.GetWindowThreadProcessId(hWnd, out uint windowPid);
                // Returning true tells EnumWindows to keep going. The first window that passes
                // every filter ends the enumeration with false.
                if ((int)windowPid != pid) return true;
                if (!NativeMethods.IsWindowVisible(hWnd)) return true;
                if (NativeMethods.GetWindowTextLength(hWnd) == 0) return true;
                // Owned windows such as dialogs are skipped so that the top-level window that owns
                // them is focused instead.
                if (NativeMethods.GetWindow(hWnd, NativeMethods.GW_OWNER) != IntPtr.Zero) return true;
                found = hWnd;
                return false;
            };
            NativeMethods.EnumWindows(filter, IntPtr.Zero);
            // This keeps the delegate alive until EnumWindows returns, so the garbage collector
            // cannot reclaim it while native code is still calling it.
            GC.KeepAlive(filter);
            return found;
        }

        private static string NormalisePath(string path)
        {
            try
            {
                // Quotes and surrounding spaces are stripped and a trailing separator removed, so
                // a quoted registry value and a module path compare equal.
                return Path.GetFullPath(path.Trim().Trim('"'))
                           .TrimEnd(Path.DirectorySeparatorChar);
            }
            catch
            {
                // If GetFullPath rejects the text, the trimmed original is still compared, so a
                // bad stored path simply fails to match instead of throwing.
                return path.Trim().Trim('"');
            }
        }

        /// <summary>
        /// Open a URL in the user's default browser (the support site,
        /// the help site). Plain <c>UseShellExecute</c> handoff.
        /// <para>Returns <c>false</c> rather than throwing, so a failed launch
        /// (no default browser, shell policy) does not become an unhandled exception.</para>
        /// </summary>
        public static bool OpenUrl(string url)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                Process.Start(psi)?.Dispose();
                VerboseLog.Write("Opened URL " + url);
                return true;
            }
            catch (Exception ex)
            {
                VerboseLog.Error("OpenUrl(" + url + ")", ex);
                return false;
            }
        }

        /// <summary>
        /// Open a FOLDER in Windows Explorer (the debug-report folder, the log folder).
        /// Explorer is launched directly with the folder as its argument.
        /// <para>A missing folder is created first when <paramref name="createIfMissing"/> is set,
        /// otherwise the call returns <c>false</c>.</para>
        /// </summary>
        public static bool OpenFolder(string folder, bool createIfMissing = true)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    if (!createIfMissing)
                    {
                        VerboseLog.Write("OpenFolder: " + folder + " does not exist.");
                        return false;
                    }
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(folder);
                    VerboseLog.Write("OpenFolder: created " + folder);
                }

                var psi = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + folder + "\"",
                    UseShellExecute = true
                };
                Process.Start(psi)?.Dispose();
                VerboseLog.Write("Opened folder " + folder);
                return true;
            }
            catch (Exception ex)
            {
                VerboseLog.Error("OpenFolder(" + folder + ")", ex);
                return false;
            }
        }
        /// <summary>
        /// Start an inbox Windows utility (<c>eventvwr.msc</c>, <c>compmgmt.msc</c>) by file or
        /// console name through the shell.
        /// </summary>
        /// <param name="target">The file or console name to start, e.g. <c>eventvwr.msc</c>.</param>
        /// <param name="args">Arguments for the target (e.g. <c>/s</c>), or <c>null</c>.</param>
        /// <param name="cancelledAtUac">
        /// <c>true</c> if the consent prompt was declined, so the caller can explain why nothing opened.
        /// <c>false</c> on success and on a genuine failure.
        /// </param>
        public static bool LaunchUtility(string target, string? args, out bool cancelledAtUac)
        {
            cancelledAtUac = false;

            if (string.IsNullOrWhiteSpace(target))
            {
                VerboseLog.Write("LaunchUtility: empty target.");
                return false;
            }

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = target,
                    UseShellExecute = true
                };

                if (!string.IsNullOrWhiteSpace(args))
                {
                    psi.Arguments = args;
                }

                Process.Start(psi)?.Dispose();
                VerboseLog.Write("Launched utility: " + target +
                                 (string.IsNullOrWhiteSpace(args) ? "" : " " + args));
                return true;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED
            {
                cancelledAtUac = true;
                VerboseLog.Write("Utility " + target + " cancelled at the UAC prompt.");
                return false;
            }
            catch (Exception ex)
            {
                VerboseLog.Error($"LaunchUtility({target} {args})", ex);
                return false;
            }
        }

        /// <summary>
        /// Open a DOCUMENT in the application Windows associates with its extension (the
        /// user guide <c>.docx</c>/<c>.pdf</c>, the training video <c>.mp4</c>).
        /// <para><b>Deliberately handed to the shell, not to a known binary</b> — the
        /// user's default reader or media player is where they open an ordinary document.
        /// Closing this app does not close the reader.</para>
        /// </summary>
        public static bool OpenDocument(string filePath)
        {
            try
            {
                // The file is checked first so a missing document is logged as not found rather
                // than raised as a shell error.
                if (!File.Exists(filePath))
                {
                    VerboseLog.Write("OpenDocument: " + filePath + " not found.");
                    return false;
                }

                var psi = new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                };
                Process.Start(psi)?.Dispose();
                VerboseLog.Write("Opened document " + filePath);
                return true;
            }
            catch (Exception ex)
            {
                VerboseLog.Error("OpenDocument(" + filePath + ")", ex);
                return false;
            }
        }
    }
}
