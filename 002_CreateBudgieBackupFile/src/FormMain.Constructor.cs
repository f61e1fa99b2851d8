using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CreateBudgieBackupFile;

public partial class FormMain
{
    private int _objectsListPaintedWidth = -1;
    private string _sPrimaryFolder = "";

    private string _sSecondaryFolder = "";
    private string appBuild = "Alpha Release";
    private int iMAX_WIZARD_PANELS = 5;
    private readonly Font _catNameFont = new("Segoe UI", 9.75f);
    private readonly Font _catBadgeFont = new("Segoe UI", 8.25f, FontStyle.Bold);
    private readonly Font _catTileFont = new("Segoe UI", 8.25f, FontStyle.Bold);
    private readonly Font _objNameFont = new("Segoe UI", 10f);
    private readonly Font _objSubFont = new("Segoe UI", 8.25f);
    private readonly Font _objSizeFont = new("Segoe UI", 9.0f);
    private readonly Font _objTileFont = new("Segoe UI", 9.75f, FontStyle.Bold);
    private readonly Font _objDriveFont = new("Segoe UI", 8.25f, FontStyle.Bold);
    private string _sLastAppliedBackupName = "";
    private Task _sizingTask = Task.CompletedTask;
    private readonly List<FileSystemWatcher> _folderWatchers = [];
    private readonly List<SimpleSizeRow> _simpleSizeRows = [];
    private Task _simpleSizeTask = Task.CompletedTask;

    public FormMain()
    {
        InitializeComponent();

        Icon = AppIcon.Icon;

        // Shrink the window height (0.9 x 1000 = 900) to suit a 14 inch screen
        Size = new Size(1411, 900);

        // The wizard's panels, in the order they are shown
        wizardPanels = [panelDisclaimer, panelBackupTargets, panelBackupSelection, panelBackupSelectionDetailed, panelExport];
        // The count follows the array, so the field's starting value of 5 has no effect.
        iMAX_WIZARD_PANELS = wizardPanels.Length;

        // The shared position and size of every wizard panel, set in code
        // rather than in the Designer
        panelDisclaimer.Location = new Point(12, 42);
        // Every other panel copies this location and size in the loop below, so this is the single
        // place to change them.
        panelDisclaimer.Size = new Size(1371, 630);

        // Let WinForms finish creating all handles before popping a modal dialog
        Application.DoEvents();

        // Offsets are relative to PARENT's Position
        foreach (var panel in wizardPanels)
        {
            // The location is relative to the form, and every panel shares the same position, so
            // only the panel shown is visible.
            panel.Location = panelDisclaimer.Location;
            panel.Size = panelDisclaimer.Size;
            // Each panel takes the form's background colour, so swapping panels does not flash a
            // different colour.
            panel.BackColor = BackColor;
        }

        // Detailed selection panel interactivity (detail link rows, group
        // handlers, No Files toggle, per-selection checkbox sync) is wired in
        // code rather than the Designer.
        WireDetailedPanelEvents();

        // Opens the wizard on the Disclaimer panel
        ShowPanel((int)WizardPanel.Disclaimer);
    }
}
