/*
 * Writes a text record of each message box, task dialog or other read-and-dismiss window into the
 * dialog log through VerboseLog.WriteDialogLog. Each wrapper takes a number from a shared counter,
 * builds an entry with StartEntry and the Append helpers (rule, timestamp, kind, fields, body,
 * call site), writes it, shows the dialog and then passes the same number to RecordResult, so the
 * choice can be matched to its question. The caller attributes fill in the member, file and line
 * that asked for the dialog without the caller passing them. Logging errors are caught and
 * dropped, so a failed write does not stop the dialog from showing or its result from being
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// Records message boxes and task dialogs shown through this class into their own
    /// log - so a support reader can see WHAT WAS ASKED, WHERE IT WAS SHOWN FROM, and
    /// what the person chose.
    /// </summary>
    internal static class DialogLog
    {
        /// <summary>
        /// Shared counter behind NextId. It is incremented before use, so the first id is 1, and
        /// RecordResult can treat zero or less as "no entry".
        /// </summary>
        private static int _sequence;

        // Width of the rules drawn between the parts of an entry
        private const int RuleWidth = 120;

        // Names of the system icons, so a task dialog's icon can be written as text.
        // TaskDialogIcon has no accessor for what it points at, so this works the other
        // way round and looks each one up by the icon it refers to. Built once on demand.
        private static Dictionary<TaskDialogIcon, string> _iconNames;


        // --- message boxes ----------------------------------------------------

        public static DialogResult Show(string text,
                                        string caption = "",
                                        MessageBoxButtons buttons = MessageBoxButtons.OK,
                                        MessageBoxIcon icon = MessageBoxIcon.None,
                                        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1,
                                        [CallerMemberName] string callerMember = "",
                                        [CallerFilePath] string callerFile = "",
                                        [CallerLineNumber] int callerLine = 0)
        {
            // The entry is written before MessageBox.Show, which blocks until the box closes, so
            // the question is already in the log while the box is on screen.
            int id = CaptureMessageBox(text, caption, buttons, icon, callerMember, callerFile, callerLine);

            // defaultButton is used for the box only and is not written into the entry.
            DialogResult result = MessageBox.Show(text, caption, buttons, icon, defaultButton);

            // ToString on the enum gives its name, for example "Yes" or "Cancel".
            RecordResult(id, result.ToString());
            return result;
        }

        public static DialogResult Show(IWin32Window owner, string text,
                                        string caption = "",
                                        MessageBoxButtons buttons = MessageBoxButtons.OK,
                                        MessageBoxIcon icon = MessageBoxIcon.None,
                                        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1,
                                        [CallerMemberName] string callerMember = "",
                                        [CallerFilePath] string callerFile = "",
                                        [CallerLineNumber] int callerLine = 0)
        {
            int id = CaptureMessageBox(text, caption, buttons, icon, callerMember, callerFile, callerLine);

            // A null owner falls back to the ownerless overload, so a caller can pass a form
            // reference that may be null.
            DialogResult result = owner == null
                ? MessageBox.Show(text, caption, buttons, icon, defaultButton)
                : MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);

            RecordResult(id, result.ToString());
            return result;
        }


        // --- task dialogs -----------------------------------------------------

        public static TaskDialogButton ShowTaskDialog(IWin32Window owner, TaskDialogPage page,
                                                      [CallerMemberName] string callerMember = "",
                                                      [CallerFilePath] string callerFile = "",
                                                      [CallerLineNumber] int callerLine = 0)
        {
            int id = CaptureTaskDialog(page, callerMember, callerFile, callerLine);

            TaskDialogButton result = owner == null
                ? TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterOwner)
                : TaskDialog.ShowDialog(owner, page, TaskDialogStartupLocation.CenterOwner);

            // A null button becomes "(closed without a button)" in DescribeButton rather than an
            // empty result.
            RecordResult(id, DescribeButton(result));
            return result;
        }

        public static TaskDialogButton ShowTaskDialog(TaskDialogPage page,
                                                      [CallerMemberName] string callerMember = "",
                                                      [CallerFilePath] string callerFile = "",
                                                      [CallerLineNumber] int callerLine = 0)
        {
            int id = CaptureTaskDialog(page, callerMember, callerFile, callerLine);

            TaskDialogButton result = TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterOwner);

            RecordResult(id, DescribeButton(result));
            return result;
        }


        // --- a window shown for more than a message -----------------------------

        /// <summary>
        /// Record a window that a person reads and dismisses but that is <i>not</i> a
        /// message box, so it appears in the same log as the dialogs.
        /// </summary>
        public static int Record(string caption, string body, string kind = "Window",
                                 [CallerMemberName] string callerMember = "",
                                 [CallerFilePath] string callerFile = "",
                                 [CallerLineNumber] int callerLine = 0)
        {
            // No result line is written here. The returned id lets the caller close the entry
            // later through RecordResult. The empty style leaves the header without a bracketed
            // part.
            int id = NextId();

            StringBuilder sb = StartEntry(id, kind, "");
            AppendField(sb, "Caption", caption);
            AppendBody(sb, body);
            AppendCallSite(sb, callerMember, callerFile, callerLine);
            Write(sb);

            return id;
        }


        // --- entries ------------------------------------------------------------

        /// <summary>
        /// Record how a dialog was closed, tied back to the entry it belongs to by its
        /// number.
        /// </summary>
        public static void RecordResult(int id, string result)
        {
            // Ids from NextId start at 1. A caller can pass 0 to skip the result line, for example
            // when it has no entry to match.
            if (id <= 0) return;

            try
            {
                // The result is a separate one-line record, so other entries may appear between a
                // dialog and its result. The "#id" ties them together.
                VerboseLog.WriteDialogLog(
                    $"[{DateTime.Now:HH:mm:ss.fff}] DIALOG #{id} CLOSED - the user chose: "
                    + (string.IsNullOrWhiteSpace(result) ? "(nothing)" : result));
            }
            catch { }
        }

        private static int NextId()
        {
            return System.Threading.Interlocked.Increment(ref _sequence);
        }

        private static int CaptureMessageBox(string text, string caption,
                                             MessageBoxButtons buttons, MessageBoxIcon icon,
                                             string callerMember, string callerFile, int callerLine)
        {
            // The id is taken outside the try, so even if building the entry fails the caller
            // still gets a usable id and the result line is still written.
            int id = NextId();
            try
            {
                // The style shows the icon and button set as enum names, for example "Warning,
                // YesNo".
                StringBuilder sb = StartEntry(id, "MessageBox", $"{icon}, {buttons}");
                AppendField(sb, "Caption", caption);
                AppendBody(sb, text);
                AppendCallSite(sb, callerMember, callerFile, callerLine);
                Write(sb);
            }
            catch { }
            return id;
        }

        private static int CaptureTaskDialog(TaskDialogPage page,
                                             string callerMember, string callerFile, int callerLine)
        {
            int id = NextId();
            try
            {
                // page?.Icon passes null when there is no page. IconName then returns "", and
                // StartEntry leaves the bracketed style off the header.
                StringBuilder sb = StartEntry(id, "TaskDialog", IconName(page?.Icon));

                if (page == null)
                {
                    sb.AppendLine("(no page - nothing to record)");
                }
                else
                {
                    AppendField(sb, "Caption", page.Caption);
                    AppendField(sb, "Heading", page.Heading);
                    AppendBody(sb, page.Text);

                    TaskDialogExpander expander = page.Expander;
                    if (expander != null)
                    {
                        sb.AppendLine(new string('-', RuleWidth));
                        // Expanded is read before the dialog is shown, so this records how the
                        // expander starts and not whether the person opened it.
                        sb.AppendLine("EXPANDER (" + (expander.Expanded ? "open on screen" : "collapsed on screen") + "):");
                        sb.AppendLine(string.IsNullOrEmpty(expander.Text) ? "(empty)" : expander.Text);
                    }

                    // A footnote with no text gets no section at all.
                    if (page.Footnote != null && !string.IsNullOrEmpty(page.Footnote.Text))
                    {
                        sb.AppendLine(new string('-', RuleWidth));
                        sb.AppendLine("FOOTNOTE:");
                        sb.AppendLine(page.Footnote.Text);
                    }

                    if (page.Verification != null && !string.IsNullOrEmpty(page.Verification.Text))
                        AppendField(sb, "Checkbox", page.Verification.Text);

                    // If listing the buttons fails, DescribeButtons returns "" and AppendField
                    // drops the line.
                    AppendField(sb, "Buttons", DescribeButtons(page));
                }

                AppendCallSite(sb, callerMember, callerFile, callerLine);
                Write(sb);
            }
            catch { }
            return id;
        }

        private static StringBuilder StartEntry(int id, string kind, string style)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(new string('=', RuleWidth));
            // Produces a header such as "[2024-01-05 14:03:22.417]  DIALOG #7  MessageBox
            // (Warning, YesNo)", with the bracketed part only when a style is given.
            sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}]  DIALOG #{id}  {kind}"
                          + (string.IsNullOrWhiteSpace(style) ? "" : "  (" + style + ")"));
            return sb;
        }

        private static void AppendField(StringBuilder sb, string name, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            // The name is left-aligned in nine characters, so "Caption", "Heading" and "Buttons"
            // line up. A longer name is not cut. A null or empty value writes no line at all.
            sb.AppendLine($"{name,-9}: {value}");
        }

        private static void AppendBody(StringBuilder sb, string text)
        {
            sb.AppendLine(new string('-', RuleWidth));
            // Unlike fields, the body is always written, with "(no text)" standing in for empty
            // text.
            sb.AppendLine(string.IsNullOrEmpty(text) ? "(no text)" : text);
        }

        private static void AppendCallSite(StringBuilder sb, string member, string file, int line)
        {
            string fileName;
            // Only the file name is kept, for example "FormMain.cs" from a full path. If
            // GetFileName throws, the raw string is used instead.
            try { fileName = System.IO.Path.GetFileName(file ?? ""); }
            catch { fileName = file ?? ""; }

            sb.AppendLine(new string('-', RuleWidth));
            // If no file name is known, the "[file:line]" part is left off and only the member
            // name with "()" is written.
            sb.AppendLine("Shown by  : " + member + "()" + (fileName.Length > 0 ? $"   [{fileName}:{line}]" : ""));
        }

        private static void Write(StringBuilder sb)
        {
            // A failed write is dropped so that logging never takes the dialog call down with it.
            try { VerboseLog.WriteDialogLog(sb.ToString()); }
            catch { }
        }

        // a task dialog button's own text, or its ToString() when it has none
        private static string DescribeButton(TaskDialogButton button)
        {
            if (button == null) return "(closed without a button)";
            try
            {
                string text = button.Text ?? "";
                // Falls back to ToString when the button has no text of its own.
                return text.Length > 0 ? text : (button.ToString() ?? "(button)");
            }
            catch { return "(button)"; }
        }

        private static string DescribeButtons(TaskDialogPage page)
        {
            try
            {
                List<string> names = new List<string>();
                foreach (TaskDialogButton b in page.Buttons)
                {
                    string t = b.Text ?? "";
                    // Buttons without text are listed by ToString, or "?" if that returns null,
                    // joined as "OK | Cancel".
                    names.Add(t.Length > 0 ? t : (b.ToString() ?? "?"));
                }
                return string.Join(" | ", names);
            }
            catch { return ""; }
        }

        private static string IconName(TaskDialogIcon icon)
        {
            if (icon == null) return "";
            try
            {
                // The map is built on the first call that has an icon, then reused for every later
                // lookup.
                if (_iconNames == null)
                {
                    Dictionary<TaskDialogIcon, string> map = new Dictionary<TaskDialogIcon, string>();

                    // Collects the public static TaskDialogIcon members, the built-in icons, keyed
                    // by instance. The property pass runs second, so a property name replaces a
                    // field name for the same icon.
                    foreach (FieldInfo f in typeof(TaskDialogIcon).GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (f.FieldType != typeof(TaskDialogIcon)) continue;
                        if (f.GetValue(null) is TaskDialogIcon ti) map[ti] = f.Name;
                    }
                    foreach (PropertyInfo p in typeof(TaskDialogIcon).GetProperties(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (p.PropertyType != typeof(TaskDialogIcon)) continue;
                        if (p.GetValue(null) is TaskDialogIcon ti) map[ti] = p.Name;
                    }
                    _iconNames = map;
                }

                // Any icon not among the built-in members, such as one made from an image, is
                // written as "custom icon".
                return _iconNames.TryGetValue(icon, out string name) ? name : "custom icon";
            }
            catch { return ""; }
        }
    }
}
