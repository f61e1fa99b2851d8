/*
 * A dialog that searches the ticked backup locations for files by name and lists each hit with its
 * folder, size and the backup location that holds it. The constructor turns folder locations into
 * name-and-prefix pairs, lays out the controls and wires the events; when the dialog opens with
 * text already in the box, it searches at once. SearchAsync walks every location on the thread
 * pool, then fills the list on the UI thread. A new search or closing the dialog cancels the one
 * still running. A selected row can be opened in Explorer, or its folder can be handed to the
 * AddFolderToBackup callback.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// Searches the ticked backup folders for files by name (substring, or * and ? wildcards),
    /// shows which backup location holds each, opens a result's folder, and adds a result's
    /// folder to the backup through <see cref="AddFolderToBackup"/>.
    /// </summary>
    internal sealed class FormSearchBackup : Form
    {
        /// <summary>
        /// A null list becomes empty, so the search and the prefix build need no null checks.
        /// </summary>
        private readonly List<SelectedBackupFolder> _folders;
        /// <summary>
        /// Pairs of location name and path prefix, made from folder entries only and ordered
        /// longest path first.
        /// </summary>
        private readonly (string, string)[] _prefixes;
        private readonly TextBox _txtSearch = new TextBox();
        private readonly Button _btnSearch = new Button { Text = "&Search" };
        private readonly ListView _results = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        private readonly Button _btnOpen = new Button { Text = "Open location", Enabled = false };
        private readonly Button _btnAdd = new Button { Text = "Add its folder to the backup", Enabled = false };
        private readonly Label _lblStatus = new Label { AutoEllipsis = true };
        /// <summary>
        /// Source for the current search; each new search cancels the one before it.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>Adds a folder as a new backup row; false when it was not added.</summary>
        public Func<string, bool> AddFolderToBackup { get; set; }

        public FormSearchBackup(List<SelectedBackupFolder> folders, string text)
        {
            _folders = folders ?? new List<SelectedBackupFolder>();
            // The most specific location comes first, so a nested folder is reported by its own name.
            _prefixes = _folders.Where(f => !f.IsFile)
                .OrderByDescending(f => f.Path.Length)
                .Select(f => (f.Name, SearchLogic.MakePrefix(SearchLogic.NormalizeFolderPath(f.Path))))
                .ToArray();

            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Font = SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont;
            Text = "Search Backup";
            Icon = AppIcon.Icon;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(820, 480);

            _txtSearch.SetBounds(12, 12, 600, 24);
            // Starting text; if it is not blank, a search runs when the dialog is shown.
            _txtSearch.Text = text ?? "";
            _btnSearch.SetBounds(620, 11, 90, 26);
            _results.SetBounds(12, 46, 796, 360);
            _results.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _results.Columns.Add("Name", 220);
            _results.Columns.Add("Folder", 330);
            _results.Columns.Add("Size", 90, HorizontalAlignment.Right);
            _results.Columns.Add("Backed up in", 140);
            _btnOpen.SetBounds(12, 414, 120, 28);
            _btnAdd.SetBounds(140, 414, 200, 28);
            _btnOpen.Anchor = _btnAdd.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _lblStatus.SetBounds(12, 450, 796, 20);
            _lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.AddRange(new Control[] { _txtSearch, _btnSearch, _results, _btnOpen, _btnAdd, _lblStatus });
            // Enter runs the search.
            AcceptButton = _btnSearch;

            _btnSearch.Click += async (_, _) => await SearchAsync();
            // Both buttons work only with exactly one selected row whose Tag is a path string.
            _results.SelectedIndexChanged += (_, _) => _btnOpen.Enabled = _btnAdd.Enabled = SelectedPath() != null;
            _results.DoubleClick += (_, _) => OpenLocation();
            _btnOpen.Click += (_, _) => OpenLocation();
            _btnAdd.Click += (_, _) =>
            {
                // The folder is the directory of the selected file.
                string folder = Path.GetDirectoryName(SelectedPath() ?? "");
                // The folder counts as added only when it is not empty, the callback is set and
                // the callback returns true.
                bool added = !string.IsNullOrEmpty(folder) && AddFolderToBackup != null && AddFolderToBackup(folder);
                _lblStatus.Text = added ? "Added \"" + folder + "\" to the backup." : "\"" + folder + "\" was not added (it is already listed or no longer exists).";
            };
            // Searches at once when the dialog opens with non-blank text.
            Shown += async (_, _) => { if (_txtSearch.Text.Trim().Length > 0) await SearchAsync(); };
            // Closing cancels a running search, which then returns without touching the list.
            FormClosed += (_, _) => _cts?.Cancel();
        }

        private string SelectedPath() =>
            _results.SelectedItems.Count == 1 ? _results.SelectedItems[0].Tag as string : null;

        private void OpenLocation()
        {
            string path = SelectedPath();
            if (path == null) return;
            // Whether the file exists and whether its parent folder exists decide between
            // selecting the file in Explorer, opening its folder, or doing nothing.
            string args = SearchLogic.ChooseLocationTarget(File.Exists(path), Directory.Exists(Path.GetDirectoryName(path))) switch
            {
                SearchLogic.LocationTarget.SelectFile => SearchLogic.ExplorerSelectArguments(path),
                SearchLogic.LocationTarget.Folder => "\"" + Path.GetDirectoryName(path) + "\"",
                _ => null
            };
            if (args == null) return;
            // A failed Explorer start is logged.
            try { Process.Start("explorer.exe", args); }
            catch (Exception ex) { VerboseLog.Log("FormSearchBackup: explorer.exe " + args + " failed: " + ex.Message, VerboseLog.LogLevel.High); }
        }

        private async Task SearchAsync()
        {
            // The local cts keeps this search bound to its own token after a later search replaces
            // _cts.
            _cts?.Cancel();
            var cts = _cts = new CancellationTokenSource();
            // The name matcher is built once from the text, before the walk starts.
            Func<string, bool> matches = SearchLogic.BuildNameMatcher(_txtSearch.Text);
            _results.Items.Clear();
            _lblStatus.Text = "Searching…";
            var found = new List<FileInfo>();
            // found is filled only by this background walk and is read after the await.
            await Task.Run(() =>
            {
                foreach (var f in _folders)
                {
                    if (cts.IsCancellationRequested) return;
                    if (f.IsFile)
                    {
                        if (File.Exists(f.Path) && matches(Path.GetFileName(f.Path))) found.Add(new FileInfo(f.Path));
                        continue;
                    }
                    var pending = new Stack<string>();
                    pending.Push(f.Path);
                    // Depth-first walk with an explicit stack. The 10000 cap is checked once per
                    // directory, so the last directory read can push the count past it.
                    while (pending.Count > 0 && !cts.IsCancellationRequested && found.Count < 10000)
                    {
                        var dir = new DirectoryInfo(pending.Pop());
                        try
                        {
                            foreach (var file in dir.EnumerateFiles()) if (matches(file.Name)) found.Add(file);
                            foreach (var sub in dir.EnumerateDirectories()) pending.Push(sub.FullName);
                        }
                        catch (Exception) { }
                    }
                }
            });
            // A search that was replaced or closed drops its results.
            if (cts.IsCancellationRequested || IsDisposed) return;
            _results.BeginUpdate();
            // Nested ticked folders can reach the same file more than once, so hits are merged by
            // full path, ignoring case, and the first is kept.
            foreach (var file in found.GroupBy(x => x.FullName, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
            {
                (bool backedUp, string where) = SearchLogic.CheckBackedUp(file.FullName, _prefixes);
                long size = 0;
                // A length that cannot be read is shown as 0.
                try { size = file.Length; } catch { }
                // Tag holds the full path that SelectedPath reads.
                var item = new ListViewItem(file.Name) { Tag = file.FullName };
                item.SubItems.Add(file.DirectoryName);
                item.SubItems.Add(SearchLogic.FormatBytes(size));
                item.SubItems.Add(backedUp ? where : "-");
                _results.Items.Add(item);
            }
            _results.EndUpdate();
            // The count shown is found.Count, taken before duplicates are merged.
            _lblStatus.Text = found.Count + " file(s) found in the " + _folders.Count + " ticked location(s).";
        }
    }
}
