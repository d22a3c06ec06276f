/*
 * Keeps one outbound connection from the till to a relay and answers the relay's forwarded HTTP
 * requests by replaying them against the till's own web server on 127.0.0.1. ApplySettings decides
 * whether the link should run. Start bumps a generation number and starts a background thread
 * whose Loop calls Session again and again, with back-off between attempts. Session dials, adds
 * TLS unless the plain switch applies, sends the LINK line with the token and secret, then reads
 * length-prefixed JSON frames. Each req frame goes to the thread pool, where Answer makes the
 * local request and Send writes the res frame back. Gate guards the token, secret, generation and
 * current connection; WriteGate keeps frames written from different threads from interleaving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ZalteRio
{
    /// <summary>The shop's internet address: with link_enabled on, the till dials out to the relay
    /// (relay_host:relay_port, or the brand's brand_relay_host, a setting — never a fixed address)
    /// and the relay passes requests for the shop's public address to the till's own web server.
    /// The same relay carries the live support sessions.
    ///
    ///   till -> relay   LINK &lt;token&gt; &lt;secret&gt;\n
    ///   relay -> till   {"type":"hello"} · {"type":"ping"} · {"type":"error","error":…}
    ///                   {"type":"req","id":…,"method","path","headers":{…},"body_b64"}
    ///   till -> relay   {"type":"pong"} · {"type":"res","id":…,"status","headers":{…},"body_b64"}
    ///
    /// Frames after the first line are a 4-byte big-endian length and that many bytes of UTF-8 JSON.</summary>
    public static class Relay
    {
        /// <summary>
        /// Guards creation of the token and secret in the settings, the generation counter and the
        /// _client/_stream pair; CloseLink swaps that pair out under it.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Held for a whole frame (length plus body) because pool threads running Answer and the
        /// reading thread (pong, ping) all write to the same stream.
        /// </summary>
        private static readonly object WriteGate = new object();
        /// <summary>
        /// Set by Start and Stop on the caller's thread and read by the link thread in every loop
        /// test, so it is volatile.
        /// </summary>
        private static volatile bool _wanted;
        /// <summary>
        /// Every Start and Stop increments it, and each Loop and Session carries the number it was
        /// started with; a thread whose number no longer matches treats itself as stale and stops,
        /// so an old thread still sleeping or blocked never touches the new link.
        /// </summary>
        private static int _generation;
        private static Thread _thread;
        private static TcpClient _client;
        private static Stream _stream;
        /// <summary>
        /// Written by Start, Stop, Loop and Session without a lock; Status treats any value other
        /// than online, offline and off as connecting.
        /// </summary>
        private static string _state = "off";          // off | connecting | online | offline
        private static string _error = "";
        private static DateTime _since = DateTime.MinValue;
        /// <summary>
        /// Only ever incremented (through Interlocked, since Answer runs on pool threads), and
        /// Status shows it while online.
        /// </summary>
        private static int _served;

        // ------------------------------------------------------------ where

        /// <summary>The relay's host name; "" when none is set (then there is no public address).</summary>
        public static string Host
        {
            get
            {
                // A relay_host from the settings wins; blank or whitespace-only falls back to the
                // brand's value, so "  " trims to "" and brand_relay_host is used.
                string h = Store.Settings == null ? "" : Store.Settings.Get("relay_host", "").Trim();
                return h.Length > 0 ? h : BrandPack.Config("brand_relay_host");
            }
        }

        /// <summary>The relay's port (443 unless set).</summary>
        public static int Port
        {
            get
            {
                // Order is relay_port from the settings, then brand_relay_port parsed with
                // invariant digits, then 443. A set but invalid port also ends at 443: relay_port
                // 70000 is above zero so the brand value is skipped, then fails the range test and
                // gives 443.
                int p = Store.Settings == null ? 0 : Store.Settings.GetInt("relay_port", 0);
                if (p <= 0)
                {
                    int b;
                    if (int.TryParse(BrandPack.Config("brand_relay_port"), System.Globalization.NumberStyles.Integer, Fmt.Inv, out b)) p = b;
                }
                return p > 0 && p < 65536 ? p : 443;
            }
        }

        /// <summary>A developer's switch (link_plain: no TLS; link_insecure: any certificate),
        /// honoured only for a relay on this computer or the shop's own network, so a real relay
        /// is always reached over checked TLS.</summary>
        public static bool DevSwitch(string name, string host)
        {
            // Both must hold: the named setting is on and the host passes IsLocalHost.
            if (Store.Settings == null || !Store.Settings.GetBool(name, false)) return false;
            return IsLocalHost(host);
        }

        private static bool IsLocalHost(string host)
        {
            // Host names are not resolved: only "localhost", names ending in ".local", loopback
            // addresses (IPv4 or IPv6) and the IPv4 private ranges count; any other IPv6 address
            // returns false.
            string h = (host ?? "").Trim().ToLowerInvariant();
            if (h.Length == 0) return false;
            if (h == "localhost" || h.EndsWith(".local", StringComparison.Ordinal)) return true;
            IPAddress ip;
            if (!IPAddress.TryParse(h, out ip)) return false;
            if (IPAddress.IsLoopback(ip)) return true;
            byte[] b = ip.GetAddressBytes();
            if (b.Length != 4) return false;
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
        }

        // ------------------------------------------------------------ the address

        /// <summary>The address customers and the owner open: https://relay/l/&lt;token&gt;; "" when no
        /// relay is set. The token is made the first time it is needed.</summary>
        public static string PublicUrl
        {
            get
            {
                string host = Host;
                if (host.Length == 0 || Store.Settings == null) return "";
                // Reading the address calls Token(true), so the first read creates, stores and
                // saves a token and a new secret.
                string token = Token(true);
                int port = Port;
                bool plain = DevSwitch("link_plain", host);
                bool defaultPort = plain ? port == 80 : port == 443;
                return (plain ? "http://" : "https://") + host + (defaultPort ? "" : ":" + port.ToString(Fmt.Inv)) + "/l/" + token;
            }
        }

        /// <summary>A new public address (the old one stops working) and a new secret for it.</summary>
        public static void Regenerate()
        {
            lock (Gate)
            {
                // Token and secret are replaced together under Gate. Here Save is not wrapped, so
                // a failing save reaches the caller, while Token and Secret only log one.
                Store.Settings.Set("relay_token", NewToken());
                Store.Settings.Set("relay_secret", NewSecret());
                Store.Settings.Save();
            }
            Store.Log("relay: public address renewed");
            // A running link holds the old token: dial again with the new one.
            if (_wanted) Restart();
        }

        /// <summary>
        /// With make false it returns "" when no token exists. Making a token always makes a new
        /// secret as well, so a new address never keeps an older secret.
        /// </summary>
        private static string Token(bool make)
        {
            lock (Gate)
            {
                string t = Store.Settings.Get("relay_token", "");
                if (t.Length == 0 && make)
                {
                    t = NewToken();
                    Store.Settings.Set("relay_token", t);
                    Store.Settings.Set("relay_secret", NewSecret());
                    try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
                }
                return t;
            }
        }

        private static string Secret()
        {
            lock (Gate)
            {
                // A missing secret is created even when a token already exists; if saving fails
                // the value is logged and still returned from the in-memory settings.
                string s = Store.Settings.Get("relay_secret", "");
                if (s.Length == 0)
                {
                    s = NewSecret();
                    Store.Settings.Set("relay_secret", s);
                    try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
                }
                return s;
            }
        }

        // 16 letters and digits with no look-alikes (no 0/o, 1/l/i).
        private static string NewToken()
        {
            const string alphabet = "abcdefghjkmnpqrstuvwxyz23456789";
            byte[] raw = TillSigning.RandomBytes(16);
            StringBuilder sb = new StringBuilder(16);
            // Each of the 16 random bytes picks a character by its remainder over the 31-character
            // alphabet; a byte of 200 gives index 14, which is 'r'.
            foreach (byte b in raw) sb.Append(alphabet[b % alphabet.Length]);
            return sb.ToString();
        }

        private static string NewSecret()
        {
            // 24 random bytes passed through TillSigning.Hex.
            return TillSigning.Hex(TillSigning.RandomBytes(24));
        }

        // ------------------------------------------------------------ on and off

        /// <summary>Starts or stops the link as the settings now say: on when link_enabled is set, a
        /// relay is configured, the web server runs and the till is not in cloud mode.</summary>
        public static void ApplySettings()
        {
            // All four must hold: not in cloud mode, link_enabled on, a relay host found and the
            // web server running.
            bool want = !Store.CloudMode && Store.Settings != null && Store.Settings.GetBool("link_enabled", false)
                && Host.Length > 0 && WebServer.Running;
            // Starts when wanted and no live link thread exists, including after the thread has
            // ended; stops only when a link was wanted before.
            if (want && (!_wanted || _thread == null || !_thread.IsAlive)) Start();
            else if (!want && _wanted) Stop();
        }

        private static void Start()
        {
            lock (Gate)
            {
                _wanted = true;
                // The new number is captured by the thread's delegate, so Loop and Session can
                // tell whether they are still the current link.
                int me = ++_generation;
                _state = "connecting";
                _error = "";
                Thread t = new Thread(delegate() { Loop(me); }) { IsBackground = true, Name = "relay-link" };
                _thread = t;
                t.Start();
            }
        }

        private static void Stop()
        {
            lock (Gate)
            {
                _wanted = false;
                // Bumping the generation makes the running Loop and Session stale even if they are
                // blocked in a read; CloseLink then closes the socket, which ends that read.
                _generation++;
                _state = "off";
                _since = DateTime.MinValue;
            }
            CloseLink();
        }

        private static void Restart()
        {
            // The old thread exits on the generation mismatch while Start brings up a fresh thread
            // with a new number.
            Stop();
            Start();
        }

        /// <summary>The link's state in one line for the settings page.</summary>
        public static string Status()
        {
            // Settings are checked before _state, so a missing host, a disabled link or a stopped
            // web server is reported whatever state the thread last wrote.
            if (Host.Length == 0) return L.T("link_status_no_relay");
            if (Store.Settings == null || !Store.Settings.GetBool("link_enabled", false)) return L.T("link_status_off");
            if (!WebServer.Running) return L.T("link_status_no_web");
            switch (_state)
            {
                case "online":
                    return L.T("link_status_online", Fmt.DateTimeShown(_since), _served.ToString(Fmt.Inv));
                case "offline":
                    return L.T("link_status_offline", _error.Length > 0 ? _error : "-");
                case "off":
                    return L.T("link_status_off");
                default:
                    return L.T("link_status_connecting");
            }
        }

        // ------------------------------------------------------------ the link

        private static void Loop(int me)
        {
            // Seconds to wait before the next dial; it goes back to 2 only when Session returns
            // without throwing.
            int wait = 2;
            while (_wanted && me == _generation)
            {
                try
                {
                    Session(me);
                    wait = 2;
                }
                catch (Exception ex)
                {
                    // Only the current generation records the error, so a stale thread cannot
                    // overwrite the new link's message.
                    if (me == _generation) { _error = ex.Message; Store.Log("relay: " + ex.Message); }
                }
                // Runs after every session, failed or not, so the stored client and stream never
                // outlive their session.
                CloseLink();
                if (!_wanted || me != _generation) break;
                _state = "offline";
                // Waits in 100 ms slices (wait × 10 of them, that is wait seconds), so Stop or
                // Restart ends the wait within about a tenth of a second.
                for (int i = 0; i < wait * 10 && _wanted && me == _generation; i++) Thread.Sleep(100);
                // The waits run 2, 4, 8, 16, 32, then stay at 60 seconds.
                wait = Math.Min(60, wait * 2);
            }
        }

        private static void Session(int me)
        {
            WebServer.EnableStrongCrypto();
            string host = Host;
            int port = Port;
            // Both switches are read again on every dial, so a settings change applies from the
            // next connection.
            bool plain = DevSwitch("link_plain", host);
            bool insecure = DevSwitch("link_insecure", host);
            TcpClient tc = new TcpClient();
            // A read that waits longer than 70 seconds throws, which ends the session and makes
            // Loop dial again.
            tc.ReceiveTimeout = 70000;
            tc.SendTimeout = 15000;
            tc.NoDelay = true;
            tc.Connect(host, port);
            Stream s = tc.GetStream();
            if (!plain)
            {
                SslStream ss = new SslStream(s, false, delegate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert,
                    System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
                {
                    // Accepts when the chain has no policy errors or when the insecure switch
                    // applies; otherwise the errors are recorded for Status and the handshake
                    // fails.
                    if (errors == SslPolicyErrors.None || insecure) return true;
                    _error = "TLS: " + errors.ToString();
                    return false;
                });
                // The host name is the name the certificate must match; only TLS 1.2 is offered
                // and revocation is not checked.
                ss.AuthenticateAsClient(host, null, System.Security.Authentication.SslProtocols.Tls12, false);
                s = ss;
            }
            lock (Gate)
            {
                // If Stop or Restart ran while this connection was being set up, the new
                // connection is closed and never published.
                if (me != _generation) { s.Close(); tc.Close(); return; }
                _client = tc;
                _stream = s;
            }
            // The first line is plain text ended by a newline; everything after it is
            // length-prefixed frames.
            byte[] hello = Encoding.ASCII.GetBytes("LINK " + Token(true) + " " + Secret() + "\n");
            s.Write(hello, 0, hello.Length);
            s.Flush();
            DateTime lastPing = DateTime.Now;
            while (_wanted && me == _generation)
            {
                string frame = SupportSession.ReadFrame(s);
                // A null frame means the relay closed the connection; throwing sends Loop to its
                // back-off.
                if (frame == null) throw new IOException(L.T("link_relay_closed"));
                Dictionary<string, object> j = MiniJson.Parse(frame) as Dictionary<string, object>;
                // A frame that does not parse to a JSON object is skipped, not treated as fatal.
                if (j == null) continue;
                string type = MiniJson.Str(j, "type");
                if (type == "hello")
                {
                    // Only the relay's hello marks the link online; before it the state stays
                    // connecting or offline.
                    _state = "online";
                    _since = DateTime.Now;
                    _error = "";
                    Store.Log("relay: online as " + PublicUrl);
                }
                else if (type == "ping") Send("{\"type\":\"pong\"}");
                else if (type == "error") throw new IOException(MiniJson.Str(j, "error"));
                else if (type == "req") ThreadPool.QueueUserWorkItem(Answer, j);
                // The till's own ping goes out at most every 25 seconds, and the time is checked
                // only after a frame arrives, so it also waits on the relay's traffic.
                if ((DateTime.Now - lastPing).TotalSeconds > 25)
                {
                    lastPing = DateTime.Now;
                    Send("{\"type\":\"ping\"}");
                }
            }
        }

        private static void Send(string json)
        {
            // Takes the current stream once; null means the link is closed, and the frame is
            // dropped without error.
            Stream s = _stream;
            if (s == null) return;
            byte[] body = Encoding.UTF8.GetBytes(json);
            // Big-endian length: a 300-byte body is sent as 00 00 01 2C.
            byte[] len = { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length };
            try
            {
                lock (WriteGate)
                {
                    s.Write(len, 0, 4);
                    s.Write(body, 0, body.Length);
                    s.Flush();
                }
            }
            catch (Exception ex) { _error = ex.Message; CloseLink(); }
        }

        private static void CloseLink()
        {
            Stream s;
            TcpClient c;
            lock (Gate)
            {
                // Both references are taken and cleared under Gate, so a second call finds nulls;
                // closing happens outside the lock.
                s = _stream; c = _client;
                _stream = null; _client = null;
            }
            try { if (s != null) s.Close(); } catch (Exception) { }
            try { if (c != null) c.Close(); } catch (Exception) { }
        }

        // Headers that belong to one hop and are not passed on.
        private static readonly string[] HopHeaders =
        {
            "connection", "keep-alive", "proxy-authenticate", "proxy-authorization", "te", "trailer",
            "transfer-encoding", "upgrade", "host", "content-length", "expect"
        };

        // One request from the public address, passed to the till's own web server on this
        // computer and its answer sent back with the same id.
        private static void Answer(object state)
        {
            Dictionary<string, object> j = (Dictionary<string, object>)state;
            // The id is put into the reply as a raw JSON number, with 0 when missing, so the relay
            // can match the answer to its request.
            string id = MiniJson.Num(j, "id");
            int status;
            StringBuilder headers = new StringBuilder("{");
            byte[] answer;
            try
            {
                string path = MiniJson.Str(j, "path");
                // Turns a path such as "menu" into "/menu" so the URL is well formed.
                if (!path.StartsWith("/", StringComparison.Ordinal)) path = "/" + path;
                string scheme = WebServer.Https ? "https" : "http";
                // Always goes to this computer's web server on its own port and scheme, never to
                // the host named in the request.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(scheme + "://127.0.0.1:" + WebServer.Port.ToString(Fmt.Inv) + path);
                req.Method = Fmt.IsBlank(MiniJson.Str(j, "method")) ? "GET" : MiniJson.Str(j, "method").ToUpperInvariant();
                // Redirects are not followed, so a Location header and its status go back to the
                // browser.
                req.AllowAutoRedirect = false;
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;
                // The till's own certificate is made out to the shop's name, not to 127.0.0.1.
                if (WebServer.Https) req.ServerCertificateValidationCallback = delegate { return true; };
                // Headers with no counterpart on HttpWebRequest go through Headers; restricted
                // ones use the matching property.
                Dictionary<string, object> h = j.ContainsKey("headers") ? j["headers"] as Dictionary<string, object> : null;
                if (h != null)
                    foreach (KeyValuePair<string, object> kv in h)
                    {
                        string name = kv.Key.ToLowerInvariant();
                        string value = kv.Value == null ? "" : Convert.ToString(kv.Value, Fmt.Inv);
                        // Hop headers are skipped, If-Modified-Since is dropped, and a value
                        // HttpWebRequest refuses (ArgumentException) is skipped rather than
                        // failing the request.
                        if (Array.IndexOf(HopHeaders, name) >= 0) continue;
                        try
                        {
                            if (name == "content-type") req.ContentType = value;
                            else if (name == "user-agent") req.UserAgent = value;
                            else if (name == "accept") req.Accept = value;
                            else if (name == "referer") req.Referer = value;
                            else if (name == "if-modified-since") { }
                            else req.Headers[kv.Key] = value;
                        }
                        catch (ArgumentException) { }
                    }
                // The client address comes from the frame's ip field, and the scheme is always
                // reported as https.
                req.Headers["X-Forwarded-For"] = MiniJson.Str(j, "ip");
                req.Headers["X-Forwarded-Proto"] = "https";
                string b64 = MiniJson.Str(j, "body_b64");
                byte[] body = new byte[0];
                // A body that is not valid base64 is sent as empty.
                if (b64.Length > 0) { try { body = Convert.FromBase64String(b64); } catch (FormatException) { } }
                // A body is written only for methods other than GET and HEAD; a POST with an empty
                // body sends no length.
                if (body.Length > 0 && req.Method != "GET" && req.Method != "HEAD")
                {
                    req.ContentLength = body.Length;
                    using (Stream rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
                }
                HttpWebResponse res;
                // Statuses such as 404 or 500 arrive as a WebException carrying the response,
                // which is passed on unchanged; with no response at all it falls through to the
                // 502 path.
                try { res = (HttpWebResponse)req.GetResponse(); }
                catch (WebException wex)
                {
                    res = wex.Response as HttpWebResponse;
                    if (res == null) throw;
                }
                using (res)
                {
                    status = (int)res.StatusCode;
                    // Only Content-Type and the four headers below are copied back, with
                    // lower-case names.
                    headers.Append("\"content-type\":").Append(Json.Q(res.ContentType ?? ""));
                    foreach (string name in new[] { "Location", "Set-Cookie", "Cache-Control", "Content-Disposition" })
                    {
                        string v = res.Headers[name];
                        if (!string.IsNullOrEmpty(v)) headers.Append(",").Append(Json.Q(name.ToLowerInvariant())).Append(":").Append(Json.Q(v));
                    }
                    using (Stream rs = res.GetResponseStream())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        if (rs != null) rs.CopyTo(ms);
                        answer = ms.ToArray();
                    }
                }
                // Counts every answer from the local server, including error statuses, but not
                // 502s made here.
                Interlocked.Increment(ref _served);
            }
            catch (Exception ex)
            {
                Store.Log("relay request: " + ex.Message);
                // Any failure, from building the request to reading the body, becomes a plain-text
                // 502.
                status = 502;
                headers = new StringBuilder("{\"content-type\":\"text/plain; charset=utf-8\"");
                answer = Encoding.UTF8.GetBytes("the shop's till did not answer");
            }
            headers.Append("}");
            // The reply is built by concatenation; the header values went through Json.Q and the
            // body is base64.
            Send("{\"id\":" + (id.Length > 0 ? id : "0") + ",\"type\":\"res\",\"status\":" + status.ToString(Fmt.Inv)
                + ",\"headers\":" + headers + ",\"body_b64\":\"" + Convert.ToBase64String(answer) + "\"}");
        }
    }
}
