/*
 * Scans every ready drive except optical ones for .budgiebackup files and lists them newest first,
 * opening a double-clicked row in Run Budgie Backup. StartScan groups drive roots by physical disk
 * and walks each group on its own worker task. Each worker queues one Hit per file found. A 250 ms
 * UI timer drains that queue into the ListView and refreshes the status line. Workers and timer
 * share only the queue, the found counter, the current-folder string and the scanning flag; Rescan
 * and closing the form cancel the current token source.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace BudgieBackupSysTray
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal sealed class FormSearchBudgieBackup : Form
    {
        /// <summary>
        /// Each row carries its Hit in Tag; NewestFirst and OpenSelected read it back from there.
        /// </summary>
        private readonly ListView _list;
        private readonly Label _status;
        private readonly Button _btnRescan;
        private readonly Button _btnClose;
        /// <summary>
        /// UI-thread timer that runs FlushPending; each scan starts it, and FlushPending stops it
        /// once the scan is over and the queue is empty.
        /// </summary>
        private readonly System.Windows.Forms.Timer _flush;
        /// <summary>
        /// Token source of the scan in progress; replaced by each StartScan and cancelled on rescan
        /// or form close.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set false by the scan task as it ends and read by the timer on the UI thread, hence
        /// volatile.
        /// </summary>
        private volatile bool _scanning;
        /// <summary>
        /// Hit count: workers increment it with Interlocked and the UI reads it atomically, so it
        /// can run ahead of the rows already listed.
        /// </summary>
        private int _found;
        /// <summary>
        /// Size cap for the version read: 5 × 1024 × 1024 = 5,242,880 bytes; a larger file gets "?"
        /// without being read.
        /// </summary>
        private const long MaxFileBytes = 5L * 1024 * 1024;
        // Win32 physical-disk enumeration (swept from v0.9.25).
        private const uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x002D1080;
        private const uint FILE_SHARE_READ = 0x1;
        private const uint FILE_SHARE_WRITE = 0x2;
        private const uint OPEN_EXISTING = 3;
        /// <summary>
        /// Output of the device-number query; only DeviceNumber is used, to group roots that share
        /// a disk.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct STORAGE_DEVICE_NUMBER { public int DeviceType; public int DeviceNumber; public int PartitionNumber; }
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, out STORAGE_DEVICE_NUMBER lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);
        // Worker threads post finds here; the UI thread drains via the timer —
        // so the worker never touches WinForms controls.
        private readonly ConcurrentQueue<Hit> _pending = new ConcurrentQueue<Hit>();
        /// <summary>
        /// Folder most recently entered by any walker thread, shown in the status line; with
        /// several disk groups running at once it shows whichever wrote last.
        /// </summary>
        private volatile string _currentFolder = "";
        public FormSearchBudgieBackup(Icon? icon)
        {
            Text = "Find Budgie Backup Files";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(960, 620);
            MinimumSize = new Size(700, 420);
            ShowInTaskbar = true;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Font = SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont;
            if (icon != null)
            {
                // The form keeps its own copy, so disposing the form leaves the caller's icon
                // alone; a failed clone keeps the default icon.
                try { Icon = (Icon)icon.Clone(); } catch { }
            }
            var heading = new Label
            {
                Dock = DockStyle.Top,
                Height = 52,
                Padding = new Padding(12, 10, 12, 4),
                Text = "Budgie Backup files found on this PC\r\nDouble-click a file to open it in Run Budgie Backup.",
                Font = new Font(Font.FontFamily, Font.Size + 1.5F, FontStyle.Regular)
            };
            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                GridLines = false,
                BorderStyle = BorderStyle.None
            };
            _list.Font = new Font("Segoe UI", 9.75F);
            // DoubleBuffered is protected on Control, so it is set through reflection to cut
            // flicker while rows are added each tick; if the property is not found, the call is
            // skipped.
            typeof(ListView)
                .GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
                .SetValue(_list, true, null);
            _list.Columns.Add("Path", 430);
            _list.Columns.Add("File Name", 250);
            _list.Columns.Add("Version", 70, HorizontalAlignment.Center);
            _list.Columns.Add("Date Created", 150);
            // Rows are put in this comparer's order whenever FlushPending calls Sort.
            _list.ListViewItemSorter = new NewestFirst();
            // Activating a row, as by double-click, opens its file.
            _list.ItemActivate += (_, _) => OpenSelected();
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 56 };
            _btnClose = new Button
            {
                Text = "Close",
                Size = new Size(110, 32),
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom
            };
            _btnClose.Click += (_, _) => Close();
            _btnRescan = new Button
            {
                Text = "Rescan",
                Size = new Size(110, 32),
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom
            };
            _btnRescan.Click += (_, _) => StartScan();
            footer.Controls.Add(_btnClose);
            footer.Controls.Add(_btnRescan);
            // Buttons are placed by hand on every resize, and once now so they have positions
            // before the first layout.
            footer.Resize += (_, _) => LayoutFooter(footer);
            LayoutFooter(footer);
            _status = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 26,
                Padding = new Padding(12, 4, 12, 4),
                Text = "Starting…",
                ForeColor = Color.FromArgb(96, 96, 96)
            };
            // Add order drives docking: the Fill list goes in first, so the top heading and the
            // bottom status and footer added after it claim their edges, and the list takes what
            // remains.
            Controls.Add(_list);
            Controls.Add(heading);
            Controls.Add(_status);
            Controls.Add(footer);
            _flush = new System.Windows.Forms.Timer { Interval = 250 };
            _flush.Tick += (_, _) => FlushPending();
            // Cancelling on close lets the worker loops stop at their next token check.
            FormClosing += (_, _) => { try { _cts?.Cancel(); } catch { } };
        }
        /// <summary>
        /// Right-aligns both buttons 12 px from the top: in a 960 px footer, Close sits at x = 960
        /// − 110 − 12 = 838 and Rescan at 838 − 110 − 8 = 720.
        /// </summary>
        private void LayoutFooter(Panel footer)
        {
            _btnClose.Location = new Point(footer.ClientSize.Width - _btnClose.Width - 12, 12);
            _btnRescan.Location = new Point(_btnClose.Left - _btnRescan.Width - 8, 12);
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The scan starts once the window is visible, so the first status updates land on a
            // shown control.
            StartScan();
        }
        private void StartScan()
        {
            // Cancels any scan still running before its token source is replaced; its workers stop
            // at their next token check.
            try { _cts?.Cancel(); } catch { }
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // Clearing the list, the queue and the counter before the timer starts keeps results
            // from an earlier scan out of this one.
            _list.Items.Clear();
            while (_pending.TryDequeue(out _)) { }
            Interlocked.Exchange(ref _found, 0);
            _currentFolder = "";
            _scanning = true;
            _btnRescan.Enabled = false;
            _status.Text = "Scanning…";
            _flush.Start();
            VerboseLog.Write("FindBudgieBackup: scan started.");
            // The whole scan runs off the UI thread; its only links back are the queue, the
            // counter, the folder string and the scanning flag.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Group ready drives by physical disk (v0.9.25) so the same physical
                    // storage is not walked twice. Sequential within a group, fully
                    // parallel across groups.
                    var groups = ReadyDriveRoots()
                        .GroupBy(PhysicalDiskKey)
                        .Select(g => g.ToArray())
                        .ToArray();
                    // One task per disk group: roots within a group are walked one after another,
                    // while groups run at the same time. Two partitions on disk 0 both get the key
                    // DISK:0 and are walked in turn by a single task.
                    await Task.WhenAll(groups.Select(group => Task.Run(() =>
                    {
                        foreach (var root in group)
                        {
                            if (token.IsCancellationRequested) break;
                            ScanRoot(root, token);
                        }
                    }, token)).ToArray()).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A group task whose token was cancelled before it started surfaces here as a
                    // cancelled-task exception and is only logged.
                    VerboseLog.Error("FindBudgieBackup scan", ex);
                }
                finally
                {
                    // Clearing the flag lets the next timer tick settle the status once the queue
                    // is empty, whether the scan finished, failed or was cancelled.
                    _scanning = false;
                }
            }, token);
        }
        // All ready volumes except CD/DVD (v0.9.20): mapped network shares are
        // searched like any other drive. Optical discs are never Budgie Backup
        // destinations.
        private static List<string> ReadyDriveRoots()
        {
            var roots = new List<string>();
            DriveInfo[] drives;
            try
            {
                drives = DriveInfo.GetDrives();
            }
            catch (Exception ex)
            {
                VerboseLog.Error("FindBudgieBackup GetDrives", ex);
                // If the drives cannot be listed, the scan has no roots and ends as "No Budgie
                // Backup files found."
                return roots;
            }
            foreach (var d in drives)
            {
                // IsReady and RootDirectory can throw for a single drive; that drive is skipped
                // and the rest are still listed.
                try
                {
                    if (!d.IsReady) continue;                      // CD/DVD trays, empty card readers
                    if (d.DriveType == DriveType.CDRom) continue;  // optical discs are never destinations
                    roots.Add(d.RootDirectory.FullName);
                }
                catch { }
            }
            return roots;
        }
        private void ScanRoot(string root, CancellationToken token)
        {
            // The enumerator is lazy, so files are handled as each folder is read, not after the
            // whole drive has been walked.
            foreach (var file in EnumerateFilesSafe(root, token))
            {
                if (token.IsCancellationRequested) return;
                // Only names ending in .budgiebackup, in any letter case, become hits, whatever
                // the search pattern matched.
                if (!file.Name.EndsWith(".budgiebackup", StringComparison.OrdinalIgnoreCase)) continue;
                var hit = new Hit
                {
                    Folder = SafeDirName(file),
                    FileName = file.Name,
                    FullPath = file.FullName,
                    Created = SafeCreated(file),
                    Version = ReadFormatVersion(file.FullName)
                };
                _pending.Enqueue(hit);
                Interlocked.Increment(ref _found);
            }
        }
        // Manual-stack recursive walk: an unreadable folder is skipped, never
        // fatal, and junctions/symlinks/reparse points are not followed.
        private IEnumerable<FileInfo> EnumerateFilesSafe(string root, CancellationToken token)
        {
            // An explicit stack gives a depth-first walk with no recursion depth; the subfolder
            // pushed last is read next.
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                if (token.IsCancellationRequested) yield break;
                var dir = stack.Pop();
                _currentFolder = dir;
                FileInfo[]? files = null;
                try
                {
                    var di = new DirectoryInfo(dir);
                    // Files are listed before subfolders, so if listing the subfolders throws, the
                    // files already found in this folder are still returned.
                    files = di.GetFiles("*.budgiebackup");
                    foreach (var sub in di.GetDirectories())
                    {
                        if ((sub.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        var name = sub.Name;
                        if (name.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)) continue;
                        if (name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)) continue;
                        stack.Push(sub.FullName);
                    }
                }
                catch { }
                // Yielding sits outside the try because C# does not allow yield return inside a
                // try block that has a catch clause.
                if (files != null)
                    foreach (var f in files) yield return f;
            }
        }
        // Lightweight version read: a bounded file read (manifests are tiny)
        // plus a JSON parse.
        private static string ReadFormatVersion(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (fi.Length > MaxFileBytes) return "?";
                // The whole file is read as text and parsed; malformed JSON throws and ends in
                // "?".
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return "?";
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    // Exact name first, then a case-insensitive one, so formatVersion also counts.
                    // The first property giving a usable value wins: 3 gives "v3" and "2.1" gives
                    // "v2.1", while 2.5 fails TryGetInt32, so the loop moves on and ends in "?"
                    // unless a later property matches.
                    if (p.NameEquals("FormatVersion") || p.Name.Equals("FormatVersion", StringComparison.OrdinalIgnoreCase))
                    {
                        if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out var n))
                            return "v" + n;
                        if (p.Value.ValueKind == JsonValueKind.String)
                            return "v" + p.Value.GetString();
                    }
                }
            }
            catch { }
            return "?";
        }
        private static string SafeDirName(FileInfo f)
        {
            // An empty folder on failure keeps the hit usable; its row shows a blank Path column.
            try { return f.DirectoryName ?? ""; } catch { return ""; }
        }
        private static DateTime SafeCreated(FileInfo f)
        {
            // MinValue marks an unreadable date; FlushPending shows it blank and NewestFirst sorts
            // it after any real date.
            try { return f.CreationTime; } catch { return DateTime.MinValue; }
        }
        // Runs on the UI thread every 250 ms while a scan is alive: drains the
        // worker queue (bounded per tick so the UI never stalls) and refreshes
        // the count line. Stops itself once the scan has finished.
        private void FlushPending()
        {
            if (IsDisposed || Disposing) return;
            if (!_pending.IsEmpty)
            {
                var batch = new List<ListViewItem>();
                // At most 500 rows per tick, about 2,000 rows a second at 250 ms; 1,200 queued
                // hits take three ticks (500, 500, 200).
                while (batch.Count < 500 && _pending.TryDequeue(out var hit))
                {
                    var item = new ListViewItem(hit.Folder) { Tag = hit, ToolTipText = hit.FullPath };
                    item.SubItems.Add(hit.FileName);
                    item.SubItems.Add(hit.Version);
                    item.SubItems.Add(hit.Created == DateTime.MinValue ? "" : hit.Created.ToString("yyyy-MM-dd HH:mm"));
                    batch.Add(item);
                }
                if (batch.Count > 0)
                {
                    _list.BeginUpdate();
                    _list.Items.AddRange(batch.ToArray());
                    // Sorting after each batch keeps the newest first, since hits arrive in walk
                    // order.
                    _list.Sort(); // newest first
                    _list.EndUpdate();
                }
            }
            // CompareExchange with equal values acts as an atomic read of the counter the workers
            // write.
            var found = Interlocked.CompareExchange(ref _found, 0, 0);
            if (_scanning)
            {
                var folder = _currentFolder;
                // Long paths are cut to 57 characters plus an ellipsis, so a 70-character folder
                // shows as 58.
                if (folder.Length > 60) folder = folder.Substring(0, 57) + "…";
                _status.Text = $"Scanning… {found} found" + (folder.Length > 0 ? "  ·  " + folder : "");
            }
            else if (_pending.IsEmpty)
            {
                // Scan done and queue drained: settle the status line.
                _flush.Stop();
                _btnRescan.Enabled = true;
                _status.Text = found == 0
                    ? "No Budgie Backup files found."
                    : $"{found} Budgie Backup file(s) found.";
                VerboseLog.Write($"FindBudgieBackup: scan complete, {found} file(s).");
                // Logged once per scan, because the timer is stopped in this same branch.
                VerboseLog.WriteEventLog(
                    $"BudgieBackupSysTray: Budgie Backup file search complete - {found} file(s) found across the connected drives.",
                    EventLogEntryType.Information,
                    eventId: 626);
            }
        }
        // Hand the file to Run Budgie Backup (normal foreground launch), else
        // shell-open it (file association), else show a clean warning.
        private void OpenSelected()
        {
            // Nothing happens without a selected row, or if its Tag holds no Hit.
            if (_list.SelectedItems.Count == 0) return;
            if (_list.SelectedItems[0].Tag is not Hit hit) return;
            try
            {
                // The path is resolved on each open, so a Run Budgie Backup install found after
                // the window opened is still used.
                var resolved = AppPaths.Resolve(BudgieApp.Run);
                if (resolved.IsAvailable)
                {
                    // The path is wrapped in quotes so that a path with spaces reaches the program
                    // as one argument.
                    var psi = new ProcessStartInfo
                    {
                        FileName = resolved.ExePath,
                        Arguments = "\"" + hit.FullPath + "\"",
                        UseShellExecute = true
                    };
                    // Start can return null when the shell handles the launch; only the Process
                    // object is disposed, and the launched program keeps running.
                    Process.Start(psi)?.Dispose();
                    VerboseLog.Write("FindBudgieBackup: opened " + hit.FullPath + " in " + resolved.ExePath);
                }
                else
                {
                    // Without the program, the shell opens the file with whatever handles the
                    // .budgiebackup extension.
                    var psi = new ProcessStartInfo { FileName = hit.FullPath, UseShellExecute = true };
                    Process.Start(psi)?.Dispose();
                    VerboseLog.Write("FindBudgieBackup: shell-opened " + hit.FullPath + " (RunBudgieBackupFile path not resolved).");
                }
            }
            catch (Exception ex)
            {
                // A failure in either launch path is logged, written to the event log and shown to
                // the user; the form stays open.
                VerboseLog.Error("FindBudgieBackup open (" + hit.FullPath + ")", ex);
                VerboseLog.WriteEventLog(
                    "BudgieBackupSysTray: could not open a found Budgie Backup file in Run Budgie Backup." + Environment.NewLine +
                    "- File: " + hit.FullPath + Environment.NewLine + Environment.NewLine +
                    "Trace: " + Environment.NewLine +
                    ex.Message,
                    EventLogEntryType.Warning,
                    eventId: 627);
                MessageBox.Show(
                    this,
                    "Could not open this file in Run Budgie Backup:\r\n\r\n" + hit.FullPath + "\r\n\r\n" + ex.Message,
                    "Find Budgie Backup Files",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        // Grouping key for a root (swept from v0.9.25): roots on the same
        // physical disk share one key (so the same physical storage is walked
        // once); the disk is queried without elevation, opens nothing for
        // write, and falls back to the root's own key when the disk number
        // cannot be determined.
        private static string PhysicalDiskKey(string root)
        {
            try
            {
                // Prefixes keep disk numbers, shares and fallback roots from colliding; a null or
                // empty root maps to ROOT:?.
                if (string.IsNullOrEmpty(root)) return "ROOT:?";
                // A UNC root such as \\server\share\ becomes NET:\\server\share, so each share
                // gets its own group.
                if (root.StartsWith("\\\\"))
                    return "NET:" + root.TrimEnd('\\'); // UNC share root: one walk per share (v0.9.20)
                var disk = QueryPhysicalDiskNumber(root);
                // D:\ on disk 1 gives DISK:1; if the query fails, it gives ROOT:D:, a group of its
                // own.
                return disk.HasValue ? "DISK:" + disk.Value : "ROOT:" + root.TrimEnd('\\');
            }
            catch { return "ROOT:" + root; }
        }
        private static int? QueryPhysicalDiskNumber(string root)
        {
            // C:\ becomes the volume device path \\.\C:.
            var vol = "\\\\.\\" + root.TrimEnd('\\');
            SafeFileHandle? handle = null;
            try
            {
                // Zero desired access asks for no data rights, and read and write sharing lets the
                // open succeed alongside other handles on the volume.
                handle = CreateFile(vol, 0, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                if (handle == null || handle.IsInvalid) return null;
                if (!DeviceIoControl(handle, IOCTL_STORAGE_GET_DEVICE_NUMBER,
                        IntPtr.Zero, 0,
                        out var sdn, Marshal.SizeOf<STORAGE_DEVICE_NUMBER>(),
                        out _, IntPtr.Zero))
                    return null;
                // A negative device number counts as unknown and sends the root to its own ROOT:
                // key.
                return sdn.DeviceNumber < 0 ? null : (int?)sdn.DeviceNumber;
            }
            catch { return null; }
            finally { handle?.Dispose(); }
        }
        /// <summary>
        /// One found file, built on a worker and read on the UI thread after it leaves the queue;
        /// Version stays "?" and Created stays MinValue when they cannot be read.
        /// </summary>
        private sealed class Hit
        {
            public string Folder = "";
            public string FileName = "";
            public string FullPath = "";
            public string Version = "?";
            public DateTime Created;
        }
        // Newest backups surface first; rows without a hit compare as equal.
        private sealed class NewestFirst : System.Collections.IComparer
        {
            /// <summary>
            /// Descending by creation time: hy is compared with hx, so a file created later comes
            /// first.
            /// </summary>
            public int Compare(object? x, object? y)
            {
                var hx = (x as ListViewItem)?.Tag as Hit;
                var hy = (y as ListViewItem)?.Tag as Hit;
                // Rows without a Hit compare equal, so they get no set place relative to other
                // rows.
                if (hx == null || hy == null) return 0;
                return hy.Created.CompareTo(hx.Created);
            }
        }
    }
}
