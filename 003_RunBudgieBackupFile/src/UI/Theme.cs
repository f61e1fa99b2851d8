/*
 * Holds the shared palette and font set as static values, built once when the class is first used.
 * Controls read them directly. ProgressRing takes its track colour and percentage font family from
 * here, and SpeedChart takes its plot, grid, label and series colours. Colours are parsed from
 * HTML hex strings through Hex. The two series fill colours layer an alpha value over their base
 * colour so filled areas stay see-through.
 */
using System.Drawing;

namespace RunBudgieBackupFile.UI;

/// <summary>The app's colours and fonts in one place, so every surface uses the same values.</summary>
internal static class Theme
{
    /// <summary>
    /// ColorTranslator.FromHtml parses the #RRGGBB form used below. If any string here failed to
    /// parse, the whole static class would fail to initialise.
    /// </summary>
    private static Color Hex(string h) => ColorTranslator.FromHtml(h);

    public static readonly Color FormBack = Hex("#F0F0F0");
    public static readonly Color TabBody = Color.White;
    public static readonly Color Strip = Hex("#FAFAFA");
    public static readonly Color StatusStrip = Hex("#EAEAEA");
    public static readonly Color LogBack = Hex("#FCFCFC");
    public static readonly Color PlotBack = Hex("#FBFBFB");
    public static readonly Color RowRunning = Hex("#F4FBF5");

    public static readonly Color Text = Hex("#1A1A1A");
    public static readonly Color Caption = Hex("#444444");
    public static readonly Color Muted = Hex("#5C5C5C");
    public static readonly Color Faint = Hex("#8A8A8A");
    public static readonly Color LogText = Hex("#222222");
    public static readonly Color StatValue = Hex("#111111");
    public static readonly Color GroupHeading = Hex("#333333");

    public static readonly Color Green = Hex("#2BA13C");
    public static readonly Color GreenPaused = Hex("#8FC894");
    public static readonly Color GreenDark = Hex("#1A7F37");
    public static readonly Color GreenFill = Hex("#DFF2E0");
    public static readonly Color GreenPill = Hex("#EAF6EC");
    public static readonly Color Blue = Hex("#1B8FC6");
    public static readonly Color BlueDark = Hex("#0B5CAD");
    public static readonly Color BluePill = Hex("#E7F1FB");
    public static readonly Color Error = Hex("#B42318");
    public static readonly Color ErrorPill = Hex("#FDECEB");
    public static readonly Color Warning = Hex("#C46B1C");
    public static readonly Color WarnPill = Hex("#FDF3E7");
    public static readonly Color WarnEdge = Hex("#F0D9B8");
    public static readonly Color WarnHeading = Hex("#8A4B00");
    public static readonly Color WarnLabel = Hex("#B26A00");
    public static readonly Color Grey = Hex("#9A9A9A");

    /// <summary>
    /// SeriesRead uses the same hex string as Green, so the read line matches the app's green
    /// accents.
    /// </summary>
    public static readonly Color SeriesRead = Hex("#2BA13C");
    /// <summary>
    /// The read fill uses alpha 45 of 255 (about 18% opacity). SeriesWriteFill uses 80 (about 31%)
    /// and is what SpeedChart paints under the write line.
    /// </summary>
    public static readonly Color SeriesReadFill = Color.FromArgb(45, Hex("#2BA13C"));
    public static readonly Color SeriesWrite = Hex("#D32F2F");
    public static readonly Color SeriesWriteFill = Color.FromArgb(80, Hex("#D32F2F"));

    public static readonly Color BorderPanel = Hex("#CFCFCF");
    public static readonly Color BorderDivider = Hex("#DCDCDC");
    public static readonly Color BorderLight = Hex("#E6E6E6");
    public static readonly Color GridLine = Hex("#EDEDED");
    public static readonly Color RingTrack = Hex("#DCDCDC");
    public static readonly Color WaitPill = Hex("#F2F2F2");

    /// <summary>
    /// Each font is created once and shared by every caller. Disposing one would break it for every
    /// other surface that uses it.
    /// </summary>
    public static Font Headline { get; } = new("Segoe UI", 11.25f);
    public static Font HeadlineBold { get; } = new("Segoe UI", 11.25f, FontStyle.Bold);
    public static Font Body { get; } = new("Segoe UI", 9f);
    public static Font BodyBold { get; } = new("Segoe UI", 9f, FontStyle.Bold);
    public static Font Secondary { get; } = new("Segoe UI", 8.25f);
    public static Font SecondaryBold { get; } = new("Segoe UI", 8.25f, FontStyle.Bold);
    /// <summary>
    /// ProgressRing reads only this font's family and builds its own size from the control width,
    /// so the 15 pt size here does not reach the ring.
    /// </summary>
    public static Font RingPercent { get; } = new("Segoe UI", 15f);
    public static Font Pill { get; } = new("Segoe UI", 8f);
    public static Font Log { get; } = new("Consolas", 8.25f);  // the one monospace face, so log columns line up
    public static Font GaugeValue { get; } = new("Segoe UI", 15f, FontStyle.Bold);
    public static Font GaugeValueSmall { get; } = new("Segoe UI", 11.5f, FontStyle.Bold);
    public static Font GaugeCaption { get; } = new("Segoe UI", 7.5f, FontStyle.Bold);
}
