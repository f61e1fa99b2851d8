using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RunBudgieBackupFile;

/// <summary>
/// A small read-only web page served from the backup machine, so the same
/// live status the dashboard window shows can be watched from a phone.
///
/// Shape of the thing:
///   - Plain <see cref="TcpListener"/> + just enough HTTP. The listener reads
///     the request itself and answers 405 to anything that is not
///     <c>GET</c>/<c>HEAD</c>, or a <c>POST</c> to the sign-in form.
///   - No TLS. What protects what IS served here is the password gate below.
///   - The page only ever shows the status snapshot it is handed.
/// </summary>
internal sealed class RemoteMonitorServer : IDisposable
{
    /// <summary>The lowest port of the range the page is bound in.</summary>
    public const int FirstPort = 8420;

    /// <summary>The highest port of the range the page is bound in. When every
    /// port in the range is taken, startup fails with an error naming the
    /// range.</summary>
    public const int LastPort = 8479;

    private const string CookieName = "bbmon";
    private const int MaxSessions = 16;
    private const int MaxFailedAttempts = 6;
    private static readonly TimeSpan LockoutFor = TimeSpan.FromMinutes(1);
    private const int MaxLoginBodyBytes = 512;
    private const int SocketTimeoutMs = 15_000;

    private readonly Func<RemoteMonitorSnapshot> _snapshot;
    private readonly Action<string>? _log;
    // One listener per address this page answers on: the LAN address, and
    // 127.0.0.1 - so the page still works when the LAN address is the thing
    // that cannot be bound.
    private readonly List<TcpListener> _listeners = new();
    private readonly object _gate = new();
    private readonly List<string> _sessions = new();                                   // newest last
    private readonly Dictionary<string, (int Misses, DateTime LockedUntilUtc)> _attempts = new();
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    private bool _stopped;

    /// <summary>The port the page actually ended up on - the bind starts at a
    /// random port in the range and steps past any that are taken. Reads back
    /// as 0 until <see cref="Start"/> has bound something.</summary>
    public int Port { get; private set; }
    /// <summary>The URL to type into a phone. This is the address the page is
    /// reachable at for real - on the LAN when <see cref="BoundToNetwork"/>,
    /// on <c>127.0.0.1</c> when it could not be bound there.</summary>
    public string Url => $"http://{Ip}:{Port.ToString(CultureInfo.InvariantCulture)}";
    /// <summary>The address to type. Set by <see cref="Start"/> - to the LAN
    /// address when the page could be put on the local network, and back to
    /// <c>127.0.0.1</c> when it could not, so <see cref="Url"/> never points
    /// at an address nothing is listening on.</summary>
    public string Ip { get; private set; } = "";
    /// <summary>The six-digit code a phone has to type to see the page.</summary>
    public string Password { get; private set; } = "";
    /// <summary>
    /// Whether the page is on the local network at all: <c>false</c> when
    /// the LAN address could not be bound and the only listener left is
    /// <c>127.0.0.1</c>. Also keeps a firewall rule from being added for a
    /// listener that can never take a connection from outside.
    /// </summary>
    public bool BoundToNetwork { get; private set; }
    /// <summary>Only meaningful when elevated - says whether a firewall rule
    /// for the port was added.</summary>
    public bool FirewallOpened { get; private set; }
    /// <summary>True when something outside this machine can actually open
    /// the page - a listener on 127.0.0.1 alone is unreachable by definition
    /// no matter what the firewall says.</summary>
    public bool ReachableFromNetwork => BoundToNetwork && FirewallOpened;

    private RemoteMonitorServer(Func<RemoteMonitorSnapshot>? snapshot, Action<string>? log)
    {
        _snapshot = snapshot ?? (() => new RemoteMonitorSnapshot());
        _log = log;
    }

