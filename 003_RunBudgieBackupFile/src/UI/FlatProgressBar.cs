namespace RunBudgieBackupFile.UI;

using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// A progress bar that does not use the visual style: the classic ProgressBar
/// defeats the OnPaint overrides and draws the standard theme-gradient block
/// (dark blue in Classic mode). Strip all theme parts once the handle exists -
/// after that the manual paint is drawn as-is.
/// </summary>
internal sealed class FlatProgressBar : ProgressBar
{
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hWnd, string? subAppName, string? subIdList);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Empty strings, not nulls, strip every theme part. This runs on each handle creation
        // because a recreated handle comes back themed. Without uxtheme.dll the bar keeps its
        // themed look.
        try { SetWindowTheme(Handle, "", ""); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
}
