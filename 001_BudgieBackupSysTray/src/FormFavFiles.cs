using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BudgieBackupSysTray;

/// <summary>
/// The "fav files" manager: a flat list of individual files, each with an optional one-line
/// note explaining what it is.
/// </summary>
[SupportedOSPlatform("windows")]
sealed class FormFavFiles : Form
{
    private readonly Icon? _icon;

    private readonly ListView _list;
    private readonly Label    _status;
    private readonly Button   _btnAdd;
    private readonly Button   _btnEdit;
    private readonly Button   _btnDelete;
    private readonly Button   _btnClose;

    private const int WidthPath     = 430;
    private const int WidthNote     = 300;
    private const int WidthSize     = 90;
    private const int WidthModified = 130;
    private const int WindowSlack   = 60;

    /// <summary>The working copy. Mutated by Add/Edit/Delete, then persisted with <see cref="FavFiles.SaveAll"/>.</summary>
    private List<FavFolder> _files = new();

    /// <summary>One row per saved path, index-aligned with <see cref="_files"/>, for the streamed stats pass.</summary>
    private readonly List<ListViewItem> _items = new();

    /// <summary>Cancelled when the list is rebuilt or the form closes, so a stale stats pass can't write to a recycled item.</summary>
    private CancellationTokenSource _statCts = new();

    public FormFavFiles(Icon? icon)
    {
        _icon = icon;

        Text = "Manage Fav Files";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize    = new(1010, 600);
        MinimumSize   = new(680, 460);
        ShowInTaskbar = true;
        MaximizeBox   = true;
        MinimizeBox   = true;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode       = AutoScaleMode.Font;
        Font                = SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont;
        // Clone rather than share the caller's icon instance.
        if (icon != null)
        {
            // If cloning fails the window keeps the default icon rather than failing to open.
            try { Icon = (Icon)icon.Clone(); } catch { /* fall back to the default window icon */ }
        }

        // --- Header ---
        var header = new Label
        {
            Dock      = DockStyle.Top,
            Height    = 44,
            Padding   = new(12, 10, 12, 4),
            Text      = "Files you want kept, saved with a note - offered back to you when building a backup.",
        };

        _list = new ListView
        {
            Dock          = DockStyle.Fill,
            View          = View.Details,
            FullRowSelect = true,
            MultiSelect   = false,
            HideSelection = false,
            GridLines     = true,
        };
        _list.Columns.Add("File",          WidthPath);
        _list.Columns.Add("Note",          WidthNote);
        _list.Columns.Add("Size",          WidthSize,    HorizontalAlignment.Right);
        _list.Columns.Add("Date Modified", WidthModified);

        _status = new Label
        {
            Dock      = DockStyle.Bottom,
            Height    = 26,
            Padding   = new(12, 4, 12, 4),
            Text      = "",
            ForeColor = Color.FromArgb(96, 96, 96),
        };

        // --- Footer buttons ---
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 52 };

        _btnAdd = MakeButton("&Add...", 110);
        _btnEdit = MakeButton("&Edit...", 110);
        _btnDelete = MakeButton("&Delete", 110);
        _btnClose = MakeButton("Close", 100);

        _btnAdd.Click += (_, _) => AddNew();
        _btnEdit.Click += (_, _) => EditSelected();
        _btnDelete.Click += (_, _) => DeleteSelected();
        _btnClose.Click += (_, _) => Close();

        footer.Controls.AddRange(new Control[] { _btnAdd, _btnEdit, _btnDelete, _btnClose });

        void Layout()
        {
            // The Close button has to be put back against the right edge whenever the footer resizes.
            int x = 12;
            foreach (var b in new[] { _btnAdd, _btnEdit, _btnDelete })
            {
                b.Location = new(x, 11);
                x += b.Width + 8;
            }
            // Close is positioned from the footer's current width, which is why Layout runs again
            // on every Resize.
            _btnClose.Location = new(footer.ClientSize.Width - _btnClose.Width - 12, 11);
        }
        footer.Resize += (_, _) => Layout();
        Layout();

        // Fill is added first and the docked edges afterwards; WinForms docks in reverse z-order,
        // so the list takes only the space the header, status and footer leave over.
        Controls.Add(_list);
        Controls.Add(header);
        Controls.Add(_status);
        Controls.Add(footer);
        // Deliberately not AcceptButton: Enter on a file row must edit it, as a double-click does.
        // CancelButton still gives Esc -> Close.
        CancelButton = _btnClose;

        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        _list.ItemActivate += (_, _) => EditSelected();

