namespace BudgieBackupSysTray;

/// <summary>
/// The tray's icon, loaded from the embedded resource "AppIcon.ico", falling back to
/// the generic application icon if the resource is missing.
/// </summary>
internal static class AppIcon
{
    /// <summary>
    /// The icon is loaded lazily, once, and then reused. Callers should not dispose it, because the
    /// same instance is handed out every time.
    /// </summary>
    private static System.Drawing.Icon? _icon;

    /// <summary>
    /// This lazy initialisation is not locked. A race could at worst load the icon twice.
    /// </summary>
    public static System.Drawing.Icon Icon => _icon ??= Load();

    private static System.Drawing.Icon Load()
    {
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // The resource name is the default namespace plus the file name. Renaming the
            // namespace or moving the icon file breaks the lookup and falls back silently.
            using var stream = asm.GetManifestResourceStream("BudgieBackupSysTray.AppIcon.ico");
            return stream is not null ? new System.Drawing.Icon(stream) : System.Drawing.SystemIcons.Application;
        }
        catch
        {
            // A corrupt icon stream lands here too, so the tray always has some icon.
            return System.Drawing.SystemIcons.Application;
        }
    }
}
