using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace ZalteRio
{
    /// <summary>
    /// The cloud's REST calls for one paired till. Every request is signed with the device
    /// secret (headers X-Device, X-Ts, X-Nonce, X-Sig = hex HMAC-SHA256 of
    /// "METHOD\npath\nts\nnonce\nsha256hex(body)"), carries the sign-in session (X-Session) once a
    /// user is signed in, and every write carries an Idempotency-Key made from the till's own
    /// sequence, so a write that lost its answer can be sent again and is stored once.
    ///
    /// A non-2xx answer throws a CloudException read from the error envelope; no answer at all
    /// throws one with Network set. The request last built on the calling thread stays in
    /// LastRequest, so a failed write can be queued with its exact key and bytes.
    /// </summary>
    public sealed class CloudClient
    {
        /// <summary>Default time one call may take.</summary>
        public const int DefaultTimeoutMs = 15000;
        /// <summary>The health probe is polled every 2 s while down, so it gives up quickly.</summary>
        public const int HealthTimeoutMs = 4000;

        private readonly ICloudTransport _transport;
        private readonly CloudIdentity _identity;
        private readonly Func<long> _nextSeq;
        private readonly ThreadLocal<CloudRequest> _last = new ThreadLocal<CloudRequest>();
        private string _session = "";

        public CloudClient(ICloudTransport transport, CloudIdentity identity, Func<long> nextSeq)
        {
            if (transport == null) throw new ArgumentNullException("transport");
            if (identity == null) throw new ArgumentNullException("identity");
            _transport = transport;
            _identity = identity;
            _nextSeq = nextSeq ?? delegate { return DateTime.UtcNow.Ticks; };
        }

        public CloudIdentity Identity { get { return _identity; } }

        /// <summary>The signed-in user's session token; empty when nobody is signed in.</summary>
        public string Session
        {
            get { return _session; }
            set { _session = value ?? ""; }
        }

        /// <summary>The request most recently built on this thread (null before the first).</summary>
        public CloudRequest LastRequest { get { return _last.Value; } }

        // ------------------------------------------------------------ building and sending

        /// <summary>
        /// A signed request: method, path (query included), the body text (null for none) and the
        /// idempotency key (null for none).
        /// </summary>
        public CloudRequest Build(string method, string path, string body, string key)
        {
            byte[] bytes = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
            return BuildBytes(method, path, bytes, key, null);
        }

        private CloudRequest BuildBytes(string method, string path, byte[] body, string key, string contentType)
        {
            CloudRequest r = new CloudRequest();
            r.Method = (method ?? "GET").ToUpperInvariant();
            r.Path = string.IsNullOrEmpty(path) ? "/" : (path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path);
            r.Body = body ?? new byte[0];
            r.TimeoutMs = DefaultTimeoutMs;
            Sign(r);
            if (!string.IsNullOrEmpty(key)) r.Headers["Idempotency-Key"] = key;
            if (contentType != null) r.Headers["Content-Type"] = contentType;
            _last.Value = r;
            return r;
        }

        /// <summary>Puts the device signature (and the session) on a request.</summary>
        private void Sign(CloudRequest r)
        {
            string ts = UnixNow().ToString(CultureInfo.InvariantCulture);
            string nonce = TillSigning.Hex(TillSigning.RandomBytes(16));
            r.Headers["X-Device"] = _identity.Device;
            r.Headers["X-Ts"] = ts;
            r.Headers["X-Nonce"] = nonce;
            r.Headers["X-Sig"] = Signature(_identity.Secret, r.Method, r.Path, ts, nonce, r.Body);
            if (_session.Length > 0) r.Headers["X-Session"] = _session;
        }

        /// <summary>The signature the server checks: hex HMAC-SHA256 with the device secret over
        /// the method, path, time, nonce and the body's SHA-256, one per line.</summary>
        public static string Signature(byte[] secret, string method, string path, string ts, string nonce, byte[] body)
        {
            string payload = (method ?? "").ToUpperInvariant() + "\n" + path + "\n" + ts + "\n" + nonce + "\n"
                + TillSigning.Sha256Hex(body ?? new byte[0]);
            return TillSigning.HmacHex(secret, payload);
        }

        private static long UnixNow()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>A fresh permanent key for one write.</summary>
        public string NewKey()
        {
            return Idempotency.KeyFor(_identity.Device, _nextSeq());
        }

        /// <summary>Sends a built request; the answer's JSON, or an empty object for an empty body.</summary>
        public object Send(CloudRequest r)
        {
            _last.Value = r;
            CloudResponse resp;
            try { resp = _transport.Send(_identity.ApiBase, r); }
            catch (CloudTransportException t) { throw CloudException.FromTransport(t); }
            return Answer(resp);
        }

        private static object Answer(CloudResponse resp)
        {
            if (resp == null) throw new CloudException(0, "network", "", "no answer", null);
            if (resp.Status < 200 || resp.Status >= 300) throw CloudException.FromAnswer(resp.Status, resp.Body);
            if (string.IsNullOrEmpty(resp.Body) || resp.Body.Trim().Length == 0) return new Dictionary<string, object>();
            try { return JsonText.Parse(resp.Body); }
            catch (Exception e)
            {
                string text = "bad answer: " + e.Message;
                throw new CloudException(resp.Status, "bad_answer", text, text, null);
            }
        }

        // ------------------------------------------------------------ generic calls

        public object Get(string path)
        {
            return Send(Build("GET", path, null, null));
        }

        /// <summary>POST a JSON body (any JsonText-writable object), under a fresh key.</summary>
        public object Post(string path, object body)
        {
            return Write("POST", path, body);
        }

        /// <summary>A write under a key the caller chose (a sale key, a payment key), so the
        /// same claim sent twice is answered with the stored result. Extra headers are added
        /// after signing.</summary>
        public object CallWithKey(string method, string path, string body, string key, Dictionary<string, string> headers = null)
        {
            CloudRequest r = Build(method, path, body, string.IsNullOrEmpty(key) ? NewKey() : key);
            if (headers != null) foreach (KeyValuePair<string, string> h in headers) r.Headers[h.Key] = h.Value;
            return Send(r);
        }

        private object Write(string method, string path, object body)
        {
            return Send(Build(method, path, JsonText.Write(body ?? new JsonObj()), NewKey()));
        }

        private static string Esc(string s)
        {
            return Uri.EscapeDataString(s ?? "");
        }

        /// <summary>A shift id as it goes into a path.</summary>
        public static string ShiftPath(string id)
        {
            return Esc(id);
        }

        // ------------------------------------------------------------ pairing and health

        /// <summary>
        /// Pairs this computer with a branch by its 6-character code. The call is not signed (the
        /// till has no secret yet); the answer gives the device id, its secret and where it
        /// belongs. A wrong or used code is refused by the server (CloudException).
        /// </summary>
        public static CloudIdentity Register(ICloudTransport transport, string apiBase, string code,
            string machine, string name, string os, string tillId)
        {
            JsonObj body = JsonText.Obj()
                .Set("code", (code ?? "").Trim().ToUpperInvariant())
                .Set("machine", machine ?? "")
                .Set("name", name ?? "")
                .Set("os", os ?? "")
                .Set("till", tillId ?? "");
            CloudRequest r = new CloudRequest();
            r.Method = "POST";
            r.Path = "/v1/till/pair";
            r.Body = Encoding.UTF8.GetBytes(JsonText.Write(body));
            r.TimeoutMs = DefaultTimeoutMs;
            CloudResponse resp;
            try { resp = transport.Send(apiBase, r); }
            catch (CloudTransportException t) { throw CloudException.FromTransport(t); }
            object a = Answer(resp);
            CloudIdentity id = new CloudIdentity();
            string api = JsonText.Str(a, "api").Trim().TrimEnd('/');
            id.ApiBase = api.Length > 0 ? api : (apiBase ?? "").Trim().TrimEnd('/');
            id.Device = JsonText.Str(a, "device");
            id.Tenant = JsonText.Str(a, "tenant");
            id.Branch = JsonText.Str(a, "branch");
            if (id.Branch.Length == 0) id.Branch = "main";
            id.Role = JsonText.Str(a, "role");
            id.Name = JsonText.Str(a, "name");
            if (id.Name.Length == 0) id.Name = name ?? "";
            try { id.Secret = TillSigning.FromHex(JsonText.Str(a, "secret")); }
            catch (FormatException) { id.Secret = new byte[0]; }
            if (!id.Paired)
            {
                string text = "pairing answer without a device or secret";
                throw new CloudException(resp.Status, "bad_answer", text, text, null);
            }
            return id;
        }

        /// <summary>True when the cloud answers its health check with a success; any failure,
        /// answered or not, is false.</summary>
        public bool Health()
        {
            CloudRequest r = Build("GET", "/v1/health", null, null);
            r.TimeoutMs = HealthTimeoutMs;
            try
            {
                CloudResponse resp = _transport.Send(_identity.ApiBase, r);
                return resp != null && resp.Status >= 200 && resp.Status < 300;
            }
            catch (CloudTransportException) { return false; }
        }

        /// <summary>The changes after a change id, oldest first. A log trimmed past that id is
        /// refused with "too_old".</summary>
        public CloudChanges Changes(long after)
        {
            object a = Get("/v1/changes?after=" + after.ToString(CultureInfo.InvariantCulture));
            CloudChanges c = new CloudChanges();
            foreach (object m in JsonText.Arr(a, "items"))
            {
                Dictionary<string, object> d = m as Dictionary<string, object>;
                if (d != null) c.Items.Add(d);
            }
            c.Head = JsonText.Long(a, "head");
            return c;
        }

        // ------------------------------------------------------------ sign-in

        /// <summary>Signs a user in (by id and password, or by card). The session token of the
        /// answer is kept for the following calls. A wrong password is "bad_login".</summary>
        public CloudLogin Login(string userId, string password, string card)
        {
            JsonObj body = JsonText.Obj().Set("user", userId ?? "").Set("password", password ?? "").Set("card", card ?? "");
            // Sent without a key: a sign-in is not a claim to replay.
            object a = Send(Build("POST", "/v1/till/login", JsonText.Write(body), null));
            CloudLogin l = CloudLogin.Parse(a);
            Session = l.Session;
            return l;
        }

        public void Logout()
        {
            try { Send(Build("POST", "/v1/till/logout", "{}", null)); }
            finally { Session = ""; }
        }

        // ------------------------------------------------------------ sales

        /// <summary>Sends a sale under a fresh key and takes its number, receipt and stock.</summary>
        public CloudSaleResult Sell(Sale s, string shiftId)
        {
            string body = JsonText.Write(CloudMap.SaleRequest(s, shiftId, Host.Clock.NowOffset));
            return CloudSaleResult.Parse(CallWithKey("POST", "/v1/sales", body, NewKey()));
        }

        /// <summary>Voids a sale by its number.</summary>
        public CloudSaleResult Void(int no, string reason)
        {
            JsonObj body = JsonText.Obj().Set("at", Stamps.Iso(Host.Clock.NowOffset)).Set("reason", reason ?? "");
            return CloudSaleResult.Parse(Write("POST", "/v1/sales/" + no.ToString(CultureInfo.InvariantCulture) + "/void", body));
        }

        /// <summary>Returns lines of a sale by its number.</summary>
        public CloudSaleResult Return(int no, List<SaleLine> lines, string tender, string shiftId)
        {
            object body = CloudMap.ReturnRequest(no, lines, tender, shiftId, Host.Clock.NowOffset);
            return CloudSaleResult.Parse(Write("POST", "/v1/sales", body));
        }

        /// <summary>One page of the receipts between two days (both included, shop days).</summary>
        public CloudSales Sales(DateTime from, DateTime to, string cursor, int limit)
        {
            string path = "/v1/sales?from=" + from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + "&to=" + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + "&limit=" + Math.Max(1, limit).ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(cursor)) path += "&cursor=" + Esc(cursor);
            object a = Get(path);
            CloudSales r = new CloudSales();
            foreach (object row in JsonText.Arr(a, "items"))
            {
                Sale s = CloudMap.SaleFromJson(row);
                if (s != null) r.Items.Add(s);
            }
            r.Next = JsonText.Str(a, "next");
            return r;
        }

        // ------------------------------------------------------------ customers

        public Customer CustomerCreate(string name, string phone, string note, string taxNo, bool wholesale)
        {
            JsonObj body = JsonText.Obj()
                .Set("name", (name ?? "").Trim()).Set("phone", (phone ?? "").Trim())
                .Set("note", note ?? "").Set("tax_no", taxNo ?? "").Set("wholesale", wholesale);
            Customer c = CloudMap.CustomerFromJson(Write("POST", "/v1/customers", body));
            if (c == null || c.Id.Length == 0)
                throw new CloudException(200, "bad_answer", "no customer in the answer", "no customer in the answer", null);
            return c;
        }

        /// <summary>Records a credit payment; the answer is the customer's balance after it.</summary>
        public decimal Payment(string customerId, decimal amount, string note)
        {
            JsonObj body = JsonText.Obj().Set("amount", Money.ToPiastres(amount)).Set("note", note ?? "")
                .Set("at", Stamps.Iso(Host.Clock.NowOffset));
            object a = Write("POST", "/v1/customers/" + Esc(customerId) + "/payments", body);
            return Money.FromPiastres(JsonText.Long(a, "balance"));
        }

        public CloudStatement Statement(string customerId)
        {
            object a = Get("/v1/customers/" + Esc(customerId) + "/statement");
            return CloudStatement.Parse(a, customerId);
        }

        // ------------------------------------------------------------ products

        public object ProductCreate(JsonObj product)
        {
            return Write("POST", "/v1/products", product);
        }

        /// <summary>Patches a product at the version in the patch's "v"; a product changed since
        /// is refused with "stale" and the server's row in detail.current.</summary>
        public object ProductUpdate(string id, JsonObj patch)
        {
            return Write("PATCH", "/v1/products/" + Esc(id), patch);
        }

        public object ProductDelete(string id)
        {
            return Send(Build("DELETE", "/v1/products/" + Esc(id), null, NewKey()));
        }

        /// <summary>Uploads a product's picture as raw bytes of the given type.</summary>
        public object ProductPicture(string id, byte[] bytes, string mime)
        {
            CloudRequest r = BuildBytes("PUT", "/v1/products/" + Esc(id) + "/picture", bytes ?? new byte[0], NewKey(),
                string.IsNullOrEmpty(mime) ? "application/octet-stream" : mime);
            r.TimeoutMs = 60000;
            return Send(r);
        }

        public object ProductPictureDelete(string id)
        {
            return Send(Build("DELETE", "/v1/products/" + Esc(id) + "/picture", null, NewKey()));
        }

        // ------------------------------------------------------------ settings

        /// <summary>Sends the changed shop settings, {"kv":{key:value}}.</summary>
        public object SettingsPatch(Dictionary<string, object> changed)
        {
            JsonObj kv = new JsonObj();
            if (changed != null) foreach (KeyValuePair<string, object> p in changed) kv[p.Key] = p.Value == null ? "" : Convert.ToString(p.Value, CultureInfo.InvariantCulture);
            return Write("PATCH", "/v1/settings", JsonText.Obj().Set("kv", kv));
        }

        // ------------------------------------------------------------ shifts

        public CloudShift ShiftOpen(decimal floatAmount)
        {
            JsonObj body = JsonText.Obj().Set("float", Money.ToPiastres(floatAmount)).Set("at", Stamps.Iso(Host.Clock.NowOffset));
            CloudShift s = CloudShift.Parse(Write("POST", "/v1/shifts/open", body));
            if (s == null) throw new CloudException(200, "bad_answer", "no shift in the answer", "no shift in the answer", null);
            return s;
        }

        public object ShiftCash(string shiftId, bool cashIn, decimal amount, string note)
        {
            JsonObj body = JsonText.Obj().Set("kind", cashIn ? "IN" : "OUT").Set("amount", Money.ToPiastres(amount))
                .Set("note", note ?? "").Set("at", Stamps.Iso(Host.Clock.NowOffset));
            return Write("POST", "/v1/shifts/" + ShiftPath(shiftId) + "/cash", body);
        }

        public object ShiftClose(string shiftId, decimal counted)
        {
            JsonObj body = JsonText.Obj().Set("counted", Money.ToPiastres(counted)).Set("at", Stamps.Iso(Host.Clock.NowOffset));
            return Write("POST", "/v1/shifts/" + ShiftPath(shiftId) + "/close", body);
        }

        public CloudShift ShiftGet(string shiftId)
        {
            return CloudShift.Parse(Get("/v1/shifts/" + ShiftPath(shiftId)));
        }
    }
}
