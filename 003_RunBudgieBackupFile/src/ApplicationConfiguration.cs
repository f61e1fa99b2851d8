/*
 * Sets process-wide WinForms options: visual styles on, GDI-based text rendering by default, and
 * DPI-unaware scaling.
 */
namespace RunBudgieBackupFile;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.DpiUnaware);
    }
}
