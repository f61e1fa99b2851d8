using System.Diagnostics;

namespace CreateBudgieBackupFile
{
    public partial class FormMain
    {
        private const FileAttributes FileAttributeRecallOnOpen = (FileAttributes)FILE_ATTRIBUTE_RECALL_ON_OPEN;
        private const FileAttributes FileAttributeRecallOnDataAccess = (FileAttributes)FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS;

        //Attach a FileSystemWatcher to every Done folder that may be watched (rows flagged NoWatch are skipped).
        private void StartFolderWatchers()
        {
            if (IsDisposed) return;

            foreach (ListViewItem it in listViewBackupObjects.Items)
            {
                // Skips the Add row, file rows, rows flagged NoWatch and rows that already own a
                // watcher, so calling this again never attaches a second watcher to the same
                // folder.
                if (it.Tag is not BackupItem d || d.IsAdd || !d.IsFolder || d.NoWatch || d.Watcher != null)
                    continue;
                if (d.State != ScanState.Done) continue;   //only watch folders whose figures are real (never pending/scanning/changed/failed)
                if (!Directory.Exists(d.path)) continue;     //skip if the path is gone/unreachable -> no watcher, no failure

                try
                {
                    var watcher = new FileSystemWatcher(d.path)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter          = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                        InternalBufferSize    = 65536,
                        SynchronizingObject   = this
                    };

                    // Copies taken for the lambdas so each watcher reports its own row and item,
                    // not whatever the loop variables hold later.
                    ListViewItem row = it; BackupItem data = d;
                    // One handler serves Changed, Created and Deleted; every event kind ends up in
                    // the same state machine, so the kind of change never matters.
                    FileSystemEventHandler onChange = (_, _) => OnWatchedFolderChanged(row, data);
                    watcher.Changed += onChange;
                    watcher.Created += onChange;
                    watcher.Deleted += onChange;
                    watcher.Renamed += (_, _) => OnWatchedFolderChanged(row, data);
                    watcher.Error   += (_, _) => OnWatchedFolderChanged(row, data);  //treat a watcher error as "change detected" -> flag Changed

                    watcher.EnableRaisingEvents = true;
                    // The watcher is stored on the item and in the shared list;
                    // DisposeFolderWatchers clears both, and the Watcher != null test above relies
                    // on that.
                    d.Watcher = watcher;
                    _folderWatchers.Add(watcher);
                }
                catch (Exception) { } //access denied etc. -> skip this folder, carry on
            }
        }

        private void OnWatchedFolderChanged(ListViewItem it, BackupItem d)
        {
            // A row removed from the list has no ListView; events that arrive late for it are
            // dropped.
            if (IsDisposed || it.ListView == null) return;

            // Pending rows are not listed: they are going to be measured anyway, so a change needs
            // no action.
            switch (d.State)
            {
                // A change on a Failed folder also moves it to Changed, so a folder that failed
                // earlier gets another try once it goes quiet.
                case ScanState.Done:
                case ScanState.Failed:
                    d.State       = ScanState.Changed;
                    d.ChangedAtUtc = DateTime.UtcNow;           //push the quiet window out to now
                    SafeInvalidate(it);
                    // Starting a timer that is already running has no effect, so many changes
                    // share one timer.
                    _changedGraceTimer.Start();
                    break;

                case ScanState.Changed:
                    d.ChangedAtUtc = DateTime.UtcNow;  //keep pushing while it keeps changing
                    break;

                case ScanState.Scanning:
                    // The running scan may have read the folder before this change, so its result
                    // cannot be trusted on its own.
                    d.ChangedWhileScanning = true;      //remember to rescan this folder when its current scan finishes
                    break;
            }
        }

        private void ChangedGraceTimer_Tick(object? sender, EventArgs e)  //runs on the UI thread (WinForms Timer); only acts on rows still flagged Changed
        {
            // The timer can still fire once after the form closes; stopping it here ends that.
            if (IsDisposed) { _changedGraceTimer.Stop(); return; }

            bool stillChanging = false, reverted = false;

            foreach (ListViewItem it in listViewBackupObjects.Items)
            {
                if (it.Tag is not BackupItem d || d.State != ScanState.Changed) continue;

                // Both stamps are UTC, so the age is immune to local clock and daylight-saving
                // shifts. Rows reverted here fall back to Pending, which the sizing pass picks up.
                if ((DateTime.UtcNow - d.ChangedAtUtc).TotalMilliseconds >= ChangedNoticeMs)   //quiet for ~1.5s -> stop waiting, revert to a pending rescan
                {
                    d.State    = ScanState.Pending;
                    // Figures are zeroed so totals never mix old numbers with the new pass.
                    d.SizeMb   = 0; d.SizeBytes = 0; d.FileCount = 0; d.DirCount = 0; //clear the figures and show a fresh-scan state
                    SafeInvalidate(it); reverted = true;                                //repaint the row -> size column shows "scanning again"
                }
                else stillChanging = true;                                             //still churning, check again next tick
            }

            // The timer keeps ticking only while at least one row is still inside its quiet
            // window.
            if (!stillChanging) _changedGraceTimer.Stop();
            // When a pass is still running it is left alone; a new pass starts only once the
            // current sizing task has completed.
            if (reverted) { UpdateScanProgress(); if (_sizingTask.IsCompleted) StartSizingPass(); }   //queue them immediately if the previous pass already finished
        }

