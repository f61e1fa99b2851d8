/*
 * A Windows Forms window that lets the user pick a destination folder and run a local upload
 * server an iPhone can send photos and videos to. Starting calls UploadServer.StartAsync and
 * resumes in OnServerStarted on the UI thread. On success it publishes the session, shows the
 * ready dialog and starts a half-second timer. Each tick copies an UploadTracker snapshot into the
 * file list and summary line, while VerboseLog lines are appended to the log box. A non-null
 * _server is the running state, and StopReceiving, closing and Dispose all cancel the token source
 * and stop the server.
 */
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;
using BudgieBackupSysTray.PhoneUpload;

namespace BudgieBackupSysTray;

[SupportedOSPlatform("windows")]
internal sealed class FormReceiveIPhonePhotos : Form
{
    /// <summary>
    /// Shared colours: gray for neutral text and "Already had" rows, green for the running status
    /// and "Done" rows, red for start errors and "Failed" rows.
    /// </summary>
    private static readonly Color TextGray = Color.FromArgb(102, 102, 102);
    private static readonly Color OkGreen = Color.FromArgb(0x2B, 0xA1, 0x3C);
    private static readonly Color BadRed = Color.FromArgb(180, 35, 24);
    /// <summary>
    /// Passed as the last argument to FormPhoneSyncReady.ShowReady, both after a successful start
    /// and from the Show QR button, so the two dialogs behave alike.
    /// </summary>
    private const int ReadyDialogAutoCloseSeconds = 90;
    /// <summary>
    /// At 500 ms the file list is cleared and rebuilt from a fresh snapshot twice a second while
    /// receiving.
    /// </summary>
    private const int UiTimerIntervalMs = 500;

    private const string PhotoSyncUrl = "https://www.photosync-app.com/home";

    /// <summary>
    /// Every control is created in BuildControls, which the constructor calls before anything reads
    /// them; the null-forgiving initialisers only cover the gap until then.
    /// </summary>
    private TextBox txtDest = null!;
    private Button btnBrowse = null!;
    private Button btnStartStop = null!;
    private Button btnShowQr = null!;
    private Label lblStatus = null!;
    private Label lblSummary = null!;
    private ListView listFiles = null!;
    private TextBox txtLog = null!;
    private Label lblPhotoSyncNote = null!;
    private LinkLabel linkPhotoSync = null!;

    private readonly Icon? _icon;
    /// <summary>
    /// These fonts belong to the form and are disposed in Dispose, after base.Dispose has run.
    /// </summary>
    private readonly Font _fBody, _fBold, _fHeading, _fLog, _fFootnote;

    /// <summary>
    /// _server doubles as the running flag (IsRunning), and _tracker and _cts are created fresh on
    /// each start.
    /// </summary>
    private UploadServer? _server;
    private UploadTracker? _tracker;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True only between StartReceiving launching the task and OnServerStarted. IsRunning is still
    /// false then, so this flag is what blocks a second start.
    /// </summary>
    private bool _starting;
    /// <summary>
    /// Set once the user agrees to close during an upload, so a repeated FormClosing does not ask
    /// again.
    /// </summary>
    private bool _closingConfirmed;

    private readonly System.Windows.Forms.Timer _uiTimer = new() { Interval = UiTimerIntervalMs };

    public FormReceiveIPhonePhotos(Icon? icon)
    {
        // BuildControls positions are laid out for a 7x15 font; AutoScaleMode.Font rescales them
        // when the real font metrics differ.
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        _icon = icon;

        _fBody = new Font("Segoe UI", 9.75f);
        _fBold = new Font("Segoe UI", 9.75f, FontStyle.Bold);
        _fHeading = new Font("Segoe UI", 13f, FontStyle.Bold);
        _fLog = new Font("Consolas", 8f);
        _fFootnote = new Font("Segoe UI", 8.25f);

        BuildControls();
        // The form keeps its own clone of the icon; if cloning throws, the default icon stays.
        if (icon != null) { try { Icon = (Icon)icon.Clone(); } catch { } }

        _uiTimer.Tick += UiTimer_Tick;
        // VerboseLog.LineWritten is a static event, so this handler must be removed on close and
        // in Dispose, or the event would keep reaching this form after it is gone.
        VerboseLog.LineWritten += OnLineWritten;
        FormClosing += FormReceiveIPhonePhotos_FormClosing;

        // Loads the saved destination, then puts the button and status into the not-running state.
        txtDest.Text = UploadSettings.GetDestinationFolder();
        SetIdleUi(keepStatus: false);
    }

