using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// Diagnostic screen captures of windows written beside the debug log, for support.
    /// </summary>
    public static class DebugScreenshot
    {
        /// <summary>
        /// Sequence number embedded in screenshot file names. ClearDebugFolder resets it to zero,
        /// so numbering restarts after each clear.
        /// </summary>
        private static int DebugImagesCreated;


        public static bool EnableDebugScreenshots = false;
        private const string AppName = "CreateBudgieBackupFile";

        /// <summary>
        /// Folder of the current log file when one is set. If the log path is empty, has no
        /// directory part, or throws, it falls back to VerboseLog.PreferredFolder.
        /// </summary>
        private static string DebugFolder
        {
            get
            {
                try
                {
                    string CurrentLog = VerboseLog.LogPath;
                    if (!string.IsNullOrWhiteSpace(CurrentLog))
                    {
                        string CurrentFolder = Path.GetDirectoryName(CurrentLog);
                        if (!string.IsNullOrWhiteSpace(CurrentFolder)) return CurrentFolder;
                    }
                }
                catch { }
                return VerboseLog.PreferredFolder;
            }
        }


        /// <summary>
        /// Having this folder present opts the machine out. Only its existence is checked, never
        /// its contents.
        /// </summary>
        public static string OptOutFolder { get { return Path.Combine(DebugFolder, "debug", "no"); } }


        public static bool IsOptedOut()
        {
            // An exception while probing counts as not opted out.
            try { return Directory.Exists(OptOutFolder); }
            catch { return false; }
        }

        /// <summary>
        /// Turns a caption into a file-name fragment. Null or blank becomes "Screenshot", and each
        /// invalid file-name character becomes '_'.
        /// </summary>
        private static string Sanitise(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "Screenshot";
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Trim();
        }

        /// <summary>
        /// Make a file path acceptable to Windows' file APIs. Drive-aware: a drive
        /// letter like "C:" keeps its colon, so paths such as "C:\Temp" pass through
        /// unchanged.
        /// </summary>
        public static string MakeSafeFilePath(string path)
        {
            // Null, empty and whitespace-only paths come back unchanged, not normalised.
            if (string.IsNullOrWhiteSpace(path)) return path;

            StringBuilder sb = new StringBuilder(path.Length);
            foreach (char c in path)
            {
                // Whitelist filter: a character not matched by any branch is dropped silently, so
                // the result can be shorter than the input. Example: "Ä b—c" becomes " b-c". A
                // slash becomes '-', so it never splits a directory.
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
                else if (c == '\u2014' || c == '\u2013' || c == '\u2212') sb.Append('-');      // em, en, minus
                else if (c == '/') sb.Append('-');
                else if ("-. :\\_()".IndexOf(c) >= 0) sb.Append(c);
            }
            // Trailing spaces are removed from every segment, and trailing dots from every segment
            // except the last. Example: "C:\logs. \a.png" becomes "C:\logs\a.png".
            string[] components = sb.ToString().Split('\\');
            for (int i = 0; i < components.Length; i++)
            {
                components[i] = components[i].TrimEnd(' ');
                // Only the final component (the filename) should keep a trailing dot.
                if (i < components.Length - 1) components[i] = components[i].TrimEnd('.');
            }
            return string.Join("\\", components);
        }

        /// <summary>
        /// This is async void, so callers cannot await it and an exception after the first await is
        /// not returned to them. The log lines are written even when screenshots are disabled. Only
        /// LoggingDisabled suppresses them.
        /// </summary>
        public static async void ScreenshotFormAndSave(System.Windows.Forms.Form form, string sFilename, int iDelaySeconds = 0)
        {
            if (VerboseLog.LoggingDisabled) return;

            VerboseLog.Log("Taking a Screenshot of a form (Direct)", VerboseLog.LogLevel.High);
            // form and sFilename are dereferenced here, before the null check further down.
            VerboseLog.Log(" - Form: " + form.Text.ToString(), VerboseLog.LogLevel.High);
            VerboseLog.Log(" - Filename: " + sFilename.ToString(), VerboseLog.LogLevel.High);
            VerboseLog.Log(" - Delay " + iDelaySeconds.ToString(), VerboseLog.LogLevel.High);

            // The delay, folder creation and capture happen only when EnableDebugScreenshots is
            // set.
            if (!EnableDebugScreenshots) return;

            if (iDelaySeconds > 0) await Task.Delay(iDelaySeconds * 1000);

            // The form may have closed while we waited (a dialog appears and is
            // dismissed within the delay).
            if (form == null || form.IsDisposed || !form.IsHandleCreated) return;

            // Resolve the folder and a unique number on the UI thread.
            string screenshotFolder = DebugFolder;
            // CreateDirectory succeeds if the folder already exists.
            Directory.CreateDirectory(screenshotFolder);

            // Interlocked keeps the number unique if two captures run at once. It is padded to 3
            // digits, e.g. 7 gives "007"; from 1000 the width grows.
            int seq = Interlocked.Increment(ref DebugImagesCreated);
            string filePath = Path.Combine(
                screenshotFolder,
                DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + AppName + "-"
                + seq.ToString().PadLeft(3, '0') + "-" + Sanitise(sFilename) + ".png");

            // Clears a same-named file first, but only where FormMain.IsDeletePathOK allows it.
            if (FormMain.IsDeletePathOK(filePath) && File.Exists(filePath)) File.Delete(filePath);

            // Capture the pixels on this thread: a Bitmap drawn from a control can
            // only be used by the thread that created it. Only the encode and the
            // write to disk are left to the background thread, to keep the UI
            // responsive during a screenshot.
            Bitmap bmp = new Bitmap(form.Width, form.Height);
            // DrawToBitmap renders the form itself rather than the screen, so overlapping windows
            // do not show in the image.
            form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));

            // The bitmap's ownership passes to the background task, and the using block disposes
            // it there after saving.
            await Task.Run(() =>
            {
                // The path is filtered again at save time, so the file written can differ from the
                // one checked or deleted above.
                using (bmp) bmp.Save(Path.Combine(screenshotFolder, MakeSafeFilePath(Path.GetFileName(filePath))), ImageFormat.Png);
                VerboseLog.Log("  - Saved: " + filePath.ToString(), VerboseLog.LogLevel.High);
            });
        }

        /// <summary>
        /// Same flow as ScreenshotFormAndSave, but copies the screen pixels inside the form's
        /// bounds. Anything covering the form is captured too. There is no handle check and no
        /// delete of an existing file before saving.
        /// </summary>
        public static async void ScreenshotScreenAndSave(System.Windows.Forms.Form form, string sFilename, int iDelaySeconds = 0)
        {
            if (VerboseLog.LoggingDisabled) return;

            VerboseLog.Log("Taking a Screenshot of a form (Rect)", VerboseLog.LogLevel.High);
            VerboseLog.Log(" - Form: " + form.Text.ToString(), VerboseLog.LogLevel.High);
            VerboseLog.Log(" - Filename: " + sFilename.ToString(), VerboseLog.LogLevel.High);
            VerboseLog.Log(" - Delay " + iDelaySeconds.ToString(), VerboseLog.LogLevel.High);

            if (!EnableDebugScreenshots) return;

            if (iDelaySeconds > 0) await Task.Delay(iDelaySeconds * 1000);

            // The form may have closed while we waited.
            if (form == null || form.IsDisposed) return;

            // Resolve the folder and a unique number on the UI thread.
            string screenshotFolder = DebugFolder;
            Directory.CreateDirectory(screenshotFolder);

            int seq = Interlocked.Increment(ref DebugImagesCreated);
            string filePath = Path.Combine(
                screenshotFolder,
                DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + AppName + "-"
                + seq.ToString().PadLeft(3, '0') + "-" + Sanitise(sFilename) + ".png");

            // Copy the pixels from the screen on this thread, before handing the
            // bitmap to the background thread for saving.
            Rectangle bounds = form.Bounds;
            Bitmap bmp = new Bitmap(bounds.Width, bounds.Height);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // Copies from the form's screen position to the bitmap's origin.
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            }

            await Task.Run(() =>
            {
                using (bmp) bmp.Save(Path.Combine(screenshotFolder, MakeSafeFilePath(Path.GetFileName(filePath))), ImageFormat.Png);
                VerboseLog.Log("  - Saved: " + filePath.ToString(), VerboseLog.LogLevel.High);
            });
        }

        /// <summary>
        /// Deletes the files directly inside the debug folder, not subfolders. Errors are logged
        /// and never rethrown to the caller.
        /// </summary>
        public static void ClearDebugFolder()
        {
            try
            {
                string debugFolder = DebugFolderForClearing();
                VerboseLog.Log(" - Clearing Debug Folder: " + debugFolder, VerboseLog.LogLevel.High);

                // Nothing happens when the folder is unresolved or does not exist.
                if (string.IsNullOrWhiteSpace(debugFolder) || !Directory.Exists(debugFolder)) return;

                int deleted = 0, kept = 0;

                foreach (string file in Directory.GetFiles(debugFolder))
                {
                    try
                    {
                        // Keep the log we are writing right now.
                        if (VerboseLog.IsCurrentSessionFile(file))
                        {
                            VerboseLog.Log("  - Keeping (this session's log): " + file, VerboseLog.LogLevel.High);
                            kept++;
                            continue;
                        }
                        // Files that FormMain.IsDeletePathOK refuses are counted as kept and not
                        // logged.
                        if (!FormMain.IsDeletePathOK(file)) { kept++; continue; }
                        VerboseLog.Log("  - File: " + file, VerboseLog.LogLevel.High);
                        File.Delete(file); deleted++;
                    }
                    catch (IOException)
                    {
                        // A file in use or locked is kept and skipping continues with the next
                        // one. An access-denied file is also kept, but without a log line.
                        kept++;
                        VerboseLog.Log("  - Delete File Exception: " + file, VerboseLog.LogLevel.High);
                    }
                    catch (UnauthorizedAccessException) { kept++; }
                }

                DebugImagesCreated = 0;

                VerboseLog.Log($" - Debug folder cleared: {deleted} old file(s) deleted, {kept} kept.", VerboseLog.LogLevel.High);
            }
            catch (Exception ex)
            {
                VerboseLog.Log("ClearDebugFolder Exception: " + ex.Message, VerboseLog.LogLevel.High);
            }
        }

        private static string DebugFolderForClearing()
        {
            return DebugFolder;
        }
    }
}
