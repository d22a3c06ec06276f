using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The ingredients reports off the movement log: what each ingredient was used for over a
    /// period (sales, preparations, waste), what came in, and what the stock takes found; and
    /// each recipe product's food cost against its price.
    /// </summary>
    public static class RecipeReports
    {
        /// <summary>The move falls on a day from <paramref name="from"/> to <paramref name="to"/>,
        /// both whole days included, by the till's own clock.</summary>
        public static bool InRange(Movement m, DateTime from, DateTime to)
        {
            if (m == null || m.Stamp == null) return false;
            DateTimeOffset at;
            if (!m.Stamp.TryAt(out at)) return false;
            DateTime day = at.DateTime.Date;
            return day >= from.Date && day <= to.Date;
        }

        /// <summary>
        /// The usage of each product over the moves given. With <paramref name="ingredientsOnly"/>
        /// only the products recipes use (or marked as ingredients) are listed, else every product
        /// that moved. Sales count net of voids and returns; stocktake moves give the variance and
        /// the last count.
        /// </summary>
        public static List<UsageRow> Usage(IEnumerable<Movement> moves, IList<Product> products, bool ingredientsOnly)
        {
            List<UsageRow> rows = new List<UsageRow>();
            if (products == null) return rows;
            HashSet<string> used = new HashSet<string>(StringComparer.Ordinal);
            foreach (Product p in products)
                if (p != null && !string.IsNullOrEmpty(p.Recipe))
                    foreach (RecipeLine l in Recipes.Parse(p.Recipe)) used.Add(l.ProductId);

            Dictionary<string, UsageRow> byId = new Dictionary<string, UsageRow>(StringComparer.Ordinal);
            Dictionary<string, string> lastCount = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Product p in products)
            {
                if (p == null || string.IsNullOrEmpty(p.Id) || byId.ContainsKey(p.Id)) continue;
                if (ingredientsOnly && !p.Ingredient && !used.Contains(p.Id)) continue;
                byId[p.Id] = new UsageRow { Product = p };
            }

            HashSet<string> moved = new HashSet<string>(StringComparer.Ordinal);
            if (moves != null)
                foreach (Movement m in moves)
                {
                    UsageRow r;
                    if (m == null || !byId.TryGetValue(m.ProductId ?? "", out r)) continue;
                    moved.Add(m.ProductId);
                    string kind = (m.Kind ?? "").Trim();
                    switch (kind)
                    {
                        case StockLog.Sale:
                        case StockLog.Void:
                        case StockLog.Return:
                            r.Sold -= m.Delta;
                            break;
                        case PrepBatches.Kind:
                            if (m.Delta < 0m) r.Prepared -= m.Delta;
                            break;
                        case Waste.Kind:
                            r.Waste -= m.Delta;
                            break;
                        case StockLog.Receive:
                            r.Received += m.Delta;
                            break;
                        case StockLog.StockTake:
                            r.HasStockTake = true;
                            r.Variance += m.Delta;
                            string at = m.Stamp != null ? m.Stamp.At ?? "" : "";
                            string was;
                            if (!lastCount.TryGetValue(m.ProductId, out was) || Later(at, was)) { lastCount[m.ProductId] = at; r.Actual = m.After; }
                            break;
                    }
                }

            foreach (UsageRow r in byId.Values)
            {
                Product p = r.Product;
                if (!p.Tracked && !moved.Contains(p.Id)) continue;
                decimal missing = r.HasStockTake && r.Variance < 0m ? -r.Variance : 0m;
                r.UsedValue = Money.Round((r.Sold + r.Prepared + r.Waste + missing) * p.Cost);
                rows.Add(r);
            }
            rows.Sort(delegate(UsageRow a, UsageRow b) { return string.Compare(a.Product.Name, b.Product.Name, StringComparison.CurrentCultureIgnoreCase); });
            return rows;
        }

        static bool Later(string a, string b)
        {
            DateTimeOffset x, y;
            if (!Stamps.TryParseIso(a, out x)) return false;
            if (!Stamps.TryParseIso(b, out y)) return true;
            return x >= y;
        }

        /// <summary>
        /// Every active product made from a recipe with a price: the price without tax (as the
        /// shop's tax settings give it), what its recipe costs, the margin, and the food cost as
        /// a percent of the price; highest food cost first.
        /// </summary>
        public static List<FoodCostRow> FoodCost(IList<Product> products, SettingsStore settings)
        {
            List<FoodCostRow> rows = new List<FoodCostRow>();
            if (products == null) return rows;
            decimal vat = settings != null ? Rates.VatPercent(settings) : 0m;
            bool added = settings == null || Rates.VatAdded(settings);
            foreach (Product p in products)
            {
                if (p == null || !p.Active || !Recipes.HasRecipe(p) || p.SellPrice <= 0m) continue;
                decimal net = added || vat <= 0m ? p.SellPrice : p.SellPrice * 100m / (100m + vat);
                decimal cost = Recipes.CostOf(products, p);
                if (p.PreparedAhead && p.Cost > 0m) cost = p.Cost;
                FoodCostRow r = new FoodCostRow { Product = p, Price = Money.Round(net), Cost = Money.Round(cost) };
                r.Margin = r.Price - r.Cost;
                r.Percent = net > 0m ? Math.Round(cost * 100m / net, 1, MidpointRounding.AwayFromZero) : 0m;
                rows.Add(r);
            }
            rows.Sort(delegate(FoodCostRow a, FoodCostRow b)
            {
                int c = b.Percent.CompareTo(a.Percent);
                return c != 0 ? c : string.Compare(a.Product.Name, b.Product.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return rows;
        }
    }
}