    public static Task<RemoteMonitorServer> StartAsync(Func<RemoteMonitorSnapshot>? snapshot, Action<string>? log, bool elevated, CancellationToken ct)
        // Everything below blocks - reading interfaces, scanning listeners,
        // adding the firewall rule - so it runs off the calling thread.
        => Task.Run(() => Start(snapshot, log, elevated, ct), ct);

    public static RemoteMonitorServer Start(Func<RemoteMonitorSnapshot>? snapshot, Action<string>? log, bool elevated, CancellationToken ct)
    {
        var server = new RemoteMonitorServer(snapshot, log);
        var lan = FindLanIPv4(log)
               ?? throw new RemoteMonitorException("this computer has no network address a phone could reach (no Wi-Fi or wired connection).");
        server.Ip = lan.ToString();
        server.Password = NewPassword();

        try
        {
            var port = server.Bind(lan, ct);
            server.Port = port;
            // Ip is switched to loopback after a fallback bind, so Url always names an address
            // that actually has a listener.
            if (!server.BoundToNetwork)
                server.Ip = IPAddress.Loopback.ToString();

            // Only offer a firewall rule when the page has a listener on the
            // LAN address: for a loopback-only page there is nothing for it to open.
            server.FirewallOpened = server.BoundToNetwork && elevated && RemoteMonitorFirewall.TryAdd(port, log);
            if (!elevated)
                log?.Invoke("Remote monitor: not elevated - no firewall rule added. Windows may ask you to allow Budgie Backup on this network the first time a phone connects.");
            // Linked, not detached: cancelling the backup's token ends the
            // listener with it instead of leaving the port held until the
            // process exits.
            server._cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            server._acceptLoop = server.AcceptLoopAsync(server._cts.Token);
            log?.Invoke($"Remote monitor: listening on {server.Url} (read-only, password protected)" + (server.BoundToNetwork ? "." : " - THIS COMPUTER ONLY."));
            return server;
        }
        catch
        {
            // Stop is what releases any listeners already bound and cancels the token. Without it
            // a failed start would keep the port held. The original exception is rethrown
            // unchanged.
            try { server.Stop(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Opens listeners on the LAN address and 127.0.0.1 on the same port,
    /// trying every port in <see cref="FirstPort"/>..<see cref="LastPort"/>
    /// from a random starting point. When no port accepts the LAN address,
    /// a second pass binds 127.0.0.1 alone, so the page at least opens on
    /// this computer.
    /// <para>
    /// Binding the named address rather than <c>0.0.0.0</c> is deliberate:
    /// a binding conflict then means "not this address on this port", and
    /// stepping to the next port on any refusal keeps a second run on a
    /// clean answer.
    /// </para>
    /// </summary>
    private int Bind(IPAddress ip, CancellationToken ct)
    {
        var causes = new List<string>();
        // The upper bound of GetInt32 is exclusive, so LastPort + 1 lets LastPort itself be the
        // starting port.
        var start = RandomNumberGenerator.GetInt32(FirstPort, LastPort + 1);
        var port = BindPass(ip, ct, causes, start);
        if (port > 0)
        {
            BoundToNetwork = true;
            return port;
        }
        // A page that only answers on 127.0.0.1:<port> is still better than
        // no page at all.
        _log?.Invoke($"Remote monitor: no port would accept this machine's network address ({ip?.ToString()}) - falling back to a page that only opens on this computer.");
        // The same start and the same refusal list are reused, so the final error names the very
        // last refusal from either pass.
        port = BindPass(null, ct, causes, start);
        if (port > 0)
        {
            BoundToNetwork = false;
            return port;
        }
        throw new RemoteMonitorException($"no port between {FirstPort} and {LastPort} could be opened" +
            (causes.Count > 0 ? $" (last refusal - {causes[^1]})" : "") + ".");
    }

    /// <summary>
    /// One pass from <paramref name="from"/> around the whole port range:
    /// on each port every candidate address has to bind, or none is kept.
    /// Returns the port the listeners are on, or 0 when no port in the range
    /// could be bound.
    /// </summary>
    private int BindPass(IPAddress? ip, CancellationToken ct, List<string> refusals, int from)
    {
        const int range = LastPort - FirstPort + 1;
        for (int step = 0; step < range; step++)
        {
            // Walks the whole range once from a random start and wraps around. With 60 ports and
            // from = 8475, step 4 gives 8420 + (55 + 4) % 60 = 8479, and step 5 wraps to 8420.
            var port = FirstPort + (from - FirstPort + step) % range;
            ct.ThrowIfCancellationRequested();
            if (!PortLooksFree(port))
                continue; // a living listener or connection

            // With no LAN address only loopback is tried. Otherwise the LAN address binds first
            // and loopback second, on the same port, so both listeners share one Url port.
            var addresses = ip is null ? new[] { IPAddress.Loopback } : new[] { ip, IPAddress.Loopback };
            var group = new List<TcpListener>();
            try
            {
                foreach (var a in addresses)
                {
                    var tcp = new TcpListener(a, port) { ExclusiveAddressUse = true };
                    tcp.Start();
                    group.Add(tcp);
                }
                // Listeners are kept only once every address in the group has bound. A partial
                // group is stopped in the catch, so _listeners never holds a lone LAN listener
                // without its loopback twin.
                _listeners.AddRange(group);
                return port;
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                foreach (var tcp in group)
                    try { tcp.Stop(); } catch { }
                refusals.Add($"{port}: {ex.Message}");
                // Every refusal is recorded for the final error, but only the first two are
                // logged, so a full scan of 60 busy ports cannot flood the log.
                if (refusals.Count <= 2)
                    _log?.Invoke($"Remote monitor: port {port} refused - {ex.Message}");
                continue; // the next port
            }
        }
        return 0;
    }

    /// <summary>
    /// Stops the listeners, removes the firewall rule this server added, and
    /// hands <paramref name="finalState"/> to the session settings.
    /// </summary>
    public void Stop(string finalState = "")
    {
        // Cleanup runs at most once, even when Stop and Dispose both run or the start-failure path
        // calls it. _stopped is checked and set under the same lock the session code uses.
        lock (_gate)
        {
            if (_stopped) return;
            _stopped = true;
            // Forget every phone as well as every listener: no sign-in should
            // outlive the server that admitted it.
            _sessions.Clear();
        }
        try { _cts?.Cancel(); } catch { }
        foreach (var tcp in _listeners)
            try { tcp.Stop(); } catch { }
        _listeners.Clear();
        // A rule left behind would be pinned to a port nothing is listening
        // on any more.
        if (FirewallOpened)
        {
            // The flag is cleared before removal, so a second path through here cannot try to
            // remove the rule twice.
            FirewallOpened = false;
            RemoteMonitorFirewall.TryRemove(Port, _log);
        }
        // This is reached even when no listener or rule was ever set up, so the settings always
        // receive the final state.
        RemoteMonitorSettings.ClearSession(finalState);
        _log?.Invoke("Remote monitor: stopped.");
        try { _cts?.Dispose(); } catch { }
        _cts = null;
    }

    public void Dispose() => Stop();

    /// <summary>
    /// The machine's real LAN address - what a phone worth using is plugged
    /// into. Only adapters that are up, not loopback, not tunnels, not named
    /// like a virtual adapter and with a real IPv4 default gateway count.
    /// <para>
    /// 1. <b>The adapter Windows is actually routing with.</b> The source address Windows
    ///    picks for a packet to the internet is on a route that leaves this machine. This is
    ///    read from the socket after a UDP <c>connect()</c> to 203.0.113.1, the
    ///    documentation-only range, so no packet is sent at all.
    /// </para>
    /// <para>
    /// 2. Otherwise by adapter type: wireless first, then wired, then anything else.
    /// </para>
    /// </summary>
    public static IPAddress? FindLanIPv4(Action<string>? log)
    {
        var found = new List<(int Rank, IPAddress Address, string Name)>();
        foreach (var nic in SafeInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
            // Checked on the name too, not only the type: hypervisor switches and
            // VPN clients often report as Ethernet.
            if (LooksVirtual(nic.Name) || LooksVirtual(nic.Description)) continue;

            IPInterfaceProperties props;
            try { props = nic.GetIPProperties(); } catch { continue; }

            var hasGateway = props.GatewayAddresses.Any(g =>
                g?.Address is not null &&
                g.Address.AddressFamily == AddressFamily.InterNetwork &&
                !g.Address.Equals(IPAddress.Any));
            if (!hasGateway) continue;

            var rank = nic.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Wireless80211              => 0,
                NetworkInterfaceType.Ethernet or
                NetworkInterfaceType.GigabitEthernet            => 1,
                _                                               => 2,
            };

            foreach (var a in props.UnicastAddresses)
            {
                var ip = a.Address;
                if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(ip)) continue;
                var b = ip.GetAddressBytes();
                // Link-local 169.254.x.x addresses appear when DHCP failed. A phone on the LAN
                // cannot reach them, so they are skipped.
                if (b[0] == 169 && b[1] == 254) continue; // APIPA - not routable off this machine
                found.Add((rank, ip, nic.Name));
            }
        }

        var preferred = PreferredOutboundIPv4();
        if (preferred is not null)
        {
            // The routed address is used only if it belongs to an adapter that passed the filters
            // above. A VPN or virtual adapter carrying the default route is therefore never
            // chosen.
            var route = found.FirstOrDefault(c => c.Address.Equals(preferred));
            // FirstOrDefault on a value tuple gives default with a null Address when nothing
            // matches, so null is the test for "not found".
            if (route.Address is not null)
            {
                log?.Invoke($"Remote monitor: using {route.Address} on '{route.Name}' " +
                    "(this machine's active network).");
                return route.Address;
            }
            // Windows is routing through an adapter that did not make the list
            // above - falling through to rank is the floor.
            log?.Invoke($"Remote monitor: the machine's outbound address ({preferred}) is not a " +
                "local network adapter - ignoring it and looking for one a phone could reach.");
        }

        // Ordinal on the address among equal ranks, so the choice does not
        // depend on the current culture.
        var best = found
            .OrderBy(c => c.Rank)
            .ThenBy(c => c.Address.ToString(), StringComparer.Ordinal)
            .FirstOrDefault();
        if (best.Address is not null)
        {
            log?.Invoke($"Remote monitor: using {best.Address} on '{best.Name}'.");
            return best.Address;
        }
        log?.Invoke("Remote monitor: no usable IPv4 address found on any network adapter.");
        return null;
    }

    /// <summary>
    /// Tolerant read of the adapter list: a VPN client tearing down an adapter
    /// can make this throw part way through.
    /// </summary>
    private static IEnumerable<NetworkInterface> SafeInterfaces()
    {
        try { return NetworkInterface.GetAllNetworkInterfaces(); }
        catch { return Array.Empty<NetworkInterface>(); }
    }

    /// <summary>
    /// The source address Windows would put on a packet this machine sent: a UDP
    /// <c>connect()</c> to a documentation address (RFC 5737, TEST-NET-3) sends no packet,
    /// and the socket's local end point reports the address the routing table chose.
    /// Null when Windows has no such route at all (no network, airplane mode).
    /// </summary>
    private static IPAddress? PreferredOutboundIPv4()
    {
        try
        {
            using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // The target port does not matter; connect on a UDP socket only selects a route and
            // sends nothing.
            sock.Connect(new IPEndPoint(IPAddress.Parse("203.0.113.1"), 9));
            return (sock.LocalEndPoint as IPEndPoint)?.Address;
        }
        catch { return null; }
    }

    /// <summary>
    /// Names of adapters treated as virtual or tunneled: hypervisor switches,
    /// VM NICs, WSL/Docker, Bluetooth PANs and VPN clients.
    /// <para>
    /// Name-matched rather than type-inferred because several of these report
    /// as <c>Ethernet</c> or <c>Unknown</c>.
    /// </para>
    /// </summary>
    private static bool LooksVirtual(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        foreach (var token in new[]
        {
            // Generic virtual-adapter vocabulary.
            "virtual", "vethernet", "hyper-v", "vmware", "virtualbox", "vbox",
            "loopback", "tap-", "tun", "wsl", "docker", "bluetooth", "npcap", "pseudo",
            // Branded VPN clients.
            "zerotier", "tailscale", "wireguard", "openvpn", "nordlynx",
        })
            if (name.Contains(token, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Best-effort fast check - there is still a <see cref="SocketException"/>
    /// catch in <see cref="Bind"/> for the race between this and the real bind.
    /// </summary>
    public static bool PortLooksFree(int port)
    {
        try
        {
            var props = IPGlobalProperties.GetIPGlobalProperties();
            if (props.GetActiveTcpListeners().Any(l => l.Port == port)) return false;
            if (props.GetActiveTcpConnections().Any(c => c.LocalEndPoint.Port == port)) return false;
            return true;
        }
        catch { return true; } // can't check - let Bind find out for real
    }

    private static string NewPassword()
        => RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString(CultureInfo.InvariantCulture);

    private static string NewSessionToken()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(MaxSessions));

    /// <summary>
    /// Whether the cookie on this request is one this server issued, still live.
    /// </summary>
    /// <remarks>
    /// The password itself never travels back: typing it once gets a separate
    /// cookie, and the server remembers the tokens - up to
    /// <see cref="MaxSessions"/>, oldest dropped first - until <see cref="Stop"/>.
    /// </remarks>
    private bool IsAuthed(RemoteMonitorRequest req)
    {
        var token = req.Cookie(CookieName);
        if (string.IsNullOrEmpty(token)) return false;
        lock (_gate)
            return _sessions.Contains(token, StringComparer.Ordinal);
    }

    private string OpenSession()
    {
        var token = NewSessionToken();
        lock (_gate)
        {
            _sessions.Add(token);
            // The oldest sign-ins are evicted first. The 17th login pushes out the token at index
            // 0, and that phone is sent back to the sign-in page.
            while (_sessions.Count > MaxSessions)
                _sessions.RemoveAt(0);
        }
        return token;
    }

    private bool IsLockedOut(string remote)
    {
        lock (_gate)
            return _attempts.TryGetValue(remote, out var a) && DateTime.UtcNow < a.LockedUntilUtc;
    }

    private void NoteFailure(string remote)
    {
        lock (_gate)
        {
            _attempts.TryGetValue(remote, out var a);
            var misses = a.Misses + 1;
            // Lockout starts on the sixth miss and lasts one minute. Below that, LockedUntilUtc is
            // MinValue, so IsLockedOut is false. Misses are not reset after a lockout ends, so
            // each further wrong code renews the minute.
            _attempts[remote] = (misses, misses >= MaxFailedAttempts ? DateTime.UtcNow + LockoutFor : DateTime.MinValue);
            if (misses >= MaxFailedAttempts)
                _log?.Invoke($"Remote monitor: {remote} got the password wrong {misses} times - blocked for {LockoutFor.TotalMinutes} minute(s).");
        }
    }

    private void NoteSuccess(string remote)
    {
        // Only a correct code clears the counter for that remote address.
        lock (_gate) _attempts.Remove(remote);
        _log?.Invoke($"Remote monitor: {remote} signed in and is watching this backup.");
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        // One accept loop per listener, so a request on 127.0.0.1 does not
        // wait behind whoever a phone is talking to.
        var loops = new List<Task>();
        foreach (var tcp in _listeners)
            loops.Add(AcceptOnAsync(tcp, ct));
        // This finishes only when every per-listener loop has ended, which happens after
        // cancellation or after the listeners are stopped.
        await Task.WhenAll(loops).ConfigureAwait(false);
    }

    private async Task AcceptOnAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { break; }      // listener stopped
            catch (ObjectDisposedException) { break; }
            catch (InvalidOperationException) { break; }

            // Each connection is handled on its own, and nothing awaits it. HandleSafely catches
            // everything, so a failing request cannot end the accept loop.
            _ = Task.Run(() => HandleSafely(client), CancellationToken.None);
        }
    }

    private void HandleSafely(TcpClient client)
    {
        try
        {
            client.NoDelay = true;
            // The timeouts bound how long a slow or silent client can hold a thread pool thread,
            // which is 15 seconds per read or write.
            client.ReceiveTimeout = SocketTimeoutMs;
            client.SendTimeout = SocketTimeoutMs;
            using var stream = client.GetStream();

            var req = RemoteMonitorHttp.Read(stream);
            if (req is null) return; // nothing arrived before the timeout, or it was not parseable

            // This address string is the lockout key. It is read after the request is parsed and
            // before any handling.
            var remote = (client.Client.RemoteEndPoint as IPEndPoint)?.Address?.ToString() ?? "unknown";

            var res = new RemoteMonitorResponse();
            HandleRequest(req, res, remote);
            RemoteMonitorHttp.Write(stream, res);
        }
        catch (IOException) { /* phone walked off mid-page */ }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            _log?.Invoke($"Remote monitor: request failed - {ex.Message}");
        }
        finally
        {
            try { client.Close(); } catch { }
        }
    }

    private void HandleRequest(RemoteMonitorRequest req, RemoteMonitorResponse res, string remote)
    {
        res.AddHeader("Cache-Control", "no-store");
        res.AddHeader("X-Content-Type-Options", "nosniff");
        res.AddHeader("Referrer-Policy", "no-referrer");
        res.AddHeader("X-Frame-Options", "DENY");
        // Served HTML may only load this server's own scripts and styles, and
        // no other site may frame it.
        res.AddHeader("Content-Security-Policy",
            "default-src 'none'; style-src 'self' 'unsafe-inline'; script-src 'self'; " +
            "connect-src 'self'; form-action 'self'; base-uri 'none'; frame-ancestors 'none'");

        var path = req.Path;
        var head = req.IsHead;
        var isRead = head || req.IsGet;
        // POST is accepted only on /login. A POST anywhere else, or any other method, gets 405.
        var isPost = req.IsPost && path == "/login";
        // An HTTP HEAD response carries the same headers as GET and no
        // body; anything else this server has no business accepting at all.
        res.BodyOmitted = head;

        if (!isRead && !isPost)
        {
            Send(res, 405, "text/plain; charset=utf-8", "Method not allowed");
            return;
        }

        switch (path)
        {
            case "/m.css":
                Send(res, 200, "text/css; charset=utf-8", RemoteMonitorPage.Css);
                return;
            case "/m.js":
                Send(res, 200, "application/javascript; charset=utf-8", RemoteMonitorPage.Js);
                return;
            case "/login":
                // A GET on /login shows the form without checking the lockout. The lockout is
                // enforced only on submission.
                if (!isPost) { SendLoginPage(res, null); return; }
                HandleLogin(req, res, remote);
                return;
            case "/logout":
                // Server-side too, not just the cookie: Max-Age=0 alone leaves the
                // token usable if a copy of it is replayed.
                DropSession(req);
                res.AddHeader("Set-Cookie", $"{CookieName}=; Path=/; HttpOnly; SameSite=Lax; Max-Age=0");
                Redirect(res, "/");
                return;
            case "/":
                // An unauthenticated "/" returns the login form with status 200 instead of
                // redirecting, so the URL a phone opened keeps working after sign-in.
                if (!IsAuthed(req)) { SendLoginPage(res, null); return; }
                Send(res, 200, "text/html; charset=utf-8", RemoteMonitorPage.Shell(_snapshot()));
                return;
            case "/fragment":
                // The fragment endpoint answers 401 in plain text rather than the login HTML, so
                // the polling script gets an error and not a page.
                if (!IsAuthed(req)) { Send(res, 401, "text/plain; charset=utf-8", "Sign in again"); return; }
                Send(res, 200, "text/html; charset=utf-8", RemoteMonitorPage.Fragment(_snapshot()));
                return;
            default:
                Send(res, 404, "text/plain; charset=utf-8", "Not found");
                return;
        }
    }

    private void HandleLogin(RemoteMonitorRequest req, RemoteMonitorResponse res, string remote)
    {
        // The lockout is checked before the body is read, so a blocked address gets no answer on
        // whether its code was right.
        if (IsLockedOut(remote))
        {
            SendLoginPage(res, "Too many wrong codes. Wait a minute and try again.");
            return;
        }

        var typed = ReadPasswordField(req);
        // An empty or missing field counts as a failed attempt and is added to the lockout count.
        if (!FixedTimeMatches(typed, Password))
        {
            NoteFailure(remote);
            SendLoginPage(res, "That code is not right. Check the screen on the computer running the backup.");
            return;
        }

        NoteSuccess(remote);
        res.AddHeader("Set-Cookie", $"{CookieName}={OpenSession()}; Path=/; HttpOnly; SameSite=Lax; Max-Age=86400");
        Redirect(res, "/");
    }

    /// <summary>
    /// The typed password out of an <c>application/x-www-form-urlencoded</c>
    /// body - the one shape of body this server has to read.
    /// </summary>
    private static string ReadPasswordField(RemoteMonitorRequest req)
    {
        try
        {
            // The code is six digits; a body past a few hundred bytes is not a
            // login attempt.
            var body = req.Body;
            // An oversized body gives an empty password, which fails the check and counts as a
            // miss.
            if (body.Length > MaxLoginBodyBytes) return "";
            foreach (var pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                // Only the first field named "p" is used, and any other fields are ignored.
                if (pair[..eq] != "p") continue;
                // The plus-to-space replace comes before UrlDecode, so a literal %2B still decodes
                // to "+". Trim then drops any spaces around the code that came from the phone's
                // keyboard.
                return WebUtility.UrlDecode(pair[(eq + 1)..].Replace("+", " ")).Trim();
            }
        }
        catch { }
        return "";
    }

    private static bool FixedTimeMatches(string typed, string actual)
    {
        if (string.IsNullOrEmpty(typed) || string.IsNullOrEmpty(actual)) return false;
        var a = Encoding.UTF8.GetBytes(typed);
        var b = Encoding.UTF8.GetBytes(actual);
        // FixedTimeEquals returns false on unequal lengths anyway. The explicit length check only
        // returns early, and that reveals nothing more than the length of a fixed six-digit code.
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>Forgets the cookie presented by this request so a replayed copy
    /// of it can no longer open pages once the user has used Sign out.</summary>
    private void DropSession(RemoteMonitorRequest req)
    {
        var token = req.Cookie(CookieName);
        if (string.IsNullOrEmpty(token)) return;
        lock (_gate)
            _sessions.RemoveAll(t => string.Equals(t, token, StringComparison.Ordinal));
    }

    private void SendLoginPage(RemoteMonitorResponse res, string? error)
    {
        // A login page shown with an error message returns 401, and the plain form returns 200.
        Send(res, error is null ? 200 : 401, "text/html; charset=utf-8",
            RemoteMonitorPage.Login(_snapshot(), error));
    }

    private static void Redirect(RemoteMonitorResponse res, string location)
    {
        // A 303 makes the browser follow with a GET, so refreshing after sign-in does not post the
        // code again.
        res.Status = 303;
        res.AddHeader("Location", location);
        res.ContentType = "text/plain; charset=utf-8";
        res.Body = "";
    }

    private static void Send(RemoteMonitorResponse res, int status, string contentType, string body)
    {
        res.Status = status;
        res.ContentType = contentType;
        res.Body = body ?? "";
    }
}
