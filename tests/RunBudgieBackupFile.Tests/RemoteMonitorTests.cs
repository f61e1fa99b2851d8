/*
 * Tests the remote monitor web server. A phone signs in with a six-digit code, gets a bbmon
 * cookie, and reads the page and live fragment built from a snapshot callback. After Stop, the
 * registry session shows the final state. Repeated wrong codes lock the address out. Each test
 * instance points the registry at its own throwaway key, removed in Dispose.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using BudgieBackupSysTray;
using Microsoft.Win32;
using RunBudgieBackupFile;
using Xunit;

public class RemoteMonitorTests : IDisposable
{
    // The session settings go to a throw-away key instead of the user's own.
    private readonly string _testKey = @"Software\BudgieBackupTests\" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// xUnit creates an instance per test, so each test gets its own key.
    /// </summary>
    public RemoteMonitorTests() => RegistryRoot.SetOverrideForTests(Registry.CurrentUser.CreateSubKey(_testKey));

    public void Dispose()
    {
        RegistryRoot.SetOverrideForTests(null!);
        Registry.CurrentUser.DeleteSubKeyTree(_testKey, throwOnMissingSubKey: false);
    }

    /// <summary>
    /// Raw HTTP over a fresh connection, read until the server closes it. POST bodies are
    /// form-encoded, with Content-Length counted in UTF-8 bytes. The status is read at offset 9:
    /// "HTTP/1.1 303 See Other" gives 303.
    /// </summary>
    internal static (int Status, string Head, string Body) Http(int port, string method, string path, string body = "", string cookie = "")
    {
        using var client = new TcpClient("127.0.0.1", port);
        using var stream = client.GetStream();
        var request = $"{method} {path} HTTP/1.1\r\nHost: 127.0.0.1\r\n" +
                      (cookie.Length > 0 ? "Cookie: " + cookie + "\r\n" : "") +
                      (method == "POST" ? $"Content-Type: application/x-www-form-urlencoded\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\n" : "") +
                      "\r\n" + body;
        var bytes = Encoding.UTF8.GetBytes(request);
        stream.Write(bytes, 0, bytes.Length);
        var text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        return (int.Parse(text.Substring(9, 3)), text.Substring(0, split), text.Substring(split + 4));
    }

    /// <summary>
    /// Returns "name=value" from the first matching Set-Cookie line, or "" when none is set.
    /// </summary>
    internal static string CookieFrom(string head, string name)
    {
        foreach (var line in head.Split(new[] { "\r\n" }, StringSplitOptions.None))
            if (line.StartsWith("Set-Cookie: " + name + "=", StringComparison.Ordinal))
                return line.Substring("Set-Cookie: ".Length).Split(';')[0];
        return "";
    }

    private static RemoteMonitorSnapshot RunningSnapshot() => new()
    {
        BackupName = "Nightly",
        State = "Running",
        Headline = "Copying Documents",
        PercentComplete = 42,
        CopiedText = "1.5 GB",
        StepsDone = 1,
        StepsTotal = 3,
        Steps = new[] { new RemoteMonitorStep { Index = 2, Name = "Copy Documents", Status = "Running" } },
    };

    [Fact]
    public async Task PhoneSignsInWithTheCodeWatchesTheRunAndTheSessionEndsWithTheFinalState()
    {
        var snapshot = RunningSnapshot();
        // The lambda reads the local variable on each request, so reassigning snapshot below
        // changes what is served.
        var server = await RemoteMonitorServer.StartAsync(() => snapshot, null, false, CancellationToken.None);
        try
        {
            // Published so the session key exists for the checks after Stop.
            RemoteMonitorSettings.PublishSession(server.Url, server.Password, server.Ip, server.Port, "Nightly");
            int port = server.Port;
            Assert.InRange(port, RemoteMonitorServer.FirstPort, RemoteMonitorServer.LastPort);
            Assert.Matches("^[0-9]{6}$", server.Password);

            Assert.Equal(401, Http(port, "GET", "/fragment").Status);
            // A code that can never equal the real one is refused and sets no cookie.
            var wrong = Http(port, "POST", "/login", "p=" + (server.Password == "123456" ? "654321" : "123456"));
            Assert.Equal(401, wrong.Status);
            Assert.Equal("", CookieFrom(wrong.Head, "bbmon"));

            var login = Http(port, "POST", "/login", "p=" + server.Password);
            Assert.Equal(303, login.Status);
            string cookie = CookieFrom(login.Head, "bbmon");
            Assert.NotEqual("", cookie);

            var page = Http(port, "GET", "/", cookie: cookie);
            Assert.Equal(200, page.Status);
            Assert.Contains("src=\"/m.js\"", page.Body);
            Assert.Contains("id=\"live\"", page.Body);
            Assert.Contains("Nightly", page.Body);

            // The new snapshot's 77 percent, 2.5 GB and 2 of 3 steps must show in the next
            // fragment.
            snapshot = new RemoteMonitorSnapshot { BackupName = "Nightly", State = "Running", PercentComplete = 77, CopiedText = "2.5 GB", StepsDone = 2, StepsTotal = 3 };
            var fragment = Http(port, "GET", "/fragment", cookie: cookie);
            Assert.Equal(200, fragment.Status);
            Assert.Contains("77%", fragment.Body);
            Assert.Contains("2.5 GB", fragment.Body);
            Assert.Contains("2 of 3", fragment.Body);
        }
        finally
        {
            // Stop sits in finally so the server stops even when an assert fails. Its text becomes
            // the session's final State.
            server.Stop("Complete");
        }

        using var session = RegistryRoot.HKCU.OpenSubKey(@"Software\Braroren.com\Budgie Backup\RemoteMonitor\CurrentSession");
        Assert.Equal(0, session!.GetValue("Active"));
        Assert.Equal("", session.GetValue("Password"));
        Assert.Equal("Complete", session.GetValue("State"));
    }

    [Fact]
    public async Task SixWrongCodesLockTheAddressOutEvenForTheRightCode()
    {
        // The method group builds a fresh running snapshot on every request.
        var server = await RemoteMonitorServer.StartAsync(RunningSnapshot, null, false, CancellationToken.None);
        try
        {
            string wrongCode = server.Password == "123456" ? "654321" : "123456";
            for (int i = 0; i < 6; i++)
                Assert.Equal(401, Http(server.Port, "POST", "/login", "p=" + wrongCode).Status);

            // The seventh try, now with the right code, is still refused with the lockout text.
            var locked = Http(server.Port, "POST", "/login", "p=" + server.Password);
            Assert.Equal(401, locked.Status);
            Assert.Contains("Too many wrong codes", locked.Body);
        }
        finally
        {
            server.Stop();
        }
    }
}
