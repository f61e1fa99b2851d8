/*
 * A modal dialog that collects one backup exclusion: a kind chosen from a drop-down, a value, and
 * an optional note. The constructor remembers the edited entry's default and enabled flags, builds
 * the controls, fills them in, and then sets the hint and Browse button for the chosen kind. Each
 * later change of kind updates the hint and Browse button again. OK validates the trimmed value,
 * builds Result with the remembered flags, and closes with OK. Cancel closes through the form's
 * CancelButton and leaves Result null.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CreateBudgieBackupFile;

/// <summary>Small dialog for adding a <see cref="BackupExclusion"/>, or editing one (pass <c>editing</c>).</summary>
public sealed class FormAddExclusion : Form
{
    private static readonly Color FormBg     = Color.FromArgb(250, 250, 252);
    private static readonly Color CardBorder = Color.FromArgb(232, 232, 232);
    private static readonly Color TextDark   = Color.FromArgb(38, 38, 38);
    private static readonly Color TextGray   = Color.FromArgb(138, 138, 138);

    private ComboBox _cboKind;
    private TextBox _txtValue;
    private Button _btnBrowse;
    private TextBox _txtNote;
    private Label _lblHint;
    private Button _btnOk;
    private Button _btnCancel;
    /// <summary>
    /// Copied from the edited entry so that editing never changes these flags; a new entry starts
    /// as non-default and enabled.
    /// </summary>
    private readonly bool _editingWasDefault;
    private readonly bool _editingWasEnabled;

    /// <summary>The exclusion entered by the user (only valid once the dialog returns OK).</summary>
    public BackupExclusion Result { get; private set; }

    public FormAddExclusion(BackupExclusion editing = null)
    {
        // The fixed pixel layout in Build assumes a 7x15 font; font scaling stretches it when the
        // system font differs.
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;

        _editingWasDefault = editing?.IsDefault ?? false;
        _editingWasEnabled = editing?.Enabled ?? true;

        // Falls back to the default font if the message-box font is null.
        Font = SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        BackColor = FormBg;
        Text = editing == null ? "Add Exclusion" : "Edit Exclusion";
        ClientSize = new Size(460, 260);
        Icon = AppIcon.Icon;

        Build();

        if (editing != null)
        {
            // Assumes the drop-down items are listed in the same order as the kind's numeric
            // values; SelectedKind maps the index back the same way.
            _cboKind.SelectedIndex = (int)editing.KindEnum;
            _txtValue.Text = editing.Value ?? "";
            _txtNote.Text = editing.Note ?? "";
        }
        else
        {
            _cboKind.SelectedIndex = 0;
        }

        // Called directly so the hint and Browse button are correct even if setting the index
        // raised no change event.
        UpdateForKind();
    }

    private void Build()
    {
        var lblKindLabel = new Label
        {
            Text = "Type:",
            Location = new Point(20, 20),
            AutoSize = true,
            ForeColor = TextDark,
        };
        _cboKind = new ComboBox
        {
            Location = new Point(20, 40),
            Size = new Size(420, 24),
            DropDownStyle = ComboBoxStyle.DropDownList,
        };
        _cboKind.Items.AddRange(new object[]
        {
            "Folder path (excludes the folder and everything inside it)",
            "File path (excludes just this one file)",
            "Name pattern (wildcard * and ?, e.g. *.tmp) - matched against the file/folder NAME only",
        });
        _cboKind.SelectedIndexChanged += (_, _) => UpdateForKind();

        var lblValueLabel = new Label
        {
            Text = "Value:",
            Location = new Point(20, 76),
            AutoSize = true,
            ForeColor = TextDark,
        };
        _txtValue = new TextBox { Location = new Point(20, 96), Size = new Size(330, 24) };
        _btnBrowse = new Button { Text = "Browse...", Location = new Point(356, 95), Size = new Size(84, 25) };
        _btnBrowse.Click += BtnBrowse_Click;

        // This label gets its own Font instance, which the form owns and releases in Dispose.
        _lblHint = new Label
        {
            Location = new Point(20, 124),
            Size = new Size(420, 34),
            ForeColor = TextGray,
            Font = new Font("Segoe UI", 8F),
        };

        var lblNoteLabel = new Label
        {
            Text = "Note (optional):",
            Location = new Point(20, 162),
            AutoSize = true,
            ForeColor = TextDark,
        };
        _txtNote = new TextBox { Location = new Point(20, 182), Size = new Size(420, 24) };

        // None stops Enter (via AcceptButton) or a click from closing the dialog before
        // validation; BtnOk_Click sets OK itself only after the checks pass.
        _btnOk = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.None,
            Location = new Point(264, 218),
            Size = new Size(84, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
        };
        _btnOk.FlatAppearance.BorderColor = CardBorder;
        _btnOk.Click += BtnOk_Click;
        _btnCancel = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Location = new Point(356, 218),
            Size = new Size(84, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
        };
        _btnCancel.FlatAppearance.BorderColor = CardBorder;

        Controls.AddRange(new Control[] { lblKindLabel, _cboKind, lblValueLabel, _txtValue, _btnBrowse, _lblHint, lblNoteLabel, _txtNote, _btnOk, _btnCancel });
        AcceptButton = _btnOk;
        CancelButton = _btnCancel;
    }

    /// <summary>
    /// An index of -1 (nothing selected) is clamped to 0, so it reads as the first kind instead of
    /// an undefined value.
    /// </summary>
    private BackupExclusionKind SelectedKind => (BackupExclusionKind)Math.Max(0, _cboKind.SelectedIndex);

    private void UpdateForKind()
    {
        var kind = SelectedKind;
        // Browse does nothing for name patterns, so it is hidden for that kind.
        _btnBrowse.Visible = kind != BackupExclusionKind.NamePattern;
        _lblHint.Text = kind switch
        {
            BackupExclusionKind.FolderPath => "May start with an environment token such as %TEMP% or %LOCALAPPDATA% - it is expanded on whichever PC actually runs the backup, not this one.",
            BackupExclusionKind.FilePath => "May start with an environment token such as %TEMP% or %USERPROFILE%.",
            _ => "Matched against the file or folder NAME only (not the full path) - do not include \\ or /.",
        };
    }

    /// <summary>
    /// Uses the kind selected at click time; a picked path overwrites any typed value.
    /// </summary>
    private void BtnBrowse_Click(object sender, EventArgs e)
    {
        if (SelectedKind == BackupExclusionKind.FolderPath)
        {
            using var dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog(this) == DialogResult.OK)
                _txtValue.Text = dialog.SelectedPath;
        }
        else if (SelectedKind == BackupExclusionKind.FilePath)
        {
            using var dialog = new OpenFileDialog { CheckFileExists = true, Filter = "All files (*.*)|*.*" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                _txtValue.Text = dialog.FileName;
        }
    }

    private void BtnOk_Click(object sender, EventArgs e)
    {
        // Surrounding spaces are dropped, so "  *.tmp " becomes "*.tmp", and whitespace-only input
        // counts as empty.
        var value = (_txtValue.Text ?? "").Trim();
        if (value.Length == 0)
        {
            DialogLog.Show(this,"Enter a value before adding this exclusion.", "Manage Exclusions", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtValue.Focus();
            return;
        }
        // For example, "logs\*.txt" is rejected here, while "*.log" passes.
        if (SelectedKind == BackupExclusionKind.NamePattern && (value.IndexOf('\\') >= 0 || value.IndexOf('/') >= 0))
        {
            DialogLog.Show(this,"A Name Pattern is matched against the file or folder NAME only and cannot contain \\ or / - it would never match anything.\r\n\r\nUse \"Folder path\" or \"File path\" instead if you need to match a specific location.", "Manage Exclusions", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtValue.Focus();
            return;
        }

        // Kind is stored as the enum member's name, for example "NamePattern". The note may be an
        // empty string.
        Result = new BackupExclusion
        {
            Kind = SelectedKind.ToString(),
            Value = value,
            Enabled = _editingWasEnabled,
            IsDefault = _editingWasDefault,
            Note = (_txtNote.Text ?? "").Trim(),
        };
        // Setting DialogResult on a modal form ends ShowDialog with OK, which is the only path
        // that leaves Result set.
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the hint font is disposed because it is the only font this form creates; the
            // other controls use the form's shared font.
            _lblHint?.Font?.Dispose();
        }
        base.Dispose(disposing);
    }
}
