using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace BudgieBackupSysTray;

/// <summary>
/// The "fav folders" manager: a list of folders, each with an optional one-line note and the
/// folders, files and size counted in the background (remembered figures shown until then).
/// </summary>
[SupportedOSPlatform("windows")]
sealed class FormFavFolders : Form
{
    private readonly Icon? _icon;

    private readonly ListView _list;
    private readonly Label    _status;
    private readonly Button   _btnAdd;
    private readonly Button   _btnEdit;
    private readonly Button   _btnDelete;
    private readonly Button   _btnClose;

    private const int WidthPath    = 430;
    private const int WidthNote    = 300;
    private const int WidthFolders = 90;
    private const int WidthFiles   = 90;
    private const int WidthSize    = 90;

    /// <summary>The working copy. Mutated by Add/Edit/Delete, then persisted with <see cref="FavFolders.SaveAll"/>.</summary>
    private List<FavFolder> _folders = new();

    /// <summary>One row per saved folder, in saved order (<see cref="FavFolderRow.Index"/>), for the counting pass.</summary>
    private readonly List<FavFolderRow> _rows = new();
    private readonly List<ListViewItem> _items = new();

    private readonly FavFolderScanner _scanner;

    private int _sortColumn = -1;
    private bool _sortAscending = true;

    public FormFavFolders(Icon? icon)
    {
        _icon = icon;

        Text = "Manage Fav Folders";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize    = new(1080, 600);
        MinimumSize   = new(680, 460);
        ShowInTaskbar = true;
        MaximizeBox   = true;
        MinimizeBox   = true;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode       = AutoScaleMode.Font;
        Font                = SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont;
        if (icon != null)
        {
            try { Icon = (Icon)icon.Clone(); } catch { /* fall back to the default window icon */ }
        }

        var header = new Label
        {
            Dock      = DockStyle.Top,
            Height    = 44,
            Padding   = new(12, 10, 12, 4),
            Text      = "Folders you want kept, saved with a note - offered back to you when building a backup.",
        };

        _list = new ListView
        {
            Dock           = DockStyle.Fill,
            View           = View.Details,
            FullRowSelect  = true,
            MultiSelect    = false,
            HideSelection  = false,
            GridLines      = true,
            ShowItemToolTips = true,
        };
        _list.Columns.Add("Folder",  WidthPath);
        _list.Columns.Add("Note",    WidthNote);
        _list.Columns.Add("Folders", WidthFolders, HorizontalAlignment.Right);
        _list.Columns.Add("Files",   WidthFiles,   HorizontalAlignment.Right);
        _list.Columns.Add("Size",    WidthSize,    HorizontalAlignment.Right);

        _status = new Label
        {
            Dock      = DockStyle.Bottom,
            Height    = 26,
            Padding   = new(12, 4, 12, 4),
            Text      = "",
            ForeColor = Color.FromArgb(96, 96, 96),
        };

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
            int x = 12;
            foreach (var b in new[] { _btnAdd, _btnEdit, _btnDelete })
            {
                b.Location = new(x, 11);
                x += b.Width + 8;
            }
            _btnClose.Location = new(footer.ClientSize.Width - _btnClose.Width - 12, 11);
        }
        footer.Resize += (_, _) => Layout();
        Layout();

        Controls.Add(_list);
        Controls.Add(header);
        Controls.Add(_status);
        Controls.Add(footer);
        CancelButton = _btnClose;

        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        _list.ItemActivate += (_, _) => EditSelected();
        _list.ColumnClick += (_, e) => SortBy(e.Column);

        _scanner = new FavFolderScanner(UpdateRow, () => FavFolderCountCache.Remember(_rows));

        Reload();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The first count waits until the form is shown, so its row updates have a window to land on.
        _scanner.Start(_rows.ToList());
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Counts that finished before an unfinished pass was closed are remembered too.
        FavFolderCountCache.Remember(_rows);
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _scanner.Dispose();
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

    /// <summary>Re-reads the saved folder list, gives each row its remembered figures and rebuilds the grid.</summary>
    private void Reload()
    {
        _folders = FavFolders.LoadAll();

        _rows.Clear();
        for (int i = 0; i < _folders.Count; i++)
        {
            _rows.Add(new FavFolderRow(_folders[i], i));
        }
        FavFolderCountCache.Seed(_rows);

        _list.BeginUpdate();
        _list.Items.Clear();
        _items.Clear();
        foreach (var row in _rows)
        {
            var item = new ListViewItem(row.Path) { Tag = row };
            item.SubItems.Add(row.Folder.Note);
            item.SubItems.Add("");
            item.SubItems.Add("");
            item.SubItems.Add("");
            FillRow(item, row);
            _list.Items.Add(item);
            _items.Add(item);
        }
        _list.EndUpdate();

        UpdateStatus();
        UpdateButtons();

        // A new pass cancels the one still counting the old rows. Before the window is shown,
        // the first pass is left to OnShown.
        if (IsHandleCreated && Visible)
        {
            _scanner.Start(_rows.ToList());
        }
    }

