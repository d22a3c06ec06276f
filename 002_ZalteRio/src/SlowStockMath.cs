using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Slow stock: active products whose stock is kept (a par level) and sits on the shelf,
    /// that have not sold for the window (off the movement history RstDesk.Input reads), the
    /// value tied up in them and what could be done: mark it down, send it back to its
    /// supplier, lower its par, sell the oldest lot first, sell it in a bundle.
    /// </summary>
    public static class SlowStockMath
    {
        public static List<SlowRow> Rows(RstInput x, int days, DateTime today, decimal vatPct, bool vatAdded)
        {
            List<SlowRow> rows = new List<SlowRow>();
            if (x == null || x.Products == null) return rows;
            DateTime since = today.Date.AddDays(-Math.Max(1, days));
            HashSet<string> parents = new HashSet<string>(StringComparer.Ordinal);
            foreach (Product p in x.Products) if (p != null && p.IsVariant) parents.Add(p.Parent.Trim());
            foreach (Product p in x.Products)
            {
                if (p == null || !p.Active || !p.Tracked || p.Stock <= 0m || parents.Contains(p.Id)) continue;
                DateTime last = x.LastSale(p.Id);
                if (last != DateTime.MinValue && last.Date > since) continue;
                // Stock that only just arrived has not had the window to sell.
                if (ArrivedSince(x, p.Id, since)) continue;
                SlowRow r = new SlowRow { Pid = p.Id, Name = p.Name, Stock = p.Stock, Cost = p.Cost, Price = p.SellPrice, LastSale = last };
                decimal unit = p.Cost > 0m ? p.Cost : CostRiseMath.Net(p.SellPrice, vatPct, vatAdded);
                r.Value = Money.Round(p.Stock * unit);
                if (p.SellPrice > 0m) r.Actions.Add("markdown");
                if (HasSupplier(x, p.Id)) r.Actions.Add("return");
                if (p.Par > 0m) r.Actions.Add("lower_par");
                if (p.HasExpiry || HasExpiringLot(x, p.Id)) r.Actions.Add("sell_first");
                if (p.SellPrice > 0m) r.Actions.Add("bundle");
                rows.Add(r);
            }
            rows.Sort(delegate(SlowRow a, SlowRow b)
            {
                int c = b.Value.CompareTo(a.Value);
                return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return rows;
        }

        /// <summary>The value tied up in the rows.</summary>
        public static decimal Total(IEnumerable<SlowRow> rows)
        {
            decimal t = 0m;
            if (rows != null) foreach (SlowRow r in rows) if (r != null) t += r.Value;
            return t;
        }

        static bool ArrivedSince(RstInput x, string pid, DateTime since)
        {
            if (x.Lots == null) return false;
            bool any = false;
            foreach (Lot l in x.Lots)
            {
                if (l == null || l.ProductId != pid || !l.Open) continue;
                if (l.Time.Date <= since) return false;
                any = true;
            }
            return any;
        }

        static bool HasSupplier(RstInput x, string pid)
        {
            if (x.Settings != null && !Fmt.IsBlank(x.Settings.Product(pid).Sup)) return true;
            if (x.Lots != null) foreach (Lot l in x.Lots) if (l != null && l.ProductId == pid && !Fmt.IsBlank(l.SupplierId)) return true;
            return false;
        }

        static bool HasExpiringLot(RstInput x, string pid)
        {
            if (x.Lots == null) return false;
            foreach (Lot l in x.Lots) if (l != null && l.ProductId == pid && l.Open && l.HasExpiry) return true;
            return false;
        }
    }
}
