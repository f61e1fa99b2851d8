/*
 * Drives the favourite folder and favourite file windows through their buttons, with RegistryRoot
 * pointed at a per-test registry subtree and files kept in a per-test temp folder, both removed in
 * Dispose. Answer starts a timer that answers modal dialogs. It fills edit forms and records the
 * text of any other dialog in _answered, so a test can count the messages it got. Each test then
 * checks both the saved store and the rows of the window's list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BudgieBackupSysTray;
using Microsoft.Win32;
using Xunit;
using static Ui;

// The windows' tests share Application.OpenForms and RegistryRoot's one override, so no two run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The favourites windows as the tray opens them, with the store in a throwaway registry subtree
// and every dialog answered from the test.
public sealed class FavTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the GUID gives each test its own empty store
    /// and folder.
    /// </summary>
    private readonly string _regPath = @"Software\BudgieBackupTests\" + Guid.NewGuid().ToString("N");
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "favtests-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _answered = new();

    public FavTests()
    {
        Directory.CreateDirectory(_dir);
        RegistryRoot.SetOverrideForTests(Registry.CurrentUser.CreateSubKey(_regPath));
    }

    public void Dispose()
    {
        RegistryRoot.SetOverrideForTests(null);
        Registry.CurrentUser.DeleteSubKeyTree(_regPath, false);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void AddingTheSameFolderTwiceThroughTheWindowKeepsOneEntry()
    {
        using var form = new FormFavFolders(null);
        form.Show();
        // PerformClick returns only once the modal dialog is closed, and the timer ticks inside
        // that dialog's message loop. The first Add saves _dir. The second Add is refused as a
        // duplicate, and its message is what lands in _answered.
        using (Answer(form, edit => Find<TextBox>(edit, _ => true).Text = _dir, "OK"))
        {
            Click(form, "&Add...");
            Click(form, "&Add...");
        }

        var saved = FavFolders.LoadAll();
        Assert.Equal(_dir, Assert.Single(saved).Path);
        Assert.Single(_answered); // the "already in your favourites" message
        Assert.Single(Find<ListView>(form, _ => true).Items.Cast<ListViewItem>());
    }

    [Fact]
    public void AFavouriteFolderWithFilesGetsItsCountsFromTheScanAndTheyAreCached()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "sub"));
        File.WriteAllBytes(Path.Combine(_dir, "a.txt"), new byte[10]);
        File.WriteAllBytes(Path.Combine(_dir, "sub", "b.txt"), new byte[20]);
        Assert.Equal(FavAddResult.Added, FavFolders.AddIfNew(_dir, "photos"));

        using (var form = new FormFavFolders(null))
        {
            var row = Find<ListView>(form, _ => true).Items[0];
            // The row shows a placeholder until the scan runs after Show. The figures expected
            // below are 1 folder ("sub"), 2 files and 10 + 20 = 30 bytes, in SubItems 2 to 4.
            Assert.Equal("counting…", row.SubItems[3].Text);
            form.Show();
            Pump(() => row.SubItems[3].Text == "2");
            Assert.Equal(new[] { "1", "2", "30 B" }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(2).Select(s => s.Text));
            // The cache may be written after the row is filled, so this waits for it before the
            // form is disposed and the cache is read.
            Pump(() => FavFolderCountCache.LoadAll().Count > 0);
        }

        var cached = FavFolderCountCache.LoadAll()[FavFolderCountCache.NormalisePath(_dir)];
        Assert.Equal((1L, 2L, 30L), (cached.Folders, cached.Files, cached.Bytes));
        // Reopened, the window shows the remembered figures before any counting.
        using var again = new FormFavFolders(null);
        var seeded = Find<ListView>(again, _ => true).Items[0];
        Assert.Equal("2", seeded.SubItems[3].Text);
        Assert.Contains("Counted just now", seeded.ToolTipText);
    }

    [Fact]
    public void FavFilesShowSizeAndDateAndDeleteOnlyAfterYes()
    {
        string file = Path.Combine(_dir, "notes.txt");
        File.WriteAllBytes(file, new byte[1536]);
        Assert.Equal(FavAddResult.Added, FavFiles.AddIfNew(file, ""));

        using var form = new FormFavFiles(null);
        form.Show();
        var list = Find<ListView>(form, _ => true);
        // 1536 bytes is expected to show as "1 KB", filled in after Show, so Pump waits for it.
        Pump(() => list.Items[0].SubItems[2].Text == "1 KB");
        Assert.Equal(File.GetLastWriteTime(file).ToString("yyyy-MM-dd HH:mm"), list.Items[0].SubItems[3].Text);

        list.Items[0].Selected = true;
        // Answering No must leave the store untouched. Yes must remove the entry from both the
        // store and the list.
        using (Answer(form, null, "No")) Click(form, "&Delete");
        Assert.Single(FavFiles.LoadAll());
        list.Items[0].Selected = true;
        using (Answer(form, null, "Yes")) Click(form, "&Delete");
        Assert.Empty(FavFiles.LoadAll());
        Assert.Empty(list.Items);
    }

    /// <summary>Answers every dialog that opens over <paramref name="owner"/>: an edit form is filled, then the button is clicked.</summary>
    private IDisposable Answer(Form owner, Action<FormFavFolderEdit>? fill, string button)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // ToList takes a copy, because clicking a button can close a form and change
            // Application.OpenForms during the loop.
            foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f != owner && f.Visible && f.Modal).ToList())
            {
                if (open is FormFavFolderEdit edit && fill != null) fill(edit);
                else _answered.Add(string.Join(" ", Texts(open)));
                // Button texts carry & mnemonics, so these are stripped before comparing. A dialog
                // without a matching button is closed instead.
                var answer = FindOrNull<Button>(open, b => b.Text.Replace("&", "") == button);
                if (answer != null) answer.PerformClick();
                else open.Close();
            }
        };
        timer.Start();
        // The timer is handed back as the IDisposable, so the end of the caller's using block
        // stops the answering.
        return timer;
    }

    private static void Click(Form form, string text) => Find<Button>(form, b => b.Text == text).PerformClick();
}