    private void BuildControls()
    {
        Text = "Sync iPhone Photos";
        ClientSize = new Size(760, 700);
        MinimumSize = new Size(620, 470);
        Font = _fBody;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;

        var lblHeading = new Label
        {
            Text = "Receive iPhone photos & videos",
            UseMnemonic = false,
            Font = _fHeading,
            AutoSize = false,
            Location = new Point(20, 16),
            Size = new Size(500, 26)
        };

        var lblDestCaption = new Label
        {
            Text = "Save files to:",
            Font = _fBold,
            AutoSize = false,
            Location = new Point(20, 54),
            Size = new Size(100, 22)
        };
        txtDest = new TextBox
        {
            ReadOnly = true,
            Location = new Point(20, 76),
            Size = new Size(600, 24),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        btnBrowse = new Button
        {
            Text = "Browse...",
            Location = new Point(628, 75),
            Size = new Size(110, 26),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        btnBrowse.Click += BtnBrowse_Click;

        btnStartStop = new Button
        {
            Text = "Start Receiving iPhone Files",
            Font = _fBold,
            Location = new Point(20, 112),
            Size = new Size(230, 36)
        };
        btnStartStop.Click += BtnStartStop_Click;

        // "&&" shows as a single ampersand because a Button treats a lone & as a mnemonic marker.
        btnShowQr = new Button
        {
            Text = "Show QR && PIN",
            Location = new Point(260, 118),
            Size = new Size(150, 26),
            Visible = false
        };
        btnShowQr.Click += BtnShowQr_Click;

        lblStatus = new Label
        {
            Text = "Not running.",
            ForeColor = TextGray,
            AutoSize = false,
            Location = new Point(20, 156),
            Size = new Size(718, 44),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        listFiles = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            Location = new Point(20, 206),
            Size = new Size(718, 340),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        // The three column widths add up to 680 pixels, which fits inside the 718-pixel list.
        listFiles.Columns.Add("File", 420);
        listFiles.Columns.Add("Size", 110);
        listFiles.Columns.Add("Status", 150);

        lblSummary = new Label
        {
            Text = "",
            ForeColor = TextGray,
            AutoSize = false,
            Location = new Point(20, 552),
            Size = new Size(718, 20),
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
        };

        txtLog = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = _fLog,
            Location = new Point(20, 576),
            Size = new Size(718, 44),
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
        };

        lblPhotoSyncNote = new Label
        {
            Text = "Btw - got thousands of photos? PhotoSync them into the folder above and Budgie Backup will back them up from there. I use it myself - no kickback, just sharing what works for me:",
            Font = _fFootnote,
            ForeColor = TextGray,
            AutoSize = false,
            Location = new Point(20, 626),
            Size = new Size(718, 36),
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
        };
        linkPhotoSync = new LinkLabel
        {
            Text = PhotoSyncUrl,
            Font = _fFootnote,
            AutoSize = false,
            Location = new Point(20, 664),
            Size = new Size(400, 18),
            Anchor = AnchorStyles.Left | AnchorStyles.Bottom
        };
        linkPhotoSync.LinkClicked += LinkPhotoSync_LinkClicked;

        Controls.Add(lblHeading);
        Controls.Add(lblDestCaption);
        Controls.Add(txtDest);
        Controls.Add(btnBrowse);
        Controls.Add(btnStartStop);
        Controls.Add(btnShowQr);
        Controls.Add(lblStatus);
        Controls.Add(listFiles);
        Controls.Add(lblSummary);
        Controls.Add(txtLog);
        Controls.Add(lblPhotoSyncNote);
        Controls.Add(linkPhotoSync);
    }

    private void LinkPhotoSync_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        // OpenUrl reports failure by returning false; in that case the address is shown in a
        // warning so the user can copy it.
        if (!ProcessLauncher.OpenUrl(PhotoSyncUrl))
            DialogLog.Show(this, "Could not open the link:\r\n" + PhotoSyncUrl, "Budgie Backup",
                MessageBoxButtons.OK, MessageBoxIcon.Warning, caller: "LinkPhotoSync_LinkClicked");
    }

    private void BtnBrowse_Click(object? sender, EventArgs e)
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Choose a folder to save iPhone photos and videos to.",
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(txtDest.Text) ? txtDest.Text : ""
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        txtDest.Text = dlg.SelectedPath;
        // Saved at once, so the constructor reads it back the next time this window opens.
        UploadSettings.SetDestinationFolder(dlg.SelectedPath);
        VerboseLog.Log("Sync iPhone Photos: destination folder set to " + dlg.SelectedPath);
    }

    private bool IsRunning => _server != null;

    private void BtnStartStop_Click(object? sender, EventArgs e)
    {
        if (IsRunning) StopReceiving(); else StartReceiving();
    }

