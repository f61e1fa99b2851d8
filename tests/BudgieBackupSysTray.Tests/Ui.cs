/*
 * Shared helpers for window tests: Pump runs the message loop until a condition holds, FindOrNull
 * searches a control tree depth-first for the first match, and Texts gathers the text of a control
 * and everything inside it.
 */
using Xunit;

/// <summary>What the tray's window tests share: pumping until a condition holds and finding controls.</summary>
internal static class Ui
{
    public static IEnumerable<string> Texts(Control c) => new[] { c.Text }.Concat(c.Controls.Cast<Control>().SelectMany(Texts));

    /// <summary>
    /// Checks done before each pump, so it returns at once when the condition already holds, and
    /// fails the test after 20 seconds.
    /// </summary>
    public static void Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
        }
    }

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        => FindOrNull(root, match) ?? throw new InvalidOperationException("no " + typeof(T).Name);

    /// <summary>
    /// Only descendants are tested, never root itself, and a match found deeper inside an earlier
    /// child wins over a later sibling.
    /// </summary>
    public static T? FindOrNull<T>(Control root, Func<T, bool> match) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t && match(t)) return t;
            var inner = FindOrNull(c, match);
            if (inner != null) return inner;
        }
        return null;
    }
}
