using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BudgieBackupSysTray;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class DebugScreenshot
{
    private static readonly string AppName = typeof( DebugScreenshot ).Assembly.GetName().Name;

    /// <summary>
    /// Shared by both screenshot methods and updated through Interlocked, so two captures finishing
    /// together still get distinct sequence numbers.
    /// </summary>
    private static int DebugImagesCreated = 0;

    /// <summary>
    /// Off by default. Turn on when debug screenshots are needed for testing.
    /// </summary>
    public static bool EnableDebugScreenshots = false;

    /// <summary>
    /// Where screenshots and "clear debug folder" should look - the SAME folder the VerboseLog
    /// is actually writing to this session. Falls back to VerboseLog.PreferredFolder when no
    /// log path is known.
    /// </summary>
    private static string DebugFolder
    {
        get
        {
            try
            {
                // Following the live log path keeps screenshots next to the session's log even
                // when VerboseLog has moved away from its preferred folder.
                var path = VerboseLog.LogPath;
                if ( !string.IsNullOrEmpty( path ) )
                {
                    var folder = Path.GetDirectoryName( path );
                    if ( !string.IsNullOrEmpty( folder ) )
                        return folder;
                }
            }
            catch { /* fall through to PreferredFolder */ }

            return VerboseLog.PreferredFolder;
        }
    }

    /// <summary>
    /// A folder whose existence opts out of debug screenshots.
    /// </summary>
    public static string OptOutFolder =>
        Path.Combine( DebugFolder, "debug", "no" );

    /// <summary>True when the opt-out folder exists.</summary>
    public static bool IsOptedOut()
    {
        try
        {
            return Directory.Exists( OptOutFolder );
        }
        catch
        {
            // Where the CHECK itself fails (the folder is on a dead network drive), default to
            // allowing screenshots rather than silently disabling a diagnostic feature.
            return false;
        }
    }

    /// <summary>
    /// Example.
    /// C:\Users\user\AppData\Local\Temp\Budgie Backup\BudgieBackupSysTray\20260718225150-BudgieBackupSysTray-001-CreateNewOptionsPopUp-....png
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static string MakeSafeFilePath( string path )
    {
        if ( string.IsNullOrWhiteSpace( path ) )
            return path;

        var safePath = new StringBuilder( path.Length );

        // Anything not listed below is dropped silently, for example accented letters and quotes,
        // so two different names can map to the same path.
        foreach ( var c in path )
        {
            // 1. The only letters and digits that can survive.
            if ( c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' )
                safePath.Append( c );

            // 2. Convert anything that looks like a dash into a simple one.
            // — em dash
            // – en dash
            // − MathsMinus.
            // All dashes go to dash in paths.
            else if ( c is '—' or '–' or '−' )
                safePath.Append( '-' ); // ASCII hyphen

            // 3. Convert forward slash to hyphen.
            // Causes problems in paths and files.
            else if ( c == '/' )
                safePath.Append( '-' );

            // 4. The other safe characters.
            // Keep these exactly.
            else if ( "-. :\\_()".IndexOf( c ) >= 0 )
                safePath.Append( c );
        }

        // 5. Prevent file extension and folder grossness.
        // 'file.'
        // 'folder.'
        // disallow trailing spaces
        var parts = safePath.ToString().Split( '\\' );
        // Trailing dots are trimmed from folder segments only, never the last one, so the file's
        // own name is left alone; trailing spaces are trimmed from every segment.
        for ( int i = 0; i < parts.Length; i++ )
        {
            parts[ i ] = parts[ i ].TrimEnd( ' ' );
            if ( i < parts.Length - 1 )
                parts[ i ] = parts[ i ].TrimEnd( '.' );
        }
        return string.Join( "\\", parts );
    }

    /// <summary> A debug screenshot of the frame itself, not the whole screen, so
    ///dialog boxes that are different sizes are easier to tell apart</summary>
    public static async void ScreenshotFormAndSave( Form form, string sFilename, int iDelaySeconds = 0 )
    {
        // When logging is off no screenshot is taken either, and the request itself is not logged.
        if ( VerboseLog.LoggingDisabled )
            return;

        VerboseLog.Log( "Taking a Screenshot of a form (Direct)", VerboseLog.LogLevel.High );
        VerboseLog.Log( " - Form: " + ( form?.Text ?? "(null)" ), VerboseLog.LogLevel.High );
        VerboseLog.Log( " - Filename: " + sFilename, VerboseLog.LogLevel.High );
        VerboseLog.Log( " - Delay " + iDelaySeconds.ToString(), VerboseLog.LogLevel.High );

        // The request is logged before this check so a disabled capture still leaves a record of
        // what would have been taken.
        if ( EnableDebugScreenshots == false )
            return;

        if ( iDelaySeconds > 0 )
            await Task.Delay( iDelaySeconds * 1000 );

        // Checked after the delay because the form can be closed or disposed while waiting;
        // DrawToBitmap also needs a created handle.
        if ( form == null || form.IsDisposed || !form.IsHandleCreated )
            return;

        try
        {
            var debugFolder = DebugFolder;
            Directory.CreateDirectory( debugFolder );

            // Pad to three digits keeps names sorting in capture order up to 999, for example
            // image 7 becomes "007".
            var imageId = Interlocked.Increment( ref DebugImagesCreated );
            var filePath = Path.Combine( debugFolder,
                DateTime.Now.ToString( "yyyyMMddHHmmss" ) + "-" + AppName + "-"
                + imageId.ToString().PadLeft( 3, '0' ) + "-" + Sanitise( sFilename ) + ".png" );

            // Guards against deleting anything inside a protected folder if the debug folder
            // resolves to one.
            if ( IsDeletePathOK( filePath ) && File.Exists( filePath ) )
                File.Delete( filePath );

            // Render the form itself rather than copying its screen rectangle, so other
            // windows cannot paint over the shot.
            var bmp = new Bitmap( form.Width, form.Height );
            form.DrawToBitmap( bmp, new Rectangle( 0, 0, form.Width, form.Height ) );

            // The PNG encode and file write run off the UI thread; the bitmap is disposed inside
            // the task once saved.
            await Task.Run( () =>
            {
                // The path is made safe only at save time, so the logged path can differ from the
                // file actually written.
                using ( bmp )
                    bmp.Save( Path.Combine( debugFolder, MakeSafeFilePath( Path.GetFileName( filePath ) ) ), ImageFormat.Png );

                VerboseLog.Log( "  - Saved: " + filePath, VerboseLog.LogLevel.High );
            } );
        }
        catch ( Exception ex )
        {
            VerboseLog.Log( "ScreenshotFormAndSave Exception: " + ex.Message, VerboseLog.LogLevel.High );
        }
    }

    /// <summary>A debug screenshot of the screen area the form covers, for seeing the form in context.</summary>
    public static async void ScreenshotScreenAndSave( Form form, string sFilename, int iDelaySeconds = 0 )
    {
        if ( VerboseLog.LoggingDisabled )
            return;

        VerboseLog.Log( "Taking a Screenshot of a form (Rect)", VerboseLog.LogLevel.High );
        VerboseLog.Log( " - Form: " + ( form?.Text ?? "(null)" ), VerboseLog.LogLevel.High );
        VerboseLog.Log( " - Filename: " + sFilename, VerboseLog.LogLevel.High );
        VerboseLog.Log( " - Delay " + iDelaySeconds.ToString(), VerboseLog.LogLevel.High );

        if ( EnableDebugScreenshots == false )
            return;

        if ( iDelaySeconds > 0 )
            await Task.Delay( iDelaySeconds * 1000 );

        // No handle check here, unlike the form capture, because CopyFromScreen reads the screen
        // rather than the form.
        if ( form == null || form.IsDisposed )
            return;

        try
        {
            var debugFolder = DebugFolder;
            Directory.CreateDirectory( debugFolder );

            var imageId = Interlocked.Increment( ref DebugImagesCreated );
            var filePath = Path.Combine( debugFolder,
                DateTime.Now.ToString( "yyyyMMddHHmmss" ) + "-" + AppName + "-"
                + imageId.ToString().PadLeft( 3, '0' ) + "-" + Sanitise( sFilename ) + ".png" );

            var b = form.Bounds;
            var bmp = new Bitmap( b.Width, b.Height );
            // Copies whatever is on screen in the form's bounds, so overlapping windows or an
            // off-screen form appear as they are.
            using ( var g = Graphics.FromImage( bmp ) )
                g.CopyFromScreen( b.Location, Point.Empty, b.Size );

            await Task.Run( () =>
            {
                using ( bmp )
                    bmp.Save( Path.Combine( debugFolder, MakeSafeFilePath( Path.GetFileName( filePath ) ) ), ImageFormat.Png );

                VerboseLog.Log( "  - Saved: " + filePath, VerboseLog.LogLevel.High );
            } );
        }
        catch ( Exception ex )
        {
            VerboseLog.Log( "ScreenshotScreenAndSave Exception: " + ex.Message, VerboseLog.LogLevel.High );
        }
    }

    // Clear debug folder
    public static void ClearDebugFolder()
    {
        try
        {
            // The same folder every screenshot above writes into.
            var debugFolder = DebugFolder;

            VerboseLog.Log( " - Clearing Debug Folder: " + debugFolder, VerboseLog.LogLevel.High );

            if ( !Directory.Exists( debugFolder ) )
                return;

            var deleted = 0;
            var kept = 0;
            // Every top-level file in the folder is a candidate, not just screenshots, so logs
            // written by earlier sessions are cleared too.
            foreach ( var file in Directory.GetFiles( debugFolder ) )
            {
                try
                {
                    // Keep the file VerboseLog is writing RIGHT NOW.
                    if ( VerboseLog.IsCurrentSessionFile( file ) )
                    {
                        VerboseLog.Log( "  - Keeping (this session's own file): " + file, VerboseLog.LogLevel.High );
                        kept++;
                        continue;
                    }

                    if ( IsDeletePathOK( file ) == false )
                    {
                        kept++;
                        continue;
                    }

                    VerboseLog.Log( "  - File: " + file, VerboseLog.LogLevel.High );
                    File.Delete( file );
                    deleted++;
                }
                catch ( IOException )
                {
                    kept++;
                    VerboseLog.Log( "  - Delete File Exception: " + file, VerboseLog.LogLevel.High );
                }
                catch ( UnauthorizedAccessException )
                {
                    kept++;
                }
            }

            // Restarts screenshot numbering at 001 after a clear; this is not interlocked, so a
            // capture running at the same time can reuse a number.
            DebugImagesCreated = 0;

            VerboseLog.Log( $" - Debug folder cleared: {deleted} old file(s) deleted, {kept} kept.", VerboseLog.LogLevel.High );
        }
        catch ( Exception ex )
        {
            VerboseLog.Log( "ClearDebugFolder Exception: " + ex.Message, VerboseLog.LogLevel.High );
        }
    }

    /// <summary>
    /// Strip and replace invalid characters in path from file names. Should be used on path items only we don't want to split the fullpath otherwise.
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    private static string Sanitise( string s )
    {
        // A blank caption still produces a usable name segment.
        if ( string.IsNullOrWhiteSpace( s ) )
            return "Screenshot";

        // Invalid characters become underscores here, and MakeSafeFilePath later drops the
        // underscore-free remainder it does not allow.
        foreach ( var c in Path.GetInvalidFileNameChars() )
            s = s.Replace( c, '_' );

        return s.Trim();
    }

    ///<summary>Normalise and check the path against a protected list before deleting.</summary>
    private static bool IsDeletePathOK( string sPath )
    {
        VerboseLog.Log( "  - IsDeletePathOK: " + sPath, VerboseLog.LogLevel.High );

        if ( string.IsNullOrWhiteSpace( sPath ) )
            return false;

        string abs;
        try
        {
            // Both separator kinds are trimmed so C:\Temp\ and C:\Temp compare equal against the
            // protected list.
            abs = Path.GetFullPath( sPath ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );

            // On the rare chance the incoming string is a file (or names one that does not
            // exist), judge its containing folder instead.
            if ( File.Exists( abs ) || ( !Directory.Exists( abs ) && Path.HasExtension( abs ) ) )
                abs = Path.GetDirectoryName( abs )?.TrimEnd( '\\' ) ?? abs;
        }
        catch ( Exception ex )
        {
            VerboseLog.Log( "IsDeletePathOK Exception." + Environment.NewLine + "Error details:" + Environment.NewLine + ex.Message, VerboseLog.LogLevel.High );
            return false;
        }

        var protectedSet = new List<string>();

        // Drive roots are protected, so a path that resolves to C:\ is refused.
        try { foreach ( var d in DriveInfo.GetDrives() ) protectedSet.Add( d.Name.TrimEnd( '\\' ) ); } catch { /* Literally ignore these */ }

        foreach ( var sf in Enum.GetValues<Environment.SpecialFolder>() )
        {
            try { var p = Environment.GetFolderPath( sf ); if ( !string.IsNullOrEmpty( p ) ) protectedSet.Add( p.TrimEnd( '\\' ) ); } catch { /* Literally ignore these */ }
        }

        foreach ( var v in new[] { "SystemRoot", "windir", "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432", "ProgramData", "USERPROFILE", "ALLUSERSPROFILE", "APPDATA", "LOCALAPPDATA", "PUBLIC", "TEMP", "TMP" } )
        {
            var p = Environment.GetEnvironmentVariable( v );
            if ( !string.IsNullOrEmpty( p ) )
                protectedSet.Add( p.TrimEnd( '\\' ) );
        }

        // Parent of the profile, so "I pointed it at C:\Users" is refused, not allowed.
        var up = Environment.GetEnvironmentVariable( "USERPROFILE" );
        if ( !string.IsNullOrEmpty( up ) )
        {
            var parent = Path.GetDirectoryName( up )?.TrimEnd( '\\' );
            if ( !string.IsNullOrEmpty( parent ) )
                protectedSet.Add( parent );
        }

        var comp = StringComparer.OrdinalIgnoreCase;
        foreach ( var p in protectedSet.Where( p => !string.IsNullOrEmpty( p ) ).Distinct( comp ) )
        {
            if ( comp.Equals( abs, p ) )
            {
                VerboseLog.Log( "  - Refused: is a protected folder (" + p + ")", VerboseLog.LogLevel.High );
                return false;
            }
            // Refuses any folder that is an ancestor of a protected one, for example C:\Users when
            // the profile is C:\Users\name; a folder inside a protected one is still allowed.
            if ( p.StartsWith( abs + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase ) )
            {
                VerboseLog.Log( "  - Refused: contains a protected folder (" + p + ")", VerboseLog.LogLevel.High );
                return false;
            }
        }

        VerboseLog.Log( "  - This is OK to Delete", VerboseLog.LogLevel.High );
        return true;
    }
}
