using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The tax figures of one receipt, in minor units and signed as the receipt holds them (a
    /// void or a return is negative): the taxable base without VAT (goods and service), the VAT,
    /// the service part of the base, its VAT rate in hundredths of a percent, and the same split
    /// by product category. <see cref="Eta"/> is the receipt's e-receipt state ("queued",
    /// "rejected", "accepted", "" for none) when e-receipts are on, null otherwise.
    /// </summary>
    public class TaxEntry
    {
        public DateTime Day;
        public string Kind = "SALE";
        public int ReceiptNo;
        /// <summary>The receipt a return was made against.</summary>
        public int RefNo;
        public long RateH;
        public long Base, Vat, Service;
        public string Eta;
        /// <summary>Category → { base, VAT, service }; the parts add up to the receipt's figures.</summary>
        public Dictionary<string, long[]> Categories = new Dictionary<string, long[]>(StringComparer.Ordinal);

        /// <summary>The receipt a void or return takes back: a void carries the number of the sale
        /// it cancels, a return names it in RefNo.</summary>
        public int Original { get { return Kind == "VOID" ? ReceiptNo : Kind == "RETURN" ? RefNo : 0; } }

        /// <summary>A void or a return: it takes back what a sale brought in.</summary>
        public bool Back { get { return Kind == "VOID" || Kind == "RETURN"; } }

        public static TaxEntry Of(Sale s)
        {
            TaxEntry e = new TaxEntry();
            e.Day = s.Time.Date;
            e.Kind = string.IsNullOrEmpty(s.Kind) ? "SALE" : s.Kind;
            e.ReceiptNo = s.ReceiptNo;
            e.RefNo = s.RefNo;
            e.RateH = s.VatPercent > 0m ? Money.ToPctHundredths(s.VatPercent) : 0;
            e.Vat = Money.ToMinor(s.Vat);
            e.Base = Money.ToMinor(s.Total) - e.Vat;
            e.Service = Money.ToMinor(s.ServiceExVat);
            SplitByCategory(s, e);
            return e;
        }

        // Each line's share of the base is its net goods without VAT; the service and the VAT are
        // shared in proportion to that, and the last line with an amount takes what rounding
        // leaves, so the categories add up to the receipt exactly.
        private static void SplitByCategory(Sale s, TaxEntry e)
        {
            int n = s.Lines.Count;
            if (n == 0)
            {
                if (e.Base != 0 || e.Vat != 0) e.Categories[""] = new long[] { e.Base, e.Vat, e.Service };
                return;
            }
            decimal[] ex = s.LinesExVat(s.LineNets());
            long[] goods = new long[n];
            long goodsSum = 0;
            int last = -1;
            for (int i = 0; i < n; i++)
            {
                goods[i] = Money.ToMinor(ex[i]);
                goodsSum += goods[i];
                if (goods[i] != 0) last = i;
            }
            long goodsTotal = e.Base - e.Service;
            long svcLeft = e.Service, vatLeft = e.Vat, goodsLeft = goodsTotal;
            for (int i = 0; i < n; i++)
            {
                long g, sv, v;
                if (last < 0)
                {
                    // Nothing to share by: the whole receipt goes to the first line's category.
                    if (i > 0) break;
                    g = goodsLeft; sv = svcLeft; v = vatLeft;
                }
                else if (i == last) { g = goodsLeft; sv = svcLeft; v = vatLeft; }
                else if (goods[i] == 0) continue;
                else
                {
                    g = Share(goodsTotal, goods[i], goodsSum);
                    sv = Share(e.Service, goods[i], goodsSum);
                    v = Share(e.Vat, goods[i], goodsSum);
                }
                goodsLeft -= g; svcLeft -= sv; vatLeft -= v;
                string cat = (s.Lines[i].Category ?? "").Trim();
                long[] t;
                if (!e.Categories.TryGetValue(cat, out t)) e.Categories[cat] = t = new long[3];
                t[0] += g + sv; t[1] += v; t[2] += sv;
                if (i == last) break;
            }
        }

        private static long Share(long whole, long part, long of)
        {
            if (of == 0) return 0;
            return (long)Math.Round((decimal)whole * part / of, 0, MidpointRounding.AwayFromZero);
        }
    }
}
