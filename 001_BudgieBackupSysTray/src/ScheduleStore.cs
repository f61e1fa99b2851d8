/*
 * Keeps the list of scheduled backups in the current user's registry, one sub key per task, with
 * the sub key name doubling as the task name. ScheduleEntry holds one schedule's settings and
 * builds its display text, while ScheduleStore turns entries into registry values and back. Save
 * writes strings and DWords in invariant formats that ReadEntry parses again, and values that are
 * missing or unreadable take the entry's defaults. LoadAll reads every sub key through ReadEntry
 * and sorts by creation stamp, and Remove, Exists and Count work on the same parent key. Errors
 * are logged and become empty lists, false or zero rather than exceptions.
 */
using System.Collections.Generic;
using System.Globalization;
using System;
using System.Linq;
using Microsoft.Win32;

namespace BudgieBackupSysTray;

/// <summary>
/// One scheduled backup, as kept in the HKCU registry list. The Task Scheduler task name is the
/// same name used as the registry sub key.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ScheduleEntry
{
    /// <summary>The .budgie file to back up.</summary>
    public string FilePath { get; set; } = "";

    /// <summary>The backup's display name - used in the UI.</summary>
    public string BackupName { get; set; } = "";

    /// <summary>The Task Scheduler task name = the registry sub key name.</summary>
    public string TaskName { get; set; } = "";

    /// <summary>
    /// Picks the ScheduleText branch and decides whether Days or DaysInterval matters; any value
    /// other than AtLogon, Weekly or Once gets the daily wording.
    /// </summary>
    public ScheduleFrequency Frequency { get; set; } = ScheduleFrequency.Daily;

    /// <summary>Local time of day, stored as an "HH:mm" string.</summary>
    public TimeSpan TimeOfDay { get; set; } = new TimeSpan(2, 0, 0);

    /// <summary>For ScheduleFrequency.Weekly - the days to run.</summary>
    public DayOfWeek[] Days { get; set; } = Array.Empty<DayOfWeek>();

    /// <summary>For ScheduleFrequency.Daily - run every N days.</summary>
    public int DaysInterval { get; set; } = 1;

    /// <summary>The first day it runs.</summary>
    public DateTime StartDate { get; set; } = DateTime.Today;

    /// <summary>Start the task as soon as possible after a scheduled start is missed.</summary>
    public bool StartWhenAvailable { get; set; } = true;

    /// <summary>Don't start, or keep running, while the computer is on battery.</summary>
    public bool OnlyOnAcPower { get; set; } = true;

    /// <summary>Run the task with highest privileges.</summary>
    public bool RunWithHighestPrivileges { get; set; }

    /// <summary>Wake the computer to run the task.</summary>
    public bool WakeToRun { get; set; }

    /// <summary>Stamped when the schedule is created, for listing in creation order.</summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>"\Budgie Backup\{task name}" - for Task Scheduler lookups etc.</summary>
    public string FullTaskPath => @"\Budgie Backup\" + TaskName;

    /// <summary>One-line human description shown in the menu and the Schedules list.</summary>
    public string ScheduleText
    {
        get
        {
            // Built before the switch even though the AtLogon branch ignores it; for example, a
            // TimeOfDay of 2 hours gives " at 02:00".
            string at = " at " + FormatTime(TimeOfDay);
            // Examples: Weekly with Days {Friday, Monday} at 07:30 gives "Weekly on Mon, Fri at
            // 07:30"; Daily with DaysInterval 3 gives "Every 3 days at 02:00"; an interval of 0 or
            // 1 gives plain "Daily".
            return Frequency switch
            {
                ScheduleFrequency.AtLogon => "At sign-in (5 minute delay)",
                ScheduleFrequency.Weekly  => "Weekly on " + DaysText + at,
                ScheduleFrequency.Once    => "Once on " + StartDate.ToString("ddd d MMM yyyy") + at,
                _                         => (DaysInterval <= 1 ? "Daily" : $"Every {DaysInterval} days") + at
            };
        }
    }

    /// <summary>
    /// Drops duplicate days, orders them Sunday first by enum value and cuts each name to three
    /// letters; with no days set it falls back to the full weekday name of StartDate, such as
    /// "Tuesday".
    /// </summary>
    public string DaysText =>
        Days.Length > 0
            ? string.Join(", ", Days.Distinct().OrderBy(d => (int)d).Select(d => d.ToString()[..3]))
            : StartDate.DayOfWeek.ToString();

    /// <summary>HH:mm for a TimeSpan of under 24 hours.</summary>
    public static string FormatTime(TimeSpan t) =>
        DateTime.Today.Add(t).ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Days is copied into a new array so that changing the clone's days leaves this entry
    /// untouched; the other members are strings and value types.
    /// </summary>
    public ScheduleEntry Clone() => new()
    {
        FilePath              = FilePath,
        BackupName            = BackupName,
        TaskName              = TaskName,
        Frequency             = Frequency,
        TimeOfDay             = TimeOfDay,
        Days                  = (DayOfWeek[])Days.Clone(),
        DaysInterval          = DaysInterval,
        StartDate             = StartDate,
        RunWithHighestPrivileges = RunWithHighestPrivileges,
        WakeToRun             = WakeToRun,
        StartWhenAvailable    = StartWhenAvailable,
        OnlyOnAcPower         = OnlyOnAcPower,
        CreatedUtc            = CreatedUtc,
    };
}

