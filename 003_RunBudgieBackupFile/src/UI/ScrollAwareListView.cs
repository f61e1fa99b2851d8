using System;
using System.Windows.Forms;

namespace RunBudgieBackupFile.UI;

/// <summary>A ListView that reports when it is scrolled by the scrollbar (WM_VSCROLL) or the mouse wheel
/// (WM_MOUSEWHEEL), so the view can react to the user scrolling it themselves.</summary>
internal sealed class ScrollAwareListView : ListView
{
    private const int WM_VSCROLL = 0x0115;
    private const int WM_MOUSEWHEEL = 0x020A;

    /// <summary>Raised when the view is scrolled — the wheel, a drag of the scrollbar thumb, or an arrow click.</summary>
    public event EventHandler? UserScrolled;

    protected override void WndProc(ref Message m)
    {
        // The base scrolls first, so UserScrolled handlers see the new scroll position.
        base.WndProc(ref m);
        // Only vertical scrolling is reported; horizontal scroll messages raise nothing.
        if (m.Msg == WM_VSCROLL || m.Msg == WM_MOUSEWHEEL)
            UserScrolled?.Invoke(this, EventArgs.Empty);
    }
}
