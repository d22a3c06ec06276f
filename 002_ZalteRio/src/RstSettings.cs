using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace ZalteRio
{
    /// <summary>The restock settings (rst.json): the reorder switch and its numbers, the expiry control and its
    /// markdown steps, per-supplier settings ("rst_s:id") and per-category / per-product overrides
    /// ("rst_c:name", "rst_p:id"). Kept as one flat map of keys to texts.</summary>
    public class RstSettings
    {
        /// <summary>A category's or product's own rules: cover days (-1 = the shop's), a minimum and a maximum to
        /// keep (-1 = none), the supplier it is bought from ("" = the usual one), or not reordered at all.</summary>
        public class Item
        {
            public int Cover = -1;
            public decimal Min = -1m;
            public decimal Max = -1m;
            public string Sup = "";
            public bool Skip;
        }

        public bool Reorder;
        public bool Expiry;
        /// <summary>Days of sales the rate is taken over.</summary>
        public int Window = 28;
        /// <summary>Days an order should last.</summary>
        public int Cover = 14;
        /// <summary>Days a supplier takes to deliver.</summary>
        public int Lead = 2;
        /// <summary>Days between orders.</summary>
        public int Cycle = 7;
        /// <summary>Safety stock, percent of the cover.</summary>
        public int Safety = 20;
        /// <summary>Days without a sale that make stock dead.</summary>
        public int Dead = 60;
        /// <summary>The most one reorder may spend, minor units (0 = no limit).</summary>
        public long Budget;
        /// <summary>Days before expiry a batch shows on the board.</summary>
        public int Watch = 14;
        /// <summary>The markdown percents, one per window (the last one repeats).</summary>
        public List<decimal> Markdowns = new List<decimal> { 10m, 25m, 50m };
        /// <summary>Days before expiry a batch is named in the daily summary.</summary>
        public int Alert = 3;
        /// <summary>The markdown windows, days before expiry, largest first.</summary>
        public List<int> Windows = new List<int> { 7, 3, 1 };
        /// <summary>Markdowns go on by themselves once a day (else the manager approves them).</summary>
        public bool Auto;
        /// <summary>Mark down only the batches that won't sell out before they expire at the usual rate.</summary>
        public bool LeftOnly = true;
        /// <summary>Lead the daily Telegram summary with the restock lines.</summary>
        public bool Telegram;
        /// <summary>Selling expired stock: "block", "approve" (a manager approves) or "warn".</summary>
        public string Sell = "block";

        readonly Dictionary<string, string> _suppliers = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly Dictionary<string, string> _categories = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly Dictionary<string, string> _products = new Dictionary<string, string>(StringComparer.Ordinal);

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The supplier's own settings (all defaults when the shop set none).</summary>
        public RstSupplier Supplier(string id)
        {
            string text;
            string why;
            if (id != null && _suppliers.TryGetValue(id, out text))
            {
                RstSupplier s = RstSupplier.Parse(text, out why);
                if (s != null) return s;
            }
            return new RstSupplier();
        }

        /// <summary>The product's own rules (all defaults when it has none).</summary>
        public Item Product(string id)
        {
            string text;
            return id != null && _products.TryGetValue(id, out text) ? ParseItem(text) ?? new Item() : new Item();
        }

        /// <summary>The category's own rules (all defaults when it has none).</summary>
        public Item Category(string name)
        {
            string text;
            return name != null && _categories.TryGetValue(name, out text) ? ParseItem(text) ?? new Item() : new Item();
        }

        /// <summary>The supplier as its settings text ("" for all defaults).</summary>
        public static string SupplierText(RstSupplier s)
        {
            return s == null ? "" : s.ToText();
        }

        /// <summary>Every setting as key -> text, overrides included.</summary>
        public Dictionary<string, string> ToMap()
        {
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.Ordinal);
            m["rst_reorder"] = Reorder ? "1" : "0";
            m["rst_expiry"] = Expiry ? "1" : "0";
            m["rst_window"] = Window.ToString(Inv);
            m["rst_cover"] = Cover.ToString(Inv);
            m["rst_lead"] = Lead.ToString(Inv);
            m["rst_cycle"] = Cycle.ToString(Inv);
            m["rst_safety"] = Safety.ToString(Inv);
            m["rst_dead"] = Dead.ToString(Inv);
            m["rst_budget"] = Budget.ToString(Inv);
            m["rst_xp_watch"] = Watch.ToString(Inv);
            m["rst_xp_md"] = string.Join(",", Markdowns.ConvertAll(delegate(decimal d) { return d.ToString("0.##", Inv); }).ToArray());
            m["rst_xp_alert"] = Alert.ToString(Inv);
            m["rst_xp_windows"] = string.Join(",", Windows.ConvertAll(delegate(int d) { return d.ToString(Inv); }).ToArray());
            m["rst_xp_mode"] = Auto ? "auto" : "approve";
            m["rst_xp_left"] = LeftOnly ? "1" : "0";
            m["rst_tg"] = Telegram ? "1" : "0";
            m["rst_xp_sell"] = Sell;
            foreach (KeyValuePair<string, string> kv in _suppliers) m["rst_s:" + kv.Key] = kv.Value;
            foreach (KeyValuePair<string, string> kv in _categories) m["rst_c:" + kv.Key] = kv.Value;
            foreach (KeyValuePair<string, string> kv in _products) m["rst_p:" + kv.Key] = kv.Value;
            return m;
        }

        /// <summary>Settings from a map; keys that are missing or don't read keep their default.</summary>
        public static RstSettings From(IDictionary<string, string> map)
        {
            RstSettings s = new RstSettings();
            if (map == null) return s;
            foreach (KeyValuePair<string, string> kv in map)
            {
                string k = kv.Key ?? "", v = (kv.Value ?? "").Trim();
                if (Invalid(k, v) != null) continue;
                int n;
                switch (k)
                {
                    case "rst_reorder": s.Reorder = v == "1"; break;
                    case "rst_expiry": s.Expiry = v == "1"; break;
                    case "rst_window": if (int.TryParse(v, NumberStyles.None, Inv, out n)) s.Window = n; break;
                    case "rst_cover": if (int.TryParse(v, NumberStyles.None, Inv, out n)) s.Cover = n; break;
                    case "rst_lead": if (int.TryParse(v, NumberStyles.None, Inv, out n)) s.Lead = n; break;
                    case "rst_cycle": if (int.TryParse(v, NumberStyles.None, Inv, out n)) s.Cycle = n; break;
                    case "rst_safety": if (int.TryParse(v, NumberStyles.None, Inv, out n)) s.Safety = n; break;
                    case "rst_dead": if (int.TryParse(v, NumberStyles.None, Inv, out n)) s.Dead = n; break;
                    case "rst_budget": long b; if (long.TryParse(v, NumberStyles.None, Inv, out b)) s.Budget = b; break;
                    case "rst_xp_watch": if (int.TryParse(v, NumberStyles.None, Inv, out n)) s.Watch = n; break;
                    case "rst_xp_md": s.Markdowns = Pcts(v); break;
                    case "rst_xp_alert": if (int.TryParse(v, NumberStyles.None, Inv, out n)) s.Alert = n; break;
                    case "rst_xp_windows": s.Windows = Days(v); break;
                    case "rst_xp_mode": s.Auto = v == "auto"; break;
                    case "rst_xp_left": s.LeftOnly = v == "1"; break;
                    case "rst_tg": s.Telegram = v == "1"; break;
                    case "rst_xp_sell": s.Sell = v; break;
                    default:
                        if (v.Length == 0) break;
                        if (k.StartsWith("rst_s:", StringComparison.Ordinal)) s._suppliers[k.Substring(6)] = v;
                        else if (k.StartsWith("rst_c:", StringComparison.Ordinal)) s._categories[k.Substring(6)] = v;
                        else if (k.StartsWith("rst_p:", StringComparison.Ordinal)) s._products[k.Substring(6)] = v;
                        break;
                }
            }
            return s;
        }

        /// <summary>Why a setting's text can't be kept (ready to show), or null when it can. Unknown keys can't.</summary>
        public static string Invalid(string key, string value)
        {
            string v = (value ?? "").Trim();
            int n;
            switch (key ?? "")
            {
                case "rst_reorder": case "rst_expiry": case "rst_xp_left": case "rst_tg":
                    return v == "1" || v == "0" ? null : L.T("rst_err_switch");
                case "rst_window": return Range(v, 7, 365);
                case "rst_cover": return Range(v, 1, 180);
                case "rst_lead": return Range(v, 0, 90);
                case "rst_cycle": return Range(v, 1, 90);
                case "rst_safety": return Range(v, 0, 100);
                case "rst_dead": return Range(v, 7, 730);
                case "rst_xp_watch": return Range(v, 1, 365);
                case "rst_xp_alert": return Range(v, 0, 365);
                case "rst_budget":
                    long b;
                    return long.TryParse(v, NumberStyles.None, Inv, out b) ? null : L.T("rst_err_number");
                case "rst_xp_md":
                    if (v.Length == 0) return L.T("rst_err_pcts");
                    foreach (string part in v.Split(','))
                    {
                        decimal d;
                        if (!decimal.TryParse(part.Trim(), NumberStyles.AllowDecimalPoint, Inv, out d) || d <= 0m || d >= 100m)
                            return L.T("rst_err_pcts");
                    }
                    return null;
                case "rst_xp_windows":
                    if (v.Length == 0) return L.T("rst_err_days");
                    foreach (string part in v.Split(','))
                        if (!Int(part.Trim(), 0, 365, out n)) return L.T("rst_err_days");
                    return null;
                case "rst_xp_mode": return v == "auto" || v == "approve" ? null : L.T("rst_err_choice");
                case "rst_xp_sell": return v == "block" || v == "approve" || v == "warn" ? null : L.T("rst_err_choice");
            }
            if (key != null && key.StartsWith("rst_s:", StringComparison.Ordinal))
            {
                string why;
                return RstSupplier.Parse(v, out why) != null ? null : L.T("rst_err_field", why);
            }
            if (key != null && (key.StartsWith("rst_c:", StringComparison.Ordinal) || key.StartsWith("rst_p:", StringComparison.Ordinal)))
            {
                string why;
                return ParseItem(v, out why) != null ? null : L.T("rst_err_field", why);
            }
            return L.T("rst_err_key", key ?? "");
        }

        static string Range(string v, int min, int max)
        {
            int n;
            return Int(v, min, max, out n) ? null : L.T("rst_err_range", min, max);
        }

        internal static bool Int(string v, int min, int max, out int n)
        {
            return int.TryParse((v ?? "").Trim(), NumberStyles.None, Inv, out n) && n >= min && n <= max;
        }

        static List<decimal> Pcts(string v)
        {
            List<decimal> list = new List<decimal>();
            foreach (string part in v.Split(','))
            {
                decimal d;
                if (decimal.TryParse(part.Trim(), NumberStyles.AllowDecimalPoint, Inv, out d) && d > 0m && d < 100m) list.Add(d);
            }
            return list;
        }

        static List<int> Days(string v)
        {
            List<int> list = new List<int>();
            foreach (string part in v.Split(','))
            {
                int n;
                if (Int(part.Trim(), 0, 365, out n) && !list.Contains(n)) list.Add(n);
            }
            list.Sort((a, b) => b.CompareTo(a));
            return list;
        }

        static Item ParseItem(string text)
        {
            string why;
            return ParseItem(text, out why);
        }

        /// <summary>The parts of a "key=value;key;..." text as key (lower case) and value ("" for a bare key).</summary>
        internal static IEnumerable<string[]> Parts(string text)
        {
            foreach (string raw in (text ?? "").Split(';'))
            {
                string part = raw.Trim();
                if (part.Length == 0) continue;
                int eq = part.IndexOf('=');
                yield return new[] { (eq < 0 ? part : part.Substring(0, eq)).Trim().ToLowerInvariant(), eq < 0 ? "" : part.Substring(eq + 1).Trim() };
            }
        }

        /// <summary>"cover=21;min=5;max=40;sup=supplierId;skip" - any part may be left out.</summary>
        static Item ParseItem(string text, out string why)
        {
            why = null;
            Item it = new Item();
            foreach (string[] kv in Parts(text))
            {
                string k = kv[0], v = kv[1];
                int n;
                decimal d;
                switch (k)
                {
                    case "cover": if (!Int(v, 1, 365, out n)) { why = k; return null; } it.Cover = n; break;
                    case "min":
                        if (!decimal.TryParse(v, NumberStyles.AllowDecimalPoint, Inv, out d)) { why = k; return null; }
                        it.Min = d; break;
                    case "max":
                        if (!decimal.TryParse(v, NumberStyles.AllowDecimalPoint, Inv, out d)) { why = k; return null; }
                        it.Max = d; break;
                    case "sup": it.Sup = v; break;
                    case "skip": case "off": it.Skip = true; break;
                    default: why = k; return null;
                }
            }
            if (it.Min >= 0m && it.Max >= 0m && it.Max < it.Min) { why = "max"; return null; }
            return it;
        }

        /// <summary>The settings as the JSON kept in rst.json (an object of key -> text).</summary>
        public string ToJsonText()
        {
            return new JavaScriptSerializer().Serialize(ToMap());
        }

        /// <summary>Settings read from rst.json; text that doesn't read gives the defaults.</summary>
        public static RstSettings FromJsonText(string json)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(json)) return new RstSettings();
            object root;
            try { root = new JavaScriptSerializer().DeserializeObject(json); }
            catch (Exception) { return new RstSettings(); }
            IDictionary<string, object> d = root as IDictionary<string, object>;
            if (d == null) return new RstSettings();
            foreach (KeyValuePair<string, object> kv in d)
                if (kv.Value != null) map[kv.Key] = Convert.ToString(kv.Value, Inv);
            return From(map);
        }
    }
}
