// Stands in for the cloud API (the outside server a cloud-mode till pairs with, loads its
// bundle from, signs users in at and sells against: CloudClient's calls), its live change feed
// (CloudSocket's WebSocket at /ws?after=N) and the portal's phone-home (brand_portal_url pointed at
// Url + "/portal?v=1"). It runs in-process on 127.0.0.1 on a free port; the till reaches it through
// the cloud_api setting. Mono's HttpListener has no AcceptWebSocketAsync (NotImplementedException),
// so the port is a plain TCP listener: an upgrade to /ws is answered here with hand-written
// WebSocket frames (RFC 6455), every other connection is piped to an HttpListener on a second port.
// Routes: POST /v1/till/pair, GET /v1/health, GET /v1/till/bundle, POST /v1/till/login,
// POST /v1/sales (sales and returns), POST /v1/sales/{no}/void, GET /v1/changes, POST /v1/customers,
// GET|POST /v1/customers/{id}/points, GET /v1/reports/loyalty, POST /v1/pay/qr,
// GET /v1/pay/qr/{key}, POST /v1/pay/qr/{key}/cancel, POST /v1/products, PATCH|DELETE /v1/products/{id},
// PUT|DELETE /v1/products/{id}/picture, GET /media/{tenant}/{key}, PATCH /v1/settings,
// POST /portal?op=ping|activated|settings_upload.
// Every other path answers 404.
// Wire rules (stubs' contract): money in minor units, quantities in thousandths, errors as
// {"error":{"code","message_en","message_ar"}}; signed calls carry X-Device, X-Ts, X-Nonce and
// X-Sig = hex HMAC-SHA256(device secret, METHOD\npath\nts\nnonce\nsha256hex(body)); writes carry an
// Idempotency-Key whose first answer is stored and given again, marked "_replay", for a repeat.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ZalteRio;

public sealed partial class CloudStandIn : IDisposable
{
    sealed class Device { public string Id, Name; public byte[] Secret; }
    sealed class Account { public string Id, Name, Role, Salt, Hash; }
    sealed class Item
    {
        public string Id, Name, Category;
        public long Price, Stock, Par, Version = 1;
        /// <summary>The row's other wire fields as the till sent them (picture keys included).</summary>
        public readonly JsonObj Extra = new JsonObj();
    }
    sealed class Client
    {
        public string Id, Name, Phone, Note = "", TaxNo = "";
        public bool Wholesale;
        public long Balance, Points, Earned, Redeemed;
        public readonly List<object> Entries = new List<object>();
    }
    sealed class QrAttempt { public string Key, Sale, Currency, Note, State = "pending", Ref = ""; public long Amount; public DateTimeOffset Until; }

    readonly object _lock = new object();
    readonly Dictionary<string, string> _codes = new Dictionary<string, string>();       // pairing code -> device name hint
    readonly Dictionary<string, Device> _devices = new Dictionary<string, Device>();
    readonly List<Account> _users = new List<Account>();
    readonly Dictionary<string, Account> _sessions = new Dictionary<string, Account>();
    readonly List<Item> _products = new List<Item>();
    readonly Dictionary<string, string> _answers = new Dictionary<string, string>();     // device|key -> first answer
    readonly List<JsonObj> _sales = new List<JsonObj>();
    readonly HashSet<long> _voided = new HashSet<long>();
    readonly Dictionary<string, long> _returned = new Dictionary<string, long>();        // no|pid -> quantity returned
    readonly List<Client> _customers = new List<Client>();
    readonly Dictionary<string, QrAttempt> _qr = new Dictionary<string, QrAttempt>();
    readonly List<JsonObj> _changes = new List<JsonObj>();
    readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
    readonly Dictionary<string, byte[]> _media = new Dictionary<string, byte[]>();          // picture key -> bytes
    readonly Dictionary<string, int> _served = new Dictionary<string, int>();
    int _lastNo = 1000;
    long _changeId = 100;

    /// <summary>The next write is booked but its answer is lost: the gateway in front of the server
    /// gives up and answers 504, as when the store is slow.</summary>
    public bool LoseNextAnswer;

    public CloudStandIn()
    {
        _port = StandInHttp.FreePort();
        _inner = StandInHttp.FreePort();
        _settings["shop_name"] = "Cloud Shop";
    }

    public string Url { get { return "http://127.0.0.1:" + _port.ToString(CultureInfo.InvariantCulture); } }

    /// <summary>Receipts booked so far (sales, returns).</summary>
    public int Booked { get { lock (_lock) return _sales.Count; } }

    public long StockOf(string pid) { lock (_lock) return _products.Find(p => p.Id == pid).Stock; }

    /// <summary>A product's row as the server holds it (null when there is none).</summary>
    public Dictionary<string, object> ProductRow(string pid) { lock (_lock) { Item p = _products.Find(x => x.Id == pid); return p == null ? null : Row(p); } }

    /// <summary>A shop setting as the server holds it (null when unset).</summary>
    public string Setting(string key) { string v; lock (_lock) _settings.TryGetValue(key, out v); return v; }

