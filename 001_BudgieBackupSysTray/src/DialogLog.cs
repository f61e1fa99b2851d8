using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BudgieBackupSysTray
{
    /// <summary>
    /// Transcript-only recorder for message boxes and task dialogs.
    ///
    /// The tray has no natural chokepoint for dialogs - a TaskDialogPage and
    /// two MessageBox.Show flavours (plain and owner-taking) are called
    /// across many files. Calling this returns the dialog's own result
    /// unchanged, so callers stay a one-token edit and user-visible
    /// behaviour is identical in every build.
    ///
    /// Always-on: a transcript that only writes in some builds is useless
    /// when the problem build is the one in front of you.
    /// </summary>
    internal static class DialogLog
    {
        /// <summary>
        /// Shared by every thread that shows a dialog; only touched through Interlocked in NextId,
        /// so ids stay unique and rising without a lock.
        /// </summary>
        private static int _sequence;
        private const int RuleWidth = 120;

        // TaskDialogIcon carries no friendly name, so the diagnostic prints
        // the name of the static member it came from where it can identify
        // one and falls back to "custom icon" for any other icon.
        private static Dictionary<TaskDialogIcon, string>? _iconNames;

        /// <summary>
        /// Logs the request before the box opens, so a dialog that hangs or crashes the process
        /// still leaves its question in the transcript.
        /// </summary>
        public static DialogResult Show(string text, string caption = "",
            MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxIcon icon = MessageBoxIcon.None,
            MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1,
            [CallerMemberName] string caller = "", [CallerFilePath] string callerFile = "",
            [CallerLineNumber] int callerLine = 0)
        {
            // The id pairs this entry with the CLOSED line written by RecordResult once the user
            // answers.
            int id = CaptureMessageBox(text, caption, buttons, icon, caller, callerFile, callerLine);
            DialogResult result = MessageBox.Show(text, caption, buttons, icon, defaultButton);
            RecordResult(id, result.ToString());
            return result;
        }

        /// <summary>
        /// A null owner falls back to the ownerless MessageBox.Show, so callers without a window
        /// can use this overload too.
        /// </summary>
        public static DialogResult Show(IWin32Window? owner, string text, string caption = "",
            MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxIcon icon = MessageBoxIcon.None,
            MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1,
            [CallerMemberName] string caller = "", [CallerFilePath] string callerFile = "",
            [CallerLineNumber] int callerLine = 0)
        {
            int id = CaptureMessageBox(text, caption, buttons, icon, caller, callerFile, callerLine);
            DialogResult result = owner == null
                ? MessageBox.Show(text, caption, buttons, icon, defaultButton)
                : MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
            RecordResult(id, result.ToString());
            return result;
        }

        /// <summary>
        /// Both task dialog overloads centre on screen, so one page looks the same whether or not
        /// an owner is passed.
        /// </summary>
        public static TaskDialogButton ShowTaskDialog(IWin32Window? owner, TaskDialogPage page,
            [CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "",
            [CallerLineNumber] int callerLine = 0)
        {
            int id = CaptureTaskDialog(page, callerMember, callerFile, callerLine);
            TaskDialogButton result = owner == null
                ? TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterScreen)
                : TaskDialog.ShowDialog(owner, page, TaskDialogStartupLocation.CenterScreen);
            // DescribeButton turns a null result or a text-less standard button into something
            // readable instead of an empty answer.
            RecordResult(id, DescribeButton(result));
            return result;
        }

        public static TaskDialogButton ShowTaskDialog(TaskDialogPage page,
            [CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "",
            [CallerLineNumber] int callerLine = 0)
        {
            int id = CaptureTaskDialog(page, callerMember, callerFile, callerLine);
            TaskDialogButton result = TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterScreen);
            RecordResult(id, DescribeButton(result));
            return result;
        }

        /// <summary>
        /// For surfaces that have no dialog result at all (a floating window,
        /// an opened box). Still written in every build: this log is always on.
        /// </summary>
        public static int Record(string caption, string body, string kind = "Window",
            [CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "",
            [CallerLineNumber] int callerLine = 0)
        {
            // Takes an id from the same sequence as real dialogs, so windows and dialogs read back
            // in one order.
            int id = NextId();
            var sb = StartEntry(id, kind, "");
            AppendField(sb, "Caption", caption);
            AppendBody(sb, body);
            AppendCallSite(sb, callerMember, callerFile, callerLine);
            Write(sb);
            // Nothing closes these entries automatically; the id is returned so a caller can still
            // pass it to RecordResult.
            return id;
        }

        /// <summary>
        /// Close the loop: the starting dialog line then reads as a question
        /// and this as its answer, so a transcript reads back what was asked
        /// and what was chosen.
        /// </summary>
        public static void RecordResult(int id, string result)
        {
            // Ids start at 1, so zero or a negative id never came from NextId and is dropped
            // without writing.
            if (id <= 0) return;
            try
            {
                // Only the time of day is written here; the full date is already on the opening
                // line with the same id.
                VerboseLog.WriteDialogLog($"[{DateTime.Now:HH:mm:ss.fff}] DIALOG #{id} CLOSED - the user chose: "
                    + (string.IsNullOrWhiteSpace(result) ? "(nothing)" : result));
            }
            catch { }
        }

        /// <summary>
        /// The first call returns 1, which is why RecordResult treats anything at or below zero as
        /// unset.
        /// </summary>
        private static int NextId() => Interlocked.Increment(ref _sequence);

        private static int CaptureMessageBox(string text, string caption, MessageBoxButtons buttons,
            MessageBoxIcon icon, string callerMember, string callerFile, int callerLine)
        {
            // The id is taken before the try, so a formatting failure still returns a usable id
            // and the dialog still shows.
            int id = NextId();
            try
            {
                // The header carries the icon and button set, e.g. "(Warning, YesNo)", so the
                // choice offered is visible next to the answer.
                var sb = StartEntry(id, "MessageBox", $"{icon}, {buttons}");
                AppendField(sb, "Caption", caption);
                AppendBody(sb, text);
                AppendCallSite(sb, callerMember, callerFile, callerLine);
                Write(sb);
            }
            catch { }
            return id;
        }

        private static int CaptureTaskDialog(TaskDialogPage page, string callerMember,
            string callerFile, int callerLine)
        {
            int id = NextId();
            try
            {
                // Uses page?.Icon because the page may be null here; IconName returns "" for a
                // null icon, so the header then has no style suffix.
                var sb = StartEntry(id, "TaskDialog", IconName(page?.Icon));
                if (page == null)
                {
                    // A null page still gets a header and call site, so the later CLOSED line has
                    // an opening entry to match.
                    sb.AppendLine("(no page - nothing to record)");
                }
                else
                {
                    // Heading is headline text the user reads but Caption is
                    // not - a confirm that shows only Caption to a transcript
                    // is recording a half-empty room.
                    AppendField(sb, "Caption", page.Caption);
                    AppendField(sb, "Heading", page.Heading);
                    AppendBody(sb, page.Text);

                    // An expander and a footnote are part of what is on screen,
                    // so they are recorded along with the body.
                    var expander = page.Expander;
                    if (expander != null)
                    {
                        // Each section starts with a rule line, so a multi-line body or expander
                        // text cannot run into the next field.
                        sb.AppendLine(new string('-', RuleWidth));
                        // Records whether the expander started open, because collapsed text was on
                        // the page but not necessarily read.
                        sb.AppendLine("EXPANDER (" + (expander.Expanded ? "open on screen" : "collapsed on screen")
                            + "):");
                        sb.AppendLine(string.IsNullOrEmpty(expander.Text) ? "(empty)" : expander.Text);
                    }
                    // An empty footnote or checkbox is left out instead of printed as an empty
                    // label.
                    if (page.Footnote != null && !string.IsNullOrEmpty(page.Footnote.Text))
                    {
                        sb.AppendLine(new string('-', RuleWidth));
                        sb.AppendLine("FOOTNOTE:");
                        sb.AppendLine(page.Footnote.Text);
                    }
                    if (page.Verification != null && !string.IsNullOrEmpty(page.Verification.Text))
                        AppendField(sb, "Checkbox", page.Verification.Text);
                    // Lists the buttons offered, e.g. "Yes | No", so the CLOSED line can be read
                    // against the choices.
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
            var sb = new StringBuilder();
            sb.AppendLine(new string('=', RuleWidth));
            // Opens with a full-width '=' rule, so each entry can be found by eye in a long
            // transcript.
            sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}]  DIALOG #{id}  {kind}"
                + (string.IsNullOrWhiteSpace(style) ? "" : "  (" + style + ")"));
            return sb;
        }

        private static void AppendField(StringBuilder sb, string name, string? value)
        {
            // Empty fields are left out, so an entry only shows what the dialog actually had.
            if (string.IsNullOrEmpty(value)) return;
            // The name is left-aligned to 9 characters, so the colons line up, e.g. "Caption  :
            // ...".
            sb.AppendLine($"{name,-9}: {value}");
        }

        private static void AppendBody(StringBuilder sb, string? text)
        {
            sb.AppendLine(new string('-', RuleWidth));
            // Verbatim - body text carries chosen file names and full paths
            // the transcript exists to record.
            sb.AppendLine(string.IsNullOrEmpty(text) ? "(no text)" : text);
        }

        private static void AppendCallSite(StringBuilder sb, string member, string file, int line)
        {
            string name;
            // Only the file name is kept from the compile-time path, e.g. "Tray.cs:57"; a path
            // that GetFileName rejects is printed whole instead.
            try { name = Path.GetFileName(file ?? ""); } catch { name = file ?? ""; }

            sb.AppendLine(new string('-', RuleWidth));
            // The "[file:line]" part is left out when no file path came through.
            sb.AppendLine("Shown by  : " + member + "()" + (name.Length > 0 ? $"   [{name}:{line}]" : ""));
        }

        private static void Write(StringBuilder sb)
        {
            // Logging must never stop a dialog from showing, so write failures are dropped.
            try { VerboseLog.WriteDialogLog(sb.ToString()); } catch { }
        }

        private static string DescribeButton(TaskDialogButton? button)
        {
            if (button == null) return "(closed without a button)";
            try
            {
                string text = button.Text ?? "";
                // Standard buttons can have no Text; ToString is used in their place.
                return text.Length > 0 ? text : (button.ToString() ?? "(button)");
            }
            catch { return "(button)"; }
        }

        private static string DescribeButtons(TaskDialogPage page)
        {
            try
            {
                var parts = new List<string>();
                // A null entry prints as "?", so the count of buttons offered stays right.
                foreach (TaskDialogButton? button in page.Buttons)
                {
                    string text = button?.Text ?? "";
                    parts.Add(text.Length > 0 ? text : (button?.ToString() ?? "?"));
                }
                // Any failure while listing yields "", which AppendField then leaves out.
                return string.Join(" | ", parts);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reverse lookup of a TaskDialogIcon to its own static property or
        /// field name - the class exposes no accessor for it - so the icons
        /// the diagnostic actually uses read as a name at all.
        /// </summary>
        private static string IconName(TaskDialogIcon? icon)
        {
            // A null icon gives an empty style, so StartEntry adds no suffix.
            if (icon == null) return "";
            try
            {
                // Built once on first use; if two threads race, each builds the same map and the
                // last assignment wins, which is harmless.
                if (_iconNames == null)
                {
                    var names = new Dictionary<TaskDialogIcon, string>();
                    foreach (var field in typeof(TaskDialogIcon)
                        .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                    {
                        // Skips other public statics of the class that are not icons.
                        if (field.FieldType != typeof(TaskDialogIcon)) continue;
                        if (field.GetValue(null) is TaskDialogIcon value) names[value] = field.Name;
                    }
                    foreach (var property in typeof(TaskDialogIcon)
                        .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                    {
                        if (property.PropertyType != typeof(TaskDialogIcon)) continue;
                        // Properties are read after fields, so a property name replaces a field
                        // name for the same icon.
                        if (property.GetValue(null) is TaskDialogIcon value) names[value] = property.Name;
                    }
                    _iconNames = names;
                }
                // An icon built by the caller is not one of the shared statics, so it reads as
                // "custom icon".
                return _iconNames.TryGetValue(icon, out string? name) ? name : "custom icon";
            }
            catch { return ""; }
        }
    }
}
