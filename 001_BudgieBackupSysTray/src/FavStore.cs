using System.IO;
using System.Text.Json;

namespace BudgieBackupSysTray;

/// <summary>
/// The saved favourite folders and files, each kind one JSON list in the user's own registry
/// (HKCU ...\Fav Folders\List and ...\Fav Files\List, beside the folder counts). The tray and
/// CreateBudgieBackupFile both read this one store.
/// </summary>
internal static class FavStore
{
    private const string FoldersKey = @"Software\Braroren.com\Budgie Backup\Fav Folders";
    private const string FilesKey = @"Software\Braroren.com\Budgie Backup\Fav Files";
    private const string ValueName = "List";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static string SubKey(FavKind kind) => kind == FavKind.Files ? FilesKey : FoldersKey;

    /// <summary>Every saved favourite of one kind, in saved order. Never throws.</summary>
    internal static List<FavFolder> LoadAll(FavKind kind)
    {
        try
        {
            using var key = RegistryRoot.HKCU.OpenSubKey(SubKey(kind));
            var json = key?.GetValue(ValueName) as string;
            if (string.IsNullOrWhiteSpace(json)) return new List<FavFolder>();
            var list = JsonSerializer.Deserialize<List<FavFolder>>(json, JsonOptions) ?? new List<FavFolder>();
            list.RemoveAll(f => f == null || string.IsNullOrWhiteSpace(f.Path));
            foreach (var f in list) f.Note ??= "";
            return list;
        }
        catch (Exception ex)
        {
            VerboseLog.Log("FavStore: could not read the saved fav " + kind.ToString().ToLowerInvariant() + " (" +
                           ex.GetType().Name + ": " + ex.Message + ").", VerboseLog.LogLevel.Medium);
            return new List<FavFolder>();
        }
    }

    /// <summary>Replaces the whole saved list of one kind. Never throws.</summary>
    internal static bool SaveAll(FavKind kind, List<FavFolder> items)
    {
        try
        {
            var json = JsonSerializer.Serialize(items ?? new List<FavFolder>(), JsonOptions);
            using var key = RegistryRoot.HKCU.CreateSubKey(SubKey(kind));
            if (key == null) return false;
            key.SetValue(ValueName, json, Microsoft.Win32.RegistryValueKind.String);
            return true;
        }
        catch (Exception ex)
        {
            VerboseLog.Log("FavStore: could not save the fav " + kind.ToString().ToLowerInvariant() + " (" +
                           ex.GetType().Name + ": " + ex.Message + ").", VerboseLog.LogLevel.Medium);
            return false;
        }
    }

    /// <summary>Saves a new favourite at the end of its list, unless that path is already saved.</summary>
    internal static FavAddResult AddIfNew(FavKind kind, string path, string note)
    {
        path = (path ?? "").Trim();
        if (path.Length == 0 || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return FavAddResult.Invalid;

        var all = LoadAll(kind);
        if (ContainsPath(all, path)) return FavAddResult.AlreadySaved;

        all.Add(new FavFolder { Path = path, Note = (note ?? "").Trim() });
        return SaveAll(kind, all) ? FavAddResult.Added : FavAddResult.SaveFailed;
    }

    /// <summary>True when the list holds this path, ignoring case and a trailing slash.</summary>
    internal static bool ContainsPath(List<FavFolder> items, string path)
    {
        static string Norm(string p) => (p ?? "").Trim().TrimEnd('\\', '/');
        return items.Any(f => string.Equals(Norm(f.Path), Norm(path), StringComparison.OrdinalIgnoreCase));
    }
}
