// Stand-in: net48 and Mono have no TaskDialog (it came with .NET 5 on Windows).
// A plain modal Form that shows the page (caption, heading, text, expander, footnote)
// and returns the button that was clicked. Only the members the suite calls.
using System.Collections.ObjectModel;

namespace System.Windows.Forms
{
    public enum TaskDialogStartupLocation { CenterScreen, CenterOwner }

    public sealed class TaskDialogIcon
    {
        private readonly SystemIcon _kind;
        private TaskDialogIcon(SystemIcon kind) => _kind = kind;
        private enum SystemIcon { None, Information, Warning, Error, Shield }

        public static TaskDialogIcon None { get; } = new(SystemIcon.None);
        public static TaskDialogIcon Information { get; } = new(SystemIcon.Information);
        public static TaskDialogIcon Warning { get; } = new(SystemIcon.Warning);
        public static TaskDialogIcon Error { get; } = new(SystemIcon.Error);
        public static TaskDialogIcon ShieldSuccessGreenBar { get; } = new(SystemIcon.Shield);
        /// <summary>
        /// ShieldWarningYellowBar and ShieldErrorRedBar show only the plain warning or error icon
        /// in this stub, and ShieldSuccessGreenBar only a shield, with no coloured bar; the real
        /// TaskDialog draws a shield icon on a green, yellow or red bar.
        /// </summary>
        public static TaskDialogIcon ShieldWarningYellowBar { get; } = new(SystemIcon.Warning);
        public static TaskDialogIcon ShieldErrorRedBar { get; } = new(SystemIcon.Error);

        internal Icon? ToIcon() => _kind switch
        {
            SystemIcon.Information => SystemIcons.Information,
            SystemIcon.Warning => SystemIcons.Warning,
            SystemIcon.Error => SystemIcons.Error,
            SystemIcon.Shield => SystemIcons.Shield,
            _ => null,
        };
    }

    public class TaskDialogButton
    {
        public TaskDialogButton() { }
        public TaskDialogButton(string? text, bool enabled = true, bool allowCloseDialog = true)
        {
            Text = text;
            Enabled = enabled;
            AllowCloseDialog = allowCloseDialog;
        }

        public string? Text { get; set; }
        public bool Enabled { get; set; } = true;
        public bool AllowCloseDialog { get; set; } = true;
        public object? Tag { get; set; }

        public static TaskDialogButton OK => new("OK");
        public static TaskDialogButton Cancel => new("Cancel");

        public override string ToString() => Text ?? base.ToString()!;
    }

    public sealed class TaskDialogButtonCollection : Collection<TaskDialogButton> { }

    public sealed class TaskDialogExpander
    {
        public string? Text { get; set; }
        public string? CollapsedButtonText { get; set; }
        public string? ExpandedButtonText { get; set; }
        public bool Expanded { get; set; }
    }

    public sealed class TaskDialogFootnote
    {
        public TaskDialogFootnote() { }
        public TaskDialogFootnote(string? text) { Text = text; }
        public string? Text { get; set; }
        /// <summary>
        /// In this stub the footnote icon is stored but never drawn, while the real TaskDialog
        /// shows it beside the footnote text.
        /// </summary>
        public TaskDialogIcon? Icon { get; set; }
    }

    public sealed class TaskDialogVerificationCheckBox
    {
        public string? Text { get; set; }
        public bool Checked { get; set; }
    }

    public class TaskDialogPage
    {
        public string? Caption { get; set; }
        public string? Heading { get; set; }
        public string? Text { get; set; }
        public TaskDialogIcon? Icon { get; set; }
        /// <summary>
        /// This stub ignores SizeToContent and always opens at 560 by 360, while the real dialog
        /// sizes itself to its content when this is set.
        /// </summary>
        public bool SizeToContent { get; set; }
        public bool AllowCancel { get; set; }
        public TaskDialogButtonCollection Buttons { get; set; } = new();
        public TaskDialogButton? DefaultButton { get; set; }
        public TaskDialogExpander? Expander { get; set; }
        public TaskDialogFootnote? Footnote { get; set; }
        public TaskDialogVerificationCheckBox? Verification { get; set; }
    }

    public static class TaskDialog
    {
        public static TaskDialogButton ShowDialog(TaskDialogPage page,
            TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner)
            => ShowDialog(null, page, startupLocation);

        public static TaskDialogButton ShowDialog(IWin32Window? owner, TaskDialogPage page,
            TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner)
        {
            var buttons = page.Buttons.Count > 0 ? page.Buttons.ToList() : new List<TaskDialogButton> { TaskDialogButton.OK };
            TaskDialogButton result = TaskDialogButton.Cancel;
            using var form = new Form
            {
                Text = page.Caption ?? "",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = owner == null,
                StartPosition = owner != null && startupLocation == TaskDialogStartupLocation.CenterOwner
                    ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
                ClientSize = new Size(560, 360),
                ControlBox = page.AllowCancel,
            };

            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
            void AddLabel(string? text, Font? font = null)
            {
                if (string.IsNullOrEmpty(text)) return;
                var label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(0, 0, 0, 8) };
                if (font != null) label.Font = font;
                layout.Controls.Add(label);
            }

            if (page.Icon?.ToIcon() is Icon icon)
                layout.Controls.Add(new PictureBox { Image = icon.ToBitmap(), Size = new Size(32, 32) });
            AddLabel(page.Heading, new Font(form.Font.FontFamily, 11f, FontStyle.Bold));
            AddLabel(page.Text);
            if (page.Expander != null && !string.IsNullOrEmpty(page.Expander.Text))
            {
                var details = new Label { Text = page.Expander.Text, AutoSize = true, MaximumSize = new Size(520, 0), Visible = page.Expander.Expanded };
                var toggle = new LinkLabel { AutoSize = true, Text = page.Expander.Expanded ? page.Expander.ExpandedButtonText : page.Expander.CollapsedButtonText };
                toggle.LinkClicked += (_, _) =>
                {
                    details.Visible = !details.Visible;
                    toggle.Text = details.Visible ? page.Expander.ExpandedButtonText : page.Expander.CollapsedButtonText;
                };
                layout.Controls.Add(toggle);
                layout.Controls.Add(details);
            }
            AddLabel(page.Footnote?.Text);
            CheckBox? verification = null;
            if (page.Verification != null && !string.IsNullOrEmpty(page.Verification.Text))
            {
                verification = new CheckBox { Text = page.Verification.Text, Checked = page.Verification.Checked, AutoSize = true };
                layout.Controls.Add(verification);
            }

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(8) };
            foreach (var taskButton in Enumerable.Reverse(buttons))
            {
                var b = new Button { Text = taskButton.Text ?? "", AutoSize = true, Enabled = taskButton.Enabled, Tag = taskButton };
                b.Click += (_, _) =>
                {
                    result = taskButton;
                    if (taskButton.AllowCloseDialog) form.Close();
                };
                bar.Controls.Add(b);
                if (ReferenceEquals(taskButton, page.DefaultButton)) form.AcceptButton = b;
            }

            form.Controls.Add(layout);
            form.Controls.Add(bar);
            if (owner != null) form.ShowDialog(owner); else form.ShowDialog();
            if (verification != null) page.Verification!.Checked = verification.Checked;
            return result;
        }
    }
}
