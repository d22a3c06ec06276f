// Stands in for the cloud API (the outside server a cloud-mode till pairs with, loads its
// bundle from, signs users in at and sells against: CloudClient's calls). It runs in-process as an
// HttpListener on 127.0.0.1 on a free port; the till reaches it through the cloud_api setting.
// Only the routes the tested jobs use: POST /v1/till/pair, GET /v1/health, GET /v1/till/bundle,
// POST /v1/till/login, POST /v1/sales, GET /v1/changes. Every other path answers 404.
// Wire rules (stubs' contract): money in minor units, quantities in thousandths, errors as
// {"error":{"code","message_en","message_ar"}}; signed calls carry X-Device, X-Ts, X-Nonce and
// X-Sig = hex HMAC-SHA256(device secret, METHOD\npath\nts\nnonce\nsha256hex(body)); writes carry an
// Idempotency-Key whose first answer is stored and given again, marked "_replay", for a repeat.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ZalteRio;

public sealed class CloudStandIn : IDisposable
{
    sealed class Device { public string Id, Name; public byte[] Secret; }
    sealed class Account { public string Id, Name, Role, Salt, Hash; }
    sealed class Item { public string Id, Name, Category; public long Price, Stock, Par, Version = 1; }

    readonly object _lock = new object();
    readonly Dictionary<string, string> _codes = new Dictionary<string, string>();       // pairing code -> device name hint
    readonly Dictionary<string, Device> _devices = new Dictionary<string, Device>();
    readonly List<Account> _users = new List<Account>();
    readonly Dictionary<string, Account> _sessions = new Dictionary<string, Account>();
    readonly List<Item> _products = new List<Item>();
    readonly Dictionary<string, string> _answers = new Dictionary<string, string>();     // device|key -> first answer
    readonly List<Dictionary<string, object>> _sales = new List<Dictionary<string, object>>();
    readonly List<JsonObj> _changes = new List<JsonObj>();
    readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
    readonly Dictionary<string, int> _served = new Dictionary<string, int>();
    readonly int _port;
    HttpListener _listener;
    int _lastNo = 1000;
    long _changeId = 100;

    /// <summary>The next write is booked but its answer is lost: the gateway in front of the server
    /// gives up and answers 504, as when the store is slow.</summary>
    public bool LoseNextAnswer;

