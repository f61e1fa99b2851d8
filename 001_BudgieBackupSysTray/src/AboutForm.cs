/*
 * Builds a resizable About window that also serves as a diagnostics view. It shows a list of the
 * tracked programs with their found and running state and resolved path, plus a read-only text
 * report covering this process, registry values, path resolution, folders, logging, documentation,
 * start-with-Windows state and server status. The constructor lays out the controls and calls
 * Populate once. The Refresh button calls Populate again, which re-reads AppPaths and rebuilds
 * both the list and the report. Copy diagnostics copies the report as last populated rather than
 * building a fresh one, and the log and copy actions take a screenshot before showing their
 * DialogLog message.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using System.Windows.Forms;

namespace BudgieBackupSysTray;

/// <summary>
/// "About" dialog. Doubles as the diagnostic surface for the tray: it shows
/// which programs were found, where they resolved from, and the registry
/// entries under Software\Braroren.com\Budgie Backup.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class AboutForm : Form
{
	/// <summary>
	/// One row per entry from AppPaths.ResolveAll, cleared and rebuilt on every Populate.
	/// </summary>
	private readonly ListView _grid;
	/// <summary>
	/// Holds the output of BuildDiagnosticsText and is also the exact text CopyDiagnostics puts on
	/// the clipboard.
	/// </summary>
	private readonly TextBox _details;
	private ToolTip toolTip1 = new ToolTip();

	public AboutForm(Icon? icon)
	{
		AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
		AutoScaleMode = AutoScaleMode.Font;
		Text = "About Budgie Backup System Tray";
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new System.Drawing.Size(820, 560);
		MinimumSize = new System.Drawing.Size(640, 420);
		ShowInTaskbar = true;
		MaximizeBox = true;
		MinimizeBox = false;
		// Falls back to DefaultFont if MessageBoxFont comes back null.
		Font = System.Drawing.SystemFonts.MessageBoxFont ?? System.Drawing.SystemFonts.DefaultFont;

		if (icon is not null)
		{
			// The form gets its own clone of the caller's icon; if cloning throws, the form simply
			// keeps its default icon.
			try { Icon = (Icon)icon.Clone(); } catch { /* keep default */ }
		}

		// --- header
		var header = new Label
		{
			Dock = DockStyle.Top,
			Height = 64,
			Padding = new Padding(12, 10, 12, 6),
			Text =
				$"{AppConstants.AppName} System Tray  v{AppConstants.Version}\r\n" +
				$"{AppConstants.CompanyName}  -  {UpdateLocations.LocationManualFallback}",
			Font = new System.Drawing.Font(Font.FontFamily, Font.Size + 1.5F, System.Drawing.FontStyle.Regular)
		};

		// --- program status grid
		_grid = new ListView
		{
			Dock = DockStyle.Fill,
			View = View.Details,
			FullRowSelect = true,
			GridLines = true,
			MultiSelect = false,
			HideSelection = false
		};
		// The four column widths add up to 790 pixels, which fits inside the 820-pixel client
		// width after the group box padding.
		_grid.Columns.Add("Program", 200);
		_grid.Columns.Add("Status", 110);
		_grid.Columns.Add("Running", 80);
		_grid.Columns.Add("Resolved path", 400);

		var gridGroup = new GroupBox { Text = "Programs", Dock = DockStyle.Fill, Padding = new Padding(8) };
		gridGroup.Controls.Add(_grid);

		// --- diagnostics text
		_details = new TextBox
		{
			Dock = DockStyle.Fill,
			Multiline = true,
			ReadOnly = true,
			ScrollBars = ScrollBars.Both,
			WordWrap = false,
			Font = new System.Drawing.Font("Consolas", 9F),
			BackColor = System.Drawing.SystemColors.Window
		};
		var detailsGroup = new GroupBox { Text = "Environment", Dock = DockStyle.Fill, Padding = new Padding(8) };
		detailsGroup.Controls.Add(_details);

		var split = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			ColumnCount = 1,
			RowCount = 2
		};
		split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		// The list gets about a third of the height and the longer text report about two thirds.
		split.RowStyles.Add(new RowStyle(SizeType.Percent, 34F));
		split.RowStyles.Add(new RowStyle(SizeType.Percent, 66F));
		split.Controls.Add(gridGroup, 0, 0);
		split.Controls.Add(detailsGroup, 0, 1);

		// --- buttons
		var refreshButton = new Button { Text = "&Refresh", Width = 100, Height = 30 };
		refreshButton.Click += (_, _) =>
		{
			// Populate runs before the screenshot, so the captured image shows the refreshed
			// content.
			Populate();
			DebugScreenshot.ScreenshotFormAndSave(this, "About Diagnostics Refreshed");
		};

		var copyButton = new Button { Text = "&Copy diagnostics", Width = 140, Height = 30 };
		copyButton.Click += (_, _) => CopyDiagnostics();

		var logButton = new Button { Text = "Open &log folder", Width = 140, Height = 30 };
		logButton.Click += (_, _) =>
		{
			var folder = VerboseLog.LogFolder;
			// A null LogFolder means no log folder is active, so the user gets an explanation
			// instead of a folder being opened.
			if (folder is null)
			{
				DebugScreenshot.ScreenshotScreenAndSave(this, "About Logging Disabled");
				// Pumps pending window messages after the screenshot and before the modal dialog
				// opens.
				Application.DoEvents();
				DialogLog.Show(this,
					"Logging is disabled - no writable folder was found.",
					AppConstants.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			ProcessLauncher.OpenFolder(folder);
		};

		var closeButton = new Button { Text = "&Close", Width = 100, Height = 30, DialogResult = DialogResult.Cancel };
		closeButton.Click += (_, _) => Close();

		var buttonPanel = new FlowLayoutPanel
		{
			Dock = DockStyle.Bottom,
			FlowDirection = FlowDirection.RightToLeft,
			Height = 48,
			Padding = new Padding(10, 8, 10, 8)
		};
		// With RightToLeft flow, the first control added sits at the far right, so the buttons
		// read Refresh, Copy, Open log, Close from left to right.
		buttonPanel.Controls.Add(closeButton);
		buttonPanel.Controls.Add(logButton);
		buttonPanel.Controls.Add(copyButton);
		buttonPanel.Controls.Add(refreshButton);

		// The fill control is added first because WinForms docks the last-added controls first;
		// header and buttonPanel take their edges, and split gets only the space left over.
		Controls.Add(split);
		Controls.Add(buttonPanel);
		Controls.Add(header);
		// Together with the Cancel DialogResult on the button, this lets Escape close the form.
		CancelButton = closeButton;

		// Populating in the constructor means the first display already has data without a Refresh
		// click.
		Populate();
	}

	private void Populate()
	{
		// Runs before any ResolveAll call, both here and in BuildDiagnosticsText, so a Refresh
		// click picks up changes made since the form opened.
		AppPaths.Refresh();

		// Suppresses redraws while the rows are cleared and re-added; EndUpdate repaints once.
		_grid.BeginUpdate();
		_grid.Items.Clear();
		foreach (var app in AppPaths.ResolveAll())
		{
			// Process state is only queried for available programs; missing ones show "-" in the
			// Running column.
			var running = app.IsAvailable && ProcessLauncher.IsRunning(app);
			var item = new ListViewItem(app.DisplayName);
			item.SubItems.Add(app.IsAvailable ? "Found" : "MISSING");
			item.SubItems.Add(app.IsAvailable ? (running ? "Yes" : "No") : "-");
			item.SubItems.Add(app.ExePath ?? "(not resolved)");
			// Missing programs are red, running ones green, and found-but-stopped ones keep the
			// default colour.
			if (!app.IsAvailable) item.ForeColor = System.Drawing.Color.Firebrick;
			else if (running) item.ForeColor = System.Drawing.Color.DarkGreen;
			_grid.Items.Add(item);
		}
		_grid.EndUpdate();

		_details.Text = BuildDiagnosticsText();
		// Puts the caret at the start with no selection, so the report is not shown highlighted
		// and the view starts at the top.
		_details.Select(0, 0);
	}

	/// <summary>
	/// Builds the report as fixed sections in a set order and calls ResolveAll separately for each
	/// of the registry and resolution sections.
	/// </summary>
	private static string BuildDiagnosticsText()
	{
		var sb = new StringBuilder();

		sb.AppendLine($"BudgieBackupSysTray v{AppConstants.Version}");
		sb.AppendLine($"Generated       : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
		sb.AppendLine();
		sb.AppendLine("-- This process ------------------------------------------------");
		sb.AppendLine($"Executable      : {Environment.ProcessPath ?? "(unknown)"}");
		sb.AppendLine($"Base directory  : {AppContext.BaseDirectory}");
		sb.AppendLine($"PID             : {Environment.ProcessId}");
		sb.AppendLine($"64-bit process  : {Environment.Is64BitProcess}");
		sb.AppendLine($".NET runtime    : {Environment.Version}");
		sb.AppendLine($"OS              : {Environment.OSVersion}");
		sb.AppendLine($"User            : {Environment.UserDomainName}\\{Environment.UserName}");

		sb.AppendLine();
		sb.AppendLine("-- Registry (HKCU\\Software\\Braroren.com\\Budgie Backup) -------------");
		foreach (var app in AppPaths.ResolveAll())
			sb.AppendLine($"{app.RegistryValueName,-26} = {app.RegistryValue ?? "(not set)"}");

		sb.AppendLine();
		sb.AppendLine("-- Resolution ---------------------------------------------------");
		foreach (var app in AppPaths.ResolveAll())
		{
			sb.AppendLine($"{app.ExeFileName}");
			sb.AppendLine($"    resolved via : {app.Source}");
			sb.AppendLine($"    path         : {app.ExePath ?? "(none)"}");
			sb.AppendLine($"    exists       : {app.IsAvailable}");
		}

		sb.AppendLine();
		sb.AppendLine("-- Folders ------------------------------------------------------");
		sb.AppendLine($"Install folder  : {AppPaths.InstallFolder}");
		sb.AppendLine($"Debug root      : {Locations.DebugRoot}");
		foreach (var sub in AppConstants.DebugSubFolders)
		{
			var folder = Locations.DebugFolderFor(sub);
			// "exists " has a trailing space so it is as wide as "missing", which keeps the folder
			// paths aligned.
			sb.AppendLine($"    {sub,-24} {(Directory.Exists(folder) ? "exists " : "missing")}  {folder}");
		}

		sb.AppendLine();
		sb.AppendLine("-- Logging ------------------------------------------------------");
		sb.AppendLine($"Preferred folder: {VerboseLog.PreferredFolder}");
		sb.AppendLine($"Fallback folder : {VerboseLog.FallbackFolder}");
		sb.AppendLine($"Active folder   : {VerboseLog.LogFolder ?? "(logging disabled)"}");
		sb.AppendLine($"Log file        : {VerboseLog.LogFilePath ?? "(none)"}");

		sb.AppendLine();
		sb.AppendLine("-- Documentation ------------------------------------------------");
		foreach (var (_, fileName) in AppConstants.DocumentationFiles)
		{
			var found = Locations.FindDocument(fileName);
			sb.AppendLine($"{fileName,-20} {(found is null ? "MISSING" : found)}");
		}

		sb.AppendLine();
		sb.AppendLine("-- Start with Windows -------------------------------------------");
		// Both the Run value Windows reads and the app's own recorded preference are shown,
		// because the two can differ.
		var runCommand = AppPaths.GetRunCommand();
		var preference = AppPaths.GetStartupPreference();
		sb.AppendLine($"Effective state : {(AppPaths.IsRunAtStartupEnabled() ? "ENABLED" : "DISABLED")}");
		sb.AppendLine();
		sb.AppendLine(@"Mechanism (what Windows actually reads):");
		sb.AppendLine($@"    HKCU\{AppConstants.RunKey}");
		sb.AppendLine($@"        {AppConstants.RunValueName} = {runCommand ?? "(not set)"}");
		sb.AppendLine();
		sb.AppendLine(@"Intent (our own record, for the installer and sibling apps):");
		sb.AppendLine($@"    HKCU\{AppConstants.RegSettingsKey}");
		// The preference is tri-state: null prints "(not set)", otherwise True or False.
		sb.AppendLine($@"        {AppConstants.ValStartOnStartup} = {(preference.HasValue ? (preference.Value ? "True" : "False") : "(not set)")}");
		sb.AppendLine();
		// The startup target is the installed executable, so it can differ from the running
		// process path printed just below.
		var (startupPath, startupSource) = AppPaths.GetStartupTarget();
		sb.AppendLine(@"Target exe (the INSTALLED copy, not this process):");
		sb.AppendLine($"    path   : {startupPath ?? "(no usable path)"}");
		sb.AppendLine($"    source : {startupSource}");
		sb.AppendLine($"    running now: {Environment.ProcessPath ?? "(unknown)"}");
		sb.AppendLine();
		sb.AppendLine($"Expected command: {AppPaths.BuildRunCommand() ?? "(none - no usable path)"}");
		// inSync is false whenever there is no preference. The "In sync" line below handles that case separately
		// so "False" is never shown for an unrecorded preference.
		var inSync = preference.HasValue && preference.Value == AppPaths.IsRunAtStartupEnabled();
		sb.AppendLine($"In sync         : {(preference.HasValue ? inSync.ToString() : "no preference recorded yet")}");

		sb.AppendLine();
		sb.AppendLine("-- Server status ------------------------------------------------");
		var status = ServerStatus.Current;
		var autoEnabled = ServerStatus.IsAutoCheckEnabled();
		sb.AppendLine($"Status page     : {AppConstants.StatusPageUrl}");
		sb.AppendLine($"Current status  : {status.Caption}");
		// DateTime.MinValue is used as the marker for a status that has never been checked.
		sb.AppendLine($"Last checked    : {(status.CheckedAt == DateTime.MinValue ? "never" : status.CheckedAt.ToString("yyyy-MM-dd HH:mm:ss"))}");
		sb.AppendLine($"How             : {status.Detail}");
		sb.AppendLine();
		// The "0" format rounds the interval to whole minutes; for example, a 15-minute interval
		// prints "every 15 minutes". The interval is shown whether or not auto-check is enabled.
		sb.AppendLine($"Auto-check      : {(autoEnabled ? "ENABLED" : "DISABLED")} " +
		               $"(every {AppConstants.ServerStatusPollInterval.TotalMinutes:0} minutes when enabled)");
		sb.AppendLine($@"    HKCU\{AppConstants.RegSettingsKey}");
		// The 1 or 0 is derived from IsAutoCheckEnabled rather than read back as the raw registry
		// value.
		sb.AppendLine($@"        {AppConstants.ValAutoCheckServerStatus} = {(autoEnabled ? 1 : 0)}");

		return sb.ToString();
	}

	private void CopyDiagnostics()
	{
		try
		{
			// If the clipboard cannot be written, for example because another process holds it,
			// the catch logs the error and shows a warning instead of letting the exception
			// escape.
			Clipboard.SetText(_details.Text);
			DebugScreenshot.ScreenshotScreenAndSave(this, "About Diagnostics Copied");
			Application.DoEvents();
			DialogLog.Show(this, "Diagnostics copied to the clipboard.", AppConstants.AppName);
		}
		catch (Exception ex)
		{
			// The error is logged before the screenshot and dialog, so it is recorded even if the
			// dialog is dismissed without being read.
			VerboseLog.Error("CopyDiagnostics", ex);
			DebugScreenshot.ScreenshotScreenAndSave(this, "About Clipboard Failed");
			Application.DoEvents();
			DialogLog.Show(this, "Could not write to the clipboard.",
				AppConstants.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}
}
