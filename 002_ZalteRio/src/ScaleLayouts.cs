using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The label-scale barcode layouts: the presets offered in the weighing settings, the
    /// stored list (setting wgt_layouts, a JSON list), and reading a scanned code against
    /// them into a product, a quantity and, for a price label, the amount printed on it.
    /// </summary>
    public static class ScaleLayouts
    {
        /// <summary>The id of the layout made from the plain scale-barcode settings
        /// (scale_prefix, scale_format) when no layout is stored.</summary>
        public const string LegacyId = "scale";

        public static List<ScaleLayout> Presets()
        {
            return new List<ScaleLayout>
            {
                L("21-i5-v5-price", "21", 5, false, 5, "price"),
                L("22-i5-v5-weight", "22", 5, false, 5, "weight"),
                L("2-i6-v5-price", "2", 6, false, 5, "price"),
                L("2-i6-v5-weight", "2", 6, false, 5, "weight"),
                L("20-i4-k-v5-price", "20", 4, true, 5, "price"),
                L("28-i5-k-v4-price", "28", 5, true, 4, "price"),
                L("27-i6-v4-price", "27", 6, false, 4, "price"),
                L("23-i6-v4-weight", "23", 6, false, 4, "weight"),
            };
        }

        static ScaleLayout L(string id, string prefix, int item, bool check, int value, string kind)
        {
            return new ScaleLayout { Id = id, Prefix = prefix, Item = item, PriceCheck = check, Value = value, Kind = kind };
        }

        /// <summary>The preset with this id (a copy is up to the caller); null when unknown.</summary>
        public static ScaleLayout Preset(string id)
        {
            foreach (ScaleLayout l in Presets()) if (l.Id == id) return l;
            return null;
        }

        /// <summary>The layout the plain scale settings describe: the prefix, the product code
        /// up to the 7th digit, five value digits, price or weight.</summary>
        public static ScaleLayout Legacy(string prefix, string format)
        {
            string p = (prefix ?? "").Trim();
            if (p.Length == 0) p = "2";
            return new ScaleLayout { Id = LegacyId, Prefix = p, Item = Math.Max(1, 7 - p.Length), Value = 5, Kind = format == "weight" ? "weight" : "price" };
        }

        public static string Write(IEnumerable<ScaleLayout> layouts)
        {
            List<object> arr = new List<object>();
            if (layouts != null)
                foreach (ScaleLayout l in layouts)
                    if (l != null)
                        arr.Add(JsonText.Obj().Set("id", l.Id ?? "").Set("prefix", l.Prefix ?? "").Set("item", l.Item)
                            .Set("check", l.PriceCheck).Set("value", l.Value).Set("kind", l.Kind ?? "price"));
            return JsonText.Write(arr);
        }

        /// <summary>The stored layouts; invalid or unreadable entries are left out.</summary>
        public static List<ScaleLayout> Parse(string json)
        {
            List<ScaleLayout> list = new List<ScaleLayout>();
            foreach (object o in WeighConfig.Arr(json))
            {
                ScaleLayout l = new ScaleLayout
                {
                    Id = JsonText.Str(o, "id").Trim(),
                    Prefix = JsonText.Str(o, "prefix").Trim(),
                    Item = JsonText.Int(o, "item", 0),
                    PriceCheck = JsonText.Bool(o, "check", false),
                    Value = JsonText.Int(o, "value", 0),
                    Kind = JsonText.Str(o, "kind", "price").Trim()
                };
                if (l.Id.Length > 0 && l.Valid) list.Add(l);
            }
            return list;
        }

        /// <summary>
        /// Reads a scanned code against the layouts: null when it is no scale code (or a
        /// product carries the code as its own barcode, or no product has the code inside it);
        /// otherwise the product and quantity — price labels: the amount ÷ the unit price that
        /// <paramref name="price"/> gives (null = the selling price); weight labels: the grams in
        /// the product's unit. A value of zero gives the error "scale_not_weighed".
        /// </summary>
        public static ScaleLabel Read(IList<Product> products, string text, IList<ScaleLayout> layouts, Func<Product, decimal> price, IList<WeighUnit> units)
        {
            string code = (text ?? "").Trim();
            if (products == null || layouts == null || layouts.Count == 0 || code.Length != 13) return null;
            foreach (Product p in products)
                if (p != null && !Fmt.IsBlank(p.Barcode) && p.Barcode.Trim() == code) return null;
            foreach (ScaleLayout l in layouts)
            {
                if (l == null || !l.Matches(code)) continue;
                string item = l.ItemOf(code);
                Product p = FindItem(products, l, item, code);
                if (p == null) continue;
                long value = l.ValueOf(code);
                ScaleLabel s = new ScaleLabel { Product = p };
                if (value <= 0) { s.Error = "scale_not_weighed"; return s; }
                if (l.Kind == "weight")
                {
                    string pu = WeighEntry.ProductUnit(p, units);
                    decimal q;
                    if (!WeighUnits.Convert(value, "g", pu, units, out q)) q = value / 1000m;
                    s.Qty = Math.Round(q, 3, MidpointRounding.AwayFromZero);
                    s.Amount = 0m;
                }
                else
                {
                    decimal minor = 1m;
                    for (int i = 0; i < Money.MinorDigits; i++) minor *= 10m;
                    s.Amount = value / minor;
                    decimal unit = price != null ? price(p) : p.SellPrice;
                    s.Qty = unit > 0m ? Math.Round(s.Amount / unit, 3, MidpointRounding.AwayFromZero) : 1m;
                }
                if (s.Qty <= 0m) s.Qty = 0.001m;
                return s;
            }
            return null;
        }

        /// <summary>The product whose code a scale code carries: its barcode is the item digits
        /// (with or without leading zeros or the prefix), or the whole label with a zero value.</summary>
        public static Product FindItem(IList<Product> products, ScaleLayout l, string item, string code)
        {
            string bare = item.TrimStart('0');
            string head = code.Substring(0, l.Prefix.Length + l.Item);
            foreach (Product p in products)
            {
                if (p == null || Fmt.IsBlank(p.Barcode)) continue;
                string b = p.Barcode.Trim();
                if (b == item || b == l.Prefix + item || (bare.Length > 0 && b.TrimStart('0') == bare)) return p;
                if (b.Length == 13 && b.StartsWith(head, StringComparison.Ordinal))
                {
                    bool zero = true;
                    for (int i = head.Length; i < 12; i++) if (b[i] != '0') { zero = false; break; }
                    if (zero) return p;
                }
            }
            return null;
        }
    }
}