/// <summary>
/// Every method opens the parent key afresh on each call, so nothing is cached between calls.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class ScheduleStore
{
    /// <summary>All the schedules - one HKCU sub key per Task Scheduler task.</summary>
    private const string BaseKey = @"Software\Braroren.com\Budgie Backup\Schedules";

    /// <summary>
    /// These value names are shared by ReadEntry and Save; renaming one means existing entries read
    /// back with defaults, or, for File, are skipped altogether.
    /// </summary>
    private const string ValFile           = "File";
    private const string ValBackupName     = "BackupName";
    private const string ValFrequency      = "Frequency";
    private const string ValTime           = "Time";
    private const string ValDays           = "Days";        // comma separated day names
    private const string ValDaysInterval   = "DaysInterval";
    private const string ValStartDate      = "StartDate";   // yyyy-MM-dd
    private const string ValHighest        = "RunWithHighestPrivileges";
    private const string ValWake           = "WakeToRun";
    private const string ValWhenAvailable  = "StartWhenAvailable";
    private const string ValAcOnly         = "OnlyOnAcPower";
    private const string ValCreated        = "CreatedUtc";

    /// <summary>Every entry, in creation order. At most 50 entries are read.</summary>
    public static List<ScheduleEntry> LoadAll()
    {
        // Returned even after an exception, holding whatever was read before the failure, unsorted
        // if the failure came before the sort.
        var result = new List<ScheduleEntry>();
        try
        {
            using RegistryKey? parent = RegistryRoot.HKCU.OpenSubKey(BaseKey);
            // No parent key means nothing has been saved yet, so the result is an empty list.
            if (parent == null) return result;
            foreach (string name in parent.GetSubKeyNames())
            {
                // The cap counts kept entries only; sub keys that are skipped or unreadable do not
                // use up a place.
                if (result.Count >= AppConstants.MaxSchedules)
                {
                    VerboseLog.Write("Schedule: more than 50 entries in the registry - the rest were ignored.");
                    break;
                }
                using RegistryKey? key = parent.OpenSubKey(name);
                // A sub key deleted between listing and opening comes back null and is passed
                // over.
                if (key == null) continue;
                ScheduleEntry? entry = ReadEntry(key, name);
                if (entry != null) result.Add(entry);
            }
            // Sub key enumeration order is not creation order, hence the sort; entries with equal
            // stamps may come out in any order.
            result.Sort((a, b) => a.CreatedUtc.CompareTo(b.CreatedUtc));
        }
        catch (Exception ex) { VerboseLog.Error("ScheduleStore.LoadAll", ex); }
        return result;
    }

    /// <summary>
    /// Returns null when there is no File value or reading throws; the sub key name becomes
    /// TaskName.
    /// </summary>
    private static ScheduleEntry? ReadEntry(RegistryKey key, string subKeyName)
    {
        try
        {
            string file = Str(key, ValFile);
            // An entry without a file path is dropped, so LoadAll leaves it out.
            if (file.Length == 0) return null;

            // Each missing value takes the fallback given to Num; DaysInterval is raised to at
            // least 1, so a stored 0 or -3 reads as 1.
            var entry = new ScheduleEntry
            {
                TaskName             = subKeyName,
                FilePath             = file,
                BackupName           = Str(key, ValBackupName),
                DaysInterval         = Math.Max(1, (int)Num(key, ValDaysInterval, 1)),
                RunWithHighestPrivileges = Num(key, ValHighest, 0) != 0,
                WakeToRun            = Num(key, ValWake, 0) != 0,
                StartWhenAvailable   = Num(key, ValWhenAvailable, 1) != 0,
                OnlyOnAcPower        = Num(key, ValAcOnly, 1) != 0,
            };
            // IsDefined rejects numeric text such as "7", which TryParse would otherwise accept;
            // on failure Frequency stays Daily.
            if (Enum.TryParse(Str(key, ValFrequency), ignoreCase: true, out ScheduleFrequency freq) && Enum.IsDefined(freq))
                entry.Frequency = freq;
            // Matches the "HH:mm" text FormatTime writes, so "02:00" reads as 2 hours; anything
            // else keeps the 02:00 default.
            if (TimeSpan.TryParseExact(Str(key, ValTime), @"hh\:mm", CultureInfo.InvariantCulture, out TimeSpan tod))
                entry.TimeOfDay = tod;
            // A missing or malformed date leaves StartDate at today's date from when the entry
            // object was made.
            if (DateTime.TryParseExact(Str(key, ValStartDate), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime sd))
                entry.StartDate = sd;
            // An empty value splits into one empty item that fails to parse, giving no days;
            // unknown names are dropped rather than failing the entry.
            entry.Days = Str(key, ValDays)
                .Split(',')
                .Select(s => Enum.TryParse(s.Trim(), ignoreCase: true, out DayOfWeek d) ? (DayOfWeek?)d : null)
                .Where(d => d.HasValue)
                .Select(d => d!.Value)
                .Distinct()
                .ToArray();
            // Reads the "Z"-suffixed text written by Save as UTC; if it is missing, CreatedUtc
            // stays at the time of reading, which affects the sort order.
            if (DateTime.TryParse(Str(key, ValCreated), CultureInfo.InvariantCulture,
                                  DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime created))
                entry.CreatedUtc = created;
            return entry;
        }
        catch (Exception ex) { VerboseLog.Error("ScheduleStore.ReadEntry(" + subKeyName + ")", ex); return null; }
    }

    /// <summary>
    /// Creates the sub key if needed and overwrites every value in it; it returns false on a blank
    /// name, on a key that cannot be created, or on an exception.
    /// </summary>
    public static bool Save(ScheduleEntry entry)
    {
        try
        {
            // A blank name leaves no sub key to hold the values and no task name for ReadEntry to
            // recover.
            if (string.IsNullOrWhiteSpace(entry.TaskName))
            {
                VerboseLog.Write("Schedule: refusing to save an entry with no task name.");
                return false;
            }
            using RegistryKey? parent = RegistryRoot.HKCU.CreateSubKey(BaseKey, writable: true);
            if (parent == null) return false;
            using RegistryKey? key = parent.CreateSubKey(entry.TaskName, writable: true);
            if (key == null) return false;

            key.SetValue(ValFile,           entry.FilePath,                         RegistryValueKind.String);
            key.SetValue(ValBackupName,     entry.BackupName,                       RegistryValueKind.String);
            key.SetValue(ValFrequency,      entry.Frequency.ToString(),             RegistryValueKind.String);
            key.SetValue(ValTime,           ScheduleEntry.FormatTime(entry.TimeOfDay), RegistryValueKind.String);
            // Stored as full day names, deduplicated and ordered by enum value, for example
            // "Monday,Friday", which ReadEntry splits on commas.
            key.SetValue(ValDays,           string.Join(",", entry.Days.Distinct().OrderBy(d => (int)d)), RegistryValueKind.String);
            // Clamped here as well as on reading, so the stored value is always at least 1.
            key.SetValue(ValDaysInterval,   Math.Max(1, entry.DaysInterval),        RegistryValueKind.DWord);
            key.SetValue(ValStartDate,      entry.StartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), RegistryValueKind.String);
            // Booleans go in as DWord 1 or 0, which come back through Num's int case.
            key.SetValue(ValHighest,        entry.RunWithHighestPrivileges ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue(ValWake,           entry.WakeToRun ? 1 : 0,                RegistryValueKind.DWord);
            key.SetValue(ValWhenAvailable,  entry.StartWhenAvailable ? 1 : 0,       RegistryValueKind.DWord);
            key.SetValue(ValAcOnly,         entry.OnlyOnAcPower ? 1 : 0,            RegistryValueKind.DWord);
            // Written only to the second, so two entries saved within the same second tie when
            // sorted.
            key.SetValue(ValCreated,        entry.CreatedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), RegistryValueKind.String);

            VerboseLog.Write($"Schedule: saved \"{entry.TaskName}\" ({entry.ScheduleText}) -> {entry.FilePath}");
            return true;
        }
        catch (Exception ex) { VerboseLog.Error("ScheduleStore.Save(" + entry.TaskName + ")", ex); return false; }
    }

    /// <summary>
    /// Deletes only the registry sub key and all its values; a name that is not there still counts
    /// as success.
    /// </summary>
    public static bool Remove(string taskName)
    {
        try
        {
            using RegistryKey? parent = RegistryRoot.HKCU.OpenSubKey(BaseKey, writable: true);
            if (parent == null) return true;  // nothing there = already removed
            parent.DeleteSubKeyTree(taskName, throwOnMissingSubKey: false);
            VerboseLog.Write("Schedule: removed \"" + taskName + "\" from the list.");
            return true;
        }
        catch (Exception ex) { VerboseLog.Error("ScheduleStore.Remove(" + taskName + ")", ex); return false; }
    }

    /// <summary>
    /// True only when the sub key opens; any exception reads as false.
    /// </summary>
    public static bool Exists(string taskName)
    {
        try
        {
            using RegistryKey? parent = RegistryRoot.HKCU.OpenSubKey(BaseKey);
            using RegistryKey? key = parent?.OpenSubKey(taskName);
            return key != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Counts sub keys directly, including ones LoadAll would skip for having no file or for being
    /// past the cap, so it can exceed LoadAll's count.
    /// </summary>
    public static int Count()
    {
        try
        {
            using RegistryKey? parent = RegistryRoot.HKCU.OpenSubKey(BaseKey);
            return parent?.SubKeyCount ?? 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Missing values and non-string values such as DWords both give an empty string.
    /// </summary>
    private static string Str(RegistryKey key, string name)
    {
        try { return key.GetValue(name) as string ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// DWords come back as int and QWords as long, and numeric text such as "12" is parsed;
    /// anything else, such as binary data, gives the fallback.
    /// </summary>
    private static long Num(RegistryKey key, string name, long fallback)
    {
        try
        {
            object? v = key.GetValue(name);
            return v switch
            {
                int i       => i,
                long l      => l,
                string s when long.TryParse(s, out long p) => p,
                _           => fallback,
            };
        }
        catch { return fallback; }
    }
}
