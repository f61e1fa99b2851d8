/*
 * Builds a modal dialog that tells the user how to open the remote progress page on another
 * device. It shows a QR code of the URL rendered with QRCoder, the URL and the code in read-only
 * text boxes, and a warning chosen from whether the server bound to the network and whether the
 * firewall port was opened. A one-second timer counts down, refreshes the footnote each second and
 * closes the dialog with OK at zero. ShowReady is the entry point; Dispose frees the timer, the QR
 * bitmap and the fonts the form owns.
 */
using QRCoder;

namespace RunBudgieBackupFile;

/// <summary>
/// Where to watch this backup from a phone: a QR code of the page's address, the address to
/// type, and the six-digit code. Closes itself after a while; the backup runs on either way,
/// and the address and code stay on the main window.
/// </summary>
internal sealed class FormRemoteMonitorReady : Form
{
    private const int DialogWidth = 660;
    private const int QrSize = 176;

    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };
    private readonly Label _footnote;
    private readonly Bitmap? _qrBitmap;
    private readonly Font _heading = new("Segoe UI", 14F, FontStyle.Bold);
    private readonly Font _body = new("Segoe UI", 9.75F);
    private readonly Font _bold = new("Segoe UI", 9.75F, FontStyle.Bold);
    private readonly Font _code = new("Segoe UI", 12F);
    private readonly Font _pin = new("Segoe UI", 36F, FontStyle.Bold);
    private int _secondsLeft;

    public FormRemoteMonitorReady(string backupName, string url, string password, bool boundToNetwork,
        bool firewallOpened, int port, int autoCloseSeconds)
    {
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        // At least one second, so a zero or negative setting still shows the dialog briefly before
        // it closes.
        _secondsLeft = Math.Max(1, autoCloseSeconds);
        const int pad = 24;
        int width = DialogWidth - pad * 2;
        // The right-hand column starts 24 px right of the QR square: 24 + 176 + 24 = 224, leaving
        // 660 - 224 - 24 = 412 px of width.
        int colLeft = pad + QrSize + 24;
        int colWidth = DialogWidth - colLeft - pad;

        var heading = new Label { Text = "Watch this backup from your phone", Font = _heading, Location = new Point(pad, 20), Size = new Size(width, 30) };
        // UseMnemonic is off so an '&' in the backup name is shown as typed instead of underlining
        // the next letter.
        var intro = new Label
        {
            Text = "\"" + backupName + "\" can be followed on a phone or tablet on this network. The page is read-only: " +
                   "it shows the steps, how far along the backup is and the time left.",
            Font = _body, UseMnemonic = false, Location = new Point(pad, heading.Bottom + 4), Size = new Size(width, 42),
        };
        int top = intro.Bottom + 8;
        // This may be null for a blank URL or a failed encode. The picture box is then hidden, but
        // the other controls are placed absolutely, so the layout does not shift.
        _qrBitmap = BuildQrBitmap(url);
        var qr = new PictureBox
        {
            Location = new Point(pad, top), Size = new Size(QrSize, QrSize), SizeMode = PictureBoxSizeMode.Zoom,
            BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, Image = _qrBitmap, Visible = _qrBitmap != null,
        };
        var scan = new Label { Text = "1)  Scan this QR code with your phone's camera - or open:", Font = _bold, Location = new Point(colLeft, top), Size = new Size(colWidth, 20) };
        var urlBox = new TextBox { Text = url, Font = _code, ReadOnly = true, BackColor = Color.White, Location = new Point(colLeft, scan.Bottom + 4), Size = new Size(colWidth, 28) };
        var codeHint = new Label { Text = "2)  Then type this code:", Font = _bold, Location = new Point(colLeft, urlBox.Bottom + 12), Size = new Size(colWidth, 20) };
        var pinBox = new TextBox
        {
            Text = password, Font = _pin, ReadOnly = true, TextAlign = HorizontalAlignment.Center, BackColor = Color.White,
            Location = new Point(colLeft, codeHint.Bottom + 2), Size = new Size(colWidth, 64),
        };
        // Not being on the network at all outranks the firewall hint: then no phone can connect.
        string caveat = !boundToNetwork
            ? "Note: this page can only be opened on THIS computer. Budgie Backup could not claim the network address, " +
              "which normally means it is not running as administrator."
            : !firewallOpened
                ? "Note: if the page will not open on your phone, allow TCP port " + port + " through Windows Firewall."
                : "";
        // Content below starts under whichever is taller, the code box or the QR square.
        int below = Math.Max(pinBox.Bottom, top + QrSize) + 14;
        // When there is no caveat, the label is hidden but its 40 px still count, so the footnote
        // and OK keep the same place either way.
        var caveatLabel = new Label { Text = caveat, Font = _body, ForeColor = Color.FromArgb(176, 90, 0), Visible = caveat.Length > 0, Location = new Point(pad, below), Size = new Size(width, 40) };
        _footnote = new Label { Text = FootnoteText(_secondsLeft), Font = _body, ForeColor = Color.FromArgb(102, 102, 102), Location = new Point(pad, caveatLabel.Bottom + 14), Size = new Size(width - 150, 34) };
        // OK sits beside the footnote, which is 150 px narrower than the full width to leave room
        // for it.
        var ok = new Button { Text = "OK", Font = _bold, Size = new Size(120, 34), Location = new Point(DialogWidth - pad - 120, caveatLabel.Bottom + 10), DialogResult = DialogResult.OK };

        // Nothing sits below OK, so its bottom plus the padding sets the dialog height.
        ClientSize = new Size(DialogWidth, ok.Bottom + pad);
        Controls.AddRange(new Control[] { heading, intro, qr, scan, urlBox, codeHint, pinBox, caveatLabel, _footnote, ok });
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        Text = "Budgie Backup - Watch from your phone";
        AcceptButton = ok;

        // This matches the footnote countdown: with 30 seconds, the ticks show 29 down to 1, and
        // the 30th closes the dialog with OK.
        _tick.Tick += (_, _) =>
        {
            if (--_secondsLeft <= 0)
            {
                _tick.Stop();
                DialogResult = DialogResult.OK;
                return;
            }
            _footnote.Text = FootnoteText(_secondsLeft);
        };
        Shown += (_, _) => _tick.Start();
        FormClosed += (_, _) => _tick.Stop();
    }

    public static void ShowReady(IWin32Window owner, string backupName, string url, string password, bool boundToNetwork,
        bool firewallOpened, int port, int autoCloseSeconds)
    {
        using var dlg = new FormRemoteMonitorReady(backupName, url, password, boundToNetwork, firewallOpened, port, autoCloseSeconds);
        dlg.ShowDialog(owner);
    }

    private static string FootnoteText(int seconds) =>
        "This message closes itself in " + seconds + " second" + (seconds == 1 ? "" : "s") +
        " - the backup keeps running either way.";

    /// <summary>
    /// Returns null instead of throwing, for a blank payload or any encoding failure. It uses
    /// error-correction level M at 6 pixels per module, and the picture box zooms the bitmap into
    /// its 176 px square.
    /// </summary>
    internal static Bitmap? BuildQrBitmap(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) return null;
        try
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
            using var qr = new QRCode(data);
            // The generator, data and QRCode objects are disposed on return; the bitmap itself
            // belongs to the caller, and this form frees it in Dispose.
            return qr.GetGraphic(6);
        }
        catch
        {
            return null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tick.Stop();
            _tick.Dispose();
            _qrBitmap?.Dispose();
            _heading.Dispose();
            _body.Dispose();
            _bold.Dispose();
            _code.Dispose();
            _pin.Dispose();
        }
        base.Dispose(disposing);
    }
}
