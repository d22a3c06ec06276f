/*
 * Keeps this PC in a shared catalogue group over a signed HTTP API, and runs a pass that pulls and
 * merges the others' changes and then pushes this PC's own. state.txt is loaded into memory once
 * and rewritten whole on each change; it holds membership, the pull cursor and the pass flags.
 * base.json is a per-product-id map of last agreed field values plus "_stock" and "pic". Pull's
 * merge and PushProducts' diff both compare against it. Run loads it once, lets Pull and then
 * PushProducts change it, and writes it back only after every send has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The desktop sync group: several local-mode PCs share one catalogue (and its stock) and
    /// each other's sales history through the brand's server (setting sync_api).
    ///
    /// One PC starts the group (it is the master) and hands out short join codes; another PC
    /// previews a code, then joins: the group's catalogue replaces its own (products matched by
    /// barcode or name take the group's id and values; its other products join the group).
    /// Every pass (SyncService, each minute) pulls what the others changed since the last one,
    /// merges it field by field against the last agreed values (a field changed on both sides
    /// is a conflict: the master's value wins), then sends this PC's changed fields, stock
    /// changes, pictures and new sales.
    ///
    /// Requests of a member are signed with the group secret: headers X-Sync-Group,
    /// X-Sync-Member, X-Sync-Ts, X-Sync-Nonce and X-Sync-Sig = hex HMAC-SHA256(secret,
    /// "METHOD\npath\nts\nnonce\nsha256hex(body)").
    ///
    /// State lives in Data\sync\ (ISyncFiles): state.txt (key=value), base.json (the agreed
    /// values and stock per product), report.txt, conflicts.tsv, sent.txt (own sales sent) and
    /// history\yyyy-MM.tsv (the others' sales, in the sales file's own rows).
    /// </summary>
    public sealed class SyncClient
    {
        private const string StateFile = "state.txt";
        private const string BaseFile = "base.json";
        private const string ReportFile = "report.txt";
        private const string ConflictFile = "conflicts.tsv";
        private const string SentFile = "sent.txt";
        /// <summary>
        /// Items per POST for products, stock and sales: 450 items go out as 200, 200 and 50.
        /// </summary>
        private const int Batch = 200;
        /// <summary>How far back own sales are looked for on a pass.</summary>
        private const int SalesDays = 3;

        /// <summary>
        /// The client holds these collaborators for its whole life; every network call goes through
        /// _transport against _api.
        /// </summary>
        private readonly ICloudTransport _transport;
        private readonly ISyncStore _store;
        private readonly ISyncFiles _files;
        /// <summary>
        /// Has no trailing slash, and every path starts with "/".
        /// </summary>
        private readonly string _api;
        /// <summary>
        /// Guards _state and the writes of state.txt; Put, Get, Removed, TakeMembership, Leave,
        /// KeepRestored and the end of Run all take it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Null until State first reads state.txt; after that the in-memory copy is what SaveState
        /// writes back.
        /// </summary>
        private Dictionary<string, string> _state;

        /// <summary>The group secret (hex); empty outside a group. The service keeps it protected
        /// in the settings.</summary>
        public string Secret = "";
        /// <summary>
        /// Sent only on the unsigned calls (Start, Preview, Join) through Licence(); a null value
        /// goes out as an empty string.
        /// </summary>
        public string RequestCode = "";
        public string LicenceKey = "";
        /// <summary>The name this PC shows to the others.</summary>
        public string MyName = "";
        /// <summary>
        /// Called by Progress; an exception thrown by the handler is logged and does not stop the
        /// pass.
        /// </summary>
        public Action<SyncProgress> OnProgress;
        /// <summary>The last failure's text; empty after a good pass.</summary>
        public string LastError = "";

        public SyncClient(ICloudTransport transport, ISyncStore store, ISyncFiles files, string apiBase)
        {
            _transport = transport;
            _store = store;
            _files = files;
            // A null apiBase becomes empty, and a trailing slash is dropped so joining it with
            // "/v1/..." gives a single slash.
            _api = (apiBase ?? "").Trim().TrimEnd('/');
        }

        // ------------------------------------------------------------ state

        private Dictionary<string, string> State
        {
            get
            {
                // Loaded once only; later calls return the cached dictionary.
                if (_state != null) return _state;
                _state = new Dictionary<string, string>(StringComparer.Ordinal);
                string text = _files.Read(StateFile);
                if (text != null)
                    foreach (string line in text.Split('\n'))
                    {
                        string l = line.TrimEnd('\r');
                        // Only the first '=' splits, so "a=b=c" gives key "a" and value "b=c";
                        // lines with no '=' or a leading '=' are skipped.
                        int eq = l.IndexOf('=');
                        if (eq > 0) _state[l.Substring(0, eq)] = l.Substring(eq + 1);
                    }
                return _state;
            }
        }

        private void SaveState()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in State)
                sb.Append(kv.Key).Append('=').Append((kv.Value ?? "").Replace('\n', ' ').Replace('\r', ' ')).Append("\r\n");
            _files.Write(StateFile, sb.ToString());
        }

        private void Put(string key, string value)
        {
            // Every Put rewrites the whole state file.
            lock (_lock) { State[key] = value ?? ""; SaveState(); }
        }

        /// <summary>A state value ("removed", "last_error", "group", ...); empty when unset.</summary>
        public string Get(string key)
        {
            lock (_lock)
            {
                string v;
                // A missing key and a null value both read as "".
                return State.TryGetValue(key, out v) ? v ?? "" : "";
            }
        }

        /// <summary>
        /// Secret is never written to state.txt, so InGroup stays false until the caller sets
        /// Secret, even when a group id is stored.
        /// </summary>
        public bool InGroup { get { return Get("group").Length > 0 && Get("removed") != "1" && !string.IsNullOrEmpty(Secret); } }
        public bool IsMaster { get { return Get("master") == "1"; } }
        public string GroupName { get { return Get("group_name"); } }
        /// <summary>Why the group is paused (say "licence"); empty when it is not.</summary>
        public string Paused { get { return Get("paused"); } }
        /// <summary>A backup was restored here and nothing goes out until the owner chooses.</summary>
        public bool Restored { get { return Get("restored").Length > 0; } }

        /// <summary>When the last good pass ended (UTC); MinValue for never.</summary>
        public DateTime LastSync
        {
            get
            {
                long ms;
                // last_sync holds Unix milliseconds; a missing, unparsable, zero or negative value
                // gives MinValue.
                if (!long.TryParse(Get("last_sync"), NumberStyles.Integer, CultureInfo.InvariantCulture, out ms) || ms <= 0) return DateTime.MinValue;
                return DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
            }
        }

        // ------------------------------------------------------------ the wire

        private object Call(string method, string path, object body, bool signed)
        {
            // Sends one JSON request and returns the parsed answer; every group call except
            // picture downloads goes through here.
            CloudRequest r = new CloudRequest();
            r.Method = method;
            r.Path = path;
            // A string body goes as is, any other object is serialised as JSON, and null gives an
            // empty body; the bytes are fixed before Sign so the signature covers them.
            r.Body = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body is string ? (string)body : JsonText.Write(body));
            r.TimeoutMs = 30000;
            if (signed)
            {
                byte[] key;
                // Bad hex is treated like no key, so both fall into the length check below.
                try { key = TillSigning.FromHex(Secret); } catch (FormatException) { key = new byte[0]; }
                // With fewer than 16 key bytes (Secret is "" after Removed or Leave) the call
                // fails with no_group before anything is sent.
                if (key.Length < 16) throw new CloudException(0, "no_group", L.Get("ds_removed", true), L.Get("ds_removed", false));
                Sign(r, key);
            }
            CloudResponse resp;
            // Transport failures become CloudException, so callers catch one type and can read its
            // Network flag.
            try { resp = _transport.Send(_api, r); }
            catch (CloudTransportException t) { throw CloudException.FromTransport(t); }
            if (resp.Status < 200 || resp.Status >= 300)
            {
                CloudException ex = CloudException.FromAnswer(resp.Status, resp.Body);
                // Only signed calls react to removed or no_group, because unsigned ones carry no
                // membership to lose; the membership is wiped and the error still thrown.
                if (signed && (ex.Code == "removed" || ex.Code == "no_group")) Removed();
                throw ex;
            }
            // An empty or blank answer becomes an empty object, so JsonText lookups on it return
            // defaults.
            if (string.IsNullOrEmpty(resp.Body) || resp.Body.Trim().Length == 0) return new Dictionary<string, object>();
            return JsonText.Parse(resp.Body);
        }

        private byte[] GetBytes(string path)
        {
            // Fetches one picture; it takes only status 200, and any other status throws.
            CloudRequest r = new CloudRequest();
            r.Method = "GET";
            r.Path = path;
            Sign(r, TillSigning.FromHex(Secret));
            CloudResponse resp;
            try { resp = _transport.Send(_api, r); }
            catch (CloudTransportException t) { throw CloudException.FromTransport(t); }
            if (resp.Status != 200) throw CloudException.FromAnswer(resp.Status, resp.Body);
            // Pictures travel base64 in a JSON answer, because the transport reads text.
            return Convert.FromBase64String(JsonText.Str(JsonText.Parse(resp.Body), "b64"));
        }

        /// <summary>Stamps the group, member, time, nonce and signature headers on a request.</summary>
        private void Sign(CloudRequest r, byte[] key)
        {
            // The time goes in Unix seconds, and 16 random bytes as hex give each request a
            // different nonce even within the same second.
            string ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            string nonce = TillSigning.Hex(TillSigning.RandomBytes(16));
            r.Headers["X-Sync-Group"] = Get("group");
            r.Headers["X-Sync-Member"] = Get("member");
            r.Headers["X-Sync-Ts"] = ts;
            r.Headers["X-Sync-Nonce"] = nonce;
            // The signature covers method, path including any query string, time, nonce and body
            // bytes, so the body must not change after this.
            r.Headers["X-Sync-Sig"] = CloudClient.Signature(key, r.Method, r.Path, ts, nonce, r.Body);
        }

        private JsonObj Licence()
        {
            // Proof of the licence for calls made before there is a group secret.
            return JsonText.Obj().Set("request_code", RequestCode ?? "").Set("licence", LicenceKey ?? "");
        }

        private void Removed()
        {
            // Clears group, member and master and sets removed=1; group_name and cursor stay.
            lock (_lock)
            {
                State["removed"] = "1";
                State["group"] = "";
                State["member"] = "";
                State["master"] = "";
                SaveState();
            }
            // With Secret empty, InGroup turns false and further signed calls fail at once in
            // Call.
            Secret = "";
        }

        private void Progress(string stage, long done, long total)
        {
            // The handler is copied to a local first so it cannot change between the null check
            // and the call.
            Action<SyncProgress> h = OnProgress;
            if (h == null) return;
            // First is true from TakeMembership until the first good pass clears "first".
            try { h(new SyncProgress { Stage = stage, Done = done, Total = total, First = Get("first") == "1" }); }
            catch (Exception e) { Store.Log("sync progress: " + e.Message); }
        }

        // ------------------------------------------------------------ joining and leaving

        /// <summary>Starts a group with this PC as its master. The answer carries the first join
        /// code ("code", "link", "minutes").</summary>
        public object Start(string name, string tier)
        {
            // Unsigned: there is no secret yet, and the licence goes in the body.
            object a = Call("POST", "/v1/sync/groups", Licence().Set("name", name ?? "").Set("tier", tier ?? ""), false);
            TakeMembership(a, true);
            // The master's catalogue is the group's: the first pass sends all of it.
            _files.Write(BaseFile, "{}");
            Put("cursor", "0");
            Store.Log("sync: started the group " + GroupName);
            return a;
        }

        private void TakeMembership(object a, bool master)
        {
            // A secret of at least 32 hex characters decodes to at least the 16 bytes that Call
            // requires.
            string group = JsonText.Str(a, "group"), member = JsonText.Str(a, "member"), secret = JsonText.Str(a, "secret");
            if (group.Length == 0 || member.Length == 0 || secret.Length < 32)
                throw new CloudException(200, "bad_answer", "bad answer", "bad answer", null);
            lock (_lock)
            {
                State["group"] = group;
                State["member"] = member;
                State["master"] = master ? "1" : "0";
                State["group_name"] = JsonText.Str(a, "group_name");
                // Clears flags left over from any earlier group; "first" stays set until a pass
                // completes.
                State["removed"] = "";
                State["paused"] = "";
                State["restored"] = "";
                State["push_all"] = "";
                State["first"] = "1";
                State["last_error"] = "";
                SaveState();
            }
            // Set after the state is saved, so the signed calls that follow carry the new group
            // and member headers.
            Secret = secret;
        }

        /// <summary>A fresh join code from the master.</summary>
        public object NewCode()
        {
            // A signed call with an empty JSON object as body.
            return Call("POST", "/v1/sync/code", "{}", true);
        }

        /// <summary>
        /// What joining with a code would do: the group's master and size from the server, and
        /// from this PC's catalogue how many products it has (mine), how many match a group
        /// product by barcode or name (matched) and how many would join as new ones (kept).
        /// </summary>
        public object Preview(string code)
        {
            // Unsigned; the code is normalised by Clean first.
            object a = Call("POST", "/v1/sync/preview", Licence().Set("code", Clean(code)), false);
            // An answer that is not an object still gets the local counts.
            Dictionary<string, object> d = a as Dictionary<string, object> ?? new Dictionary<string, object>();
            // Barcodes compare exactly and names case-insensitively, both after trimming, as in
            // Find's loose match.
            HashSet<string> barcodes = new HashSet<string>(StringComparer.Ordinal), names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object row in JsonText.Arr(a, "catalog"))
            {
                string b = JsonText.Str(row, "barcode").Trim();
                if (b.Length > 0) barcodes.Add(b);
                string n = JsonText.Str(row, "name").Trim();
                if (n.Length > 0) names.Add(n);
            }
            int mine = 0, matched = 0;
            // Walks a copy of the product list.
            foreach (Product p in new List<Product>(_store.Products))
            {
                mine++;
                // Counts each local product at most once, but without Find's one-to-one rule, so
                // two local products with the same barcode both count. With 10 products of which 6
                // match: mine 10, matched 6, kept 4.
                if ((!string.IsNullOrEmpty(p.Barcode) && barcodes.Contains(p.Barcode.Trim()))
                    || (!string.IsNullOrEmpty(p.Name) && names.Contains(p.Name.Trim()))) matched++;
            }
            d["mine"] = (long)mine;
            d["matched"] = (long)matched;
            d["kept"] = (long)(mine - matched);
            // The catalogue itself is not returned, only the counts and the server's other fields.
            d.Remove("catalog");
            return d;
        }

        private static string Clean(string code)
        {
            // Keeps letters and digits only, upper-cased: "ab-12 3" becomes "AB123".
            StringBuilder sb = new StringBuilder();
            foreach (char c in code ?? "") if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }

        /// <summary>Joins with a code; the group's catalogue then replaces this PC's (see the
        /// class notes). A code that is wrong, used or expired is refused by the server.</summary>
        public object Join(string code, string name)
        {
            // Unsigned join; the answer's membership and secret are stored first so the catalogue
            // fetch that follows can be signed.
            object a = Call("POST", "/v1/sync/join", Licence().Set("code", Clean(code)).Set("name", name ?? ""), false);
            TakeMembership(a, false);
            Progress("join", 0, 0);
            object cat = Call("GET", "/v1/sync/catalog", null, true);
            // Loose matching is on, so local products are matched by barcode or name as well as by
            // id.
            int taken = TakeCatalog(cat, true);
            Store.Log("sync: joined the group " + GroupName + " (" + taken + " product(s) from the group)");
            return a;
        }

        /// <summary>
        /// Makes the group's catalogue this PC's: each group product finds its local one (by id,
        /// then barcode, then name), which takes the group's id, values and stock; group products
        /// with no local one are added. With <paramref name="matchLoose"/> off only ids match.
        /// Returns how many local products changed. The agreed values become the group's.
        /// </summary>
        private int TakeCatalog(object cat, bool matchLoose)
        {
            // Counts products that were added or whose sync values differ after applying the
            // group's.
            int changed = 0;
            // Built from scratch: it replaces the whole base when saved, so local products that
            // matched nothing get no entry.
            Dictionary<string, Dictionary<string, string>> bases = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            List<object> rows = JsonText.Arr(cat, "products");
            List<KeyValuePair<Product, decimal>> stocks = new List<KeyValuePair<Product, decimal>>();
            List<KeyValuePair<Product, string>> pics = new List<KeyValuePair<Product, string>>();
            // Product fields change under the store lock; stock and pictures are collected here
            // and applied after it.
            _store.Locked(delegate
            {
                // Each local product can take at most one group product; a second group row with
                // the same barcode adds a new product instead.
                HashSet<Product> used = new HashSet<Product>();
                foreach (object row in rows)
                {
                    string id = JsonText.Str(row, "id");
                    // Rows without an id or marked deleted are skipped.
                    if (id.Length == 0 || JsonText.Bool(row, "deleted")) continue;
                    Dictionary<string, string> vals = Fields(JsonText.Get(row, "fields"));
                    // An id match is tried first; barcode and name are tried only when loose
                    // matching is on.
                    Product p = Find(id, null, null, used);
                    if (p == null && matchLoose)
                    {
                        string bc, nm;
                        vals.TryGetValue("barcode", out bc);
                        vals.TryGetValue("name", out nm);
                        p = Find(null, bc, nm, used);
                    }
                    bool isNew = p == null;
                    if (isNew)
                    {
                        string cat_;
                        vals.TryGetValue("category", out cat_);
                        // A product added here takes the group id and the group's category.
                        p = _store.AddProduct(id, cat_ ?? "");
                    }
                    else if (p.Id != id) p.Id = id;
                    used.Add(p);
                    Dictionary<string, string> before = CloudMap.SyncValues(p);
                    CloudMap.ApplySyncValues(p, vals);
                    // Compares all sync values before and after, so a match that already held the
                    // group's values does not count.
                    if (isNew || !SameMap(before, CloudMap.SyncValues(p))) changed++;
                    string pic = JsonText.Str(row, "pic");
                    // The picture hash comes from the row, or else from the fields; it is removed
                    // from vals so base "pic" is set only once the bytes are held.
                    if (pic.Length == 0) vals.TryGetValue("pic", out pic);
                    vals.Remove("pic");
                    if (!string.IsNullOrEmpty(pic)) pics.Add(new KeyValuePair<Product, string>(p, pic));
                    // A local product with no base entry counts as unknown in the next
                    // PushProducts, which sends it in full as a new group product.
                    bases[p.Id] = vals;
                    if (JsonText.Has(row, "stock"))
                        stocks.Add(new KeyValuePair<Product, decimal>(p, Money.FromThousandths(JsonText.Long(row, "stock"))));
                }
                _store.SaveProducts();
            });
            foreach (KeyValuePair<Product, decimal> s in stocks)
                if (s.Key.Stock != s.Value) _store.SetStock(s.Key, s.Value, "sync: group " + GroupName);
            foreach (KeyValuePair<string, Dictionary<string, string>> b in bases)
            {
                Product p = FindById(b.Key);
                // Base "_stock" is the stock as it stands now, so the next push measures hand
                // changes from here; products without a "stock" row keep their local figure.
                if (p != null) b.Value["_stock"] = Money.ToThousandths(p.Stock).ToString(CultureInfo.InvariantCulture);
            }
            // The group's pictures this PC does not hold yet.
            foreach (KeyValuePair<Product, string> pic in pics)
            {
                Dictionary<string, string> b;
                bases.TryGetValue(pic.Key.Id, out b);
                // The local picture's identity is the first 32 hex characters of its SHA-256, the
                // same form that PushProducts sends.
                byte[] have = string.IsNullOrEmpty(pic.Key.Image) ? null : _store.ReadPicture(pic.Key.Image);
                // Already held: the base records the hash and nothing is downloaded.
                if (have != null && TillSigning.Sha256Hex(have).Substring(0, 32) == pic.Value) { if (b != null) b["pic"] = pic.Value; continue; }
                try
                {
                    byte[] jpeg = GetBytes("/v1/sync/pics/" + Uri.EscapeDataString(pic.Value));
                    // Saved as "sync-<hash>.jpg".
                    string name = _store.SavePicture(jpeg, "sync-" + pic.Value + ".jpg");
                    Product target = pic.Key;
                    // The Image change is made and saved under the store lock.
                    _store.Locked(delegate { target.Image = name; _store.SaveProducts(); });
                    if (b != null) b["pic"] = pic.Value;
                }
                catch (CloudException e) { if (e.Network) throw; Store.Log("sync picture: " + e.Code); }
            }
            SaveBase(bases);
            // The cursor jumps to the catalogue's head, so the next Pull asks only for later
            // changes.
            Put("cursor", JsonText.Long(cat, "head").ToString(CultureInfo.InvariantCulture));
            return changed;
        }

        private Product Find(string id, string barcode, string name, HashSet<Product> used)
        {
            // Three passes: exact id over all products, then trimmed barcode, then trimmed name
            // ignoring case, each skipping products already used.
            foreach (Product p in _store.Products)
            {
                if (used.Contains(p)) continue;
                if (id != null && p.Id == id) return p;
            }
            if (!string.IsNullOrEmpty(barcode))
                foreach (Product p in _store.Products)
                    if (!used.Contains(p) && (p.Barcode ?? "").Trim() == barcode.Trim()) return p;
            if (!string.IsNullOrEmpty(name))
                foreach (Product p in _store.Products)
                    if (!used.Contains(p) && string.Equals((p.Name ?? "").Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        private Product FindById(string id)
        {
            // Returns the first product whose id matches exactly, or null.
            foreach (Product p in _store.Products) if (p.Id == id) return p;
            return null;
        }

        /// <summary>Leaves the group (a master ends it for everyone). The server is told when it
        /// can be reached; this PC forgets the group either way.</summary>
        public void Leave()
        {
            // The server is told only while in a group; any CloudException, network errors
            // included, is logged, and leaving goes on.
            try { if (InGroup) Call("POST", "/v1/sync/leave", "{}", true); }
            catch (CloudException e) { Store.Log("sync leave: " + e.Code + " " + e.Text); }
            lock (_lock)
            {
                // "removed", "sales_from" and "last_sync" are not cleared.
                foreach (string k in new string[] { "group", "member", "master", "group_name", "cursor", "paused", "restored", "push_all", "first", "last_error" })
                    State[k] = "";
                SaveState();
            }
            // An empty base, so joining again starts from a clean comparison.
            _files.Write(BaseFile, "{}");
            Secret = "";
            Store.Log("sync: left the group");
        }

        /// <summary>The master removes another PC from the group.</summary>
        public void RemoveMember(string memberId)
        {
            // The member id is escaped into the path; null sends an empty segment.
            Call("DELETE", "/v1/sync/members/" + Uri.EscapeDataString(memberId ?? ""), null, true);
        }

        /// <summary>The group as the server sees it: {"group_name","members":[{"id","name","kind",
        /// "role","last_sync"}]}.</summary>
        public object Status()
        {
            // Refreshes the stored group name and this PC's master flag from the server's list of
            // members.
            object a = Call("GET", "/v1/sync/status", null, true);
            string name = JsonText.Str(a, "group_name");
            if (name.Length > 0 && name != GroupName) Put("group_name", name);
            foreach (object m in JsonText.Arr(a, "members"))
                if (JsonText.Str(m, "id") == Get("member"))
                    Put("master", JsonText.Str(m, "role") == "master" ? "1" : "0");
            return a;
        }

        // ------------------------------------------------------------ after a restore

        public void MarkRestored(string what)
        {
            // An empty reason is stored as "backup", since Restored tests for a non-empty value.
            Put("restored", string.IsNullOrEmpty(what) ? "backup" : what);
        }

        /// <summary>The owner takes the group's values back over the restored copy. Returns how
        /// many products took a group value.</summary>
        public int TakeGroupAfterRestore()
        {
            // Only ids match here, so a restored product under another id is not merged by barcode
            // or name; it has no base entry and goes out as a new product on the next pass.
            object cat = Call("GET", "/v1/sync/catalog", null, true);
            int n = TakeCatalog(cat, false);
            // Cleared only after the catalogue has been taken; if the call throws, the hold stays.
            Put("restored", "");
            return n;
        }

        /// <summary>The owner sends this PC's restored catalogue to the group on the next pass.</summary>
        public void KeepRestored()
        {
            // push_all makes the next PushProducts send every field, every picture and absolute
            // stock; Run clears it after a good pass.
            lock (_lock)
            {
                State["restored"] = "";
                State["push_all"] = "1";
                SaveState();
            }
        }

        // ------------------------------------------------------------ report

        /// <summary>What the passes did since the report was cleared: key → {count, last note}.</summary>
        public Dictionary<string, string[]> Report
        {
            get
            {
                // Each line is key, count and last note, split by tabs; lines with fewer than two
                // fields or an empty key are skipped, and a missing note reads as "".
                Dictionary<string, string[]> r = new Dictionary<string, string[]>(StringComparer.Ordinal);
                string text = _files.Read(ReportFile);
                if (text == null) return r;
                foreach (string line in text.Split('\n'))
                {
                    string[] f = line.TrimEnd('\r').Split('\t');
                    if (f.Length < 2 || f[0].Length == 0) continue;
                    r[f[0]] = new string[] { f[1], f.Length > 2 ? f[2] : "" };
                }
                return r;
            }
        }

        private void AddReport(Dictionary<string, long> counts)
        {
            // Adds this pass's counts to the stored ones: "pulled" at 5 plus 3 now becomes 8, with
            // the current local time as its note.
            Dictionary<string, string[]> r = Report;
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            foreach (KeyValuePair<string, long> kv in counts)
            {
                // Keys with a zero count keep their old line unchanged.
                if (kv.Value == 0) continue;
                long had = 0;
                string[] old;
                if (r.TryGetValue(kv.Key, out old)) long.TryParse(old[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out had);
                r[kv.Key] = new string[] { (had + kv.Value).ToString(CultureInfo.InvariantCulture), now };
            }
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string[]> kv in r) sb.Append(kv.Key).Append('\t').Append(kv.Value[0]).Append('\t').Append(kv.Value[1]).Append("\r\n");
            // The report is rewritten whole.
            _files.Write(ReportFile, sb.ToString());
        }

        /// <summary>The conflicts seen: {time, product, field, this PC's value, the group's value}.</summary>
        public List<string[]> Conflicts()
        {
            List<string[]> list = new List<string[]>();
            string text = _files.Read(ConflictFile);
            if (text == null) return list;
            foreach (string line in text.Split('\n'))
            {
                string[] f = line.TrimEnd('\r').Split('\t');
                // Lines with fewer than five fields, the empty last line among them, are skipped.
                if (f.Length >= 5) list.Add(f);
            }
            return list;
        }

        private void AddConflict(string product, string field, string mine, string theirs)
        {
            // Each row is time, product name, field, this PC's value and the incoming value; Tab
            // strips tabs and line breaks so a value cannot split the row.
            _files.Append(ConflictFile, string.Join("\t", new string[]
            {
                DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), Tab(product), field, Tab(mine), Tab(theirs)
            }) + "\r\n");
        }

        private static string Tab(string v) { return (v ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

        public void ClearReport()
        {
            // Empties both the report and the conflict list.
            _files.Write(ReportFile, "");
            _files.Write(ConflictFile, "");
        }

        // ------------------------------------------------------------ history

        /// <summary>The other PCs' receipts between two days (both included).</summary>
        public List<Sale> History(DateTime from, DateTime to)
        {
            List<Sale> all = new List<Sale>();
            // Reads one file per month from the month of from to the month of to; from the 20th of
            // one month to the 5th of the next reads two files.
            for (DateTime m = new DateTime(from.Year, from.Month, 1); m <= to.Date; m = m.AddMonths(1))
            {
                string text = _files.Read("history/" + m.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".tsv");
                if (string.IsNullOrEmpty(text)) continue;
                foreach (Sale s in Tsv.ParseSaleTsv(text))
                    if (s.Time.Date >= from.Date && s.Time.Date <= to.Date) all.Add(s);
            }
            // The months are read in order, but the rows are sorted by time across them.
            all.Sort(delegate(Sale a, Sale b) { return a.Time.CompareTo(b.Time); });
            return all;
        }

        // ------------------------------------------------------------ the pass

        private Dictionary<string, Dictionary<string, string>> LoadBase()
        {
            Dictionary<string, Dictionary<string, string>> b = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            string text = _files.Read(BaseFile);
            // A missing, empty, unparsable or non-object base gives an empty one, which makes the
            // next push treat every product as new.
            if (string.IsNullOrEmpty(text)) return b;
            object o;
            try { o = JsonText.Parse(text); } catch (Exception) { return b; }
            Dictionary<string, object> d = o as Dictionary<string, object>;
            if (d == null) return b;
            foreach (KeyValuePair<string, object> kv in d) b[kv.Key] = Fields(kv.Value);
            return b;
        }

        private void SaveBase(Dictionary<string, Dictionary<string, string>> b)
        {
            JsonObj o = new JsonObj();
            foreach (KeyValuePair<string, Dictionary<string, string>> kv in b)
            {
                JsonObj f = new JsonObj();
                // Every value is stored as a string.
                foreach (KeyValuePair<string, string> x in kv.Value) f[x.Key] = x.Value;
                o[kv.Key] = f;
            }
            _files.Write(BaseFile, JsonText.Write(o));
        }

        private static Dictionary<string, string> Fields(object o)
        {
            // Turns a JSON object into strings: booleans as "true" or "false", other values in
            // invariant form, null as ""; anything that is not an object gives an empty map.
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, object> src = o as Dictionary<string, object>;
            if (src == null) return d;
            foreach (KeyValuePair<string, object> kv in src)
                d[kv.Key] = kv.Value is bool ? ((bool)kv.Value ? "true" : "false") : Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? "";
            return d;
        }

        private static bool SameMap(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            // Equal only with the same keys and the same exact values.
            if (a.Count != b.Count) return false;
            foreach (KeyValuePair<string, string> kv in a)
            {
                string v;
                if (!b.TryGetValue(kv.Key, out v) || v != kv.Value) return false;
            }
            return true;
        }

        private static string Val(Dictionary<string, string> d, string k)
        {
            string v;
            // A missing key or dictionary reads as "", so an absent field and an empty one compare
            // equal.
            return d != null && d.TryGetValue(k, out v) ? v ?? "" : "";
        }

        /// <summary>
        /// One pass: pull and merge the others' changes, then send this PC's. True when nothing
        /// went wrong (a pass with nothing to do included); false with LastError and the state's
        /// last_error ("network", "timeout" or the server's code) otherwise.
        /// </summary>
        public bool Run()
        {
            // Outside a group there is nothing to do, and the pass counts as good.
            if (!InGroup) return true;
            if (Restored)
            {
                // Held back: the owner has not chosen yet between the group's copy and this one.
                LastError = "";
                // Nothing is pulled or sent while a restore waits for the owner's choice.
                return true;
            }
            try
            {
                Dictionary<string, long> counts = new Dictionary<string, long>(StringComparer.Ordinal);
                // The base is loaded once, changed by Pull and PushProducts, and saved only after
                // every send has succeeded.
                Dictionary<string, Dictionary<string, string>> bases = LoadBase();
                Pull(bases, counts);
                // A removed or no_group answer during Pull wipes the membership, so the pass stops
                // here.
                if (!InGroup) return false;
                List<Sale> fresh;
                // Own sales are gathered before PushProducts so it can take the stock they moved
                // out of the hand-change delta.
                Dictionary<string, decimal> soldHere = OwnSalesToSend(out fresh);
                PushProducts(bases, soldHere, counts);
                PushSales(fresh, counts);
                SaveBase(bases);
                AddReport(counts);
                // first and push_all are cleared only after a complete pass.
                lock (_lock)
                {
                    State["last_sync"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
                    State["last_error"] = "";
                    State["first"] = "";
                    State["push_all"] = "";
                    SaveState();
                }
                LastError = "";
                return true;
            }
            catch (CloudException ex)
            {
                // Network failures show the offline text; server refusals show the server's own
                // text.
                LastError = ex.Network ? L.T("ds_offline") : ex.Text;
                // After a removal last_error is left alone, since Removed has already reset the
                // membership.
                if (Get("removed") != "1") Put("last_error", ex.Code);
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure is stored as "error" and logged in full.
                LastError = ex.Message;
                Put("last_error", "error");
                Store.Log("sync pass: " + ex);
                return false;
            }
        }

        /// <summary>The others' changes since the cursor, page by page, merged into this PC.</summary>
        private void Pull(Dictionary<string, Dictionary<string, string>> bases, Dictionary<string, long> counts)
        {
            // Read once per pass; items from this member are skipped as echoes.
            string me = Get("member");
            bool master = IsMaster;
            // At most 50 pages of 500 items per pass, 25,000 changes; the rest waits for the next
            // pass.
            for (int page = 0; page < 50; page++)
            {
                long cursor;
                // Read again on each page, because the previous page moved it; an unparsable
                // cursor counts as 0.
                long.TryParse(Get("cursor"), NumberStyles.Integer, CultureInfo.InvariantCulture, out cursor);
                object a = Call("GET", "/v1/sync/changes?after=" + cursor.ToString(CultureInfo.InvariantCulture) + "&limit=500", null, true);
                // Always written, so an answer without "paused" clears it.
                Put("paused", JsonText.Str(a, "paused"));
                if (JsonText.Has(a, "group_name") && JsonText.Str(a, "group_name").Length > 0) Put("group_name", JsonText.Str(a, "group_name"));
                List<object> items = JsonText.Arr(a, "items");
                long head = JsonText.Long(a, "head");
                Progress("pull", 0, items.Count);
                List<object> sales = new List<object>();
                List<object> stocks = new List<object>();
                List<string> pics = new List<string>();
                int done = 0;
                _store.Locked(delegate
                {
                    bool changed = false;
                    foreach (object it in items)
                    {
                        done++;
                        // Own items still count in done.
                        if (JsonText.Str(it, "member") == me) continue;
                        string kind = JsonText.Str(it, "kind");
                        // Sales and stock are held back until the store lock is left.
                        if (kind == "sale") { sales.Add(it); continue; }
                        if (kind == "stock") { stocks.Add(it); continue; }
                        string id = JsonText.Str(it, "id");
                        if (id.Length == 0) continue;
                        if (kind == "delete")
                        {
                            // Removes every product with that id and forgets its base.
                            int gone = _store.Products.RemoveAll(delegate(Product x) { return x.Id == id; });
                            bases.Remove(id);
                            if (gone > 0) { changed = true; Count(counts, "deleted_in"); }
                            continue;
                        }
                        if (kind != "product") continue;
                        bool fromMaster = JsonText.Bool(it, "master");
                        Dictionary<string, string> theirs = Fields(JsonText.Get(it, "fields"));
                        Dictionary<string, string> b;
                        // A new base entry is empty, so every incoming field passes the not-agreed
                        // test below and is taken.
                        if (!bases.TryGetValue(id, out b)) { b = new Dictionary<string, string>(StringComparer.Ordinal); bases[id] = b; }
                        Product p = FindById(id);
                        if (p == null)
                        {
                            string cat;
                            theirs.TryGetValue("category", out cat);
                            p = _store.AddProduct(id, cat ?? "");
                            if (p.Id != id) p.Id = id;
                            Count(counts, "new_in");
                        }
                        Dictionary<string, string> mine = CloudMap.SyncValues(p);
                        Dictionary<string, string> take = new Dictionary<string, string>(StringComparer.Ordinal);
                        foreach (KeyValuePair<string, string> f in theirs)
                        {
                            // A differing hash queues a download; base "pic" changes only once the
                            // bytes are saved.
                            if (f.Key == "pic") { if (f.Value != Val(b, "pic")) { pics.Add(id + "\t" + f.Value); } continue; }
                            string m = Val(mine, f.Key), was = Val(b, f.Key);
                            // Already equal: the base simply records the agreement.
                            if (m == f.Value) { b[f.Key] = f.Value; continue; }
                            // Unchanged here since the last agreement, or never agreed: the
                            // incoming value is taken. Base price 100, here 100, incoming 120
                            // gives 120.
                            if (m == was || !b.ContainsKey(f.Key))
                            {
                                take[f.Key] = f.Value;
                                b[f.Key] = f.Value;
                                continue;
                            }
                            // Changed on both sides since they last agreed: the master's value wins.
                            if (fromMaster || !master)
                            {
                                take[f.Key] = f.Value;
                                b[f.Key] = f.Value;
                                AddConflict(p.Name, f.Key, m, f.Value);
                                Count(counts, "conflict_master_won");
                            }
                            else
                            {
                                // This PC is the master: its value stays and goes out on this pass.
                                b[f.Key] = f.Value;
                                // The base takes the incoming 120 while the product keeps 110, so
                                // PushProducts sees 110 differ from the base and sends it.
                                AddConflict(p.Name, f.Key, m, f.Value);
                                Count(counts, "conflict_kept");
                            }
                        }
                        if (take.Count > 0)
                        {
                            // Only the fields taken are applied; the rest of the product is
                            // untouched.
                            CloudMap.ApplySyncValues(p, take);
                            changed = true;
                            Count(counts, "pulled");
                        }
                    }
                    // Saved once per page, and only when something changed.
                    if (changed) _store.SaveProducts();
                });
                foreach (object st in stocks)
                {
                    Product p = FindById(JsonText.Str(st, "id"));
                    if (p == null) continue;
                    decimal delta = Money.FromThousandths(JsonText.Long(st, "delta"));
                    string reference = "sync " + JsonText.Str(st, "member_name");
                    // "value" sets absolute stock; otherwise a non-zero delta moves it; a zero
                    // delta does nothing.
                    if (JsonText.Has(st, "value")) _store.SetStock(p, Money.FromThousandths(JsonText.Long(st, "value")), reference);
                    else if (delta != 0) _store.MoveStock(p, delta, "sync", reference);
                    Dictionary<string, string> b;
                    // The base follows the real stock, so PushProducts does not send this move
                    // back as a hand change.
                    if (bases.TryGetValue(p.Id, out b)) b["_stock"] = Money.ToThousandths(p.Stock).ToString(CultureInfo.InvariantCulture);
                    Count(counts, "stock_in");
                }
                foreach (object sa in sales) TakeSale(sa, bases, counts);
                foreach (string pic in pics)
                {
                    // Each queued entry is "id<TAB>hash".
                    string[] f = pic.Split('\t');
                    try
                    {
                        byte[] jpeg = GetBytes("/v1/sync/pics/" + Uri.EscapeDataString(f[1]));
                        string name = _store.SavePicture(jpeg, "sync-" + f[1] + ".jpg");
                        string id = f[0], hash = f[1];
                        _store.Locked(delegate
                        {
                            Product p = FindById(id);
                            if (p != null) { p.Image = name; _store.SaveProducts(); }
                        });
                        Dictionary<string, string> b;
                        if (bases.TryGetValue(id, out b)) b["pic"] = hash;
                        Count(counts, "pics_in");
                    }
                    catch (CloudException e) { if (e.Network) throw; Store.Log("sync picture: " + e.Code); }
                }
                // The cursor only moves forward and only after the page is applied; a failure
                // mid-page means the same page is asked for again.
                if (head > cursor) Put("cursor", head.ToString(CultureInfo.InvariantCulture));
                // Stops when the server reports no more, or on an empty page.
                if (!JsonText.Bool(a, "more") || items.Count == 0) break;
            }
        }

        /// <summary>Another PC's sale: its rows join the history, its lines move the shared stock.</summary>
        private void TakeSale(object it, Dictionary<string, Dictionary<string, string>> bases, Dictionary<string, long> counts)
        {
            string tsv = JsonText.Str(it, "tsv");
            // A sale without rows is ignored; a parse failure is logged and the sale dropped,
            // without failing the pass.
            if (tsv.Length == 0) return;
            List<Sale> parsed;
            try { parsed = Tsv.ParseSaleTsv(tsv); } catch (Exception e) { Store.Log("sync sale: " + e.Message); return; }
            foreach (Sale s in parsed)
            {
                // A receipt without a till takes the sending member's name.
                if (string.IsNullOrEmpty(s.Till)) s.Till = JsonText.Str(it, "member_name");
                // A sale with no time is filed under the current month.
                DateTime t = s.Time == DateTime.MinValue ? DateTime.Now : s.Time;
                // One CRLF-ended row per sale, appended to that month's history file.
                _files.Append("history/" + t.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".tsv", Tsv.SaleTsv(s).TrimEnd('\r', '\n') + "\r\n");
                string reference = "sync " + s.Till + " #" + s.DisplayNo;
                foreach (SaleLine l in s.Lines)
                {
                    Product p = FindById(l.ProductId);
                    if (p == null || l.Qty == 0) continue;
                    // Each line takes its quantity off the shared stock; lines with unknown
                    // products or zero quantity are skipped.
                    _store.MoveStock(p, -l.Qty, "sync_sale", reference);
                    Dictionary<string, string> b;
                    // The base stock follows each move.
                    if (bases.TryGetValue(p.Id, out b)) b["_stock"] = Money.ToThousandths(p.Stock).ToString(CultureInfo.InvariantCulture);
                }
                Count(counts, "sales_in");
            }
        }

        /// <summary>This PC's sales of the last days not sent yet, and how much of each product
        /// they moved (so a stock change by hand can be told from a sale).</summary>
        private Dictionary<string, decimal> OwnSalesToSend(out List<Sale> fresh)
        {
            fresh = new List<Sale>();
            Dictionary<string, decimal> moved = new Dictionary<string, decimal>(StringComparer.Ordinal);
            HashSet<string> sent = new HashSet<string>(StringComparer.Ordinal);
            string text = _files.Read(SentFile);
            // Keys of sales already sent, one per line.
            if (text != null) foreach (string l in text.Split('\n')) { string k = l.Trim(); if (k.Length > 0) sent.Add(k); }
            DateTime since;
            // Starts from the day of the last completed push, or from today.
            if (!DateTime.TryParseExact(Get("sales_from"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out since))
                since = DateTime.Today;
            // Never looks more than SalesDays back: a PC that was off for a week still looks back
            // only three days.
            if (since < DateTime.Today.AddDays(-SalesDays)) since = DateTime.Today.AddDays(-SalesDays);
            foreach (Sale s in _store.OwnSales(since, DateTime.Today))
            {
                // Only sales whose key is not in the sent list go out.
                if (!sent.Contains(SaleKey(s))) fresh.Add(s);
            }
            foreach (Sale s in fresh)
                foreach (SaleLine l in s.Lines)
                {
                    if (string.IsNullOrEmpty(l.ProductId)) continue;
                    decimal q;
                    moved.TryGetValue(l.ProductId, out q);
                    // Summed as negative quantities: sales of 2 and 1 of one product give -3.
                    moved[l.ProductId] = q - l.Qty;
                }
            return moved;
        }

        private static string SaleKey(Sale s)
        {
            // The key is day, kind, receipt number and stamp sequence; its first ten characters
            // are the day, which PushSales' trimming compares.
            return s.Time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" + s.Kind + "|" + s.ReceiptNo.ToString(CultureInfo.InvariantCulture)
                + "|" + (s.Stamp != null ? s.Stamp.Seq.ToString(CultureInfo.InvariantCulture) : "");
        }

        /// <summary>The fields this PC changed since they last agreed, products deleted here,
        /// stock changed by hand (not by its sales) and new pictures.</summary>
        private void PushProducts(Dictionary<string, Dictionary<string, string>> bases, Dictionary<string, decimal> soldHere, Dictionary<string, long> counts)
        {
            // A KeepRestored choice sends everything, as if no base existed.
            bool all = Get("push_all") == "1";
            List<object> items = new List<object>();
            List<object> stock = new List<object>();
            List<KeyValuePair<string, string>> picsOut = new List<KeyValuePair<string, string>>();
            HashSet<string> here = new HashSet<string>(StringComparer.Ordinal);
            List<Product> products = new List<Product>(_store.Products);
            foreach (Product p in products)
            {
                // Products without an id are never sent and never deleted.
                if (string.IsNullOrEmpty(p.Id)) continue;
                here.Add(p.Id);
                Dictionary<string, string> vals = CloudMap.SyncValues(p);
                Dictionary<string, string> b;
                bool known = bases.TryGetValue(p.Id, out b);
                // A product without a base entry is new to the group, and all its fields go out.
                if (!known) { b = new Dictionary<string, string>(StringComparer.Ordinal); bases[p.Id] = b; }
                JsonObj changed = new JsonObj();
                foreach (KeyValuePair<string, string> f in vals)
                    if (all || !known || Val(b, f.Key) != f.Value) changed[f.Key] = f.Value;
                // A picture goes by its content's hash; the bytes follow once.
                byte[] jpeg = string.IsNullOrEmpty(p.Image) ? null : _store.ReadPicture(p.Image);
                if (jpeg != null)
                {
                    // The hash is the first 32 hex characters of the SHA-256, the same form
                    // TakeCatalog compares.
                    string hash = TillSigning.Sha256Hex(jpeg).Substring(0, 32);
                    if (all || Val(b, "pic") != hash) { changed["pic"] = hash; picsOut.Add(new KeyValuePair<string, string>(hash, p.Image)); }
                }
                if (changed.Count > 0)
                {
                    items.Add(JsonText.Obj().Set("id", p.Id).Set("fields", changed));
                    // The base takes the values sent now; Run writes it only if every send
                    // succeeds.
                    foreach (KeyValuePair<string, object> f in changed) b[f.Key] = Convert.ToString(f.Value, CultureInfo.InvariantCulture);
                }
                // Stock: what changed here beyond this PC's own sales goes out as a move.
                long nowStock = Money.ToThousandths(p.Stock);
                long baseStock;
                if (all || !known || !long.TryParse(Val(b, "_stock"), NumberStyles.Integer, CultureInfo.InvariantCulture, out baseStock))
                {
                    // An unknown product or push_all sends absolute stock; a known product whose
                    // "_stock" is unreadable sends nothing and just records the current figure.
                    if (all || !known) stock.Add(JsonText.Obj().Set("id", p.Id).Set("value", nowStock));
                }
                else
                {
                    decimal sold;
                    soldHere.TryGetValue(p.Id, out sold);
                    // Base 10000, now 7000, sold here -2 (-2000): delta is 7000 - 10000 + 2000 =
                    // -1000, a hand change of -1 that goes out.
                    long delta = nowStock - baseStock - Money.ToThousandths(sold);
                    if (delta != 0) stock.Add(JsonText.Obj().Set("id", p.Id).Set("delta", delta));
                }
                // The base always ends with the stock as it stands now.
                b["_stock"] = nowStock.ToString(CultureInfo.InvariantCulture);
            }
            // A base id with no product here means the product was deleted on this PC; the key
            // list is copied so the entry can be removed inside the loop.
            foreach (string id in new List<string>(bases.Keys))
            {
                if (here.Contains(id)) continue;
                items.Add(JsonText.Obj().Set("id", id).Set("deleted", true));
                bases.Remove(id);
                Count(counts, "deleted_out");
            }
            // Pictures first, so a member that reads the change can fetch the bytes.
            int pn = 0;
            foreach (KeyValuePair<string, string> pic in picsOut)
            {
                Progress("pictures", ++pn, picsOut.Count);
                byte[] jpeg = _store.ReadPicture(pic.Value);
                // A picture that can no longer be read is skipped, though its hash was already
                // queued as a field.
                if (jpeg == null) continue;
                Call("PUT", "/v1/sync/pics/" + Uri.EscapeDataString(pic.Key), JsonText.Obj().Set("b64", Convert.ToBase64String(jpeg)), true);
                Count(counts, "pics_out");
            }
            for (int i = 0; i < items.Count; i += Batch)
            {
                Progress("push", i, items.Count);
                // Product changes and deletions go in batches of Batch.
                Call("POST", "/v1/sync/products", JsonText.Obj().Set("items", items.GetRange(i, Math.Min(Batch, items.Count - i))), true);
            }
            // Deletions are counted apart, as deleted_out.
            foreach (object it in items) if (!JsonText.Bool(it, "deleted")) Count(counts, "pushed");
            for (int i = 0; i < stock.Count; i += Batch)
                Call("POST", "/v1/sync/stock", JsonText.Obj().Set("items", stock.GetRange(i, Math.Min(Batch, stock.Count - i))), true);
            // Counted per item, not per batch.
            if (stock.Count > 0) Count(counts, "stock_out", stock.Count);
        }

        /// <summary>This PC's new sales go to the group's history.</summary>
        private void PushSales(List<Sale> fresh, Dictionary<string, long> counts)
        {
            List<object> items = new List<object>();
            List<string> keys = new List<string>();
            foreach (Sale s in fresh)
            {
                // The key lets the server tell a sale it has already received; the row carries the
                // sale itself.
                items.Add(JsonText.Obj().Set("key", SaleKey(s)).Set("tsv", Tsv.SaleTsv(s)));
                keys.Add(SaleKey(s));
            }
            for (int i = 0; i < items.Count; i += Batch)
            {
                Progress("sales", i, items.Count);
                Call("POST", "/v1/sync/sales", JsonText.Obj().Set("items", items.GetRange(i, Math.Min(Batch, items.Count - i))), true);
                // Keys are marked as sent after each batch succeeds, so a later failed batch does
                // not resend the earlier ones.
                foreach (string k in keys.GetRange(i, Math.Min(Batch, keys.Count - i))) _files.Append(SentFile, k + "\r\n");
            }
            Count(counts, "sales_out", items.Count);
            // The sent list keeps only what the next passes still look at.
            string text = _files.Read(SentFile);
            if (text != null)
            {
                // Keeps keys from one day before the look-back window onwards; the ISO day at the
                // start of each key compares correctly as text.
                string cut = DateTime.Today.AddDays(-SalesDays - 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                StringBuilder sb = new StringBuilder();
                foreach (string l in text.Split('\n'))
                {
                    string k = l.Trim();
                    if (k.Length >= 10 && string.CompareOrdinal(k.Substring(0, 10), cut) >= 0) sb.Append(k).Append("\r\n");
                }
                _files.Write(SentFile, sb.ToString());
            }
            // Moves forward only after all sales were sent; a failure earlier leaves it unchanged,
            // so the next pass looks back as before.
            Put("sales_from", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        private static void Count(Dictionary<string, long> counts, string key, long more = 1)
        {
            // A missing key starts from zero, so callers need no setup.
            long n;
            counts.TryGetValue(key, out n);
            counts[key] = n + more;
        }
    }
}