    /// <summary>A customer's points as the server holds them.</summary>
    public long PointsOf(string cid) { lock (_lock) return _customers.Find(c => c.Id == cid).Points; }

    /// <summary>How many signed calls a route (path without its query) has answered.</summary>
    public int Served(string route) { int n; lock (_lock) _served.TryGetValue(route, out n); return n; }

    /// <summary>A one-time pairing code for a new till, as the web app shows it.</summary>
    public string IssueCode()
    {
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        byte[] r = Random(6);
        var sb = new StringBuilder();
        foreach (byte b in r) sb.Append(letters[b % letters.Length]);
        lock (_lock) _codes[sb.ToString()] = "";
        return sb.ToString();
    }

    public void AddProduct(string id, string name, string category, long priceMinor, long stockThousandths, long parThousandths)
    {
        lock (_lock) _products.Add(new Item { Id = id, Name = name, Category = category, Price = priceMinor, Stock = stockThousandths, Par = parThousandths });
    }

    /// <summary>A staff account; the server keeps only its salted hash, as the till's offline check reads it.</summary>
    public void AddUser(string id, string name, string role, string password)
    {
        string salt, hash;
        PasswordHash.Make(password, out salt, out hash);
        lock (_lock) _users.Add(new Account { Id = id, Name = name, Role = role, Salt = salt, Hash = hash });
    }

    /// <summary>A shop setting the bundle hands out (and the server's own loyalty rules read).</summary>
    public void SetSetting(string key, string value) { lock (_lock) _settings[key] = value; }

    /// <summary>A manager edits a product in the web app: the row gets a new version and the change
    /// goes out on the feed.</summary>
    public void EditProduct(string id, string name, long priceMinor)
    {
        lock (_lock)
        {
            Item p = _products.Find(x => x.Id == id);
            p.Name = name;
            p.Price = priceMinor;
            p.Version++;
            Publish(JsonText.Obj().Set("t", "chg").Set("kind", "product").Set("op", "upd").Set("ref", id).Set("item", Row(p)), null);
        }
    }

    /// <summary>The customer pays a pending QR in the bank's app; false when it is not pending.</summary>
    public bool PayQr(string key)
    {
        lock (_lock)
        {
            QrAttempt a;
            if (!_qr.TryGetValue(key, out a) || State(a) != "pending") return false;
            a.State = "approved";
            a.Ref = "QR" + (_qr.Count + 7000).ToString(CultureInfo.InvariantCulture);
            return true;
        }
    }

    /// <summary>The attempts' keys, oldest first, and one attempt's state.</summary>
    public List<string> QrKeys { get { lock (_lock) return new List<string>(_qr.Keys); } }
    public string QrState(string key) { lock (_lock) return State(_qr[key]); }

    public void Dispose() { Stop(); }

    // ------------------------------------------------------------------ routing

    void Handle(HttpListenerContext c)
    {
        string method = c.Request.HttpMethod.ToUpperInvariant();
        string path = c.Request.RawUrl;
        byte[] body = StandInHttp.Bytes(c);
        if (path.StartsWith("/portal?", StringComparison.Ordinal)) { Portal(c, path, body); return; }
        if (method == "GET" && path.StartsWith("/media/", StringComparison.Ordinal)) { Media(c, path); return; }
        object json = null;
        bool picture = (c.Request.ContentType ?? "").StartsWith("image/", StringComparison.Ordinal);
        if (body.Length > 0 && !picture)
        {
            try { json = JsonText.Parse(Encoding.UTF8.GetString(body)); }
            catch (Exception) { Answer(c, 400, Error("bad_json", "The body is not JSON.")); return; }
        }

        if (method == "POST" && path == "/v1/till/pair") { Answer(c, Pair(json)); return; }

        Device dev;
        if (!Verify(k => c.Request.Headers[k], method, path, body, out dev)) { Answer(c, 401, Error("bad_signature", "This till is not known or its request is not signed.")); return; }

        string key = c.Request.Headers["Idempotency-Key"];
        lock (_lock)
        {
            string first;
            if (!string.IsNullOrEmpty(key) && _answers.TryGetValue(dev.Id + "|" + key, out first))
            {
                var again = JsonText.ParseObject(first);
                again["_replay"] = true;
                Answer(c, 200, JsonText.Write(again));
                return;
            }
        }

        string route = path;
        int q = route.IndexOf('?');
        string query = q >= 0 ? route.Substring(q + 1) : "";
        if (q >= 0) route = route.Substring(0, q);
        string[] seg = route.Trim('/').Split('/');
        for (int i = 0; i < seg.Length; i++) seg[i] = Uri.UnescapeDataString(seg[i]);
        string session = c.Request.Headers["X-Session"];
        Reply r;
        if (method == "GET" && route == "/v1/health") r = new Reply(200, "{}");
        else if (method == "GET" && route == "/v1/till/bundle") r = Bundle(dev);
        else if (method == "POST" && route == "/v1/till/login") r = Login(json);
        else if (method == "GET" && route == "/v1/changes") r = Changes(query);
        else if (method == "POST" && route == "/v1/sales") r = Sell(dev, session, json);
        else if (method == "POST" && seg.Length == 4 && seg[1] == "sales" && seg[3] == "void") r = Void(dev, session, seg[2]);
        else if (method == "POST" && route == "/v1/customers") r = NewCustomer(dev, json);
        else if (method == "POST" && route == "/v1/products") r = ProductSave(dev, null, json);
        else if (method == "PATCH" && seg.Length == 3 && seg[1] == "products") r = ProductSave(dev, seg[2], json);
        else if (method == "DELETE" && seg.Length == 3 && seg[1] == "products") r = ProductDrop(dev, seg[2]);
        else if ((method == "PUT" || method == "DELETE") && seg.Length == 4 && seg[1] == "products" && seg[3] == "picture") r = Picture(dev, seg[2], method == "PUT" ? body : null);
        else if (method == "PATCH" && route == "/v1/settings") r = SettingsSave(dev, session, json);
        else if (seg.Length == 4 && seg[1] == "customers" && seg[3] == "points") r = Points(method, session, seg[2], json);
        else if (method == "GET" && route == "/v1/reports/loyalty") r = Members();
        else if (method == "POST" && route == "/v1/pay/qr") r = QrCreate(json);
        else if (seg.Length >= 4 && seg[1] == "pay" && seg[2] == "qr") r = QrCall(method, seg[3], seg.Length == 5 ? seg[4] : "");
        else r = new Reply(404, Error("not_found", "No such route: " + method + " " + route));

        lock (_lock)
        {
            int n;
            _served.TryGetValue(route, out n);
            _served[route] = n + 1;
            if (r.Status == 200 && !string.IsNullOrEmpty(key)) _answers[dev.Id + "|" + key] = r.Body;
        }
        if (r.Status == 200 && LoseNextAnswer && method != "GET")
        {
            LoseNextAnswer = false;
            Answer(c, 504, Error("gateway_timeout", "The server did not answer in time."));
            return;
        }
        Answer(c, r.Status, r.Body);
    }

