/*
 * Collects a description of a problem and shows read-only details, then hands both to the default
 * mail client as a mailto link. The details are a passed-in text, such as an exception, plus OS,
 * bitness and machine name. The constructor builds a docked layout. Send runs from the Send button
 * and falls back to the clipboard and a message box when no mail handler can be started.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace RunBudgieBackupFile
{
    /// <summary>
    /// The bug report window shared by the three programs. Opened empty from the bug button and
    /// CTRL+ALT+F12, or pre-filled by the CrashReporter with the exception. The report goes out
    /// through the user's mail client, like the program's other feedback links.
    /// </summary>
    internal sealed class FormBugReport : Form
    {
        private const string ReportAddress = "budgiebackup@budgiebackup.example";

        private readonly TextBox txtWhat = new TextBox();
        private readonly TextBox txtDetails = new TextBox();
        private readonly string _reason;

        public FormBugReport() : this(null, null) { }

        public FormBugReport(string? details, string? reason)
        {
            // The reason also goes into the mail subject. An empty reason switches the title and
            // prompt to the plain report-a-problem wording.
            _reason = reason ?? "";
            Text = string.IsNullOrEmpty(reason) ? "Report a problem" : "Budgie Backup stopped on an error";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 460);
            MinimizeBox = false;
            MaximizeBox = false;

            var lblWhat = new Label { Text = string.IsNullOrEmpty(reason) ? "What went wrong?" : reason, AutoSize = false, Dock = DockStyle.Top, Height = 40 };
            txtWhat.Multiline = true;
            txtWhat.Dock = DockStyle.Top;
            txtWhat.Height = 120;
            var lblDetails = new Label { Text = "Details sent with the report:", Dock = DockStyle.Top, Height = 22 };
            txtDetails.Multiline = true;
            txtDetails.ReadOnly = true;
            txtDetails.ScrollBars = ScrollBars.Both;
            txtDetails.WordWrap = false;
            txtDetails.Dock = DockStyle.Fill;
            // The system line is appended even when details is null, so an empty report still
            // identifies the machine it came from.
            txtDetails.Text = (details ?? "") + Environment.NewLine +
                $"OS: {Environment.OSVersion}, 64-bit: {Environment.Is64BitOperatingSystem}, Computer: {Environment.MachineName}";

            // Send also carries DialogResult.OK, so the dialog closes after Send() runs, whether
            // the mail client opened or the clipboard fallback was used.
            var btnSend = new Button { Text = "Send", DialogResult = DialogResult.OK, Width = 100 };
            var btnClose = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Width = 100 };
            btnSend.Click += (s, e) => Send();
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(btnClose);
            buttons.Controls.Add(btnSend);

            // Docked controls claim their edges in reverse order of adding. The buttons bar takes
            // the bottom first, the top label and boxes stack downward, and the details box, added
            // first, fills the rest.
            Controls.Add(txtDetails);
            Controls.Add(lblDetails);
            Controls.Add(txtWhat);
            Controls.Add(lblWhat);
            Controls.Add(buttons);
            AcceptButton = btnSend;
            CancelButton = btnClose;
        }

        private void Send()
        {
            // The body is the user's words, a blank line, then the details with the system line.
            string body = txtWhat.Text + Environment.NewLine + Environment.NewLine + txtDetails.Text;
            try
            {
                // The subject and body are escaped with EscapeDataString so that newlines, spaces
                // and '&' survive inside the mailto query.
                Process.Start(new ProcessStartInfo(
                    $"mailto:{ReportAddress}?subject={Uri.EscapeDataString("Budgie Backup bug report " + _reason)}&body={Uri.EscapeDataString(body)}")
                { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Without a mail client the report is put on the clipboard to paste anywhere.
                try { Clipboard.SetText(body); } catch { }
                // The clipboard attempt above is silent, so this message is shown even when that
                // copy also failed.
                MessageBox.Show(this, $"Could not open a mail program ({ex.Message}).\n\nThe report is on the clipboard: paste it into an email to {ReportAddress}.",
                    "Report a problem", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
