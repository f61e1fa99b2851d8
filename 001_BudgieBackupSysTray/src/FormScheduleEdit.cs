/*
 * Builds a dialog that turns a chosen backup file into a ScheduleEntry for a Windows scheduled
 * task. A file arrives by Browse, by drag and drop, or from an existing entry. LoadFile reads the
 * file into _info, lists its settings and starts a readiness check. The check runs
 * ScheduleReadiness.Evaluate on a worker thread, and ShowReport shows the resulting
 * ReadinessReport back on the UI thread, enabling Save only when the report allows scheduling. The
 * _checking and _recheckPending flags keep at most one check running and replay the newest
 * request, and OnAccept validates the schedule controls before it builds Entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BudgieBackupSysTray
{
    /// <summary>
    /// Create or edit a Windows scheduled backup.
    /// 
    /// Shows what the chosen .budgiebackup file is set to, then checks in the background whether
    /// it can run unattended, so problems are shown here before the task is saved.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal sealed class FormScheduleEdit : Form
    {
        // === Inputs ========================================================================
        public ScheduleEntry Entry { get; private set; } = new ScheduleEntry();
        /// <summary>
        /// Set once in the constructor from whether an existing entry was passed. It switches the
        /// titles, heading, button and dialog captions, and in OnAccept it decides whether the old
        /// task name is kept.
        /// </summary>
        private bool _editing;
        /// <summary>
        /// Empty for a new schedule. OnAccept reuses it as TaskName only when editing and it is
        /// non-empty, so an edited entry keeps its task name even if the file's backup name has
        /// changed.
        /// </summary>
        private string _originalTaskName;

        // === State =========================================================================
        private BudgieBackupFileInfo _info = BudgieBackupFileInfo.Load("");
        /// <summary>
        /// Replaced by each finished check in ShowReport. OnAccept reads CanSchedule, Warnings and
        /// the warning rows from it, so it has to describe the file now held in _info.
        /// </summary>
        private ReadinessReport _report = new ReadinessReport();
        /// <summary>
        /// True from the moment a check is queued until ShowReport handles its result. While it is
        /// set, StartCheck only records a pending request.
        /// </summary>
        private bool _checking;
        /// <summary>
        /// Set when a check is requested while one is running. ShowReport then drops the finished
        /// report and starts a fresh check, so several quick requests collapse into one extra run.
        /// </summary>
        private bool _recheckPending;
        /// <summary>
        /// Indexed by DayOfWeek value, so index 0 is Sunday and 6 is Saturday.
        /// ApplyFrequencyVisibility relies on this when it casts today's DayOfWeek to an index.
        /// </summary>
        private readonly CheckBox[] _dayBoxes = new CheckBox[7];

        // === Controls ======================================================================
        private TextBox _txtFile;
        private Button _btnBrowse;
        /// <summary>
        /// Lists what the loaded file says, one row per setting. It is rebuilt from _info by
        /// FillProperties on every load.
        /// </summary>
        private ListView _props;
        private ComboBox _cboFrequency;
        private DateTimePicker _dtTime;
        private DateTimePicker _dtStart;
        private NumericUpDown _numDays;
        private Label _lblEvery;
        private FlowLayoutPanel _daysPanel;
        private CheckBox _chkHighest;
        private CheckBox _chkWake;
        private CheckBox _chkWhenAvailable;
        private CheckBox _chkAcOnly;
        /// <summary>
        /// Holds the readiness results. Each row keeps its ReadinessCheck in Tag so the detail box
        /// below can show the full text.
        /// </summary>
        private ListView _checks;
        private TextBox _detail;
        private Label _lblVerdict;
        private Button _btnRecheck;
        /// <summary>
        /// Hidden until ShowReport finds a loaded file that is not ready for unattended runs.
        /// </summary>
        private Button _btnFix;
        private Button _btnOk;
        private Button _btnCancel;

        /// <summary>
        /// Builds every control in code. A null existing creates a new schedule; a non-null entry
        /// prefills the controls, but its file is not read until OnShown.
        /// </summary>
        public FormScheduleEdit(Icon icon, ScheduleEntry existing)
        {
            _editing = existing != null;
            _originalTaskName = existing?.TaskName ?? "";

            Text = _editing ? "Edit Scheduled Backup" : "Schedule a Backup";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(880, 780);
            MinimumSize = new Size(760, 640);
            ShowInTaskbar = false;
            MaximizeBox = true;
            MinimizeBox = false;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            // Uses the message box font, or the default font if that is null. The bold and
            // enlarged fonts below are derived from it.
            Font = SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont;
            AllowDrop = true;

            if (icon != null)
            {
                // Clones the caller's icon so the form owns its own copy. A failed clone is
                // ignored and the default icon stays.
                try { Icon = (Icon)icon.Clone(); } catch { }
            }

            var heading = new Label
            {
                Dock = DockStyle.Top,
                Height = 50,
                Padding = new Padding(14, 10, 14, 4),
                Font = new Font(Font.FontFamily, Font.Size + 1.5f, FontStyle.Regular),
                Text = _editing
                    ? "Change when this backup runs, then check it can still run unattended."
                    : "Pick a Budgie Backup file, say when it should run, and check it can run unattended."
            };

            // --- File -----------------------------------------------------------------------

            var filePanel = new Panel { Dock = DockStyle.Top, Height = 62, Padding = new Padding(14, 0, 14, 0) };
            var fileLabel = new Label { Text = "Budgie Backup file", Location = new Point(14, 6), Size = new Size(150, 18), Font = new Font(Font, FontStyle.Bold) };
            // Read-only, so the path changes only through Browse, drag and drop or LoadExisting.
            // Each of these ends in LoadFile, with LoadExisting reaching it via OnShown.
            _txtFile = new TextBox { Location = new Point(14, 27), Size = new Size(700, 24), ReadOnly = true, BackColor = SystemColors.Window };
            _btnBrowse = new Button { Text = "&Browse…", Size = new Size(110, 26), Location = new Point(722, 26) };
            _btnBrowse.Click += (_, _) => BrowseForFile();
            filePanel.Controls.Add(fileLabel);
            filePanel.Controls.Add(_txtFile);
            filePanel.Controls.Add(_btnBrowse);
            // Runs now and on every resize, so the Browse button stays at the right edge and the
            // text box stretches to meet it.
            filePanel.Resize += (_, _) => LayoutFilePanel(filePanel);
            LayoutFilePanel(filePanel);

            // --- File contents (read-only, refreshed when a file is loaded) -----------------

            var propPanel = new Panel { Dock = DockStyle.Top, Height = 186, Padding = new Padding(14, 4, 14, 6) };
            var propLabel = new Label { Text = "What this file says", Dock = DockStyle.Top, Height = 22, Font = new Font(Font, FontStyle.Bold) };
            _props = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = true,
                GridLines = false,
                BorderStyle = BorderStyle.FixedSingle,
                HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            _props.Columns.Add("Property", 190);
            _props.Columns.Add("Value", 390);
            _props.Columns.Add("Matters because", 250);
            // The Fill list is added before the Top label because docking starts from the last
            // added control. The label takes the top strip first and the list fills the rest.
            propPanel.Controls.Add(_props);
            propPanel.Controls.Add(propLabel);

            // --- When to run ----------------------------------------------------------------

            var schedPanel = new Panel { Dock = DockStyle.Top, Height = 150, Padding = new Padding(14, 4, 14, 6) };
            var schedLabel = new Label { Text = "When it should run", Location = new Point(0, 0), Size = new Size(220, 22), Font = new Font(Font, FontStyle.Bold) };

            var freqLabel = new Label { Text = "Repeat", Location = new Point(0, 30), Size = new Size(60, 22), TextAlign = ContentAlignment.MiddleLeft };
            _cboFrequency = new ComboBox { Location = new Point(64, 27), Size = new Size(150, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            // Item order must match the index mapping in SelectedFrequency and LoadExisting: 0
            // Daily, 1 Weekly, 2 Once, 3 At sign-in. The index is set before the handler is
            // attached, so no visibility update runs here.
            _cboFrequency.Items.AddRange(new object[] { "Daily", "Weekly", "Once", "At sign-in" });
            _cboFrequency.SelectedIndex = 0;
            _cboFrequency.SelectedIndexChanged += (_, _) => ApplyFrequencyVisibility();

            var atLabel = new Label { Text = "at", Location = new Point(228, 30), Size = new Size(24, 22), TextAlign = ContentAlignment.MiddleLeft };
            // Defaults to 02:00 today. Only its time of day is used, combined with the start date
            // in OnAccept.
            _dtTime = new DateTimePicker
            {
                Location = new Point(252, 27), Size = new Size(90, 24),
                Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true,
                Value = DateTime.Today.AddHours(2)
            };

            var starting = new Label { Text = "starting", Location = new Point(360, 30), Size = new Size(58, 22), TextAlign = ContentAlignment.MiddleLeft };
            _dtStart = new DateTimePicker
            {
                Location = new Point(420, 27), Size = new Size(140, 24),
                Format = DateTimePickerFormat.Short, Value = DateTime.Today
            };

            _lblEvery = new Label { Text = "every", Location = new Point(578, 30), Size = new Size(44, 22), TextAlign = ContentAlignment.MiddleLeft };
            // Daily repeat interval, limited to 1 through 90 days. LoadExisting clamps stored
            // values into the same range.
            _numDays = new NumericUpDown { Location = new Point(622, 27), Size = new Size(56, 24), Minimum = 1, Maximum = 90, Value = 1 };
            var daysLabel = new Label { Text = "day(s)", Location = new Point(684, 30), Size = new Size(60, 22), TextAlign = ContentAlignment.MiddleLeft };

            // Weekday picker (Weekly only)
            _daysPanel = new FlowLayoutPanel
            {
                Location = new Point(64, 56), Size = new Size(700, 30),
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Visible = false
            };
            // Creates one box per DayOfWeek from 0 to 6, so Sunday comes first. Each label is the
            // first three letters of the enum name (Sunday becomes Sun), and the Tag holds the
            // DayOfWeek that LoadExisting and OnAccept read back.
            for (int d = 0; d < 7; d++)
            {
                var day = (DayOfWeek)d;
                _dayBoxes[d] = new CheckBox
                {
                    Text = day.ToString().Substring(0, 3), Width = 62, Tag = day
                };
                _daysPanel.Controls.Add(_dayBoxes[d]);
            }

            // These three options start ticked, ticked and unticked for a new schedule. They are
            // copied straight into the entry's StartWhenAvailable, OnlyOnAcPower and WakeToRun.
            _chkWhenAvailable = new CheckBox
            {
                Text = "Run as soon as possible after a missed start",
                Location = new Point(0, 92), Size = new Size(330, 22), Checked = true
            };
            _chkAcOnly = new CheckBox
            {
                Text = "Only start on mains power",
                Location = new Point(340, 92), Size = new Size(230, 22), Checked = true
            };
            _chkWake = new CheckBox
            {
                Text = "Wake the computer to run it",
                Location = new Point(578, 92), Size = new Size(240, 22)
            };

            _chkHighest = new CheckBox
            {
                Text = "Run with highest privileges (needed for the System Restore Point step)",
                Location = new Point(0, 118), Size = new Size(560, 22),
                ForeColor = SystemColors.ControlText
            };
            // AutoPopDelay is in milliseconds, so the multi-line explanation stays up for 20
            // seconds.
            var highestTip = new ToolTip { AutoPopDelay = 20000, InitialDelay = 400, ReshowDelay = 200 };
            highestTip.SetToolTip(_chkHighest,
                "Ticked, the backup runs elevated, so the \"Create a System Restore Point\" step works.\r\n\r\n" +
                "Windows only allows an administrator to CREATE such a task, so saving this schedule will\r\n" +
                "ask for permission once. After that the backup runs elevated every time with no prompt.");

            // Highest privileges is an input to ScheduleReadiness.Evaluate, so toggling it re-runs
            // the check. While _info is not loaded, toggling it checks nothing.
            _chkHighest.CheckedChanged += (_, _) => { if (_info.Loaded) StartCheck(); };

            schedPanel.Controls.AddRange(new Control[]
            {
                schedLabel, freqLabel, _cboFrequency, atLabel, _dtTime, starting, _dtStart,
                _lblEvery, _numDays, daysLabel, _daysPanel,
                _chkWhenAvailable, _chkAcOnly, _chkWake, _chkHighest
            });

            // --- Readiness report (fills the rest) ------------------------------------------

            var reportPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 4, 14, 6) };

            _lblVerdict = new Label
            {
                Dock = DockStyle.Top, Height = 24,
                Text = "Pick a Budgie Backup file to check it.",
                Font = new Font(Font, FontStyle.Bold)
            };

            // Docked at the bottom, it shows the full title, detail and fix text of the row
            // selected in _checks.
            _detail = new TextBox
            {
                Dock = DockStyle.Bottom, Height = 92,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle, BackColor = SystemColors.Window, Text = ""
            };

            _checks = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                GridLines = false,
                BorderStyle = BorderStyle.FixedSingle,
                HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            // The centred first column holds each row's Marker; the other two show the area and
            // the title.
            _checks.Columns.Add("", 44, HorizontalAlignment.Center);
            _checks.Columns.Add("Area", 96);
            _checks.Columns.Add("Check", 690);
            _checks.SelectedIndexChanged += (_, _) => ShowSelectedDetail();

            // Added in Fill, Bottom, Top order. The verdict docks first at the top, the detail box
            // next at the bottom, and the check list takes the space between them.
            reportPanel.Controls.Add(_checks);
            reportPanel.Controls.Add(_detail);
            reportPanel.Controls.Add(_lblVerdict);

            // --- Buttons --------------------------------------------------------------------

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 58 };
            _btnCancel = new Button
            {
                Text = "Cancel", Size = new Size(110, 32), Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                DialogResult = DialogResult.Cancel
            };
            // Starts disabled. Only ShowReport enables it, and only for a report whose CanSchedule
            // is true.
            _btnOk = new Button
            {
                Text = _editing ? "&Save schedule" : "&Schedule it",
                Size = new Size(140, 32), Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                Enabled = false
            };
            // Enabled once a report is shown. It is disabled again while a check runs or when no
            // file is chosen.
            _btnRecheck = new Button
            {
                Text = "Re-&check", Size = new Size(110, 32),
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom, Enabled = false
            };
            _btnFix = new Button
            {
                Text = "Make &unattended…", Size = new Size(160, 32),
                Anchor = AnchorStyles.Left | AnchorStyles.Bottom, Enabled = false, Visible = false
            };

            // The OK button has no DialogResult of its own, so OnAccept alone decides whether the
            // dialog closes.
            _btnOk.Click += (_, _) => OnAccept();
            _btnRecheck.Click += (_, _) => StartCheck();
            _btnFix.Click += (_, _) => MakeUnattended();

            footer.Controls.AddRange(new Control[] { _btnFix, _btnRecheck, _btnOk, _btnCancel });
            footer.Resize += (_, _) => LayoutFooter(footer);
            LayoutFooter(footer);

            // Makes Esc act as the Cancel button, whose DialogResult closes the dialog.
            CancelButton = _btnCancel;

            // Add in reverse docking order so Fill / Bottom / Top interleave correctly.
            Controls.Add(reportPanel);
            // The panels stack from the top in reverse order of adding: heading highest, then
            // file, properties and schedule. The report panel fills whatever middle space is left.
            Controls.Add(schedPanel);
            Controls.Add(propPanel);
            Controls.Add(filePanel);
            Controls.Add(heading);
            // Added last so it is docked first and always holds the bottom strip.
            Controls.Add(footer);

            // DragEnter decides whether a drop is accepted, and DragDrop loads it.
            DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;

            // Only prefills the controls; the file itself is read in OnShown.
            if (existing != null)
                LoadExisting(existing);

            // Runs after LoadExisting so the visible rows match the loaded frequency. For a new
            // schedule it shows the Daily interval and hides the weekday row.
            ApplyFrequencyVisibility();
        }

        // === Loading an existing entry =======================================================================================

        private void LoadExisting(ScheduleEntry e)
        {
            _txtFile.Text = e.FilePath;

            // Any frequency other than the three listed, Daily included, selects index 0. Setting
            // the index fires ApplyFrequencyVisibility, which for Weekly may tick today's box
            // before the loop below resets the boxes from the entry.
            _cboFrequency.SelectedIndex = e.Frequency switch
            {
                ScheduleFrequency.Weekly => 1,
                ScheduleFrequency.Once => 2,
                ScheduleFrequency.AtLogon => 3,
                _ => 0
            };

            // Only the time of day matters. Adding it to today gives the picker a full DateTime.
            _dtTime.Value = DateTime.Today.Add(e.TimeOfDay);
            // A DateTimePicker throws when given a value below its MinDate, so an unset StartDate
            // such as default(DateTime) is replaced by today.
            _dtStart.Value = e.StartDate < _dtStart.MinDate ? DateTime.Today : e.StartDate;
            // A stored interval of 0 becomes 1 and 120 becomes 90, so assigning Value cannot fall
            // outside the control's range.
            _numDays.Value = Math.Clamp(e.DaysInterval, (int)_numDays.Minimum, (int)_numDays.Maximum);

            foreach (var box in _dayBoxes)
            {
                // Every box is assigned, not only ticked. A weekday ticked by
                // ApplyFrequencyVisibility is cleared again unless the entry lists it.
                box.Checked = box.Tag is DayOfWeek day && e.Days.Contains(day);
            }

            // This fires the box's CheckedChanged handler, which starts a check only once _info is
            // loaded.
            _chkHighest.Checked = e.RunWithHighestPrivileges;
            _chkWake.Checked = e.WakeToRun;
            _chkWhenAvailable.Checked = e.StartWhenAvailable;
            _chkAcOnly.Checked = e.OnlyOnAcPower;
        }

        // === Startup - report the prefilled file =============================================================================

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The prefilled file is read here rather than in the constructor. StartCheck returns
            // its result through BeginInvoke, which needs the window handle that exists once the
            // form is shown.
            if (_txtFile.Text.Length > 0)
                LoadFile(_txtFile.Text);

            DebugScreenshot.ScreenshotFormAndSave(this, _editing ? "Edit Scheduled Backup" : "Schedule a Backup", 2);
        }

        // === File selection ==================================================================================================

        private void BrowseForFile()
        {
            try
            {
                using var dlg = new OpenFileDialog
                {
                    Title = "Choose a Budgie Backup file to schedule",
                    Filter = "Budgie Backup files (*.budgiebackup)|*.budgiebackup|All files (*.*)|*.*",
                    CheckFileExists = true,
                    Multiselect = false
                };

                // Opens in the current file's folder, or, if none is chosen, in the folder of the
                // most recent file from the registry. A null path gives a null folder, which the
                // test below skips.
                string start = _txtFile.Text.Length > 0
                    ? Path.GetDirectoryName(_txtFile.Text)
                    : Path.GetDirectoryName(LastRecentBackupFile());
                if (!string.IsNullOrEmpty(start) && Directory.Exists(start))
                    dlg.InitialDirectory = start;

                // LoadFile runs only on OK, so cancelling leaves the current file and report
                // unchanged.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    LoadFile(dlg.FileName);
            }
            catch (Exception ex)
            {
                // A failure while showing the dialog or loading its file is logged, and the form
                // stays as it was.
                VerboseLog.Error("FormScheduleEdit.BrowseForFile", ex);
            }
        }

        /// <summary>
        /// Returns the first recent-file value under the current user's registry key. It returns
        /// null when the key or value is missing, the value is not a string, or reading throws.
        /// </summary>
        private static string LastRecentBackupFile()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Braroren.com\Budgie Backup\Recent");
                return key?.GetValue("RecentFile01") as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Refuses by default. It allows a copy only for exactly one dropped path ending in
        /// .budgiebackup, compared without case, so the cursor shows whether a drop will be taken.
        /// </summary>
        private void OnDragEnter(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.None;
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) != true) return;
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && files.Length == 1 && files[0].EndsWith(".budgiebackup", StringComparison.OrdinalIgnoreCase))
                e.Effect = DragDropEffects.Copy;
        }

        private void OnDragDrop(object sender, DragEventArgs e)
        {
            try
            {
                // No extension test here, because a drop only arrives when DragEnter allowed it. A
                // single file is still required.
                var files = e.Data?.GetData(DataFormats.FileDrop) as string[];
                if (files != null && files.Length == 1)
                    LoadFile(files[0]);
            }
            catch (Exception ex)
            {
                VerboseLog.Error("FormScheduleEdit.OnDragDrop", ex);
            }
        }

        // === Read the file and check it =====================================================================================

        private void LoadFile(string path)
        {
            // Sets the path first so StartCheck's empty-path test sees it. _info is replaced even
            // when loading fails, because a failed load carries its LoadError.
            _txtFile.Text = path;
            _info = BudgieBackupFileInfo.Load(path);

            VerboseLog.Write("Schedule: read " + path + " - " +
                (_info.Loaded ? $"\"{_info.BackupName}\" v{_info.FormatVersion}" : "FAILED: " + _info.LoadError));

            // Both calls read _info, so they come after Load. The check also starts for a file
            // that failed to load, and that unloaded info is passed to Evaluate.
            FillProperties();
            StartCheck();
        }

        private void FillProperties()
        {
            // Stops redrawing while rows are added. Every way out of the method, the early return
            // included, calls EndUpdate.
            _props.BeginUpdate();
            _props.Items.Clear();

            if (!_info.Loaded)
            {
                var bad = _props.Items.Add("This file could not be read");
                // Line breaks become spaces so a multi-line error fits in one cell.
                bad.SubItems.Add(_info.LoadError.Replace("\r\n", " "));
                bad.SubItems.Add("Nothing can be scheduled from it");
                bad.ForeColor = Color.Firebrick;
                _props.EndUpdate();
                return;
            }

            // Rows that would stop a scheduled run are drawn in Firebrick, rows worth a second
            // look in DarkOrange, and the rest in the list's default colour.
            AddPropertyRow("Backup name", _info.BackupName, "Names the task and the destination folder");
            AddPropertyRow("Computer", _info.Computer,
                "Must be this PC - Run Budgie Backup refuses a foreign file", _info.IsThisComputer ? null : Color.Firebrick);
            AddPropertyRow("Primary location", _info.BackupToPrimary ? _info.PrimaryBackupLocation : "(switched off)",
                "Where the backup is written", _info.BackupToPrimary ? null : Color.Firebrick);
            // Switched on with an empty location shows (none set). Switched off shows (switched
            // off) whatever location is stored.
            AddPropertyRow("Secondary location", _info.BackupToSecondary ? (_info.SecondaryBackupLocation.Length > 0 ? _info.SecondaryBackupLocation : "(none set)") : "(switched off)",
                "The second copy, made from the first");
            // The copy-step size is appended only when CopyBytes is above zero.
            AddPropertyRow("Approximate size", _info.ApproxSize + (_info.CopyBytes > 0 ? "   (copy steps: " + BudgieBackupFileInfo.FormatSize(_info.CopyBytes) + ")" : ""),
                "Checked against free space on both destinations");
            AddPropertyRow("Files / folders", _info.ApproxNumFiles + " files, " + _info.ApproxNumDirectories + " folders", "Scan-time estimate from Create Budgie Backup File");
            AddPropertyRow("Compress to zip", _info.CompressToZip ? "Yes (" + _info.CompressionLevel + ")" : "No", "Decides whether the 4 GB single-file limit can bite");
            AddPropertyRow("Force split under 4 GB", _info.ForceSplitZipUnder4GB ? "Yes" : "No", "Needed for a FAT32 destination over 4 GB");
            AddPropertyRow("Auto start backup", _info.AutoStartBackup ? "Yes" : "No - the run would wait for a person",
                "Without it a scheduled run never starts", _info.AutoStartBackup ? null : Color.Firebrick);
            AddPropertyRow("Auto replace backup", _info.AutoRepalceBackup ? "Yes" : "No - the second run onwards would ask",
                "Without it every repeat run stops on a prompt", _info.AutoRepalceBackup ? null : Color.Firebrick);
            AddPropertyRow("Skip validation dialog", _info.AutoDoNotShowValidationPassedIfOK ? "Yes" : "No - a report is shown first",
                "Leaves a window behind after every run", _info.AutoDoNotShowValidationPassedIfOK ? null : Color.DarkOrange);
            AddPropertyRow("Exit when complete", _info.ExitOnComplete ? "Yes" : "No - the window stays open",
                "An open window makes the task look like it is still running", _info.ExitOnComplete ? null : Color.DarkOrange);
            AddPropertyRow("Pause on lost focus", _info.PauseOnLostFocus ? "Yes - it would pause when not in front" : "No",
                "A scheduled backup is rarely the front window", _info.PauseOnLostFocus ? Color.DarkOrange : null);
            AddPropertyRow("Shut down when complete", _info.ShutdownOnComplete ? "Yes - this PC turns off afterwards" : "No",
                "Worth knowing before it happens at 2am", _info.ShutdownOnComplete ? Color.DarkOrange : null);
            AddPropertyRow("Restore point step", _info.HasRestorePointStep ? "Ticked - needs administrator rights" : "Not ticked",
                "Decides whether the task needs highest privileges");
            // With 5 steps, 4 of them ticked and 2 copying, this reads "4 of 5 ticked, 2 of them
            // copy data".
            AddPropertyRow("Steps", _info.Steps.Count(s => s.Checked) + " of " + _info.Steps.Count + " ticked, " + _info.CopyStepCount + " of them copy data",
                "A file with no copy steps backs nothing up");
            // Drawn in DarkOrange when the file's format version is above the highest this build
            // reads.
            AddPropertyRow("Format version", "v" + _info.FormatVersion, $"This build reads up to v{AppConstants.BudgieBackupMaxFormatVersion}",
                _info.FormatVersion > AppConstants.BudgieBackupMaxFormatVersion ? Color.DarkOrange : null);

            var last = _info.LastRun;
            // With no runs the cell says Never run. Otherwise it shows the total, ok and failed
            // counts, plus the last run's summary when one is recorded.
            AddPropertyRow("Runs recorded", _info.TotalRuns == 0 ? "Never run" : $"{_info.TotalRuns} ({_info.TotalRunsSuccess} ok, {_info.TotalRunsErrors} failed)" + (last != null ? " · last: " + last.Summary : ""),
                "From the file's own run history");

            _props.EndUpdate();
        }

        private void StartCheck()
        {
            // Only one check runs at a time. A request made while one is running is queued and
            // started when that one finishes. _checking is cleared only in ShowReport.
            if (_checking) { _recheckPending = true; return; }

            // With no file chosen, the report area is reset and both buttons are disabled.
            // _checking is not set, because no result is awaited.
            if (_txtFile.Text.Length == 0)
            {
                _lblVerdict.Text = "Pick a Budgie Backup file to check it.";
                _lblVerdict.ForeColor = SystemColors.ControlText;
                _checks.Items.Clear();
                _btnOk.Enabled = false;
                _btnRecheck.Enabled = false;
                return;
            }

            // Locks the buttons and clears the old results before work starts, so nobody can
            // accept against a report that no longer matches the inputs.
            _checking = true;
            _btnRecheck.Enabled = false;
            _btnOk.Enabled = false;
            _btnFix.Enabled = false;
            _lblVerdict.ForeColor = SystemColors.ControlText;
            _lblVerdict.Text = "Checking…";
            _checks.Items.Clear();
            _detail.Text = "";

            // Both inputs are copied on the UI thread because the worker must not touch controls.
            // A later change to either one starts its own check.
            var info = _info;
            bool highest = _chkHighest.Checked;

            Task.Run(() =>
            {
                // Runs on a thread pool thread so a slow evaluation does not freeze the dialog.
                ReadinessReport report = ScheduleReadiness.Evaluate(info, highest);

                try
                {
                    // If the form closed while the check ran, the result is dropped. The catches
                    // below cover disposal racing with BeginInvoke, which queues ShowReport on the
                    // UI thread.
                    if (IsDisposed || Disposing || !IsHandleCreated) return;
                    BeginInvoke(new Action(() => ShowReport(report)));
                }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            });
        }

        private void ShowReport(ReadinessReport report)
        {
            // Ignores a result that arrives after the form began closing.
            if (IsDisposed || Disposing) return;

            _report = report;
            // _checking is cleared before the restart, or StartCheck would only set the pending
            // flag again. A pending restart skips all display work, so only the report for the
            // newest inputs is shown.
            _checking = false;
            if (_recheckPending) { _recheckPending = false; StartCheck(); return; }
            _btnRecheck.Enabled = true;

            _checks.BeginUpdate();
            _checks.Items.Clear();
            // Rows are ordered from the highest Severity value down, and each keeps its
            // ReadinessCheck in Tag for ShowSelectedDetail.
            foreach (var row in report.Checks.OrderByDescending(c => c.Severity))
            {
                var item = _checks.Items.Add(row.Marker);
                item.SubItems.Add(row.Area);
                item.SubItems.Add(row.Title);
                item.Tag = row;
                // Errors are Firebrick, warnings amber and everything else green, the same colours
                // the verdict label uses.
                item.ForeColor = row.Severity switch
                {
                    ReadinessSeverity.Error => Color.Firebrick,
                    ReadinessSeverity.Warning => Color.FromArgb(176, 96, 0),
                    _ => Color.FromArgb(0, 112, 48)
                };
            }
            _checks.EndUpdate();
            // Selecting the first row fires SelectedIndexChanged, which fills the detail box.
            if (_checks.Items.Count > 0) _checks.Items[0].Selected = true;

            // With CanSchedule and 0 warnings it reads Ready, and with 1 warning "with 1 warning
            // to read first". Not schedulable with 2 errors and 1 warning gives "2 problems to
            // fix. (1 warning as well.)".
            _lblVerdict.Text = report.CanSchedule
                ? (report.Warnings == 0
                    ? "Ready to schedule - every check passed."
                    : $"Can be scheduled, with {report.Warnings} warning{(report.Warnings == 1 ? "" : "s")} to read first.")
                : $"Cannot be scheduled yet - {report.Errors} problem{(report.Errors == 1 ? "" : "s")} to fix." +
                  (report.Warnings > 0 ? $" ({report.Warnings} warning{(report.Warnings == 1 ? "" : "s")} as well.)" : "");

            _lblVerdict.ForeColor = report.CanSchedule
                ? (report.Warnings == 0 ? Color.FromArgb(0, 112, 48) : Color.FromArgb(176, 96, 0))
                : Color.Firebrick;

            _btnOk.Enabled = report.CanSchedule;

            // Offered whenever the file loaded but is not unattended-ready, even if scheduling is
            // allowed. The caption depends on whether those flags are the report's only blocker.
            bool canFixUnattended = _info.Loaded && !_info.IsUnattendedReady;
            _btnFix.Visible = canFixUnattended;
            _btnFix.Enabled = canFixUnattended;
            _btnFix.Text = report.UnattendedFlagsAreTheOnlyBlocker
                ? "Make &unattended…"
                : "Fix the a&uto flags…";

            VerboseLog.Log("Schedule readiness for " + _txtFile.Text + ":\r\n" + report.ToText(), VerboseLog.LogLevel.Medium);
        }

        private void ShowSelectedDetail()
        {
            // With nothing selected, as while the list is cleared, the detail box empties.
            if (_checks.SelectedItems.Count == 0)
            {
                _detail.Text = "";
                return;
            }
            // A row without a ReadinessCheck tag leaves the box as it was.
            if (_checks.SelectedItems[0].Tag is not ReadinessCheck row)
                return;

            var text = row.Title;
            // The title always appears. Detail and the fix text follow only when non-empty, each
            // after a blank line.
            if (row.Detail.Length > 0) text += "\r\n\r\n" + row.Detail;
            if (row.Fix.Length > 0) text += "\r\n\r\nWHAT TO DO:  " + row.Fix;
            _detail.Text = text;
            // Puts the caret at the start so the box shows its first line.
            _detail.SelectionStart = 0; _detail.SelectionLength = 0;
        }

        /// <summary>
        /// After the user agrees, rewrites the file's auto flags, then reloads the file so the
        /// properties and the report reflect the new values.
        /// </summary>
        private void MakeUnattended()
        {
            if (!_info.Loaded) return;

            var parts = new List<string>();
            // Lists only flags that are now false. If all three are already true, the method
            // returns without a prompt.
            if (!_info.AutoStartBackup) parts.Add("    AutoStartBackup                     false  ->  true");
            if (!_info.AutoRepalceBackup) parts.Add("    AutoRepalceBackup                  false  ->  true");
            if (!_info.AutoDoNotShowValidationPassedIfOK) parts.Add("    AutoDoNotShowValidationPassedIfOK   false  ->  true");
            if (parts.Count == 0) return;

            // Button2 makes No the default, so pressing Enter does not change the file.
            var confirm = DialogLog.Show(this,
                "This changes the backup file itself, so it can run with nobody watching:\r\n\r\n" +
                string.Join("\r\n", parts) + "\r\n\r\n" +
                "File:\r\n" + _info.FilePath + "\r\n\r\n" +
                "The original is kept next to it as \"" + Path.GetFileName(_info.FilePath) + ".bak\".\r\n" +
                "Everything else in the file - your folders, steps and destinations - is left exactly as it is.\r\n\r\n" +
                "Change the file now?",
                "Make this backup unattended", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, "MakeUnattended");
            if (confirm != DialogResult.Yes) return;

            // On failure the reason from why goes to the event log as a warning and to the user,
            // and nothing is reloaded.
            if (!BudgieBackupFileInfo.ApplyUnattendedFlags(_info.FilePath, out string why))
            {
                VerboseLog.WriteEventLog(
                    "BudgieBackupSysTray: could not set the unattended flags in a Budgie Backup file." + Environment.NewLine +
                    "- File: " + _info.FilePath + Environment.NewLine +
                    "- Reason: " + why,
                    System.Diagnostics.EventLogEntryType.Warning, 631);

                DialogLog.Show(this, "The file was not changed.\r\n\r\n" + why,
                    "Make this backup unattended", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, "MakeUnattended");
                return;
            }

            // On success an information entry is written before the reload.
            VerboseLog.WriteEventLog(
                "BudgieBackupSysTray: unattended flags set in a Budgie Backup file so it can be scheduled." + Environment.NewLine +
                "- File: " + _info.FilePath + Environment.NewLine +
                "- AutoStartBackup, AutoRepalceBackup and AutoDoNotShowValidationPassedIfOK are now true." + Environment.NewLine +
                "- The original was kept as " + _info.FilePath + ".bak",
                System.Diagnostics.EventLogEntryType.Information, 630);

            // Re-reads the file, redraws the properties and re-runs the check. The Fix button
            // returns only if the file is still not ready.
            LoadFile(_info.FilePath);
        }

        // === Schedule controls ===============================================================================================

        private void ApplyFrequencyVisibility()
        {
            // Daily shows the every-N-days interval and Weekly shows the weekday boxes. At sign-in
            // disables both pickers because no time or date applies, and Once shows neither row
            // but keeps the pickers.
            var f = SelectedFrequency;
            bool isDaily = f == ScheduleFrequency.Daily;
            bool isWeekly = f == ScheduleFrequency.Weekly;
            bool isLogon = f == ScheduleFrequency.AtLogon;

            _lblEvery.Visible = isDaily;
            _numDays.Visible = isDaily;
            _daysPanel.Visible = isWeekly;
            _dtTime.Enabled = !isLogon;
            _dtStart.Enabled = !isLogon;

            // Switching to Weekly on a Wednesday with nothing ticked ticks Wed (index 3), so the
            // weekday row never starts empty. Existing ticks are kept.
            if (isWeekly && _dayBoxes.All(b => !b.Checked))
            {
                // Pre-fill with the current weekday.
                int today = (int)DateTime.Today.DayOfWeek;
                _dayBoxes[today].Checked = true;
            }
        }

        /// <summary>
        /// The inverse of LoadExisting's mapping. Any other index, -1 included, counts as Daily.
        /// </summary>
        private ScheduleFrequency SelectedFrequency => _cboFrequency.SelectedIndex switch
        {
            1 => ScheduleFrequency.Weekly,
            2 => ScheduleFrequency.Once,
            3 => ScheduleFrequency.AtLogon,
            _ => ScheduleFrequency.Daily
        };

        private void OnAccept()
        {
            // Refuses without a loaded file or a report that allows scheduling, even though the
            // button is normally disabled then.
            if (!_info.Loaded || !_report.CanSchedule) return;

            // Day boxes are read for every frequency and stored in the entry. The Monday fallback
            // applies only to a box without a Tag.
            var days = _dayBoxes.Where(b => b.Checked).Select(b => (DayOfWeek)(b.Tag ?? DayOfWeek.Monday)).ToArray();
            // Weekly needs at least one day, and the dialog stays open so one can be ticked.
            if (SelectedFrequency == ScheduleFrequency.Weekly && days.Length == 0)
            {
                DialogLog.Show(this, "Choose at least one day of the week.", "Schedule a Backup",
                    MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, "OnAccept");
                return;
            }

            // Joins the start date with the picker's time of day. A start of today at 02:00,
            // checked at 10:00, is already past.
            var date = _dtStart.Value.Date.Add(_dtTime.Value.TimeOfDay);
            // Only a one-off run is rejected for a past moment; the other frequencies accept a
            // past start.
            if (SelectedFrequency == ScheduleFrequency.Once && date <= DateTime.Now)
            {
                DialogLog.Show(this,
                    $"{date:ddd d MMM yyyy 'at' HH:mm} has already passed, so a one-off task set for then would never run.\r\n\r\n" +
                    "Choose a date and time in the future.",
                    "Schedule a Backup", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, "OnAccept");
                return;
            }

            // Warnings do not block scheduling, but they are listed for confirmation, with Yes as
            // the default button.
            if (_report.Warnings > 0)
            {
                var lines = _report.Checks.Where(c => c.Severity == ReadinessSeverity.Warning).Select(c => "  ·  " + c.Title);
                var confirm = DialogLog.Show(this,
                    $"This backup can be scheduled, but {_report.Warnings} thing{(_report.Warnings == 1 ? " is" : "s are")} worth knowing first:\r\n\r\n" +
                    string.Join("\r\n", lines) + "\r\n\r\n" +
                    "Schedule it anyway?",
                    _editing ? "Save schedule" : "Schedule it", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, "OnAccept");
                if (confirm != DialogResult.Yes) return;
            }

            // Built only after every check above has passed. Days, DaysInterval and the other
            // fields are stored whatever the frequency, and TaskName is either the original name
            // or one made by SanitiseTaskName from the backup name.
            Entry = new ScheduleEntry
            {
                FilePath = _info.FilePath,
                BackupName = _info.BackupName,
                TaskName = _editing && _originalTaskName.Length > 0 ? _originalTaskName : WindowsTaskScheduler.SanitiseTaskName(_info.BackupName),
                Frequency = SelectedFrequency,
                TimeOfDay = _dtTime.Value.TimeOfDay,
                Days = days,
                DaysInterval = (int)_numDays.Value,
                StartDate = _dtStart.Value.Date,
                RunWithHighestPrivileges = _chkHighest.Checked,
                WakeToRun = _chkWake.Checked,
                StartWhenAvailable = _chkWhenAvailable.Checked,
                OnlyOnAcPower = _chkAcOnly.Checked,
                CreatedUtc = DateTime.UtcNow
            };
            // Sets the result before closing because the OK button carries none. The caller reads
            // Entry afterwards.
            DialogResult = DialogResult.OK;
            Close();
        }

        // === Layout helpers ==================================================================================================

        private void LayoutFilePanel(Panel panel)
        {
            // Pins Browse 14 px from the right edge and stretches the text box to stop 8 px before
            // it, never below 120 px wide. On an 880 px panel the button sits at 756 and the box
            // is 734 wide, ending at 748.
            _btnBrowse.Location = new Point(panel.ClientSize.Width - _btnBrowse.Width - 14, 26);
            _txtFile.Width = Math.Max(120, _btnBrowse.Left - 8 - 14);
        }

        private void LayoutFooter(Panel panel)
        {
            // Right to left: Cancel sits 14 px from the edge, then Save and Re-check each sit 8 px
            // left of the one before, and Fix stays at the left. At 880 px that puts Cancel at
            // 756, Save at 608 and Re-check at 490.
            _btnCancel.Location = new Point(panel.ClientSize.Width - _btnCancel.Width - 14, 12);
            _btnOk.Location = new Point(_btnCancel.Left - _btnOk.Width - 8, 12);
            _btnRecheck.Location = new Point(_btnOk.Left - _btnRecheck.Width - 8, 12);
            _btnFix.Location = new Point(14, 12);
        }

        /// <summary>
        /// Adds one three-column row, showing a null value as empty. Colour is applied only when
        /// supplied, so other rows keep the list's default.
        /// </summary>
        private void AddPropertyRow(string name, string value, string why, Color? colour = null)
        {
            var item = _props.Items.Add(name);
            item.SubItems.Add(value ?? "");
            item.SubItems.Add(why);
            if (colour.HasValue) item.ForeColor = colour.Value;
        }
    }
}
