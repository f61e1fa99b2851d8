using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace BudgieBackupSysTray;

/// <summary>
/// Resolves and clears the DEBUG log folder for each of the five Budgie Backup applications:
/// BudgieBackupSysTray, RunBudgieBackupFile, CreateBudgieBackupFile, BudgieBackupUpdater and BudgieBackupSync.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class DebugFolders
{
    private const string RegistryKeyPath = "Software\\Braroren.com\\Budgie Backup";

    /// <summary>HKCU value that points at an application's own .exe → that application's name.</summary>
    private static readonly (string ValueName, string AppName)[] AppValues =
    {
        ( "CreateBudgieBackupFilePath", "CreateBudgieBackupFile" ),
        ( "RunBudgieBackupFilePath",    "RunBudgieBackupFile" ),
        ( "BudgieBackupSysTrayPath",    "BudgieBackupSysTray" ),
        ( "BudgieBackupUpdaterPath",    "BudgieBackupUpdater" ),
        ( "BudgieBackupSyncPath",       "BudgieBackupSync" ),
    };

    /// <summary>
    /// Older application names. Older logs can still be living in a Debug folder
    /// derived from any of the sources listed below, so the match has to include these
    /// too - otherwise "Clear all log folders" orphans every file written before the
    /// rename.
    /// </summary>
    private static readonly string[] LegacyAppNames = { "CreateBudgieBackup", "RunBudgieBackup" };

    /// <summary>
    /// Resolves all the places debug-logs may be found.
    ///
    /// 1. The local user's %TEMP% folder (Budgie Backup\&lt;AppName&gt;\)
    /// 2. The local user's %LOCALAPPDATA% folder (Budgie Backup\debug\&lt;AppName&gt;\)
    /// 3. The folders recorded in HKCU\Software\Braroren.com\Budgie Backup
    ///    (CreateBudgieBackupFilePath, RunBudgieBackupFilePath, BudgieBackupSysTrayPath,
    ///     BudgieBackupUpdaterPath, BudgieBackupSyncPath)
    ///    (folder of the .exe + \Debug\&lt;AppName&gt;\)
    ///
    /// NOTE. These values may not be set.
    ///
    /// </summary>
    public static IReadOnlyList<DebugAppFolder> Resolve()
    {
        var found = new List<DebugAppFolder>();
        // Case-insensitive because Windows paths are; the same folder reached from two sources is
        // listed once, under the first source that found it, so TEMP wins over LOCALAPPDATA and
        // both win over registry folders.
        var seen = new HashSet<string>( StringComparer.OrdinalIgnoreCase );

        // 1. %TEMP%.
        try
        {
            var temp = Path.GetTempPath();
            if ( !string.IsNullOrEmpty( temp ) )
            {
                // Current names first, then retired names, so a folder shared by both is labelled
                // with the current application name.
                foreach ( var (_, app) in AppValues )
                    Add( app, Path.Combine( temp, "Budgie Backup", app ), "%TEMP%", found, seen );

                foreach ( var app in LegacyAppNames )
                    Add( app, Path.Combine( temp, "Budgie Backup", app ), "%TEMP% (retired app)", found, seen );
            }
        }
        catch ( Exception ex ) { VerboseLog.Error( "DebugFolders.Resolve(TEMP)", ex ); }

        // 2. %LOCALAPPDATA% - a fallback location.
        try
        {
            var local = Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData );
            if ( !string.IsNullOrEmpty( local ) )
            {
                foreach ( var (_, app) in AppValues )
                    Add( app, Path.Combine( local, "Budgie Backup", "debug", app ), "%LOCALAPPDATA% fallback", found, seen );

                foreach ( var app in LegacyAppNames )
                    Add( app, Path.Combine( local, "Budgie Backup", "debug", app ), "%LOCALAPPDATA% fallback (retired app)", found, seen );
            }
        }
        catch ( Exception ex ) { VerboseLog.Error( "DebugFolders.Resolve(LOCALAPPDATA)", ex ); }

        // 3. Folders recorded in the registry. Only ever used to PICK the folder, never
        //    to pick which files inside it get deleted. A value pointing somewhere weird
        //    therefore cannot delete anything the shared filename patterns would not find.
        foreach ( var (valueName, app) in AppValues )
        {
            // A missing key, missing value or non-string value all come back null and are skipped
            // here, so an install with no registry entries still resolves the TEMP and
            // LOCALAPPDATA folders.
            var raw = ReadHkcuString( RegistryKeyPath, valueName );
            if ( string.IsNullOrWhiteSpace( raw ) )
            {
                VerboseLog.Write( "DebugFolders: HKCU value " + valueName + " is absent or empty." );
                continue;
            }

            try
            {
                // The value names the .exe, possibly quoted and with environment variables, for
                // example "%ProgramFiles%\App\Run.exe" becomes C:\Program Files\App\Run.exe before
                // its folder is taken.
                var exePath = Environment.ExpandEnvironmentVariables( raw.Trim().Trim( '"' ) );
                // A bare file name with no folder gives an empty directory and is skipped rather
                // than resolving against the working directory.
                var installDir = Path.GetDirectoryName( exePath );
                if ( string.IsNullOrWhiteSpace( installDir ) )
                {
                    VerboseLog.Write( "DebugFolders: could not take a folder from '" + exePath + "'." );
                    continue;
                }

                Add( app, Path.Combine( installDir, "Debug", app ),
                    "legacy install folder (HKCU\\" + RegistryKeyPath + "\\" + valueName + ")", found, seen );

                // An install folder that predates the rename can still be holding debug logs
                // under the old name, even though it is the CURRENT folder recorded for a
                // CURRENT application name.
                foreach ( var old in LegacyAppNames )
                    Add( old, Path.Combine( installDir, "Debug", old ),
                        "legacy install folder (pre-rename app name)", found, seen );
            }
            catch ( Exception ex ) { VerboseLog.Error( "DebugFolders.Resolve(" + valueName + ")", ex ); }
        }

        // The listing always runs, so a MISSING entry shows a folder that was resolved but never
        // created.
        VerboseLog.Write( $"DebugFolders: resolved {found.Count} folder(s)." );
        foreach ( var f in found )
            VerboseLog.Log( $"  - {f.AppName,-22} {( f.Exists ? "exists " : "MISSING" )} {f.Folder}   [{f.Source}]", VerboseLog.LogLevel.High );

        return found;
    }

    /// <summary>Every plausible debug-log file inside one application's folder.</summary>
    public static IEnumerable<string> MatchingFiles(DebugAppFolder folder)
    {
        // A folder that does not exist yields an empty sequence rather than throwing, so Preview
        // and ClearAll can be given every resolved folder.
        if ( !folder.Exists )
            return Array.Empty<string>();

        var set = new List<string>();
        // Top level only; subfolders are never searched, so nothing below the Debug\<AppName>
        // folder is touched.
        foreach ( var pattern in new[] { folder.LogPattern, folder.DialogPattern, folder.EventLogPattern, folder.PngPattern } )
        {
            try
            {
                // A failing pattern is logged and the remaining patterns still run, so one bad
                // pattern does not hide the other files.
                set.AddRange( Directory.GetFiles( folder.Folder, pattern, SearchOption.TopDirectoryOnly ) );
            }
            catch ( Exception ex ) { VerboseLog.Error( $"DebugFolders.MatchingFiles({folder.Folder}, {pattern})", ex ); }
        }

        // De-dupe (a single file can satisfy more than one pattern) and sort by name.
        return new HashSet<string>( set, StringComparer.OrdinalIgnoreCase )
            .OrderBy( f => f, StringComparer.OrdinalIgnoreCase );
    }

    /// <summary>
    /// "Is this file the one VerboseLog is writing to right now?"
    /// </summary>
    public static bool IsCurrentSessionLog( string file )
        => VerboseLog.IsCurrentSessionFile( file );

    /// <summary>What "Clear all log folders" would delete, as a file count and total size.
    /// We'll use the totals for the warning messages.
    /// </summary>
    public static (int files, long bytes) Preview( IEnumerable<DebugAppFolder> folders )
    {
        int files = 0;
        long bytes = 0;
        foreach ( var folder in folders )
        {
            foreach ( var file in MatchingFiles( folder ) )
            {
                // Skipped here exactly as ClearAll skips it, so the preview count matches what a
                // clear would try to delete.
                if ( IsCurrentSessionLog( file ) )
                    continue;

                files++;

                try
                {
                    // A file that vanishes or cannot be read still counts as one file but adds
                    // zero bytes, so the byte total can be lower than the space actually freed.
                    bytes += new FileInfo( file ).Length;
                }
                catch
                {
                    // can't see the file - it is counted in the file total above and will be
                    // reported by ClearAll() if it still cannot be deleted.
                }
            }
        }
        return ( files, bytes );
    }

    public static ClearResult ClearAll( IEnumerable<DebugAppFolder> folders )
    {
        var result = new ClearResult();

        VerboseLog.Log( new string( '=', 200 ), VerboseLog.LogLevel.Divider );
        VerboseLog.Write( "Clear all log folders: starting." );

        foreach ( var folder in folders )
        {
            if ( !folder.Exists )
            {
                result.Notes.Add( folder.AppName + ": folder not present - " + folder.Folder );
                continue;
            }

            // Deleted is cumulative across folders; the difference from this snapshot gives the
            // per-folder count logged below.
            int beforeDeleted = result.Deleted;
            foreach ( var file in MatchingFiles( folder ) )
            {
                // The log this session is writing is always kept.
                if ( IsCurrentSessionLog( file ) )
                {
                    result.Skipped++;
                    result.Notes.Add( folder.AppName + ": kept the log this session is writing - " + Path.GetFileName( file ) );
                    VerboseLog.Write( "  SKIP (live session log): " + file );
                    continue;
                }

                long size = 0;
                // Size is read before the delete because it cannot be read afterwards; if the read
                // fails the file still counts as deleted with zero bytes freed.
                try { size = new FileInfo( file ).Length; } catch { /* still try the delete */ }

                try
                {
                    File.Delete( file );

                    result.Deleted++;
                    result.BytesFreed += size;
                    VerboseLog.Log( "  deleted: " + file, VerboseLog.LogLevel.High );
                }
                catch ( IOException ioEx )
                {
                    // In use by whichever app wrote it and is still open. Leaving it alone is
                    // the correct outcome, not an error worth calling out as one.
                    result.Skipped++;
                    result.Notes.Add( folder.AppName + ": in use, left alone - " + Path.GetFileName( file ) );
                    VerboseLog.Write( "  SKIP (in use): " + file + " - " + ioEx.Message );
                }
                catch ( UnauthorizedAccessException uaEx )
                {
                    // Counted as a failure, not a skip, unlike an in-use file, so the summary
                    // separates permission problems from files that are only busy.
                    result.Failed++;
                    result.Notes.Add( folder.AppName + ": access denied - " + Path.GetFileName( file ) );
                    VerboseLog.Write( "  FAILED (access denied): " + file + " - " + uaEx.Message );
                }
                catch ( Exception ex )
                {
                    result.Failed++;
                    result.Notes.Add( folder.AppName + ": " + ex.GetType().Name + " - " + Path.GetFileName( file ) );
                    VerboseLog.Error( "ClearAll(" + file + ")", ex );
                }
            }

            VerboseLog.Write( $"  {folder.AppName}: {result.Deleted - beforeDeleted} file(s) deleted from {folder.Folder}" );
        }

        // Skipped covers both the live session log and in-use files; Failed covers everything else
        // that threw.
        VerboseLog.Write( $"Clear all log folders: {result.Deleted} deleted, {result.Skipped} skipped, {result.Failed} failed, {FormatBytes( result.BytesFreed )} freed." );
        return result;
    }

    /// <summary>A plain byte count, for the confirm dialog. No localisation concerns here - these are file sizes.</summary>
    public static string FormatBytes( long bytes )
    {
        // Binary units: 1536 bytes gives "1.5 KB" and 5,242,880 gives "5 MB"; below 1024 the raw
        // count is shown.
        if ( bytes < 1024L )
            return $"{bytes} bytes";

        if ( bytes < 1024L * 1024L )
            return $"{bytes / 1024.0:0.#} KB";

        return $"{bytes / (1024.0 * 1024.0):0.##} MB";
    }

    /// <summary>Null when the key or value is absent.</summary>
    private static string ReadHkcuString( string subKey, string valueName )
    {
        try
        {
            // A missing subkey gives a null key, so the null-conditional returns null instead of
            // throwing.
            using ( RegistryKey key = RegistryRoot.HKCU.OpenSubKey( subKey ) )
                return key?.GetValue( valueName ) as string;
        }
        catch ( Exception ex )
        {
            VerboseLog.Error( $"DebugFolders.ReadHkcuString({subKey}, {valueName})", ex );
            return null;
        }
    }

    private static void Add( string appName, string folder, string source,
                             List<DebugAppFolder> found, HashSet<string> seen )
    {
        // Blank folders are dropped before GetFullPath, which would otherwise throw on them.
        if ( string.IsNullOrWhiteSpace( folder ) )
            return;

        string normalised;
        try
        {
            // Normalise so two spellings of the same folder (trailing backslash, different
            // case) are not reported twice.
            normalised = Path.GetFullPath( folder ).TrimEnd( Path.DirectorySeparatorChar );
        }
        catch ( Exception ex )
        {
            VerboseLog.Error( "DebugFolders.Add(" + folder + ")", ex );
            return;
        }

        // HashSet.Add returns false for a duplicate, so the first source to reach a folder keeps
        // it.
        if ( !seen.Add( normalised ) )
            return;

        // Folder stores the normalised spelling, so later file matching and logging use the same
        // path that was de-duplicated.
        found.Add( new DebugAppFolder
        {
            AppName = appName,
            Folder = normalised,
            Source = source,
        } );
    }
}

/// <summary>One application's resolved debug-log folder and the file patterns its logs are written under.</summary>
internal sealed class DebugAppFolder
{
    public string AppName { get; init; } = "";
    public string Folder { get; init; } = "";
    public string Source { get; init; } = "";
    public bool Exists => Directory.Exists( Folder );
    public string LogPattern => AppName + "-Debug-Log-*.txt";
    public string DialogPattern => AppName + "-Debug-Dialogs-*.txt";
    public string EventLogPattern => AppName + "-Debug-EventLogs-*.txt";
    public string PngPattern => "*-" + AppName + "-*.png";
}

/// <summary>What "Clear all log folders" did.</summary>
internal sealed class ClearResult
{
    public List<string> Notes { get; } = new();
    public int Deleted;
    public int Skipped;
    public int Failed;
    public long BytesFreed;
}
