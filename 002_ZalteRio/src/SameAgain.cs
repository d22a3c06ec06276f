using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>"Same again": a code printed or sent with a receipt ("again:S.57" or a link
    /// ending in "/again/S.57") that, scanned at the till, puts the lines of that receipt back
    /// into the cart.</summary>
    public static class SameAgain
    {
        static readonly string[] Markers = { "again:", "/again/", "?again=", "&again=", "#again=" };

        /// <summary>Whether the scanned text is a same-again code; the link is the text as
        /// scanned, the token what follows the marker.</summary>
        public static bool TryParseLink(string text, out string link, out string token)
        {
            link = "";
            token = "";
            string t = (text ?? "").Trim();
            if (t.Length == 0) return false;
            foreach (string m in Markers)
            {
                int at = t.IndexOf(m, StringComparison.OrdinalIgnoreCase);
                if (at < 0) continue;
                string rest = t.Substring(at + m.Length);
                int cut = rest.IndexOfAny(new[] { '&', '#', '?', ' ' });
                if (cut >= 0) rest = rest.Substring(0, cut);
                rest = Uri.UnescapeDataString(rest.Trim('/'));
                if (rest.Length == 0) return false;
                link = t;
                token = rest;
                return true;
            }
            return false;
        }

        /// <summary>The parts of a token "kind.number[.extra]": the kind ("S" for a sale), the
        /// receipt number as printed and anything after it. A token without a dot is a bare
        /// receipt number of kind "S".</summary>
        public static bool TryParseToken(string token, out string kind, out string number, out string extra)
        {
            kind = "S";
            number = "";
            extra = "";
            string t = (token ?? "").Trim();
            if (t.Length == 0) return false;
            string[] parts = t.Split(new[] { '.' }, 3);
            if (parts.Length == 1)
            {
                number = parts[0];
                return true;
            }
            kind = parts[0].Trim().ToUpperInvariant();
            number = parts[1].Trim();
            if (parts.Length > 2) extra = parts[2].Trim();
            return number.Length > 0;
        }

        /// <summary>The receipt's lines as they can be sold again: one line per product with
        /// its quantities added up, products no longer on sale left out.</summary>
        public static AgainResult Match(IList<SaleLine> lines, IList<Product> products)
        {
            AgainResult r = new AgainResult();
            if (lines == null) return r;
            Dictionary<string, AgainLine> byPid = new Dictionary<string, AgainLine>(StringComparer.Ordinal);
            foreach (SaleLine l in lines)
            {
                if (l == null || l.Qty <= 0) continue;
                Product p = ProductRules.FindById(products, l.ProductId);
                if (p == null || !p.Active)
                {
                    string nm = string.IsNullOrEmpty(l.Name) ? l.ProductId : l.Name;
                    if (!r.Missing.Contains(nm)) r.Missing.Add(nm);
                    continue;
                }
                AgainLine a;
                if (!byPid.TryGetValue(p.Id, out a))
                {
                    a = new AgainLine { Pid = p.Id };
                    byPid[p.Id] = a;
                    r.Lines.Add(a);
                }
                a.Qty += l.Qty;
            }
            return r;
        }

        /// <summary>The status line after a scan: how many items went back in the cart from
        /// which receipt, and which could not.</summary>
        public static string Summary(AgainResult r, string number, string locale)
        {
            bool ar = (locale ?? "").StartsWith("ar", StringComparison.OrdinalIgnoreCase);
            int n = r == null ? 0 : r.Lines.Count;
            string no = number ?? "";
            string text;
            if (n == 0)
                text = ar ? "لا يوجد صنف متاح من الإيصال " + no : "Nothing from receipt " + no + " can be sold again";
            else
                text = ar ? "أضيف " + n.ToString(CultureInfo.InvariantCulture) + " صنف من الإيصال " + no
                          : n.ToString(CultureInfo.InvariantCulture) + " item(s) from receipt " + no + " added again";
            if (r != null && r.Missing.Count > 0)
                text += (ar ? " — غير متاح: " : " - not available: ") + string.Join(", ", r.Missing.ToArray());
            return text;
        }
    }
}
