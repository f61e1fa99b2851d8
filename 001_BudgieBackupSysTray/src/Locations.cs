using System.Collections.Generic;
using System.IO;

namespace BudgieBackupSysTray
{
    /// <summary>
    /// Answers "where is file X?" for the few things the tray app needs but cannot get a stored
    /// program path for from the registry: the user guide, the training video and the debug folder.
    /// <para>
    /// Documents are looked up in the install folder (<see cref="AppPaths.InstallFolder"/>), first in its
    /// <c>Documentation</c> sub-folder and then at its root. If this executable runs from a different folder
    /// (the dev/test copy), the same two places are then tried beside the .exe.
    /// </para>
    /// </summary>
    internal static class Locations
    {
        /// <summary>
        /// The first existing document named <paramref name="fileName"/>, or <c>null</c> if none of the
        /// candidate folders has one.
        /// </summary>
        public static string? FindDocument(string fileName)
        {
            // Candidates are tried in the order DocumentCandidates yields them, so an install copy
            // always wins over one beside the running .exe. The enumeration stops at the first hit
            // and never builds the later paths.
            foreach (var full in DocumentCandidates(fileName))
            {
                if (File.Exists(full)) return full;
            }
            return null;
        }

        /// <summary>
        /// Every place <paramref name="fileName"/> might be, best match first: the install folder's
        /// <c>Documentation</c> sub-folder, the install folder itself, and then the same two under
        /// <c>AppContext.BaseDirectory</c> when that is a different folder.
        /// </summary>
        public static IEnumerable<string> DocumentCandidates(string fileName)
        {
            string install = AppPaths.InstallFolder;
            // BaseDirectory ends in a separator, and it is trimmed so the comparison below can
            // match an install folder stored without one.
            string here = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

            yield return Path.Combine(install, "Documentation", fileName);
            yield return Path.Combine(install, fileName);

            // A copy run straight from the install folder would otherwise yield each path twice,
            // so the second pair is skipped in that case.
            if (!string.Equals(install, here, StringComparison.OrdinalIgnoreCase))
            {
                yield return Path.Combine(here, "Documentation", fileName);
                yield return Path.Combine(here, fileName);
            }
        }

        /// <summary>
        /// The training video, which lives at the root of the given install folder
        /// (<c>intro.mp4</c>), not in <c>Documentation\</c>.
        /// </summary>
        public static string IntroVideoPathFor(string installFolder)
        {
            // No existence check is made here, so the path is returned even when the video is
            // absent. The caller must test it before opening it.
            return Path.Combine(installFolder, "intro.mp4");
        }

        /// <summary>The training video, wherever the resolved install keeps it.</summary>
        public static string IntroVideoPath => IntroVideoPathFor(AppPaths.InstallFolder);

        /// <summary>
        /// The DEBUG FOLDER: <c>Budgie Backup</c> under the current user's temp folder.
        /// </summary>
        public static string DebugRoot => Path.Combine(Path.GetTempPath(), "Budgie Backup");

        /// <summary>The DEBUG sub-folder <c>sub</c> (e.g. <c>"Screenshots"</c>), under <see cref="DebugRoot"/>.</summary>
        public static string DebugFolderFor(string subFolder) => Path.Combine(DebugRoot, subFolder);
    }
}
