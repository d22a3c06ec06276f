using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The weighing desk's stock report: every active product sold by weight or volume with its
    /// stock in the base unit, its value, its packs and loose rest, low ones marked; the totals;
    /// and the refill price list (each refill size alone and with each sold container).
    /// </summary>
    public static class WeighStock
    {
        public static List<WeighStockRow> Report(IList<Product> products, WeighConfig cfg, int lowThreshold)
        {
            List<WeighStockRow> rows = new List<WeighStockRow>();
            if (products == null) return rows;
            List<WeighUnit> units = cfg != null ? cfg.Units : new List<WeighUnit>();
            foreach (Product p in products)
            {
                if (p == null || !p.Active || !p.ByWeight) continue;
                string pu = WeighEntry.ProductUnit(p, units);
                if (!WeighUnits.Measured(pu, units)) continue;
                if (!p.Tracked && p.Stock == 0m) continue;
                WeighStockRow r = new WeighStockRow { Product = p };
                // A shop's own unit is shown in the built-in unit it is counted in.
                WeighUnit own = Array.IndexOf(WeighUnits.Codes, pu) >= 0 ? null : WeighUnits.Custom(pu, units);
                r.BaseUnit = own != null ? own.Base : pu;
                decimal q;
                r.BaseQty = WeighUnits.Convert(p.Stock, pu, r.BaseUnit, units, out q) ? Math.Round(q, 3, MidpointRounding.AwayFromZero) : p.Stock;
                r.Value = Money.Round(Math.Max(0m, p.Stock) * p.Cost);
                if (p.UnitsPerPack > 0m && p.Stock > 0m)
                {
                    r.Packs = Math.Floor(p.Stock / p.UnitsPerPack);
                    r.Loose = p.Stock - r.Packs * p.UnitsPerPack;
                }
                else r.Loose = p.Stock;
                r.Low = p.Tracked && (p.OutOfStock || p.StockRatio * 100.0 <= lowThreshold);
                rows.Add(r);
            }
            rows.Sort(delegate(WeighStockRow a, WeighStockRow b) { return string.Compare(a.Product.Name, b.Product.Name, StringComparison.CurrentCultureIgnoreCase); });
            return rows;
        }

        /// <summary>The totals: qty = the stock added up in the base units, value = its worth at
        /// cost, fill = what bringing the low ones back to their par costs.</summary>
        public static void Totals(IEnumerable<WeighStockRow> rows, out decimal qty, out decimal value, out decimal fill)
        {
            qty = 0m; value = 0m; fill = 0m;
            if (rows == null) return;
            foreach (WeighStockRow r in rows)
            {
                if (r == null || r.Product == null) continue;
                qty += r.BaseQty;
                value += r.Value;
                if (r.Low && r.Product.Par > r.Product.Stock) fill += Money.Round((r.Product.Par - Math.Max(0m, r.Product.Stock)) * r.Product.Cost);
            }
        }

        /// <summary>The refill sizes set on products, priced (null price = the selling price),
        /// alone and with each container that is sold as a product.</summary>
        public static List<RefillRow> Refills(IList<Product> products, WeighConfig cfg, Func<Product, decimal> price)
        {
            List<RefillRow> rows = new List<RefillRow>();
            if (products == null || cfg == null) return rows;
            foreach (Product p in products)
            {
                if (p == null || !p.Active) continue;
                WeighItem w = cfg.Item(p.Id);
                if (w.Refills.Count == 0) continue;
                decimal unit = price != null ? price(p) : p.SellPrice;
                List<decimal> sizes = new List<decimal>(w.Refills);
                sizes.Sort();
                foreach (decimal size in sizes)
                {
                    RefillRow r = new RefillRow { Product = p, Size = size, Unit = WeighEntry.ProductUnit(p, cfg.Units), Fill = Money.Round(size * unit) };
                    foreach (Container c in cfg.Containers)
                    {
                        if (Fmt.IsBlank(c.Pid)) continue;
                        Product box = null;
                        foreach (Product x in products) if (x != null && x.Id == c.Pid) { box = x; break; }
                        if (box == null) continue;
                        r.WithContainer.Add(new KeyValuePair<Container, decimal>(c, r.Fill + Money.Round(price != null ? price(box) : box.SellPrice)));
                    }
                    rows.Add(r);
                }
            }
            return rows;
        }
    }
}
