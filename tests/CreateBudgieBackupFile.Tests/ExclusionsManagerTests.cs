/*
 * Drives the exclusions manager with a timer script. Each tick runs the next step on the open
 * manager or add dialog, and answers any other window with Yes or OK while recording its text. The
 * test has a slashed name pattern refused, restores the defaults, and compares the result with the
 * built-in rules.
 */
using System.Reflection;
using CreateBudgieBackupFile;
using Xunit;

public class ExclusionsManagerTests
{
    /// <summary>
    /// This list is static, so texts from every test in the class accumulate here. Assertions only
    /// check that a text is present.
    /// </summary>
    private static readonly List<string> Messages = new();

    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o);

    private static Button Button(Form f, string text) =>
        f.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == text);

    /// <summary>
    /// Each tick does the next step once its dialog is open and usable (a form is disabled while a
    /// dialog of its own is up); message boxes are read and answered with Yes or OK.
    /// </summary>
    private static void Script(params Func<Form, bool>[] steps)
    {
        int next = 0;
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f is FormExclusionsManager || f is FormAddExclusion)
                {
                    // A step runs only while its dialog is enabled. Returning false leaves it to
                    // be retried on a later tick.
                    if (f.Enabled) { if (next < steps.Length && steps[next](f)) next++; }
                    continue;
                }
                var buttons = AllButtons(f).ToList();
                if (buttons.Count == 0) continue;
                // Mono's message box draws its text itself; it is kept in a string field of the form.
                Messages.Add(string.Join(" ", f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                    .Where(x => x.FieldType == typeof(string)).Select(x => x.GetValue(f))));
                (buttons.FirstOrDefault(b => b.Text.Replace("&", "") == "Yes") ?? buttons.First(b => b.Text.Replace("&", "") == "OK")).PerformClick();
            }
            // Once every step has run the timer stops, and no later window is answered.
            if (next >= steps.Length) timer.Stop();
        };
        timer.Start();
    }

    private static IEnumerable<Control> AllControls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(AllControls(x)));
    private static IEnumerable<Button> AllButtons(Form f) => AllControls(f).OfType<Button>().Where(b => b.Visible);

    [Fact]
    public void ANamePatternWithASlashIsRefusedAndRestoreDefaultsBringsBackTheBuiltInRules()
    {
        var own = new BackupExclusion { Kind = "FolderPath", Value = @"C:\Mine" };
        using var manager = new FormExclusionsManager(null, null, new List<BackupExclusion> { own }, null);
        bool addStillOpenAfterRefusal = false;
        Script(
            m => { if (m is not FormExclusionsManager) return false; Button(m, "Add...").BeginInvoke(new Action(() => Button(m, "Add...").PerformClick())); return true; },
            a =>
            {
                if (a is not FormAddExclusion) return false;
                Field<ComboBox>(a, "_cboKind").SelectedIndex = 2;
                Field<TextBox>(a, "_txtValue").Text = "temp/*.bak";
                a.BeginInvoke(new Action(() =>
                {
                    // The refusal message box is modal within this click and is answered by the
                    // timer with OK. After it closes, the add dialog should still be open with no
                    // Result.
                    Button(a, "OK").PerformClick();
                    addStillOpenAfterRefusal = a.Visible && ((FormAddExclusion)a).Result == null;
                    Button(a, "Cancel").PerformClick();
                }));
                return true;
            },
            m => { if (m is not FormExclusionsManager) return false; m.BeginInvoke(new Action(() => Button(m, "Restore Defaults").PerformClick())); return true; },
            m => { if (m is not FormExclusionsManager || Field<ListView>(m, "_list").Items.Count != 4) return false; Button(m, "OK").PerformClick(); return true; });

        Assert.Equal(DialogResult.OK, manager.ShowDialog());

        Assert.True(addStillOpenAfterRefusal);
        Assert.Contains(Messages, t => t.Contains("cannot contain \\ or /"));
        var expected = BackupExclusionDefaults.CreateDefaults();
        // Kind, value, default flag and enabled flag must match in order, so the custom C:\Mine
        // rule must be gone.
        Assert.Equal(expected.Select(e => (e.Kind, e.Value, e.IsDefault, e.Enabled)), manager.Result.Select(e => (e.Kind, e.Value, e.IsDefault, e.Enabled)));
    }
}
