using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace BudgieBackupSysTray;

/// <summary>
/// The Windows scheduled task behind a schedule, made and removed through SchTasks in the task
/// folder \Budgie Backup. The task runs Run Budgie Backup File with the .budgiebackup file.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsTaskScheduler
{
    private const string SchTasksExe = "schtasks.exe";
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// "Budgie Backup - " plus the backup name, without the characters Task Scheduler (and a
    /// registry sub key) refuse: \ / : * ? " &lt; &gt; |
    /// </summary>
    public static string SanitiseTaskName(string backupName)
    {
        string name = new string((backupName ?? "").Select(c => char.IsControl(c) || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return AppConstants.TaskNamePrefix + (name.Length > 0 ? name : "Backup");
    }

    /// <summary>Creates the task, or replaces the one of the same name.</summary>
    public static bool CreateOrUpdate(ScheduleEntry entry, out string error)
    {
        ResolvedApp runner = AppPaths.Resolve(BudgieApp.Run);
        if (!runner.IsAvailable)
        {
            error = "Run Budgie Backup could not be found on this PC, so there is nothing for the task to run.";
            return false;
        }

        string xmlPath = Path.Combine(Path.GetTempPath(), "BudgieBackupTask-" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            // SchTasks reads a task definition as UTF-16, the way Task Scheduler exports one.
            File.WriteAllText(xmlPath, BuildTaskXml(entry, runner.ExePath!), Encoding.Unicode);
            bool ok = RunSchTasks($"/Create /TN \"{entry.FullTaskPath}\" /XML \"{xmlPath}\" /F", Elevate(entry), out error);
            VerboseLog.Write($"Schedule: SchTasks create \"{entry.FullTaskPath}\" ({entry.ScheduleText}) - " + (ok ? "done" : "FAILED: " + error));
            return ok;
        }
        catch (Exception ex)
        {
            VerboseLog.Error("WindowsTaskScheduler.CreateOrUpdate(" + entry.TaskName + ")", ex);
            error = ex.Message;
            return false;
        }
        finally
        {
            try { File.Delete(xmlPath); } catch { }
        }
    }

    public static bool Delete(ScheduleEntry entry, out string error)
    {
        bool ok = RunSchTasks($"/Delete /TN \"{entry.FullTaskPath}\" /F", Elevate(entry), out error);
        VerboseLog.Write($"Schedule: SchTasks delete \"{entry.FullTaskPath}\" - " + (ok ? "done" : "FAILED: " + error));
        return ok;
    }

    /// <summary>Only an administrator may make or remove a task that runs with highest privileges.</summary>
    private static bool Elevate(ScheduleEntry entry) => entry.RunWithHighestPrivileges && !Environment.IsPrivilegedProcess;

    private static bool RunSchTasks(string arguments, bool elevate, out string output)
    {
        // An elevated start goes through the shell, which gives no output to read - only the exit code.
        var psi = new ProcessStartInfo(SchTasksExe, arguments)
        {
            UseShellExecute = elevate,
            Verb = elevate ? "runas" : "",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = !elevate,
            RedirectStandardError = !elevate,
        };
        try
        {
            using Process p = Process.Start(psi)!;
            Task<string>? stdout = elevate ? null : p.StandardOutput.ReadToEndAsync();
            Task<string>? stderr = elevate ? null : p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit((int)AppConstants.SchTasksTimeout.TotalMilliseconds))
            {
                try { p.Kill(); } catch { }
                output = $"SchTasks did not finish within {AppConstants.SchTasksTimeout.TotalSeconds:0} seconds.";
                return false;
            }
            output = elevate ? "" : (stdout!.Result + stderr!.Result).Trim();
            if (p.ExitCode != 0 && output.Length == 0) output = "SchTasks ended with code " + p.ExitCode + ".";
            return p.ExitCode == 0;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            output = "Permission to create the task as administrator was not given.";
            return false;
        }
        catch (Exception ex)
        {
            output = "SchTasks could not be started: " + ex.Message;
            return false;
        }
    }

    private static string BuildTaskXml(ScheduleEntry e, string runnerExe)
    {
        string user = Environment.UserDomainName + "\\" + Environment.UserName;
        string start = e.StartDate.Date.Add(e.TimeOfDay).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        XElement trigger = e.Frequency switch
        {
            ScheduleFrequency.AtLogon => new XElement(Ns + "LogonTrigger",
                new XElement(Ns + "Enabled", true), new XElement(Ns + "UserId", user), new XElement(Ns + "Delay", "PT5M")),
            ScheduleFrequency.Once => new XElement(Ns + "TimeTrigger",
                new XElement(Ns + "StartBoundary", start), new XElement(Ns + "Enabled", true)),
            ScheduleFrequency.Weekly => new XElement(Ns + "CalendarTrigger",
                new XElement(Ns + "StartBoundary", start), new XElement(Ns + "Enabled", true),
                new XElement(Ns + "ScheduleByWeek",
                    new XElement(Ns + "DaysOfWeek", e.Days.Distinct().OrderBy(d => (int)d).Select(d => new XElement(Ns + d.ToString()))),
                    new XElement(Ns + "WeeksInterval", 1))),
            _ => new XElement(Ns + "CalendarTrigger",
                new XElement(Ns + "StartBoundary", start), new XElement(Ns + "Enabled", true),
                new XElement(Ns + "ScheduleByDay", new XElement(Ns + "DaysInterval", Math.Max(1, e.DaysInterval)))),
        };

        var task = new XElement(Ns + "Task", new XAttribute("version", "1.2"),
            new XElement(Ns + "RegistrationInfo",
                new XElement(Ns + "Author", AppConstants.AppName),
                new XElement(Ns + "Description", "Runs the Budgie Backup \"" + e.BackupName + "\" from " + e.FilePath)),
            new XElement(Ns + "Triggers", trigger),
            new XElement(Ns + "Principals", new XElement(Ns + "Principal", new XAttribute("id", "Author"),
                new XElement(Ns + "UserId", user),
                new XElement(Ns + "LogonType", "InteractiveToken"),
                new XElement(Ns + "RunLevel", e.RunWithHighestPrivileges ? "HighestAvailable" : "LeastPrivilege"))),
            new XElement(Ns + "Settings",
                new XElement(Ns + "MultipleInstancesPolicy", "IgnoreNew"),
                new XElement(Ns + "DisallowStartIfOnBatteries", e.OnlyOnAcPower),
                new XElement(Ns + "StopIfGoingOnBatteries", e.OnlyOnAcPower),
                new XElement(Ns + "StartWhenAvailable", e.StartWhenAvailable),
                new XElement(Ns + "WakeToRun", e.WakeToRun),
                new XElement(Ns + "Enabled", true)),
            new XElement(Ns + "Actions", new XAttribute("Context", "Author"),
                new XElement(Ns + "Exec",
                    new XElement(Ns + "Command", runnerExe),
                    new XElement(Ns + "Arguments", "\"" + e.FilePath + "\""),
                    new XElement(Ns + "WorkingDirectory", Path.GetDirectoryName(runnerExe) ?? ""))));

        return new XDeclaration("1.0", "UTF-16", null) + Environment.NewLine + task;
    }
}
