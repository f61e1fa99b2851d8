namespace BudgieBackupSysTray;

/// <summary>
/// The tray's Schedules submenu: "Schedule a backup…" and, under it, each saved schedule with Edit
/// and Delete. Saving makes the Windows task first and lists the schedule only when that worked.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class ScheduleMenu
{
    /// <summary>Refills the submenu from ScheduleStore. The tray calls it as the submenu opens.</summary>
    public static void Fill(ToolStripMenuItem menu)
    {
        menu.DropDownItems.Clear();
        List<ScheduleEntry> entries = ScheduleStore.LoadAll();

        var add = new ToolStripMenuItem("&Schedule a backup…", null, (_, _) => ShowEditor(null))
        {
            Enabled = ScheduleStore.Count() < AppConstants.MaxSchedules
        };
        menu.DropDownItems.Add(add);
        if (entries.Count > 0) menu.DropDownItems.Add(new ToolStripSeparator());

        foreach (ScheduleEntry entry in entries)
        {
            var item = new ToolStripMenuItem(entry.BackupName + "  -  " + entry.ScheduleText) { ToolTipText = entry.FilePath };
            item.DropDownItems.Add("&Edit…", null, (_, _) => ShowEditor(entry));
            item.DropDownItems.Add("&Delete", null, (_, _) => Delete(entry));
            menu.DropDownItems.Add(item);
        }
    }

    /// <summary>Opens the schedule window (new when existing is null) and saves what it returns.</summary>
    public static bool ShowEditor(ScheduleEntry? existing)
    {
        ScheduleEntry entry;
        using (var form = new FormScheduleEdit(AppIcon.Icon, existing))
        {
            if (form.ShowDialog() != DialogResult.OK) return false;
            entry = form.Entry;
        }

        if (!WindowsTaskScheduler.CreateOrUpdate(entry, out string why))
        {
            DialogLog.Show("The Windows scheduled task could not be created, so the schedule was not saved.\r\n\r\n" + why,
                "Schedule a Backup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (!ScheduleStore.Save(entry))
        {
            DialogLog.Show("The scheduled task \"" + entry.FullTaskPath + "\" was created, but it could not be added to Budgie Backup's list of schedules.",
                "Schedule a Backup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        return true;
    }

    public static bool Delete(ScheduleEntry entry)
    {
        if (DialogLog.Show("Delete the scheduled backup \"" + entry.BackupName + "\" (" + entry.ScheduleText + ")?\r\n\r\n" +
                "The backup file itself is kept:\r\n" + entry.FilePath,
                "Delete Scheduled Backup", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return false;

        if (!WindowsTaskScheduler.Delete(entry, out string why) &&
            DialogLog.Show("The Windows scheduled task could not be removed:\r\n\r\n" + why + "\r\n\r\nRemove the schedule from the list anyway?",
                "Delete Scheduled Backup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return false;

        return ScheduleStore.Remove(entry.TaskName);
    }
}
