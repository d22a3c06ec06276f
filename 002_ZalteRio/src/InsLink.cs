using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The link a credit-ledger line carries to what it belongs to, as parts "key:value" joined
    /// by ";": "s:#1042" (every line of sale 1042), "d:&lt;deposit id&gt;" (a deposit used),
    /// "f:&lt;plan id&gt;" (a plan's mark-up), "x:back" (a use given back). A bare word ("i" for an
    /// instalment payment, "r" for credit paid back) is a part without a value.
    /// </summary>
    public static class InsLink
    {
        public static string Part(string key, string value)
        {
            return Clean(key) + ":" + Clean(value);
        }

        /// <summary>The parts joined; empty parts are left out.</summary>
        public static string Make(params string[] parts)
        {
            List<string> keep = new List<string>();
            if (parts != null) foreach (string p in parts) if (!string.IsNullOrEmpty(p)) keep.Add(p);
            return string.Join(";", keep.ToArray());
        }

        /// <summary>The value of the first part with this key; "" when there is none.</summary>
        public static string Get(string link, string key)
        {
            if (string.IsNullOrEmpty(link) || string.IsNullOrEmpty(key)) return "";
            foreach (string p in link.Split(';'))
            {
                int c = p.IndexOf(':');
                if (c > 0 && p.Substring(0, c).Trim() == key) return p.Substring(c + 1).Trim();
            }
            return "";
        }

        // The separators cannot stand inside a part, and a ledger field holds no tab.
        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace(";", ",").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
