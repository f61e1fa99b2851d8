using System;
using System.Drawing;
using System.IO;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace BudgieBackupSysTray;

/// <summary>
/// Adds or edits one favourite: its path (browsed for or typed) and an optional one-line note.
/// The same dialog serves folders and files; <see cref="Result"/> holds what was entered on OK.
/// </summary>
[SupportedOSPlatform("windows")]
sealed class FormFavFolderEdit : Form
{
    private readonly FavKind _kind;

    private readonly TextBox _path;
    private readonly TextBox _note;
    private readonly Button  _btnBrowse;
    private readonly Button  _btnOk;
    private readonly Button  _btnCancel;

    /// <summary>The path and note entered, set when the dialog closes with OK.</summary>
    public FavFolder Result { get; private set; } = new();

    public FormFavFolderEdit(Icon? icon, FavFolder? existing, FavKind kind)
    {
        _kind = kind;
        string noun = kind == FavKind.Files ? "File" : "Folder";

        Text = (existing == null ? "Add Fav " : "Edit Fav ") + noun;
        StartPosition   = FormStartPosition.CenterParent;
        ClientSize      = new(620, 170);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox     = false;
        MinimizeBox     = false;
        ShowInTaskbar   = false;
        Font            = SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont;
        if (icon != null)
        {
            try { Icon = (Icon)icon.Clone(); } catch { /* fall back to the default window icon */ }
        }

        var pathLabel = new Label { Text = noun + ":", Location = new(12, 18), AutoSize = true };
        _path = new TextBox { Location = new(80, 15), Width = 410, Text = existing?.Path ?? "" };
        _btnBrowse = new Button { Text = "&Browse...", Location = new(498, 13), Size = new(110, 28) };

        var noteLabel = new Label { Text = "Note:", Location = new(12, 58), AutoSize = true };
        _note = new TextBox { Location = new(80, 55), Width = 528, Text = existing?.Note ?? "" };

        _btnOk = new Button { Text = "OK", Location = new(392, 122), Size = new(100, 30) };
        _btnCancel = new Button { Text = "Cancel", Location = new(508, 122), Size = new(100, 30), DialogResult = DialogResult.Cancel };

        _btnBrowse.Click += (_, _) => Browse();
        _btnOk.Click += (_, _) => Accept();
        _path.TextChanged += (_, _) => _btnOk.Enabled = _path.Text.Trim().Length > 0;
        _btnOk.Enabled = _path.Text.Trim().Length > 0;

        Controls.AddRange(new Control[] { pathLabel, _path, _btnBrowse, noteLabel, _note, _btnOk, _btnCancel });
        AcceptButton = _btnOk;
        CancelButton = _btnCancel;
    }

    private void Browse()
    {
        string current = _path.Text.Trim();
        if (_kind == FavKind.Files)
        {
            using var dlg = new OpenFileDialog
            {
                Title           = "Choose a favourite file",
                CheckFileExists = true,
            };
            // A typed path that no longer exists simply opens the dialog wherever it likes.
            try { if (current.Length > 0) dlg.InitialDirectory = Path.GetDirectoryName(current); } catch { }
            if (dlg.ShowDialog(this) == DialogResult.OK) _path.Text = dlg.FileName;
        }
        else
        {
            using var dlg = new FolderBrowserDialog
            {
                Description  = "Choose a favourite folder",
                SelectedPath = Directory.Exists(current) ? current : "",
            };
            if (dlg.ShowDialog(this) == DialogResult.OK) _path.Text = dlg.SelectedPath;
        }
    }

    private void Accept()
    {
        string path = _path.Text.Trim();
        if (path.Length == 0)
        {
            return;
        }
        Result = new FavFolder { Path = path, Note = _note.Text.Trim() };
        DialogResult = DialogResult.OK;
    }
}