    sealed class Reply { public int Status; public string Body; public Reply(int s, string b) { Status = s; Body = b; } }

    static Reply Ok(JsonObj o) { return new Reply(200, JsonText.Write(o)); }

    internal static string Error(string code, string text)
    {
        return JsonText.Write(JsonText.Obj().Set("error", JsonText.Obj().Set("code", code).Set("message_en", text).Set("message_ar", text)));
    }

    void Answer(HttpListenerContext c, Reply r) { Answer(c, r.Status, r.Body); }

    internal static void Answer(HttpListenerContext c, int status, string body) { StandInHttp.Json(c, status, body); }

    // ------------------------------------------------------------------ signing

    bool Verify(Func<string, string> header, string method, string path, byte[] body, out Device dev)
    {
        dev = null;
        string id = header("X-Device");
        if (id == null) return false;
        lock (_lock) if (!_devices.TryGetValue(id, out dev)) return false;
        return Signed(dev.Secret, method, path, body, header("X-Ts"), header("X-Nonce"), header("X-Sig"));
    }

    /// <summary>The signature rule: a fresh time (5 minutes either way) and hex HMAC-SHA256 with the
    /// caller's secret over method, path, time, nonce and the body's SHA-256, one per line.</summary>
    internal static bool Signed(byte[] secret, string method, string path, byte[] body, string ts, string nonce, string sig)
    {
        if (ts == null || nonce == null || sig == null) return false;
        long t;
        long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        if (!long.TryParse(ts, NumberStyles.Integer, CultureInfo.InvariantCulture, out t) || Math.Abs(now - t) > 300) return false;
        string bodyHash;
        using (var sha = SHA256.Create()) bodyHash = Hex(sha.ComputeHash(body));
        string payload = method + "\n" + path + "\n" + ts + "\n" + nonce + "\n" + bodyHash;
        string want;
        using (var h = new HMACSHA256(secret)) want = Hex(h.ComputeHash(Encoding.UTF8.GetBytes(payload)));
        return string.Equals(want, sig, StringComparison.OrdinalIgnoreCase);
    }

    internal static byte[] Random(int n)
    {
        byte[] r = new byte[n];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(r);
        return r;
    }

    internal static string Hex(byte[] b)
    {
        var sb = new StringBuilder(b.Length * 2);
        foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    static string Now() { return DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture); }

    // ------------------------------------------------------------------ routes

    Reply Pair(object json)
    {
        string code = JsonText.Str(json, "code").Trim().ToUpperInvariant();
        lock (_lock)
        {
            if (!_codes.Remove(code)) return new Reply(404, Error("bad_code", "That pairing code is not valid or was already used."));
            byte[] secret = Random(32);
            var d = new Device { Id = "dev" + (_devices.Count + 1).ToString(CultureInfo.InvariantCulture), Name = JsonText.Str(json, "name"), Secret = secret };
            _devices[d.Id] = d;
            return Ok(JsonText.Obj().Set("device", d.Id).Set("secret", Hex(secret)).Set("tenant", "t1")
                .Set("branch", "main").Set("role", "till").Set("name", d.Name));
        }
    }

