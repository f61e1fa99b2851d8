/*
 * Shows a modal dialog for editing a list of backup exclusion rules, either the global list (when
 * the scope name is null) or one folder's list. The constructor copies the caller's rules into a
 * working list, lays out the controls, and fills the list views. Add, Edit, Remove and Restore
 * Defaults change that working list and then rebuild the view from it. Ticking a checkbox writes
 * straight back to the rule behind that row. The working list is handed out through Result only
 * when OK is pressed.
 */
using System.Drawing.Drawing2D;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// Manage exclusion rules. Used both for a single folder's exclusions
    /// (a scopeName/scopePath is supplied) and, with a null scopeName, for the global
    /// exclusions.
    ///
    /// For a scope, a read-only list of the enabled global exclusions is shown
    /// below so the user can see which rules apply automatically alongside their
    /// per-folder ones — these come from the caller and are never edited from here.
    /// </summary>
    public sealed class FormExclusionsManager : Form
    {
        /// <summary>
        /// Palette shared by the form background, the OK/Cancel button borders and the label text.
        /// </summary>
        private static readonly Color FormBg = Color.FromArgb(250, 250, 252);
        private static readonly Color CardBorder = Color.FromArgb(232, 232, 232);
        private static readonly Color TextDark = Color.FromArgb(38, 38, 38);
        private static readonly Color TextGray = Color.FromArgb(138, 138, 138);

        /// <summary>
        /// Fixed at construction from whether scopeName is null. It decides the title, the list
        /// height, whether Restore Defaults exists, and whether the read-only global list is built.
        /// </summary>
        private readonly bool _isGlobal;
        /// <summary>
        /// Copies of the caller's rules, so edits and checkbox toggles never touch the caller's
        /// objects. The caller only sees this list if OK is pressed.
        /// </summary>
        private readonly List<BackupExclusion> _working;
        /// <summary>
        /// Shown for reference only; only its enabled entries are displayed, and nothing here
        /// changes it.
        /// </summary>
        private readonly List<BackupExclusion> _globalContext;

        private ListView _list = null!;
        private ListView _globalContextList = null!;
        private Button _btnAdd = null!;
        private Button _btnEdit = null!;
        private Button _btnRemove = null!;
        private Button _btnRestoreDefaults = null!;
        private Button _btnOk = null!;
        private Button _btnCancel = null!;

        /// <summary>The edited rule list.</summary>
        public List<BackupExclusion> Result { get; private set; }

        /// <param name="scopeName">Backup folder name for scope exclusions, or null for global.</param>
        /// <param name="scopePath">The folder's own path (scope only), for clarity.</param>
        /// <param name="initial">Its current exclusions.</param>
        /// <param name="globalContext">
        /// Global exclusions shown read-only when managing a scope's
        /// exclusions, so the user can see which rules apply automatically. Pass an
        /// empty list when managing the global list itself (nothing to show then).
        /// </param>
        public FormExclusionsManager(string scopeName, string scopePath,
            List<BackupExclusion> initial,
            List<BackupExclusion> globalContext)
        {
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;

            // A null scopeName means global mode; an empty string still counts as a scope.
            _isGlobal = scopeName == null;
            // Each rule is cloned field by field, so the dialog works on separate objects; a null
            // list starts empty.
            _working = (initial ?? new List<BackupExclusion>()).Select(Clone).ToList();
            _globalContext = globalContext ?? new List<BackupExclusion>();

            Font = SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = FormBg;
            Text = _isGlobal ? "Manage Global Exclusions" : "Manage Exclusions - " + scopeName;
            // Provisional size only; Build replaces the height with one computed from the layout.
            ClientSize = new Size(700, _isGlobal ? 480 : 620);
            Icon = AppIcon.Icon;

            // Build must run before PopulateList, which fills the _list control that Build
            // creates.
            Build(scopeName, scopePath);
            PopulateList();
            if (!_isGlobal)
            {
                PopulateGlobalContextList();
            }
        }

        /// <summary>
        /// Win32 theming call, used to give the list views the Explorer visual style.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hWnd, string sub, string id);

        /// <summary>
        /// Copies all five fields, so a cloned rule shows and saves the same as its source.
        /// </summary>
        private static BackupExclusion Clone(BackupExclusion e) => new()
        {
            Kind = e.Kind, Value = e.Value, Enabled = e.Enabled,
            IsDefault = e.IsDefault, Note = e.Note
        };

        private void Build(string scopeName, string scopePath)
        {
            var lblInfo = new Label
            {
                Text = _isGlobal
                    ? "These exclusions apply to every folder and file in this backup."
                    : "Exclusions below apply ONLY to this folder, on top of the global exclusions.",
                Location = new Point(20, 16),
                Size = new Size(660, 20),
                ForeColor = TextDark,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            Controls.Add(lblInfo);

            // Running vertical position that each block advances. In global mode the list sits at
            // 40 and is 300 high, so y becomes 350; the buttons sit there; y becomes 386; OK sits
            // at 390 and the height is 430.
            int y = 40;

            if (!_isGlobal)
            {
                var lblPath = new Label
                {
                    Text = scopePath ?? "",
                    Location = new Point(20, y),
                    Size = new Size(660, 18),
                    ForeColor = TextGray,
                    AutoEllipsis = true
                };
                Controls.Add(lblPath);
                // Scope mode adds the path line, so the rule list starts at 66 instead of 40.
                y += 26;
            }

            _list = BuildListView(y, _isGlobal ? 300 : 220);
            Controls.Add(_list);

            // In scope mode 66 + 220 + 10 gives 296 for the button row.
            y += _list.Height + 10;

            _btnAdd = new Button { Text = "Add...", Location = new Point(20, y), Size = new Size(90, 26) };
            _btnEdit = new Button { Text = "Edit...", Location = new Point(116, y), Size = new Size(90, 26) };
            _btnRemove = new Button { Text = "Remove", Location = new Point(212, y), Size = new Size(90, 26) };
            _btnAdd.Click += BtnAdd_Click;
            _btnEdit.Click += BtnEdit_Click;
            _btnRemove.Click += BtnRemove_Click;
            Controls.Add(_btnAdd);
            Controls.Add(_btnEdit);
            Controls.Add(_btnRemove);

            if (_isGlobal)
            {
                _btnRestoreDefaults = new Button
                {
                    Text = "Restore Defaults",
                    Location = new Point(490, y),
                    Size = new Size(190, 26)
                };
                _btnRestoreDefaults.Click += BtnRestoreDefaults_Click;
                Controls.Add(_btnRestoreDefaults);
            }

            // In scope mode 332; the label then moves y to 354, and the 160-high context list ends
            // at 524, so OK sits at 528 and the height is 568.
            y += 36;

            if (!_isGlobal)
            {
                // Read-only context: the global exclusions that apply first.
                var lblGlobal = new Label
                {
                    Text = "Global exclusions already in effect (edit these from \"Manage Global Exclusions\"):",
                    Location = new Point(20, y),
                    Size = new Size(660, 18),
                    ForeColor = TextGray
                };
                Controls.Add(lblGlobal);
                y += 22;

                _globalContextList = BuildListView(y, 160, readOnly: true);
                Controls.Add(_globalContextList);

                y += _globalContextList.Height + 10;
            }

            _btnOk = new Button
            {
                Text = "OK",
                Location = new Point(516, y + 4),
                Size = new Size(84, 28),
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnOk.FlatAppearance.BorderColor = CardBorder;
            // Hands over the working list itself, not a copy, then closes with OK.
            _btnOk.Click += (_, _) =>
            {
                Result = _working;
                DialogResult = DialogResult.OK;
                Close();
            };

            _btnCancel = new Button
            {
                Text = "Cancel",
                Location = new Point(608, y + 4),
                Size = new Size(84, 28),
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel
            };
            _btnCancel.FlatAppearance.BorderColor = CardBorder;

            Controls.Add(_btnOk);
            Controls.Add(_btnCancel);
            AcceptButton = _btnOk;
            CancelButton = _btnCancel;
            // Height follows the last button row plus a margin, so both modes fit their content
            // exactly.
            ClientSize = new Size(700, y + 44);
        }

        /// <param name="readOnly">For the context list — no checkboxes and no "Default" column.</param>
        private ListView BuildListView(int y, int height, bool readOnly = false)
        {
            var lv = new ListView
            {
                Location = new Point(20, y),
                Size = new Size(660, height),
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                CheckBoxes = !readOnly,
                HideSelection = false,
                BorderStyle = BorderStyle.FixedSingle
            };
            lv.Columns.Add("Type", 150);
            lv.Columns.Add("Value", 300);
            // Editable lists get Type, Value, Default, Note; read-only lists get Type, Value,
            // Note. PopulateList and PopulateGlobalContextList add sub-items in these same orders.
            lv.Columns.Add(readOnly ? "Note" : "Default", readOnly ? 200 : 60);
            if (!readOnly)
            {
                lv.Columns.Add("Note", 140);
            }
            // The theme can only be applied once a window handle exists, so it waits for
            // HandleCreated.
            lv.HandleCreated += (_, _) => SetWindowTheme(lv.Handle, "Explorer", null);
            return lv;
        }

        /// <summary>
        /// Any kind other than the two path kinds is shown as "Name pattern".
        /// </summary>
        private static string KindLabel(BackupExclusionKind k) => k switch
        {
            BackupExclusionKind.FolderPath => "Folder path",
            BackupExclusionKind.FilePath => "File path",
            _ => "Name pattern"
        };

        /// <summary>
        /// Rebuilds every row from _working. Each row's Tag holds the rule object itself, which
        /// Edit and Remove use to find it again.
        /// </summary>
        private void PopulateList()
        {
            _list.Items.Clear();
            foreach (var e in _working)
            {
                var item = new ListViewItem(KindLabel(e.KindEnum))
                {
                    Checked = e.Enabled,
                    Tag = e
                };
                item.SubItems.Add(e.Value ?? "");
                item.SubItems.Add(e.IsDefault ? "Default" : "");
                item.SubItems.Add(e.Note ?? "");
                _list.Items.Add(item);
            }
            // Checkbox changes are written straight onto the tagged rule, so toggling needs no
            // separate save step.
            _list.ItemChecked += (_, ev) =>
            {
                if (ev.Item.Tag is BackupExclusion e)
                {
                    e.Enabled = ev.Item.Checked;
                }
            };
        }

        private void PopulateGlobalContextList()
        {
            _globalContextList.Items.Clear();
            // Disabled global rules are left out, since they do not apply to the folder.
            foreach (var e in _globalContext.Where(x => x.Enabled))
            {
                var item = new ListViewItem(KindLabel(e.KindEnum));
                item.SubItems.Add(e.Value ?? "");
                item.SubItems.Add(e.Note ?? "");
                _globalContextList.Items.Add(item);
            }
        }

        private void BtnAdd_Click(object? sender, EventArgs? e)
        {
            // Passing null opens the add dialog empty; a new rule goes at the end of the list.
            using var dlg = new FormAddExclusion(null);
            if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Result != null)
            {
                _working.Add(dlg.Result);
                PopulateList();
            }
        }

        private void BtnEdit_Click(object? sender, EventArgs? e)
        {
            if (_list.SelectedItems.Count == 0)
            {
                return;
            }
            // The row's Tag is the object in _working, so it can be found there by IndexOf.
            if (_list.SelectedItems[0].Tag is not BackupExclusion current)
            {
                return;
            }
            using var dlg = new FormAddExclusion(current);
            if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Result != null)
            {
                // Replacing in place keeps the rule's position in the list. If the rule is not
                // found, the list is redrawn unchanged.
                int idx = _working.IndexOf(current);
                if (idx >= 0)
                {
                    _working[idx] = dlg.Result;
                }
                PopulateList();
            }
        }

        private void BtnRemove_Click(object? sender, EventArgs? e)
        {
            if (_list.SelectedItems.Count == 0)
            {
                return;
            }
            // Removes the tagged rule from the working list; Cancel still leaves the caller's list
            // untouched.
            if (_list.SelectedItems[0].Tag is BackupExclusion current)
            {
                _working.Remove(current);
                PopulateList();
            }
        }

        private void BtnRestoreDefaults_Click(object? sender, EventArgs? e)
        {
            var confirm = DialogLog.Show(this,
                "Replace the current global exclusions with the built-in defaults?\r\n\r\n"
                + "Anything you added yourself will be removed from this list.",
                "Restore Defaults",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Anything other than Yes leaves the list as it was.
            if (confirm != DialogResult.Yes)
            {
                return;
            }
            // Clears and refills the same list object in place, so Result and the row tags keep
            // pointing at the list that is shown.
            _working.Clear();
            _working.AddRange(BackupExclusionDefaults.CreateDefaults());
            PopulateList();
        }
    }
}
