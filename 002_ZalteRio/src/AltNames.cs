using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A product's second name (another language, a short name): where it shows on
    /// the tiles and the cart (setting alt_name_show), whether receipts print it
    /// (receipt_alt_name), and searching by either name.</summary>
    public static class AltNames
    {
        /// <summary>"both": the name with the second name under it; "name": the name only;
        /// "alt": the second name in its place.</summary>
        public static readonly string[] Modes = { "both", "name", "alt" };

        public static string Mode(ISettings s)
        {
            string m = s == null ? "both" : ((s.Get("alt_name_show", "both") ?? "").Trim().ToLowerInvariant());
            return Array.IndexOf(Modes, m) >= 0 ? m : "both";
        }

        /// <summary>Whether receipts print the second names.</summary>
        public static bool OnReceipt(ISettings s)
        {
            return s != null && s.GetBool("receipt_alt_name", false);
        }

        /// <summary>The tile's main text: the second name in "alt" mode (when there is one),
        /// else the name.</summary>
        public static string First(Product p, string mode)
        {
            if (p == null) return "";
            if (mode == "alt" && p.HasAltName) return p.AltName.Trim();
            return p.Name ?? "";
        }

        /// <summary>The small second line under a tile's text: the second name in "both" mode,
        /// else nothing.</summary>
        public static string Second(Product p, string mode)
        {
            if (p == null || mode != "both" || !p.HasAltName) return "";
            return p.AltName.Trim();
        }

        /// <summary>A cart line's name under the mode: "Name / Second", the second name alone,
        /// or the name.</summary>
        public static string Line(string name, string altName, string mode)
        {
            string n = name ?? "";
            string a = (altName ?? "").Trim();
            if (a.Length == 0 || mode == "name") return n;
            if (mode == "alt") return a;
            return n + " / " + a;
        }

        /// <summary>Whether a search text is found in the product's name, second name, variant
        /// label or barcode (case, spacing and the Arabic letter forms ignored).</summary>
        public static bool Matches(Product p, string query)
        {
            if (p == null) return false;
            string q = ProductRules.NormName(query);
            if (q.Length == 0) return true;
            if (ProductRules.NormName(p.Name).Contains(q)) return true;
            if (p.HasAltName && ProductRules.NormName(p.AltName).Contains(q)) return true;
            if (!string.IsNullOrEmpty(p.Variant) && ProductRules.NormName(p.Variant).Contains(q)) return true;
            if (!string.IsNullOrEmpty(p.Barcode) && p.Barcode.Trim().IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>Product id to second name, for the products that have one.</summary>
        public static Dictionary<string, string> Map(IEnumerable<Product> products)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (products == null) return map;
            foreach (Product p in products)
                if (p != null && p.HasAltName && !string.IsNullOrEmpty(p.Id)) map[p.Id] = p.AltName.Trim();
            return map;
        }

        /// <summary>Whether the text holds Arabic letters (it then reads right to left).</summary>
        public static bool HasArabic(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
                if ((c >= '\u0600' && c <= '\u06FF') || (c >= '\u0750' && c <= '\u077F') || (c >= '\uFB50' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF'))
                    return true;
            return false;
        }
    }
}
