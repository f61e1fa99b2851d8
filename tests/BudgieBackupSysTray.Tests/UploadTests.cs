/*
 * Drives phone uploads end to end through the tray's receive window. The test starts receiving,
 * reads the port and PIN that the window publishes under a per-test registry key, then uses raw
 * HTTP over TCP to sign in, check files, upload them and stop again. A second test calls the
 * backup search window's private scan and flush methods by reflection and reads the rows of its
 * list.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BudgieBackupSysTray;
using BudgieBackupSysTray.PhoneUpload;
using Microsoft.Win32;
using Xunit;

public class UploadTests
{
    private const string SessionKey = @"Software\Braroren.com\Budgie Backup\SyncPhone\CurrentSession";

    /// <summary>
    /// Sends one request on a fresh connection and reads until the server closes it. The status
    /// comes from a fixed offset: "HTTP/1.1 401 Unauthorized" gives characters 9 to 11, "401". Head
    /// and body are split at the first blank line.
    /// </summary>
    private static (int Status, string Head, string Body) Send(int port, string method, string path, byte[]? body = null,
        string cookie = "", params string[] headers)
    {
        using var client = new TcpClient("127.0.0.1", port);
        using var stream = client.GetStream();
        var head = new StringBuilder($"{method} {path} HTTP/1.1\r\nHost: 127.0.0.1\r\n");
        if (cookie.Length > 0) head.Append("Cookie: ").Append(cookie).Append("\r\n");
        foreach (var h in headers) head.Append(h).Append("\r\n");
        // Content-Length is sent only when a body is given, so a GET carries none.
        if (body != null) head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
        var bytes = Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()).Concat(body ?? Array.Empty<byte>()).ToArray();
        stream.Write(bytes, 0, bytes.Length);
        var text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        return (int.Parse(text.Substring(9, 3)), text.Substring(0, split), text.Substring(split + 4));
    }

    [Fact]
    public void PhoneSignsInWithThePinAndUploadsIntoTheChosenFolderOnce()
    {
        string testKey = @"Software\BudgieBackupTests\" + Guid.NewGuid().ToString("N");
        string dest = Path.Combine(Path.GetTempPath(), "bb-upload-" + Guid.NewGuid().ToString("N"));
        // Every registry read and write in this test goes to a fresh HKCU subkey, which is deleted
        // in finally.
        RegistryRoot.SetOverrideForTests(Registry.CurrentUser.CreateSubKey(testKey));
        // The ready dialog is modal; answer it as a user would.
        using var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (_, _) => Application.OpenForms.OfType<FormPhoneSyncReady>().FirstOrDefault()?.Close();
        answer.Start();
        try
        {
            UploadSettings.SetDestinationFolder(dest);
            using var form = new FormReceiveIPhonePhotos(null);
            form.Show();
            var startStop = form.Controls.OfType<Button>().Single(b => b.Text == "Start Receiving iPhone Files");
            startStop.PerformClick();

            // The caption change is the signal the test waits for before it reads the published
            // session from the registry.
            Ui.Pump(() => startStop.Text == "Stop Receiving");
            using var published = RegistryRoot.HKCU.OpenSubKey(SessionKey)!;
            Assert.Equal(1, published.GetValue("Active"));
            int port = (int)published.GetValue("Port")!;
            string pin = (string)published.GetValue("Password")!;
            Assert.InRange(port, UploadServer.FirstPort, UploadServer.LastPort);

            // Picks a six-digit PIN that can never equal the real one.
            string wrongPin = pin == "123456" ? "654321" : "123456";
            var refused = Send(port, "POST", "/login", Encoding.ASCII.GetBytes("p=" + wrongPin));
            Assert.Equal(401, refused.Status);
            Assert.DoesNotContain("bbphone=", refused.Head);
            // Without a cookie, even the size check is refused.
            Assert.Equal(401, Send(port, "GET", "/check?name=a.jpg&size=3").Status);

            var login = Send(port, "POST", "/login", Encoding.ASCII.GetBytes("p=" + pin));
            Assert.Equal(303, login.Status);
            // Keeps only "bbphone=value" from the Set-Cookie line and drops the attributes after
            // the first semicolon. That pair is what later requests send back.
            string cookie = login.Head.Split(new[] { "\r\n" }, StringSplitOptions.None)
                .Single(l => l.StartsWith("Set-Cookie: bbphone=", StringComparison.Ordinal))
                .Substring("Set-Cookie: ".Length).Split(';')[0];
            var shell = Send(port, "GET", "/", cookie: cookie);
            Assert.Contains("id=\"files\"", shell.Body);

            byte[] photo = Encoding.ASCII.GetBytes("JPEGDATA");
            // /check answers "0" before this name and size are stored and "1" afterwards, as the
            // later check shows.
            Assert.Equal("0", Send(port, "GET", "/check?name=IMG_0001.JPG&size=8", cookie: cookie).Body);
            var first = Send(port, "POST", "/upload", photo, cookie, "X-File-Name: IMG_0001.JPG");
            Assert.Equal(200, first.Status);
            Assert.Contains("X-Already-Received: 0", first.Head);
            // The name arrives percent-escaped. The server keeps only its last segment and turns
            // the colon into an underscore, so it is stored as evil_name.mov inside the
            // destination.
            var second = Send(port, "POST", "/upload", new byte[] { 1, 2, 3 }, cookie,
                "X-File-Name: " + Uri.EscapeDataString(@"..\..\evil:name.mov"));
            Assert.Equal(200, second.Status);

            Assert.Equal(photo, File.ReadAllBytes(Path.Combine(dest, "IMG_0001.JPG")));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(dest, "evil_name.mov")));
            Assert.Equal("1", Send(port, "GET", "/check?name=IMG_0001.JPG&size=8", cookie: cookie).Body);

            // Uploading the same name and bytes again is acknowledged with X-Already-Received: 1
            // and adds no file, so the folder still holds exactly two.
            var repeat = Send(port, "POST", "/upload", photo, cookie, "X-File-Name: IMG_0001.JPG");
            Assert.Contains("X-Already-Received: 1", repeat.Head);
            Assert.Equal(new[] { "IMG_0001.JPG", "evil_name.mov" },
                Directory.GetFiles(dest).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray());

            // A second click stops receiving. The session is marked inactive with an empty
            // password, and the port then refuses connections.
            startStop.PerformClick();
            using var cleared = RegistryRoot.HKCU.OpenSubKey(SessionKey)!;
            Assert.Equal(0, cleared.GetValue("Active"));
            Assert.Equal("", cleared.GetValue("Password"));
            Assert.Throws<SocketException>(() => Send(port, "GET", "/"));
        }
        finally
        {
            // The timer and the override are cleared before the key is deleted. Folder deletion
            // errors are ignored.
            answer.Stop();
            RegistryRoot.SetOverrideForTests(null!);
            Registry.CurrentUser.DeleteSubKeyTree(testKey, throwOnMissingSubKey: false);
            try { Directory.Delete(dest, true); } catch { }
        }
    }

    [Fact]
    public void SearchListsEveryBackupFileAndShowsAVersionOnlyWhereItCanBeRead()
    {
        string root = Path.Combine(Path.GetTempPath(), "bb-search-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "a", "b"));
        // The tree holds a small file with FormatVersion 16, a file one byte over 5 MiB, and a
        // file with a different extension that must not be listed.
        File.WriteAllText(Path.Combine(root, "a", "Nightly.budgiebackup"), "{\"FormatVersion\": 16, \"BackupName\": \"Nightly\"}");
        using (var big = File.Create(Path.Combine(root, "a", "b", "Huge.budgiebackup")))
            big.SetLength(5L * 1024 * 1024 + 1);
        File.WriteAllText(Path.Combine(root, "notes.budgiebackupx"), "{}");
        try
        {
            using var form = new FormSearchBudgieBackup(null);
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // The scan runs synchronously on this thread, and FlushPending is called before the
            // list is read so the scanned rows appear in it.
            typeof(FormSearchBudgieBackup).GetMethod("ScanRoot", flags)!.Invoke(form, new object[] { root, CancellationToken.None });
            typeof(FormSearchBudgieBackup).GetMethod("FlushPending", flags)!.Invoke(form, null);

            var list = form.Controls.OfType<ListView>().Single();
            // Column 1 holds the file name and column 2 the version text. The rows are sorted so
            // the scan order does not matter.
            var rows = list.Items.Cast<ListViewItem>()
                .Select(i => i.SubItems[1].Text + " " + i.SubItems[2].Text)
                .OrderBy(s => s, StringComparer.Ordinal).ToArray();
            Assert.Equal(new[] { "Huge.budgiebackup ?", "Nightly.budgiebackup v16" }, rows);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
