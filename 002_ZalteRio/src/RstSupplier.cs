using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>What the shop set for one supplier (restock): lead, order cycle and cover days (-1 = the shop's
    /// own), minimum order (minor units, 0 = none), the language of the documents sent, e-mail, WhatsApp number,
    /// how many days before expiry the supplier takes goods back (-1 = no returns) and whether a return is
    /// credited ("credit") or replaced ("replace").</summary>
    public class RstSupplier
    {
        public int Lead = -1;
        public int Cycle = -1;
        public int Cover = -1;
        public long MinOrder;
        public string Lang = "";
        public string Email = "";
        public string Wa = "";
        public int Ret = -1;
        public string RMode = "credit";

        /// <summary>The supplier in its settings text: "lead=2;cycle=7;cover=14;min=50000;lang=ar;email=..;wa=..;ret=3;rmode=replace",
        /// defaults left out ("" when everything is the default).</summary>
        internal string ToText()
        {
            List<string> p = new List<string>();
            if (Lead >= 0) p.Add("lead=" + Lead.ToString(CultureInfo.InvariantCulture));
            if (Cycle >= 0) p.Add("cycle=" + Cycle.ToString(CultureInfo.InvariantCulture));
            if (Cover >= 0) p.Add("cover=" + Cover.ToString(CultureInfo.InvariantCulture));
            if (MinOrder > 0) p.Add("min=" + MinOrder.ToString(CultureInfo.InvariantCulture));
            if (!Fmt.IsBlank(Lang)) p.Add("lang=" + Clean(Lang));
            if (!Fmt.IsBlank(Email)) p.Add("email=" + Clean(Email));
            if (!Fmt.IsBlank(Wa)) p.Add("wa=" + Clean(Wa));
            if (Ret >= 0) p.Add("ret=" + Ret.ToString(CultureInfo.InvariantCulture));
            if (!Fmt.IsBlank(RMode) && RMode.Trim() != "credit") p.Add("rmode=" + Clean(RMode));
            return string.Join(";", p.ToArray());
        }

        static string Clean(string s)
        {
            return (s ?? "").Replace(";", ",").Replace("=", "-").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>Reads the settings text; null with <paramref name="why"/> when a part does not read.</summary>
        internal static RstSupplier Parse(string text, out string why)
        {
            why = null;
            RstSupplier s = new RstSupplier();
            foreach (string[] kv in RstSettings.Parts(text))
            {
                string k = kv[0], v = kv[1];
                int n;
                long m;
                switch (k)
                {
                    case "lead": if (!RstSettings.Int(v, 0, 365, out n)) { why = k; return null; } s.Lead = n; break;
                    case "cycle": if (!RstSettings.Int(v, 1, 365, out n)) { why = k; return null; } s.Cycle = n; break;
                    case "cover": if (!RstSettings.Int(v, 1, 365, out n)) { why = k; return null; } s.Cover = n; break;
                    case "ret": if (!RstSettings.Int(v, 0, 365, out n)) { why = k; return null; } s.Ret = n; break;
                    case "min":
                        if (!long.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out m)) { why = k; return null; }
                        s.MinOrder = m; break;
                    case "lang": s.Lang = v; break;
                    case "email":
                        if (v.Length > 0 && (v.IndexOf('@') <= 0 || v.IndexOf(' ') >= 0)) { why = k; return null; }
                        s.Email = v; break;
                    case "wa":
                        if (v.Length > 0 && PhoneRules.Digits(v).Length < 6) { why = k; return null; }
                        s.Wa = v; break;
                    case "rmode":
                        if (v.Length > 0 && v != "credit" && v != "replace") { why = k; return null; }
                        s.RMode = v.Length == 0 ? "credit" : v; break;
                    default: why = k; return null;
                }
            }
            return s;
        }
    }
}