    public CloudStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _settings["shop_name"] = "Cloud Shop";
    }

    public string Url { get { return "http://127.0.0.1:" + _port.ToString(CultureInfo.InvariantCulture); } }

    /// <summary>Receipts booked so far.</summary>
    public int Booked { get { lock (_lock) return _sales.Count; } }

    public long StockOf(string pid) { lock (_lock) return _products.Find(p => p.Id == pid).Stock; }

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

    public void Start()
    {
        var l = new HttpListener();
        l.Prefixes.Add(Url + "/");
        l.Start();
        _listener = l;
        new Thread(() => Loop(l)) { IsBackground = true, Name = "cloud stand-in" }.Start();
    }

    /// <summary>The server goes away; what it holds is kept for the next Start.</summary>
    public void Stop()
    {
        HttpListener l = _listener;
        _listener = null;
        if (l == null) return;
        try { l.Stop(); l.Close(); } catch (Exception) { }
    }

    public void Dispose() { Stop(); }

    void Loop(HttpListener l)
    {
        while (l.IsListening)
        {
            HttpListenerContext c;
            try { c = l.GetContext(); } catch (Exception) { return; }
            try { Handle(c); }
            catch (Exception e)
            {
                try { Answer(c, 500, Error("server", e.Message)); } catch (Exception) { }
            }
        }
    }

    // ------------------------------------------------------------------ routing

    void Handle(HttpListenerContext c)
    {
        string method = c.Request.HttpMethod.ToUpperInvariant();
        string path = c.Request.RawUrl;
        byte[] body;
        using (var ms = new MemoryStream()) { c.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
        object json = null;
        if (body.Length > 0)
        {
            try { json = JsonText.Parse(Encoding.UTF8.GetString(body)); }
            catch (Exception) { Answer(c, 400, Error("bad_json", "The body is not JSON.")); return; }
        }

        if (method == "POST" && path == "/v1/till/pair") { Answer(c, Pair(json)); return; }

        Device dev;
        if (!Verify(c, method, path, body, out dev)) { Answer(c, 401, Error("bad_signature", "This till is not known or its request is not signed.")); return; }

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
        Reply r;
        if (method == "GET" && route == "/v1/health") r = new Reply(200, "{}");
        else if (method == "GET" && route == "/v1/till/bundle") r = Bundle(dev);
        else if (method == "POST" && route == "/v1/till/login") r = Login(json);
        else if (method == "GET" && route == "/v1/changes") r = Changes(query);
        else if (method == "POST" && route == "/v1/sales") r = Sell(dev, c.Request.Headers["X-Session"], json);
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

    internal static string Error(string code, string text)
    {
        return JsonText.Write(JsonText.Obj().Set("error", JsonText.Obj().Set("code", code).Set("message_en", text).Set("message_ar", text)));
    }

    void Answer(HttpListenerContext c, Reply r) { Answer(c, r.Status, r.Body); }

    internal static void Answer(HttpListenerContext c, int status, string body)
    {
        byte[] b = Encoding.UTF8.GetBytes(body);
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
    }

    // ------------------------------------------------------------------ signing

    bool Verify(HttpListenerContext c, string method, string path, byte[] body, out Device dev)
    {
        dev = null;
        string id = c.Request.Headers["X-Device"], ts = c.Request.Headers["X-Ts"], nonce = c.Request.Headers["X-Nonce"], sig = c.Request.Headers["X-Sig"];
        if (id == null) return false;
        lock (_lock) if (!_devices.TryGetValue(id, out dev)) return false;
        return Signed(dev.Secret, method, path, body, ts, nonce, sig);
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
            return new Reply(200, JsonText.Write(JsonText.Obj().Set("device", d.Id).Set("secret", Hex(secret)).Set("tenant", "t1")
                .Set("branch", "main").Set("role", "till").Set("name", d.Name)));
        }
    }

    Reply Bundle(Device dev)
    {
        lock (_lock)
        {
            var products = new List<object>();
            foreach (Item p in _products)
                products.Add(JsonText.Obj().Set("id", p.Id).Set("version", p.Version).Set("name", p.Name).Set("category", p.Category)
                    .Set("price", p.Price).Set("stock", p.Stock).Set("par", p.Par).Set("active", true));
            var users = new List<object>();
            foreach (Account u in _users)
                users.Add(JsonText.Obj().Set("id", u.Id).Set("name", u.Name).Set("role", u.Role).Set("active", true).Set("perms", "")
                    .Set("salt", u.Salt).Set("hash", u.Hash).Set("algo", "pbkdf2").Set("card_hash", ""));
            var settings = JsonText.Obj();
            foreach (var kv in _settings) settings[kv.Key] = kv.Value;
            return new Reply(200, JsonText.Write(JsonText.Obj()
                .Set("change_id", _changeId).Set("device_name", dev.Name)
                .Set("subscription", JsonText.Obj().Set("plan", "pro").Set("status", "active").Set("readonly", false).Set("reason", "").Set("tz", "").Set("caps", new List<object> { "*" }))
                .Set("products", products).Set("customers", new List<object>()).Set("users", users).Set("shift", null)
                .Set("promotions", new List<object>()).Set("settings", settings).Set("categories", new List<object>())));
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
            return new Reply(200, JsonText.Write(JsonText.Obj().Set("session", session).Set("shift", "")
                .Set("user", JsonText.Obj().Set("id", u.Id).Set("name", u.Name).Set("role", u.Role).Set("perms", ""))));
        }
    }

    Reply Changes(string query)
    {
        long after = 0;
        foreach (string part in query.Split('&'))
            if (part.StartsWith("after=", StringComparison.Ordinal)) long.TryParse(part.Substring(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out after);
        lock (_lock)
        {
            var items = new List<object>();
            foreach (JsonObj m in _changes) if (JsonText.Long(m, "id") > after) items.Add(m);
            return new Reply(200, JsonText.Write(JsonText.Obj().Set("items", items).Set("head", _changeId)));
        }
    }

    /// <summary>Books a sale: the next number, the cashier of the session, stock moved by each line.</summary>
    Reply Sell(Device dev, string session, object json)
    {
        lock (_lock)
        {
            Account cashier;
            if (session == null || !_sessions.TryGetValue(session, out cashier))
                return new Reply(401, Error("no_session", "Sign in first."));
            string kind = JsonText.Str(json, "kind", "SALE");
            if (kind != "SALE") return new Reply(422, Error("validation", "Only sales are taken here."));
            var lines = JsonText.Arr(json, "lines");
            if (lines.Count == 0) return new Reply(422, Error("validation", "A sale needs at least one line."));
            var moved = new List<object>();
            foreach (object l in lines)
            {
                Item p = _products.Find(x => x.Id == JsonText.Str(l, "pid"));
                if (p == null) return new Reply(422, Error("validation", "No product " + JsonText.Str(l, "pid") + "."));
            }
            foreach (object l in lines)
            {
                Item p = _products.Find(x => x.Id == JsonText.Str(l, "pid"));
                p.Stock -= JsonText.Long(l, "qty");
                moved.Add(JsonText.Obj().Set("pid", p.Id).Set("after", p.Stock));
            }
            int no = ++_lastNo;
            long change = ++_changeId;
            var receipt = new JsonObj((Dictionary<string, object>)json);
            receipt["no"] = no;
            receipt["kind"] = "SALE";
            receipt["cashier"] = cashier.Name;
            receipt["at"] = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            _sales.Add(receipt);
            _changes.Add(JsonText.Obj().Set("id", change).Set("t", "sale").Set("dev", dev.Id).Set("stock", moved));
            return new Reply(200, JsonText.Write(JsonText.Obj().Set("no", no).Set("kind", "SALE").Set("receipt", receipt).Set("stock", moved)
                .Set("change_id", change).Set("total", JsonText.Long(json, "total")).Set("net", JsonText.Long(json, "net"))
                .Set("vat", JsonText.Long(json, "vat")).Set("service", JsonText.Long(json, "service"))
                .Set("change", Math.Max(0, JsonText.Long(json, "paid") - JsonText.Long(json, "total")))));
        }
    }
}
