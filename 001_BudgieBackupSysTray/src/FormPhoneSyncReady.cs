/*
 * Shows a modal WinForms dialog that tells a phone user how to connect. It shows a QR code of the
 * address, the same address and the sign-in code in read-only text boxes, and an optional warning
 * chosen from the network and firewall flags. ShowReady builds the dialog, logs a plain-text copy
 * with the code masked, shows it modally and records the result. The constructor stores its
 * inputs, picks the caveat and calls BuildControls. BuildControls stacks each control from the
 * Bottom of the one above it. A one-second timer counts down in the footnote and closes the dialog
 * with OK at zero, and Dispose releases the timer, the bitmap and the fonts.
 */
using QRCoder;

namespace BudgieBackupSysTray
{
    /// <summary>
    /// Friendly, plain-English help for someone sending from a phone.
    ///
    /// Shown when receiving from a phone is switched on: a scannable QR code plus a fallback typed address
    /// for someone who can't scan, and the code to type to sign in.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal sealed class FormPhoneSyncReady : Form
    {
        /// <summary>
        /// Client width that drives all horizontal layout: full-width rows are 700 - 2*24 = 652
        /// wide, and the right column starts at 24 + 176 + 24 = 224 and is 700 - 224 - 24 = 452
        /// wide.
        /// </summary>
        const int DialogWidth = 700;

        /// <summary>
        /// Fires once a second while the dialog is shown; each tick moves the countdown down by
        /// one.
        /// </summary>
        private readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };
        private readonly int _autoCloseSeconds;
        private readonly string _url;
        private readonly string _password;
        private readonly string _caveat;
        private int _secondsLeft;
        /// <summary>
        /// Kept in a field so Dispose can free it; it stays null when the address is blank or QR
        /// generation throws.
        /// </summary>
        private Bitmap? _qrBitmap;

        /// <summary>
        /// Marked null! because BuildControls, called from the constructor, assigns every one of
        /// these before use.
        /// </summary>
        private Label labelHeading = null!;
        private Label labelIntro = null!;
        private PictureBox pictureBoxQr = null!;
        private Label labelScanHint = null!;
        private Label labelOpenHint = null!;
        private TextBox textBoxUrl = null!;
        private Label labelCodeHint = null!;
        private TextBox textBoxPassword = null!;
        private Label labelExplain = null!;
        private Label labelCaveat = null!;
        private Label labelFootnote = null!;
        private Button buttonOk = null!;

        private static readonly Color FormBg = Color.FromArgb(250, 250, 252);
        private static readonly Color CardBorder = Color.FromArgb(224, 224, 224);
        private static readonly Color TextDark = Color.FromArgb(38, 38, 38);
        private static readonly Color TextGray = Color.FromArgb(102, 102, 102);
        private static readonly Color WarnOrange = Color.FromArgb(176, 90, 0);

        public FormPhoneSyncReady(string url, string password, bool boundToNetwork, bool firewallOpened, int port,
            int autoCloseSeconds)
        {
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;

            // Clamped so zero or a negative value still gives one tick: with 1, the first tick
            // after about a second takes the count to 0 and closes the dialog.
            _autoCloseSeconds = Math.Max(1, autoCloseSeconds);
            _secondsLeft = _autoCloseSeconds;
            _url = url ?? "";
            _password = password ?? "";
            // The not-bound note wins even if the firewall was opened; a firewall note naming the
            // port appears only when bound but not opened; when both are true the caveat is empty,
            // which hides its label and leaves it out of the log text.
            _caveat = !boundToNetwork ? "Note: this page can only be opened on THIS computer. Budgie Backup " +
                "could not claim the network address, which normally means it is not running as administrator."
                : !firewallOpened ? "Note: if the page will not open on your phone, allow TCP port " +
                    port + " through Windows Firewall (or Windows may prompt you the first time a phone connects)."
                    : "";

            // Layout is suspended while BuildControls adds the controls, then applied once with
            // PerformLayout.
            SuspendLayout();
            BuildControls(_url, _password, _caveat);
            ResumeLayout(false);
            PerformLayout();

            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = FormBg;
            Text = "Budgie Backup - Ready to Receive";
            AcceptButton = buttonOk;
            // Keeps the dialog above other windows, since it may be raised from a tray app with no
            // visible owner.
            TopMost = true;
            Icon = AppIcon.Icon;

            // With autoCloseSeconds 30 the ticks show 29, 28 and so on; the tick that reaches 0
            // stops the timer and sets DialogResult, which ends ShowDialog, and the early return
            // skips the footnote update.
            _tick.Tick += (_, _) =>
            {
                _secondsLeft--;
                if (_secondsLeft <= 0)
                {
                    _tick.Stop();
                    DialogResult = DialogResult.OK;
                    return;
                }
                labelFootnote.Text = FootnoteText(_secondsLeft);
            };
            // The countdown starts only once the form is visible and stops on close, so no tick
            // touches a closed form.
            Shown += (_, _) => _tick.Start();
            FormClosed += (_, _) => _tick.Stop();
        }

