/*
 * Runs the update check against a local HTTP listener that returns a chosen version, or against no
 * listener at all, and records which dialogs appear. RunCheck points the checker's registry root
 * at a throwaway key under the current user and sets the update URL there. It then answers the
 * dialogs from a timer while pumping messages until the check task completes. The finally block
 * restores the registry override and deletes the key. The single test runs on the shared UI thread
 * and covers a newer version, an equal version and an unreachable server.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using BudgieBackupSysTray;
using Microsoft.Win32;
using RunBudgieBackupFile;
using Xunit;

public class UpdateCheckerTests
{
    /// <summary>Runs the check with a local stand-in for the update server and answers every
    /// dialog: Yes to "check?", No to "open the download page?", OK otherwise. Returns the captions seen.</summary>
    private static List<string> RunCheck(string? latestVersion)
    {
        string testKey = @"Software\BudgieBackupTests\" + Guid.NewGuid().ToString("N");
        var root = Registry.CurrentUser.CreateSubKey(testKey);
        // Binding to port 0 gets a free port from the system; it is released right away, and when
        // no server is started, requests to it fail.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using (var updates = root.CreateSubKey(@"Software\Braroren.com\Budgie Backup\Updates"))
            updates.SetValue("LocationJSON", $"http://127.0.0.1:{port}/version.json");
        // The checker then reads LocationJSON from this test key instead of the real settings.
        RegistryRoot.SetOverrideForTests(root);

        HttpListener? server = null;
        if (latestVersion != null)
        {
            server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            server.BeginGetContext(Serve, null);
            // Each request gets the JSON reply, then a new wait is queued; once the listener is
            // closed, the resulting exception ends the loop.
            void Serve(IAsyncResult ar)
            {
                try
                {
                    var ctx = server.EndGetContext(ar);
                    var body = Encoding.UTF8.GetBytes("{\"latestVersion\": \"" + latestVersion + "\", \"description\": \"stand-in\"}");
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                    server.BeginGetContext(Serve, null);
                }
                catch { }
            }
        }

        var seen = new List<string>();
        var handled = new HashSet<Form>();
        using var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && Captions.Contains(f.Text)).ToList())
            {
                // A dialog is answered only once, even if it is still open on a later tick.
                if (!handled.Add(dialog)) continue;
                string caption = dialog.Text;
                seen.Add(caption);
                string want = caption == "Check for Updates" ? "Yes" : caption == "Update Available" ? "No" : "OK";
                // First throws when the expected button is missing, which fails the test.
                var button = Descendants(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == want);
                button.PerformClick();
            }
        };
        answer.Start();
        try
        {
            var task = UpdateChecker.CheckForUpdate();
            var until = DateTime.UtcNow.AddSeconds(40);
            // Messages keep being pumped for up to 40 seconds, so the dialogs and the task's
            // continuations can run on this thread.
            while (!task.IsCompleted && DateTime.UtcNow < until)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            Assert.True(task.IsCompleted);
            return seen;
        }
        finally
        {
            answer.Stop();
            server?.Close();
            // The override is cleared before the key is disposed and deleted, so later checks do
            // not read a removed key.
            RegistryRoot.SetOverrideForTests(null!);
            root.Dispose();
            Registry.CurrentUser.DeleteSubKeyTree(testKey, throwOnMissingSubKey: false);
        }
    }

    private static readonly string[] Captions = { "Check for Updates", "Update Available", "No Update Needed", "Update Check Failed" };

    private static IEnumerable<Control> Descendants(Control c) =>
        c.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

    private static Version Running => Assembly.GetEntryAssembly()!.GetName().Version;

    [Fact]
    public void ANewerVersionIsOfferedAnEqualOneIsUpToDateAndADeadServerEndsInTheWarning() => UiThread.Run(() =>
    {
        var current = Running;
        var newer = new Version(current.Major, current.Minor, current.Build, current.Revision + 1);

        Assert.Equal(new[] { "Check for Updates", "Update Available" }, RunCheck(newer.ToString()));
        Assert.Equal(new[] { "Check for Updates", "No Update Needed" }, RunCheck(current.ToString()));
        Assert.Equal(new[] { "Check for Updates", "Update Check Failed" }, RunCheck(null));
    });
}