        private void DisposeFolderWatchers()
        {
            // The null-conditional guards a call made before the timer was created.
            try { _changedGraceTimer?.Stop(); } catch (Exception ex) { VerboseLog.Log("DisposeFolderWatchers Changed Grace TimerException." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); }
            foreach (var w in _folderWatchers)
            {
                // Raising is switched off before Dispose so no more events are queued for this
                // watcher.
                try { w.EnableRaisingEvents = false; w.Dispose(); }
                catch (Exception ex) { VerboseLog.Log("DisposeFolderWatchers Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); }
            }
            _folderWatchers.Clear();
            // After the form is disposed the list is not touched; the items only lose their
            // watcher references while the form is alive.
            if (!IsDisposed) foreach (ListViewItem it in listViewBackupObjects.Items) if (it.Tag is BackupItem d) d.Watcher = null;   //drop references so nothing touches a disposed watcher
        }

        private static bool IsCloudOnly(FileInfo f)   //true for OneDrive online-only / cloud placeholders - they are NOT on the local disk
        {
            try
            {
                // Either recall flag marks a placeholder whose data is not on this PC; reading it
                // could trigger a download.
                return (f.Attributes & (
                     FileAttributeRecallOnOpen               //OneDrive online-only (common)
                   | FileAttributeRecallOnDataAccess)) != 0; //OneDrive online-only (all hydration modes)
            }
            catch { return false; }                          //conservative: an unreadable file is counted as local
        }

        public static FolderScanResult ComputeFolderSizeInMB(string path, CancellationToken token = default, IProgress<ScanProgressSnapshot>? progress = null, ISet<string>? excludeDirs = null, BackupExclusionMatcher.Compiled exclusions = null)
        {
            var res = new FolderScanResult();
            // SizeMb = -1 means "could not measure"; FormatSize and FormatBytes show negatives as
            // "n/a".
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) { res.SizeMb = -1; return res; }

            // Entries are trimmed of trailing backslashes, and subfolder paths are trimmed the
            // same way before lookup, so "D:\X\" and "D:\X" match.
            var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // O(1) "is this subfolder excluded?" test
            if (excludeDirs != null)
                foreach (var x in excludeDirs)
                    if (!string.IsNullOrWhiteSpace(x)) excluded.Add(x.TrimEnd('\\'));

            long bytes = 0, files = 0, folders = 0, cloudOnlyFiles = 0, cloudOnlyBytes = 0;      // running totals, copied into `res` at the end
            var sw = Stopwatch.StartNew();   //sampling clock for progress reports

            // An explicit stack instead of recursion, so very deep trees cannot overflow the call
            // stack. The order of visits is depth-first but the totals do not depend on it.
            var stack = new Stack<string>();
            stack.Push(path);

            while (stack.Count > 0)
            {
                // A cancelled scan returns -1 rather than a partial sum, so an aborted pass is
                // never taken for a real size.
                if (token.IsCancellationRequested) { res.SizeMb = -1; return res; }  //handled cancel

                string dir = stack.Pop();

                // Progress is reported at most about every 500 ms, both per folder and within
                // large folders, so the UI is not flooded.
                if (sw.ElapsedMilliseconds >= 500)
                {
                    progress?.Report(new ScanProgressSnapshot { Bytes = bytes, Files = files, Dirs = folders, CurrentDir = dir });
                    sw.Restart();
                }

                // Any failure in one folder marks the result Partial and moves on; sizes gathered
                // so far and the remaining stack are kept.
                try
                {
                    var di = new DirectoryInfo(dir);

                    foreach (var f in di.EnumerateFiles())
                    {
                        if (IsCloudOnly(f))  //don't count them to our total
                        {
                            cloudOnlyFiles++;
                            // A placeholder's Length is its logical size; it is only tallied for
                            // the log message and never added to bytes.
                            try { cloudOnlyBytes += f.Length; } catch { }
                            continue;
                        }

                        //excluded files simply don't count -> this is how exclusions reduce the measured size
                        if (exclusions != null && exclusions.IsExcluded(f.FullName, false))
                            continue;

                        bytes += f.Length;
                        files++;

                        if (sw.ElapsedMilliseconds >= 500)
                        {
                            progress?.Report(new ScanProgressSnapshot { Bytes = bytes, Files = files, Dirs = folders, CurrentDir = dir });
                            sw.Restart();
                        }
                    }

                    foreach (var sub in di.EnumerateDirectories())
                    {
                        // don't follow junctions/symlinks
                        if ((sub.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        if (excluded.Contains(sub.FullName.TrimEnd('\\'))) continue;
                        //when an excluded folder is skipped its entire subtree is skipped with it
                        if (exclusions != null && exclusions.IsExcluded(sub.FullName, true)) continue;
                        // folders counts the subfolders that are entered; the root itself is not
                        // counted.
                        folders++;
                        stack.Push(sub.FullName);
                    }
                }
                catch (UnauthorizedAccessException) { res.Partial = true; }
                catch (System.Security.SecurityException) { res.Partial = true; }
                catch (DirectoryNotFoundException) { res.Partial = true; }
                catch (PathTooLongException) { res.Partial = true; }
                catch (IOException) { res.Partial = true; }
                catch (ArgumentException) { res.Partial = true; }   //path has invalid chars, e.g. ' nameOfFile.log'
                catch (NotSupportedException) { res.Partial = true; }  //colon in an odd place
                catch (Exception ex) { VerboseLog.Log("FolderScanResult ComputeFolderSizeInMB Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); res.Partial = true; }
            }

            // Integer division truncates: 1,572,864 bytes (1.5 MiB) gives SizeMb = 1; SizeBytes
            // keeps the exact value.
            res.SizeMb = bytes / (1024 * 1024);
            res.SizeBytes = bytes;
            res.FileCount = files;
            res.DirCount = folders;
            res.CloudOnlyFiles = cloudOnlyFiles;
            res.CloudOnlyBytes = cloudOnlyBytes;

            if (cloudOnlyFiles > 0)      //say so: we deliberately did NOT count them, and the backup will skip them too
                VerboseLog.Log("    - " + path + ": " + cloudOnlyFiles.ToString("#,##0") + " online-only file(s) ("
                    + (cloudOnlyBytes / 1073741824d).ToString("0.00") + " GB) were NOT counted - they are not stored on this PC and the backup will skip them.", VerboseLog.LogLevel.Normal);

            return res;
        }

        private void UpdateBackupTotals()  // count things
        {
            if (listViewBackupObjects.Items.Count == 0)
            {
                UpdateCategoryCounts();
                UpdateBackupSpacePanels(); // repaint (clears) the space panels once nothing is ticked
                return;
            }

            // The byte total comes from SumDetailedSelection; the folder and file counts below are
            // gathered separately from the rows.
            SelectionSize size = SumDetailedSelection(DetailedBackupItems());

            int totalChecked = 0, filesPicked = 0; long chosenFolders = 0, chosenFiles = 0; bool anyPartial = false;
            foreach (ListViewItem it in listViewBackupObjects.Items)
            {
                // The hard cast assumes every row carries a BackupItem; a row without one would
                // throw here.
                var d = (BackupItem)it.Tag!;
                if (!d.IsAdd && d.Checked)
                {
                    totalChecked++;
                    if (d.IsFile) filesPicked++;
                    if (d.Partial) anyPartial = true;
                    // Counts from Scanning and Changed rows are included, so the summary can show
                    // interim numbers while sizing runs.
                    if (d.State == ScanState.Done || d.State == ScanState.Scanning || d.State == ScanState.Changed)
                    {
                        chosenFiles += d.FileCount;
                        chosenFolders += d.DirCount;
                    }
                }
            }

            string groupNote = filesPicked > 0 ? " (" + filesPicked.ToString("#,##0") + " picked individually)" : "";

            labelBackupSummary.Text = totalChecked.ToString() + " items · "
                + chosenFolders.ToString("#,##0") + " folders · " + chosenFiles.ToString("#,##0") + " files" + groupNote + " · ~" + FormatBytes(size.TotalBytes) + (anyPartial ? " *" : "")
                + " selected" + (size.StillScanning ? " (scanning…)" : "");

            UpdateCategoryCounts();
            UpdateBackupSpacePanels();
        }

        private void UpdateCategoryCounts()   //change display of categories in the Object List
        {
            int all = 0, ticked = 0;
            foreach (ListViewItem it in listViewBackupObjects.Items)
            {
                var d = it.Tag as BackupItem;
                if (d == null || d.IsAdd) continue;
                all++;
                if (d.Checked) ticked++;
            }
            int unticked = all - ticked;

            labelCategorySummary.Text = ticked.ToString() + "/" + all.ToString() + " items selected" + " (ignore " + unticked.ToString() + " items)";
            return;
        }

        public static string FormatBytes(long bytes)   //with a suffix
        {
            if (bytes < 0) return "n/a";
            // 1024L forces long arithmetic; with int literals 1024^4 would overflow.
            if (bytes >= 1024L * 1024 * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024 * 1024)).ToString("#,##0.00") + " TB";  //terabyte or more
            if (bytes >= 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("#,##0.0") + " GB";
            if (bytes >= 1024L * 1024) return (bytes / (1024.0 * 1024)).ToString("#,##0.0") + " MB";
            // Integer division: 1,536 bytes shows as "1 KB", not 1.5.
            if (bytes >= 1024) return (bytes / 1024).ToString("#,##0") + " KB";
            return bytes.ToString("#,##0") + " B";
        }

        public static string FormatSize(long mbVal) //MB, GB or TB
        {
            if (mbVal < 0) return "n/a";
            // 1048576 MB is one TiB. Values of 10 or more drop the decimals: 15,360 MB shows "15
            // GB", 2,048 MB shows "2.0 GB".
            if (mbVal >= 1048576) { double t = mbVal / 1048576.0; return t.ToString(t >= 10 ? "#,##0" : "#,##0.00") + " TB"; }
            if (mbVal >= 1024) { double g = mbVal / 1024.0; return g.ToString(g >= 10 ? "#,##0" : "#,##0.0") + " GB"; }
            return mbVal.ToString("#,##0") + " MB";
        }

        internal void OpenSearchDialog()  //open the Search Backup popup
        {
            // Search uses the measured figures, so it is blocked until the list is built and no
            // scan is running.
            if (!_objectsListBuilt || ObjectsScanStillRunning())
            {
                DialogLog.Show(this,
                    "The folder sizes are still being scanned.\r\n\r\n"
                  + "Search works off the measured backup items, so wait for the progress bar to finish and then search again.",
                    "Still scanning", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dlg = new FormSearchBackup(BuildTickedFolders(), textBoxSearechBackup.Text))
            {
                dlg.AddFolderToBackup = AddCustomFolderToBackup;   //hand the dialog our "add a new backup location" hook
                dlg.ShowDialog(this);   //modal over the main form
            }
        }

        //Snapshot of the folders currently ticked in the main window, for the Search Backup dialog.
        //Folders still being sized are included with whatever size we have right now.
        private List<SelectedBackupFolder> BuildTickedFolders()
        {
            var list = new List<SelectedBackupFolder>();
            foreach (ListViewItem it in listViewBackupObjects.Items)
            {
                var d = it.Tag as BackupItem;
                if (d == null || !d.IsBackupSource || !d.Checked || string.IsNullOrWhiteSpace(d.path)) continue;
                // Ticked rows whose file or folder has vanished are left out of the snapshot.
                if (d.IsFile ? !File.Exists(d.path) : !Directory.Exists(d.path)) continue;
                list.Add(new SelectedBackupFolder
                {
                    Name = d.Name,
                    Path = d.path,
                    DirCount = d.DirCount,
                    FileCount = d.FileCount,
                    SizeMb = d.SizeMb,
                    DriveKind = d.DriveKind,
                    Partial = d.Partial,
                    IsFile = d.IsFile
                });
            }
            return list;
        }

        //How many backup-source rows are ticked (no size work - this just asks the list).
        private int CountCheckedBackupRows()
        {
            int n = 0;
            foreach (ListViewItem it in listViewBackupObjects.Items)
                if (it.Tag is BackupItem d && d.Checked && d.IsBackupSource) n++;
            return n;
        }

        //"What will be backed up": every ticked source row, with its size/count
        //fields copied into the SelectedBackupFolder snapshots the backup engine consumes.
        private BackupSelection BuildBackupSelectionFromCheckedRows()
        {
            var selected = new BackupSelection();
            foreach (ListViewItem it in listViewBackupObjects.Items)
            {
                if (it.Tag is not BackupItem d || !d.Checked || !d.IsBackupSource) continue;
                selected.Folders.Add(new SelectedBackupFolder
                {
                    Name = d.Name,
                    Path = d.path,
                    DirCount = d.DirCount,
                    FileCount = d.FileCount,
                    SizeMb = d.SizeMb,
                    SizeBytes = d.SizeBytes,
                    DriveKind = d.DriveKind ?? "",
                    Partial = d.Partial,
                    BackupType = d.BackupType ?? "",
                    IsFile = d.IsFile,
                    Exclusions = d.Exclusions ?? new List<BackupExclusion>()
                });
                selected.TotalDirs += d.DirCount;
                selected.TotalFiles += d.FileCount;
                // SizeMb is already truncated per row, so this total can be smaller than the sum
                // of the exact byte sizes.
                selected.TotalSizeMb += d.SizeMb;
            }
            return selected;
        }

        private void ShowSelectedBackupTargetsMessage()
        {
            var sel = Selection;
            if (sel == null || sel.Folders.Count == 0)
            {
                DialogLog.Show(this, "No backup targets were captured.", "Backup Targets", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{sel.Folders.Count} backup target(s) selected:");
            sb.AppendLine();
            int n = 1;
            foreach (var f in sel.Folders)
            {
                string kind = f.IsFile ? "File" : "Folder";
                string measure = f.IsFile ? FormatBytes(f.SizeBytes) : $"{f.DirCount:#,##0} folders · {f.FileCount:#,##0} files · {FormatSize(f.SizeMb)}";
                sb.AppendLine($"{n++}. [{kind}] {f.Name}");
                sb.AppendLine($"      Path: {f.Path}");
                sb.AppendLine($"      Type: {(string.IsNullOrEmpty(f.BackupType) ? "-" : f.BackupType)}  ·  {measure}{(f.Partial ? " *" : "")}");
            }
            sb.AppendLine();
            sb.AppendLine($"Totals: {sel.TotalDirs:#,##0} folders · {sel.TotalFiles:#,##0} files · ~{FormatSize(sel.TotalSizeMb)}");

            DialogLog.Show(this, sb.ToString(), "Backup Targets", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        //Paths of every ticked backup source (folders and single files).
        private List<string> GetTickedSourcePaths()
        {
            var list = new List<string>();
            foreach (ListViewItem it in listViewBackupObjects.Items)
            {
                var d = it.Tag as BackupItem;
                if (d == null || !d.IsBackupSource || !d.Checked || string.IsNullOrWhiteSpace(d.path)) continue;
                list.Add(d.path);
            }
            return list;
        }

        //Called by FormSearchBackup through its AddFolderToBackup hook: put a new, ticked backup-source row
        //just before the "Add location" row, mark it as a custom add (separate from the locked defaults),
        //start its size scan and refresh the totals.
        //Empty drive roots need a trailing slash for Directory.Exists.
        //Returns false if the path is missing or a row for it already exists.
        public bool AddCustomFolderToBackup(string path)
        {
            // Trailing backslashes are trimmed so duplicate checks compare like with like; a bare
            // drive then needs one put back.
            path = (path ?? "").Trim().TrimEnd('\\');
            if (path.Length == 2 && path[1] == ':') path += "\\";   // "C:" -> "C:\"
            if (path.Length == 0 || !Directory.Exists(path)) return false;

            // already there?
            foreach (ListViewItem it in listViewBackupObjects.Items)
            {
                var d = it.Tag as BackupItem;
                if (d == null || d.IsAdd) continue;
                // Case-insensitive compare, matching Windows paths; both sides are trimmed of
                // trailing backslashes.
                if (string.Equals(d.path?.TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            string name = Path.GetFileName(path.TrimEnd('\\'));
            // A drive root has no file name, so "D:\" becomes "Drive D:\".
            if (string.IsNullOrEmpty(name)) name = "Drive " + path;

            var lv = listViewBackupObjects;
            var item = new BackupItem
            {
                Name = name,
                Sub = path,
                path = path,
                Checked = true,               // custom adds start ticked
                IsFolder = true,
                IsCustom = true,              // <-- kept apart from the locked defaults
                State = ScanState.Pending,
                Initial = FirstLetter(name),
                Tint = Color.FromArgb(0x7A, 0x7A, 0x7A),
                DriveKind = DriveMediaInfo.GetDriveMediaKind(path),  // e.g. "HDD" or "SSD"
                Icon = IconForPath(path),
                HealthTag = HealthTagForPath(path),
            };

            var row = new ListViewItem { Text = path, Tag = item };
            // Inserting before the first Add row keeps the Add/Search rows last.
            lv.Items.Insert(FirstAddRowIndex(lv), row);  // grouped with the backup sources, before Search/Add
            // When the health tag isn't ready straight away, it is filled in later in the
            // background.
            if (item.HealthTag == null) StampHealthTagAsync(row, item);  //lazy disk marker for the just-added row

            UpdateScanProgress();
            // A running pass is not restarted here; the new Pending row has to be sized by a later
            // pass.
            if (_sizingTask.IsCompleted) StartSizingPass();   // no-op while a pass is still running
            UpdateBackupTotals();
            return true;
        }

        //Add a single picked file (mirrors AddCustomFolderToBackup): validate it, ask once about a file with the
        //same name already added, measure it, refuse a duplicate row, then insert it ticked directly before the
        //"add new" row. Returns false if cancelled/invalid/duplicate/unreadable.
        public bool AddCustomFileToBackup(string filePath)
        {
            filePath = (filePath ?? "").Trim();
            if (filePath.Length == 0) return false;
            // Full paths are needed so the duplicate check and PreviewBackupPath work on a single
            // form of the path.
            try { filePath = Path.GetFullPath(filePath); } //normalise (relative -> absolute, collapses . and ..)
            catch (Exception ex) { VerboseLog.Log("AddCustomFileToBackup GetFullPath Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); return false; }
            if (!File.Exists(filePath)) return false;

            // already there? (case-insensitive)
            foreach (ListViewItem it in listViewBackupObjects.Items)
            {
                var d = it.Tag as BackupItem;
                if (d == null || d.IsAdd) continue;
                // Only the stored side is trimmed; filePath is a file path from GetFullPath and
                // has no trailing backslash to trim.
                if (string.Equals(d.path?.TrimEnd('\\'), filePath, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            string name = Path.GetFileName(filePath);

            //Name collisions are fine: the backup stores each file under its own source path - see PreviewBackupPath.
            //Still worth confirming so two files with the same name aren't added by accident.
            string clash = null;
            // This clash check runs only against file rows; folders with the same name never ask.
            foreach (ListViewItem it in listViewBackupObjects.Items) //find the already-added row with this exact file name
            {
                var d = it.Tag as BackupItem;
                if (d == null || !d.IsFile) continue;
                if (string.Equals(Path.GetFileName(d.path ?? ""), name, StringComparison.OrdinalIgnoreCase)) { clash = d.path; break; }
            }
            if (clash != null)
            {
                var keep = DialogLog.Show(this,
                    $"You have already added a file called \"{name}\":\r\n\r\n"
                  + $"    {clash}\r\n\r\n"
                  + "Both can be backed up. Inside the backup each file is stored under its own source path, "
                  + "so they cannot overwrite each other:\r\n\r\n"
                  + $"    {PreviewBackupPath(clash)}\r\n"
                  + $"    {PreviewBackupPath(filePath)}\r\n\r\n"
                  + "Add this file as well?",
                    "A file with that name is already in the backup",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (keep != DialogResult.Yes) return false;         // user said no -> leave list untouched
            }

            long len; DateTime lastWrite;
            // The size is read once here; the row starts Done because a single file needs no
            // background scan.
            try { var fi = new FileInfo(filePath); len = fi.Length; lastWrite = fi.LastWriteTime; }
            catch (Exception ex) { VerboseLog.Log("AddCustomFileToBackup FileInfo Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High); return false; }

            var lv = listViewBackupObjects;
            var item = new BackupItem
            {
                Name = name,
                Sub = $"File · {filePath} · {lastWrite:yyyy-MM-dd HH:mm} · → {PreviewBackupPath(filePath)}",
                path = filePath,
                Checked = true,
                IsFolder = false,
                IsFile = true,
                IsCustom = true,
                State = ScanState.Done,
                DirCount = 0,
                FileCount = 1,
                SizeMb = len / (1024 * 1024),
                SizeBytes = len,          // true byte size is displayed
                Partial = false,
                Initial = FirstLetter(name),
                Tint = Color.FromArgb(0x7A, 0x7A, 0x7A),
                DriveKind = DriveMediaInfo.GetDriveMediaKind(filePath),
                Icon = IconForPath(filePath),   // file-specific icon (or document fallback)
                HealthTag = HealthTagForPath(filePath),  // disk now, cloud deferred
            };

            var fileRow = new ListViewItem { Text = filePath, Tag = item };
            lv.Items.Insert(FirstAddRowIndex(lv), fileRow);        // directly before the "add new" row
            if (item.HealthTag == null) StampHealthTagAsync(fileRow, item);  //lazy disk marker for the just-added row

            UpdateScanProgress();                                   // new pending count -> may re-phase the shared bar
            // no row still pending or scanning -> the backup may start
            if (!Enumerable.Any(listViewBackupObjects.Items.Cast<ListViewItem>(), x => x.Tag is BackupItem d && (d.State == ScanState.Pending || d.State == ScanState.Scanning))) SetProceedEnabled(true);
            UpdateBackupTotals();                                   // counts + totals
            return true;
        }

        //Where a single picked file will sit inside the backup: "Files\<drive/server>\<folders>\<name>".
        public static string PreviewBackupPath(string sourceFile)
        {
            try
            {
                string p = (sourceFile ?? "").Trim();
                if (p.Length == 0) return SingleFilesFolder;

                string file = Path.GetFileName(p);
                string dir = Path.GetDirectoryName(p) ?? "";

                // Strips extended-length prefixes: "\\?\UNC\srv\share" becomes "\\srv\share", and
                // "\\?\C:\x" becomes "C:\x".
                if (dir.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                    dir = @"\\" + dir.Substring(8);
                else if (dir.StartsWith(@"\\?\", StringComparison.Ordinal))
                    dir = dir.Substring(4);

                // For a UNC path the server name becomes the first folder, e.g.
                // "\\srv\share\a\f.txt" maps to "<SingleFilesFolder>\srv\share\a\f.txt".
                if (dir.StartsWith(@"\\", StringComparison.Ordinal))      // UNC share
                    dir = dir.Substring(2);                                  // server -> first folder

                var parts = new List<string> { SingleFilesFolder };
                foreach (var seg in dir.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Removing the colon turns "C:" into the folder "C", so "C:\Docs\a.txt" maps
                    // to "<SingleFilesFolder>\C\Docs\a.txt".
                    string clean = SanitizeSegment(seg.TrimEnd(':'));
                    if (clean.Length > 0) parts.Add(clean);
                }
                if (file.Length > 0) parts.Add(file);
                return string.Join("\\", parts);
            }
            catch { return $@"{SingleFilesFolder}\" + sourceFile; } //last-resort fallback
        }

        internal static string SanitizeSegment(string s)  //remove characters not allowed in a path
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var sb = new System.Text.StringBuilder(s.Trim());
            // Each character that is invalid in a file name becomes '_'; separators have already
            // been split off, so they never reach here.
            foreach (char bad in Path.GetInvalidFileNameChars()) sb.Replace(bad, '_');
            return sb.ToString();
        }

        internal static bool ExclusionListsMatch(IReadOnlyList<BackupExclusion> a, IReadOnlyList<BackupExclusion> b)   //ordered comparison of two rules lists
        {
            // A null list is treated as an empty one, so null and an empty list compare as equal.
            int aCount = a != null ? a.Count : 0, bCount = b != null ? b.Count : 0;
            if (aCount != bCount) return false;
            if (aCount == 0) return true;
            for (int i = 0; i < aCount; i++)
            {
                var x = a[i]; var y = b[i];
                // Two null entries at the same index match; one null and one non-null entry do
                // not.
                if (x == null || y == null) { if (!ReferenceEquals(x, y)) return false; continue; }
                if (x.Enabled != y.Enabled) return false;
                // Kind is compared without regard to case, but Value is compared exactly, so
                // patterns that differ only in case count as different.
                if (!string.Equals(x.Kind ?? "", y.Kind ?? "", StringComparison.OrdinalIgnoreCase)) return false;
                if (!string.Equals(x.Value ?? "", y.Value ?? "", StringComparison.Ordinal)) return false;
            }
            return true;
        }

        private void RescanAllObjects() //re-queue everything (fresh totals), then size all items again
        {
            RequeueRowsForSizing(_ => true);
        }

        private void RequeueRowsForSizing(Func<BackupItem, bool> shouldRequeue)   //shared by Rescanning all and Changing exclusion rules
        {
            if (IsDisposed || shouldRequeue == null) return;
            // The running pass is cancelled first so it cannot write old results into rows that
            // are being reset.
            _sizeCts?.Cancel();               //cancel the running pass, then re-queue the chosen rows
            _changedGraceTimer?.Stop();     //no pending "Changed" -> stop ticking
            foreach (ListViewItem it in listViewBackupObjects.Items)
            {
                if (it.Tag is not BackupItem d || d.IsAdd || !shouldRequeue(d)) continue;
                if (d.IsFile)   //File rows have no scan, so just re-read the file's size
                {
                    try
                    {
                        var fi = new FileInfo(d.path);   //refresh the true size
                        // Integer division again: a 500 KB file gives SizeMb = 0, while SizeBytes
                        // keeps the true size.
                        if (fi.Exists) { d.SizeBytes = fi.Length; d.SizeMb = fi.Length / (1024 * 1024); d.FileCount = 1; d.DirCount = 0; d.State = ScanState.Done; }
                        else d.State = ScanState.Failed;
                    }
                    catch { d.State = ScanState.Failed; }
                    SafeInvalidate(it);
                }
                else if (d.IsFolder)
                {
                    d.State = ScanState.Pending; d.SizeMb = 0; d.SizeBytes = 0; d.FileCount = 0; d.DirCount = 0;   // fresh totals
                    SafeInvalidate(it);            // row shimmers again: back to its sizing states
                }
            }
            // Every watcher is dropped, not just those of re-queued rows.
            DisposeFolderWatchers();          //drop stale watchers
            UpdateScanProgress();            // count/total = re-queued rows, progress to fresh 0
            UpdateBackupTotals();           // totals use the just-cleared sizes
            // The pass is started straight away here, without waiting for the cancelled pass to
            // finish.
            StartSizingPass();   //Run new getting sizes pass
        }

        internal static int BytesToWholeGiB(long bytes)   //GiB (not GB - same 1024^3 basis as Windows), then as a whole number for the progress value;
        {
            if (bytes <= 0) return 0;
            // Rounded to the nearest whole GiB with halves going up: 1.5 GiB gives 2, 1.49 GiB
            // gives 1.
            double gib = Math.Round(bytes / 1073741824.0, MidpointRounding.AwayFromZero);
            // Clamped so the value fits in an int for the progress gauge.
            return gib >= int.MaxValue ? int.MaxValue : (int)gib;
        }

        internal static BackupSpaceResult ComputeBackupSpace(long totalCapacityBytes, long usedNowBytes, long requiredBytes)
        {
            // A ProgressBar maximum must be positive, so a drive with no known capacity still gets
            // 1.
            int max = Math.Max(1, BytesToWholeGiB(totalCapacityBytes));   //gauge maximum = drive capacity, must be > 0
            long wouldBeUsed = usedNowBytes + requiredBytes;               //used space if the backup completes
            int value = BytesToWholeGiB(wouldBeUsed);                      //dark part
            bool over = wouldBeUsed > totalCapacityBytes;
            return new BackupSpaceResult
            {
                MaximumGiB = max,
                ValueGiB = Math.Min(max, Math.Max(0, value)),
                OverCapacity = over,
                FreeAfterBytes = totalCapacityBytes - wouldBeUsed    //negative when over
            };
        }

        //True when both paths are on the same drive root.
        internal static bool IsSameDriveRoot(string pathA, string pathB)
        {
            if (string.IsNullOrWhiteSpace(pathA) || string.IsNullOrWhiteSpace(pathB)) return false;
            string rootA, rootB;
            try { rootA = Path.GetPathRoot(pathA.Trim()); rootB = Path.GetPathRoot(pathB.Trim()); }
            catch { return false; }
            // A relative path has no root, so it never counts as being on the same drive.
            if (string.IsNullOrEmpty(rootA) || string.IsNullOrEmpty(rootB)) return false;
            return string.Equals(rootA, rootB, StringComparison.OrdinalIgnoreCase);
        }

        //Bottom-section (Setttings) label text — "  ('D:\Backup')" or "  (no location chosen)"
        internal static string ComposeBackupSpaceLabel(string prefix, string path)
        {
            return !string.IsNullOrWhiteSpace(path)
                ? prefix + " ('" + path + "')"
                : prefix + " (no location chosen)";
        }

        internal static string ComposeBackupSpaceStats(long usedNowBytes, long requiredBytes, long freeAfterBytes,
                                                       bool stillScanning, bool overCapacity, bool sharedDrive)
        {
            string used = FormatBytes(usedNowBytes);
            string required = (stillScanning ? "~" : "") + FormatBytes(requiredBytes);
            // A negative free value is formatted as "-" plus its size, because FormatBytes turns
            // negatives into "n/a".
            string free = freeAfterBytes >= 0 ? FormatBytes(freeAfterBytes) : "-" + FormatBytes(-freeAfterBytes);

            string text = used + " used now, " + required + " required for the backup" + (stillScanning ? " (still calculating…)" : "")
                        + ", " + free + " free after the backup";
            if (overCapacity) text += "  - NOT ENOUGH ROOM";
            if (sharedDrive) text += "  (shares a drive with the other backup copy - both copies counted)";
            return text;
        }
    }
}
