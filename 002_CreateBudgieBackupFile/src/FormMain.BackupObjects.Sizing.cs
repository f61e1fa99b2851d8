/*
 * Draws each row of the backup-source list, reacts to clicks on tick boxes and "Add..." rows, and
 * measures folder rows in the background. StartSizingPass cancels any earlier pass and starts
 * RunSizingPassAsync. That method takes the Pending folder rows, groups them by physical disk and
 * splits solid-state groups into several lanes. Each lane measures its rows one after another. The
 * ScanState and figures stored on each BackupItem are read by the painter, the progress bar and
 * the totals, so every change is followed by a repaint and a totals update. A pass ends by
 * starting again while rows are still Pending, or by calling FinishSizingPass.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// FormMain's backup-source list, third part: painting a row, clicks on its tick box and on the
    /// "Add..." rows, and the background pass that sizes the folder rows.
    /// </summary>
    public partial class FormMain
    {
        /// <summary>
        /// Width of the tick-box column. The painter uses it to place the tile and the click
        /// handler uses it to find the tick box, so both follow any change to it.
        /// </summary>
        private const int ObjCheckWidth = 30;
        /// <summary>
        /// Holds the favourites picker that is open now, so it can be disposed when the next one
        /// replaces it.
        /// </summary>
        private ContextMenuStrip _favPickerMenu;

        /// <summary>Tick box, icon (or letter tile), name and sub-line, then the size, drive kind and health on the right.</summary>
        private void PaintObjectRow(Graphics g, ListViewItem item, Rectangle r)
        {
            // A row whose Tag is not a BackupItem is left unpainted.
            if (item.Tag is not BackupItem d) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var sep = new Pen(Color.FromArgb(238, 238, 238));
            // One-pixel separator along the bottom edge of the row.
            g.DrawLine(sep, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);

            int x = r.Left + 8;
            // The 36x36 tile starts after the tick column. With r.Left = 0, x is 8, the tile's X
            // is 38 and its top is 10 px below the row's top.
            var tile = new Rectangle(x + ObjCheckWidth, r.Top + 10, 36, 36);
            // "Add..." rows have no tick box; they show a dashed rounded outline with a "+" in it.
            if (d.IsAdd)
            {
                using (GraphicsPath path = RoundedPath(tile, 6))
                using (var pen = new Pen(Color.FromArgb(42, 111, 219)) { DashStyle = DashStyle.Dash })
                    g.DrawPath(pen, path);
                TextRenderer.DrawText(g, "+", _objTileFont, tile, Color.FromArgb(42, 111, 219), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            else
            {
                // Centres a 13-pixel check box vertically; in a 56-pixel row it sits 21 px below
                // the top.
                CheckBoxRenderer.DrawCheckBox(g, new Point(x + 4, r.Top + (r.Height - 13) / 2),
                    d.Checked ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                if (d.Icon != null)
                {
                    // The icon is drawn at 32x32, 2 px inside the tile.
                    g.DrawImage(d.Icon, new Rectangle(tile.X + 2, tile.Y + 2, 32, 32));
                }
                else
                {
                    using GraphicsPath path = RoundedPath(tile, 6);
                    // With no icon, the rounded tile is filled with the row's tint and its initial
                    // is drawn in white; a null initial draws nothing.
                    using var brush = new SolidBrush(d.Tint);
                    g.FillPath(brush, path);
                    TextRenderer.DrawText(g, d.Initial ?? "", _objTileFont, tile, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }

            // right is the right edge left for the name and sub-line; each badge drawn on the
            // right moves it left.
            int right = r.Right - 10;
            if (!d.IsAdd)
            {
                // Drive kind badge and health glyph, right-aligned.
                string health = string.IsNullOrEmpty(d.HealthTag) ? "" : HealthGlyph(d.HealthTag);
                if (health.Length > 0)
                {
                    // The health glyph sits flush at the right margin, and right then moves left
                    // by its width plus a 6 px gap, so the drive kind is drawn to its left.
                    Size hs = TextRenderer.MeasureText(g, health, _objDriveFont);
                    TextRenderer.DrawText(g, health, _objDriveFont, new Point(right - hs.Width, r.Top + 8), Color.FromArgb(90, 90, 90));
                    right -= hs.Width + 6;
                }
                if (!string.IsNullOrEmpty(d.DriveKind))
                {
                    Size ks = TextRenderer.MeasureText(g, d.DriveKind, _objDriveFont);
                    // The drive-kind text takes its colour from DriveMediaInfo.DriveKindColor.
                    TextRenderer.DrawText(g, d.DriveKind, _objDriveFont, new Point(right - ks.Width, r.Top + 8), DriveMediaInfo.DriveKindColor(d.DriveKind));
                }
                (string sizeText, Color sizeColor) = RowSizeText(d);
                Size ss = TextRenderer.MeasureText(g, sizeText, _objSizeFont);
                // The size text goes on the second line, flush 10 px from the row's right edge.
                TextRenderer.DrawText(g, sizeText, _objSizeFont, new Point(r.Right - 10 - ss.Width, r.Top + 30), sizeColor);
                // The text area ends at the nearer of the badges and the size text. For example,
                // with r.Right = 600, a 20 px glyph and a 200 px size text, right goes from 590 to
                // 564 and then to min(564, 380) = 380.
                right = Math.Min(right, r.Right - 20 - ss.Width);
            }

            int textLeft = tile.Right + 10;
            // Widths are clamped to 1 so that a very narrow row never builds a negative rectangle.
            var nameRect = new Rectangle(textLeft, r.Top + 8, Math.Max(1, right - textLeft), 20);
            var subRect = new Rectangle(textLeft, r.Top + 30, Math.Max(1, right - textLeft), 18);
            TextRenderer.DrawText(g, d.Name ?? "", _objNameFont, nameRect, d.IsAdd ? Color.FromArgb(42, 111, 219) : Color.FromArgb(38, 38, 38), TextFormatFlags.EndEllipsis);
            // PathEllipsis shortens the middle of a long path and keeps its end visible.
            TextRenderer.DrawText(g, d.Sub ?? "", _objSubFont, subRect, Color.FromArgb(138, 138, 138), TextFormatFlags.PathEllipsis);
        }

        /// <summary>
        /// Picks the size text and colour from the row's state. Files show bytes only; folders show
        /// counts with thousands separators, for example "1,234 folders · 56 files · …". Partial
        /// results get a trailing " *".
        /// </summary>
        private static (string, Color) RowSizeText(BackupItem d)
        {
            string figures = (d.IsFile ? FormatBytes(d.SizeBytes) : $"{d.DirCount:#,##0} folders · {d.FileCount:#,##0} files · {FormatBytes(d.SizeBytes)}") + (d.Partial ? " *" : "");
            // Done, and any state not listed, shows the plain figures in the done colour. Scanning
            // shows the running figures, and NotApplicable shows nothing.
            return d.State switch
            {
                ScanState.Scanning => ("scanning… " + figures, SizeScanningColor),
                ScanState.Pending => ("waiting to be measured", SizeIdleColor),
                ScanState.Changed => ("changed - measuring again soon", SizeIdleColor),
                ScanState.Failed => ("could not be measured", SizeScanningColor),
                ScanState.NotApplicable => ("", SizeIdleColor),
                _ => (figures, SizeDoneColor)
            };
        }

        /// <summary>A click on a tick box ticks or unticks the row; a click on an "Add..." row adds a favourite, a folder or a file.</summary>
        private void ObjectsList_MouseClick(object sender, MouseEventArgs e)
        {
            // Only the left button acts.
            if (e.Button != MouseButtons.Left) return;
            ListViewItem row = listViewBackupObjects.HitTest(e.Location).Item;
            if (row?.Tag is not BackupItem d) return;

            if (!d.IsAdd)
            {
                // On a normal row only the tick column counts: a click more than 8 + 30 = 38 px
                // right of the row's left edge leaves the tick as it is.
                if (e.X > row.Bounds.Left + 8 + ObjCheckWidth) return;
                d.Checked = !d.Checked;
                SafeInvalidate(row);
                // Ticking changes what is backed up, so the totals are worked out again.
                UpdateBackupTotals();
                return;
            }

            // Both favourite kinds use the same picker; files decides which store is loaded and
            // whether an entry is checked with File.Exists or Directory.Exists.
            if (d.IsAddFav || d.IsAddFavFile)
            {
                bool files = d.IsAddFavFile;
                List<FavFolder> favourites = files ? FavFiles.LoadAll() : FavFolders.LoadAll();
                if (favourites.Count == 0)
                {
                    DialogLog.Show(this, "You have no saved favourite " + (files ? "files" : "folders") + " yet.\r\n\r\nSave them from the Budgie Backup tray menu (Fav " + (files ? "Files" : "Folders") + ").",
                        d.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The earlier picker is disposed before a new one takes its place in the field.
                _favPickerMenu?.Dispose();
                var menu = _favPickerMenu = new ContextMenuStrip();
                foreach (FavFolder fav in favourites)
                {
                    string path = fav.Path;
                    ToolStripItem entry = menu.Items.Add(string.IsNullOrWhiteSpace(fav.Note) ? path : path + "  (" + fav.Note + ")");
                    // Favourites that no longer exist are still listed, but disabled.
                    entry.Enabled = files ? File.Exists(path) : Directory.Exists(path);
                    // Each entry's handler adds the path of its own entry.
                    entry.Click += (_, _) => AddPickedLocation(path, files);
                }
                menu.Show(listViewBackupObjects, e.Location);
                return;
            }

            // IsAddFile opens a file dialog; every other "Add..." row here opens the folder
            // dialog.
            if (d.IsAddFile)
            {
                using var dialog = new OpenFileDialog { Title = "Add a file to the backup", CheckFileExists = true, Filter = "All files (*.*)|*.*" };
                if (dialog.ShowDialog(this) == DialogResult.OK) AddPickedLocation(dialog.FileName, true);
            }
            else
            {
                using var dialog = new FolderBrowserDialog { Description = "Add a folder to the backup", ShowNewFolderButton = false };
                if (dialog.ShowDialog(this) == DialogResult.OK) AddPickedLocation(dialog.SelectedPath, false);
            }
        }

        /// <summary>
        /// Hands the path to the file or folder adder and logs whether it was added.
        /// </summary>
        private void AddPickedLocation(string path, bool isFile)
        {
            bool added = isFile ? AddCustomFileToBackup(path) : AddCustomFolderToBackup(path);
            VerboseLog.Log($" - Add {(isFile ? "file" : "folder")} \"{path}\": {(added ? "added" : "not added (already listed, missing or cancelled)")}.", VerboseLog.LogLevel.Normal);
        }

        /// <summary>
        /// Skips the repaint when the form is disposed, the item has left its list, or the list has
        /// no window handle yet; otherwise only the item's bounds are repainted.
        /// </summary>
        private void SafeInvalidate(ListViewItem item)
        {
            if (IsDisposed || item?.ListView == null || !item.ListView.IsHandleCreated) return;
            item.ListView.Invalidate(item.Bounds);
        }

        /// <summary>The bar above the list: the share of folder rows measured, shown while any row waits or is measured.</summary>
        private void UpdateScanProgress()
        {
            // Counts only real folder rows, and Done and Failed both count as finished. Three
            // finished out of four gives 75; with no folder rows the value is 0 and the bar is
            // hidden.
            if (IsDisposed) return;
            int total = 0, finished = 0;
            foreach (ListViewItem it in listViewBackupObjects.Items)
            {
                if (it.Tag is not BackupItem d || d.IsAdd || !d.IsFolder) continue;
                total++;
                if (d.State == ScanState.Done || d.State == ScanState.Failed) finished++;
            }
            bool scanning = total > finished;
            progressBarScanningFolderSize.Value = total == 0 ? 0 : finished * 100 / total;
            progressBarScanningFolderSize.Visible = scanning;
            // The search gate is re-checked whenever progress changes.
            RefreshSearchGate();
        }

        /// <summary>Cancels any running pass and starts measuring every Pending folder row, one lane per disk (three on a solid-state disk).</summary>
        private void StartSizingPass()
        {
            // The old pass sees its own token cancelled before the new source replaces it.
            // _sizingTask keeps the latest pass, which ResumeSizingIfStopped checks.
            _sizeCts?.Cancel();
            _sizeCts = new CancellationTokenSource();
            _sizingTask = RunSizingPassAsync(_sizeCts.Token);
        }

        private async Task RunSizingPassAsync(CancellationToken token)
        {
            // Takes the Pending folder rows on the UI thread, before any await.
            var rows = listViewBackupObjects.Items.Cast<ListViewItem>()
                .Where(it => it.Tag is BackupItem d && !d.IsAdd && d.IsFolder && d.State == ScanState.Pending)
                .ToList();
            // With nothing to measure, the pass still finishes, which starts the watchers and
            // enables Proceed.
            if (rows.Count == 0)
            {
                FinishSizingPass();
                return;
            }
            _objectsScanInProgress = true;
            try
            {
                // The disk-key and media-kind lookups run on the thread pool, not on the UI
                // thread.
                List<List<ListViewItem>> lanes = await Task.Run(() =>
                    rows.GroupBy(it => DriveMediaInfo.GetPhysicalDiskKey(((BackupItem)it.Tag).path))
                        .SelectMany(grp =>
                        {
                            var list = grp.ToList();
                            // More than one lane is used only when the group's first row reports
                            // exactly the solid-state string; the count is then
                            // min(SsdConcurrentScans, rows). Rows are dealt round-robin, so 5 rows
                            // with 3 lanes give {0,3}, {1,4} and {2}.
                            int fanOut = string.Equals(DriveMediaInfo.GetDriveMediaKind(((BackupItem)list[0].Tag).path), "Solid State Drive (Faster)", StringComparison.Ordinal)
                                ? Math.Min(SsdConcurrentScans, list.Count) : 1;
                            return Enumerable.Range(0, fanOut).Select(lane => list.Where((_, i) => i % fanOut == lane).ToList());
                        })
                        .ToList(), token);
                // A pass cancelled or closed during grouping stops without measuring anything.
                if (token.IsCancellationRequested || IsDisposed) return;
                // Lanes run at the same time, while each lane measures its rows one by one; a disk
                // with a single lane is therefore read by one scan at a time.
                await Task.WhenAll(lanes.Select(lane => SizeLaneAsync(lane, token)));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                VerboseLog.Log("RunSizingPassAsync Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
            }
            finally
            {
                // The flag is cleared even on cancellation or error.
                _objectsScanInProgress = false;
            }
            // A cancelled pass does not finish; the pass that cancelled it takes over.
            if (IsDisposed || token.IsCancellationRequested) return;
            // Rows that changed while they were measured are measured once more.
            if (listViewBackupObjects.Items.Cast<ListViewItem>().Any(it => it.Tag is BackupItem d && !d.IsAdd && d.State == ScanState.Pending))
            {
                // Rows set back to Pending, for example by a change during their scan, start
                // another full pass.
                StartSizingPass();
                return;
            }
            FinishSizingPass();
        }

        private void FinishSizingPass()
        {
            if (IsDisposed) return;
            StartFolderWatchers();
            UpdateScanProgress();
            UpdateBackupTotals();
            SetProceedEnabled(true);
            VerboseLog.Log(" - Detailed list: folder size scan finished.", VerboseLog.LogLevel.Normal);
        }

        private async Task SizeLaneAsync(List<ListViewItem> lane, CancellationToken token)
        {
            foreach (ListViewItem row in lane)
            {
                // The lane stops on cancellation, when the form is disposed, or when the row has
                // been removed from the list.
                if (token.IsCancellationRequested || IsDisposed || row.ListView == null) return;
                var d = (BackupItem)row.Tag;
                // Rows that are no longer Pending, such as ones taken by another lane or pass, are
                // skipped.
                if (d.State != ScanState.Pending) continue;
                d.State = ScanState.Scanning;
                // The flag is cleared before measuring, so only changes made during this scan send
                // the row back to Pending.
                d.ChangedWhileScanning = false;
                SafeInvalidate(row);
                // The Progress is created on the UI thread, so its callback runs there. It ignores
                // snapshots once the row has left Scanning, so a late snapshot cannot overwrite
                // the final figures.
                var progress = new Progress<ScanProgressSnapshot>(snapshot =>
                {
                    if (token.IsCancellationRequested || IsDisposed || d.State != ScanState.Scanning) return;
                    d.SizeBytes = snapshot.Bytes; d.FileCount = snapshot.Files; d.DirCount = snapshot.Dirs; d.ScanCurrentDir = snapshot.CurrentDir;
                    SafeInvalidate(row);
                    UpdateBackupTotals();
                });
                // Joins the selection's global exclusions with the row's own into one compiled
                // matcher.
                BackupExclusionMatcher.Compiled exclusions = BackupExclusionMatcher.Compile(Selection?.GlobalExclusions, d.Exclusions);
                FolderScanResult result = null;
                try
                {
                    // The folder walk runs on the thread pool and reports through progress.
                    result = await Task.Run(() => ComputeFolderSizeInMB(d.path, token, progress, d.ExcludeDirs, exclusions), token);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    VerboseLog.Log($"Size scan failed for '{d.path}'." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                }
                if (IsDisposed) return;
                if (token.IsCancellationRequested)
                {
                    // A stopped row waits for the next pass with no half-counted figures.
                    if (d.State == ScanState.Scanning) { d.State = ScanState.Pending; d.SizeMb = 0; d.SizeBytes = 0; d.FileCount = 0; d.DirCount = 0; }
                    SafeInvalidate(row);
                    return;
                }
                // An exception leaves the result null, and a negative SizeMb also means failure;
                // both mark the row Failed.
                if (result == null || result.SizeMb < 0)
                {
                    d.State = ScanState.Failed;
                }
                else
                {
                    d.SizeMb = result.SizeMb; d.SizeBytes = result.SizeBytes; d.FileCount = result.FileCount; d.DirCount = result.DirCount; d.Partial = result.Partial;
                    // A folder that changed while it was measured goes back to Pending, so the
                    // check after the pass starts another one.
                    d.State = d.ChangedWhileScanning ? ScanState.Pending : ScanState.Done;
                }
                // Clears the folder shown as being scanned.
                d.ScanCurrentDir = null;
                SafeInvalidate(row);
                UpdateScanProgress();
                UpdateBackupTotals();
            }
        }

        /// <summary>Back on the Advanced page: measures whatever an earlier stop or change left waiting.</summary>
        private void ResumeSizingIfStopped()
        {
            // Restarts only when some row is waiting and the last pass has completed, so a running
            // pass is never doubled.
            bool waiting = listViewBackupObjects.Items.Cast<ListViewItem>().Any(it => it.Tag is BackupItem d && !d.IsAdd && d.State == ScanState.Pending);
            if (!waiting || !_sizingTask.IsCompleted) return;
            UpdateScanProgress();
            StartSizingPass();
        }

        /// <summary>Stops the folder size pass (the user chose to go on without full sizes).</summary>
        private void StopObjectsSizeScan()
        {
            // Cancels the pass and puts Scanning rows back to Pending with zeroed figures, as the
            // lane's own cancellation branch does, so a later pass starts clean; the flag is
            // cleared at once.
            _sizeCts?.Cancel();
            _objectsScanInProgress = false;
            foreach (ListViewItem it in listViewBackupObjects.Items)
                if (it.Tag is BackupItem d && d.State == ScanState.Scanning) { d.State = ScanState.Pending; d.SizeMb = 0; d.SizeBytes = 0; d.FileCount = 0; d.DirCount = 0; }
            UpdateScanProgress();
            UpdateBackupTotals();
        }

        private void linkLabelBuyCoffee_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens the fallback location through the shell.
            Process.Start(new ProcessStartInfo(UpdateLocations.LocationManualFallback) { UseShellExecute = true });
        }

        /// <summary>A thin rule after each category heading of the Simple page.</summary>
        private void panelBackupSelection_Paint(object sender, PaintEventArgs e)
        {
            using var pen = new Pen(Color.FromArgb(232, 232, 232));
            // Null or hidden headings get no rule.
            foreach (Label heading in new[] { labelPersonalFiles, labelAppData, labelBrowserData, labelEmail, labelCloudStorage, labeMobilePhone, labelMisc })
            {
                if (heading == null || !heading.Visible) continue;
                // The rule runs at the heading's vertical middle, from 6 px right of it to 12 px
                // short of the panel's edge.
                int y = heading.Top + heading.Height / 2;
                e.Graphics.DrawLine(pen, heading.Right + 6, y, panelBackupSelection.ClientSize.Width - 12, y);
            }
        }
    }
}
