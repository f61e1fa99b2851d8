/*
 * Runs the wizard page by page through WizardDriver. It checks target validation, Simple ticks
 * turning into Advanced rows, adding a favourite folder, the JSON written on save, and keeping a
 * copy step unticked across a rebuild. The saved file is read back with RunBudgieBackupFile's
 * types, reached through the extern alias run.
 */
extern alias run;
using System.Text.Json;
using CreateBudgieBackupFile;
using Xunit;

/// <summary>The wizard driven through FormMain as Program opens it.</summary>
public class WizardTests
{
    [Fact]
    public void TargetsPageRejectsAnEmptyNameAndADestinationInsideATickedSource()
    {
        using var w = new WizardDriver();
        w.AcceptAndSetPrimary();
        Assert.Equal(1, w.Panel);
        // After the terms are accepted, the wizard is on page 1 with a primary folder set, and
        // Next is enabled.
        Assert.True(w.Get<Button>("buttonNext").Enabled);

        w.Get<TextBox>("textBoxBackupName").Text = "";
        Assert.False((bool)w.Call("ValidateBackupTargets"));
        Assert.False(w.Get<Button>("buttonNext").Enabled);
        Assert.StartsWith("Enter a name", w.Get<Label>("labelPrimaryWarning").Text);
        // The name is restored so that the second check fails only on the destination.
        w.Get<TextBox>("textBoxBackupName").Text = "Nightly";

        // A source ticked on the Advanced page, then back to the targets with the destination inside it.
        w.Next(); w.Next();
        string source = w.NewFolder("Photos", 1);
        Assert.True(w.Form.AddCustomFolderToBackup(source));
        w.Back(); w.Back();
        Assert.Equal(1, w.Panel);
        // The primary destination becomes the source folder itself, which counts as inside it.
        w.Set("_sPrimaryFolder", source);
        w.Call("ApplyDestinationPaths");
        Assert.False((bool)w.Call("ValidateBackupTargets"));
        Assert.Contains("inside \"" + source + "\"", w.Get<Label>("labelPrimaryWarning").Text);
        Assert.False(w.Get<Button>("buttonNext").Enabled);
    }

    [Fact]
    public void SimpleTicksBecomeTheAdvancedSelection()
    {
        using var w = new WizardDriver();
        w.AcceptAndSetPrimary();
        w.Next();
        Assert.Equal(2, w.Panel);
        // Every Simple-page box is cleared first so only the two ticks below count.
        foreach (CheckBox box in (CheckBox[])w.Call("BackupCheckBoxes")) box.Checked = false;
        w.Get<CheckBox>("checkBoxFilesMusic").Checked = true;
        w.Get<CheckBox>("checkBoxRoaming").Checked = true;
        w.Next();

        Assert.Equal(3, w.Panel);
        var ticked = w.Rows.Where(r => !r.Item.IsAdd && r.Item.Checked).Select(r => (string)r.Item.Name).ToList();
        // The order follows the rows: Music before AppData Roaming.
        Assert.Equal(new[] { "Music", "AppData Roaming" }, ticked);
        Assert.Equal("Personal Files", (string)w.Rows.First(r => r.Item.Name == "Music").Item.BackupType);

        // Back to the Simple page, a change there rebuilds the rows with the new ticks.
        w.Back();
        w.Get<CheckBox>("checkBoxFilesMusic").Checked = false;
        w.Next();
        Assert.Equal(new[] { "AppData Roaming" }, w.Rows.Where(r => !r.Item.IsAdd && r.Item.Checked).Select(r => (string)r.Item.Name));
    }

    [Fact]
    public void AddingAFavouriteFolderThroughItsAddRowPutsItInTheSelection()
    {
        using var w = new WizardDriver();
        string fav = w.NewFolder("Projects", 2);
        // Stored as a favourite labelled "work" before the Advanced page is reached, so the picker
        // lists it.
        Assert.Equal(BudgieBackupSysTray.FavAddResult.Added, BudgieBackupSysTray.FavFolders.AddIfNew(fav, "work"));
        w.AcceptAndSetPrimary();
        w.Next(); w.Next();

        // The favourite add row opens a menu that lists each favourite as its path, two spaces,
        // and the label in brackets.
        w.ClickRow(w.Row(i => i.IsAddFav));
        var picker = w.Get<ContextMenuStrip>("_favPickerMenu");
        Assert.Equal(fav + "  (work)", picker.Items[0].Text);
        picker.Items[0].PerformClick();
        // The picked folder is sized in the background, so the wait comes before its count is
        // read.
        w.WaitForSizing();

        var added = w.Rows.Single(r => r.Item.path == fav).Item;
        Assert.True(added.Checked);
        Assert.Equal(2L, (long)added.FileCount);
        w.Next();
        Assert.Equal(4, w.Panel);
        // On page 4 the form's Selection holds the folder with its two counted files.
        Assert.Contains(w.Form.Selection.Folders, f => f.Path == fav && f.FileCount == 2);
    }

