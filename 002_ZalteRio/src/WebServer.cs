/*
 * Serves HTTP and HTTPS over raw TcpListener sockets. Each Listener accepts on its own background
 * thread and passes every connection to Serve on the thread pool. Serve checks the caller's
 * address, wraps the stream in TLS when a certificate is set, parses one request with Read, routes
 * it to HandleMain or HandleLink, writes one response and closes the connection. ApplySettings is
 * the only place listeners are created; it runs under _gate and always tears both down first, so
 * any settings change is a full restart. The counter, rolling log and session tables are shared by
 * pool threads, each guarded by Interlocked or its own lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace ZalteRio
{
    /// <summary>
    /// The till's own web server, two listeners on plain sockets (TLS through SslStream):
    /// - the main one on web_port (8090), on when web_enabled: the manager's dashboard and phone
    ///   pages behind a "pm" cookie login (a manager account of the till, web_session_hours),
    ///   the price checker (/checker, /api/checker), the data feed (/feed), /ping, and the till
    ///   link's /api/link routes for tills linked the older way (signed in with a till user).
    ///   web_bind picks the address (all by default, loopback only under the test harness),
    ///   web_lan_only and web_allow_ips limit who may connect, web_https serves it over TLS with
    ///   the configured certificate (else the till's own);
    /// - the link listener on a main till (till_mode primary), HTTPS with the till's own
    ///   certificate (TillCert) on link_port (8079), for paired tills: pairing and every
    ///   /api/link route, each request signed with the cluster key (TillLink.Verify).
    /// ApplySettings starts, restarts or stops both as the settings say, then the link's beacon.
    /// </summary>
    public static class WebServer
    {
        /// <summary>
        /// Serializes ApplySettings and Stop, so two restarts cannot interleave and leave a
        /// listener running with no reference to it.
        /// </summary>
        static readonly object _gate = new object();
        /// <summary>
        /// Property getters copy these into a local before testing, so a concurrent stop that nulls
        /// the field cannot change the object between the check and its use.
        /// </summary>
        static Listener _main, _link;
        /// <summary>
        /// Set on the first ApplySettings call, so TillLink.ApplyCluster runs once per process
        /// however often settings are applied.
        /// </summary>
        static bool _clusterStarted;
        /// <summary>
        /// Counts written responses; reset to 0 each time the main listener starts and always read
        /// or changed through Interlocked.
        /// </summary>
        static long _requests;
        /// <summary>
        /// Rolling request log, at most LogLines entries, oldest first; locked on itself by Note
        /// and RecentLog.
        /// </summary>
        static readonly List<string> _log = new List<string>();
        const int LogLines = 200;
        /// <summary>
        /// A Content-Length above 4 MiB makes Read return a null Body without reading it, and Serve
        /// answers 413.
        /// </summary>
        const int MaxBody = 4 * 1024 * 1024;

        /// <summary>The program's version ("2.9.8810.0").</summary>
        public static string Version
        {
            get
            {
                // If the assembly version cannot be read, an all-zero version is reported instead
                // of throwing.
                try { return typeof(WebServer).Assembly.GetName().Version.ToString(); }
                catch (Exception) { return "0.0.0.0"; }
            }
        }

        /// <summary>
        /// True only while the main listener's accept loop flag is set; false before the first
        /// start and right after Stop.
        /// </summary>
        public static bool Running { get { Listener l = _main; return l != null && l.Alive; } }

        /// <summary>The port in use; the web_port setting while stopped.</summary>
        public static int Port
        {
            get
            {
                Listener l = _main;
                // While running, the actual bound port; otherwise the configured web_port, or 8090
                // when settings are not loaded yet.
                if (l != null && l.Alive) return l.Port;
                return Store.Settings != null ? Store.Settings.GetInt("web_port", 8090) : 8090;
            }
        }

        /// <summary>The web_bind value the running server was started with.</summary>
        public static string BindIp = "";
        /// <summary>
        /// Why the main server did not start (licence, bad bind address, busy port); cleared at the
        /// start of every ApplySettings.
        /// </summary>
        public static string LastError = "";
        /// <summary>
        /// True only when the main listener is running with a certificate, which is what Url uses
        /// to choose the scheme.
        /// </summary>
        public static bool Https { get { Listener l = _main; return l != null && l.Alive && l.Cert != null; } }
        /// <summary>Why the main server is not on HTTPS although web_https asks for it ("" otherwise).</summary>
        public static string CertError = "";
        public static X509Certificate2 CurrentCert { get { Listener l = _main; return l != null && l.Alive ? l.Cert : null; } }
        /// <summary>
        /// Set each time the main listener starts; Stop leaves the previous value in place.
        /// </summary>
        public static DateTime StartedAt = DateTime.MinValue;
        public static long Requests { get { return Interlocked.Read(ref _requests); } }

        public static bool LinkRunning { get { Listener l = _link; return l != null && l.Alive; } }

        public static int LinkPort
        {
            get
            {
                Listener l = _link;
                if (l != null && l.Alive) return l.Port;
                // Same fallback pattern as Port: the bound port while running, else link_port,
                // else TillLink.DefaultLinkPort.
                return Store.Settings != null ? Store.Settings.GetInt("link_port", TillLink.DefaultLinkPort) : TillLink.DefaultLinkPort;
            }
        }

        public static X509Certificate2 LinkCert { get { Listener l = _link; return l != null && l.Alive ? l.Cert : null; } }
        /// <summary>
        /// Why the link listener is not running (no certificate or port failure); cleared with the
        /// others in ApplySettings.
        /// </summary>
        public static string LinkError = "";

        /// <summary>An answer built outside the server (support pages).</summary>
        public sealed class LinkResponse
        {
            public int Status = 200;
            public string ContentType = "text/plain; charset=utf-8";
            /// <summary>Extra header lines, "Name: value".</summary>
            public List<string> Extra = new List<string>();
            public byte[] Body = new byte[0];
        }

        // ================================================================ start and stop

        /// <summary>TLS 1.2 for every connection this process makes or takes.</summary>
        public static void EnableStrongCrypto()
        {
            try
            {
                // Clearing these AppContext switches lets the framework use strong cryptography
                // and the operating system's default TLS versions. Runtimes that reject the call
                // are ignored.
                AppContext.SetSwitch("Switch.System.Net.DontEnableSchUseStrongCrypto", false);
                AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", false);
            }
            catch (Exception) { }
            // ORs TLS 1.2 into the protocols already allowed for outgoing connections, without
            // removing any; a runtime that does not support it is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { }
        }

        /// <summary>Starts, restarts or stops the listeners as the settings now say.</summary>
        public static void ApplySettings()
        {
            lock (_gate)
            {
                // Both listeners always stop first, so ports are released before rebinding and a
                // disabled setting simply leaves them off.
                StopListeners();
                LastError = ""; CertError = ""; LinkError = "";
                SettingsStore s = Store.Settings;
                // Listeners are started only when settings exist and neither Store.CloudMode nor
                // Store.KitchenMode is set.
                bool local = s != null && !Store.CloudMode && !Store.KitchenMode;
                if (local && s.GetBool("web_enabled", false))
                {
                    // A licence refusal leaves its text in LastError and starts nothing, but the
                    // link listener below is still considered.
                    if (!License.Allows("web")) LastError = License.LockedText("web");
                    else StartMain(s);
                }
                // The link listener does not depend on web_enabled; it needs only the primary role
                // and the link licence.
                if (local && TillLink.IsPrimary && License.Allows("link")) StartLink(s);
            }
            // Beacon, cluster and relay are applied outside _gate, each in its own try, so one
            // failure is logged and does not stop the rest.
            try { TillLink.ApplyBeacon(); } catch (Exception ex) { Store.Log(ex); }
            if (!_clusterStarted)
            {
                _clusterStarted = true;
                try { TillLink.ApplyCluster(); } catch (Exception ex) { Store.Log(ex); }
            }
            try { Relay.ApplySettings(); } catch (Exception ex) { Store.Log(ex); }
        }

        public static void Stop()
        {
            lock (_gate) StopListeners();
            try { TillLink.StopBeacon(); } catch (Exception) { }
        }

        static void StopListeners()
        {
            if (_main != null) { _main.Stop(); _main = null; }
            if (_link != null) { _link.Stop(); _link = null; }
        }

        static void StartMain(SettingsStore s)
        {
            int port = s.GetInt("web_port", 8090);
            // The trimmed value is used for parsing, while BindIp keeps the raw setting; Url trims
            // it again before use.
            string bind = s.Get("web_bind", "").Trim();
            BindIp = s.Get("web_bind", "");
            IPAddress addr = HarnessGuard.AnyAddress;
            if (bind.Length > 0 && bind != "0.0.0.0" && bind != "*" && !IPAddress.TryParse(bind, out addr))
            {
                LastError = L.T("web_bad_bind", bind);
                return;
            }
            // Under the test harness, any non-loopback address is forced to loopback.
            if (HarnessGuard.Active && !IPAddress.IsLoopback(addr)) addr = IPAddress.Loopback;
            X509Certificate2 cert = null;
            // Certificate choice: the configured one via Certs.Load first. Only when neither
            // web_cert_file nor web_cert_thumbprint is set does it fall back to the till's own
            // certificate. If a configured certificate fails, the server runs on plain HTTP with
            // Certs.Load's error in CertError.
            if (s.GetBool("web_https", false))
            {
                string error;
                cert = Certs.Load(out error);
                if (cert == null)
                {
                    string own;
                    cert = s.Get("web_cert_file", "").Trim().Length == 0 && s.Get("web_cert_thumbprint", "").Trim().Length == 0
                        ? TillCert.Load(out own) : null;
                    if (cert == null) CertError = error;
                }
            }
            try
            {
                // If Start throws (for example, a busy port), _main is reset to null in the catch,
                // so Running stays false.
                _main = new Listener(addr, port, cert, false);
                _main.Start();
                StartedAt = DateTime.Now;
                // The request counter restarts with every successful start of the main listener.
                Interlocked.Exchange(ref _requests, 0);
                Store.Log("web: listening on " + addr + ":" + port.ToString(Fmt.Inv) + (cert != null ? " (https)" : "")
                    + (CertError.Length > 0 ? " - https off: " + CertError : ""));
            }
            catch (Exception ex)
            {
                _main = null;
                // A port already in use gets the localized web_port_busy text; any other failure
                // keeps the exception message.
                LastError = ex is SocketException && ((SocketException)ex).SocketErrorCode == SocketError.AddressAlreadyInUse
                    ? L.T("web_port_busy", port) : ex.Message;
                Store.Log("web: cannot listen on port " + port.ToString(Fmt.Inv) + ": " + ex.Message);
            }
        }

        static void StartLink(SettingsStore s)
        {
            int port = s.GetInt("link_port", TillLink.DefaultLinkPort);
            string error;
            // The link listener is always HTTPS: the till's own certificate, else the configured
            // web certificate, else it is not started and LinkError is set.
            X509Certificate2 cert = TillCert.Load(out error);
            // Where the till cannot make its own (no Windows certificate enrolment, e.g. under
            // Mono), the certificate configured for the web server serves the link; it is pinned
            // by its fingerprint all the same.
            string configured;
            if (cert == null) cert = Certs.Load(out configured);
            if (cert == null)
            {
                LinkError = L.T("link_no_cert", error);
                Store.Log("till link: no certificate for the link listener: " + error);
                return;
            }
            try
            {
                // Binds to HarnessGuard.AnyAddress regardless of web_bind; Serve then accepts only
                // private addresses on this listener.
                _link = new Listener(HarnessGuard.AnyAddress, port, cert, true);
                _link.Start();
                // Only the first 16 characters of the certificate fingerprint go into the log
                // line.
                Store.Log("till link: listening on port " + port.ToString(Fmt.Inv) + " (https, " + TillCert.Fingerprint(cert).Substring(0, 16) + "…)");
            }
            catch (Exception ex)
            {
                _link = null;
                LinkError = L.T("link_port_busy", port, ex.Message);
                Store.Log("till link: cannot listen on port " + port.ToString(Fmt.Inv) + ": " + ex.Message);
            }
        }

        // ================================================================ addresses

        /// <summary>The address a browser on the shop's network opens: the given host, else the
        /// bound address, else this PC's first LAN address.</summary>
        public static string Url(string host)
        {
            string h = (host ?? "").Trim();
            if (h.Length == 0)
            {
                string b = (BindIp ?? "").Trim();
                if (b.Length > 0 && b != "0.0.0.0" && b != "::" && b != "*") h = b;
                else
                {
                    List<string> ips = null;
                    try { ips = NetInfo.LocalIPs(); } catch (Exception) { }
                    h = ips != null && ips.Count > 0 ? ips[0] : "127.0.0.1";
                }
            }
            if (h.IndexOf(':') >= 0 && !h.StartsWith("[", StringComparison.Ordinal)) h = "[" + h + "]";
            return (Https ? "https://" : "http://") + h + ":" + Port.ToString(Fmt.Inv) + "/";
        }

        /// <summary>True for an address of this computer or of a private network (10/8,
        /// 172.16/12, 192.168/16, 169.254/16, IPv6 link-local and unique-local).</summary>
        public static bool IsPrivate(string ip)
        {
            IPAddress a;
            string s = (ip ?? "").Trim();
            // Brackets are stripped so "[::1]" parses like "::1"; text that still does not parse
            // counts as not private.
            if (s.StartsWith("[", StringComparison.Ordinal) && s.EndsWith("]", StringComparison.Ordinal)) s = s.Substring(1, s.Length - 2);
            if (!IPAddress.TryParse(s, out a)) return false;
            if (IPAddress.IsLoopback(a)) return true;
            if (a.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (a.IsIPv4MappedToIPv6) return IsPrivate(a.MapToIPv4().ToString());
                byte[] v6 = a.GetAddressBytes();
                // Masking the low bit of the first byte matches both FC and FD, which is the
                // unique-local range fc00::/7.
                return a.IsIPv6LinkLocal || (v6[0] & 0xFE) == 0xFC;
            }
            byte[] b = a.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }

        /// <summary>Who may use the main server: this computer always; with web_allow_ips only
        /// the addresses (or prefixes) listed; with web_lan_only only private addresses.</summary>
        static bool Admitted(string ip)
        {
            IPAddress a;
            // Loopback is admitted before any list is consulted, so the till itself can always
            // reach its own server.
            if (IPAddress.TryParse(ip ?? "", out a) && IPAddress.IsLoopback(a)) return true;
            SettingsStore s = Store.Settings;
            // Without loaded settings, no other address is admitted.
            if (s == null) return false;
            string allow = s.Get("web_allow_ips", "").Trim();
            if (allow.Length > 0)
            {
                // The IPv4-mapped prefix is dropped so listed IPv4 entries match a mapped caller.
                string plain = ip.StartsWith("::ffff:", StringComparison.OrdinalIgnoreCase) ? ip.Substring(7) : ip;
                foreach (string part in allow.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // A trailing '*' is removed, so "192.168.1.*" becomes the prefix "192.168.1."
                    // and matches 192.168.1.40. An entry not ending in a dot matches only that
                    // exact address.
                    string p = part.Trim().TrimEnd('*');
                    if (p.Length > 0 && (plain == p || (p.EndsWith(".", StringComparison.Ordinal) && plain.StartsWith(p, StringComparison.Ordinal)))) return true;
                }
                // A non-empty allow list decides alone; web_lan_only is not consulted then.
                return false;
            }
            // With no allow list, everyone is admitted unless web_lan_only is on, in which case
            // only IsPrivate addresses are.
            return !s.GetBool("web_lan_only", false) || IsPrivate(ip);
        }

        // ================================================================ the log

        static void Note(Request r, int status, long ms)
        {
            string line = DateTime.Now.ToString("HH:mm:ss", Fmt.Inv) + "  " + r.Ip + "  " + r.Method + " " + r.Path + "  "
                + status.ToString(Fmt.Inv) + "  " + ms.ToString(Fmt.Inv) + " ms" + (r.Link ? "  (link)" : "");
            lock (_log)
            {
                _log.Add(line);
                // Drops the oldest lines once the list passes LogLines, keeping the newest 200.
                if (_log.Count > LogLines) _log.RemoveRange(0, _log.Count - LogLines);
            }
            // The line is copied to the store log only when web_log is on, and errors from that
            // are swallowed.
            try { if (Store.Settings != null && Store.Settings.GetBool("web_log", false)) Store.Log("web: " + line); }
            catch (Exception) { }
        }

        /// <summary>The latest requests, oldest first.</summary>
        public static List<string> RecentLog()
        {
            // Returns a copy taken under the lock, so the caller can enumerate it while requests
            // keep arriving.
            lock (_log) return new List<string>(_log);
        }

        // ================================================================ one connection

        sealed class Listener
        {
            /// <summary>
            /// One TCP socket plus its accept thread; Cert null means plain HTTP, and _isLink picks
            /// admission and routing in Serve.
            /// </summary>
            readonly TcpListener _tcp;
            readonly bool _isLink;
            /// <summary>
            /// Volatile because the accept thread and other threads' getters read it; Stop clears
            /// it before closing the socket so Loop treats the resulting exception as shutdown.
            /// </summary>
            volatile bool _run;
            Thread _thread;
            public readonly int Port;
            public readonly X509Certificate2 Cert;

            public Listener(IPAddress addr, int port, X509Certificate2 cert, bool isLink)
            {
                _tcp = new TcpListener(addr, port);
                Port = port;
                Cert = cert;
                _isLink = isLink;
            }

            public bool Alive { get { return _run; } }

            public void Start()
            {
                // Listens with a pending-connection backlog of 64.
                _tcp.Start(64);
                _run = true;
                // A background thread, so it does not keep the process alive on exit.
                _thread = new Thread(Loop) { IsBackground = true, Name = BrandPack.Name + (_isLink ? " link listener" : " web listener") };
                _thread.Start();
            }

            public void Stop()
            {
                _run = false;
                // Stopping the socket makes the blocked AcceptTcpClient throw, which ends Loop
                // because _run is already false.
                try { _tcp.Stop(); } catch (Exception) { }
            }

            void Loop()
            {
                while (_run)
                {
                    TcpClient c;
                    try { c = _tcp.AcceptTcpClient(); }
                    catch (Exception)
                    {
                        // While still running, an accept error pauses 200 ms before retrying, so
                        // repeated failures do not spin the thread.
                        if (!_run) return;
                        Thread.Sleep(200);
                        continue;
                    }
                    // Each connection is served on the thread pool, and the loop returns to
                    // accepting at once; Cert and _isLink are readonly, so every job sees the
                    // values set at construction.
                    ThreadPool.QueueUserWorkItem(delegate { Serve(c, Cert, _isLink); });
                }
            }
        }

        /// <summary>
        /// One parsed request; Read lowercases header names, and a null Body means it was refused
        /// as too large or chunked.
        /// </summary>
        sealed class Request
        {
            public string Method = "";
            public string Target = "";
            public string Path = "";
            public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.Ordinal);
            public byte[] Body = new byte[0];
            public string Ip = "";
            public bool Secure;
            public bool Link;
            /// <summary>
            /// Built lazily on first use of Form and reused afterwards.
            /// </summary>
            Dictionary<string, string> _form;

            /// <summary>The urlencoded body (a POST) or the query (a GET).</summary>
            public Dictionary<string, string> Form
            {
                get
                {
                    if (_form != null) return _form;
                    string ct = Header("content-type");
                    // Parsed only for a POST with no content type or a urlencoded one; every other
                    // case gives an empty map, and Arg then falls back to Query.
                    if (Method == "POST" && (ct.Length == 0 || ct.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)))
                        _form = ParsePairs(Encoding.UTF8.GetString(Body));
                    else _form = new Dictionary<string, string>(StringComparer.Ordinal);
                    return _form;
                }
            }

            public string Header(string name)
            {
                string v;
                return Headers.TryGetValue(name, out v) ? v : "";
            }

            public string Arg(string name)
            {
                string v;
                // A body field wins over a query parameter of the same name.
                if (Form.TryGetValue(name, out v)) return v;
                return Query.TryGetValue(name, out v) ? v : "";
            }

            public string Cookie(string name)
            {
                // Takes the first pair whose trimmed name matches exactly (case-sensitive); a
                // missing header or cookie gives "".
                foreach (string part in Header("cookie").Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq > 0 && part.Substring(0, eq).Trim() == name) return part.Substring(eq + 1).Trim();
                }
                return "";
            }
        }

        sealed class Response
        {
            public int Status = 200;
            public string Type = "text/plain; charset=utf-8";
            public byte[] Body = new byte[0];
            public List<string> Extra = new List<string>();
        }

        static Dictionary<string, string> ParsePairs(string text)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            // Empty segments from "a=1&&b=2" are skipped, a part without '=' maps to "", and a
            // repeated key keeps its first value, so "a=1&a=2" gives a=1.
            foreach (string part in (text ?? "").Split('&'))
            {
                if (part.Length == 0) continue;
                int eq = part.IndexOf('=');
                string k = Unescape(eq < 0 ? part : part.Substring(0, eq));
                string v = eq < 0 ? "" : Unescape(part.Substring(eq + 1));
                if (!d.ContainsKey(k)) d[k] = v;
            }
            return d;
        }

        static string Unescape(string s)
        {
            // '+' becomes a space before percent-decoding, so "%2B" still ends up as '+'; if
            // unescaping throws, the raw text is kept.
            try { return Uri.UnescapeDataString(s.Replace('+', ' ')); }
            catch (Exception) { return s; }
        }

        static void Serve(TcpClient client, X509Certificate2 cert, bool isLink)
        {
            using (client)
            {
                // Declared outside the try so finally disposes whichever stream is current,
                // including the SslStream once it wraps the network stream.
                Stream stream = null;
                try
                {
                    // 15-second read and write timeouts bound how long a slow or silent client can
                    // hold a pool thread.
                    client.ReceiveTimeout = 15000;
                    client.SendTimeout = 15000;
                    string ip = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                    // The IPv4-mapped prefix is stripped so admission checks and log lines see the
                    // plain dotted address.
                    if (ip.StartsWith("::ffff:", StringComparison.OrdinalIgnoreCase)) ip = ip.Substring(7);
                    stream = client.GetStream();
                    // Admission happens before the TLS handshake, and a refused caller is closed
                    // without any reply. The link listener requires a private address; the main
                    // one uses Admitted.
                    if (isLink ? !IsPrivate(ip) : !Admitted(ip)) return;
                    if (cert != null)
                    {
                        var ssl = new SslStream(stream, false);
                        stream = ssl;
                        // Server-side TLS 1.2 only, with no client certificate and no revocation
                        // check; a failed handshake ends up in the AuthenticationException catch.
                        ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                    }
                    // Timing starts after the handshake and is read after Write, so the logged
                    // milliseconds cover parsing, handling and sending.
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    Request r = Read(stream, ip);
                    // A malformed, oversized-header or truncated request is closed without a
                    // response.
                    if (r == null) return;
                    r.Secure = cert != null;
                    r.Link = isLink;
                    Response resp;
                    // A null Body (over MaxBody or chunked) gets 413 without calling any handler.
                    if (r.Body == null) resp = Text(413, "too large");
                    else
                    {
                        try { resp = isLink ? HandleLink(r) : HandleMain(r); }
                        catch (Exception ex)
                        {
                            Store.Log("web: " + r.Method + " " + r.Path + ": " + ex);
                            // A handler exception is logged with method and path and answered with
                            // a generic JSON 500.
                            resp = Json(500, "{\"ok\":false,\"error\":\"server\"}");
                        }
                    }
                    // Counts every response written, including 413 and 500.
                    Interlocked.Increment(ref _requests);
                    // HEAD gets the headers only; the body bytes are not sent.
                    Write(stream, resp, r.Method == "HEAD");
                    Note(r, resp.Status, watch.ElapsedMilliseconds);
                }
                catch (IOException) { }
                catch (SocketException) { }
                catch (AuthenticationException) { }
                catch (ObjectDisposedException) { }
                catch (Exception ex) { Store.Log("web: connection: " + ex.Message); }
                finally { if (stream != null) try { stream.Dispose(); } catch (Exception) { } }
            }
        }

        /// <summary>One request off the stream; its Body is null when it is too large.</summary>
        static Request Read(Stream s, string ip)
        {
            // The header block is read one byte at a time up to the blank line, so no body bytes
            // are consumed into it; over 32 KiB or an early end of stream gives null.
            var head = new MemoryStream();
            int matched = 0;
            while (matched < 4)
            {
                int b = s.ReadByte();
                if (b < 0) return null;
                head.WriteByte((byte)b);
                if (head.Length > 32 * 1024) return null;
                // matched counts progress through "\r\n\r\n": a '\r' at 0 or 2 and a '\n' at 1 or
                // 3 advance it. Any other '\r' restarts at 1, and any other byte resets to 0, so
                // "\r\n\r\n" goes 1, 2, 3, 4 and ends the loop.
                matched = (b == '\r' && (matched == 0 || matched == 2)) || (b == '\n' && (matched == 1 || matched == 3)) ? matched + 1 : (b == '\r' ? 1 : 0);
            }
            string[] lines = Encoding.UTF8.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            // The request line needs at least three space-separated parts (method, target,
            // version), or the connection is dropped.
            if (first.Length < 3) return null;
            var r = new Request { Method = first[0].ToUpperInvariant(), Target = first[1], Ip = ip };
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0) continue;
                string k = lines[i].Substring(0, colon).Trim().ToLowerInvariant();
                string v = lines[i].Substring(colon + 1).Trim();
                // A repeated header has its values joined with ", " under one lowercase key.
                r.Headers[k] = r.Headers.ContainsKey(k) ? r.Headers[k] + ", " + v : v;
            }
            string target = r.Target;
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                int slash = target.IndexOf('/', target.IndexOf("//", StringComparison.Ordinal) + 2);
                target = slash < 0 ? "/" : target.Substring(slash);
                r.Target = target;
            }
            int q = target.IndexOf('?');
            // The path is percent-decoded with backslashes turned into slashes, while the query is
            // split from the raw target and decoded pair by pair.
            r.Path = Unescape(q < 0 ? target : target.Substring(0, q)).Replace('\\', '/');
            if (q >= 0) r.Query = ParsePairs(target.Substring(q + 1));
            if (r.Path.Length == 0) r.Path = "/";

            long length = 0;
            // Any Transfer-Encoding yields a null Body, so chunked requests are answered 413 and
            // their body is never read.
            if (r.Header("transfer-encoding").Length > 0) { r.Body = null; return r; }
            // Content-Length must be plain digits (NumberStyles.None); a sign or other text makes
            // the request unreadable and the connection closes.
            if (r.Header("content-length").Length > 0 && !long.TryParse(r.Header("content-length"), NumberStyles.None, CultureInfo.InvariantCulture, out length)) return null;
            if (length > MaxBody) { r.Body = null; return r; }
            if (length > 0)
            {
                // Clients that send Expect: 100-continue get the interim reply first, so they go
                // on to send the body that is read next.
                if (r.Header("expect").Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                {
                    byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                    s.Write(cont, 0, cont.Length);
                    s.Flush();
                }
                byte[] body = new byte[length];
                int got = 0;
                // Reads until exactly length bytes have arrived; an early end of stream returns
                // null.
                while (got < length)
                {
                    int n = s.Read(body, got, (int)length - got);
                    if (n <= 0) return null;
                    got += n;
                }
                r.Body = body;
            }
            return r;
        }

        static string Reason(int status)
        {
            // Unlisted codes get a generic phrase: 500 gives "Server Error" and 418 gives
            // "Status".
            switch (status)
            {
                case 200: return "OK";
                case 302: return "Found";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 413: return "Payload Too Large";
                case 429: return "Too Many Requests";
                case 503: return "Service Unavailable";
                default: return status >= 500 ? "Server Error" : "Status";
            }
        }

        /// <summary>
        /// Every response closes the connection, so each connection carries one request; no-store
        /// and nosniff are sent on all of them.
        /// </summary>
        static void Write(Stream s, Response r, bool head)
        {
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(r.Status.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(Reason(r.Status)).Append("\r\n");
            sb.Append("Content-Type: ").Append(r.Type).Append("\r\n");
            sb.Append("Content-Length: ").Append(r.Body.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            sb.Append("Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n");
            // An Extra line containing CR or LF is dropped, so a header value cannot add further
            // header lines or end the header block early.
            foreach (string e in r.Extra)
                if (e.IndexOf('\r') < 0 && e.IndexOf('\n') < 0) sb.Append(e).Append("\r\n");
            sb.Append("\r\n");
            byte[] h = Encoding.UTF8.GetBytes(sb.ToString());
            s.Write(h, 0, h.Length);
            // Content-Length still states the body size for HEAD, though the body itself is not
            // written.
            if (!head && r.Body.Length > 0) s.Write(r.Body, 0, r.Body.Length);
            s.Flush();
        }

        static Response Text(int status, string text)
        {
            return new Response { Status = status, Type = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(text ?? "") };
        }

        static Response Json(int status, string json)
        {
            return new Response { Status = status, Type = "application/json; charset=utf-8", Body = Encoding.UTF8.GetBytes(json ?? "{}") };
        }

        static Response Html(string html)
        {
            return new Response { Status = 200, Type = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes(html ?? "") };
        }

        static Response Redirect(string to)
        {
            var r = Text(302, "");
            r.Extra.Add("Location: " + to);
            return r;
        }

        // ================================================================ the main site

        static Response HandleMain(Request r)
        {
            // Public routes (ping, link API, price checker, feed, manifest, icon, login, logout)
            // are matched before the session check, so they work without the pm cookie.
            string p = r.Path;
            if (p == "/ping") return Text(200, "pong " + Version);
            // Link API calls reaching the main listener go through the same handler, which demands
            // a signature or, here only, a signed-in session.
            if (p.StartsWith("/api/link/", StringComparison.Ordinal)) return HandleLinkApi(r);
            if (PriceChecker.IsRoute(p))
            {
                // The price checker gets query and form merged into one map, with form values
                // overriding query values of the same name.
                var merged = new Dictionary<string, string>(r.Query, StringComparer.Ordinal);
                foreach (KeyValuePair<string, string> kv in r.Form) merged[kv.Key] = kv.Value;
                PriceChecker.Reply pc = PriceChecker.Handle(r.Method, p, r.Headers, merged, r.Ip);
                var resp = new Response { Status = pc.Status, Type = pc.Type, Body = Encoding.UTF8.GetBytes(pc.Body ?? "") };
                resp.Extra.AddRange(pc.Extra);
                return resp;
            }
            int fs; string ft; byte[] fb;
            // The feed header name is lowercased because Read stored every header key in lower
            // case; the raw target is passed so the feed sees the original query text.
            if (DataFeed.Serve(r.Target, r.Query, r.Header(DataFeed.HeaderName.ToLowerInvariant()), out fs, out ft, out fb))
                return new Response { Status = fs, Type = ft, Body = fb ?? new byte[0] };
            if (p == "/manifest.webmanifest") return Manifest();
            if (p == "/icon.png") return Icon();
            if (p == "/login") return Login(r);
            if (p == "/logout")
            {
                // Logout ends the session on the server and clears the cookie with Max-Age=0, then
                // redirects to the relative "login".
                Sessions.End(r.Cookie("pm"));
                var bye = Redirect("login");
                bye.Extra.Add("Set-Cookie: pm=; Path=/; Max-Age=0; HttpOnly; SameSite=Lax");
                return bye;
            }

            WebSession ses = Sessions.Find(r.Cookie("pm"));
            User who = ses == null ? null : Store.FindUser(ses.UserId);
            bool api = p.StartsWith("/api/", StringComparison.Ordinal);
            // The session must resolve to an existing active user who still passes Manager.
            // Otherwise the session is ended, API calls get a JSON 401 and pages redirect to
            // login, keeping any lang parameter.
            if (who == null || !who.Active || !Manager(who))
            {
                if (ses != null) Sessions.End(ses.Token);
                return api ? Json(401, "{\"ok\":false,\"error\":\"login\"}") : Redirect("login" + (r.Query.ContainsKey("lang") ? "?lang=" + Uri.EscapeDataString(r.Query["lang"]) : ""));
            }
            string lang;
            r.Query.TryGetValue("lang", out lang);

            // Only POSTs under /api/ are handled here; a POST to any other path gets 405 below.
            if (r.Method == "POST" && api)
            {
                // Every change is checked against the page's own token, so another site's page
                // cannot post in the manager's name.
                string csrf;
                r.Form.TryGetValue("_csrf", out csrf);
                // The _csrf field must equal the session's Csrf token, compared with
                // TillSigning.SameHex; /manage embeds that token in its page.
                if (string.IsNullOrEmpty(csrf) || !TillSigning.SameHex(csrf, ses.Csrf)) return Json(403, "{\"ok\":false,\"error\":\"csrf\"}");
                string by = who.Name;
                // Each write route also needs its own right beyond Manager: credit payments need
                // "credit", expenses and payables need "expenses".
                switch (p)
                {
                    case "/api/credit/pay":
                        if (!Perms.Can(who, "credit")) return Json(403, "{\"ok\":false,\"error\":\"right\"}");
                        return Json(200, WebManage.CreditPay(r.Form, by));
                    case "/api/expense":
                        if (!Perms.Can(who, "expenses")) return Json(403, "{\"ok\":false,\"error\":\"right\"}");
                        return Json(200, WebManage.AddExpense(r.Form, by));
                    case "/api/payable":
                        if (!Perms.Can(who, "expenses")) return Json(403, "{\"ok\":false,\"error\":\"right\"}");
                        return Json(200, WebManage.AddPayable(r.Form, by));
                }
                return Json(404, "{\"ok\":false,\"error\":\"not_found\"}");
            }
            if (r.Method != "GET" && r.Method != "HEAD") return Text(405, "method");

            switch (p)
            {
                case "/":
                case "/index.html":
                    return Html(Dashboard.Page(lang));
                case "/api/dashboard":
                    {
                        DateTime d = Fmt.ParseDate(r.Arg("date"));
                        // A missing or unparseable date means today, and any time part is dropped.
                        return Json(200, Dashboard.Json(d == DateTime.MinValue ? DateTime.Today : d.Date, who));
                    }
                case "/manage":
                    // The manage page receives this session's CSRF token in place of its
                    // __PM_CSRF__ marker.
                    return Html(WebManage.Page(Dashboard.Arabic(lang)).Replace("__PM_CSRF__", ses.Csrf));
                case "/api/report":
                    {
                        DateTime from = Fmt.ParseDate(r.Arg("from")), to = Fmt.ParseDate(r.Arg("to"));
                        // from defaults to today; a missing to, or one before from, collapses the
                        // report to the single day from.
                        if (from == DateTime.MinValue) from = DateTime.Today;
                        if (to == DateTime.MinValue || to < from) to = from;
                        return Json(200, WebManage.ReportJson(from.Date, to.Date));
                    }
                case "/api/credit":
                    return Json(200, WebManage.CreditJson());
                case "/api/credit/statement":
                    return Json(200, WebManage.StatementJson(r.Arg("id")));
                case "/api/payables":
                    return Json(200, WebManage.PayablesJson());
                case "/inventory":
                    return Html(Inventory(Dashboard.Arabic(lang)));
            }
            // Unknown paths under /api/ get a JSON 404 and others a plain-text 404.
            return api ? Json(404, "{\"ok\":false,\"error\":\"not_found\"}") : Text(404, "not found");
        }

        /// <summary>The pages are for managers: an administrator or an account with the reports right.</summary>
        static bool Manager(User u) { return u != null && (u.IsAdmin || Perms.Can(u, "reports")); }

        static Response Login(Request r)
        {
            string lang = r.Arg("lang");
            // A GET only shows the form; credentials are checked on POST.
            if (r.Method != "POST") return Html(Dashboard.LoginPage("", lang));
            bool ar = Dashboard.Arabic(lang);
            // The per-IP limit is checked before the password, so a blocked address gets the wait
            // message even with a correct password.
            if (!Sessions.MayTry(r.Ip))
                return Html(Dashboard.LoginPage(ar ? "محاولات كثيرة، حاول بعد قليل" : "Too many tries - wait a few minutes", lang));
            string name = r.Arg("user").Trim(), pass = r.Arg("pass");
            User u = name.Length == 0 ? null : Store.FindUserByName(name);
            // An empty password, an unknown name or an inactive user is refused the same way as a
            // wrong password.
            bool ok = u != null && u.Active && pass.Length > 0 && Store.VerifyPassword(u, pass);
            if (!ok)
            {
                // The failure counts against the caller's address, and the attempted name is
                // logged.
                Sessions.Failed(r.Ip);
                Store.Log("web: failed login as '" + name + "' from " + r.Ip);
                return Html(Dashboard.LoginPage(ar ? "الاسم أو كلمة السر غير صحيحة" : "Wrong name or password", lang));
            }
            // A successful login clears that address's failure history.
            Sessions.Cleared(r.Ip);
            WebSession s = Sessions.Begin(u);
            Store.Log("web: " + u.Name + " signed in from " + r.Ip);
            var resp = Redirect("./" + (lang.Length > 0 ? "?lang=" + Uri.EscapeDataString(lang) : ""));
            // The cookie is HttpOnly and SameSite=Lax, Secure only over TLS, with no Max-Age;
            // expiry is enforced server-side by Sessions.
            resp.Extra.Add("Set-Cookie: pm=" + s.Token + "; Path=/; HttpOnly; SameSite=Lax" + (r.Secure ? "; Secure" : ""));
            return resp;
        }

        static Response Manifest()
        {
            // A web app manifest whose start_url and icon path are relative, so it works under
            // whatever host and port the page was opened on.
            var o = JsonText.Obj().Set("name", Brand.Name).Set("short_name", Brand.Name).Set("start_url", "./")
                .Set("display", "standalone").Set("background_color", "#263238").Set("theme_color", "#263238")
                .Set("icons", new List<object> { JsonText.Obj().Set("src", "icon.png").Set("sizes", "192x192").Set("type", "image/png") });
            return new Response { Type = "application/manifest+json; charset=utf-8", Body = Encoding.UTF8.GetBytes(JsonText.Write(o)) };
        }

        /// <summary>
        /// The PNG bytes, built on the first request and served from memory afterwards.
        /// </summary>
        static byte[] _icon;

        /// <summary>The home-screen icon: the brand's first letter on the dashboard's colour.</summary>
        static Response Icon()
        {
            try
            {
                if (_icon == null)
                {
                    // A 192×192 image filled with the dashboard colour and the brand's first
                    // letter centred in white.
                    using (var bmp = new Bitmap(192, 192))
                    using (Graphics g = Graphics.FromImage(bmp))
                    using (var back = new SolidBrush(Color.FromArgb(38, 50, 56)))
                    using (var font = new Font(FontFamily.GenericSansSerif, 96f, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (var ms = new MemoryStream())
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.FillRectangle(back, 0, 0, 192, 192);
                        // Falls back to "P" when Brand.Name is empty.
                        string letter = Brand.Name.Length > 0 ? Brand.Name.Substring(0, 1).ToUpperInvariant() : "P";
                        using (var f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                            g.DrawString(letter, font, Brushes.White, new RectangleF(0, 0, 192, 192), f);
                        bmp.Save(ms, ImageFormat.Png);
                        _icon = ms.ToArray();
                    }
                }
                return new Response { Type = "image/png", Body = _icon };
            }
            catch (Exception ex)
            {
                Store.Log("web: icon: " + ex.Message);
                return Text(404, "no icon");
            }
        }

        /// <summary>The stock page: every active product that keeps stock, the lowest first.</summary>
        static string Inventory(bool ar)
        {
            var rows = new List<Product>();
            List<Product> all = null;
            // Copying Store.Products is retried up to three times, 30 ms apart, when it throws
            // InvalidOperationException; if all three fail, the page shows no rows.
            for (int tries = 0; all == null && tries < 3; tries++)
            {
                try { all = new List<Product>(Store.Products); }
                catch (InvalidOperationException) { Thread.Sleep(30); }
            }
            // Every active product is listed; untracked ones show "-" for par.
            foreach (Product p in all ?? new List<Product>()) if (p.Active) rows.Add(p);
            rows.Sort((a, b) =>
            {
                // Tracked products at or below par sort first (key 0), all others after (key 1),
                // and ties are ordered by name ignoring case; so a tracked item with stock 2 and
                // par 5 comes before any untracked item.
                int c = (a.Tracked && a.Stock <= a.Par ? 0 : 1).CompareTo(b.Tracked && b.Stock <= b.Par ? 0 : 1);
                return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            var sb = new StringBuilder(16 * 1024);
            // Every name from data passes through Dashboard.H, and the language choice sets both
            // the lang and dir attributes.
            sb.Append("<!doctype html><html lang=\"").Append(ar ? "ar" : "en").Append("\" dir=\"").Append(ar ? "rtl" : "ltr").Append("\"><head>")
              .Append("<meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta name=\"robots\" content=\"noindex\">")
              .Append("<title>").Append(Dashboard.H(Brand.Name)).Append("</title><style>").Append(Dashboard.CssText).Append("</style></head><body>")
              .Append("<header><div><h1>").Append(Dashboard.H(Store.Settings.Get("shop_name", ""))).Append("</h1><small>")
              .Append(ar ? "المخزون" : "Inventory").Append("</small></div><div><a href=\"./").Append(ar ? "?lang=ar" : "?lang=en").Append("\">")
              .Append(ar ? "لوحة المتابعة" : "Dashboard").Append("</a></div></header><main><table><tr><th>")
              .Append(ar ? "الصنف" : "Product").Append("</th><th>").Append(ar ? "الفئة" : "Category").Append("</th><th class=\"n\">")
              .Append(ar ? "الرصيد" : "Stock").Append("</th><th class=\"n\">").Append(ar ? "الحد" : "Par").Append("</th></tr>");
            foreach (Product p in rows)
            {
                bool low = p.Tracked && p.Stock <= p.Par;
                // A row is red when stock is 0 or below (even if untracked), orange when tracked
                // and at or below par, and unmarked otherwise.
                sb.Append("<tr><td").Append(p.Stock <= 0 ? " class=\"red\"" : low ? " class=\"orange\"" : "").Append('>').Append(Dashboard.H(p.Name))
                  .Append("</td><td>").Append(Dashboard.H(p.Category)).Append("</td><td class=\"n\">").Append(Dashboard.H(Fmt.Qty(p.Stock, p.Unit)))
                  .Append("</td><td class=\"n\">").Append(p.Tracked ? Dashboard.H(Fmt.Qty(p.Par)) : "-").Append("</td></tr>");
            }
            // An empty list gets a single "Nothing" row rather than a bare header.
            if (rows.Count == 0) sb.Append("<tr><td class=\"muted\">").Append(ar ? "لا يوجد" : "Nothing").Append("</td></tr>");
            sb.Append("</table></main></body></html>");
            return sb.ToString();
        }

        // ================================================================ the till link

        static Response HandleLink(Request r)
        {
            // The link listener exposes only /ping and the /api/link/ routes; everything else gets
            // 404.
            if (r.Path == "/ping") return Text(200, "pong " + Version);
            if (r.Path.StartsWith("/api/link/", StringComparison.Ordinal)) return HandleLinkApi(r);
            return Text(404, "not found");
        }

        static Response HandleLinkApi(Request r)
        {
            string p = r.Path;
            // Pairing is answered before any signature check and only to POST;
            // TillLink.PairRequest is told whether the connection is TLS and the caller's address.
            if (p == "/api/link/pair")
            {
                if (r.Method != "POST") return Text(405, "method");
                return Json(200, TillLink.PairRequest(r.Arg("till"), r.Arg("code"), r.Secure, r.Ip));
            }

            // Who asks: a paired till signs every request; a till linked the older way (main
            // server only) comes with a signed-in session.
            string till;
            // A signed request is verified over the method, raw target, headers and body, and a
            // failure is logged and answered with a 401 carrying the server's Unix time. Unsigned
            // requests pass only on the main listener with a live pm session, and then the till id
            // comes from the "till" argument.
            if (r.Header("x-till-sig").Length > 0)
            {
                string error;
                till = TillLink.Verify(r.Method, r.Target, r.Headers, r.Body ?? new byte[0], out error);
                if (till == null)
                {
                    Store.Log("till link: refused " + r.Method + " " + p + " from " + r.Ip + ": " + error);
                    return Json(401, "{\"ok\":false,\"error\":" + Dashboard.Q(error) + ",\"time\":" + TillLink.UnixNow().ToString(Fmt.Inv) + "}");
                }
            }
            else if (!r.Link && Sessions.Find(r.Cookie("pm")) != null)
                till = r.Arg("till");
            else return Json(401, "{\"ok\":false,\"error\":\"unsigned\",\"time\":" + TillLink.UnixNow().ToString(Fmt.Inv) + "}");

            if (p == "/api/link/ping") return Json(200, "{\"ok\":true,\"time\":" + TillLink.UnixNow().ToString(Fmt.Inv) + "}");
            if (p == "/api/link/unpair")
            {
                // Unpairing uses the verified or session till id, else the "till" argument; with
                // neither, it still answers ok without acting.
                string who = till.Length > 0 ? till : r.Arg("till");
                if (who.Length > 0) TillLink.PeerUnpaired(who);
                return Json(200, "{\"ok\":true}");
            }
            // Hold and restore routes are tried before the primary check, so they are answered
            // even on a till that is not primary; HoldRoute reads arguments through the delegate.
            string hold = TillLink.HoldRoute(p, key => r.Arg(key), till);
            if (hold != null) return Json(200, hold);
            string restore = TillLink.RestoreRoute(p, r.Query);
            if (restore != null) return Json(200, restore);
            // Every route after this point is served only by the primary till.
            if (!TillLink.IsPrimary) return Json(200, "{\"ok\":false,\"error\":\"not primary\"}");

            switch (p)
            {
                case "/api/link/version": return Json(200, TillLink.VersionJson());
                case "/api/link/have":
                    {
                        DateTime day = Fmt.ParseDate(r.Arg("date"));
                        if (day == DateTime.MinValue) return Json(400, "{\"ok\":false,\"error\":\"date\"}");
                        return Json(200, TillLink.HaveJson(day.Date, r.Arg("sums") == "1"));
                    }
                case "/api/link/restore/done":
                    return Json(200, TillLink.RestoreDone(r.Arg("id"), till.Length > 0 ? till : r.Arg("till"), r.Arg("result"), r.Arg("detail")));
                case "/api/link/next":
                    {
                        // peek=1 reads the next receipt number without taking it; otherwise a
                        // number is consumed.
                        int no = r.Arg("peek") == "1" ? Store.PeekReceiptNo() : Store.NextReceiptNo();
                        return Json(200, "{\"ok\":true,\"no\":" + no.ToString(Fmt.Inv) + "}");
                    }
                // Read-only routes above accept any method; the writing routes below require POST.
                case "/api/link/file": return LinkFile(r.Arg("name"));
            }
            if (r.Method != "POST") return Text(405, "method");
            // from is the request's "till" argument when present, else the verified or session
            // till id.
            string from = r.Arg("till").Length > 0 ? r.Arg("till") : till;
            switch (p)
            {
                case "/api/link/sale":
                    {
                        string again = r.Arg("again");
                        // An ordinary sale moves stock; a resend marked "again" moves it only when
                        // TillLink.RestoreMovesStock says so for that value.
                        bool stock = again.Length == 0 || TillLink.RestoreMovesStock(again);
                        return Json(200, Store.ImportLinkedSale(r.Arg("tsv"), from, stock));
                    }
                case "/api/link/credit": return Json(200, LinkCredit(r, from));
                case "/api/link/customer":
                    {
                        // A customer line needs a name or an id; otherwise it is refused without
                        // being stored.
                        if (r.Arg("name").Trim().Length == 0 && r.Arg("id").Trim().Length == 0) return Json(200, "{\"ok\":false,\"error\":\"customer\"}");
                        Store.EnsureCustomer(r.Arg("id"), r.Arg("name"), r.Arg("phone"), r.Arg("note"), r.Arg("taxno"), r.Arg("wholesale") == "1");
                        return Json(200, "{\"ok\":true}");
                    }
                case "/api/link/points": return Json(200, LinkPoints(r, from));
            }
            return Json(404, "{\"ok\":false,\"error\":\"not_found\"}");
        }

        /// <summary>The ledger line's stamp as the selling till made it (null without one).</summary>
        static Stamp LinkStamp(Request r)
        {
            long seq;
            // Needs a non-empty ev_till and an all-digit ev_seq above 0; otherwise the line is
            // booked without a stamp.
            if (r.Arg("ev_till").Length == 0 || !long.TryParse(r.Arg("ev_seq"), NumberStyles.None, CultureInfo.InvariantCulture, out seq) || seq <= 0) return null;
            return new Stamp { Till = r.Arg("ev_till"), Seq = seq, At = r.Arg("ev_at") };
        }

        /// <summary>A credit line from a linked till, booked once (its stamp makes a resend harmless).</summary>
        static string LinkCredit(Request r, string from)
        {
            string type = r.Arg("type");
            // Only CHARGE and PAYMENT are accepted.
            if (type != "CHARGE" && type != "PAYMENT") return "{\"ok\":false,\"error\":\"type\"}";
            // The -1 default makes a missing or unparseable amount fail the check below, while 0
            // is accepted.
            decimal amount = Fmt.ParseMoney(r.Arg("amount"), -1m);
            if (amount < 0) return "{\"ok\":false,\"error\":\"amount\"}";
            int receipt;
            // A missing or non-numeric receipt leaves 0.
            int.TryParse(r.Arg("receipt"), NumberStyles.Integer, CultureInfo.InvariantCulture, out receipt);
            Customer c = Store.EnsureCustomer(r.Arg("id"), r.Arg("name"), r.Arg("phone"), "", "", false);
            string note = r.Arg("note");
            string kind = r.Arg("kind");
            // A kind that differs from the type is appended to the note, so note "n" with kind "k"
            // becomes "n (k)", and an empty note becomes "(k)".
            if (kind.Length > 0 && kind != type) note = (note.Length > 0 ? note + " " : "") + "(" + kind + ")";
            Store.AppendCredit(type, c, amount, receipt, note, LinkStamp(r));
            Store.Log("till link: credit " + type + " " + Fmt.Money(amount) + " for " + c.Name + " from till " + from);
            return "{\"ok\":true}";
        }

        /// <summary>A points line from a linked till, booked once.</summary>
        static string LinkPoints(Request r, string from)
        {
            long points;
            // Points may be negative (a leading sign is allowed), but the value must parse.
            if (!long.TryParse(r.Arg("points"), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out points)) return "{\"ok\":false,\"error\":\"points\"}";
            if (r.Arg("type").Length == 0 || r.Arg("id").Length == 0) return "{\"ok\":false,\"error\":\"line\"}";
            int receipt;
            int.TryParse(r.Arg("receipt"), NumberStyles.Integer, CultureInfo.InvariantCulture, out receipt);
            DateTime time = DateTime.MinValue;
            // A time that does not match Fmt.DateTimeFormat leaves DateTime.MinValue in the entry.
            DateTime.TryParseExact(r.Arg("time"), Fmt.DateTimeFormat, Fmt.Inv, DateTimeStyles.None, out time);
            var e = new PointsEntry
            {
                Time = time, Type = r.Arg("type"), CustomerId = r.Arg("id"), CustomerName = r.Arg("name"),
                Points = points, ReceiptNo = receipt, Note = r.Arg("note"), By = r.Arg("by"),
            };
            Store.AppendPoints(e, LinkStamp(r));
            return "{\"ok\":true}";
        }

        /// <summary>The main till's copy of a master file a linked till pulls ("" when there is none).</summary>
        static Response LinkFile(string name)
        {
            string[] masters = { "products.txt", "customers.txt", "suppliers.txt", "credit.tsv", "points.tsv", "lots.tsv" };
            // Only names on this fixed list are served, so the name cannot point anywhere else in
            // the data directory.
            if (Array.IndexOf(masters, name) < 0) return Text(404, "not found");
            string path = System.IO.Path.Combine(Store.DataDir, name);
            string text = "";
            // A missing file gives 200 with an empty body. The file is opened with ReadWrite and
            // Delete sharing so other writers are not blocked, and a byte-order mark decides the
            // encoding.
            if (File.Exists(path))
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8, true))
                    text = sr.ReadToEnd();
            return Text(200, text);
        }

        // ================================================================ sessions

        sealed class WebSession
        {
            /// <summary>
            /// Token and Csrf are hex of 24 and 16 random bytes; Until is an absolute UTC time
            /// fixed at sign-in.
            /// </summary>
            public string Token = "";
            public string UserId = "";
            public string Csrf = "";
            public DateTime Until;
        }

        static class Sessions
        {
            static readonly Dictionary<string, WebSession> _all = new Dictionary<string, WebSession>(StringComparer.Ordinal);
            static readonly Dictionary<string, List<DateTime>> _fails = new Dictionary<string, List<DateTime>>(StringComparer.Ordinal);
            /// <summary>
            /// An address is blocked once it has 5 failures within the last 10 minutes.
            /// </summary>
            const int MaxFails = 5, FailMinutes = 10;

            static int Hours
            {
                // web_session_hours is clamped to 1–720, so 0 gives 1 hour and 1000 gives 720.
                get { int h = Store.Settings != null ? Store.Settings.GetInt("web_session_hours", 12) : 12; return Math.Max(1, Math.Min(720, h)); }
            }

            public static WebSession Begin(User u)
            {
                var s = new WebSession { Token = TillSigning.Hex(TillSigning.RandomBytes(24)), UserId = u.Id, Csrf = TillSigning.Hex(TillSigning.RandomBytes(16)), Until = DateTime.UtcNow.AddHours(Hours) };
                lock (_all)
                {
                    var gone = new List<string>();
                    // Expired sessions are swept from the whole table only when a new session
                    // begins; Find removes them one at a time as it meets them.
                    foreach (KeyValuePair<string, WebSession> kv in _all) if (kv.Value.Until < DateTime.UtcNow) gone.Add(kv.Key);
                    foreach (string k in gone) _all.Remove(k);
                    _all[s.Token] = s;
                }
                return s;
            }

            public static WebSession Find(string token)
            {
                if (string.IsNullOrEmpty(token)) return null;
                lock (_all)
                {
                    WebSession s;
                    if (!_all.TryGetValue(token, out s)) return null;
                    // Expiry is not extended by use: a session ends the configured number of hours
                    // after sign-in.
                    if (s.Until < DateTime.UtcNow) { _all.Remove(token); return null; }
                    return s;
                }
            }

            public static void End(string token)
            {
                if (string.IsNullOrEmpty(token)) return;
                lock (_all) _all.Remove(token);
            }

            public static bool MayTry(string ip)
            {
                lock (_fails)
                {
                    List<DateTime> l;
                    if (!_fails.TryGetValue(ip, out l)) return true;
                    // Old failures are pruned only here and by Cleared; Failed just appends.
                    l.RemoveAll(t => (DateTime.UtcNow - t).TotalMinutes > FailMinutes);
                    // The fifth recent failure blocks: a count of 5 returns false until the oldest
                    // one is more than 10 minutes old.
                    return l.Count < MaxFails;
                }
            }

            public static void Failed(string ip)
            {
                lock (_fails)
                {
                    List<DateTime> l;
                    if (!_fails.TryGetValue(ip, out l)) _fails[ip] = l = new List<DateTime>();
                    l.Add(DateTime.UtcNow);
                }
            }

            /// <summary>
            /// Forgets every failure recorded for the address, so it starts again from zero.
            /// </summary>
            public static void Cleared(string ip) { lock (_fails) _fails.Remove(ip); }
        }
    }
}