    private static void FillRow(ListViewItem item, FavFolderRow row)
    {
        item.SubItems[2].Text = FavFolderScan.CountText(row, folders: true);
        item.SubItems[3].Text = FavFolderScan.CountText(row, folders: false);
        item.SubItems[4].Text = FavFolderScan.SizeText(row);
        item.ToolTipText = FavFolderScan.RowToolTip(row);
    }

    /// <summary>Shows one row's latest figures, if that row is still in the grid.</summary>
    private void UpdateRow(FavFolderRow row)
    {
        if (IsDisposed || Disposing)
        {
            return;
        }
        if (InvokeRequired)
        {
            try { BeginInvoke(() => UpdateRow(row)); } catch { /* closed meanwhile */ }
            return;
        }
        // A row of a pass superseded by Reload is no longer the Tag of the item at its index.
        if (row.Index < 0 || row.Index >= _items.Count || _items[row.Index].Tag != row)
        {
            return;
        }
        FillRow(_items[row.Index], row);
    }

    /// <summary>Clicking a column sorts by it; clicking it again reverses the order.</summary>
    private void SortBy(int column)
    {
        _sortAscending = column != _sortColumn || !_sortAscending;
        _sortColumn = column;
        _list.ListViewItemSorter = new FavFolderRowComparer(column, _sortAscending);
        _list.Sort();
    }

    private void UpdateStatus()
    {
        if (IsDisposed || _status.IsDisposed)
        {
            return;
        }
        _status.Text = _folders.Count == 0
            ? "No folders saved yet. Add... browses for one, or lets you type a path."
            : _folders.Count == 1
                ? "1 folder saved."
                : $"{_folders.Count} folders saved.";
    }

    private void UpdateButtons()
    {
        bool hasSelection = SelectedFolder() != null;
        _btnEdit.Enabled = hasSelection;
        _btnDelete.Enabled = hasSelection;
    }

    /// <summary>The selected row's <see cref="FavFolder"/>; rows carry their own, whatever the sort order.</summary>
    private FavFolder? SelectedFolder()
        => _list.SelectedItems.Count > 0 ? (_list.SelectedItems[0].Tag as FavFolderRow)?.Folder : null;

    private void AddNew()
    {
        using var edit = new FormFavFolderEdit(_icon, null, FavKind.Folders);
        if (edit.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        switch (FavFolders.AddIfNew(edit.Result.Path, edit.Result.Note))
        {
            case FavAddResult.Added:
                Reload();
                break;
            case FavAddResult.AlreadySaved:
                DialogLog.Show(this,
                    "That folder is already in your favourites:\r\n\r\n" + edit.Result.Path,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                break;
            case FavAddResult.Invalid:
                DialogLog.Show(this,
                    "That is not a usable folder path.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                break;
            default:
                ReportSaveFailure();
                break;
        }
    }

    private void EditSelected()
    {
        var folder = SelectedFolder();
        if (folder == null)
        {
            return;
        }
        using var edit = new FormFavFolderEdit(_icon, folder, FavKind.Folders);
        if (edit.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        var others = _folders.Where(f => f != folder).ToList();
        if (FavStore.ContainsPath(others, edit.Result.Path))
        {
            DialogLog.Show(this,
                "Another favourite already has that path:\r\n\r\n" + edit.Result.Path,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        folder.Path = edit.Result.Path;
        folder.Note = edit.Result.Note;
        Save();
    }

    private void DeleteSelected()
    {
        var folder = SelectedFolder();
        if (folder == null)
        {
            return;
        }
        // Default to No: deleting a saved folder loses its note, and there is no undo.
        if (DialogLog.Show(this,
                "Remove this saved folder?\r\n\r\n" + folder.Path,
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        _folders.Remove(folder);
        Save();
    }

    /// <summary>Persists <see cref="_folders"/> and refreshes the grid.</summary>
    private void Save()
    {
        if (!FavFolders.SaveAll(_folders))
        {
            ReportSaveFailure();
        }
        Reload();
    }

    private void ReportSaveFailure()
    {
        DialogLog.Show(this,
            "Could not save your favourite folders to the registry.\r\n\r\nSee the log for details:\r\n" + (VerboseLog.LogFilePath ?? "(logging disabled)"),
            Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