        public static void ShowReady(IWin32Window owner, string url, string password, bool boundToNetwork,
            bool firewallOpened, int port, int autoCloseSeconds)
        {
            using var dlg = new FormPhoneSyncReady(url, password, boundToNetwork, firewallOpened, port, autoCloseSeconds);
            // Logged before the dialog opens; PlainTextForLog masks the sign-in code, and the
            // returned key pairs this entry with the later result.
            int logKey = DialogLog.Record(dlg.Text, dlg.PlainTextForLog(), "PhoneSyncReady",
                nameof(ShowReady));
            dlg.ShowDialog(owner);
            // The fixed string is right because every close path (OK button, countdown, or X via
            // OnFormClosing) ends with DialogResult.OK.
            DialogLog.RecordResult(logKey, "OK");
        }

        /// <summary>
        /// Lays the controls out top to bottom: heading, intro, QR code on the left with the two
        /// numbered steps beside it, then explanation, caveat, footnote and OK button. Every later
        /// position comes from an earlier control's Bottom.
        /// </summary>
        private void BuildControls(string url, string password, string caveat)
        {
            // Several controls share these six fonts; Dispose frees each one once through a single
            // control that uses it.
            var headingFont = new Font("Segoe UI", 14F, FontStyle.Bold);
            var bodyFont = new Font("Segoe UI", 9.75F);
            var boldFont = new Font("Segoe UI", 9.75F, FontStyle.Bold);
            var codeFont = new Font("Segoe UI", 12F);
            var passwordFont = new Font("Segoe UI", 40F, FontStyle.Bold);
            var footFont = new Font("Segoe UI", 8.25F);

            int padX = 24;
            int width = DialogWidth - padX * 2;
            const int qrSize = 176;

            labelHeading = new Label
            {
                Text = "Send photos & videos from your iPhone to this PC",
                UseMnemonic = false,
                Font = headingFont,
                ForeColor = TextDark,
                AutoSize = false,
                Location = new Point(padX, 20),
                Size = new Size(width, 30),
            };

            labelIntro = new Label
            {
                Text = "Budgie Backup is ready and waiting on this network. On your iPhone, open the Camera " +
                       "app or Safari and follow the two steps on the right, then choose “Photos & Videos” " +
                       "and pick everything you want to send.",
                Font = bodyFont,
                ForeColor = TextDark,
                AutoSize = false,
                UseMnemonic = false,
                Location = new Point(padX, labelHeading.Bottom + 4),
                Size = new Size(width, 42),
            };

            // The QR code and the right-hand column both start 8 pixels below the intro label.
            int qrTop = labelIntro.Bottom + 8;
            pictureBoxQr = new PictureBox
            {
                Location = new Point(padX, qrTop),
                Size = new Size(qrSize, qrSize),
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
            };
            // If no bitmap comes back, the picture box is hidden and the typed address in
            // textBoxUrl is the only way to connect.
            _qrBitmap = BuildQrBitmap(url);
            if (_qrBitmap != null) pictureBoxQr.Image = _qrBitmap;
            else pictureBoxQr.Visible = false;

            int textTop = qrTop;
            int colLeft = padX + qrSize + 24;
            int colWidth = DialogWidth - colLeft - padX;
            labelScanHint = new Label
            {
                Text = "1)  Scan this QR code with your phone's camera -",
                Font = boldFont,
                ForeColor = TextDark,
                AutoSize = false,
                Location = new Point(colLeft, textTop),
                Size = new Size(colWidth, 20),
            };
            labelOpenHint = new Label
            {
                Text = "or open this address in Safari:",
                Font = bodyFont,
                ForeColor = TextGray,
                AutoSize = false,
                Location = new Point(colLeft, labelScanHint.Bottom + 2),
                Size = new Size(colWidth, 20),
            };
            // Read-only instead of a label so the user can select and copy the address.
            textBoxUrl = new TextBox
            {
                Text = url,
                Font = codeFont,
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Location = new Point(colLeft, labelOpenHint.Bottom + 2),
                Size = new Size(colWidth, 28),
            };
            labelCodeHint = new Label
            {
                Text = "2)  Then type this code to sign in:",
                Font = boldFont,
                ForeColor = TextDark,
                AutoSize = false,
                Location = new Point(colLeft, textBoxUrl.Bottom + 10),
                Size = new Size(colWidth, 20),
            };
            // The code gets a 40-point bold centred font so it can be read from a distance while
            // typing it on the phone.
            textBoxPassword = new TextBox
            {
                Text = password,
                Font = passwordFont,
                ReadOnly = true,
                TextAlign = HorizontalAlignment.Center,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                ForeColor = TextDark,
                Location = new Point(colLeft, labelCodeHint.Bottom + 2),
                Size = new Size(colWidth, 68),
            };

            // Bottom explanation + caveats may be longer, so let them wrap onto multiple lines under the QR area.
            int explainTop = Math.Max(textBoxPassword.Bottom, qrTop + qrSize) + 14;
            // Placed below whichever ends lower, the code box or the QR square, so the text never
            // overlaps either column.
            labelExplain = new Label
            {
                Text = "Files are saved to the destination folder you chose, exactly as they arrive - nothing is " +
                       "converted or renamed. If your phone loses the connection part-way through, just reopen " +
                       "this page and choose the same photos again - anything already received is skipped.\r\n\r\n" +
                       "The address and the code are also on the main window for as long as this tool is running.",
                Font = bodyFont,
                ForeColor = TextGray,
                AutoSize = false,
                Location = new Point(padX, explainTop),
                Size = new Size(width, 100),
            };

            // The caveat label keeps its 40-pixel slot even when hidden, because the footnote is
            // placed from its Bottom whatever its visibility.
            int caveatTop = labelExplain.Bottom + 6;
            labelCaveat = new Label
            {
                Text = caveat,
                Font = bodyFont,
                ForeColor = WarnOrange,
                AutoSize = false,
                Visible = caveat.Length > 0,
                Location = new Point(padX, caveatTop),
                Size = new Size(width, 40),
            };

            // The footnote sits 10 pixels lower and 150 narrower than the row so it clears the
            // 120-wide OK button placed at the right edge at footnoteTop.
            int footnoteTop = labelCaveat.Bottom + 14;
            labelFootnote = new Label
            {
                Text = FootnoteText(_secondsLeft),
                Font = footFont,
                ForeColor = TextGray,
                AutoSize = false,
                Location = new Point(padX, footnoteTop + 10),
                Size = new Size(width - 150, 32),
            };
            buttonOk = new Button
            {
                Text = "OK",
                Font = boldFont,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                Size = new Size(120, 34),
                Location = new Point(DialogWidth - padX - 120, footnoteTop),
            };
            buttonOk.FlatAppearance.BorderColor = CardBorder;
            // Setting DialogResult on a modal form closes it, so no Close call is needed.
            buttonOk.Click += (_, _) => DialogResult = DialogResult.OK;

            // Height ends at the button's bottom (footnoteTop + 34) plus the same 24-pixel padding
            // used on the sides.
            ClientSize = new Size(DialogWidth, footnoteTop + 34 + padX);
            Controls.Add(labelHeading);
            Controls.Add(labelIntro);
            Controls.Add(pictureBoxQr);
            Controls.Add(labelScanHint);
            Controls.Add(labelOpenHint);
            Controls.Add(textBoxUrl);
            Controls.Add(labelCodeHint);
            Controls.Add(textBoxPassword);
            Controls.Add(labelExplain);
            Controls.Add(labelCaveat);
            Controls.Add(labelFootnote);
            Controls.Add(buttonOk);
        }

