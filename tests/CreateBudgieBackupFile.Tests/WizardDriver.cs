/*
 * Harness around the wizard's main form. It reaches private fields and methods by reflection,
 * moves through pages with Next and Back, and runs a timer that clicks through any other dialog
 * and logs its text. The Advanced list's rows are exposed as dynamic objects that read the row
 * tags' public fields by name.
 */
using System.Reflection;
using System.Text.Json;
using CreateBudgieBackupFile;
using Microsoft.Win32;

/// <summary>
/// Opens FormMain as Program does and walks it like a user: accepts the disclaimer, moves with
/// Next/Back, and answers the wizard's own dialogs (the secondary-drive offer and message boxes)
/// from a WinForms timer. Registry reads and writes go to a throwaway HKCU subtree.
/// </summary>
internal sealed class WizardDriver : IDisposable
{
    public readonly FormMain Form;
    /// <summary>
    /// Per-driver temp folder for sources and destinations, deleted on Dispose.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "budgie-wizard-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Title plus label and textbox texts of each dialog the timer answered, in order.
    /// </summary>
    public readonly List<string> DialogTexts = new();
    private readonly System.Windows.Forms.Timer _answerer = new() { Interval = 100 };
    private readonly string _regKey = @"Software\BudgieBackupTests\" + Guid.NewGuid().ToString("N");

    public WizardDriver()
    {
        Directory.CreateDirectory(Root);
        RegistryKey reg = Registry.CurrentUser.CreateSubKey(_regKey);
        // Set before FormMain is created, so the reads it makes at startup already see the test
        // subtree.
        RegistryRoot.SetOverrideForTests(reg);
        // The settings path is built under the override key, which stands in for HKCU.
        using (RegistryKey settings = reg.CreateSubKey(@"Software\Braroren.com\Budgie Backup\Settings"))
            settings.SetValue("CreateSkipWelcomeScreen", 1, RegistryValueKind.DWord);
        _answerer.Tick += (_, _) => AnswerOpenDialogs();
        // Started before the form is shown, so dialogs raised during loading are also answered.
        _answerer.Start();
        Form = new FormMain();
        Form.Show();
        Application.DoEvents();
    }

    /// <summary>Accepts the terms (which moves to the targets page) and points the primary destination into this test's folder.</summary>
    public void AcceptAndSetPrimary()
    {
        Call("buttonDisclaimerAccept2_Click", null, EventArgs.Empty);
        Set("_sPrimaryFolder", Path.Combine(Root, "dest"));
        Directory.CreateDirectory(Path.Combine(Root, "dest"));
        Call("ApplyDestinationPaths");
        Call("ValidateBackupTargets");
    }

    public void Next() { Get<Button>("buttonNext").PerformClick(); Application.DoEvents(); }
    public void Back() { Get<Button>("buttonBack").PerformClick(); Application.DoEvents(); }
    /// <summary>
    /// In these tests, 1 is the targets page, 2 Simple, 3 Advanced and 4 the steps page.
    /// </summary>
    public int Panel => Get<int>("iSELECTED_WIZARD_PANEL");

    public string NewFolder(string name, int files)
    {
        string dir = Path.Combine(Root, name);
        Directory.CreateDirectory(dir);
        // File i holds 1000×(i+1) characters, so three files weigh 1000, 2000 and 3000 bytes, 6000
        // in all.
        for (int i = 0; i < files; i++) File.WriteAllText(Path.Combine(dir, $"f{i}.txt"), new string('x', 1000 * (i + 1)));
        return dir;
    }

    /// <summary>Waits (pumping messages) until the Advanced page's size pass has finished.</summary>
    public void WaitForSizing()
    {
        var until = DateTime.UtcNow.AddSeconds(60);
        // Pumps at least once. After 60 seconds it returns without failing, leaving the asserts
        // that follow to catch an unfinished pass.
        do { Application.DoEvents(); Thread.Sleep(20); }
        while ((bool)Call("ObjectsScanStillRunning") && DateTime.UtcNow < until);
    }

    public IEnumerable<(ListViewItem Row, dynamic Item)> Rows =>
        Get<ListView>("listViewBackupObjects").Items.Cast<ListViewItem>().Select(r => (r, (dynamic)new Reflected(r.Tag)));

    public ListViewItem Row(Func<dynamic, bool> match) => Rows.First(r => match(r.Item)).Row;

    /// <summary>A left click at the row's tick box or on an "Add..." row, as ObjectsList_MouseClick receives it.</summary>
    public void ClickRow(ListViewItem row)
    {
        ListView lv = Get<ListView>("listViewBackupObjects");
        row.EnsureVisible();
        Application.DoEvents();
        Rectangle b = row.Bounds;
        // X is 12 pixels into the row, where the tick box is clicked, and Y is the row's vertical
        // middle. EnsureVisible runs first so Bounds gives the on-screen position.
        Call("ObjectsList_MouseClick", lv, new MouseEventArgs(MouseButtons.Left, 1, b.Left + 12, b.Top + b.Height / 2, 0));
        Application.DoEvents();
    }

    public object Call(string name, params object[] args) =>
        typeof(FormMain).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(Form, args);

    public T Get<T>(string field) =>
        (T)typeof(FormMain).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Form);

    public void Set(string field, object value) =>
        typeof(FormMain).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(Form, value);

    private void AnswerOpenDialogs()
    {
        // OpenForms is copied with ToList because a click can close forms during the loop.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
        {
            if (f == Form || f is RunBudgieBackupFile.FormLoadProgress || !f.Visible) continue;
            var buttons = AllControls(f).OfType<Button>().Where(b => b.Visible && b.Enabled).ToList();
            if (buttons.Count == 0) continue;
            DialogTexts.Add(f.Text + ": " + string.Join(" | ", AllControls(f).Where(c => c is Label || c is TextBox).Select(c => c.Text)));
            // Buttons are tried in this order: decline the backup, stop the scan, OK, then the
            // first visible enabled button.
            Button pick = buttons.FirstOrDefault(b => b.Text.StartsWith("Do not back up"))
                       ?? buttons.FirstOrDefault(b => b.Text.StartsWith("Stop the scan"))
                       ?? buttons.FirstOrDefault(b => b.Text.Replace("&", "") == "OK")
                       ?? buttons.First();
            pick.PerformClick();
        }
    }

    private static IEnumerable<Control> AllControls(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(AllControls(x)));

    public void Dispose()
    {
        // The timer stops first, so no tick touches the form while it is being disposed.
        _answerer.Stop();
        Form.Dispose();
        RegistryRoot.SetOverrideForTests(null);
        try { Registry.CurrentUser.DeleteSubKeyTree(_regKey); } catch { }
        try { Directory.Delete(Root, true); } catch { }
    }

    /// <summary>Reads the fields of FormMain's nested row type by name.</summary>
    internal sealed class Reflected : System.Dynamic.DynamicObject
    {
        private readonly object _target;
        public Reflected(object target) { _target = target; }
        public object Target => _target;
        public override bool TryGetMember(System.Dynamic.GetMemberBinder binder, out object result)
        {
            // Only public fields are found. A missing field or a null target returns false, which
            // the dynamic binder raises as an error.
            FieldInfo f = _target?.GetType().GetField(binder.Name);
            result = f?.GetValue(_target);
            return f != null;
        }
        public override bool TrySetMember(System.Dynamic.SetMemberBinder binder, object value)
        {
            // Assignments such as Item.Exclusions = ... land in the tag's public field.
            _target.GetType().GetField(binder.Name)!.SetValue(_target, value);
            return true;
        }
    }
}
