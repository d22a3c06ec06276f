/*
 * Holds the one live support session as static state and runs its link to the relay. Activate
 * creates the code and secrets, captures the caller's SynchronizationContext as the UI context,
 * and may start a background Loop thread. Loop keeps calling Session, which sends a text hello and
 * then exchanges length-prefixed JSON frames. Each incoming request is handed to the thread pool,
 * where Answer passes it to SupportWeb.Handle and frames the reply. End and the expiry clock stop
 * the link by bumping _generation and closing the stream. Changed, Edited and SettingsEdited are
 * posted to the UI context, and every session event and edit is appended to a TSV log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZalteRio
{
    // The live support session. While one is open the till dials OUT to the support relay and
    // waits. The support person joins with the code, edits the till over the dashboard, and leaves.
    //
    //   till -> relay   SUPPORT <code> <secret> <minutes>
    //   relay -> till   {"type":"req", ...}            proxied dashboard request
    //   till -> relay   {"type":"res", ...}            our answer
    //
    // No session can be opened in cloud mode.
    public static class SupportSession
    {
        private static readonly object _lock = new object();
        private static volatile bool _active = false;
        private static DateTime _started = DateTime.MinValue;
        private static DateTime _expires = DateTime.MinValue;
        private static string _code = "";
        private static string _secret = "";
        private static string _csrf = "";
        private static string _admin = "";
        private static string _state = "";     // connecting | waiting | claimed | offline | ended
        private static string _error = "";
        /// <summary>
        /// Each Activate and End increments this number. A Loop thread compares it with the value
        /// it was started with, so a thread left over from an earlier session stops instead of
        /// serving the new one.
        /// </summary>
        private static int _generation = 0;
        private static Stream _stream;
        private static TcpClient _client;
        /// <summary>
        /// One lock serialises both log-file appends and socket writes.
        /// </summary>
        private static readonly object _write = new object();
        private static readonly List<string> _changes = new List<string>();
        private static SynchronizationContext _ui;

        /// <summary>
        /// Active is false once the expiry time passes, even while _active is still set and before
        /// Tick calls End.
        /// </summary>
        public static bool Active { get { return _active && DateTime.Now < _expires; } }
        public static string Code { get { return _code; } }
        public static string Display { get { return SupportRules.Display(_code); } }
        public static DateTime Expires { get { return _expires; } }
        public static DateTime Started { get { return _started; } }
        public static string Admin { get { return _admin; } }
        public static string State { get { return _state; } }
        public static string LastError { get { return _error; } }
        public static string Csrf { get { return _csrf; } }
        /// <summary>
        /// Rounds up, so 59 minutes 12 seconds left shows as 60, and any part of a minute shows as
        /// 1.
        /// </summary>
        public static int MinutesLeft { get { return Active ? (int)Math.Ceiling((_expires - DateTime.Now).TotalMinutes) : 0; } }
        public static event Action Changed;
        public static event Action<string> Edited;
        public static event Action SettingsEdited;
        private static System.Threading.Timer _clock;

        /// <summary>
        /// Callers get a copy, so they can read it while Record keeps adding entries.
        /// </summary>
        public static List<string> RecentChanges() { lock (_changes) return new List<string>(_changes); }

        // Run a function on the till's UI thread, so a dashboard request never races the till's
        // screen. A dashboard request must not touch Windows Forms from its own thread.
        public static T OnUi<T>(Func<T> f)
        {
            // When no UI context was captured, or the caller is already on it, f runs directly.
            // Otherwise Send blocks this thread until the UI thread has run f.
            SynchronizationContext ui = _ui;
            if (ui == null || SynchronizationContext.Current == ui) return f();
            T result = default(T); Exception error = null;
            ui.Send(delegate { try { result = f(); } catch (Exception e) { error = e; } }, null);
            // The UI thread's exception is caught there and rethrown here, wrapped with the
            // original as its inner exception, so the failure reaches the caller and not the UI
            // loop.
            if (error != null) throw new InvalidOperationException(error.Message, error);
            return result;
        }

        private static void Raise()
        {
            SynchronizationContext ui = _ui;
            // The handler is copied first, so a subscriber leaving between the null check and the
            // call does no harm.
            Action h = Changed;
            if (h == null) return;
            // Post does not wait, so the link thread keeps reading while the UI redraws. Handler
            // exceptions are logged, not allowed to escape.
            if (ui != null && SynchronizationContext.Current != ui) ui.Post(delegate { try { h(); } catch (Exception e) { Store.Log(e); } }, null);
            else { try { h(); } catch (Exception e) { Store.Log(e); } }
        }

        // Tells the till that settings were changed, so it redraws.
        public static void NotifySettings()
        {
            // Same marshalling as Raise, but for the SettingsEdited event.
            Action h = SettingsEdited;
            if (h == null) return;
            SynchronizationContext ui = _ui;
            if (ui != null && SynchronizationContext.Current != ui) ui.Post(delegate { try { h(); } catch (Exception e) { Store.Log(e); } }, null);
            else { try { h(); } catch (Exception e) { Store.Log(e); } }
        }

        public static bool Start(out string error)
        {
            return Activate(true, out error);
        }

        // Open a new session. The relay is only dialled when connect is set.
        public static bool Activate(bool connect, out string error)
        {
            error = "";
            if (Store.CloudMode) { error = SupportText.T("sup_cloud"); return false; }
            // A failed licence lookup is only logged and does not stop the session; only an
            // Expired mode refuses it.
            try { if (License.Current().Mode == LicenseMode.Expired) { error = SupportText.T("sup_expired"); return false; } } catch (Exception e) { Store.Log(e); }
            int me;
            lock (_lock)
            {
                if (Active) { error = SupportText.T("sup_running"); return false; }
                // The UI context is the one that is current when Activate is called, so Activate
                // has to be called on the UI thread for events to reach it.
                _ui = SynchronizationContext.Current;
                _code = SupportRules.SessionCode(Random(8));
                _secret = SupportRules.Secret(Random(24));
                _csrf = SupportRules.Secret(Random(24));
                _admin = "";
                _error = "";
                _started = DateTime.Now;
                _expires = _started.AddMinutes(60);
                // Without a relay connection the session starts in waiting, and no link thread is
                // started.
                _state = connect ? "connecting" : "waiting";
                _active = true;
                me = ++_generation;
                // Clearing the list under the same lock as the new code means a fresh session
                // never shows the previous session's changes.
                lock (_changes) _changes.Clear();
            }
            Append("session", "", "", "start", "", SupportRules.Display(_code), "");
            Store.Log("support: session started, until " + _expires.ToString("HH:mm", Fmt.Inv));
            // The expiry clock runs on a timer thread, so a session the shop walks away from still
            // ends on time even when the link loop is idle.
            if (_clock == null)
                _clock = new System.Threading.Timer(delegate { Tick(); }, null, 5000, 5000);
            if (connect)
            {
                Thread t = new Thread(new ParameterizedThreadStart(Loop)); t.IsBackground = true; t.Name = "SolsaTec support";
                // The thread gets this session's generation number, so it can tell when it has
                // become stale.
                t.Start(me);
            }
            Raise();
            return true;
        }

        public static void End(string why)
        {
            lock (_lock)
            {
                // Repeated End calls, including Tick's after a manual end, return here and do
                // nothing.
                if (!_active) return;
                _active = false;
                ++_generation;
                _state = "ended";
            }
            // A failed goodbye is ignored, since the link may already be gone.
            try { SendRaw("{\"type\":\"end\"}"); } catch { }
            // Closing the stream makes the link thread's blocking read fail or return. Loop then
            // sees the changed generation and exits quietly.
            Close();
            Append("session", "", "", "end", "", why ?? "", "");
            Store.Log("support: session ended (" + why + ")");
            Raise();
        }

        private static void Tick()
        {
            // Expiry can lag by up to the 5-second clock period.
            if (_active && DateTime.Now >= _expires) End("expired");
        }

        /// <summary>
        /// Each call creates its own cryptographic generator and disposes it after filling n bytes.
        /// </summary>
        private static byte[] Random(int n) { byte[] b = new byte[n]; RandomNumberGenerator r = new RNGCryptoServiceProvider(); try { r.GetBytes(b); } finally { IDisposable d = r as IDisposable; if (d != null) d.Dispose(); } return b; }

        // Logs the change, keeps it in the recent list and, when asked, tells the till about it.
        public static void Record(string admin, string what, string itemId, string item, string field, string fieldAr, string before, string after, bool toast)
        {
            Append(what, itemId, item, field, before, after, admin);
            string msg = SupportRules.Toast(fieldAr, item, before, after);
            // The list keeps only the newest 200 entries, each prefixed with its HH:mm time. The
            // 201st addition drops the oldest.
            lock (_changes) { _changes.Add(DateTime.Now.ToString("HH:mm", Fmt.Inv) + "  " + msg); if (_changes.Count > 200) _changes.RemoveAt(0); }
            Store.Log("support: " + Actor(admin) + " " + what + " " + item + " " + field + ": " + before + " -> " + after);
            // With toast false, the change is still logged and listed but the till is not told.
            if (!toast) return;
            Action<string> h = Edited;
            if (h == null) return;
            SynchronizationContext ui = _ui;
            if (ui != null && SynchronizationContext.Current != ui) ui.Post(delegate { try { h(msg); } catch (Exception e) { Store.Log(e); } }, null);
            else { try { h(msg); } catch (Exception e) { Store.Log(e); } }
        }

        /// <summary>
        /// With an empty admin, only the brand name and " support" are returned. With an admin, the
        /// name follows in brackets.
        /// </summary>
        public static string Actor(string admin) { return BrandPack.Name + " support" + (string.IsNullOrEmpty(admin) ? "" : " (" + admin + ")"); }

        public static string LogPath { get { return Path.Combine(Store.DataDir, "support-log.tsv"); } }

        private static void Append(string what, string itemId, string item, string field, string before, string after, string admin = null)
        {
            try
            {
                // When no admin is passed, the current _admin is used. That is empty for the start
                // entry of a new session.
                string line = SupportRules.LogLine(DateTime.Now, admin ?? _admin, _code, what, itemId, item, field, before, after);
                lock (_write) File.AppendAllText(LogPath, line + "\r\n", new UTF8Encoding(false));
            }
            catch (Exception e) { Store.Log(e); }
        }

        // Stay connected for the whole session, and reconnect with a back-off when the line drops.
        private static void Loop(object gen)
        {
            int me = (int)gen;
            // Back-off in seconds doubles after each failure and stops growing at 30: 3, 6, 12,
            // 24, 30, 30.
            int wait = 3;
            while (_active && me == _generation && DateTime.Now < _expires)
            {
                try { Session(me); wait = 3; }
                catch (Exception e) { if (!_active || me != _generation) break; _error = e.Message; Store.Log("support link: " + e.Message); }
                Close();
                if (!_active || me != _generation) break;
                _state = "offline";
                Raise();
                // The wait sleeps in 100 ms slices, so End or a new session stops a pending
                // reconnect within about a tenth of a second.
                for (int i = 0; i < wait * 10 && _active && me == _generation; i++) Thread.Sleep(100);
                wait = Math.Min(30, wait * 2);
            }
        }

        private static System.Security.Authentication.SslProtocols ClientProtocols()
        {
            try
            {
                // TLS 1.2 is returned when the runtime's SslProtocols enum defines it. Otherwise,
                // or on any error, plain TLS 1.0 is used.
                if (Enum.IsDefined(typeof(System.Security.Authentication.SslProtocols), System.Security.Authentication.SslProtocols.Tls12))
                    return System.Security.Authentication.SslProtocols.Tls12;
            }
            catch { }
            return System.Security.Authentication.SslProtocols.Tls;
        }

        private static void Session(int myGen)
        {
            WebServer.EnableStrongCrypto();   // .NET 4.8 negotiates TLS 1.0 unless this is set first
            string host = Relay.Host;
            int port = Relay.Port;
            bool plain = Relay.DevSwitch("link_plain", host);
            bool insecure = Relay.DevSwitch("link_insecure", host);
            TcpClient tc = new TcpClient();
            // The relay is expected to send something within 70 seconds. Otherwise the read times
            // out, the exception ends Session, and Loop reconnects.
            tc.ReceiveTimeout = 70000; tc.SendTimeout = 15000; tc.NoDelay = true;
            tc.Connect(host, port);
            Stream s = tc.GetStream();
            if (!plain)
            {
                SslStream ss = new SslStream(s, false, delegate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
                {
                    if (errors == SslPolicyErrors.None || insecure) return true;
                    // The certificate error text is kept in _error, so the bar can show it next to
                    // the offline state.
                    _error = "TLS: " + errors.ToString(); return false;
                });
                // Prefer TLS 1.2 and keep TLS 1.0 as a fallback where TLS 1.2 is not available.
                ss.AuthenticateAsClient(host, null, ClientProtocols(), false);
                s = ss;
            }
            // These fields let End, Send and Close reach the live connection from other threads.
            _client = tc; _stream = s;

            // The requested length is the rounded-up time left, clamped to 1 through 60. If the
            // session has just expired and MinutesLeft is 0, 1 is still sent.
            int minutes = Math.Max(1, Math.Min(60, MinutesLeft));
            byte[] hello = Encoding.ASCII.GetBytes("SUPPORT " + _code + " " + _secret + " " + minutes.ToString(Fmt.Inv) + "\n");
            // Only this first line is plain newline-terminated ASCII. Everything after it, in both
            // directions, is a length-prefixed frame.
            s.Write(hello, 0, hello.Length); s.Flush();
            DateTime lastPong = DateTime.Now;

            while (_active && myGen == _generation)
            {
                string line = ReadFrame(s);
                // A clean end of stream from the relay counts as a failure, so Loop goes offline
                // and reconnects.
                if (line == null) throw new Exception(SupportText.T("sup_relay_closed"));
                Dictionary<string, object> j = MiniJson.Parse(line) as Dictionary<string, object>;
                // Frames that are not JSON objects are skipped, and unknown types fall through
                // without effect.
                if (j == null) continue;
                string type = MiniJson.Str(j, "type");
                // After a reconnect, a known admin puts the state straight back to claimed. Each
                // hello is answered with the till's info.
                if (type == "hello") { _state = _admin.Length > 0 ? "claimed" : "waiting"; _error = ""; SendInfo(); Raise(); }
                else if (type == "claimed") { string n = MiniJson.Str(j, "admin"); bool first = _admin.Length == 0; _admin = n; _state = "claimed"; if (first) Append("session", "", "", "claimed", "", n, n); Raise(); }
                else if (type == "ping") { Send("{\"type\":\"pong\"}"); }
                else if (type == "error") { string e = MiniJson.Str(j, "error"); throw new Exception(e == "support_off" ? SupportText.T("sup_relay_off") : e == "busy" ? SupportText.T("sup_relay_busy") : e); }
                else if (type == "req") { ThreadPool.QueueUserWorkItem(Answer, j); }
                // The timer is only checked after a frame arrives, so a ping goes out at most once
                // per 25 seconds and only while frames keep coming.
                if ((DateTime.Now - lastPong).TotalSeconds > 25) { lastPong = DateTime.Now; Send("{\"type\":\"ping\"}"); }
            }
        }

        public static string InfoJson()
        {
            // A failed lookup must not take the whole link down with it.
            string shop = ""; string machine = ""; string tier = "";
            try { shop = Store.Settings.Get("shop_name", ""); } catch (Exception e) { Store.Log(e); }
            // Trial and Expired modes win over the tier. Any tier other than bronze, silver or
            // gold is reported as platinum.
            try { LicenseStatus st = License.Current(); machine = st.RequestCode ?? ""; tier = st.Mode == LicenseMode.Trial ? "trial" : st.Mode == LicenseMode.Expired ? "expired" : st.Tier == LicenseTier.Bronze ? "bronze" : st.Tier == LicenseTier.Silver ? "silver" : st.Tier == LicenseTier.Gold ? "gold" : "platinum"; } catch (Exception e) { Store.Log(e); }
            if (shop.Length > 80) shop = shop.Substring(0, 80);
            return "{\"type\":\"info\",\"shop\":" + Json.Q(shop) + ",\"machine\":" + Json.Q(machine) + ",\"licence\":" + Json.Q(tier) + ",\"version\":" + Json.Q(WebServer.Version) + "}";
        }

        private static void SendInfo() { Send(InfoJson()); }

        private static void Close()
        {
            try { if (_stream != null) _stream.Close(); } catch { }
            try { if (_client != null) _client.Close(); } catch { }
            // With both fields null, SendRaw silently sends nothing until Session sets up a new
            // connection.
            _stream = null; _client = null;
        }

        internal static string ReadFrame(Stream s)
        {
            byte[] lenb = ReadExact(s, 4);
            if (lenb == null) return null;
            // The length is a 4-byte big-endian integer, so bytes 00 00 01 2C give a 300-byte
            // body. A set top bit makes n negative, and it is rejected with anything over 4 MiB.
            int n = (lenb[0] << 24) | (lenb[1] << 16) | (lenb[2] << 8) | lenb[3];
            if (n < 0 || n > 4 * 1024 * 1024) throw new Exception("bad frame length");
            byte[] body = ReadExact(s, n);
            // A stream that ends inside the header or the body gives null, the same as a clean
            // close.
            return body == null ? null : Encoding.UTF8.GetString(body);
        }

        private static byte[] ReadExact(Stream s, int len)
        {
            byte[] b = new byte[len]; int got = 0;
            // Read may return fewer bytes than asked, so the loop continues until len bytes arrive
            // or the stream ends.
            while (got < len) { int r = s.Read(b, got, len - got); if (r <= 0) return null; got += r; }
            return b;
        }

        /// <summary>
        /// A failed write records the error and closes the link. The reading loop then fails, and
        /// Loop reconnects.
        /// </summary>
        private static void Send(string json) { try { SendRaw(json); } catch (Exception e) { _error = e.Message; Close(); } }

        private static void SendRaw(string json)
        {
            Stream s = _stream;
            if (s == null) return;
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] len = new byte[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length };
            // The lock keeps one frame's length and body together when several Answer threads
            // reply at once.
            lock (_write) { s.Write(len, 0, 4); s.Write(body, 0, body.Length); s.Flush(); }
        }

        private static void Answer(object state)
        {
            Dictionary<string, object> j = (Dictionary<string, object>)state;
            // The id is inserted into the reply without quotes, so it must already be JSON number
            // text.
            string id = MiniJson.Num(j, "id");
            string status, headers, bodyB64;
            try
            {
                Dictionary<string, string> head = new Dictionary<string, string>();
                Dictionary<string, object> h = j.ContainsKey("headers") ? j["headers"] as Dictionary<string, object> : null;
                // Header names are lowercased, so SupportWeb.Handle can look them up in one case.
                if (h != null) foreach (KeyValuePair<string, object> kv in h) head[kv.Key.ToLowerInvariant()] = kv.Value == null ? "" : kv.Value.ToString();
                byte[] body = new byte[0];
                string b64 = MiniJson.Str(j, "body_b64");
                // A body that is not valid base64 is treated as empty, not as a failed request.
                if (b64.Length > 0) { try { body = Convert.FromBase64String(b64); } catch { } }
                WebServer.LinkResponse r = SupportWeb.Handle(MiniJson.Str(j, "method"), MiniJson.Str(j, "path"), head, body);
                status = r.Status.ToString(Fmt.Inv);
                StringBuilder rh = new StringBuilder();
                rh.Append("{\"content-type\":").Append(Dashboard.Q(r.ContentType));
                foreach (string e2 in r.Extra)
                {
                    int colon = e2.IndexOf(':');
                    // Of the extra headers, only Location is passed back, and only when the colon
                    // has a non-empty name before it. For example, "Location: /x" becomes
                    // "location":"/x".
                    if (colon > 0 && e2.Substring(0, colon).Trim().ToLowerInvariant() == "location")
                        rh.Append(",\"location\":").Append(Dashboard.Q(e2.Substring(colon + 1).Trim()));
                }
                rh.Append(",\"cache-control\":\"no-store\"}");
                headers = rh.ToString();
                bodyB64 = Convert.ToBase64String(r.Body);
            }
            catch (Exception e)
            {
                Store.Log("support answer: " + e.Message);
                // Any failure while handling the request becomes a plain 500 reply with the body
                // "error", so the relay always gets an answer for this id.
                status = "500"; headers = "{\"content-type\":\"text/plain; charset=utf-8\"}"; bodyB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("error"));
            }
            // headers is already valid JSON; do not quote it again.
            Send("{\"id\":" + id + ",\"type\":\"res\",\"status\":" + status + ",\"headers\":" + headers + ",\"body_b64\":\"" + bodyB64 + "\"}");
        }
    }
}
