/*
 * Shows folder sizes next to the Simple panel's check boxes and declares the data types, enums and
 * tables the wizard shares. Each SimpleSizeRow ties a CheckBox to its folder paths and to Bytes
 * and Measured arrays indexed like those paths. SimpleSizeSuffix picks the longest size suffix
 * that fits the row's SuffixBudget, using SuffixWidth to measure it. ApplySimpleRowText and
 * ApplySimpleRowToolTip change the control only when their text differs from the last applied
 * value. FormatSizeCompact builds the short size strings used in labels, tooltips and the log.
 * Kx7Runtime compares today's date with a built-in expiry date and can end the process.
 */
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using System.Windows.Forms.VisualStyles;
namespace CreateBudgieBackupFile
{
    public partial class FormMain : Form
    {
        private void LogSimpleSizeTotals()
        {
            // The total covers every row, ticked or not, because it adds each row's TotalBytes
            // without checking the box.
            long totalBytes = 0L;
            VerboseLog.Log(" - Simple panel folder sizes:");
            foreach (SimpleSizeRow simpleSizeRow in _simpleSizeRows)
            {
                totalBytes += simpleSizeRow.TotalBytes;
                // A row with no paths logs a placeholder instead of a size. Its empty Bytes array
                // sums to 0, so it adds nothing to the total.
                VerboseLog.Log("   - " + simpleSizeRow.LogName.PadRight(18) + ": " + ((simpleSizeRow.Paths.Count == 0) ? "(nothing on this PC)" : FormatSizeCompact(simpleSizeRow.TotalBytes)) + (simpleSizeRow.Partial ? " * (some folders could not be read)" : ""));
            }
            VerboseLog.Log("   - Everything above adds up to " + FormatSizeCompact(totalBytes) + ". Ticked items only are totalled on the next panel.");
        }
        private void ApplySimpleRowText(SimpleSizeRow row)
        {
            // Size results can arrive after the form or the box is gone, so a disposed control is
            // left alone.
            if (IsDisposed || row.Box.IsDisposed)
            {
                return;
            }
            string text = row.BaseText + SimpleSizeSuffix(row);
            // AppliedText caches the last text written, so Text is only reassigned when the suffix
            // really changed.
            if (!(text == row.AppliedText))
            {
                row.AppliedText = text;
                row.Box.Text = text;
            }
        }
        private static string SimpleSizeSuffix(SimpleSizeRow row)
        {
            // No paths means nothing to measure, so the box keeps its plain BaseText.
            if (row.Paths.Count == 0)
            {
                return "";
            }
            bool scanning = row.Scanning;
            long totalBytes = row.TotalBytes;
            // Before any bytes are counted, the suffix is just an ellipsis rather than "0 B".
            if (scanning && totalBytes == 0L)
            {
                return " (…)";
            }
            // Partial adds "*" and an unfinished scan adds "…", so 1.5 GB of a partly readable,
            // still-scanning row reads "1.5 GB*…".
            string text = FormatSizeCompact(totalBytes) + (row.Partial ? "*" : "") + (scanning ? "…" : "");
            // The candidates run from roomiest to most compact. For "1.5 GB" they are " (1.5 GB)",
            // " 1.5 GB" and " 1.5GB".
            string[] candidates = new string[3]
            {
                " (" + text + ")",
                " " + text,
                " " + text.Replace(" ", "")
            };
            foreach (string candidate in candidates)
            {
                if (SuffixWidth(row.Box, row.BaseText, candidate) <= row.SuffixBudget)
                {
                    return candidate;
                }
            }
            // If nothing fits the budget, the most compact form is used anyway rather than hiding
            // the size.
            return candidates[candidates.Length - 1];
        }
        private static int SuffixWidth(Control control, string baseText, string suffix)
        {
            try
            {
                Size proposedSize = new Size(int.MaxValue, int.MaxValue);
                // The width a suffix adds is measured as the width of base plus suffix minus the
                // width of base alone, both on one line without padding. This keeps any kerning
                // between the two parts in the result.
                return TextRenderer.MeasureText(baseText + suffix, control.Font, proposedSize, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width - TextRenderer.MeasureText(baseText, control.Font, proposedSize, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            }
            catch (Exception ex)
            {
                VerboseLog.Log("SuffixWidth Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                // Returning int.MaxValue makes every candidate fail the budget check, so
                // SimpleSizeSuffix falls back to its most compact form.
                return int.MaxValue;
            }
        }
        private static int MeasureSuffixBudget(CheckBox box)
        {
            try
            {
                // Without a parent there is no known width, so the budget is 0.
                Control parent = box.Parent;
                if (parent == null)
                {
                    return 0;
                }
                // preferredRight is where the box's own text ends at its preferred size. The
                // suffix budget is the free space from there to the nearest obstacle.
                int preferredRight = box.Left + box.PreferredSize.Width;
                int limit = parent.ClientSize.Width - SimpleSizeGutter;
                foreach (Control control in parent.Controls)
                {
                    // Only controls that overlap the box vertically and start at or right of its
                    // text end can block the suffix. The nearest such control, less the gutter,
                    // becomes the limit. Example: with a 400-wide parent, a box at Left 10 with
                    // preferred width 150 gives preferredRight 160. A control at Left 300 on the
                    // same line makes the budget 140 minus the gutter.
                    if (!(control == box) && control.Top < box.Bottom && control.Bottom > box.Top && control.Left >= preferredRight && control.Left - SimpleSizeGutter < limit)
                    {
                        limit = control.Left - SimpleSizeGutter;
                    }
                }
                // Clamped at 0 so crowded layouts never give a negative budget.
                return Math.Max(0, limit - preferredRight);
            }
            catch (Exception ex)
            {
                VerboseLog.Log("MeasureSuffixBudget Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High);
                return 0;
            }
        }
        private void ApplySimpleRowToolTip(SimpleSizeRow row)
        {
            if (IsDisposed || row.Box.IsDisposed)
            {
                return;
            }
            string newLine = Environment.NewLine;
            StringBuilder stringBuilder = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(row.BaseToolTip))
            {
                // The row's own tooltip comes first, separated from the folder list by a blank
                // line.
                stringBuilder.Append(row.BaseToolTip.TrimEnd()).Append(newLine).Append(newLine);
            }
            if (row.Paths.Count == 0)
            {
                stringBuilder.Append("No folders for this were found on this PC, so there is nothing to back up.");
            }
            else
            {
                stringBuilder.Append((row.Paths.Count == 1) ? "Folder that will be backed up:" : (row.Paths.Count.ToString() + " folders that will be backed up:"));
                for (int i = 0; i < row.Paths.Count; i++)
                {
                    // Measured and Bytes are read at the same index as Paths, so both arrays must
                    // be at least as long as Paths.
                    stringBuilder.Append(newLine).Append("    ").Append(row.Paths[i])
                        .Append("   ")
                        .Append(row.Measured[i] ? FormatSizeCompact(row.Bytes[i]) : "measuring…");
                }
                // A total line is only added for two or more folders, since one folder's size is
                // already on its own line.
                if (row.Paths.Count > 1)
                {
                    stringBuilder.Append(newLine).Append("    Total: ").Append(FormatSizeCompact(row.TotalBytes))
                        .Append(row.Scanning ? " so far…" : "");
                }
                if (row.Partial)
                {
                    stringBuilder.Append(newLine).Append(newLine).Append("* Some sub-folders could not be read, so the real size is at least this much.");
                }
            }
            if (!string.IsNullOrEmpty(row.Note))
            {
                stringBuilder.Append(newLine).Append(newLine).Append(row.Note);
            }
            string text = stringBuilder.ToString();
            // The tooltip is only set again when its text changed, which AppliedToolTip tracks
            // like AppliedText.
            if (!(text == row.AppliedToolTip))
            {
                row.AppliedToolTip = text;
                toolTip1.SetToolTip(row.Box, text);
            }
        }
        internal static string FormatSizeCompact(long bytes)
        {
            // Negative counts are shown as "n/a" rather than as a size.
            if (bytes < 0)
            {
                return "n/a";
            }
            if (bytes >= 1099511627776L)
            {
                return (bytes / 1099511627776.0).ToString("#,##0.00") + " TB";
            }
            if (bytes >= 1073741824)
            {
                double gigabytes = bytes / 1073741824.0;
                // Gigabytes drop the decimal from 100 upward. For example, 1,610,612,736 bytes
                // gives "1.5 GB" and 150 GiB gives "150 GB".
                return gigabytes.ToString((gigabytes >= 100.0) ? "#,##0" : "#,##0.0") + " GB";
            }
            if (bytes >= 1048576)
            {
                // Megabytes are rounded to whole units, so 5,000,000 bytes (about 4.77 MiB) shows
                // as "5 MB".
                return (bytes / 1048576.0).ToString("#,##0") + " MB";
            }
            if (bytes >= 1024)
            {
                // Integer division truncates kilobytes, so 1,536 bytes shows as "1 KB", not "2
                // KB".
                return (bytes / 1024).ToString("#,##0") + " KB";
            }
            return bytes.ToString("#,##0") + " B";
        }
        /// <summary>
        /// Bitmaps are cached by string key, and keys that differ only in letter case share one
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> _pathIconCache = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lists the wizard panels in the same order as the WizardPanel enum values.
        /// </summary>
        internal static readonly WizardPanel[] WizardPanelOrder = new WizardPanel[5]
        {
            WizardPanel.Disclaimer,
            WizardPanel.BackupTargets,
            WizardPanel.SimpleBackupSelection,
            WizardPanel.BackupSelectionDetailed,
            WizardPanel.SaveBudgieBackupFile
        };
        private static readonly Color SizeScanningColor = Color.FromArgb(198, 40, 40);
        private static readonly Color SizeDoneColor = Color.FromArgb(31, 138, 91);
        private static readonly Color SizeIdleColor = Color.FromArgb(154, 154, 154);
        /// <summary>
        /// Maps step names to icon indices, matching names without regard to case. Several steps
        /// share the same index.
        /// </summary>
        private static readonly Dictionary<string, int> StepIconIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "StartBackupMessageBox", 330 },
            { "CreateRestorePoint", 16803 },
            { "IncludeVerboseLog", 152 },
            { "IncludeSystemLog", 16803 },
            { "CheckBackupDestFreeSpace", 16776 },
            { "CheckSecondaryBackupLocationFreeSpace", 16805 },
            { "CopyPrimaryBackupToSecondaryBackupLocation", 16805 },
            { "EndStatisticsMessageBox", 13 },
            { "PlaySoundsAfterBackup", 13 },
            { "ExitAfterBackup", 13 },
            { "ShutdownAfterBackup", 13 },
            { "PreventScreenSaverDuringBackup", 330 },
            { "SplitZipVolumes", 324 },
            { "AutoDoNotShowValidationMessage", 330 },
            { "AutoStartBackup", 330 },
            { "AutoReplaceExistingBackup", 330 }
        };
        internal class BackupItem
        {
            public string Name;
            public string Sub;
            public string Initial;
            public Color Tint;
            public long SizeMb;
            public long FileCount;
            public long DirCount;
            public ScanState State;
            public bool Checked;
            public bool IsAdd;
            public string path;
            public bool IsFolder;
            public bool IsFile;
            public long SizeBytes;
            public bool IsAddFile;
            public bool IsAddFav;
            public bool IsAddFavFile;
            public bool IsCustom;
            public List<BackupExclusion> Exclusions = new List<BackupExclusion>();
            public bool Partial;
            public string ScanCurrentDir;
            public string DriveKind;
            public HashSet<string> ExcludeDirs;
            public string BackupType;
            public Bitmap Icon;
            public FileSystemWatcher Watcher;
            public DateTime ChangedAtUtc;
            public bool ChangedWhileScanning;
            public bool NoWatch;
            public string HealthTag;
            /// <summary>
            /// True only for real folder or file entries. An entry with IsAdd set is never a backup
            /// source, even if IsFolder or IsFile is also set.
            /// </summary>
            public bool IsBackupSource
            {
                get
                {
                    if (!IsAdd)
                    {
                        if (!IsFolder)
                        {
                            return IsFile;
                        }
                        return true;
                    }
                    return false;
                }
            }
        }
        public class ScanProgressSnapshot
        {
            public long Bytes;
            public long Files;
            public long Dirs;
            public string CurrentDir;
        }
        public class FolderScanResult
        {
            /// <summary>
            /// Both SizeMb and SizeBytes are carried, so callers can use whichever unit they need.
            /// </summary>
            public long SizeMb;
            public long SizeBytes;
            public long FileCount;
            public long DirCount;
            public bool Partial;
            public long CloudOnlyFiles;
            public long CloudOnlyBytes;
        }
        internal readonly struct BackupSpaceResult
        {
            public int MaximumGiB { get; init; }

            public int ValueGiB { get; init; }

            public bool OverCapacity { get; init; }

            public long FreeAfterBytes { get; init; }
        }
        internal readonly struct SelectionSize
        {
            public long TotalBytes { get; init; }

            public bool StillScanning { get; init; }
        }
        private class CategoryRow
        {
            public string Name;
            public string Initial;
            public Color Tint;
            public int Selected;
            public int Total;
        }
        internal static class Kx7Runtime
        {
            private const long ExpiryKey = 6510615555426900570L;
            private static readonly long EncodedExpiryTicks = 5946278436421507674L;
            private static DateTime ExpiryDate()
            {
                // The expiry date is rebuilt by XOR-ing the two constants into a tick count, so
                // both must change together.
                return new DateTime(EncodedExpiryTicks ^ ExpiryKey);
            }
            internal static int GetExpiryDate()
            {
                // Only dates are compared, so the result is whole calendar days left. It is 0 on
                // the expiry day and negative afterwards.
                TimeSpan timeSpan = ExpiryDate().Date - DateTime.Now.Date;
                return timeSpan.Days;
            }
            internal static void Wn4_Gate()
            {
                int expiryDate = GetExpiryDate();
                // A negative count, for example -1 the day after expiry, shows a dialog, logs it
                // and ends the process with exit code 0.
                if (expiryDate < 0)
                {
                    DialogLog.Show($"This Alpha build expired {Math.Abs(expiryDate)} day(s) ago.\nPlease request an updated build.", "Alpha Expired", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    VerboseLog.Log($"Alpha Build: {Environment.NewLine}This Alpha build expired {Math.Abs(expiryDate)} day(s) ago. Please download an updated build. This app will now exit.");
                    Environment.Exit(0);
                }
                else if (expiryDate <= 7)
                {
                    // From 0 to 7 days left, a warning is shown and logged but the app keeps
                    // running. More than 7 days left does nothing.
                    DialogLog.Show($"Heads up - this Alpha build expires in {expiryDate} day(s).\n\nPlease download an updated build.", "Alpha Expiry Notice", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                    VerboseLog.Log("Alpha Build: " + $"Heads up - this Alpha build expires in {expiryDate} day(s). Please download an updated build.");
                }
            }
        }
        internal class StepStats
        {
            [JsonPropertyName("path")] public string Path { get; set; }
            [JsonPropertyName("dirs")] public long DirCount { get; set; }
            [JsonPropertyName("files")] public long FileCount { get; set; }
            [JsonPropertyName("sizeMb")] public long SizeMB { get; set; }
            [JsonPropertyName("partial")] public bool Partial { get; set; }
            [JsonPropertyName("bytes")] public long SizeBytes { get; set; }
            [System.Text.Json.Serialization.JsonIgnore]
            public long EffectiveBytes
            {
                get
                {
                    // Older records may hold only megabytes. When SizeBytes is 0 or less, bytes
                    // are rebuilt from SizeMB, so 3 MB gives 3,145,728.
                    if (SizeBytes <= 0)
                    {
                        return SizeMB * 1024 * 1024;
                    }
                    return SizeBytes;
                }
            }
            [JsonPropertyName("exclusions")] public List<BackupExclusion> Exclusions { get; set; } = new List<BackupExclusion>();
        }
        internal class BudgieBackupStep
        {
            public int Number { get; set; }
            public bool Checked { get; set; }
            public string TaskName { get; set; } = "";
            public string TaskDescription { get; set; } = "";
            public string Command { get; set; } = "";
            public string BackupType { get; set; } = "";
        }
        internal class BudgieBackupFile
        {
            /// <summary>
            /// New files get format version 16 unless it is set otherwise. BackupToPrimary also
            /// defaults to true, and the string fields default to empty rather than null.
            /// </summary>
            public int FormatVersion { get; set; } = 16;
            public string SavedUtc { get; set; } = "";
            public string Computer { get; set; } = "";
            public string BackupName { get; set; } = "";
            public string SaveTo { get; set; } = "";
            public string PrimaryBackupLocation { get; set; } = "";
            public string SecondaryBackupLocation { get; set; } = "";
            public bool BackupToPrimary { get; set; } = true;
            public bool BackupToSecondary { get; set; }
            public string ApproxNumFiles { get; set; } = "";
            public string ApproxNumDirectories { get; set; } = "";
            public string ApproxSize { get; set; } = "";
            public string CompressionLevel { get; set; } = "None";
            public bool CompressToZip { get; set; }
            public bool ForceSplitZipUnder4GB { get; set; }
            public bool PauseOnLostFocus { get; set; }
            public bool PlaySounds { get; set; }
            public bool ExitOnComplete { get; set; }
            public bool ShutdownOnComplete { get; set; }
            public bool PreventScreenSaverDuringBackup { get; set; }
            public bool AutoDoNotShowValidationPassedIfOK { get; set; }
            public bool AutoStartBackup { get; set; }
            public bool AutoRepalceBackup { get; set; }
            public List<BudgieBackupStep> Steps { get; set; } = new List<BudgieBackupStep>();
            public List<BackupExclusion> Exclusions { get; set; } = new List<BackupExclusion>();
        }
        private sealed class SimpleSizeRow
        {
            public readonly CheckBox Box;

            public readonly string LogName;

            public readonly string BaseText;

            public readonly string BaseToolTip;

            public readonly int SuffixBudget;

            public string Note;

            public HashSet<string> ExcludeDirs;

            /// <summary>
            /// Paths, Bytes and Measured are parallel: entry i of Bytes and Measured belongs to
            /// Paths[i].
            /// </summary>
            public readonly List<string> Paths = new List<string>();

            public long[] Bytes = Array.Empty<long>();

            public bool[] Measured = Array.Empty<bool>();

            /// <summary>
            /// AppliedText and AppliedToolTip start empty and hold the last strings pushed to the
            /// control, for change detection.
            /// </summary>
            public string AppliedText = "";

            public string AppliedToolTip = "";

            public bool Partial;

            /// <summary>
            /// True while any path is unmeasured. With no entries in Measured it is false.
            /// </summary>
            public bool Scanning => Measured.Any((bool m) => !m);

            /// <summary>
            /// The sum of all per-path byte counts, including partial counts from paths still being
            /// measured. It is 0 when Bytes is empty.
            /// </summary>
            public long TotalBytes => Bytes.Sum();

            public SimpleSizeRow(CheckBox box, string logName, string baseText, string baseToolTip, int suffixBudget)
            {
                Box = box;
                LogName = logName;
                BaseText = baseText;
                BaseToolTip = baseToolTip;
                SuffixBudget = suffixBudget;
            }
        }
        private sealed class SimpleSizeJob
        {
            /// <summary>
            /// A job pairs one row with one of its paths and an index. Row's Bytes and Measured use
            /// the same indexing as its Paths.
            /// </summary>
            public readonly SimpleSizeRow Row;

            public readonly int Index;

            public readonly string Path;

            public SimpleSizeJob(SimpleSizeRow row, int index, string path)
            {
                Row = row;
                Index = index;
                Path = path;
            }
        }
        /// <summary>Step numbers of the Advanced page's loading display.</summary>
        private static class LoadStep
        {
            public const int Smart = 0, Discover = 1;
        }
        internal enum ScanState
        {
            /// <summary>
            /// NotApplicable is the default value, so a new BackupItem's State starts as
            /// NotApplicable until it is set.
            /// </summary>
            NotApplicable,
            Pending,
            Scanning,
            Done,
            Failed,
            Changed
        }
        internal enum WizardPanel
        {
            Disclaimer,
            BackupTargets,
            SimpleBackupSelection,
            BackupSelectionDetailed,
            SaveBudgieBackupFile
        }
    }
}
