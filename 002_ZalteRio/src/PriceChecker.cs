using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// A handheld price check: a phone or a tablet on the shop's own network looks an item up
    /// through the web server the host already opens.
    ///
    /// The checker is read-only: a paired device can look an item up and take no other action,
    /// so a handset that knows the address and the pairing code learns prices and nothing else,
    /// and a handset that leaves the shop can be unpaired from here.
    /// </summary>
    public static class PriceChecker
    {
        /// <summary>Whether the licence allows the price checker. Cloud mode never does.</summary>
        public static bool Licensed { get { return !Store.CloudMode && License.Allows("price_checker"); } }

        /// <summary>The owner switch and the licence together.</summary>
        public static bool Enabled
        {
            get { return Store.Settings != null && Store.Settings.GetBool("checker_enabled", false) && Licensed; }
        }

        /// <summary>Whether the web server should hand this path to the checker at all.</summary>
        public static bool IsRoute(string path)
        {
            if (path == null) return false;
            return path == "/checker" || path.StartsWith("/checker/", StringComparison.Ordinal)
                || path == "/api/checker" || path.StartsWith("/api/checker/", StringComparison.Ordinal);
        }

        // ------------------------------------------------------------------ the device book

        private static readonly object _gate = new object();
        private static string _bookDir = "";
        private static DateTime _bookStamp = DateTime.MinValue, _savedAt = DateTime.MinValue;
        private static bool _dirty;
        private static CheckerBook _book;

        /// <summary>The per-device lookup budget: 5 requests in 60 seconds.</summary>
        private static readonly CheckerLimiter PerDevice = new CheckerLimiter(5, 60);
        /// <summary>A missing, wrong or lost token, counted per address.</summary>
        private static readonly CheckerLimiter BadAuth = new CheckerLimiter(10, 20);
        /// <summary>Pairing attempts, counted per address.</summary>
        private static readonly CheckerLimiter PairTries = new CheckerLimiter(5, 5);
        /// <summary>Menu PIN attempts, counted per device.</summary>
        private static readonly CheckerLimiter PinTries = new CheckerLimiter(5, 2);

        /// <summary>Where the paired devices are kept.</summary>
        public static string BookPath { get { return Path.Combine(Store.DataDir, "price-checkers.json"); } }

        /// <summary>The device book, read again when the data folder changes or the file was changed
        /// on disk while nothing unsaved is held in memory.</summary>
        private static CheckerBook Book()
        {
            string path = BookPath;
            DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (_book == null || _bookDir != Store.DataDir || (stamp != _bookStamp && !_dirty))
            {
                string text = "";
                try { if (File.Exists(path)) text = File.ReadAllText(path, Encoding.UTF8); }
                catch (Exception ex) { Store.Log(ex); }
                _book = CheckerBook.Parse(text);
                _bookDir = Store.DataDir;
                _bookStamp = stamp;
                _dirty = false;
            }
            return _book;
        }

        /// <summary>Writes the book through a temporary file, so a failed write leaves the old one whole.</summary>
        private static void Save()
        {
            try
            {
                string path = BookPath, tmp = path + ".tmp";
                File.WriteAllText(tmp, _book.Write(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
                _bookStamp = File.GetLastWriteTimeUtc(path);
                _savedAt = DateTime.Now;
                _dirty = false;
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>The paired devices, for the settings panel.</summary>
        public static List<CheckerDevice> Devices()
        {
            lock (_gate)
            {
                List<CheckerDevice> list = new List<CheckerDevice>();
                foreach (CheckerDevice d in Book().Devices)
                {
                    CheckerDevice copy = new CheckerDevice();
                    copy.Id = d.Id; copy.Name = d.Name; copy.Created = d.Created; copy.LastSeen = d.LastSeen; copy.LastIp = d.LastIp;
                    copy.PairUntil = d.PairUntil;
                    copy.TokenHash = d.Paired ? "x" : ""; copy.PairHash = d.PairHash.Length > 0 ? "x" : "";
                    list.Add(copy);
                }
                return list;
            }
        }

        /// <summary>Adds a device; the code goes on the screen once and is forgotten.</summary>
        public static CheckerDevice Add(string name, out string code)
        {
            lock (_gate)
            {
                CheckerDevice d = Book().Add(name, DateTime.Now, out code);
                if (d == null) return null;
                Save(); Store.Log("price checker: " + d.Label + " added, waiting for its pairing code");
                return d;
            }
        }

        /// <summary>A new code for a device, and its old token stops working at once.</summary>
        public static string Renew(string id)
        {
            lock (_gate)
            {
                CheckerDevice d = Book().Find(id); if (d == null) return "";
                string code = Book().Renew(d, DateTime.Now);
                Save(); Store.Log("price checker: " + d.Label + " given a new pairing code (its old token no longer works)");
                return code;
            }
        }

        /// <summary>Takes a device off the paired list, from the host's settings or from the
        /// device's own menu.</summary>
        public static bool Remove(string id, string why)
        {
            lock (_gate)
            {
                CheckerDevice d = Book().Find(id); if (d == null) return false;
                if (!Book().Remove(id)) return false;
                Save();
                PerDevice.Forget(id); // a fresh device on an old name is not the one that was throttled
                PinTries.Forget(id);
                Store.Log("price checker: " + d.Label + " unpaired (" + why + ")");
                return true;
            }
        }

        // ------------------------------------------------------------------ the menu PIN

        /// <summary>Sets the PIN a handheld's menu asks for: four to eight digits. Blank clears it,
        /// which closes the menu until one is set again.</summary>
        public static bool SetPin(string pin)
        {
            pin = (pin ?? "").Trim();
            SettingsStore s = Store.Settings;
            if (pin.Length == 0) { s.Set("checker_pin_salt", ""); s.Set("checker_pin_hash", ""); s.Save(); return true; }
            if (pin.Length < 4 || pin.Length > 8) return false;
            foreach (char c in pin) if (c < '0' || c > '9') return false;
            string hash, salt; PasswordHash.Make(pin, out salt, out hash);
            s.Set("checker_pin_salt", salt); s.Set("checker_pin_hash", hash); s.Save();
            Store.Log("price checker: the menu PIN was changed");
            return true;
        }

        public static bool HasPin { get { return Store.Settings != null && Store.Settings.Get("checker_pin_hash", "").Length > 0; } }

        /// <summary>Switches the checker on or off and lets the web server follow the new setting.</summary>
        public static void SetEnabled(bool on)
        {
            Store.Settings.Set("checker_enabled", on); Store.Settings.Save();
            Store.Log("price checker: switched " + (on ? "on" : "off"));
            WebServer.ApplySettings();
        }

        // ------------------------------------------------------------------ whether to answer

        /// <summary>The address a phone opens, or empty when the web server is not running.</summary>
        public static string Url()
        {
            if (!WebServer.Running) return "";
            string bind = Store.Settings != null ? Store.Settings.Get("web_bind", "").Trim() : "";
            if (bind == "0.0.0.0" || bind == "::") bind = "";
            return WebServer.Url(bind) + "checker/";
        }

        /// <summary>Only local addresses get the checker's routes at all: loopback, IPv6 link-local
        /// and unique-local addresses, and whatever the web server counts as private.</summary>
        public static bool LanAddress(string ip)
        {
            if (Fmt.IsBlank(ip)) return false;
            string s = ip.Trim().ToLowerInvariant();
            if (s.StartsWith("::ffff:", StringComparison.Ordinal)) s = s.Substring(7);
            if (s == "::1") return true;
            if (s.StartsWith("fe80:", StringComparison.Ordinal) || s.StartsWith("fc", StringComparison.Ordinal) || s.StartsWith("fd", StringComparison.Ordinal))
                return s.IndexOf(':') > 0;
            return WebServer.IsPrivate(s);
        }

        public sealed class Reply
        {
            public int Status = 200;
            public string Type = "application/json; charset=utf-8";
            public string Body = "";
            public List<string> Extra = new List<string>();
            public Reply(int status, string body) { Status = status; Body = body ?? ""; }
        }

        private static Reply J(int status, string body) { return new Reply(status, body); }
        private static Reply Err(int status, string error) { return J(status, "{\"ok\":false,\"error\":" + Json.Q(error) + "}"); }

        /// <summary>The whole server-side of the device, and the only thing the web server calls.</summary>
        public static Reply Handle(string method, string path, Dictionary<string, string> headers, Dictionary<string, string> form, string ip)
        {
            try
            {
                if (!Enabled) return new Reply(404, "not found") { Type = "text/plain; charset=utf-8" };
                // Before everything, not just before the token check: an address off the local
                // network is refused and never reaches the pairing flow.
                if (!LanAddress(ip)) return new Reply(403, "forbidden") { Type = "text/plain; charset=utf-8" };
                if (path == "/checker" || path == "/checker/" || path == "/checker/index.html")
                {
                    if (method != "GET" && method != "HEAD") return Err(405, "method");
                    return Page();
                }
                if (!path.StartsWith("/api/checker/", StringComparison.Ordinal)) return new Reply(404, "not found") { Type = "text/plain; charset=utf-8" };
                if (method != "POST") return Err(405, "method");
                // A POST that another site's page sends is refused.
                if (CrossSite(headers)) return Err(403, "origin");

                string route = path.Substring("/api/checker/".Length);
                if (route == "pair") return Pair(form, ip);
                if (route != "lookup" && route != "hello" && route != "menu" && route != "unpair") return Err(404, "not_found");

                string token; headers.TryGetValue("x-checker-token", out token);
                CheckerDevice dev; lock (_gate) { dev = Book().Authenticate(token); }
                if (dev == null)
                {
                    if (!BadAuth.Take(ip, DateTime.Now)) return Err(429, "slow_down");
                    return Err(401, "unpaired");
                }
                if (!PerDevice.Take(dev.Id, DateTime.Now)) return Err(429, "slow_down");
                Seen(dev, ip);

                if (route == "lookup") return Lookup(dev, Value(form, "code"));
                if (route == "hello") return J(200, JsonText.Obj().Set("ok", true).Set("name", dev.Name).Set("shop", Store.Settings.Get("shop_name", "")).Set("idle", PriceCheckKeys.Idle(Store.Settings)).ToString());

                // The menu and unpairing need the host's menu PIN.
                if (!HasPin) return Err(409, "no_pin");
                if (!PinTries.Take(dev.Id, DateTime.Now)) return Err(429, "slow_down");
                if (!PasswordHash.Verify("pbkdf2", Store.Settings.Get("checker_pin_salt", ""), Store.Settings.Get("checker_pin_hash", ""), Value(form, "pin")))
                {
                    Store.Log("price checker: wrong menu PIN on " + dev.Label + " from " + ip);
                    return Err(403, "bad_pin");
                }
                if (route == "unpair") { Remove(dev.Id, "from its own menu, " + ip); return J(200, "{\"ok\":true}"); }
                return J(200, "{\"ok\":true}");
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                return Err(503, "unavailable");
            }
        }

        private static string Value(Dictionary<string, string> form, string key)
        {
            string v; return form != null && form.TryGetValue(key, out v) ? (v ?? "") : "";
        }

        private static bool CrossSite(Dictionary<string, string> headers)
        {
            string site;
            if (headers.TryGetValue("sec-fetch-site", out site) && site == "cross-site") return true;
            string origin;
            if (headers.TryGetValue("origin", out origin) && origin.Length > 0 && origin != "null")
            {
                string host; headers.TryGetValue("host", out host);
                int i = origin.IndexOf("://", StringComparison.Ordinal);
                if (!string.Equals(i >= 0 ? origin.Substring(i + 3) : origin, host ?? "", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static void Seen(CheckerDevice d, string ip)
        {
            // Kept in memory and written to disk at most once a minute.
            lock (_gate)
            {
                d.LastSeen = DateTime.Now; d.LastIp = ip ?? "";
                _dirty = true;
                if ((DateTime.Now - _savedAt).TotalSeconds > 60) Save();
            }
        }

        // ------------------------------------------------------------ the page itself

        private static Reply Page()
        {
            // The page's first language is the till's, the second one comes from the saved setting.
            string first = L.Locale, second = CheckerPage.SecondLocale(first, Store.Settings.Get("checker_second_lang", ""));
            return new Reply(200, CheckerPage.Html(Store.Settings.Get("shop_name", ""), first, second, PriceCheckKeys.Idle(Store.Settings)))
            {
                Type = "text/html; charset=utf-8",
                Extra = { "Content-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; img-src 'self' data:; connect-src 'self'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'", "Referrer-Policy: no-referrer" }
            };
        }

        private static Reply Pair(Dictionary<string, string> form, string ip)
        {
            if (!PairTries.Take(ip, DateTime.Now)) return Err(429, "slow_down");
            string token, error; CheckerDevice d;
            lock (_gate) { d = Book().Pair(Value(form, "code"), DateTime.Now, out token, out error); if (d != null) d.LastIp = ip ?? ""; Save(); }
            if (d == null) { Store.Log("price checker: a wrong or expired pairing code from " + ip); return Err(400, error); }
            Store.Log("price checker: " + d.Label + " paired from " + ip);
            return J(200, JsonText.Obj().Set("ok", true).Set("token", token).Set("name", d.Name).Set("idle", PriceCheckKeys.Idle(Store.Settings)).ToString());
        }

        private static Reply Lookup(CheckerDevice d, string code)
        {
            // A copy of the catalogue; copying can fail while the list is being changed, so it is tried again.
            List<Product> items = null; int tries = 0;
            while (items == null) { try { items = new List<Product>(Store.Products); } catch (InvalidOperationException) { if (tries >= 2) return Err(503, "unavailable"); System.Threading.Thread.Sleep(30); } tries++; }
            PriceCheckRules rules = PriceCheckRules.FromHost(Store.PromotionRules(), Store.LotsOn ? Store.Lots : null, LotBook.Today);
            PriceCheckAnswer a = PriceCheck.Lookup(items, rules, code);

            string sym = Store.Settings.Get("currency", "").Trim();
            if (sym.Length == 0) sym = Host.Country.CurrencySymbolIn(L.Locale);
            return J(200, PriceCheck.Json(a, sym));
        }
    }
}