    [Fact]
    public void TheSavedFileCarriesTheStepsFiguresAndExclusions()
    {
        using var w = new WizardDriver();
        w.AcceptAndSetPrimary();
        w.Next(); w.Next();
        // Every existing row is unticked so only the two added folders are copied.
        w.Call("SetAllChecked", false);
        string docs = w.NewFolder("Docs", 3), music = w.NewFolder("Music2", 2);
        File.WriteAllText(Path.Combine(docs, "skip.tmp"), "temporary");
        Assert.True(w.Form.AddCustomFolderToBackup(docs));
        Assert.True(w.Form.AddCustomFolderToBackup(music));
        // As the exclusions manager's OK hands its list over: one rule on Docs, one added to the global list.
        w.Rows.Single(r => r.Item.path == docs).Item.Exclusions = new List<BackupExclusion> { new() { Kind = "NamePattern", Value = "f0.txt", Note = "draft" } };
        w.Form.Selection.GlobalExclusions.Add(new BackupExclusion { Kind = "FolderPath", Value = Path.Combine(music, "cache") });
        // Every row is queued again so the sizes take the new rules into account.
        w.Call("RequeueRowsForSizing", new Func<FormMain.BackupItem, bool>(_ => true));
        w.WaitForSizing();
        w.Next();
        Assert.Equal(4, w.Panel);

        string file = Path.Combine(w.Root, "dest", "Nightly.budgiebackup");
        w.Form.SaveBudgieBackupFile(file);

        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file));
        JsonElement root = doc.RootElement;
        Assert.Equal(16, root.GetProperty("FormatVersion").GetInt32());
        var copies = root.GetProperty("Steps").EnumerateArray().Where(s => s.GetProperty("TaskName").GetString() == "CopyFolder").ToList();
        Assert.Equal(2, copies.Count);
        // Each copy step's TaskDescription is itself JSON carrying files, bytes and exclusions.
        JsonElement docsStats = JsonDocument.Parse(copies.Single(s => s.GetProperty("Command").GetString().Contains(docs)).GetProperty("TaskDescription").GetString()).RootElement;
        // f0.txt is excluded by the folder's own rule and skip.tmp by the default *.tmp rule.
        Assert.Equal(2, docsStats.GetProperty("files").GetInt64());
        // Docs holds f0 (1000), f1 (2000), f2 (3000) and skip.tmp. Leaving out f0 and skip.tmp
        // gives 2 files and 2000+3000 = 5000 bytes.
        Assert.Equal(5000, docsStats.GetProperty("bytes").GetInt64());
        Assert.Equal("f0.txt", docsStats.GetProperty("exclusions")[0].GetProperty("Value").GetString());
        Assert.DoesNotMatch("^0", root.GetProperty("ApproxSize").GetString());
        // The free-space check asks for the size of the steps it stands beside.
        Assert.Equal("CHECK_FREE_SPACE #?1?, > " + root.GetProperty("ApproxSize").GetString(),
            root.GetProperty("Steps").EnumerateArray().Single(s => s.GetProperty("TaskName").GetString() == "CheckBackupDestFreeSpace").GetProperty("Command").GetString());
        // 2 Docs files plus Music2's 2 make 4; the cache rule matches nothing, as that folder was
        // never created.
        Assert.Equal("4", root.GetProperty("ApproxNumFiles").GetString());
        var global = root.GetProperty("Exclusions").EnumerateArray().Select(e => e.GetProperty("Value").GetString()).ToList();
        // The defaults come first in their order, then the added folder rule.
        Assert.Equal(BackupExclusionDefaults.CreateDefaults().Select(e => e.Value).Append(Path.Combine(music, "cache")), global);
        // Only the Kind string is written, not KindEnum.
        Assert.False(root.GetProperty("Exclusions")[0].TryGetProperty("KindEnum", out _));

        // RunBudgieBackupFile reads the same steps, figures and exclusions back.
        var loaded = run::RunBudgieBackupFile.BudgieBackupDocument.Load(file);
        Assert.Equal(root.GetProperty("Steps").GetArrayLength(), loaded.Steps.Count);
        var docsInfo = loaded.Steps.Where(s => s.IsCopyStep).Select(s => s.GetCopyInfo()).Single(c => c.Path == docs);
        Assert.Equal((2L, 5000L, "f0.txt"), (docsInfo.FileCount, docsInfo.SizeBytes, docsInfo.Exclusions.Single().Value));
        Assert.Equal(global, loaded.Exclusions.Select(e => e.Value));
    }

    [Fact]
    public void UntickingOneCopyStepKeepsOnlyThatOneUntickedAfterARebuild()
    {
        using var w = new WizardDriver();
        w.AcceptAndSetPrimary();
        w.Next(); w.Next();
        w.Call("SetAllChecked", false);
        string a = w.NewFolder("A", 1), b = w.NewFolder("B", 1);
        w.Form.AddCustomFolderToBackup(a);
        w.Form.AddCustomFolderToBackup(b);
        w.WaitForSizing();
        w.Next();

        ListView steps = w.Get<ListView>("listViewBackup");
        // Column 4 holds the step's command, with the folder path in quotes.
        ListViewItem CopyStep(string path) => steps.Items.Cast<ListViewItem>().Single(i => i.SubItems[4].Text.Contains("\"" + path + "\""));
        CopyStep(a).Checked = false;
        // The list is rebuilt, yet A's copy step must stay unticked and B's ticked.
        w.Call("RebuildBackupSteps");

        Assert.False(CopyStep(a).Checked);
        Assert.True(CopyStep(b).Checked);
    }
}
