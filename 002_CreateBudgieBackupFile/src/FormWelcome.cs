/*
 * A small dialog of fixed size that welcomes the user: a bold title, a short text on what the
 * wizard makes, and an OK button. Everything is built in the constructor, with no outside state.
 */
namespace CreateBudgieBackupFile
{
    /// <summary>The welcome shown when the wizard starts (unless CreateSkipWelcomeScreen is set); OK goes on.</summary>
    internal sealed class FormWelcome : Form
    {
        public FormWelcome()
        {
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Font = SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont;
            Text = "Welcome to Budgie Backup";
            Icon = AppIcon.Icon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(480, 200);

            var title = new Label { Text = "Welcome to Budgie Backup", Location = new Point(20, 16), AutoSize = true, Font = new Font("Segoe UI", 14F, FontStyle.Bold) };
            var text = new Label
            {
                Text = "This wizard makes a .budgiebackup file: you choose where the backup goes, what is backed up "
                     + "and what is left out, and RunBudgieBackupFile runs it whenever you like.",
                Location = new Point(20, 56),
                Size = new Size(440, 80)
            };
            // OK carries DialogResult.OK, so when the dialog is shown modally a click closes it
            // with that result; as AcceptButton, Enter does the same.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(376, 156), Size = new Size(84, 28) };
            Controls.AddRange(new Control[] { title, text, ok });
            AcceptButton = ok;
        }
    }
}
