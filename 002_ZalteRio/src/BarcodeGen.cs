using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The till's own EAN-13 barcodes. A code is a two-digit prefix from the ranges GS1 keeps for
    /// use inside one shop (29 normally; 28 down to 20, then 04 and 02, when a scale-label prefix
    /// takes it), a ten-digit sequence and the EAN check digit. A code already on a product
    /// (its barcode or its pack's) is never given again.
    /// </summary>
    public static class BarcodeGen
    {
        /// <summary>The prefixes tried, in order.</summary>
        static readonly string[] Prefixes = { "29", "28", "27", "26", "25", "24", "23", "22", "21", "20", "04", "02" };

        /// <summary>The highest sequence a two-digit prefix leaves room for.</summary>
        public const long MaxSeq = 9999999999L;

        /// <summary>A scale prefix as digits only, at most three ("" for none or blank).</summary>
        public static string CleanPrefix(string prefix)
        {
            string d = "";
            foreach (char c in ImpText.Digits(prefix ?? "")) if (c >= '0' && c <= '9') d += c;
            return d.Length > 3 ? d.Substring(0, 3) : d;
        }

        /// <summary>The EAN-13 check digit of twelve digits.</summary>
        public static int CheckDigit(string twelve)
        {
            return LabelSymbol.CheckDigit(twelve.Substring(0, 12));
        }

        /// <summary>The code for a prefix and a sequence number: "29" and 1 give 2900000000018.</summary>
        public static string Make(string prefix, long seq)
        {
            string p = CleanPrefix(prefix);
            if (p.Length == 0 || seq < 0) throw new ArgumentException("prefix and sequence");
            int width = 12 - p.Length;
            string n = seq.ToString(Fmt.Inv);
            if (n.Length > width) throw new ArgumentOutOfRangeException("seq", "the sequence does not fit the prefix");
            string twelve = p + n.PadLeft(width, '0');
            return twelve + CheckDigit(twelve).ToString(Fmt.Inv);
        }

        /// <summary>The first prefix no scale-label prefix takes (a scale prefix takes every code
        /// that starts with it). <paramref name="blockedBy"/> lists the scale prefixes that took a
        /// prefix tried before it. Null when every one is taken.</summary>
        public static string Pick(List<string> scalePrefixes, out List<string> blockedBy)
        {
            blockedBy = new List<string>();
            List<string> scales = new List<string>();
            if (scalePrefixes != null)
                foreach (string s in scalePrefixes) { string c = CleanPrefix(s); if (c.Length > 0 && !scales.Contains(c)) scales.Add(c); }
            foreach (string p in Prefixes)
            {
                string by = null;
                foreach (string s in scales)
                    if (p.StartsWith(s, StringComparison.Ordinal) || s.StartsWith(p, StringComparison.Ordinal)) { by = s; break; }
                if (by == null) return p;
                if (!blockedBy.Contains(by)) blockedBy.Add(by);
            }
            return null;
        }

        /// <summary>Every code the products carry, their packs' included.</summary>
        public static HashSet<string> Codes(IEnumerable<Product> products)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (products == null) return set;
            foreach (Product p in products)
            {
                if (p == null) continue;
                if (!Fmt.IsBlank(p.Barcode)) set.Add(p.Barcode.Trim());
                if (!Fmt.IsBlank(p.PackBarcode)) set.Add(p.PackBarcode.Trim());
            }
            return set;
        }

        /// <summary>The next free code after <paramref name="seq"/>; seq comes back as the number used.</summary>
        public static string Next(string prefix, ref long seq, Func<string, bool> taken)
        {
            long max = Math.Min(MaxSeq, (long)Math.Pow(10, 12 - CleanPrefix(prefix).Length) - 1);
            while (seq < max)
            {
                seq++;
                string code = Make(prefix, seq);
                if (taken == null || !taken(code)) return code;
            }
            throw new InvalidOperationException("no free code is left for the prefix " + prefix);
        }

        /// <summary>Gives each of <paramref name="needs"/> a free code, none used twice.</summary>
        public static void Assign(List<Product> all, List<Product> needs, string prefix, ref long seq)
        {
            HashSet<string> taken = Codes(all);
            if (needs == null) return;
            foreach (Product p in needs)
            {
                if (p == null || !Fmt.IsBlank(p.Barcode)) continue;
                string code = Next(prefix, ref seq, taken.Contains);
                p.Barcode = code;
                taken.Add(code);
            }
        }

        /// <summary>The products without a barcode, except a product with variants (its
        /// variants carry the codes).</summary>
        public static List<Product> Missing(List<Product> products)
        {
            List<Product> r = new List<Product>();
            if (products == null) return r;
            VariantIndex vx = new VariantIndex(products);
            foreach (Product p in products)
                if (p != null && Fmt.IsBlank(p.Barcode) && !vx.HasVariants(p)) r.Add(p);
            return r;
        }

        /// <summary>A code from the ranges kept for use inside one shop or one country's own
        /// system (in-store and scale codes 20-29, 02, 04, coupons 98-99; short codes 0 and 2):
        /// it names no product the world over.</summary>
        public static bool IsRestricted(string code)
        {
            string c = (code ?? "").Trim();
            if (c.Length == 0) return false;
            foreach (char ch in c) if (ch < '0' || ch > '9') return false;
            if (c.Length == 8) return c[0] == '0' || c[0] == '2';
            if (c.Length == 12) c = "0" + c;
            if (c.Length == 14) c = c.Substring(1);
            if (c.Length != 13) return false;
            return c[0] == '2' || c.StartsWith("02", StringComparison.Ordinal) || c.StartsWith("04", StringComparison.Ordinal)
                || c.StartsWith("98", StringComparison.Ordinal) || c.StartsWith("99", StringComparison.Ordinal);
        }
    }
}
