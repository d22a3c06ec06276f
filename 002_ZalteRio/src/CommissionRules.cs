using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// The shop's commission rules (setting stf_comm, JSON): a base percent, whether it is
    /// worked on the price after or before discounts, percents for some categories and some
    /// products, and sales tiers that raise the base percent once a person's sales in the
    /// period reach a target. A product's percent wins over its category's, a category's over
    /// the person's own percent, and that over the base or tier percent.
    /// </summary>
    public class CommissionRules
    {
        public decimal Pct;
        /// <summary>"after" (the default) or "before" discounts.</summary>
        public string Discounts = "after";
        public List<KeyValuePair<string, decimal>> Categories = new List<KeyValuePair<string, decimal>>();
        /// <summary>Sales target (money, major units) and the percent from that target on.</summary>
        public List<KeyValuePair<decimal, decimal>> Tiers = new List<KeyValuePair<decimal, decimal>>();
        /// <summary>Product id and its percent.</summary>
        public List<KeyValuePair<string, decimal>> Products = new List<KeyValuePair<string, decimal>>();

        public bool Any { get { return Pct > 0 || Categories.Count > 0 || Tiers.Count > 0 || Products.Count > 0; } }

        public static bool ValidPct(decimal p) { return p >= 0m && p <= 100m; }

        /// <summary>The entry for a key, matched without regard to case; null when there is none.</summary>
        public static KeyValuePair<string, decimal>? Find(List<KeyValuePair<string, decimal>> list, string key)
        {
            if (list == null || key == null) return null;
            foreach (var kv in list)
                if (string.Equals(kv.Key, key.Trim(), StringComparison.OrdinalIgnoreCase)) return kv;
            return null;
        }

        /// <summary>The percent a person earns on lines no product or category rule covers, for a
        /// period with these sales (minor units): the highest tier reached, else the person's
        /// own percent, else the base.</summary>
        public decimal PctFor(StaffMember m, long sales)
        {
            decimal p = m != null && m.Commission.HasValue ? m.Commission.Value : Pct;
            decimal best = -1m, bestTarget = -1m;
            foreach (var t in Tiers)
                if (sales >= Money.ToMinor(t.Key) && t.Key > bestTarget) { bestTarget = t.Key; best = t.Value; }
            return best >= 0m && best > p ? best : p;
        }

        /// <summary>The percent of one sold line: product, then category, else the person's rate.</summary>
        public decimal LinePct(string productId, string category, decimal personPct)
        {
            var p = Find(Products, productId ?? "");
            if (p != null) return p.Value.Value;
            var c = Find(Categories, category ?? "");
            if (c != null) return c.Value.Value;
            return personPct;
        }

        static string D(decimal d) { return d.ToString(CultureInfo.InvariantCulture); }

        static decimal P(string s)
        {
            decimal d;
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }

        public string ToJson()
        {
            var cats = new List<object>();
            foreach (var kv in Categories) cats.Add(JsonText.Obj().Set("k", kv.Key).Set("p", D(kv.Value)));
            var prods = new List<object>();
            foreach (var kv in Products) prods.Add(JsonText.Obj().Set("k", kv.Key).Set("p", D(kv.Value)));
            var tiers = new List<object>();
            foreach (var kv in Tiers) tiers.Add(JsonText.Obj().Set("t", D(kv.Key)).Set("p", D(kv.Value)));
            return JsonText.Write(JsonText.Obj().Set("pct", D(Pct)).Set("disc", Discounts)
                .Set("cats", cats).Set("products", prods).Set("tiers", tiers));
        }

        /// <summary>Blank or unreadable text gives no rules; values out of range are dropped.</summary>
        public static CommissionRules FromJson(string json)
        {
            var r = new CommissionRules();
            if (string.IsNullOrWhiteSpace(json)) return r;
            object o;
            try { o = JsonText.Parse(json); } catch (Exception) { return r; }
            if (o == null) return r;
            decimal pct = P(JsonText.Str(o, "pct"));
            if (ValidPct(pct)) r.Pct = pct;
            r.Discounts = JsonText.Str(o, "disc") == "before" ? "before" : "after";
            foreach (object c in JsonText.Arr(o, "cats"))
            {
                string k = JsonText.Str(c, "k");
                decimal p = P(JsonText.Str(c, "p"));
                if (k.Length > 0 && ValidPct(p) && Find(r.Categories, k) == null) r.Categories.Add(new KeyValuePair<string, decimal>(k, p));
            }
            foreach (object c in JsonText.Arr(o, "products"))
            {
                string k = JsonText.Str(c, "k");
                decimal p = P(JsonText.Str(c, "p"));
                if (k.Length > 0 && ValidPct(p) && Find(r.Products, k) == null) r.Products.Add(new KeyValuePair<string, decimal>(k, p));
            }
            foreach (object c in JsonText.Arr(o, "tiers"))
            {
                decimal t = P(JsonText.Str(c, "t")), p = P(JsonText.Str(c, "p"));
                if (t > 0 && ValidPct(p)) r.Tiers.Add(new KeyValuePair<decimal, decimal>(t, p));
            }
            r.Tiers.Sort((a, b) => a.Key.CompareTo(b.Key));
            return r;
        }
    }
}
