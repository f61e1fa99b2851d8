using System;
using System.IO;

namespace BudgieBackupSysTray.PhoneUpload
{
    /// <summary>
    /// Writes one uploaded body into the destination folder. A file of the same name and size is
    /// taken as already received; a same-named file of another size keeps its place and the new
    /// one gets " (2)", " (3)"... The body goes to a ".partial" file first and is renamed only
    /// once every byte has arrived, so a dropped connection never leaves a short file behind.
    /// </summary>
    internal static class UploadFileWriter
    {
        private const string PartialSuffix = ".partial";

        public static bool IsAlreadyReceived(string destDir, string sanitizedName, long size)
        {
            try
            {
                var fi = new FileInfo(Path.Combine(destDir, sanitizedName));
                return fi.Exists && fi.Length == size;
            }
            catch { return false; }
        }

        public static UploadOutcome WriteBody(Stream stream, long contentLength, string destDir, string sanitizedName,
            out string savedAs, out string error, Action<long, long>? progress)
        {
            savedAs = "";
            error = "";
            byte[] buffer = new byte[256 * 1024];

            if (IsAlreadyReceived(destDir, sanitizedName, contentLength))
            {
                // The body is still read to the end, so the phone gets its answer rather than a reset.
                long left = contentLength;
                while (left > 0)
                {
                    int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (read <= 0) break;
                    left -= read;
                }
                savedAs = sanitizedName;
                return UploadOutcome.AlreadyReceived;
            }

            string target = FreeName(destDir, sanitizedName);
            savedAs = Path.GetFileName(target);
            string partial = target + PartialSuffix;
            try
            {
                long done = 0;
                using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    while (done < contentLength)
                    {
                        int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, contentLength - done));
                        if (read <= 0) break;
                        file.Write(buffer, 0, read);
                        done += read;
                        progress?.Invoke(done, contentLength);
                    }
                }
                if (done < contentLength)
                {
                    File.Delete(partial);
                    error = $"the connection closed after {done:N0} of {contentLength:N0} bytes";
                    return UploadOutcome.Error;
                }
                File.Move(partial, target);
                return UploadOutcome.Written;
            }
            catch (Exception ex)
            {
                try { File.Delete(partial); } catch { }
                error = ex.Message;
                return UploadOutcome.Error;
            }
        }

        private static string FreeName(string destDir, string name)
        {
            string path = Path.Combine(destDir, name);
            string stem = Path.GetFileNameWithoutExtension(name);
            string ext = Path.GetExtension(name);
            for (int n = 2; File.Exists(path) || File.Exists(path + PartialSuffix); n++)
                path = Path.Combine(destDir, $"{stem} ({n}){ext}");
            return path;
        }
    }
}