        Reload();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The first stats pass waits until the form is shown, so BeginInvoke has a window handle
        // to post to.
        BeginStatPass();
    }

    /// <summary>
    /// Cancels the stats pass when the form is disposed, so a slow pass stops when the dialog tears down.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling first lets a running pass stop at its next token check before the source
            // is disposed.
            try { _statCts.Cancel(); } catch (ObjectDisposedException) { /* habitual extra Dispose */ }
            _statCts.Dispose();
        }
        base.Dispose(disposing);
    }

    private Button MakeButton(string text, int width)
        => new()
        {
            Text     = text,
            Size     = new(width, 30),
            Anchor   = AnchorStyles.Left | AnchorStyles.Top,
        };

    /// <summary>Re-reads the saved file list and rebuilds the grid.</summary>
    private void Reload()
    {
        // Cancel the previous pass before _items is cleared, so its queued results are discarded
        // by SetRowStats instead of landing on the new rows.
        _statCts.Cancel();
        _statCts.Dispose();
        _statCts = new CancellationTokenSource();

        // Reload always re-reads from the store, so after Save the grid shows what was persisted
        // rather than the in-memory edits, even when saving failed.
        _files = FavFiles.LoadAll();

        _list.BeginUpdate();
        _list.Items.Clear();
        _items.Clear();
        foreach (var f in _files)
        {
            // Size and modified are stat'd on a background thread afterwards (BeginStatPass)
            var item = new ListViewItem(f.Path)
            {
                Tag         = f,
                ToolTipText = f.Path,
            };
            item.SubItems.Add(f.Note);
            // Placeholder until the stats pass fills column 2; column 3 stays empty for a missing
            // or unreadable file.
            item.SubItems.Add("…");
            item.SubItems.Add("");
            _list.Items.Add(item);
            _items.Add(item);
        }
        _list.EndUpdate();

        UpdateStatus();
        UpdateButtons();

        // The window may already be on screen when a child dialog returns, so restart the
        // stats pass then. Before it's shown, BeginStatPass is deferred to OnShown.
        if (IsHandleCreated && Visible)
        {
            BeginStatPass();
        }
    }

    /// <summary>
    /// Stats every saved file on a background thread, streaming each result back to its row as
    /// it arrives, so slow drives or shares don't freeze the window.
    /// Cancelled (and restarted) whenever the list is reloaded.
    /// </summary>
    private void BeginStatPass()
    {
        var paths = _files.Select(f => f.Path).ToArray();
        var token = _statCts.Token;
        // Snapshot the paths on the GUI thread so the worker never reads _files while
        // Add/Edit/Delete replace or mutate it; row indexes in this snapshot match _items because
        // both come from the same Reload.
        _ = Task.Run(() =>
        {
            for (int i = 0; i < paths.Length; i++)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // modified starts empty so the "not found" and "not readable" paths leave the date
                // column blank.
                string size, modified = "";
                try
                {
                    var info = new FileInfo(paths[i]);
                    if (info.Exists)
                    {
                        size = FormatBytes(info.Length);
                        modified = info.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
                    }
                    else
                    {
                        size = "not found";
                    }
                }
                catch (Exception ex)
                {
                    VerboseLog.Write($"FormFavFiles: could not read {paths[i]} ({ex.GetType().Name}: {ex.Message}).");
                    size = "not readable";
                }
                // Check again after the stat, which can block for a long time on a slow share; a
                // Reload in the meantime would make this row index point at a different file.
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // Copy the loop values into locals so the queued callback captures this
                // iteration's values rather than the shared loop variable.
                int row = i;
                string sizeText = size, modifiedText = modified;
                try
                {
                    // BeginInvoke, not Invoke, so the worker never waits on the GUI thread; the
                    // token travels with the callback so SetRowStats can drop results from a
                    // cancelled pass.
                    BeginInvoke(() => SetRowStats(token, row, sizeText, modifiedText));
                }
                catch
                {
                    // The window was closed while we were stat'ing - stop quietly rather than
                    // queueing one invoke per remaining path, each of which would throw anyway.
                    return;
                }
            }
        });
    }

    /// <summary>Writes one row's stats on the GUI thread, if that row and pass still exist.</summary>
    private void SetRowStats(CancellationToken token, int row, string size, string modified)
    {
        // The token check is what stops a stale result: after Reload, _items holds new rows, and
        // the old row number could be in range but belong to a different file.
        if (IsDisposed || Disposing || token.IsCancellationRequested)
        {
            return; // Reload() or teardown ran after this callback was queued - the row is stale.
        }
        if (row < 0 || row >= _items.Count)
        {
            return;
        }
        try
        {
            var item = _items[row];
            item.SubItems[2].Text = size;
            item.SubItems[3].Text = modified;
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>Formats a byte count as B, KB, MB or GB.</summary>
    private static string FormatBytes(long b)
    {
        // A negative length is shown as "n/a" rather than being formatted.
        if (b < 0)            return "n/a";
        // Values of 10 GB and above drop the decimal: 15 GB shows "15 GB", while 1.5 GB shows "1.5
        // GB". MB follows the same rule.
        if (b >= 1024L * 1024 * 1024) return (b / (1024.0 * 1024 * 1024)).ToString(b >= 10L * 1024 * 1024 * 1024 ? "#,##0" : "0.0") + " GB";
        if (b >= 1024L * 1024)        return (b / (1024.0 * 1024)).ToString(b >= 10L * 1024 * 1024 ? "#,##0" : "0.0") + " MB";
        // Integer division truncates, so 1,536 bytes shows "1 KB".
        if (b >= 1024)                return (b / 1024).ToString("#,##0") + " KB";
        return b.ToString("#,##0") + " B";
    }

    private void UpdateStatus()
    {
        // May run during or after teardown, when the status label is already gone.
        if (IsDisposed || _status.IsDisposed)
        {
            return;
        }
        _status.Text = _files.Count == 0
            ? "No files saved yet. Add... browses for one, or lets you type a path."
            : _files.Count == 1
                ? "1 file saved."
                : $"{_files.Count} files saved.";
    }

    private void UpdateButtons()
    {
        bool hasSelection = SelectedFile() != null;
        _btnEdit.Enabled = hasSelection;
        _btnDelete.Enabled = hasSelection;
    }

    /// <summary>
    /// The selected row's <see cref="FavFolder"/>, index-aligned with the ListView rows.
    /// </summary>
    private FavFolder? SelectedFile()
    {
        // The two lists should be the same length; checking both bounds keeps a mismatch from
        // throwing.
        for (int i = 0; i < _items.Count && i < _files.Count; i++)
        {
            if (IsRealized(_items[i]) && _items[i].Selected)
            {
                return _files[i];
            }
        }
        return null;
    }

    /// <summary>False for an item that is attached to a ListView but has no index in it.</summary>
    private static bool IsRealized(ListViewItem item) => item.ListView == null || item.Index >= 0;

    private void AddNew()
    {
        using var edit = new FormFavFolderEdit(_icon, null, FavKind.Files);
        if (edit.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // Add goes through the store directly rather than _files; on success Reload picks up the
        // new entry from the store.
        switch (FavFiles.AddIfNew(edit.Result.Path, edit.Result.Note))
        {
            case FavAddResult.Added:
                Reload();
                break;
            case FavAddResult.AlreadySaved:
                DialogLog.Show(this,
                    "That file is already in your favourites:\r\n\r\n" + edit.Result.Path,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                break;
            case FavAddResult.Invalid:
                DialogLog.Show(this,
                    "That is not a usable file path.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                break;
            // Every result other than the three above is treated as a failed save.
            default:
                ReportSaveFailure();
                break;
        }
    }

    private void EditSelected()
    {
        var file = SelectedFile();
        if (file == null)
        {
            return;
        }
        using var edit = new FormFavFolderEdit(_icon, file, FavKind.Files);
        if (edit.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // Exclude the file being edited so that saving it under its own path, or changing only its
        // note, is not reported as a duplicate.
        var others = _files.Where(f => f != file).ToList();
        if (FavStore.ContainsPath(others, edit.Result.Path))
        {
            DialogLog.Show(this,
                "Another favourite already has that path:\r\n\r\n" + edit.Result.Path,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The entry is changed in place, and only after the duplicate check passes, so a refused
        // edit leaves _files unchanged.
        file.Path = edit.Result.Path;
        file.Note = edit.Result.Note;
        Save();
    }

    private void DeleteSelected()
    {
        var file = SelectedFile();
        if (file == null)
        {
            return;
        }
        // Default to No: deleting a saved file loses its note, and there is no undo.
        if (DialogLog.Show(this,
                "Remove this saved file?\r\n\r\n" + file.Path,
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        _files.Remove(file);
        Save();
    }

    /// <summary>Persists <see cref="_files"/> and refreshes the grid.</summary>
    private void Save()
    {
        if (!FavFiles.SaveAll(_files))
        {
            ReportSaveFailure();
        }
        // Reload runs even after a failed save, which throws away the unsaved change in _files and
        // shows the stored list again.
        Reload();
    }

    private void ReportSaveFailure()
    {
        // When logging is disabled, LogFilePath is null and the message shows "(logging disabled)"
        // instead.
        DialogLog.Show(this,
            "Could not save your favourite files to the registry.\r\n\r\nSee the log for details:\r\n" + (VerboseLog.LogFilePath ?? "(logging disabled)"),
            Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