    static JsonObj Row(Item p)
    {
        JsonObj o = JsonText.Obj().Set("active", true);
        foreach (var kv in p.Extra) o[kv.Key] = kv.Value;
        return o.Set("id", p.Id).Set("version", p.Version).Set("name", p.Name).Set("category", p.Category)
            .Set("price", p.Price).Set("stock", p.Stock).Set("par", p.Par);
    }

    static JsonObj Row(Client c)
    {
        return JsonText.Obj().Set("id", c.Id).Set("name", c.Name).Set("phone", c.Phone).Set("note", c.Note).Set("tax_no", c.TaxNo)
            .Set("wholesale", c.Wholesale).Set("balance", c.Balance).Set("points", c.Points);
    }

    Reply Bundle(Device dev)
    {
        lock (_lock)
        {
            var products = new List<object>();
            foreach (Item p in _products) products.Add(Row(p));
            var customers = new List<object>();
            foreach (Client c in _customers) customers.Add(Row(c));
            var users = new List<object>();
            foreach (Account u in _users)
                users.Add(JsonText.Obj().Set("id", u.Id).Set("name", u.Name).Set("role", u.Role).Set("active", true).Set("perms", "")
                    .Set("salt", u.Salt).Set("hash", u.Hash).Set("algo", "pbkdf2").Set("card_hash", ""));
            var settings = JsonText.Obj();
            foreach (var kv in _settings) settings[kv.Key] = kv.Value;
            return Ok(JsonText.Obj()
                .Set("change_id", _changeId).Set("device_name", dev.Name)
                .Set("subscription", JsonText.Obj().Set("plan", "pro").Set("status", "active").Set("readonly", false).Set("reason", "").Set("tz", "").Set("caps", new List<object> { "*" }))
                .Set("products", products).Set("customers", customers).Set("users", users).Set("shift", null)
                .Set("promotions", new List<object>()).Set("settings", settings).Set("categories", new List<object>()));
        }
    }

    Reply Login(object json)
    {
        lock (_lock)
        {
            Account u = _users.Find(x => x.Id == JsonText.Str(json, "user"));
            if (u == null || !PasswordHash.Verify("pbkdf2", u.Salt, u.Hash, JsonText.Str(json, "password")))
                return new Reply(401, Error("bad_login", "Wrong user or password."));
            string session = Hex(Random(16));
            _sessions[session] = u;
            return Ok(JsonText.Obj().Set("session", session).Set("shift", "")
                .Set("user", JsonText.Obj().Set("id", u.Id).Set("name", u.Name).Set("role", u.Role).Set("perms", "")));
        }
    }

    Reply Changes(string query)
    {
        long after = After(query);
        lock (_lock)
        {
            var items = new List<object>();
            foreach (JsonObj m in _changes) if (JsonText.Long(m, "id") > after) items.Add(m);
            return Ok(JsonText.Obj().Set("items", items).Set("head", _changeId));
        }
    }

