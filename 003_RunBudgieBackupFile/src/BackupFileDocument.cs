using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RunBudgieBackupFile
{
    public class BudgieBackupDocument
    {
        /// <summary>
        /// The highest Backup-File format version this build of RunBudgieBackupFile understands
        /// completely - schema, task types, drive-type codes, validation rules.
        /// 
        /// If a file declares a HIGHER version, the file was written by a newer Budgie Backup, whose
        /// tasks this copy will not recognise, will not validate on the same rules, and could silently
        /// skip or mis-run parts of the backup. RunBudgieBackupFile refuses to run such a file and
        /// tells the user to get an updated app, rather than guessing.
        /// 
        /// Raise this whenever the Backup-File format (BackupFileDocument.cs) learns anything new that
        /// an executor must also understand.
        /// </summary>
        public const int MaxSupportedVersion = 16;

        /// <summary>
        /// Refuse implausibly large files outright. A real Backup-File is a few KB (well under 1 MB
        /// even with a large exclusion list) - anything bigger is almost certainly not one of ours,
        /// so reading it into memory and deserialising it is pointless.
        /// </summary>
        private const long MaxFileBytes = 5L * 1024 * 1024;

        public int FormatVersion { get; set; } = 0;

        public string SavedUtc { get; set; } = "";

        public string Computer { get; set; } = "";

        public string BackupName { get; set; } = "";

        public string SaveTo { get; set; } = "";

        public string PrimaryBackupLocation { get; set; } = "";

        public string SecondaryBackupLocation { get; set; } = "";

        public bool BackupToPrimary { get; set; } = true;

        public bool BackupToSecondary { get; set; } = true;

        public string ApproxNumFiles { get; set; } = "";
        public string ApproxNumDirectories { get; set; } = "";
        public string ApproxSize { get; set; } = "";
        public string CompressionLevel { get; set; } = "";
        public bool CompressToZip { get; set; } = false;

        /// <summary>
        /// The backup's folder: the backup name inside SaveTo.
        /// </summary>
        public string DestinationRoot => Path.Combine(SaveTo ?? "", BackupName ?? "");

        public bool PauseOnLostFocus { get; set; } = false;
        public bool PlaySounds { get; set; } = false;
        public bool ExitOnComplete { get; set; } = false;
        public bool ShutdownOnComplete { get; set; } = false;
        public bool PreventScreenSaverDuringBackup { get; set; } = false;
        public bool AutoDoNotShowValidationPassedIfOK { get; set; } = false;
        public bool AutoStartBackup { get; set; } = false;
        public bool AutoRepalceBackup { get; set; } = false;
        public bool ForceSplitZipUnder4GB { get; set; } = false;

        public List<BackupExclusion> Exclusions { get; set; } = new List<BackupExclusion>();

        public List<BudgieBackupStep> Steps { get; set; } = new List<BudgieBackupStep>();

        [JsonIgnore]
        public string SourceFilePath { get; private set; } = "";

        /// <summary>
        /// Load and validate a Backup-File.
        /// </summary>
        /// <param name="filePath">The file to load.</param>
        /// <returns>The parsed document.</returns>
        public static BudgieBackupDocument Load(string filePath)
        {
            // Both checks fail with InvalidDataException, so a caller can treat a missing path the
            // same way it treats a malformed file.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                throw new InvalidDataException("The backup file does not exist.");

            var info = new FileInfo(filePath);
            if (info.Length == 0)
                throw new InvalidDataException("The backup file is empty.");
            // With the 5 MB limit, a 12,582,912-byte file is reported as "12 MB", because the
            // division truncates toward zero.
            if (info.Length > MaxFileBytes)
                throw new InvalidDataException(
                    $"The backup file is {info.Length / (1024 * 1024)} MB - far larger than any " +
                    "valid task list. Refusing to load it.");

            BudgieBackupDocument doc;
            try
            {
                // The whole file is read into memory in one go, which is acceptable only because
                // the size cap above has already been passed.
                string json = File.ReadAllText(filePath);
                // Property names match case-insensitively, but trailing commas and comments are
                // rejected, so only strict JSON reaches the checks below.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas = false,
                    ReadCommentHandling = JsonCommentHandling.Disallow,
                };
                doc = JsonSerializer.Deserialize<BudgieBackupDocument>(json, options);
            }
            catch (JsonException jex)
            {
                // Only JsonException is converted here; an I/O error or an unsupported-content
                // error from the read or deserialise escapes with its own type.
                throw new InvalidDataException(
                    "This is not a valid Budgie Backup file (JSON error: " + jex.Message + ").");
            }

            // A file whose whole content is the JSON literal null deserialises without error to a
            // null document.
            if (doc == null)
                throw new InvalidDataException("This is not a valid Budgie Backup file.");

            // A file from a NEWER Budgie Backup must not be guessed at.
            if (doc.FormatVersion < 1 || doc.FormatVersion > MaxSupportedVersion)
            {
                // Version 0, which is the default when the field is missing, lands here too,
                // because the lower bound is 1.
                throw new BackupNotRunnableException(
                    $"The file \"{Path.GetFileName(filePath)}\" is in backup-file format " +
                    $"v{doc.FormatVersion}.\n\n" +
                    $"This version of RunBudgieBackupFile supports formats 1 to {MaxSupportedVersion} " +
                    "only, so it cannot be sure what every step in this file is asking for. " +
                    "Running it anyway would silently skip anything it does not recognise and still " +
                    "report success - a backup missing files you asked for, with nothing to tell you." +
                    "\n\n" +
                    (doc.FormatVersion > MaxSupportedVersion
                        ? "Update RunBudgieBackupFile to a version that understands format " +
                          $"v{doc.FormatVersion}, then open this file again."
                        : "This file's format version is not a valid one - re-create the backup in " +
                          "CreateBudgieBackupFile and save it again.") +
                    "\n\nRunBudgieBackupFile will now close.");
            }

            // BackupToPrimary is absent from files written before that field existed; it then keeps
            // its default of `true`, which is what those files meant. Only an explicit `false` is
            // refused here.
            if (!doc.BackupToPrimary)
            {
                // BackupNotRunnableException rather than InvalidDataException: the file is
                // well-formed, but the settings it asks for cannot be run.
                throw new BackupNotRunnableException(
                    "This backup file has its PRIMARY backup location switched off " +
                    "(\"BackupToPrimary\": false).\n\n" +
                    "The primary location is where the backup is actually written - every copy step " +
                    "writes there, and the secondary copy is made FROM it. A backup without one has " +
                    "nowhere to put your files, so it cannot be run.\n\n" +
                    "Open the file in CreateBudgieBackupFile, tick the Primary backup location, and " +
                    "re-save it.\n\nRunBudgieBackupFile will now close.");
            }

            // The two roots a backup is built from must at least be well-formed - a backup name has
            // to be a single real path segment, and the `Save to` location a rooted path. Refuse a
            // file that is not, rather than building a destination out of it.
            if (string.IsNullOrWhiteSpace(doc.BackupName))
                throw new InvalidDataException("The backup file has no backup name.");
            // A rooted but drive-relative path such as "\Backups" passes IsPathRooted;
            // InspectAbsolutePath below is the stricter test.
            if (string.IsNullOrWhiteSpace(doc.SaveTo) || !Path.IsPathRooted(doc.SaveTo))
                throw new InvalidDataException("The backup file has no valid 'Save to' location.");

            // ...and both are also run through the path-safety validators. A file can carry a
            // forward slash, `..`, a reserved device name, or a tab in either field, and everything
            // below joins them into a destination path - which IsPathRooted() alone would wave
            // through (`C:\base/../evil`).
            var nameIssue = BackupPathSafety.InspectSingleName(doc.BackupName);
            // The name is checked as a single segment, not a path, because it becomes exactly one
            // folder under SaveTo in DestinationRoot.
            if (nameIssue != PathRejection.None)
                throw new InvalidDataException(
                  "This backup file's backup name is not usable as a folder name - " +
                  BackupPathSafety.Explain(nameIssue) + ".\n\n" +
                  "The backup name becomes a folder inside the 'Save to' location, so it has to be " +
                  "a plain name with no path separators.\n\n" +
                  "Open the file in CreateBudgieBackupFile, correct the backup name and re-save it.");

            var saveToIssue = BackupPathSafety.InspectAbsolutePath(doc.SaveTo);
            if (saveToIssue != PathRejection.None)
                throw new InvalidDataException(
                  "This backup file's 'Save to' location is not a usable path - " +
                  BackupPathSafety.Explain(saveToIssue) + ".\n\n" +
                  "Open the file in CreateBudgieBackupFile, choose the backup location again and " +
                  "re-save it.");

            // A file with "Steps": null would otherwise leave a null list, and the loop below,
            // WillCopyToSecondary and GetRemovableRoot all enumerate Steps without a null check.
            doc.Steps ??= new List<BudgieBackupStep>();

            // The same check applies to every SOURCE path a checked copy step names - those are the
            // other half of what the backup touches.
            foreach (var s in doc.Steps)
            {
                // Unchecked steps and non-copy steps are never validated, so a bad path in an
                // unchecked step does not stop the file loading.
                if (s == null || !s.Checked || !s.IsCopyStep)
                    continue;
                // A copy step without a parsable path is skipped here rather than refused; only a
                // path that is present but rejected stops the load.
                var ci = s.GetCopyInfo();
                if (ci == null || string.IsNullOrWhiteSpace(ci.Path))
                    continue;

                var sourceIssue = BackupPathSafety.InspectAbsolutePath(ci.Path);
                if (sourceIssue != PathRejection.None)
                    throw new InvalidDataException(
                        $"Step {s.Number} ({s.TaskName}) names a source path that is not usable - " +
                      $"{BackupPathSafety.Explain(sourceIssue)}.\n\n" +
                        "RunBudgieBackupFile will not run a backup file it cannot read safely.\n\n" +
                        "Open the file in CreateBudgieBackupFile, point this step at the folder again " +
                        "and re-save it.");
            }
            // This is normalised for the same reason as Steps, but only after validation, because
            // the checks above never read Exclusions.
            doc.Exclusions ??= new List<BackupExclusion>();

            // This is set last, so a document that was returned is always one that passed every
            // check.
            doc.SourceFilePath = filePath;
            return doc;
        }

        // ---------------------------------------------------------------------
        // Helpers consumed by the authoritative backup engine.

        /// <summary>
        /// The steps that exist only BECAUSE of a second backup location - the free-space check on
        /// the secondary drive and the primary-to-secondary copy - and which are therefore skipped
        /// outright when <c>BackupToSecondary</c> is off.
        /// </summary>
        public static bool IsSecondaryTask(BackupTaskType t) =>
            t == BackupTaskType.CheckSecondaryBackupLocationFreeSpace ||
            t == BackupTaskType.CopyPrimaryBackupToSecondaryBackupLocation;

        /// <summary>
        /// True when this step is skipped because it exists only to serve the secondary backup
        /// location that the document has switched off.
        /// </summary>
        public bool IsStepSuppressed(BudgieBackupStep s) =>
            s != null && !BackupToSecondary && IsSecondaryTask(s.TaskType);

        /// <summary>
        /// True when this document will actually copy anything to the secondary location: the
        /// secondary location is switched on AND a checked step exists that does the copying.
        /// </summary>
        [JsonIgnore]
        public bool WillCopyToSecondary =>
            BackupToSecondary &&
            Steps.Any(s => s.Checked && s.TaskType == BackupTaskType.CopyPrimaryBackupToSecondaryBackupLocation);

        /// <summary>
        /// True for the eight boolean option tasks, whose value is a field on the top-level
        /// document rather than a step command.
        /// </summary>
        public static bool IsOptionTask(BackupTaskType t) =>
            (int)t >= (int)BackupTaskType.AutoDoNotShowValidationMessage &&
            (int)t <= (int)BackupTaskType.ShutdownAfterBackup;

        /// <summary>The document-level switch behind an option task, or null for a non-option task.</summary>
        public bool? OptionValueFor(BackupTaskType t)
        {
            // The eight cases match the contiguous enum range in IsOptionTask; a task added inside
            // that range without a case here yields null.
            switch (t)
            {
                case BackupTaskType.AutoDoNotShowValidationMessage:        return AutoDoNotShowValidationPassedIfOK;
                case BackupTaskType.AutoStartBackup:                       return AutoStartBackup;
                // The property keeps the name AutoRepalceBackup as spelled, and System.Text.Json
                // matches it against that same spelling in the file.
                case BackupTaskType.AutoReplaceExistingBackup:             return AutoRepalceBackup;
                case BackupTaskType.PreventScreenSaverDuringBackup:        return PreventScreenSaverDuringBackup;
                case BackupTaskType.SplitZipVolumes:                       return ForceSplitZipUnder4GB;
                case BackupTaskType.PlaySoundsAfterBackup:                 return PlaySounds;
                case BackupTaskType.ExitAfterBackup:                       return ExitOnComplete;
                case BackupTaskType.ShutdownAfterBackup:                   return ShutdownOnComplete;
                default:                                                   return null;
            }
        }

        /// <summary>
        /// The sentence the log prints for an option task, describing the switch it stands for.
        /// </summary>
        public static string OptionStepLabel(BackupTaskType t)
        {
            switch (t)
            {
                case BackupTaskType.AutoDoNotShowValidationMessage:        return "Skip the \"validation passed\" message when this file is opened";
                case BackupTaskType.AutoStartBackup:                       return "Start the backup automatically once validation passes";
                case BackupTaskType.AutoReplaceExistingBackup:             return "Replace an existing backup at the destination without asking";
                case BackupTaskType.PreventScreenSaverDuringBackup:        return "Keep the screen saver and sleep off while the backup runs";
                case BackupTaskType.SplitZipVolumes:                       return "Split the zip into volumes under 4 GB (FAT32-safe)";
                case BackupTaskType.PlaySoundsAfterBackup:                 return "Play a sound when the backup finishes";
                case BackupTaskType.ExitAfterBackup:                       return "Close Budgie Backup when the backup completes";
                case BackupTaskType.ShutdownAfterBackup:                   return "Shut the PC down when the backup completes";
                default:                                                   return t.ToString();
            }
        }

        /// <summary>
        /// The root of the removable (secondary) drive: the secondary location when set, otherwise
        /// the drive letter the primary-to-secondary copy step writes to, or "" when neither is known.
        /// </summary>
        public string GetRemovableRoot()
        {
            // A configured secondary location wins over the copy step, and the trim-then-append
            // leaves exactly one trailing backslash: "E:\\\\" becomes "E:\".
            if (!string.IsNullOrWhiteSpace(SecondaryBackupLocation))
                return SecondaryBackupLocation.TrimEnd('\\') + "\\";

            // Only the first matching step is used, whether it is checked or not.
            var copyStep = Steps.FirstOrDefault(s => s.TaskType == BackupTaskType.CopyPrimaryBackupToSecondaryBackupLocation);
            if (copyStep == null)
                return "";

            // This captures the drive letter after "TO", with optional spaces and an optional
            // opening quote. For example, "COPY ... TO 'f:\Backup" gives "F:\".
            var match = Regex.Match(copyStep.Command ?? "", @"TO\s+'?\s*([A-Za-z]):\\", RegexOptions.IgnoreCase);
            if (!match.Success)
                return "";

            return match.Groups[1].Value.ToUpperInvariant() + ":\\";
        }

        /// <summary>
        /// The zip compression level, taken from the document's setting or, failing that, from the
        /// compress step's command. Anything unrecognised means no compression.
        /// </summary>
        public System.IO.Compression.CompressionLevel GetCompressionLevel()
        {
            // The document-level setting wins. The compress step's command is read only when the
            // setting is blank.
            string level = CompressionLevel;
            if (string.IsNullOrWhiteSpace(level))
                level = Steps.FirstOrDefault(x => x.TaskType == BackupTaskType.CompressAfterBackup)?.Command ?? "";

            level = (level ?? "").ToLowerInvariant();

            // The order of these tests matters. "smallestsize" and "nocompression" are tested
            // before the looser substrings, and "fast" is tested last, so "None (store, fastest)"
            // maps to NoCompression, not Fastest.
            if (level.Contains("smallestsize"))
                return System.IO.Compression.CompressionLevel.SmallestSize;
            if (level.Contains("nocompression"))
                return System.IO.Compression.CompressionLevel.NoCompression;
            if (level.Contains("best (") || level.Contains("smallest"))
                return System.IO.Compression.CompressionLevel.SmallestSize;
            if (level.Contains("medium") || level.Contains("optimal") || level.Contains("balanced"))
                return System.IO.Compression.CompressionLevel.Optimal;
            if (level.Contains("none (") || level.Contains("store"))
                return System.IO.Compression.CompressionLevel.NoCompression;
            if (level.Contains("low (") || level.Contains("fastest") || level.Contains("fast"))
                return System.IO.Compression.CompressionLevel.Fastest;

            // Unrecognised or empty text falls back to no compression rather than to an error.
            return System.IO.Compression.CompressionLevel.NoCompression;
        }

        /// <summary>The display name of <see cref="GetCompressionLevel"/>.</summary>
        public string GetCompressionLevelName()
        {
            // Each display name, once lower-cased, maps back to the same level in
            // GetCompressionLevel, so the name round-trips.
            switch (GetCompressionLevel())
            {
                case System.IO.Compression.CompressionLevel.Optimal:      return "Medium (balanced)";
                case System.IO.Compression.CompressionLevel.Fastest:      return "Low (larger, fast)";
                default:                                                  return "None (store, fastest)";
            }
        }
    }

    // ============================================================================================
    //  LAUNCHING BUDGIE BACKUP SYNC
    //
    //  BudgieBackupSync.exe is looked for in the per-user registry value, then in the App Paths
    //  key (in both the 64-bit and 32-bit registry views), then beside this exe.
    // ============================================================================================

    /// <summary>Where (and whether) BudgieBackupSync.exe was found. <c>Probed</c> lists
    /// exactly what was checked, in order.</summary>
    internal sealed class SyncLocation
    {
        public string ExePath;
        /// <summary>The raw <c>BudgieBackupSyncPath</c> value as written (may have been missing or unusable).</summary>
        public string RegistryValue;
        /// <summary>
        /// Found checks the disk each time it is read, so ExePath can be set while Found is still
        /// false (see the end of Locate).
        /// </summary>
        public bool Found => !string.IsNullOrWhiteSpace(ExePath) && System.IO.File.Exists(ExePath);
        public string Source = "not found";

        /// <summary>A human-readable account of every place consulted, in the order they were consulted.</summary>
        public readonly List<string> Probed = new List<string>();
    }

    internal static class BudgieSyncLauncher
    {
        private const string RegAppKey   = @"Software\Braroren.com\Budgie Backup";
        private const string RegValueName = "BudgieBackupSyncPath";
        private const string SyncExe     = "BudgieBackupSync.exe";
        private const string AppPathsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";

        /// <summary>
        /// Locate BudgieBackupSync.exe:
        /// <list type="number">
        ///   <item><description>HKCU value <c>BudgieBackupSyncPath</c>.</description></item>
        ///   <item><description>HKLM <c>App Paths\BudgieBackupSync.exe</c>, default value.</description></item>
        ///   <item><description>Alongside this exe - the classic "both apps in one folder" install.</description></item>
        /// </list>
        /// The App Paths key is read in BOTH the 64-bit and 32-bit registry views, so an install
        /// registered under <c>Software\Wow6432Node\...</c> is found too.
        /// </summary>
        public static SyncLocation Locate(Action<string> log = null)
        {
            var result = new SyncLocation();

            // Each probe is recorded in Probed, and also logged when a logger was given, so the
            // diagnosis can list every place in order.
            void Note(string s) { result.Probed.Add(s); log?.Invoke("   " + s); }

            log?.Invoke("Looking for BudgieBackupSync.exe:");

            // 1. The per-user setting.
            string regPath = ReadString(Registry.CurrentUser, RegAppKey, RegValueName);
            result.RegistryValue = regPath;
            if (!string.IsNullOrWhiteSpace(regPath))
            {
                // The value is expanded before the existence test, so a value like
                // "%LOCALAPPDATA%\...\BudgieBackupSync.exe" works, and so do paths wrapped in
                // quotes.
                string expanded = Expand(regPath);
                if (File.Exists(expanded))
                {
                    result.ExePath = expanded;
                    result.Source  = @"HKCU\" + RegAppKey + @"\" + RegValueName;
                    Note("HKCU " + RegValueName + " -> " + expanded + "   (found)");
                    return result;
                }
                Note("HKCU " + RegValueName + " -> " + expanded + "   (registry value present, but that file is not there)");
            }
            else
            {
                Note(@"HKCU\" + RegAppKey + @"\" + RegValueName + "   (not set)");
            }

            // 2. The App Paths key, default value = the full exe path.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                string appPath = ReadAppPathDefault(view);
                var label = @"HKLM App Paths (" + (view == RegistryView.Registry64 ? "64-bit" : "32-bit") + " view)";
                if (string.IsNullOrWhiteSpace(appPath)) { Note(label + "   (not set)"); continue; }

                string expanded = Expand(appPath);
                if (File.Exists(expanded))
                {
                    result.ExePath = expanded;
                    result.Source  = label;
                    Note(label + " -> " + expanded + "   (found)");
                    return result;
                }
                Note(label + " -> " + expanded + "   (missing)");
            }

            // 3. Fallback: the classic single-folder install.
            string beside = Path.Combine(AppContext.BaseDirectory, SyncExe);
            if (File.Exists(beside))
            {
                result.ExePath = beside;
                result.Source  = "alongside RunBudgieBackupFile.exe";
                Note("alongside this exe -> " + beside + "   (found)");
                return result;
            }
            Note("alongside this exe -> " + beside + "   (missing)");

            // A registry path that exists but names a missing file is still worth reporting as the
            // likely culprit - surface it so the diagnosis can point at it.
            if (!string.IsNullOrWhiteSpace(regPath))
            {
                // ExePath now names a missing file. Found stays false, so Launch does not try to
                // start it, but the diagnosis can still show the path.
                result.ExePath = Expand(regPath);
                result.Source  = "HKCU value present, but the file it names is missing";
            }

            log?.Invoke(" - BudgieBackupSync.exe could NOT be found.");
            return result;
        }

        /// <summary>Start BudgieBackupSync.exe. Returns the location probed either way; a launch
        /// failure is reported through <paramref name="error"/> rather than thrown.</summary>
        public static SyncLocation Launch(Action<string> log, out string error)
        {
            error = null;
            var loc = Locate(log);
            // Nothing was started and error stays null; the caller tells "not found" from "failed
            // to start" by looking at loc.Found.
            if (!loc.Found) return loc;

            try
            {
                // UseShellExecute so its manifest/icon behave exactly as for the regular shortcut.
                var psi = new ProcessStartInfo(loc.ExePath)
                {
                    UseShellExecute  = true,
                    WorkingDirectory = Path.GetDirectoryName(loc.ExePath) ?? AppContext.BaseDirectory,
                };
                // The Process object is not kept or disposed; the app runs on its own and is not
                // waited for.
                Process.Start(psi);
                log?.Invoke(" - Started " + loc.ExePath + "   (found via " + loc.Source + ")");
            }
            catch (Exception ex)
            {
                error = ex.Message;
                log?.Invoke(" - Could not start " + loc.ExePath + ": " + ex.Message);
            }
            return loc;
        }

        private static string ReadString(RegistryKey hive, string subKey, string valueName)
        {
            // Any registry access failure, such as a permission error, reads as "not set" instead
            // of aborting the search.
            try { using (var key = hive.OpenSubKey(subKey)) return key?.GetValue(valueName) as string; }
            catch { return null; }
        }

        private static string ReadAppPathDefault(RegistryView view)
        {
            try
            {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = root.OpenSubKey(AppPathsKey + @"\" + SyncExe))
                    return key?.GetValue(null) as string;   // (default) value, no name
            }
            catch { return null; }
        }

        private static string Expand(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;
            // Whitespace and surrounding double quotes are stripped, because App Paths values are
            // often stored quoted.
            try { return Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')); }
            catch { return path; }
        }
    }
}
