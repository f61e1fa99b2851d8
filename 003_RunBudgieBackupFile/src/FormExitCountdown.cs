/*
 * Shows a modal countdown before the post-backup action and reports whether it should go ahead. A
 * one-second WinForms timer decrements the remaining seconds and closes the dialog with OK at
 * zero. The "now" button closes it with OK at once, and Cancel or Escape close it with Cancel.
 * Confirm wraps construction, ShowDialog and disposal into one call that returns a bool.
 */
using RunBudgieBackupFile.UI;

namespace RunBudgieBackupFile;

/// <summary>
/// The countdown before the post-backup action (close the app or shut the PC down): Cancel stops
/// it, "Now" skips the wait.
/// </summary>
internal sealed class FormExitCountdown : Form
{
    private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 1000 };
    private readonly Label _lblCount = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 48, Font = new Font("Segoe UI", 16F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
    private readonly PostBackupAction _action;
    /// <summary>
    /// Seconds still shown. Starting from 10, the ticks display 9 down to 1, and the tenth tick
    /// closes the dialog.
    /// </summary>
    private int _left;

    /// <summary>True when the countdown ran out (or Now was pressed); false when the user cancelled.</summary>
    public static bool Confirm(IWin32Window owner, PostBackupAction action, int seconds, string summaryLine)
    {
        using var form = new FormExitCountdown(action, seconds, summaryLine);
        return form.ShowDialog(owner) == DialogResult.OK;
    }

    private FormExitCountdown(PostBackupAction action, int seconds, string summaryLine)
    {
        _action = action;
        // A start of 0 or less is shown as-is, and the first tick, one second later, closes the
        // dialog with OK.
        _left = seconds;
        Text = action == PostBackupAction.ShutdownPc ? "Shutting down after the backup" : "Closing after the backup";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ClientSize = new Size(460, 170);
        BackColor = Theme.FormBack;
        var lblSummary = new Label { Text = "The backup finished successfully.\n" + summaryLine, AutoSize = false, Dock = DockStyle.Top, Height = 52, TextAlign = ContentAlignment.MiddleCenter };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 110 };
        var btnNow = new Button { Text = action == PostBackupAction.ShutdownPc ? "Shut down now" : "Close now", DialogResult = DialogResult.OK, Width = 110 };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(btnCancel);
        buttons.Controls.Add(btnNow);
        Controls.Add(_lblCount);
        Controls.Add(lblSummary);
        Controls.Add(buttons);
        AcceptButton = btnNow;
        CancelButton = btnCancel;
        // The first value is set before the timer runs, so the full count is visible as soon as
        // the dialog opens.
        ShowCount();
        _timer.Tick += (_, _) =>
        {
            if (--_left <= 0)
            {
                _timer.Stop();
                DialogResult = DialogResult.OK;
                return;
            }
            ShowCount();
        };
        // The timer starts on Shown, so no second is counted before the dialog is actually on
        // screen.
        Shown += (_, _) => _timer.Start();
        // The timer is released when the form closes, whichever way it was closed.
        FormClosed += (_, _) => _timer.Dispose();
    }

    private void ShowCount() =>
        _lblCount.Text = (_action == PostBackupAction.ShutdownPc ? "Shutting the PC down in " : "Closing Budgie Backup in ") + _left + " s";
}