    static long After(string query)
    {
        long after = 0;
        foreach (string part in query.Split('&'))
            if (part.StartsWith("after=", StringComparison.Ordinal)) long.TryParse(part.Substring(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out after);
        return after;
    }

    /// <summary>A change gets the next id, joins the log and goes out on the feeds of the other
    /// devices (origin null: a change made in the web app goes to all).</summary>
    long Publish(JsonObj change, string origin)
    {
        long id = ++_changeId;
        change["id"] = id;
        _changes.Add(change);
        Broadcast(JsonText.Write(change), origin);
        return id;
    }

    Account Cashier(string session)
    {
        Account a;
        return session != null && _sessions.TryGetValue(session, out a) ? a : null;
    }

    /// <summary>A sale by its number, or by the provisional number a till gave it offline.</summary>
    JsonObj FindSale(string no)
    {
        return _sales.Find(x => JsonText.Str(x, "kind") == "SALE" && (JsonText.Long(x, "no").ToString(CultureInfo.InvariantCulture) == no
            || no.Length > 0 && JsonText.Str(x, "provisional") == no));
    }

    /// <summary>The answer to a sale, return or void: the receipt, stock after, the customer's credit.</summary>
    Reply Receipted(JsonObj receipt, List<object> moved, long change, Client credit)
    {
        long total = JsonText.Long(receipt, "total");
        JsonObj a = JsonText.Obj().Set("no", receipt["no"]).Set("kind", receipt["kind"]).Set("receipt", receipt).Set("stock", moved)
            .Set("change_id", change).Set("total", total).Set("net", JsonText.Long(receipt, "net"))
            .Set("vat", JsonText.Long(receipt, "vat")).Set("service", JsonText.Long(receipt, "service"))
            .Set("change", Math.Max(0, JsonText.Long(receipt, "paid") - total));
        if (credit != null) a.Set("credit_after", credit.Balance);
        return Ok(a);
    }

    /// <summary>Books a sale (or a return): the next number, the cashier of the session, stock moved
    /// by each line, credit and loyalty points for its customer.</summary>
    Reply Sell(Device dev, string session, object json)
    {
        lock (_lock)
        {
            Account cashier = Cashier(session);
            if (cashier == null) return new Reply(401, Error("no_session", "Sign in first."));
            string kind = JsonText.Str(json, "kind", "SALE");
            if (kind == "RETURN") return Return(dev, cashier, json);
            if (kind != "SALE") return new Reply(422, Error("validation", "Only sales and returns are taken here."));
            var lines = JsonText.Arr(json, "lines");
            if (lines.Count == 0) return new Reply(422, Error("validation", "A sale needs at least one line."));
            foreach (object l in lines)
                if (_products.Find(x => x.Id == JsonText.Str(l, "pid")) == null) return new Reply(422, Error("validation", "No product " + JsonText.Str(l, "pid") + "."));
            Client who = _customers.Find(x => x.Id == JsonText.Str(json, "customer"));
            if (JsonText.Str(json, "customer").Length > 0 && who == null) return new Reply(422, Error("validation", "No such customer."));
            var moved = new List<object>();
            foreach (object l in lines)
            {
                Item p = _products.Find(x => x.Id == JsonText.Str(l, "pid"));
                p.Stock -= JsonText.Long(l, "qty");
                moved.Add(JsonText.Obj().Set("pid", p.Id).Set("after", p.Stock));
            }
            var receipt = new JsonObj((Dictionary<string, object>)json);
            receipt["no"] = ++_lastNo;
            receipt["kind"] = "SALE";
            receipt["cashier"] = cashier.Name;
            receipt["at"] = Now();
            long total = JsonText.Long(json, "total");
            Client credit = null;
            if (who != null && JsonText.Str(json, "tender") == "CREDIT") { who.Balance += total; credit = who; }
            if (who != null) Earn(who, receipt, total, cashier.Name);
            _sales.Add(receipt);
            long change = Publish(JsonText.Obj().Set("t", "sale").Set("dev", dev.Id).Set("stock", moved), dev.Id);
            return Receipted(receipt, moved, change, credit);
        }
    }

    /// <summary>The shop's loyalty rule, as its settings hold it: so many points for every so much spent.</summary>
    void Earn(Client who, JsonObj receipt, long total, string by)
    {
        string on, per, pts;
        _settings.TryGetValue("loyalty_enabled", out on);
        if (on != "true") return;
        _settings.TryGetValue("loyalty_earn_per", out per);
        _settings.TryGetValue("loyalty_earn_points", out pts);
        long perMinor = (long)(decimal.Parse(per ?? "10", CultureInfo.InvariantCulture) * 100);
        long earned = perMinor <= 0 ? 0 : total / perMinor * long.Parse(pts ?? "1", CultureInfo.InvariantCulture);
        if (earned <= 0) return;
        who.Points += earned;
        who.Earned += earned;
        who.Entries.Add(JsonText.Obj().Set("type", "EARN").Set("cid", who.Id).Set("name", who.Name).Set("points", earned)
            .Set("receipt", receipt["no"]).Set("by", by).Set("at", Now()));
        receipt["points"] = JsonText.Obj().Set("earned", earned).Set("redeemed", 0).Set("paid", 0).Set("balance", who.Points);
    }

    /// <summary>A return of some lines of a numbered sale: no more than was sold and not yet
    /// returned; the refund is the original lines' price share; stock comes back.</summary>
    Reply Return(Device dev, Account cashier, object json)
    {
        string refNo = JsonText.Long(json, "ref_no").ToString(CultureInfo.InvariantCulture);
        JsonObj original = FindSale(refNo) ?? FindSale(JsonText.Str(json, "ref_provisional"));
        if (original == null) return new Reply(404, Error("not_found", "No sale " + refNo + "."));
        refNo = JsonText.Long(original, "no").ToString(CultureInfo.InvariantCulture);
        if (_voided.Contains(JsonText.Long(original, "no"))) return new Reply(409, Error("already_void", "Sale " + refNo + " was voided."));
        var lines = new List<object>();
        var moved = new List<object>();
        long refund = 0;
        foreach (object l in JsonText.Arr(json, "lines"))
        {
            string pid = JsonText.Str(l, "pid");
            long qty = JsonText.Long(l, "qty"), done;
            object sold = JsonText.Arr(original, "lines").Find(x => JsonText.Str(x, "pid") == pid);
            _returned.TryGetValue(refNo + "|" + pid, out done);
            if (sold == null || qty <= 0 || qty + done > JsonText.Long(sold, "qty"))
                return new Reply(422, Error("validation", "More of " + pid + " than sale " + refNo + " still holds."));
            long back = JsonText.Long(sold, "total") * qty / JsonText.Long(sold, "qty");
            refund += back;
            lines.Add(JsonText.Obj().Set("pid", pid).Set("name", JsonText.Str(sold, "name")).Set("category", JsonText.Str(sold, "category"))
                .Set("qty", -qty).Set("price", JsonText.Long(sold, "price")).Set("total", -back));
        }
        if (lines.Count == 0) return new Reply(422, Error("validation", "A return needs at least one line."));
        foreach (object l in JsonText.Arr(json, "lines"))
        {
            string pid = JsonText.Str(l, "pid");
            long done;
            _returned.TryGetValue(refNo + "|" + pid, out done);
            _returned[refNo + "|" + pid] = done + JsonText.Long(l, "qty");
            Item p = _products.Find(x => x.Id == pid);
            if (p == null) continue;
            p.Stock += JsonText.Long(l, "qty");
            moved.Add(JsonText.Obj().Set("pid", p.Id).Set("after", p.Stock));
        }
        Client who = _customers.Find(x => x.Id == JsonText.Str(original, "customer"));
        Client credit = null;
        if (who != null && JsonText.Str(json, "tender") == "CREDIT") { who.Balance -= refund; credit = who; }
        JsonObj receipt = JsonText.Obj().Set("no", ++_lastNo).Set("kind", "RETURN").Set("ref_no", JsonText.Long(original, "no"))
            .Set("cashier", cashier.Name).Set("tender", JsonText.Str(json, "tender")).Set("customer", JsonText.Str(original, "customer"))
            .Set("lines", lines).Set("total", -refund).Set("net", -refund).Set("at", Now());
        _sales.Add(receipt);
        long change = Publish(JsonText.Obj().Set("t", "sale").Set("dev", dev.Id).Set("stock", moved), dev.Id);
        return Receipted(receipt, moved, change, credit);
    }

    /// <summary>Voids a numbered sale with no returns against it: stock, credit and points go back.</summary>
    Reply Void(Device dev, string session, string no)
    {
        lock (_lock)
        {
            Account cashier = Cashier(session);
            if (cashier == null) return new Reply(401, Error("no_session", "Sign in first."));
            JsonObj original = FindSale(no);
            if (original == null) return new Reply(404, Error("not_found", "No sale " + no + "."));
            long n = JsonText.Long(original, "no");
            no = n.ToString(CultureInfo.InvariantCulture);
            if (_voided.Contains(n)) return new Reply(409, Error("already_void", "Sale " + no + " was voided already."));
            foreach (string k in _returned.Keys)
                if (k.StartsWith(no + "|", StringComparison.Ordinal)) return new Reply(409, Error("has_returns", "Sale " + no + " has returns."));
            _voided.Add(n);
            var moved = new List<object>();
            foreach (object l in JsonText.Arr(original, "lines"))
            {
                Item p = _products.Find(x => x.Id == JsonText.Str(l, "pid"));
                p.Stock += JsonText.Long(l, "qty");
                moved.Add(JsonText.Obj().Set("pid", p.Id).Set("after", p.Stock));
            }
            long total = JsonText.Long(original, "total");
            Client who = _customers.Find(x => x.Id == JsonText.Str(original, "customer"));
            Client credit = null;
            if (who != null && JsonText.Str(original, "tender") == "CREDIT") { who.Balance -= total; credit = who; }
            long earned = JsonText.Long(JsonText.Get(original, "points"), "earned");
            if (who != null && earned > 0)
            {
                who.Points -= earned;
                who.Entries.Add(JsonText.Obj().Set("type", "VOID").Set("cid", who.Id).Set("name", who.Name).Set("points", -earned)
                    .Set("receipt", n).Set("by", cashier.Name).Set("at", Now()));
            }
            JsonObj receipt = JsonText.Obj().Set("no", n).Set("kind", "VOID").Set("ref_no", n).Set("cashier", cashier.Name)
                .Set("total", -total).Set("at", Now());
            long change = Publish(JsonText.Obj().Set("t", "sale").Set("dev", dev.Id).Set("stock", moved), dev.Id);
            return Receipted(receipt, moved, change, credit);
        }
    }

    Reply NewCustomer(Device dev, object json)
    {
        lock (_lock)
        {
            string name = JsonText.Str(json, "name").Trim(), phone = JsonText.Str(json, "phone").Trim();
            if (name.Length == 0) return new Reply(422, Error("validation", "A customer needs a name."));
            Client same = phone.Length > 0 ? _customers.Find(x => x.Phone == phone) : null;
            if (same != null)
                return new Reply(409, JsonText.Write(JsonText.Obj().Set("error", JsonText.Obj().Set("code", "customer_exists")
                    .Set("message_en", "A customer has that phone.").Set("message_ar", "A customer has that phone.")
                    .Set("detail", JsonText.Obj().Set("id", same.Id).Set("name", same.Name).Set("phone", same.Phone)))));
            // A customer made offline comes with the id the till gave it.
            string id = JsonText.Str(json, "id");
            if (id.Length == 0 || _customers.Exists(x => x.Id == id)) id = "c" + (_customers.Count + 1).ToString(CultureInfo.InvariantCulture);
            var c = new Client { Id = id, Name = name, Phone = phone,
                Note = JsonText.Str(json, "note"), TaxNo = JsonText.Str(json, "tax_no"), Wholesale = JsonText.Bool(json, "wholesale") };
            _customers.Add(c);
            Publish(JsonText.Obj().Set("t", "chg").Set("kind", "customer").Set("op", "add").Set("ref", c.Id).Set("item", Row(c)), dev.Id);
            return Ok(Row(c));
        }
    }

    /// <summary>A customer's points: the history, or a manager's adjustment with its reason (never
    /// below zero).</summary>
    Reply Points(string method, string session, string cid, object json)
    {
        lock (_lock)
        {
            Client c = _customers.Find(x => x.Id == cid);
            if (c == null) return new Reply(404, Error("not_found", "No customer " + cid + "."));
            if (method == "GET") return Ok(JsonText.Obj().Set("points", c.Points).Set("entries", new List<object>(c.Entries)));
            Account by = Cashier(session);
            if (by == null) return new Reply(401, Error("no_session", "Sign in first."));
            long points = JsonText.Long(json, "points");
            string reason = JsonText.Str(json, "reason").Trim();
            if (points == 0 || reason.Length == 0) return new Reply(422, Error("validation", "An adjustment needs points and a reason."));
            if (c.Points + points < 0) return new Reply(422, Error("validation", "The customer has only " + c.Points + " points."));
            c.Points += points;
            if (points < 0) c.Redeemed -= points; else c.Earned += points;
            JsonObj e = JsonText.Obj().Set("type", "ADJUST").Set("cid", c.Id).Set("name", c.Name).Set("points", points)
                .Set("reason", reason).Set("by", by.Name).Set("at", Now());
            c.Entries.Add(e);
            return Ok(JsonText.Obj().Set("points", c.Points).Set("entry", e));
        }
    }

    Reply Members()
    {
        lock (_lock)
        {
            var rows = new List<object>();
            foreach (Client c in _customers)
                if (c.Entries.Count > 0)
                    rows.Add(JsonText.Obj().Set("cid", c.Id).Set("name", c.Name).Set("phone", c.Phone).Set("points", c.Points)
                        .Set("earned", c.Earned).Set("redeemed", c.Redeemed).Set("expired", 0));
            return Ok(JsonText.Obj().Set("members", rows));
        }
    }

    // ------------------------------------------------------------------ pushing from a till

    /// <summary>A product created (id null) or patched at the version the till last saw; a row
    /// changed since is refused "stale" with the current row.</summary>
    Reply ProductSave(Device dev, string id, object json)
    {
        lock (_lock)
        {
            Item p;
            if (id == null)
            {
                id = JsonText.Str(json, "id");
                if (id.Length == 0 || _products.Exists(x => x.Id == id)) id = "p" + (_products.Count + 1).ToString(CultureInfo.InvariantCulture);
                if (JsonText.Str(json, "name").Trim().Length == 0) return new Reply(422, Error("validation", "A product needs a name."));
                _products.Add(p = new Item { Id = id, Name = "", Category = "", Version = 0 });
            }
            else
            {
                p = _products.Find(x => x.Id == id);
                if (p == null) return new Reply(404, Error("not_found", "No product " + id + "."));
                if (JsonText.Long(json, "v") != p.Version)
                    return new Reply(409, JsonText.Write(JsonText.Obj().Set("error", JsonText.Obj().Set("code", "stale")
                        .Set("message_en", "Changed by someone else.").Set("message_ar", "Changed by someone else.")
                        .Set("detail", JsonText.Obj().Set("current", Row(p))))));
            }
            foreach (var kv in json as Dictionary<string, object> ?? new Dictionary<string, object>())
            {
                if (kv.Key == "name") p.Name = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                else if (kv.Key == "category") p.Category = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                else if (kv.Key == "price") p.Price = JsonText.Long(json, "price");
                else if (kv.Key == "stock") p.Stock = JsonText.Long(json, "stock");
                else if (kv.Key == "par") p.Par = JsonText.Long(json, "par");
                else if (kv.Key != "id" && kv.Key != "v" && kv.Key != "version") p.Extra[kv.Key] = kv.Value;
            }
            p.Version++;
            Publish(JsonText.Obj().Set("t", "chg").Set("kind", "product").Set("op", "upd").Set("ref", p.Id).Set("item", Row(p)), dev.Id);
            return Ok(Row(p));
        }
    }

    Reply ProductDrop(Device dev, string id)
    {
        lock (_lock)
        {
            if (_products.RemoveAll(x => x.Id == id) == 0) return new Reply(404, Error("not_found", "No product " + id + "."));
            Publish(JsonText.Obj().Set("t", "chg").Set("kind", "product").Set("op", "del").Set("ref", id).Set("ids", new List<object> { id }), dev.Id);
            return Ok(JsonText.Obj());
        }
    }

    /// <summary>A product's picture stored (under the SHA-256 of its bytes) or taken off (bytes null).</summary>
    Reply Picture(Device dev, string id, byte[] bytes)
    {
        lock (_lock)
        {
            Item p = _products.Find(x => x.Id == id);
            if (p == null) return new Reply(404, Error("not_found", "No product " + id + "."));
            p.Extra.Remove("img");
            p.Extra.Remove("img_url_480");
            if (bytes != null)
            {
                if (bytes.Length == 0) return new Reply(422, Error("validation", "No picture."));
                string key;
                using (var sha = SHA256.Create()) key = Hex(sha.ComputeHash(bytes)) + ".jpg";
                _media[key] = bytes;
                p.Extra["img"] = key;
                p.Extra["img_url_480"] = "/media/t1/" + key + "?w=480";
            }
            p.Version++;
            Publish(JsonText.Obj().Set("t", "chg").Set("kind", "product").Set("op", "upd").Set("ref", p.Id).Set("item", Row(p)), dev.Id);
            return Ok(Row(p));
        }
    }

    /// <summary>GET /media/{tenant}/{key}: a stored picture, as the till's picture worker reads it.</summary>
    void Media(HttpListenerContext c, string path)
    {
        string name = path.Split('?')[0];
        name = name.Substring(name.LastIndexOf('/') + 1);
        byte[] b;
        lock (_lock) _media.TryGetValue(name, out b);
        if (b == null) { Answer(c, 404, Error("not_found", "No picture " + name + ".")); return; }
        StandInHttp.Send(c, 200, "image/jpeg", b);
    }

    /// <summary>Shop settings from a manager's till: kept, and sent to the other tills.</summary>
    Reply SettingsSave(Device dev, string session, object json)
    {
        lock (_lock)
        {
            Account by = Cashier(session);
            if (by == null) return new Reply(401, Error("no_session", "Sign in first."));
            if (by.Role != "owner" && by.Role != "manager") return new Reply(403, Error("forbidden", "Only a manager changes shop settings."));
            var kv = JsonText.Obj();
            foreach (var x in JsonText.Obj(json, "kv") ?? new Dictionary<string, object>())
                kv[x.Key] = _settings[x.Key] = Convert.ToString(x.Value, CultureInfo.InvariantCulture);
            Publish(JsonText.Obj().Set("t", "chg").Set("kind", "settings").Set("item", JsonText.Obj().Set("kv", kv)), dev.Id);
            return Ok(JsonText.Obj());
        }
    }

    // ------------------------------------------------------------------ QR payments

    static string State(QrAttempt a)
    {
        if (a.State == "pending" && DateTimeOffset.Now > a.Until) a.State = "expired";
        return a.State;
    }

    /// <summary>A dynamic QR for an amount: the code the customer's bank app reads, alive for the
    /// seconds asked.</summary>
    Reply QrCreate(object json)
    {
        lock (_lock)
        {
            string key = JsonText.Str(json, "key");
            long amount = JsonText.Long(json, "amount"), sec = JsonText.Long(json, "expires_sec");
            if (key.Length == 0 || amount <= 0) return new Reply(422, Error("validation", "A QR needs a key and an amount."));
            QrAttempt a;
            if (!_qr.TryGetValue(key, out a))
                _qr[key] = a = new QrAttempt { Key = key, Sale = JsonText.Str(json, "sale"), Amount = amount, Currency = JsonText.Str(json, "currency"),
                    Note = JsonText.Str(json, "note"), Until = DateTimeOffset.Now.AddSeconds(sec > 0 ? sec : 300) };
            if (State(a) == "approved") return Ok(JsonText.Obj().Set("state", "approved"));
            string payload = "CLOUDPAY|" + a.Key + "|" + a.Amount.ToString(CultureInfo.InvariantCulture) + "|" + a.Currency;
            return Ok(JsonText.Obj().Set("state", State(a)).Set("qr", JsonText.Obj().Set("payload", payload).Set("id", a.Key).Set("key", a.Key)
                .Set("amount", a.Amount).Set("currency", a.Currency)
                .Set("expires_at", a.Until.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture))));
        }
    }

    /// <summary>An attempt's state (with the payment once approved), or its cancel.</summary>
    Reply QrCall(string method, string key, string action)
    {
        lock (_lock)
        {
            QrAttempt a;
            if (!_qr.TryGetValue(key, out a)) return new Reply(404, Error("not_found", "No QR attempt " + key + "."));
            if (method == "POST" && action == "cancel")
            {
                if (State(a) == "pending") a.State = "cancelled";
                return Ok(JsonText.Obj().Set("state", a.State));
            }
            if (method != "GET" || action.Length > 0) return new Reply(404, Error("not_found", "No such route."));
            // The provider is the one the shop set up at the cloud, which holds its keys.
            string provider;
            _settings.TryGetValue("pay_qr_provider", out provider);
            JsonObj o = JsonText.Obj().Set("state", State(a)).Set("provider", provider ?? "").Set("amount", a.Amount).Set("currency", a.Currency);
            if (a.State == "approved")
                o.Set("pay", JsonText.Obj().Set("kind", SalePayment.Qr).Set("driver", provider ?? "").Set("amount", a.Amount)
                    .Set("ref", a.Ref).Set("key", a.Key).Set("verified", true));
            return Ok(o);
        }
    }
}