    private void StartReceiving()
    {
        // Guards against a repeated click while a start is pending or a server is already running.
        if (_starting || IsRunning) return;
        var dest = txtDest.Text.Trim();
        // Trimmed first, so a whitespace-only path counts as empty.
        if (dest.Length == 0)
        {
            DialogLog.Show(this, "Choose a destination folder first.", "Budgie Backup",
                MessageBoxButtons.OK, MessageBoxIcon.Warning, caller: nameof(StartReceiving));
            return;
        }
        // CreateDirectory also succeeds when the folder already exists; on failure the method
        // returns before any state has changed.
        try { Directory.CreateDirectory(dest); }
        catch (Exception ex)
        {
            DialogLog.Show(this, "Could not create or write to that folder:\r\n\r\n" + ex.Message,
                "Budgie Backup", MessageBoxButtons.OK, MessageBoxIcon.Error, caller: nameof(StartReceiving));
            return;
        }

        // Browse and Start/Stop stay disabled until OnServerStarted, so neither the folder nor the
        // running state can change mid-start.
        _starting = true;
        btnBrowse.Enabled = false;
        btnStartStop.Enabled = false;
        btnStartStop.Text = "Starting...";
        ShowStatus("Starting the upload server...", TextGray);

        _tracker = new UploadTracker();
        _cts = new CancellationTokenSource();
        var elevated = Environment.IsPrivilegedProcess;

        // ContinueWith runs whether the task succeeded, faulted or was cancelled.
        // FromCurrentSynchronizationContext brings OnServerStarted back onto the UI thread so it
        // can touch controls.
        _ = UploadServer.StartAsync(dest, _tracker, ServerLog, elevated, _cts.Token)
            .ContinueWith(OnServerStarted, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private static void ServerLog(string message) => VerboseLog.Log(message);

    private void OnServerStarted(Task<UploadServer> t)
    {
        // The window may have been closed and disposed before the start finished.
        if (IsDisposed) return;
        _starting = false;
        btnBrowse.Enabled = true;
        btnStartStop.Enabled = true;

        if (t.IsCanceled) { SetIdleUi(keepStatus: false); return; }

        if (t.IsFaulted)
        {
            // GetBaseException unwraps the AggregateException a faulted task holds, so the user
            // sees the inner message.
            var ex = t.Exception?.GetBaseException();
            var msg = ex is UploadServerException use ? use.Message : ex?.Message ?? "unknown error";
            VerboseLog.Log("Sync iPhone Photos: upload server could not start - " + msg);
            ShowStatus("Could not start receiving - " + msg, BadRed);
            // keepStatus keeps the red error in place instead of resetting it to "Not running."
            SetIdleUi(keepStatus: true);
            return;
        }

        // Reading Result is safe here because the cancelled and faulted cases have already
        // returned.
        _server = t.Result;
        UploadSettings.PublishSession(_server.Url, _server.Password, _server.Port);
        btnStartStop.Text = "Stop Receiving";
        btnShowQr.Visible = true;
        // Old rows and totals from an earlier session are cleared before the timer starts
        // refreshing them.
        listFiles.Items.Clear();
        lblSummary.Text = "";
        ShowRunningStatus();
        _uiTimer.Start();

        FormPhoneSyncReady.ShowReady(this, _server.Url, _server.Password, _server.BoundToNetwork,
            _server.FirewallOpened, _server.Port, ReadyDialogAutoCloseSeconds);
    }

    private void StopReceiving()
    {
        // The timer stops first, so the list freezes on its last snapshot instead of refreshing
        // during teardown.
        _uiTimer.Stop();
        try { _cts?.Cancel(); } catch { }
        var server = _server;
        // _server is cleared before Stop is called, so IsRunning is already false even if Stop
        // throws.
        _server = null;
        if (server != null)
        {
            try { server.Stop(); } catch (Exception ex) { VerboseLog.Log("Sync iPhone Photos: error while stopping - " + ex.Message); }
        }
        // The token source is disposed only after the server it was handed to has been stopped.
        try { _cts?.Dispose(); } catch { }
        _cts = null;
        SetIdleUi(keepStatus: false);
    }

    private void BtnShowQr_Click(object? sender, EventArgs e)
    {
        if (_server == null) return;
        FormPhoneSyncReady.ShowReady(this, _server.Url, _server.Password, _server.BoundToNetwork,
            _server.FirewallOpened, _server.Port, ReadyDialogAutoCloseSeconds);
    }

    private void SetIdleUi(bool keepStatus = false)
    {
        btnStartStop.Text = "Start Receiving iPhone Files";
        btnShowQr.Visible = false;
        if (!keepStatus) ShowStatus("Not running.", TextGray);
    }

    private void ShowRunningStatus()
    {
        // Picks at most one hint. If the server is not bound to a network, it notes local-only
        // use. If it is bound but the firewall was not opened, it names the port; for example,
        // port 8080 yields "allow TCP 8080 through Windows Firewall...". Otherwise no hint is
        // added.
        var warn = !_server!.BoundToNetwork
            ? "  (this computer only - no network address could be claimed)"
            : (!_server.FirewallOpened
                ? "  (allow TCP " + _server.Port + " through Windows Firewall if the phone can't connect)"
                : "");
        ShowStatus("Waiting for your iPhone at " + _server.Url + "  -  code: " + _server.Password + warn, OkGreen);
    }

    private void ShowStatus(string text, Color color)
    {
        lblStatus.Text = text;
        lblStatus.ForeColor = color;
    }

    private void UiTimer_Tick(object? sender, EventArgs e)
    {
        // _tracker is null until the first start, and it stays set after a stop.
        if (_tracker == null) return;
        var snap = _tracker.Snapshot();

        listFiles.BeginUpdate();
        listFiles.Items.Clear();
        foreach (var row in snap.Recent)
        {
            var size = row.BytesTotal > 0 ? Formatters.Bytes(row.BytesTotal) : "";
            // The percentage truncates: 512 of 2048 bytes shows 25%, and 2047 of 2048 shows 99%.
            // It is added only for "Uploading" rows with a known size.
            var status = row.Status == "Uploading" && row.BytesTotal > 0
                ? $"{row.Status} ({(int)(100.0 * row.BytesDone / Math.Max(1, row.BytesTotal))}%)"
                : row.Status;
            var li = new ListViewItem(new[] { row.Name, size, status })
            {
                // Colour follows the status string; any status not listed here is drawn in black.
                ForeColor = row.Status switch
                {
                    "Done" => OkGreen,
                    "Already had" => TextGray,
                    "Failed" => BadRed,
                    _ => Color.Black
                }
            };
            listFiles.Items.Add(li);
        }
        listFiles.EndUpdate();

        // N0 formats the counts with thousands separators and no decimals.
        lblSummary.Text =
            $"{snap.FilesDone:N0} received, {snap.FilesSkipped:N0} already had, {snap.FilesFailed:N0} failed - {Formatters.Bytes(snap.BytesDone)} total";
    }

    private void OnLineWritten(string line)
    {
        if (IsDisposed) return;
        // LineWritten can be raised from any thread. BeginInvoke re-posts the line to the UI
        // thread without waiting, and it throws if the handle is already gone while the form
        // closes.
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action<string>(OnLineWritten), line); }
            catch { /* form closing */ }
            return;
        }
        txtLog.AppendText(line + Environment.NewLine);
    }

    private bool HasActiveTransfer()
    {
        var tracker = _tracker;
        // A transfer counts as active if any recent row is still "Uploading".
        return tracker != null && tracker.Snapshot().Recent.Any(r => r.Status == "Uploading");
    }

    private void FormReceiveIPhonePhotos_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Asks only when receiving and a file is mid-upload; the default button is No, so pressing
        // Enter keeps the window open.
        if (!_closingConfirmed && IsRunning && HasActiveTransfer())
        {
            var r = DialogLog.Show(this,
                "Budgie Backup is still receiving a photo or video from your iPhone.\r\n\r\n" +
                "Closing this window now will stop receiving - the file in progress will not be saved, but " +
                "anything already finished is safe in your destination folder.\r\n\r\n" +
                "Close anyway?",
                "Sync iPhone Photos",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2,
                caller: nameof(FormReceiveIPhonePhotos_FormClosing));
            if (r != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            _closingConfirmed = true;
        }
        // Unsubscribes before stopping, so log lines written while the server stops are no longer
        // appended to the closing form.
        VerboseLog.LineWritten -= OnLineWritten;
        if (IsRunning) StopReceiving();
    }

    protected override void Dispose(bool disposing)
    {
        // Repeats the teardown so it still happens if FormClosing did not stop the server.
        // Removing a handler that is not attached does nothing, and each step is wrapped so one
        // failure does not skip the rest.
        if (disposing)
        {
            VerboseLog.LineWritten -= OnLineWritten;
            try { _uiTimer.Stop(); _uiTimer.Dispose(); } catch { }
            try { _cts?.Cancel(); } catch { }
            try { _server?.Stop(); } catch { }
            try { _cts?.Dispose(); } catch { }
            _server = null;
            _cts = null;
        }
        // The fonts are freed after base.Dispose, which still lays the form out with them.
        base.Dispose(disposing);
        if (disposing)
        {
            try { _fBody.Dispose(); } catch { }
            try { _fBold.Dispose(); } catch { }
            try { _fHeading.Dispose(); } catch { }
            try { _fLog.Dispose(); } catch { }
            try { _fFootnote.Dispose(); } catch { }
        }
    }
}
