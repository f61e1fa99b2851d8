using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BudgieBackupSysTray.PhoneUpload
{
    /// <summary>
    /// Runs while the tray app is running. Accepts files from a phone on the same network
    /// and writes them into the destination folder it was started with.
    /// <para>
    /// Plain <see cref="System.Net.Sockets.TcpListener"/>, no HttpListener/http.sys. HttpListener
    /// here would need a URL ACL reservation; a raw TCP stream is self-contained.
    /// </para>
    /// </summary>
    internal sealed class UploadServer : IDisposable
    {
        /// <summary>First port tried. A 60-port band, so one firewall rule covers it.</summary>
        public const int FirstPort = 8720;
        public const int LastPort = 8779;

        private readonly List<TcpListener> _listeners = new();
        private readonly string _destDir;
        private readonly UploadTracker _tracker;
        private readonly Action<string>? _log;
        private readonly object _gate = new();
        private CancellationTokenSource? _cts;
        private Task? _acceptLoop;
        private bool _stopped;

        // Sessions live only as long as this run of the upload server; stopping it drops every one.
        private readonly List<string> _sessions = new();

        // Simple brute-force protection: consecutive wrong codes from one address, reset by a
        // right one. This page is for a home LAN, where there is nothing here worth the weight
        // of a real account lockout, but an unbounded guessing loop would still be silly.
        private readonly Dictionary<string, (int Count, DateTime UntilUtc)> _attempts = new();

        // Cookie only, no username, because there is no username. HttpOnly keeps it out of reach
        // of any script; SameSite=Lax keeps other sites from sending it along with their requests.
        private const string CookieName = "bbphone";
        private const int MaxSessions = 16;
        private const int MaxFailedAttempts = 6;
        private static readonly TimeSpan LockoutFor = TimeSpan.FromMinutes(1);

        // The password is a handful of digits, so a body this size was never legitimate and is
        // refused before anything of it is read.
        private const int MaxLoginBodyBytes = 512;

        // A phone that opens a socket and goes quiet must not pin a thread forever.
        private const int SocketTimeoutMs = 30_000;

        public int Port { get; private set; }
        public string Ip { get; private set; } = "";
        public string Url => $"http://{Ip}:{Port.ToString(CultureInfo.InvariantCulture)}";

        /// <summary>The PIN typed on the phone.</summary>
        public string Password { get; private set; } = "";

        /// <summary>False when every adapter refused and this server is on 127.0.0.1 only.</summary>
        public bool BoundToNetwork { get; private set; }

        /// <summary>True when the inbound firewall rule went in, so it is removed again on stop.</summary>
        public bool FirewallOpened { get; private set; }

        /// <summary>True when a phone on the LAN can actually reach this server.</summary>
        public bool ReachableFromNetwork => BoundToNetwork && FirewallOpened;

        private UploadServer(string destDir, UploadTracker tracker, Action<string>? log)
        {
            _destDir = destDir;
            _tracker = tracker;
            _log = log;
        }

        /// <summary>
        /// Binds the listeners and starts accepting on a worker thread — this waits on the
        /// network adapters and the firewall tool, both of which can stall.
        /// </summary>
        public static Task<UploadServer> StartAsync(string destDir, UploadTracker tracker, Action<string>? log, bool elevated, CancellationToken ct)
        {
            return Task.Run(() => Start(destDir, tracker, log, elevated, ct), ct);
        }

        /// <summary>
        /// Binds the listeners and starts accepting. Blocks while it decides which port to use
        /// and whether the firewall rule goes in, so call this off the UI thread. Throws
        /// <see cref="UploadServerException"/> when no address or port could be used; once this
        /// returns the server is listening.
        /// </summary>
        public static UploadServer Start(string destDir, UploadTracker tracker, Action<string>? log, bool elevated, CancellationToken ct)
        {
            var server = new UploadServer(destDir, tracker, log);
            // Decide the address a phone will be given BEFORE anything binds. There is deliberately
            // no hostname-based lookup: QR scanners and phone browsers handle raw IPs more reliably
            // than .local names.
            IPAddress? ip = FindLanIPv4(log);
            if (ip is null)
            {
                throw new UploadServerException(
                    "this computer has no network address a phone could reach (no Wi-Fi or wired connection).");
            }
            server.Ip = ip.ToString();
            // The secret that gates every page and upload below.
            server.Password = PinAuth.NewPin();

            try
            {
                // Bind the network address, not Any, so the service is not reachable from any
                // other adapter at all.
                int port = server.Bind(ip, ct);
                server.Port = port;

                // Bound-to-network status is known only now. Fix up the address BEFORE the
                // firewall is touched.
                if (!server.BoundToNetwork)
                {
                    server.Ip = IPAddress.Loopback.ToString();
                }
                // Open the inbound hole so a phone on the network can actually reach the listener.
                // A 127.0.0.1 bind needs no rule, so none is asked for.
                server.FirewallOpened = server.BoundToNetwork && elevated && UploadFirewall.TryAdd(port, log);
                if (!elevated && log != null)
                {
                    log("Firewall: not elevated - no inbound rule added. " +
                        "Windows may ask you to allow Budgie Backup on this network the first time a phone connects.");
                }

                // The linked source lets both Stop and the caller's token end the accept loops.
                // Stop cancels this source, and cancelling the caller's token cancels it too.
                server._cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Detached accept loop: returns to the caller immediately; it ends when the server
                // is stopped or the caller's token is cancelled.
                server._acceptLoop = server.AcceptLoopAsync(server._cts.Token);
                log?.Invoke("Upload server: listening on " + server.Url + " (PIN protected)" +
                            (server.BoundToNetwork ? "." : " - THIS COMPUTER ONLY."));
                return server;
            }
            catch
            {
                // Stop releases any listeners already bound and any firewall rule already added
                // before the original exception is rethrown. Its own failure is swallowed so that
                // it cannot mask the first one.
                try { server.Stop(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Opens a listener on <paramref name="ip"/>, falling back one port at a time if that port is
        /// taken. The start is random inside the band. If no port on the network address is free,
        /// it retries the whole band on loopback only - in that case <see cref="BoundToNetwork"/>
        /// comes back false and the host says so.
        /// </summary>
        private int Bind(IPAddress ip, CancellationToken ct)
        {
            var refusals = new List<string>();
            // The upper bound of GetInt32 is exclusive, so the +1 lets LastPort itself be the
            // starting port.
            int from = RandomNumberGenerator.GetInt32(FirstPort, LastPort + 1);
            int port = BindPass(ip, ct, refusals, from);
            if (port > 0)
            {
                BoundToNetwork = true;
                return port;
            }

            _log?.Invoke($"Upload server: no port would accept this machine's network address ({ip}) - falling back to a page that only opens on this computer.");
            // The loopback pass reuses the same start and the same refusals list, so the final
            // error quotes the last refusal from either pass.
            port = BindPass(null, ct, refusals, from);
            if (port > 0)
            {
                BoundToNetwork = false;
                return port;
            }
            throw new UploadServerException(
                $"no port between {FirstPort} and {LastPort} could be opened" +
                (refusals.Count > 0 ? $" (last refusal - {refusals[^1]})" : "") + ".");
        }

        /// <summary>One pass over the whole port range. Returns the bound port, or 0 when none was free.</summary>
        private int BindPass(IPAddress? ip, CancellationToken ct, List<string> refusals, int from)
        {
            const int Span = LastPort - FirstPort + 1;
            for (int i = 0; i < Span; i++)
            {
                // Walks the band as a ring starting at the random port. With FirstPort 8720, Span
                // 60 and from 8775, i=0..4 gives 8775..8779, and i=5 wraps to 8720. Every port is
                // tried exactly once per pass.
                int port = FirstPort + ((from - FirstPort + i) % Span);
                ct.ThrowIfCancellationRequested();
                // Skips ports another process already has open before attempting a bind.
                if (!PortLooksFree(port))
                {
                    continue;
                }
                // A specific address only. Never bind Any, so the service is not exposed on other
                // interfaces. 127.0.0.1 is always included so the page also opens on this computer.
                var addresses = ip is null ? new[] { IPAddress.Loopback } : new[] { ip, IPAddress.Loopback };
                var opened = new List<TcpListener>();
                try
                {
                    foreach (var address in addresses)
                    {
                        // ExclusiveAddressUse keeps another application from sharing this port.
                        var candidate = new TcpListener(address, port)
                        {
                            ExclusiveAddressUse = true,
                        };
                        candidate.Start();
                        opened.Add(candidate);
                    }
                    // Listeners are kept only once every address on this port has started. A
                    // half-opened pair is stopped in the catch below, so _listeners never holds
                    // one address without the other.
                    _listeners.AddRange(opened);
                    return port;
                }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
                {
                    foreach (var held in opened)
                    {
                        try { held.Stop(); } catch { }
                    }
                    // Keep the refusals - the caller quotes the last one in its error.
                    refusals.Add($"{port}: {ex.Message}");
                    // Only the first two refusals are logged. A full band of 60 failures would
                    // otherwise flood the log, while the list still keeps every one.
                    if (refusals.Count <= 2)
                    {
                        _log?.Invoke($"Upload server: port {port} refused - {ex.Message}");
                    }
                }
            }
            return 0;
        }

        public void Stop()
        {
            lock (_gate)
            {
                if (_stopped)
                {
                    return;
                }
                // The _stopped flag makes Stop idempotent. Dispose, the catch in Start and the
                // host may all call it, and the firewall rule and cleanup run only once.
                _stopped = true;
                // Clearing the sessions inside the lock means any IsAuthed running after this
                // point sees no session, even before the listeners are stopped.
                _sessions.Clear();
            }

            try { _cts?.Cancel(); } catch { }
            foreach (var listener in _listeners)
            {
                try { listener.Stop(); } catch { }
            }
            _listeners.Clear();

            if (FirewallOpened)
            {
                // The flag is cleared before TryRemove, so the removal is attempted only once.
                FirewallOpened = false;
                UploadFirewall.TryRemove(Port, _log);
            }

            UploadSettings.ClearSession();

            _log?.Invoke("Upload server: stopped.");
            try { _cts?.Dispose(); } catch { }
            _cts = null;
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Picks the address a phone on the same Wi-Fi would type. Preference order:
        /// the address this machine routes outbound traffic from, then a Wi-Fi adapter,
        /// then wired ethernet, then anything else that has a gateway.
        /// <para>
        /// Enumerates <see cref="NetworkInterface.GetAllNetworkInterfaces" /> ourselves rather
        /// than trusting <c>Dns.GetHostEntry(Dns.GetHostName())</c>: the latter routinely
        /// returns a VPN, Hyper-V or WSL address first, and then the link on the screen points
        /// at a network the phone cannot reach.
        /// </para>
        /// <para>
        /// "Active" means the adapter is up AND reports an IPv4 default gateway. Loopback,
        /// link-local and most virtual switches have none.
        /// </para>
        /// </summary>
        public static IPAddress? FindLanIPv4(Action<string>? log)
        {
            var candidates = new List<(int Rank, IPAddress Address, string Adapter)>();

            foreach (var nic in SafeInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
                // These never carry a phone's traffic, whatever their gateway list claims.
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                {
                    continue;
                }
                if (LooksVirtual(nic.Name) || LooksVirtual(nic.Description))
                {
                    continue;
                }

                IPInterfaceProperties props;
                try { props = nic.GetIPProperties(); }
                catch { continue; }

                bool hasGateway = props.GatewayAddresses.Any(
                    g => g?.Address is not null &&
                         g.Address.AddressFamily == AddressFamily.InterNetwork &&
                         !g.Address.Equals(IPAddress.Any));
                if (!hasGateway)
                {
                    continue;
                }

                // A lower rank is preferred. Wi-Fi comes before wired, and wired before anything
                // else. Ties are broken by ordinal address text, so the choice is stable between
                // runs.
                int rank = nic.NetworkInterfaceType switch
                {
                    NetworkInterfaceType.Wireless80211 => 0,
                    NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => 1,
                    _ => 2,
                };

                foreach (var unicast in props.UnicastAddresses)
                {
                    IPAddress addr = unicast.Address;
                    if (addr.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }
                    if (IPAddress.IsLoopback(addr))
                    {
                        continue;
                    }
                    byte[] b = addr.GetAddressBytes();
                    // Only IPv4 reaches this point, so the array always has four bytes.
                    if (b[0] == 169 && b[1] == 254)
                    {
                        // 169.254/16 is the address Windows hands out when DHCP failed; a phone
                        // cannot reach it.
                        continue;
                    }
                    candidates.Add((rank, addr, nic.Name));
                }
            }

            // The address this machine itself would use to leave it is almost always the actual
            // Wi-Fi/Ethernet address a phone on the same LAN can reach.
            IPAddress? preferred = PreferredOutboundIPv4();
            if (preferred is not null)
            {
                // The outbound address is used only when it is also in the filtered candidate
                // list. An outbound address that belongs to a VPN or virtual adapter was filtered
                // out above and is not chosen.
                var match = candidates.FirstOrDefault(c => c.Address.Equals(preferred));
                // FirstOrDefault on a tuple list returns a default tuple with a null Address when
                // nothing matches, hence the null test and not a test for null itself.
                if (match.Address is not null)
                {
                    log?.Invoke($"Upload server: using {match.Address} on '{match.Adapter}' (this machine's active network).");
                    return match.Address;
                }
            }

            var chosen = candidates.OrderBy(c => c.Rank).ThenBy(c => c.Address.ToString(), StringComparer.Ordinal).FirstOrDefault();
            if (chosen.Address is not null)
            {
                log?.Invoke($"Upload server: using {chosen.Address} on '{chosen.Adapter}'.");
                return chosen.Address;
            }

            log?.Invoke("Upload server: no usable IPv4 address found on any network adapter.");
            return null;
        }

        private static IEnumerable<NetworkInterface> SafeInterfaces()
        {
            try { return NetworkInterface.GetAllNetworkInterfaces(); }
            catch { return Array.Empty<NetworkInterface>(); }
        }

        /// <summary>
        /// Asks the routing table which source address would be used to reach an outside address.
        /// UDP <see langword="connect"/> sends no packet; it only picks the local address.
        /// </summary>
        private static IPAddress? PreferredOutboundIPv4()
        {
            try
            {
                using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Connecting a UDP socket only makes the stack choose a route and a local address.
                // No datagram is sent, and any failure, such as having no route, gives null.
                socket.Connect(new IPEndPoint(IPAddress.Parse("203.0.113.1"), 9));
                return (socket.LocalEndPoint as IPEndPoint)?.Address;
            }
            catch
            {
                return null;
            }
        }

        // Name-based heuristic that keeps obvious non-LAN adapters (VPN, WSL, Hyper-V and the like)
        // out of the candidate list.
        private static bool LooksVirtual(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            string[] markers =
            {
                "virtual", "vethernet", "hyper-v", "vmware", "virtualbox", "vbox", "loopback", "tap-",
                "tun", "wsl", "docker", "bluetooth", "npcap", "zerotier", "tailscale", "wireguard",
                "openvpn", "nordlynx", "pseudo",
            };
            // Matching is by case-insensitive substring, so "tun" also drops any adapter whose
            // name merely contains those letters.
            return markers.Any(m => name.Contains(m, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks the stack's own table of open listeners and connections for <paramref name="port"/>,
        /// so the choice does not rest on <see cref="TcpListener.Start"/> alone.
        /// </summary>
        public static bool PortLooksFree(int port)
        {
            try
            {
                var properties = IPGlobalProperties.GetIPGlobalProperties();
                foreach (var listener in properties.GetActiveTcpListeners())
                {
                    // A port counts as taken when it is used on any local address, not only on the
                    // one about to be bound, which is stricter than the bind itself.
                    if (listener.Port == port)
                    {
                        return false;
                    }
                }
                foreach (var connection in properties.GetActiveTcpConnections())
                {
                    if (connection.LocalEndPoint.Port == port)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                // When the tables cannot be read, every port is treated as free. The Start call in
                // BindPass still throws on a real clash.
                return true; // nothing to consult; Bind still catches a real clash on each port
            }
        }

        // ---------------------------------------------------------- sessions

        private bool IsAuthed(UploadRequest req)
        {
            string token = req.Cookie(CookieName);
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }
            lock (_gate)
            {
                // The lookup is an exact ordinal match on the token, with the check done under the
                // lock because handlers run on many threads.
                return _sessions.Contains(token, StringComparer.Ordinal);
            }
        }

        private string OpenSession()
        {
            string token = PinAuth.NewSessionToken();
            lock (_gate)
            {
                _sessions.Add(token);
                // Sessions are kept in insertion order. When more than 16 exist, the oldest are
                // dropped first. The 17th sign-in therefore signs out the earliest device.
                while (_sessions.Count > MaxSessions)
                {
                    _sessions.RemoveAt(0);
                }
            }
            return token;
        }

        private bool IsLockedOut(string remote)
        {
            lock (_gate)
            {
                // A missing entry, or one whose deadline has passed, is not locked out. Entries
                // are never removed here, only by NoteSuccess.
                return _attempts.TryGetValue(remote, out var entry) && DateTime.UtcNow < entry.UntilUtc;
            }
        }

        private void NoteFailure(string remote)
        {
            lock (_gate)
            {
                _attempts.TryGetValue(remote, out var previous);
                int count = previous.Count + 1;
                bool blocked = count >= MaxFailedAttempts;
                // Below the threshold the entry keeps a MinValue deadline, so it counts failures
                // without blocking. At the 6th consecutive failure the address is blocked for one
                // minute. The count is not reset when the block expires, so each later wrong code
                // re-blocks it straight away until a right code arrives.
                _attempts[remote] = (count, blocked ? DateTime.UtcNow + LockoutFor : DateTime.MinValue);
                if (blocked)
                {
                    _log?.Invoke($"Upload server: {remote} got the code wrong {count} times - blocked for {LockoutFor.TotalMinutes} minute(s).");
                }
            }
        }

        private void NoteSuccess(string remote)
        {
            lock (_gate)
            {
                _attempts.Remove(remote);
            }
            _log?.Invoke("Upload server: " + remote + " signed in.");
        }

        // ---------------------------------------------------------- serving

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            // _listeners is fixed by the time this runs, because Bind finished before the loop
            // started. Stop clears the list only after cancelling, so the list is copied here into
            // tasks first.
            var tasks = new List<Task>(_listeners.Count);
            foreach (var listener in _listeners)
            {
                tasks.Add(AcceptOnAsync(listener, ct));
            }
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        private async Task AcceptOnAsync(TcpListener listener, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch (SocketException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (InvalidOperationException) { break; }

                // Each connection gets its own task so a slow upload cannot stall the next accept.
                _ = Task.Run(() => HandleSafely(client));
            }
        }

        private void HandleSafely(TcpClient client)
        {
            string connectionId = Guid.NewGuid().ToString("N");
            try
            {
                client.NoDelay = true;
                // Both timeouts bound each blocking read or write to 30 seconds. A stalled phone
                // surfaces as an IOException, which is swallowed below as a normal disconnect.
                client.ReceiveTimeout = SocketTimeoutMs;
                client.SendTimeout = SocketTimeoutMs;

                using var stream = client.GetStream();
                var request = UploadHttp.ReadHead(stream);
                if (request is null)
                {
                    return;
                }

                string remote = (client.Client.RemoteEndPoint as IPEndPoint)?.Address?.ToString() ?? "unknown";
                HandleRequest(request, stream, remote, connectionId);
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                _log?.Invoke("Upload server: request failed - " + ex.Message);
                _tracker.NoteError("Request failed: " + ex.Message);
            }
            finally
            {
                // The client is always closed, including after a refused or failed request, so
                // each connection serves exactly one request.
                try { client.Close(); } catch { }
            }
        }

        private void HandleRequest(UploadRequest req, NetworkStream stream, string remote, string connectionId)
        {
            var res = new UploadResponse();
            res.AddHeader("Cache-Control", "no-store");
            res.AddHeader("X-Content-Type-Options", "nosniff");
            res.AddHeader("Referrer-Policy", "no-referrer");
            res.AddHeader("X-Frame-Options", "DENY");
            // script-src 'self' only allows script from a separate file, which is why the page
            // script is served from /m.js and not inlined. connect-src 'self' limits the page's
            // fetch and upload calls to this server.
            res.AddHeader("Content-Security-Policy",
                "default-src 'none'; style-src 'self' 'unsafe-inline'; script-src 'self'; connect-src 'self'; form-action 'self'; base-uri 'none'; frame-ancestors 'none'");

            string path = req.Path;
            bool isGetOrHead = req.IsHead || req.IsGet;
            bool isLogin = req.IsPost && path == "/login";
            bool isUpload = req.IsPost && path == "/upload";
            // HEAD is handled as a GET whose body is left out. Every route below therefore answers
            // HEAD with the same status and headers.
            res.BodyOmitted = req.IsHead;

            // Only GET/HEAD anywhere, POST /login and POST /upload pass this gate. A POST to any
            // other path is refused here, before routing.
            if (!isGetOrHead && !isLogin && !isUpload)
            {
                Send(res, 405, "text/plain; charset=utf-8", "Method not allowed");
                UploadHttp.Write(stream, res);
                return;
            }

            switch (path)
            {
                // The stylesheet and script are served without a session, because the login page
                // needs them before anyone is signed in.
                case "/m.css":
                    Send(res, 200, "text/css; charset=utf-8", MobileCss);
                    UploadHttp.Write(stream, res);
                    return;
                case "/m.js":
                    Send(res, 200, "application/javascript; charset=utf-8", MobileJavaScript);
                    UploadHttp.Write(stream, res);
                    return;
                case "/login":
                    // GET /login only shows the form. The code is checked only on POST.
                    if (!isLogin)
                    {
                        SendLoginPage(res, null);
                        UploadHttp.Write(stream, res);
                        return;
                    }
                    HandleLogin(req, res, stream, remote);
                    return;
                // Logout is reachable by GET. It drops the server session and expires the cookie
                // with Max-Age=0.
                case "/logout":
                    DropSession(req);
                    res.AddHeader("Set-Cookie", CookieName + "=; Path=/; HttpOnly; SameSite=Lax; Max-Age=0");
                    Redirect(res, "/");
                    UploadHttp.Write(stream, res);
                    return;
                case "/":
                    if (!IsAuthed(req))
                    {
                        SendLoginPage(res, null);
                        UploadHttp.Write(stream, res);
                        return;
                    }
                    Send(res, 200, "text/html; charset=utf-8", UploadPage.Shell());
                    UploadHttp.Write(stream, res);
                    return;
                case "/check":
                    // The status check answers 401 rather than the login page, because it is
                    // called from script. The page script redirects to / when it sees 401.
                    if (!IsAuthed(req))
                    {
                        Send(res, 401, "text/plain; charset=utf-8", "Sign in again");
                        UploadHttp.Write(stream, res);
                        return;
                    }
                    HandleCheck(req, res);
                    UploadHttp.Write(stream, res);
                    return;
                case "/upload":
                    if (!isUpload)
                    {
                        Send(res, 405, "text/plain; charset=utf-8", "Method not allowed");
                        UploadHttp.Write(stream, res);
                        return;
                    }
                    if (!IsAuthed(req))
                    {
                        Send(res, 401, "text/plain; charset=utf-8", "Sign in again");
                        UploadHttp.Write(stream, res);
                        return;
                    }
                    HandleUpload(req, res, stream, connectionId);
                    UploadHttp.Write(stream, res);
                    return;
                default:
                    Send(res, 404, "text/plain; charset=utf-8", "Not found");
                    UploadHttp.Write(stream, res);
                    return;
            }
        }

        // ---------------------------------------------------------- login

        /// <summary>
        /// Checks the code typed on the phone. The code comes back in a POST body.
        /// <para>
        /// Repeated wrong codes from one address lock that address out for a short while — this
        /// is a short code a LAN can reach, so without the lockout it could simply be guessed.
        /// </para>
        /// </summary>
        private void HandleLogin(UploadRequest req, UploadResponse res, NetworkStream stream, string remote)
        {
            // The lockout check comes before the body is read or compared, so a blocked address
            // cannot test codes at all during the minute.
            if (IsLockedOut(remote))
            {
                SendLoginPage(res, "Too many wrong codes. Wait a minute and try again.");
                UploadHttp.Write(stream, res);
                return;
            }

            // The code is short, so only a small body is read at all.
            long contentLength = req.ContentLength;
            // A missing, zero or oversized Content-Length yields an empty submission. That counts
            // as a wrong code, not as a protocol error, so it also advances the failure count.
            string submitted = ReadPasswordField(contentLength > 0 && contentLength <= MaxLoginBodyBytes
                ? UploadHttp.ReadSmallBody(stream, contentLength)
                : "");
            if (!PinAuth.Matches(submitted, Password))
            {
                NoteFailure(remote);
                SendLoginPage(res, "That code is not right. Check the screen on the PC running Budgie Backup.");
                UploadHttp.Write(stream, res);
                return;
            }

            NoteSuccess(remote);
            // Max-Age of 86400 is one day in the browser. The token stays valid on the server only
            // while this run lasts and it stays among the newest 16.
            res.AddHeader("Set-Cookie", CookieName + "=" + OpenSession() + "; Path=/; HttpOnly; SameSite=Lax; Max-Age=86400");
            Redirect(res, "/");
            UploadHttp.Write(stream, res);
        }

        /// <summary>Pulls exactly one named field out of an URL-encoded body, so login never hinges on field order.</summary>
        private static string ReadPasswordField(string body)
        {
            try
            {
                foreach (string pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    // Only a field named exactly "p" counts. The first such pair wins, and a pair
                    // with no name (eq == 0) or with no '=' is ignored.
                    if (eq > 0 && pair[..eq] == "p")
                    {
                        // Form encoding sends spaces as '+', which UnescapeDataString leaves
                        // alone. That is why they are replaced before unescaping. A malformed
                        // escape throws, and the catch turns it into an empty code.
                        return Uri.UnescapeDataString(pair[(eq + 1)..].Replace("+", " ")).Trim();
                    }
                }
            }
            catch { }
            return "";
        }

        private void DropSession(UploadRequest req)
        {
            string token = req.Cookie(CookieName);
            if (string.IsNullOrEmpty(token))
            {
                return;
            }
            lock (_gate)
            {
                _sessions.RemoveAll(t => string.Equals(t, token, StringComparison.Ordinal));
            }
        }

        private void SendLoginPage(UploadResponse res, string? error)
        {
            // A login page carrying an error answers 401, so a wrong code is not reported as a
            // success status.
            Send(res, error is null ? 200 : 401, "text/html; charset=utf-8", UploadPage.Login(error));
        }

        private void HandleCheck(UploadRequest req, UploadResponse res)
        {
            string? name = req.QueryValue("name");
            if (!long.TryParse(req.QueryValue("size"), NumberStyles.None, CultureInfo.InvariantCulture, out long size))
            {
                Send(res, 200, "text/plain; charset=utf-8", "0");
                return;
            }
            // Must be sanitised exactly as the upload side will be, or the name the phone asks
            // about is not the file the server would later write.
            string sanitized = FileNameSanitizer.Sanitize(name);
            bool received = UploadFileWriter.IsAlreadyReceived(_destDir, sanitized, size);
            Send(res, 200, "text/plain; charset=utf-8", received ? "1" : "0");
        }

        private void HandleUpload(UploadRequest req, UploadResponse res, NetworkStream stream, string connectionId)
        {
            long contentLength = req.ContentLength;
            req.Headers.TryGetValue("X-File-Name", out var rawName);
            string fileName = rawName is not null ? Uri.UnescapeDataString(rawName) : "";

            // A negative ContentLength means the header was absent. No body can be drained without
            // a length, so the request is refused as it stands.
            if (contentLength < 0)
            {
                Send(res, 400, "text/plain; charset=utf-8", "Missing Content-Length");
                return;
            }
            if (string.IsNullOrWhiteSpace(fileName))
            {
                // The body is drained before answering, so the phone gets the 400 instead of a
                // reset while it is still sending.
                DrainAndDiscard(stream, contentLength);
                Send(res, 400, "text/plain; charset=utf-8", "Missing X-File-Name");
                return;
            }

            string sanitized = FileNameSanitizer.Sanitize(fileName);
            // The tracker row is opened before any byte is read, so progress and a later failure
            // both attach to this file's row.
            UploadTrackerRow row = _tracker.BeginFile(connectionId, sanitized, contentLength);

            UploadOutcome outcome = UploadFileWriter.WriteBody(stream, contentLength, _destDir, sanitized,
                out string savedAs, out string error,
                (done, totalBytes) => _tracker.ReportProgress(row, done, totalBytes));

            if (outcome == UploadOutcome.Error)
            {
                // When the writer got as far as choosing a file name, that name is included so the
                // tracker shows which file on disk failed.
                _tracker.FailFile(connectionId, row, savedAs.Length > 0 ? savedAs + ": " + error : error);
                Send(res, 400, "text/plain; charset=utf-8", "Upload failed: " + error);
                return;
            }

            _tracker.CompleteFile(connectionId, row, outcome, contentLength);
            // The page reads this header to count a file as "already had" rather than "done". Both
            // outcomes otherwise return 200 OK.
            res.AddHeader("X-Already-Received", outcome == UploadOutcome.AlreadyReceived ? "1" : "0");
            Send(res, 200, "text/plain; charset=utf-8", "OK");
        }

        /// <summary>
        /// Reads and throws away however much of a body is advertised, bounded so a garbage
        /// Content-Length cannot keep the connection busy forever. Needed when a request is being
        /// refused outright but the browser has still started sending its file - otherwise the
        /// refusal can show up on the phone as "connection lost" or a reset instead of an answer.
        /// </summary>
        private static void DrainAndDiscard(Stream stream, long contentLength)
        {
            if (contentLength <= 0)
            {
                return;
            }
            byte[] scratch = new byte[64 * 1024];
            // Draining stops after 16 MiB. A larger advertised body is only partly read before the
            // refusal is written. With 64 KiB reads that is at most 256 reads.
            long remaining = Math.Min(contentLength, 16L * 1024 * 1024);
            while (remaining > 0)
            {
                int read = stream.Read(scratch, 0, (int)Math.Min(scratch.Length, remaining));
                // Zero means the peer closed its side, so there is nothing left to discard.
                if (read <= 0)
                {
                    return;
                }
                remaining -= read;
            }
        }

        private static void Redirect(UploadResponse res, string location)
        {
            res.Status = 303;
            res.AddHeader("Location", location);
            res.ContentType = "text/plain; charset=utf-8";
            res.Body = "";
        }

        private static void Send(UploadResponse res, int status, string contentType, string body)
        {
            res.Status = status;
            res.ContentType = contentType;
            // A null body becomes an empty one, so the writer always has text to send.
            res.Body = body ?? "";
        }

        // ---------------------------------------------------------- page assets

        private const string MobileCss =
            ":root{\n  --bg:#f4f5f7; --card:#ffffff; --ink:#16181d; --muted:#5c6270; --line:#e2e5ea;\n  --ok:#2ba13c; --run:#1b8fc6; --warn:#c46b1c; --bad:#b42318; --track:#dfe3e8;\n}\n@media (prefers-color-scheme: dark){\n  :root{\n    --bg:#121418; --card:#1b1e24; --ink:#eef0f4; --muted:#a3aab8; --line:#2a2f38;\n    --track:#2a2f38; --run:#4db6e6; --ok:#4cc65e; --warn:#e0913f; --bad:#e5695e;\n  }\n}\n*{box-sizing:border-box}\nhtml,body{margin:0;padding:0}\nbody{\n  background:var(--bg); color:var(--ink); padding:0 0 32px;\n  font:16px/1.45 -apple-system,BlinkMacSystemFont,\"Segoe UI\",Roboto,system-ui,sans-serif;\n  -webkit-text-size-adjust:100%;\n}\nheader{padding:8px 18px 10px;max-width:640px;margin:0 auto}\nheader h1{margin:0;font-size:20px;font-weight:650;letter-spacing:-.01em}\nheader p{margin:6px 0 0;color:var(--muted);font-size:13px}\nmain{max-width:640px;margin:0 auto;padding:0 18px}\nfooter{max-width:640px;margin:22px auto 0;padding:0 18px;color:var(--muted);font-size:12px}\nfooter a{color:var(--muted)}\n.brand{max-width:640px;margin:0 auto;padding:14px 18px 0;font-size:12px;font-weight:700;\n       letter-spacing:.08em;text-transform:uppercase;color:var(--muted)}\n\nsection{background:var(--card);border:1px solid var(--line);border-radius:14px;\n        padding:16px;margin:14px 0}\n.picker{text-align:center}\n.choose{display:block;position:relative;padding:18px;border-radius:12px;background:var(--run);\n        color:#fff;font-size:17px;font-weight:650;cursor:pointer;overflow:hidden}\n.choose input{position:absolute;inset:0;opacity:0;cursor:pointer;width:100%;height:100%}\n.summary{margin:12px 0 0;color:var(--muted);font-size:14px}\n\n.listwrap{padding:6px}\n.list{max-height:60vh;overflow-y:auto}\n.row{display:flex;align-items:center;gap:10px;padding:10px 8px;border-bottom:1px solid var(--line);font-size:14px}\n.row:last-child{border-bottom:0}\n.row .name{flex:1 1 auto;min-width:0;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}\n.row .pct{flex:0 0 auto;font-variant-numeric:tabular-nums;color:var(--muted);min-width:64px;text-align:right}\n.row.done .pct{color:var(--ok)}\n.row.failed .pct{color:var(--bad)}\n\n.gate{display:flex;align-items:center;justify-content:center;min-height:100vh;padding:18px}\n.card{background:var(--card);border:1px solid var(--line);border-radius:16px;\n      padding:26px 22px;width:100%;max-width:380px}\n.card h1{margin:0;font-size:22px}\n.card .sub{margin:4px 0 18px;color:var(--muted);font-size:14px}\n.card label{display:block;font-size:12px;text-transform:uppercase;letter-spacing:.06em;\n            color:var(--muted);margin-bottom:6px}\n.card input{width:100%;padding:14px;font-size:28px;letter-spacing:.35em;text-align:center;\n            border:1px solid var(--line);border-radius:10px;background:var(--bg);\n            color:var(--ink);font-variant-numeric:tabular-nums}\n.card button{width:100%;margin-top:14px;padding:14px;font-size:16px;font-weight:650;\n             border:0;border-radius:10px;background:var(--run);color:#fff;cursor:pointer}\n.card .err{background:rgba(180,35,24,.12);color:var(--bad);border-radius:10px;\n           padding:10px 12px;font-size:14px;margin:0 0 14px}\n.card .hint{color:var(--muted);font-size:12px;margin:16px 0 0;line-height:1.5}";

        private const string MobileJavaScript =
            "(function () {\n  var input = document.getElementById('files');\n  var list = document.getElementById('list');\n  var summary = document.getElementById('summary');\n  if (!input) return;\n\n  var total = 0, done = 0, failed = 0, skipped = 0;\n  var queue = [];\n  var active = 0;\n  var CONCURRENCY = 2;\n\n  function updateSummary() {\n    var parts = [done + ' of ' + total + ' done'];\n    if (skipped) parts.push(skipped + ' already had');\n    if (failed) parts.push(failed + ' failed');\n    summary.textContent = parts.join(', ');\n  }\n\n  function rowFor(file) {\n    var row = document.createElement('div');\n    row.className = 'row';\n    var name = document.createElement('span');\n    name.className = 'name';\n    name.textContent = file.name;\n    var pct = document.createElement('span');\n    pct.className = 'pct';\n    pct.textContent = 'waiting';\n    row.appendChild(name);\n    row.appendChild(pct);\n    list.insertBefore(row, list.firstChild);\n    return row;\n  }\n\n  function uploadOne(file, row, attempt) {\n    return new Promise(function (resolve) {\n      var xhr = new XMLHttpRequest();\n      xhr.open('POST', '/upload');\n      xhr.setRequestHeader('X-File-Name', encodeURIComponent(file.name));\n      xhr.setRequestHeader('X-File-Size', String(file.size));\n      xhr.upload.onprogress = function (e) {\n        if (e.lengthComputable) {\n          row.querySelector('.pct').textContent = Math.round(e.loaded / e.total * 100) + '%';\n        }\n      };\n      xhr.onload = function () {\n        if (xhr.status === 200) {\n          var already = xhr.getResponseHeader('X-Already-Received') === '1';\n          row.className = 'row done';\n          row.querySelector('.pct').textContent = already ? 'already had' : 'done';\n          if (already) skipped++; else done++;\n          updateSummary();\n          resolve(true);\n        } else if (xhr.status === 401) {\n          window.location.href = '/';\n          resolve(false);\n        } else if (attempt < 3) {\n          setTimeout(function () { uploadOne(file, row, attempt + 1).then(resolve); }, 1000 * attempt);\n        } else {\n          row.className = 'row failed';\n          row.querySelector('.pct').textContent = 'failed';\n          failed++; updateSummary();\n          resolve(false);\n        }\n      };\n      xhr.onerror = function () {\n        if (attempt < 3) {\n          setTimeout(function () { uploadOne(file, row, attempt + 1).then(resolve); }, 1000 * attempt);\n        } else {\n          row.className = 'row failed';\n          row.querySelector('.pct').textContent = 'failed';\n          failed++; updateSummary();\n          resolve(false);\n        }\n      };\n      xhr.send(file);\n    });\n  }\n\n  function pump() {\n    while (active < CONCURRENCY && queue.length) {\n      active++;\n      var item = queue.shift();\n      uploadOne(item.file, item.row, 1).then(function () { active--; pump(); });\n    }\n  }\n\n  input.addEventListener('change', function () {\n    var files = Array.prototype.slice.call(input.files);\n    files.forEach(function (file) {\n      var row = rowFor(file);\n      total++;\n      updateSummary();\n\n      fetch('/check?name=' + encodeURIComponent(file.name) + '&size=' + file.size,\n            { credentials: 'same-origin', cache: 'no-store' })\n        .then(function (r) { return r.status === 401 ? '401' : (r.ok ? r.text() : '0'); })\n        .then(function (text) {\n          if (text === '401') { window.location.href = '/'; return; }\n          if (text === '1') {\n            row.className = 'row done';\n            row.querySelector('.pct').textContent = 'already had';\n            skipped++; updateSummary();\n          } else {\n            row.querySelector('.pct').textContent = 'queued';\n            queue.push({ file: file, row: row });\n            pump();\n          }\n        })\n        .catch(function () { queue.push({ file: file, row: row }); pump(); });\n    });\n    input.value = '';\n  });\n})();";
    }

}
