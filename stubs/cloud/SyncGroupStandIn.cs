// Stands in for the cloud's desktop sync service (the outside server several local-mode
// tills share their catalogue through; SyncClient's calls). It runs in-process as an HttpListener on
// 127.0.0.1 on a free port; the tills reach it through the sync_api setting. Only the routes the
// tested job uses: POST /v1/sync/groups, POST /v1/sync/join (both unsigned), GET /v1/sync/catalog,
// GET /v1/sync/changes, POST /v1/sync/products, POST /v1/sync/stock. Other paths answer 404.
// Member calls carry X-Sync-Group, X-Sync-Member, X-Sync-Ts, X-Sync-Nonce and X-Sync-Sig (the same
// HMAC rule as the till API, keyed with the member's secret). Field values travel as text; stock in
// thousandths. Every accepted change is logged with a sequence number; members read the log after
// their cursor and skip their own entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using ZalteRio;

/// <summary>
/// Each request's body is read and its query is split off the raw URL before any state is touched,
/// then all routing and changes happen under one lock, so calls are served one at a time against
/// the same dictionaries and log. Creating a group wipes all members, codes, products, stock counts
/// and log entries, and admits the caller as member m1 with one fresh code. A join removes its
/// code, so each code admits one computer. Product and stock posts append log entries numbered from
/// 1, and the changes cursor is the number of entries read, so head 3 means entries 1 to 3 are
/// done. Start must run before tills connect.
/// </summary>
public sealed class SyncGroupStandIn : IDisposable
{
    sealed class Member { public string Id, Name; public byte[] Secret; public bool Master; }

    readonly object _lock = new object();
    readonly Dictionary<string, Member> _members = new Dictionary<string, Member>();
    readonly HashSet<string> _codes = new HashSet<string>();
    readonly Dictionary<string, Dictionary<string, object>> _products = new Dictionary<string, Dictionary<string, object>>();
    readonly Dictionary<string, long> _stock = new Dictionary<string, long>();
    readonly List<JsonObj> _log = new List<JsonObj>();
    readonly int _port;
    string _group = "", _groupName = "";
    HttpListener _listener;

    public SyncGroupStandIn()
    {
        _port = StandInHttp.FreePort();
    }

    public string Url { get { return "http://127.0.0.1:" + _port.ToString(CultureInfo.InvariantCulture); } }

    public void Start()
    {
        _listener = StandInHttp.Listen(Url + "/", "sync stand-in", Handle, (c, e) => CloudStandIn.Answer(c, 500, CloudStandIn.Error("server", e.Message)));
    }

    public void Dispose()
    {
        HttpListener l = _listener;
        _listener = null;
        StandInHttp.Stop(l);
    }

    void Handle(HttpListenerContext c)
    {
        string method = c.Request.HttpMethod.ToUpperInvariant();
        string path = c.Request.RawUrl;
        byte[] body = StandInHttp.Bytes(c);
        object json = body.Length > 0 ? JsonText.Parse(Encoding.UTF8.GetString(body)) : null;
        string route = path, query = "";
        int q = route.IndexOf('?');
        if (q >= 0) { query = route.Substring(q + 1); route = route.Substring(0, q); }

        int status = 200;
        string answer;
        lock (_lock)
        {
            if (method == "POST" && route == "/v1/sync/groups") answer = NewGroup(json);
            else if (method == "POST" && route == "/v1/sync/join") answer = Join(json, out status);
            else
            {
                Member me;
                string who = c.Request.Headers["X-Sync-Member"] ?? "";
                if (c.Request.Headers["X-Sync-Group"] != _group || !_members.TryGetValue(who, out me))
                { CloudStandIn.Answer(c, 403, CloudStandIn.Error("removed", "This computer is not in the group.")); return; }
                if (!CloudStandIn.Signed(me.Secret, method, path, body, c.Request.Headers["X-Sync-Ts"], c.Request.Headers["X-Sync-Nonce"], c.Request.Headers["X-Sync-Sig"]))
                { CloudStandIn.Answer(c, 401, CloudStandIn.Error("bad_signature", "The request is not signed.")); return; }
                if (method == "GET" && route == "/v1/sync/catalog") answer = Catalog();
                else if (method == "GET" && route == "/v1/sync/changes") answer = Changes(query);
                else if (method == "POST" && route == "/v1/sync/products") answer = Products(me, json);
                else if (method == "POST" && route == "/v1/sync/stock") answer = Stock(me, json);
                else { status = 404; answer = CloudStandIn.Error("not_found", "No such route: " + method + " " + route); }
            }
        }
        CloudStandIn.Answer(c, status, answer);
    }

