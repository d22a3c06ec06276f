using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The money of a job, figured the way the till figures a sale so that what a
    /// job shows is what its receipt charges: line totals rounded like sale lines, the estimate's
    /// rest, and VAT added on top or held in the prices as the shop sets it. Minor units.</summary>
    public static class JobMath
    {
        /// <summary>The express price of a list price: the list price plus the percentage,
        /// rounded to the minor unit. 1000 at 50 % gives 1500.</summary>
        public static long ExpressPrice(long list, int pct)
        {
            if (pct <= 0 || list <= 0) return list;
            return list + (long)Math.Round(list * (decimal)pct / 100m, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>Unit price × quantity (thousandths), rounded as a sale line is.</summary>
        public static long LineTotal(long price, long qty)
        {
            var l = new SaleLine { Price = Money.FromMinor(price), Qty = Money.FromThousandths(qty) };
            return Money.ToMinor(l.Total);
        }

        /// <summary>The lines' totals added up, before VAT.</summary>
        public static long LinesNet(Job j)
        {
            long t = 0;
            if (j != null) foreach (JobLine l in j.Lines) t += l.Total;
            return t;
        }

        /// <summary>What an estimate adds on top of the lines: the estimate less what the lines
        /// already charge, when there is an estimate the customer has not declined.</summary>
        public static long EstimateRest(Job j)
        {
            if (j == null || j.Estimate <= 0 || j.Approval == "no") return 0;
            return Math.Max(0, j.Estimate - LinesNet(j));
        }

        /// <summary>The whole job's price with VAT as the shop charges it.</summary>
        public static long TotalOf(Job j, decimal vat, bool vatAdded)
        {
            if (j == null) return 0;
            Sale s = NewSale(vat, vatAdded);
            foreach (JobLine l in j.Lines)
                s.Lines.Add(new SaleLine { Price = Money.FromMinor(l.Price), Qty = Money.FromThousandths(l.Qty) });
            long rest = EstimateRest(j);
            if (rest > 0) s.Lines.Add(new SaleLine { Price = Money.FromMinor(rest), Qty = 1m });
            return Money.ToMinor(s.Total);
        }

        /// <summary>A sale's total for lines of (unit price, thousandths) with the shop's VAT.</summary>
        public static long TotalOf(IEnumerable<KeyValuePair<long, long>> priceQty, decimal vat, bool vatAdded)
        {
            Sale s = NewSale(vat, vatAdded);
            foreach (var pq in priceQty)
                s.Lines.Add(new SaleLine { Price = Money.FromMinor(pq.Key), Qty = Money.FromThousandths(pq.Value) });
            return Money.ToMinor(s.Total);
        }

        internal static Sale NewSale(decimal vat, bool vatAdded)
        {
            return new Sale { VatPercent = vat > 0 && vat < 100 ? vat : 0m, VatAdded = vatAdded && vat > 0 };
        }
    }
}