        /// <summary>
        /// Pluralises by count: 1 gives "1 second", 5 gives "5 seconds".
        /// </summary>
        private static string FootnoteText(int seconds) =>
            "This message closes itself in " + seconds + " second" + (seconds == 1 ? "" : "s") +
            " - receiving keeps running either way, so close it any time.";

        /// <summary>
        /// Returns null for a blank payload or when generation throws, so callers must handle a
        /// missing image. It uses error-correction level M and 6 pixels per module. The generator
        /// and intermediate data are disposed here, but the returned bitmap belongs to the caller.
        /// </summary>
        internal static Bitmap? BuildQrBitmap(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload)) return null;
            try
            {
                using var generator = new QRCodeGenerator();
                using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
                using var qr = new QRCode(data);
                return qr.GetGraphic(6);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Plain-text copy of this dialog for the central dialog log.</summary>
        public string PlainTextForLog() =>
            labelIntro.Text + "\r\n\r\n" +
            "  1) Open: " + _url + "\r\n" +
            "  2) Code: (hidden)\r\n\r\n" +
            labelExplain.Text + (string.IsNullOrEmpty(_caveat) ? "" : "\r\n\r\n" + _caveat);

        /// <summary>
        /// Pressing X or Alt+F4 leaves DialogResult at None, so it is set to OK here before base
        /// handling raises FormClosing.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.None) DialogResult = DialogResult.OK;  // "closes itself" if someone presses X early
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Frees the timer and QR bitmap, lets the base dispose the controls, then frees the shared
        /// fonts.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stopped before disposal so a pending tick cannot run against a disposed form.
                _tick.Stop();
                _tick.Dispose();
                _qrBitmap?.Dispose();
            }
            // The fonts are freed after base.Dispose, which still lays the form out with them.
            base.Dispose(disposing);
            if (disposing)
            {
                // These six controls between them hold each created font exactly once. The other
                // controls share bodyFont or boldFont and are not disposed again here. The null
                // checks cover a form whose controls were never built.
                labelHeading?.Font?.Dispose();
                labelIntro?.Font?.Dispose();
                labelScanHint?.Font?.Dispose();
                textBoxUrl?.Font?.Dispose();
                textBoxPassword?.Font?.Dispose();
                labelFootnote?.Font?.Dispose();
            }
        }
    }
}