    string NewCode()
    {
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var sb = new StringBuilder();
        foreach (byte b in CloudStandIn.Random(8)) sb.Append(letters[b % letters.Length]);
        _codes.Add(sb.ToString());
        return sb.ToString();
    }

    JsonObj Admit(string name, bool master)
    {
        var m = new Member { Id = "m" + (_members.Count + 1).ToString(CultureInfo.InvariantCulture), Name = name, Secret = CloudStandIn.Random(32), Master = master };
        _members[m.Id] = m;
        return JsonText.Obj().Set("group", _group).Set("member", m.Id).Set("secret", CloudStandIn.Hex(m.Secret)).Set("group_name", _groupName);
    }

    /// <summary>The caller starts the group and is its master; the first join code comes back.</summary>
    string NewGroup(object json)
    {
        _group = "g-" + CloudStandIn.Hex(CloudStandIn.Random(4));
        _groupName = JsonText.Str(json, "name");
        _members.Clear(); _codes.Clear(); _products.Clear(); _stock.Clear(); _log.Clear();
        string code = NewCode();
        return JsonText.Write(Admit(_groupName, true).Set("code", code).Set("link", Url + "/join/" + code).Set("minutes", 15));
    }

    string Join(object json, out int status)
    {
        status = 200;
        if (!_codes.Remove(JsonText.Str(json, "code")))
        {
            status = 404;
            return CloudStandIn.Error("bad_code", "That join code is not valid or was already used.");
        }
        return JsonText.Write(Admit(JsonText.Str(json, "name"), false));
    }

    string Catalog()
    {
        var rows = new List<object>();
        foreach (var kv in _products)
        {
            long st;
            _stock.TryGetValue(kv.Key, out st);
            rows.Add(JsonText.Obj().Set("id", kv.Key).Set("fields", kv.Value).Set("stock", st));
        }
        return JsonText.Write(JsonText.Obj().Set("products", rows).Set("head", (long)_log.Count));
    }

    string Changes(string query)
    {
        long after = 0, limit = 500;
        foreach (string part in query.Split('&'))
        {
            if (part.StartsWith("after=", StringComparison.Ordinal)) long.TryParse(part.Substring(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out after);
            if (part.StartsWith("limit=", StringComparison.Ordinal)) long.TryParse(part.Substring(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out limit);
        }
        var items = new List<object>();
        long head = after;
        for (int i = (int)Math.Max(0, after); i < _log.Count && items.Count < limit; i++) { items.Add(_log[i]); head = i + 1; }
        return JsonText.Write(JsonText.Obj().Set("items", items).Set("head", head).Set("more", head < _log.Count)
            .Set("paused", "").Set("group_name", _groupName));
    }

    JsonObj Entry(Member me, string kind, string id)
    {
        var e = JsonText.Obj().Set("seq", (long)_log.Count + 1).Set("member", me.Id).Set("member_name", me.Name)
            .Set("master", me.Master).Set("kind", kind).Set("id", id);
        _log.Add(e);
        return e;
    }

    string Products(Member me, object json)
    {
        foreach (object it in JsonText.Arr(json, "items"))
        {
            string id = JsonText.Str(it, "id");
            if (id.Length == 0) continue;
            if (JsonText.Bool(it, "deleted")) { _products.Remove(id); _stock.Remove(id); Entry(me, "delete", id); continue; }
            Dictionary<string, object> have;
            if (!_products.TryGetValue(id, out have)) _products[id] = have = new Dictionary<string, object>();
            var fields = JsonText.Obj(it, "fields") ?? new Dictionary<string, object>();
            foreach (var f in fields) have[f.Key] = Convert.ToString(f.Value, CultureInfo.InvariantCulture);
            Entry(me, "product", id).Set("fields", new JsonObj(fields));
        }
        return JsonText.Write(JsonText.Obj().Set("head", (long)_log.Count));
    }

    string Stock(Member me, object json)
    {
        foreach (object it in JsonText.Arr(json, "items"))
        {
            string id = JsonText.Str(it, "id");
            if (!_products.ContainsKey(id)) continue;
            long st;
            _stock.TryGetValue(id, out st);
            if (JsonText.Has(it, "value")) { _stock[id] = JsonText.Long(it, "value"); Entry(me, "stock", id).Set("value", _stock[id]); }
            else { _stock[id] = st + JsonText.Long(it, "delta"); Entry(me, "stock", id).Set("delta", JsonText.Long(it, "delta")); }
        }
        return JsonText.Write(JsonText.Obj());
    }
}
