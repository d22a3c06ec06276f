using System;

namespace ZalteRio
{
    /// <summary>The journal's buckets (what a line is, before the owner's account names): plain ones ("cash", "card",
    /// "receivable", "payable", "service", "discounts", "cogs", "inventory", "purchases", "points", "deposits",
    /// "cash_in", "cash_out", "over_short", "adjust", "bank", "staff", "salaries", "commission", "sales") and
    /// families with a tail: "sales:" + category, "sales_rate:" + VAT rate in hundredths of a percent,
    /// "vat:" + rate in hundredths, "exp:" + expense category.</summary>
    public static class AccBucket
    {
        public static readonly string[] Families = { "sales:", "sales_rate:", "vat:", "exp:" };

        /// <summary>The family with its colon ("sales:"), or the whole key for a plain bucket.</summary>
        public static string Family(string key)
        {
            string k = key ?? "";
            foreach (string f in Families) if (k.StartsWith(f, StringComparison.Ordinal)) return f;
            return k;
        }

        /// <summary>What follows the family ("Drinks" of "sales:Drinks"); "" for a plain bucket.</summary>
        public static string Tail(string key)
        {
            string k = key ?? "";
            string f = Family(k);
            return f == k && Array.IndexOf(Families, f) < 0 ? "" : k.Substring(f.Length);
        }

        /// <summary>A family key with its tail (colons and line breaks in the tail made harmless).</summary>
        public static string Of(string family, string tail)
        {
            return family + (tail ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
        }
    }
}
