using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// FormMain's backup-source list (listViewBackupObjects). This half owns building the rows -
    /// the known profile folders, user additions and the "Add..." placeholder rows - plus the
    /// helpers that carry custom rows and per-folder exclusions across a rebuild.
    /// </summary>
    public partial class FormMain
    {
        /// <summary>
        /// Hides the header, makes the multi-line backup-source rows owner-drawn (PaintObjectRow),
        /// arms double-buffering, and wires mouse handling for the rows plus their right-click menu. Idempotent.
        /// </summary>
        private void InitObjectsList()
        {
            // Every later call returns here, so the handlers below are attached only once however
            // often SetupObjectsList runs; without the guard each rebuild would add another set of
            // click, menu and paint handlers.
            if (_objectsListReady)
            {
                return;
            }

            _objectsListReady = true;
            System.Windows.Forms.ListView lv = listViewBackupObjects;
            lv.View = System.Windows.Forms.View.Details;
            lv.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            lv.FullRowSelect = true;
            lv.MultiSelect = false;
            lv.HideSelection = true;
            lv.BorderStyle = System.Windows.Forms.BorderStyle.None;
            lv.BackColor = System.Drawing.Color.White;
            lv.OwnerDraw = true;
            // ListView keeps DoubleBuffered non-public, so it is set through reflection; if the
            // property is not found the list simply paints without it.
            System.Reflection.PropertyInfo doubleBufferedProperty = typeof(System.Windows.Forms.ListView).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (doubleBufferedProperty != null)
            {
                doubleBufferedProperty.SetValue(lv, true, null);
            }

            // The Explorer theme and the native double-buffer style both need the window handle,
            // and reading Handle here creates it if it does not exist yet.
            SetWindowTheme(lv.Handle, "Explorer", null);
            SendMessage(lv.Handle, LVM_SETEXTENDEDLISTVIEWSTYLE, LVS_EX_DOUBLEBUFFER, LVS_EX_DOUBLEBUFFER);
            // The image list holds no images; its 1x56 image size is there to make every row 56
            // pixels tall, enough for the multi-line owner-drawn rows.
            lv.SmallImageList = new System.Windows.Forms.ImageList() { ImageSize = new System.Drawing.Size(1, 56) };
            lv.Columns.Clear();
            // A single column spans the client width less one pixel, with a minimum of 1, so a
            // zero-width control still gets a valid column and no horizontal scrollbar appears.
            lv.Columns.Add("", Math.Max(1, lv.ClientSize.Width - 1));
            lv.Resize += (s, ev) =>
            {
                this.SyncObjectsListWidth();
            };
            lv.DrawColumnHeader += (s, ev) => { ev.DrawDefault = true; };
            lv.DrawItem += (s, ev) =>
            {
                // A row's own bounds can end just short of the client area once a vertical scrollbar
                // steals width. Extend every row's background to the right edge so rows never show a gap.
                System.Drawing.Rectangle full = ev.Bounds;
                full.Width = Math.Max(full.Width, lv.ClientSize.Width - full.X);
                ev.Graphics.FillRectangle(System.Drawing.Brushes.White, full);
                PaintObjectRow(ev.Graphics, ev.Item, full);
            };
            lv.MouseClick += ObjectsList_MouseClick;

            // Right-click a backup-source row for its context menu: browse to it, show the health of
            // its drive, or manage its own or the global exclusions.
            ContextMenuStrip objectsMenu = new();
            ToolStripItem browseItem = objectsMenu.Items.Add("Browse to Location");
            ToolStripItem healthItem = objectsMenu.Items.Add("Show Drive Health Data");
            objectsMenu.Items.Add(new ToolStripSeparator());
            ToolStripItem exclusionsForFolderItem = objectsMenu.Items.Add("Manage Exclusions for this Folder...");
            ToolStripItem globalExclusionsItem = objectsMenu.Items.Add("Manage Global Exclusions...");
            ListViewItem rightClickedRow = null;
            lv.MouseUp += (s, ev) =>
            {
                if (ev.Button != System.Windows.Forms.MouseButtons.Right)
                {
                    return;
                }

                // The hit row is kept in the outer variable because the menu item clicks fire
                // later and read it back from there.
                rightClickedRow = lv.HitTest(ev.Location).Item;
                BackupItem bi = rightClickedRow?.Tag as BackupItem;
                // Placeholder "Add" rows, blank space and rows without a path get no menu at all.
                if (bi == null || bi.IsAdd || string.IsNullOrEmpty(bi.path))
                {
                    return;
                }
                browseItem.Enabled = bi.IsFile ? System.IO.File.Exists(bi.path) : System.IO.Directory.Exists(bi.path);
                string rightClickedRoot = null;
                try
                {
                    // GetPathRoot can throw on a malformed path; the health item then stays
                    // disabled because the root is left null.
                    rightClickedRoot = System.IO.Path.GetPathRoot(bi.path);
                }
                catch (Exception ex)
                {
                    VerboseLog.Log("InitObjectsList healthItem Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                }
                // A root starting with a backslash is a UNC share, for which no drive health is
                // offered.
                healthItem.Enabled = !string.IsNullOrEmpty(rightClickedRoot) && !rightClickedRoot.StartsWith("\\");
                // Per-folder exclusions are offered only for rows that are backup sources; global
                // exclusions are available from any real row.
                exclusionsForFolderItem.Enabled = bi.IsBackupSource;
                globalExclusionsItem.Enabled = true;
                objectsMenu.Show(lv, ev.Location);
            };
            exclusionsForFolderItem.Click += (s, ev) =>
            {
                BackupItem bi = rightClickedRow?.Tag as BackupItem;
                if (bi == null || !bi.IsBackupSource)
                {
                    return;
                }
                using FormExclusionsManager dlg = new(bi.Name, bi.path, bi.Exclusions, Selection?.GlobalExclusions);
                if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                // The change test runs before the result is stored, because afterwards both sides
                // would be the same list.
                bool changed = !ExclusionListsMatch(bi.Exclusions, dlg.Result);
                bi.Exclusions = dlg.Result;
                if (!changed)
                {
                    return;
                }
                VerboseLog.WriteEventLog($"CreateBudgieBackupFile: " + $"Per-folder exclusions changed for \"{bi.Name}\" ({bi.path}) - {dlg.Result.Count} rule(s); " + $"re-measuring that row.", System.Diagnostics.EventLogEntryType.Information, 65);
                // Only the edited row is re-measured, matched by reference rather than by path.
                RequeueRowsForSizing((BackupItem d) => ReferenceEquals(d, bi));
            };
            globalExclusionsItem.Click += (s, ev) =>
            {
                // The global list needs a selection to live on, so one is created on first use
                // rather than giving up.
                if (Selection == null)
                {
                    Selection = new BackupSelection();
                }

                using FormExclusionsManager dlg = new(null, null, Selection.GlobalExclusions, null);
                if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                bool changed = !ExclusionListsMatch(Selection.GlobalExclusions, dlg.Result);
                Selection.GlobalExclusions = dlg.Result;
                if (!changed)
                {
                    return;
                }
                VerboseLog.WriteEventLog($"CreateBudgieBackupFile: " + $"Global exclusions changed - {dlg.Result.Count} rule(s); " + $"re-measuring every folder row.", System.Diagnostics.EventLogEntryType.Information, 66);
                // Global rules can change every row's size, so every row is requeued and the
                // simple size measurements are dropped as well.
                RequeueRowsForSizing((BackupItem d) => true);
                InvalidateSimpleSizeMeasurements();
            };
            browseItem.Click += (s, ev) =>
            {
                BackupItem bi = rightClickedRow?.Tag as BackupItem;
                if (bi == null || string.IsNullOrEmpty(bi.path))
                {
                    return;
                }

                try
                {
                    // Files: open the containing folder with the file highlighted; folders open the folder itself.
                    // Paths can have spaces, so the path is quoted.
                    string browseArgs = bi.IsFile ? "/select,\"" + bi.path + "\"" : "\"" + bi.path + "\"";
                    Process.Start(new ProcessStartInfo("explorer.exe", browseArgs)
                        { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    DialogLog.Show("Could not open the location:\n" + ex.Message, "Browse to Location", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            healthItem.Click += (s, ev) =>
            {
                BackupItem bi = rightClickedRow?.Tag as BackupItem;
                if (bi == null || string.IsNullOrEmpty(bi.path))
                {
                    return;
                }

                string rootPath = "";
                try
                {
                    // A null root falls back to an empty string, and a throwing path leaves it
                    // empty, so the dialog title ends up as "Drive Health - ".
                    rootPath = System.IO.Path.GetPathRoot(bi.path) ?? "";
                }
                catch (Exception ex)
                {
                    VerboseLog.Log("InitObjectsList healthItem Click Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                }
                ShowDriveHealthDialog(bi.path, "Drive Health - " + rootPath.TrimEnd('\\'));
            };
            lv.Scrollable = true;

            // The 500 ms timer is only created here; it is started elsewhere.
            _changedGraceTimer = new System.Windows.Forms.Timer() { Interval = 500 };
            _changedGraceTimer.Tick += ChangedGraceTimer_Tick;

            progressBarScanningFolderSize.Minimum = 0;
            progressBarScanningFolderSize.Maximum = 100;
            progressBarScanningFolderSize.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            progressBarScanningFolderSize.Visible = false;
            AlignObjectsListToProgressBar();
            RefreshSearchGate();

        }

        /// <summary>
        /// Normalises a source path for matching saved exclusions back onto a rebuilt backup-source row
        /// (trimmed, trailing backslash removed). The same key is used on both the save and restore side.
        /// </summary>
        internal static string RowPathKey(string path)
        {
            // For example " C:\Users\A\Docs\ " becomes "C:\Users\A\Docs". Null, empty or blank
            // input gives "", which callers treat as no key. Comparison is left to the caller's
            // case-insensitive comparers.
            return string.IsNullOrWhiteSpace(path) ? "" : path.Trim().TrimEnd('\\');
        }

        /// <summary>
        /// Which remembered custom rows should be put back after the backup-source list is rebuilt:
        /// only rows whose path isn't already present as a rebuilt row (and each path only once).
        /// </summary>
        internal static List<T> CustomRowsToRestore<T>(IEnumerable<T> carried, Func<T, string> pathOf, IEnumerable<string> rebuiltPaths)
        {
            // Paths that differ only in case count as the same path, so a custom row whose path
            // matches a rebuilt row only by case is still dropped.
            HashSet<string> present = new(StringComparer.OrdinalIgnoreCase);
            List<T> restored;

            if (rebuiltPaths != null)
            {
                foreach (string rebuilt in rebuiltPaths)
                {
                    string key = RowPathKey(rebuilt);
                    // Empty keys are never added, so a row with a blank path can never block a
                    // carried row.
                    if (key.Length > 0) present.Add(key);
                }
            }

            restored = new List<T>();

            if (carried == null || pathOf == null)
            {
                return restored;
            }

            foreach (T row in carried)
            {
                string key = RowPathKey(pathOf(row));
                // Add returns false for a key already present, which both skips rebuilt paths and
                // keeps only the first of several carried rows with the same path. Rows with an
                // empty key are always dropped.
                if (key.Length != 0 && present.Add(key))
                {
                    restored.Add(row);
                }
            }
            return restored;
        }

        /// <summary>
        /// Which remembered per-folder exclusions still map onto a row a rebuild is about to (re)create:
        /// keyed by normalised source path, and only for rebuilt paths that had a non-empty saved list.
        /// </summary>
        internal static Dictionary<string, List<BackupExclusion>> ExclusionsToRestore(IReadOnlyDictionary<string, List<BackupExclusion>> saved, IEnumerable<string> rebuiltPaths)
        {
            Dictionary<string, List<BackupExclusion>> matched = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<BackupExclusion>> normalised;

            // With nothing saved or nothing rebuilt the result is an empty dictionary, never null.
            if (saved == null || saved.Count == 0 || rebuiltPaths == null)
            {
                return matched;
            }

            normalised = new(StringComparer.OrdinalIgnoreCase);

            foreach (KeyValuePair<string, List<BackupExclusion>> kv in saved)
            {
                string key = RowPathKey(kv.Key);
                // Blank keys and null or empty lists are dropped, so an empty list never
                // overwrites a row's exclusions.
                if (key.Length == 0 || kv.Value == null || kv.Value.Count == 0)
                {
                    continue;
                }

                // When two saved keys normalise to the same path, the later one wins.
                normalised[key] = kv.Value;
            }

            foreach (string rebuilt in rebuiltPaths)
            {
                string key = RowPathKey(rebuilt);
                if (key.Length == 0) continue;
                if (normalised.TryGetValue(key, out List<BackupExclusion> list))
                {
                    // The list instance is shared, not copied, so the rebuilt row and the old row
                    // hold the same list.
                    matched[key] = list;
                }
            }

            return matched;
        }

        /// <summary>Snapshots the custom rows the user added, before SetupObjectsList clears the list.</summary>
        private List<BackupItem> CaptureCustomRows()
        {
            List<BackupItem> carriedCustomRows = new();
            foreach (object o in listViewBackupObjects.Items)
            {
                BackupItem carried = (o as ListViewItem)?.Tag as BackupItem;
                // Placeholder rows are marked as custom too in some cases, so they are filtered
                // out here to avoid carrying an "Add" row across a rebuild.
                if (carried != null && carried.IsCustom && !carried.IsAdd)
                {
                    carriedCustomRows.Add(carried);
                }
            }
            return carriedCustomRows;
        }

        /// <summary>Remembers which backup source had which per-folder exclusions before SetupObjectsList's rebuild strands the old items.</summary>
        private Dictionary<string, List<BackupExclusion>> CaptureExclusionsByPath()
        {
            Dictionary<string, List<BackupExclusion>> carriedExclusions = new(StringComparer.OrdinalIgnoreCase);
            foreach (object o in listViewBackupObjects.Items)
            {
                BackupItem carried = (o as ListViewItem)?.Tag as BackupItem;
                // Only rows that actually have exclusions are remembered; an empty list means
                // there is nothing to carry over.
                if (carried == null || carried.IsAdd || carried.Exclusions == null || carried.Exclusions.Count == 0)
                {
                    continue;
                }

                string key = RowPathKey(carried.path);
                if (key.Length != 0)
                {
                    // The row's own list is stored by reference, with the last row winning for
                    // duplicate paths.
                    carriedExclusions[key] = carried.Exclusions;
                }
            }

            return carriedExclusions;
        }

        /// <summary>After SetupObjectsList's rebuild, puts back any carried custom rows and matching per-folder exclusions that weren't rebuilt from a known profile folder.</summary>
        private void RestoreCarriedRows(List<BackupItem> carriedCustomRows, Dictionary<string, List<BackupExclusion>> carriedExclusions)
        {
            System.Windows.Forms.ListView lv = listViewBackupObjects;
            List<string> rebuiltPaths = new();
            foreach (object o in lv.Items)
            {
                BackupItem rebuilt = (o as ListViewItem)?.Tag as BackupItem;
                if (rebuilt != null && !rebuilt.IsAdd)
                {
                    rebuiltPaths.Add(rebuilt.path);
                }
            }

            // Restore carried rows above the "Add" rows; paths already rebuilt are skipped.
            List<BackupItem> customRowsToRestore = CustomRowsToRestore(carriedCustomRows, (r) => r.path, rebuiltPaths);
            foreach (BackupItem kept in customRowsToRestore)
            {
                // The old watcher is dropped because DisposeFolderWatchers has already disposed
                // the watchers of the stranded items before this point.
                kept.Watcher = null;
                // Each restored row goes in just above the first "Add" row, so the placeholder
                // strip stays at the bottom and restored rows keep their order.
                lv.Items.Insert(FirstAddRowIndex(lv), new ListViewItem() { Text = kept.path, Tag = kept });
                // Restored custom paths join the rebuilt list so their own saved exclusions can be
                // matched back onto them as well.
                rebuiltPaths.Add(kept.path);
            }

            // Restore per-folder exclusions onto rebuilt rows whose path had a non-empty list before the rebuild.
            Dictionary<string, List<BackupExclusion>> exclusionsToRestore = ExclusionsToRestore(carriedExclusions, rebuiltPaths);

            if (exclusionsToRestore.Count > 0)
            {
                foreach (object o in lv.Items)
                {
                    BackupItem rebuilt = (o as ListViewItem)?.Tag as BackupItem;
                    if (rebuilt == null || rebuilt.IsAdd)
                    {
                        continue;
                    }
                    if (exclusionsToRestore.TryGetValue(RowPathKey(rebuilt.path), out List<BackupExclusion> list))
                    {
                        rebuilt.Exclusions = list;
                    }
                }
            }

            if (customRowsToRestore.Count > 0 || exclusionsToRestore.Count > 0)
            {
                VerboseLog.Log($" - Detailed list rebuilt: kept {customRowsToRestore.Count} row(s) you added yourself " + $"and {exclusionsToRestore.Count} per-folder exclusion list(s).", VerboseLog.LogLevel.Normal);
            }
        }

        private void SetupObjectsList()
        {
            InitObjectsList();

            BackupSelectionsWiz sel = selUSER_BACKUP_SELECTIONS;
            // Any sizing pass still running is cancelled before its rows are thrown away; a new
            // pass starts at the end.
            _sizeCts?.Cancel();

            // Named locations, AppData, installed browsers and mail clients, cloud folders and Start Menu.
            System.Windows.Forms.ListView lv = listViewBackupObjects;

            // Marks the row just added as one that gets no folder watcher of its own.
            void MarkNoWatch()
            {
                // This reads the last row, so it must be called straight after the AddObject it
                // refers to.
                ((BackupItem)lv.Items[lv.Items.Count - 1].Tag).NoWatch = true;
            }

            // SetupObjectsList is re-run on every wizard edit / browser-wizard save, so a user's custom rows are not left behind by the clear below.
            // First, snapshot the custom rows the user added to this instance's list.
            List<BackupItem> carriedCustomRows = CaptureCustomRows();

            // Per-folder exclusion lists are re-remembered onto the rebuilt rows below.
            // Then remember which backup source had which per-folder exclusions before the rebuild strands the old items.
            Dictionary<string, List<BackupExclusion>> carriedExclusions = CaptureExclusionsByPath();

            // Both snapshots must be taken before the watchers are disposed and the items cleared,
            // because they read from the old rows.
            DisposeFolderWatchers();
            lv.Items.Clear();
            _loadProgress?.SetDetail("your personal folders (Desktop, Documents, Downloads…)");
            // Backup type and the include checkbox are stored per row, seeded from the Backup Selections wizard.

            AddObject(lv, "Desktop", sel != null ? sel.DesktopBackupType : null, KnownLocations.Desktop, sel != null ? sel.Desktop : false, true);
            AddObject(lv, "Documents", sel != null ? sel.DocumentsBackupType : null, KnownLocations.Documents, sel != null ? sel.Documents : false, true);
            AddObject(lv, "Downloads", sel != null ? sel.DownloadsBackupType : null, KnownLocations.Downloads, sel != null ? sel.Downloads : false, true);
            AddObject(lv, "Music", sel != null ? sel.MusicBackupType : null, KnownLocations.Music, sel != null ? sel.Music : false, true);
            AddObject(lv, "Pictures", sel != null ? sel.PicturesBackupType : null, KnownLocations.Pictures, sel != null ? sel.Pictures : false, true);
            AddObject(lv, "Videos", sel != null ? sel.VideosBackupType : null, KnownLocations.Videos, sel != null ? sel.Videos : false, true);
            _loadProgress?.SetDetail("AppData (Local, LocalLow, Roaming)");
            // AppData root + its Local / LocalLow / Roaming subfolders as separate backup-source rows, none with a watcher of its own.
            string baseAppData = KnownLocations.AppDataRoot;
            AddObject(lv, "AppData", sel != null ? sel.AppDataBackupType : null, baseAppData, sel != null ? sel.AppData : false, true);
            MarkNoWatch();
            // The AppData row's scan skips the three subfolders that have rows of their own.
            BackupItem baseRow = (BackupItem)lv.Items[lv.Items.Count - 1].Tag;
            // Without these entries the AppData row would count Local, LocalLow and Roaming a
            // second time on top of their own rows.
            baseRow.ExcludeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                System.IO.Path.Combine(baseAppData, "Local"),
                System.IO.Path.Combine(baseAppData, "LocalLow"),
                System.IO.Path.Combine(baseAppData, "Roaming")
            };
            AddObject(lv, "AppData Local", sel != null ? sel.AppDataLocalBackupType : null, System.IO.Path.Combine(baseAppData, "Local"), sel != null ? sel.AppDataLocal : false, true);
            MarkNoWatch();
            AddObject(lv, "AppData LocalLow", sel != null ? sel.AppDataLocalLowBackupType : null, System.IO.Path.Combine(baseAppData, "LocalLow"), sel != null ? sel.AppDataLocalLow : false, true);
            MarkNoWatch();
            AddObject(lv, "AppData Roaming", sel != null ? sel.AppDataRoamingBackupType : null, System.IO.Path.Combine(baseAppData, "Roaming"), sel != null ? sel.AppDataRoaming : false, true);
            MarkNoWatch();
            // Installed browsers - one row per profile folder found.
            _loadProgress?.SetDetail("installed web browsers (Edge, Chrome, Firefox, Opera, Brave)");
            foreach ((string name, string folders, string backupType, bool chk) in new[]
            {
                ("Edge", KnownLocations.GetBrowserEdgeFolders(), sel != null ? sel.EdgeBackupType : null, sel != null ? sel.Edge : false),
                ("Chrome", KnownLocations.GetBrowserChromeFolders(), sel != null ? sel.ChromeBackupType : null, sel != null ? sel.Chrome : false),
                ("Firefox", KnownLocations.GetBrowserFirefoxFolders(), sel != null ? sel.FirefoxBackupType : null, sel != null ? sel.Firefox : false),
                ("Opera", KnownLocations.GetBrowserOperaFolders(), sel != null ? sel.OperaBackupType : null, sel != null ? sel.Opera : false),
                ("Brave", KnownLocations.GetBrowserBreaveFolders(), sel != null ? sel.BraveBackupType : null, sel != null ? sel.Brave : false),
            })
            {
                if (string.IsNullOrEmpty(folders)) continue;
                // The folder lists come as comma-separated strings, so a path that itself contains
                // a comma would be split in two.
                foreach (string f in folders.Split(','))
                {
                    string profile = System.IO.Path.GetFileName(f.TrimEnd('\\'));
                    // For example a profile folder ending in \Default gives the row "Chrome -
                    // Default Profile".
                    if (profile.Equals("Default", StringComparison.OrdinalIgnoreCase)) profile = "Default Profile";
                    AddObject(lv, name + " - " + profile, backupType, f, chk, true);
                }
            }

            // Installed mail clients - Outlook folders (named by whether they live under Local or Roaming) and Thunderbird's folders.
            _loadProgress?.SetDetail("installed mail clients (Outlook, Thunderbird)");
            foreach ((string name, string folders, string backupType, bool chk) in new[]
            {
                ("Outlook", KnownLocations.GetOutlookRelatedFolders(), sel != null ? sel.OutlookBackupType : null, sel != null ? sel.Outlook : false),
                ("Thunderbird", KnownLocations.GetThunderbirdRelatedFolders(), sel != null ? sel.ThunderbirdBackupType : null, sel != null ? sel.Thunderbird : false),
            })
            {
                if (string.IsNullOrEmpty(folders)) continue;
                foreach (string f in folders.Split(','))
                {
                    string label = System.IO.Path.GetFileName(f.TrimEnd('\\'));
                    if (label.Equals("Outlook", StringComparison.OrdinalIgnoreCase))
                        label = f.IndexOf(@"\Local\", StringComparison.OrdinalIgnoreCase) >= 0 ? "Data Files (Local)" : "Settings (Roaming)";
                    AddObject(lv, name + " - " + label, backupType, f, chk, true);
                }
            }

            // Cloud sync clients: OneDrive & Dropbox, one row per registered folder.
            _loadProgress?.SetDetail("cloud storage (OneDrive)");
            string allRegisteredOneDrivePaths = KnownLocations.GetOneDriveFolders();
            if (!string.IsNullOrEmpty(allRegisteredOneDrivePaths))
            {
                Bitmap oneDriveRowIcon = null;
                try
                {
                    // The icon is loaded once and shared by every OneDrive row; if loading fails
                    // the rows keep the icon from their own path.
                    oneDriveRowIcon = IconForPath(EXELocator.GetAppPath("onedrive"));
                }
                catch (Exception ex)
                {
                    VerboseLog.Log("OneDrive row icon could not be loaded." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                }
                foreach (string f in allRegisteredOneDrivePaths.Split(','))
                {
                    string odRowName = System.IO.Path.GetFileName(f.TrimEnd('\\'));
                    // A drive root has no file name after trimming, so the full path is shown as
                    // the row name instead.
                    if (string.IsNullOrEmpty(odRowName)) odRowName = f;
                    if (odRowName.Equals("OneDrive", StringComparison.OrdinalIgnoreCase))
                    {
                        odRowName = "Personal";
                    }
                    else if (odRowName.StartsWith("OneDrive - ", StringComparison.OrdinalIgnoreCase))
                    {
                        // For example "OneDrive - Contoso" is shown as "OneDrive - Contoso" again,
                        // after the prefix is stripped and added back, rather than the doubled
                        // "OneDrive - OneDrive - Contoso".
                        odRowName = odRowName.Substring("OneDrive - ".Length);
                    }
                    AddObject(lv, "OneDrive - " + odRowName, sel != null ? sel.OneDriveBackupType : null, f, sel != null ? sel.OneDrive : false, true);
                    if (oneDriveRowIcon != null)
                    {
                        ((BackupItem)lv.Items[lv.Items.Count - 1].Tag).Icon = oneDriveRowIcon;
                    }
                    MarkNoWatch();
                }
            }

            _loadProgress?.SetDetail("cloud storage (Dropbox)");
            string allRegisteredDropboxPaths = KnownLocations.GetDropboxFolders();
            if (!string.IsNullOrEmpty(allRegisteredDropboxPaths))
            {
                Bitmap dropboxRowIcon = null;
                try
                {
                    dropboxRowIcon = IconForPath(EXELocator.GetAppPath("dropbox"));
                }
                catch (Exception ex)
                {
                    VerboseLog.Log("Dropbox row icon could not be loaded." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                }
                foreach (string f in allRegisteredDropboxPaths.Split(','))
                {
                    string dropboxRowName = System.IO.Path.GetFileName(f.TrimEnd('\\'));
                    if (string.IsNullOrEmpty(dropboxRowName)) dropboxRowName = f;
                    if (dropboxRowName.Equals("Dropbox", StringComparison.OrdinalIgnoreCase))
                    {
                        dropboxRowName = "Personal";
                    }
                    AddObject(lv, "Dropbox - " + dropboxRowName, sel != null ? sel.DropboxBackupType : null, f, sel != null ? sel.Dropbox : false, true);
                    if (dropboxRowIcon != null)
                    {
                        ((BackupItem)lv.Items[lv.Items.Count - 1].Tag).Icon = dropboxRowIcon;
                    }
                    MarkNoWatch();
                }
            }

            // Start Menu icons (shortcuts).
            AddObject(lv, "Start Menu Icons (Common)", sel != null ? sel.StartMenuBackupType : null, KnownLocations.StartMenuCommon, sel != null ? sel.StartMenu : false, true);
            // Both Start Menu rows share the same backup type and checkbox from the wizard.
            AddObject(lv, "Start Menu Icons", sel != null ? sel.StartMenuBackupType : null, KnownLocations.StartMenuUser, sel != null ? sel.StartMenu : false, true);
            // The "Add" placeholder rows go at the bottom: a favourite folder, a favourite file, any folder, any file.
            AddAddRow(lv, "Add Fav Folders", "Add one of your saved favourite folders", bIsFavRow: true);
            // Passes false for the file and favourite-folder flags so only the favourite-file flag
            // is set.
            AddAddRow(lv, "Add Fav Files", "Add one of your saved favourite files", false, false, bIsFavFileRow: true);
            AddAddRow(lv, "Add a folder", "Browse for any folder on this PC");
            AddAddRow(lv, "Add a file", "Browse for any file on this PC", true);

            // Finally, put back any carried custom rows and matching per-folder exclusions that weren't rebuilt from a known profile folder.
            RestoreCarriedRows(carriedCustomRows, carriedExclusions);

            // Start the background folder size pass and refresh the totals.
            _loadProgress?.SetDetail($"{lv.Items.Count} row(s) found - starting the folder size scan");
            AlignObjectsListToProgressBar();
            UpdateScanProgress();
            // The list must be fully built first, because the sizing pass works from the rows that
            // are present now.
            StartSizingPass();

            UpdateBackupTotals();
        }

        /// <summary>Adds one backup-source row.</summary>
        private void AddObject(System.Windows.Forms.ListView lv, string name, string backupType, string path, bool chk, bool bIsFolder)
        {
            // Folder rows pack the type and path into one sub-line split by "|", as in Backup Type
            // "Full"| Path "C:\x"; file rows show only the path.
            string sub = bIsFolder ? $"Backup Type \"{backupType}\"| Path \"{path}\"" : path;

            // Folder rows start out waiting for the sizing pass; other rows have nothing to size.
            BackupItem newRow = new BackupItem()
            {
                Name = name,
                Sub = sub,
                BackupType = backupType ?? "",
                Checked = chk,
                Initial = FirstLetter(name),
                Tint = System.Drawing.Color.FromArgb(42, 111, 219),
                path = path,
                IsFolder = bIsFolder,
                State = bIsFolder ? ScanState.Pending : ScanState.NotApplicable,
                DriveKind = bIsFolder ? DriveMediaInfo.GetDriveMediaKind(path) : "",
                Icon = bIsFolder ? IconForPath(path) : null,
                // Health of the drive the folder sits on.
                HealthTag = bIsFolder ? HealthTagForPath(path) : null,
            };
            // The Tag holds the BackupItem that every handler and the painting code read back.
            lv.Items.Add(new ListViewItem() { Text = name, Tag = newRow });
        }

        private void AddObject(System.Windows.Forms.ListView lv, string name, string sub, bool chk, bool bIsFolder)
        {
            // This overload passes the subtitle on as the path and leaves the backup type empty.
            AddObject(lv, name, "", sub, chk, bIsFolder);
        }

        // Bottom Add strip: bIsFileRow marks the file row; bIsFavRow/bIsFavFileRow mark the saved-favourites rows (folders / files).
        private void AddAddRow(System.Windows.Forms.ListView lv, string name, string sub, bool bIsFileRow = false, bool bIsFavRow = false, bool bIsFavFileRow = false)
        {
            // EnsureVisible scrolls each new placeholder into view, so after a rebuild the list
            // ends up scrolled to the bottom.
            lv.Items.Add(new ListViewItem() { Text = name, Tag = new BackupItem() { Name = name, Sub = sub, IsAdd = true, IsAddFile = bIsFileRow, IsAddFav = bIsFavRow, IsAddFavFile = bIsFavFileRow, State = ScanState.NotApplicable } }).EnsureVisible();
        }


    }

}
