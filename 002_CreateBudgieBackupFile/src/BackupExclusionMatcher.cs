using System.Text.RegularExpressions;

namespace CreateBudgieBackupFile;

/// <summary>
/// Applies exclusion rules to paths: a folder path excludes the folder and everything inside it,
/// a file path excludes that one file, a name pattern (* and ?) is matched against the bare file
/// or folder name. Paths compare without regard to case, \ and / alike; environment tokens are
/// expanded on the PC that compiles the rules.
/// </summary>
public static class BackupExclusionMatcher
{
    /// <summary>The enabled rules of one or more lists (null lists and entries are skipped).</summary>
    public static Compiled Compile(params IEnumerable<BackupExclusion>[] lists)
    {
        var compiled = new Compiled();
        foreach (var list in lists ?? Array.Empty<IEnumerable<BackupExclusion>>())
        {
            if (list == null) continue;
            foreach (var rule in list)
            {
                if (rule == null || !rule.Enabled || string.IsNullOrWhiteSpace(rule.Value)) continue;
                string value = rule.Value.Trim();
                switch (rule.KindEnum)
                {
                    case BackupExclusionKind.FolderPath:
                        compiled.Folders.Add(Normalise(Environment.ExpandEnvironmentVariables(value)));
                        break;
                    case BackupExclusionKind.FilePath:
                        compiled.Files.Add(Normalise(Environment.ExpandEnvironmentVariables(value)));
                        break;
                    default:
                        compiled.Names.Add(new Regex("^" + Regex.Escape(value).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline));
                        break;
                }
            }
        }
        return compiled;
    }

    private static string Normalise(string path) => path.Replace('/', '\\').TrimEnd('\\');

    public sealed class Compiled
    {
        internal readonly List<string> Folders = new();
        internal readonly HashSet<string> Files = new(StringComparer.OrdinalIgnoreCase);
        internal readonly List<Regex> Names = new();

        public bool IsEmpty => Folders.Count == 0 && Files.Count == 0 && Names.Count == 0;

        public bool IsExcluded(string path, bool isDir)
        {
            if (IsEmpty || string.IsNullOrEmpty(path)) return false;
            string p = Normalise(path);
            if (!isDir && Files.Contains(p)) return true;
            foreach (string folder in Folders)
            {
                if (p.Equals(folder, StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            string name = p.Substring(p.LastIndexOf('\\') + 1);
            return name.Length > 0 && Names.Any(r => r.IsMatch(name));
        }
    }
}
