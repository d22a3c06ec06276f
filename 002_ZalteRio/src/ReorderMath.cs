using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The reorder suggestion's arithmetic, off the movement history:
    /// the sell rate of a product is what it sold (sales less voids and returns) divided by the
    /// days of the window it was on the shelf, so days it stood out of stock do not lower it;
    /// an order is due when the position (stock + on order) is below what lasts until the next
    /// order arrives (rate × (lead + cycle)) plus the safety stock (Safety % of the cover);
    /// it then brings the position up to the cover (rate × (lead + cover) + safety), within the
    /// product's minimum and maximum, rounded up to whole packs (or whole pieces).
    /// Products are classed A / B / C by revenue (the first 80 % of it, the next 15 %, the
    /// rest); a budget keeps the A lines first and the lines that run out soonest.
    /// Stock that has not sold for the dead-stock days is listed apart, at cost.
    /// </summary>
    public static class ReorderMath
    {
        /// <summary>One product's history over the window: what sold each day, the stock at the
        /// end of each day (walked back from today's stock; only for products whose stock is
        /// kept), the last day it sold and the first day anything moved.</summary>
        public class Track
        {
            public string ProductId = "";
            public bool Tracked;
            public DateTime Since;
            public DateTime Today;
            /// <summary>Pieces sold per day (net of voids and returns, never below 0).</summary>
            public Dictionary<DateTime, decimal> Sold = new Dictionary<DateTime, decimal>();
            /// <summary>Stock at the end of each day from Since - 1 to Today (tracked products only).</summary>
            public Dictionary<DateTime, decimal> Closing = new Dictionary<DateTime, decimal>();
            public DateTime LastSale = DateTime.MinValue;
            public DateTime FirstMove = DateTime.MinValue;

            public decimal SoldOn(DateTime day)
            {
                decimal v;
                return Sold.TryGetValue(day.Date, out v) ? v : 0m;
            }

            /// <summary>The stock at the end of the day, when it is known.</summary>
            public bool ClosingOn(DateTime day, out decimal stock)
            {
                return Closing.TryGetValue(day.Date, out stock);
            }
        }

        /// <summary>A sell rate: pieces per day, what sold, over how many days on the shelf.</summary>
        public class RateInfo
        {
            public decimal PerDay;
            public decimal Sold;
            public int Days;
        }

        /// <summary>Each product's history from the moves since <paramref name="since"/>: the
        /// tracked products (their stock is kept) get their day-end stock walked back from
        /// <paramref name="now"/>.</summary>
        public static Dictionary<string, Track> History(List<RstMove> moves, Dictionary<string, decimal> now,
            List<string> tracked, DateTime since, DateTime today)
        {
            since = since.Date; today = today.Date;
            Dictionary<string, Track> r = new Dictionary<string, Track>(StringComparer.Ordinal);
            HashSet<string> keep = new HashSet<string>(tracked ?? new List<string>(), StringComparer.Ordinal);
            // Net change per product per day, for the walk back.
            Dictionary<string, Dictionary<DateTime, decimal>> net = new Dictionary<string, Dictionary<DateTime, decimal>>(StringComparer.Ordinal);
            if (moves != null)
                foreach (RstMove m in moves)
                {
                    if (m == null || m.ProductId.Length == 0 || m.Day < since || m.Day > today) continue;
                    Track t = Get(r, m.ProductId, since, today, keep);
                    if (t.FirstMove == DateTime.MinValue || m.Day < t.FirstMove) t.FirstMove = m.Day;
                    decimal sold = SoldBy(m);
                    if (sold != 0m)
                    {
                        decimal was;
                        t.Sold.TryGetValue(m.Day, out was);
                        t.Sold[m.Day] = was + sold;
                    }
                    Dictionary<DateTime, decimal> d;
                    if (!net.TryGetValue(m.ProductId, out d)) { d = new Dictionary<DateTime, decimal>(); net[m.ProductId] = d; }
                    decimal n;
                    d.TryGetValue(m.Day, out n);
                    d[m.Day] = n + m.Delta;
                }
            foreach (string pid in keep) Get(r, pid, since, today, keep);
            foreach (Track t in r.Values)
            {
                // A day whose voids outweigh its sales sold nothing; the last sale is the last day
                // with something sold.
                List<DateTime> days = new List<DateTime>(t.Sold.Keys);
                foreach (DateTime d in days) if (t.Sold[d] < 0m) t.Sold[d] = 0m;
                foreach (KeyValuePair<DateTime, decimal> kv in t.Sold)
                    if (kv.Value > 0m && kv.Key > t.LastSale) t.LastSale = kv.Key;
                if (!t.Tracked) continue;
                decimal stock;
                if (now == null || !now.TryGetValue(t.ProductId, out stock)) stock = 0m;
                Dictionary<DateTime, decimal> moved;
                net.TryGetValue(t.ProductId, out moved);
                // Stock at the end of day d = today's stock less everything that moved after d.
                for (DateTime d = today; d >= since.AddDays(-1); d = d.AddDays(-1))
                {
                    t.Closing[d] = stock;
                    decimal delta;
                    if (moved != null && moved.TryGetValue(d, out delta)) stock -= delta;
                }
            }
            return r;
        }

        static Track Get(Dictionary<string, Track> r, string pid, DateTime since, DateTime today, HashSet<string> keep)
        {
            Track t;
            if (!r.TryGetValue(pid, out t))
            {
                t = new Track { ProductId = pid, Since = since, Today = today, Tracked = keep.Contains(pid) };
                r[pid] = t;
            }
            return t;
        }

        /// <summary>Pieces a move sold: a sale takes stock away; a void or a return brings it back.</summary>
        static decimal SoldBy(RstMove m)
        {
            if (m.Kind == StockLog.Sale || m.Kind == StockLog.Void || m.Kind == StockLog.Return) return -m.Delta;
            return 0m;
        }

        /// <summary>The sell rate over the last <paramref name="window"/> days up to today: the
        /// days the product stood out of stock all day (and sold nothing) are not counted, nor the
        /// days before it first moved when its stock is not kept.</summary>
        public static RateInfo Rate(Track t, DateTime today, int window)
        {
            RateInfo r = new RateInfo();
            if (t == null) return r;
            today = today.Date;
            int w = Math.Max(1, window);
            DateTime from = today.AddDays(-(w - 1));
            if (from < t.Since) from = t.Since;
            if (!t.Tracked && t.FirstMove != DateTime.MinValue && t.FirstMove > from) from = t.FirstMove;
            for (DateTime d = from; d <= today; d = d.AddDays(1))
            {
                decimal sold = t.SoldOn(d);
                r.Sold += sold;
                if (t.Tracked && sold <= 0m)
                {
                    decimal opening, closing;
                    // Empty the whole day: it could not sell, so it says nothing about the rate.
                    if (t.ClosingOn(d.AddDays(-1), out opening) && t.ClosingOn(d, out closing)
                        && opening <= 0m && closing <= 0m) continue;
                }
                r.Days++;
            }
            r.PerDay = r.Days > 0 ? r.Sold / r.Days : 0m;
            return r;
        }

        /// <summary>Pieces still to come per product on the open purchase orders.</summary>
        public static Dictionary<string, decimal> OnOrder(List<PurchaseOrder> orders)
        {
            Dictionary<string, decimal> r = new Dictionary<string, decimal>(StringComparer.Ordinal);
            if (orders == null) return r;
            foreach (PurchaseOrder po in orders)
            {
                if (po == null || !po.IsOpen) continue;
                foreach (PoLine l in po.Lines)
                {
                    if (l == null || Fmt.IsBlank(l.ProductId) || l.Outstanding <= 0m) continue;
                    decimal v;
                    r.TryGetValue(l.ProductId, out v);
                    r[l.ProductId] = v + l.Outstanding;
                }
            }
            return r;
        }

        /// <summary>Each product's usual supplier: the one that delivered it (or was ordered it
        /// from) most often over the last <paramref name="days"/> days, the latest on a tie.</summary>
        public static Dictionary<string, string> UsualSuppliers(List<RstDelivery> deliveries, DateTime today, int days)
        {
            DateTime since = today.Date.AddDays(-Math.Max(1, days));
            Dictionary<string, Dictionary<string, int>> count = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            Dictionary<string, DateTime> latest = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            if (deliveries != null)
                foreach (RstDelivery d in deliveries)
                {
                    if (d == null || d.ProductId.Length == 0 || d.SupplierId.Length == 0 || d.Time < since) continue;
                    Dictionary<string, int> c;
                    if (!count.TryGetValue(d.ProductId, out c)) { c = new Dictionary<string, int>(StringComparer.Ordinal); count[d.ProductId] = c; }
                    int n;
                    c.TryGetValue(d.SupplierId, out n);
                    c[d.SupplierId] = n + 1;
                    string k = d.ProductId + "\n" + d.SupplierId;
                    DateTime t;
                    if (!latest.TryGetValue(k, out t) || d.Time > t) latest[k] = d.Time;
                }
            Dictionary<string, string> r = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, Dictionary<string, int>> kv in count)
            {
                string best = null;
                int bestN = 0;
                DateTime bestT = DateTime.MinValue;
                foreach (KeyValuePair<string, int> s in kv.Value)
                {
                    DateTime t = latest[kv.Key + "\n" + s.Key];
                    if (best == null || s.Value > bestN || (s.Value == bestN && t > bestT)) { best = s.Key; bestN = s.Value; bestT = t; }
                }
                if (best != null) r[kv.Key] = best;
            }
            return r;
        }

        /// <summary>What to order and what is dead, off the input.</summary>
        public static RstPlan Plan(RstInput x)
        {
            RstPlan plan = new RstPlan();
            if (x == null) return plan;
            RstSettings s = x.Settings ?? new RstSettings();
            DateTime today = x.Today.Date;
            Dictionary<string, string> usual = UsualSuppliers(x.Deliveries, today, 365);
            Dictionary<string, char> abc = Abc(x.Revenue);
            Dictionary<string, string> supName = new Dictionary<string, string>(StringComparer.Ordinal);
            if (x.Suppliers != null) foreach (Supplier su in x.Suppliers) if (su != null && !Fmt.IsBlank(su.Id)) supName[su.Id] = su.Name ?? "";
            HashSet<string> masters = new HashSet<string>(StringComparer.Ordinal);
            foreach (Product p in x.Products) if (p != null && p.IsVariant) masters.Add(p.Parent.Trim());

            List<RstLine> lines = new List<RstLine>();
            foreach (Product p in x.Products)
            {
                if (p == null || !p.Active || masters.Contains(p.Id)) continue;
                RstSettings.Item own = s.Product(p.Id), cat = s.Category(p.Category);
                if (own.Skip || cat.Skip) continue;
                decimal min = own.Min >= 0m ? own.Min : cat.Min;
                decimal max = own.Max >= 0m ? own.Max : cat.Max;
                if (!p.Tracked && min < 0m) continue;

                string sup = !Fmt.IsBlank(own.Sup) ? own.Sup : !Fmt.IsBlank(cat.Sup) ? cat.Sup : "";
                string u;
                if (sup.Length == 0 && usual.TryGetValue(p.Id, out u)) sup = u;
                RstSupplier rs = s.Supplier(sup);
                int lead = rs.Lead >= 0 ? rs.Lead : s.Lead;
                int cycle = rs.Cycle >= 0 ? rs.Cycle : s.Cycle;
                int cover = own.Cover >= 0 ? own.Cover : cat.Cover >= 0 ? cat.Cover : rs.Cover >= 0 ? rs.Cover : s.Cover;

                Track t;
                x.History.TryGetValue(p.Id, out t);
                decimal rate = Rate(t, today, s.Window).PerDay;
                decimal onOrder;
                x.OnOrder.TryGetValue(p.Id, out onOrder);
                decimal position = p.Stock + onOrder;
                decimal safety = rate * cover * s.Safety / 100m;
                decimal due = rate * (lead + cycle) + safety;
                decimal target = rate * (lead + cover) + safety;
                if (p.Par > target) target = p.Par;
                if (min >= 0m && target < min) target = min;
                if (max >= 0m && target > max) target = max;

                bool need = (rate > 0m && position < due) || (rate <= 0m && p.Tracked && position < p.Par)
                    || (min >= 0m && position < min);
                decimal qty = need ? target - position : 0m;
                if (max >= 0m && position + qty > max) qty = max - position;
                if (qty <= 0m) continue;

                RstLine l = new RstLine
                {
                    Pid = p.Id, Name = p.Name, Category = p.Category, Unit = p.Unit, Cost = p.Cost,
                    Stock = p.Stock, OnOrder = onOrder, Position = position, Rate = Math.Round(rate, 4),
                    Weighed = p.ByWeight, Need = true, SupplierId = sup,
                    SupplierName = sup.Length > 0 && supName.ContainsKey(sup) ? supName[sup] : "",
                };
                char c;
                l.Abc = abc.TryGetValue(p.Id, out c) ? c : 'C';
                Round(l, qty, p.UnitsPerPack);
                lines.Add(l);
            }

            // A budget keeps the A lines first, then the ones that run out soonest.
            lines.Sort(delegate(RstLine a, RstLine b)
            {
                int c = a.Abc.CompareTo(b.Abc);
                if (c != 0) return c;
                c = DaysLeft(a).CompareTo(DaysLeft(b));
                return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            if (s.Budget > 0)
            {
                decimal budget = Money.FromMinor(s.Budget), spent = 0m;
                List<RstLine> kept = new List<RstLine>();
                foreach (RstLine l in lines)
                {
                    decimal cost = l.Qty * l.Cost;
                    if (spent + cost > budget) continue;
                    spent += cost;
                    kept.Add(l);
                }
                lines = kept;
            }

            Dictionary<string, RstGroup> groups = new Dictionary<string, RstGroup>(StringComparer.Ordinal);
            foreach (RstLine l in lines)
            {
                RstGroup g;
                if (!groups.TryGetValue(l.SupplierId, out g))
                {
                    g = new RstGroup { SupplierId = l.SupplierId, SupplierName = l.SupplierName };
                    groups[l.SupplierId] = g;
                    plan.Groups.Add(g);
                }
                g.Lines.Add(l);
            }
            // Suppliers by name; the lines nobody is known to deliver come last.
            plan.Groups.Sort(delegate(RstGroup a, RstGroup b)
            {
                if ((a.SupplierId.Length == 0) != (b.SupplierId.Length == 0)) return a.SupplierId.Length == 0 ? 1 : -1;
                return string.Compare(a.SupplierName, b.SupplierName, StringComparison.CurrentCultureIgnoreCase);
            });

            plan.Dead = Dead(x, s, today);
            return plan;
        }

        /// <summary>Active products with stock that did not sell for the dead-stock days, and did
        /// not just arrive either; the most valuable first.</summary>
        static List<RstDead> Dead(RstInput x, RstSettings s, DateTime today)
        {
            List<RstDead> dead = new List<RstDead>();
            DateTime since = today.AddDays(-Math.Max(1, s.Dead));
            foreach (Product p in x.Products)
            {
                if (p == null || !p.Active || p.Stock <= 0m || s.Product(p.Id).Skip) continue;
                DateTime last = x.LastSale(p.Id);
                if (last != DateTime.MinValue && last > since) continue;
                Track t;
                decimal then;
                // Stock that came in inside the window (none was there when it began) has not had
                // its chance to sell.
                if (x.History.TryGetValue(p.Id, out t) && t.Tracked && t.ClosingOn(since, out then) && then <= 0m) continue;
                bool fresh = false;
                foreach (Lot lot in x.Lots) if (lot != null && lot.ProductId == p.Id && lot.Open && lot.Time.Date > since) { fresh = true; break; }
                if (fresh) continue;
                dead.Add(new RstDead { Pid = p.Id, Name = p.Name, Stock = p.Stock, Value = Money.Round(p.Stock * p.Cost), LastSale = last });
            }
            dead.Sort(delegate(RstDead a, RstDead b)
            {
                int c = b.Value.CompareTo(a.Value);
                return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return dead;
        }

        static decimal DaysLeft(RstLine l)
        {
            return l.Rate > 0m ? l.Position / l.Rate : decimal.MaxValue;
        }

        /// <summary>The revenue classes: A up to 80 % of the revenue, B to 95 %, C the rest.</summary>
        static Dictionary<string, char> Abc(Dictionary<string, decimal> revenue)
        {
            Dictionary<string, char> r = new Dictionary<string, char>(StringComparer.Ordinal);
            if (revenue == null || revenue.Count == 0) return r;
            List<KeyValuePair<string, decimal>> list = new List<KeyValuePair<string, decimal>>(revenue);
            list.Sort(delegate(KeyValuePair<string, decimal> a, KeyValuePair<string, decimal> b) { return b.Value.CompareTo(a.Value); });
            decimal total = 0m;
            foreach (KeyValuePair<string, decimal> kv in list) if (kv.Value > 0m) total += kv.Value;
            if (total <= 0m) return r;
            decimal run = 0m;
            foreach (KeyValuePair<string, decimal> kv in list)
            {
                if (kv.Value <= 0m) { r[kv.Key] = 'C'; continue; }
                // The class is decided by where the product starts, so the top seller is always A.
                decimal before = run / total;
                run += kv.Value;
                r[kv.Key] = before < 0.80m ? 'A' : before < 0.95m ? 'B' : 'C';
            }
            return r;
        }

        /// <summary>The quantity rounded up to whole packs (when bought by the pack) or whole
        /// pieces (when not weighed).</summary>
        static void Round(RstLine l, decimal qty, decimal unitsPerPack)
        {
            if (qty <= 0m) { l.Qty = 0m; l.Packs = 0; l.Need = false; return; }
            if (unitsPerPack > 0m)
            {
                l.Packs = (int)Math.Ceiling(qty / unitsPerPack);
                l.Qty = l.Packs * unitsPerPack;
            }
            else
            {
                l.Packs = 0;
                l.Qty = l.Weighed ? Math.Round(qty, 3, MidpointRounding.AwayFromZero) : Math.Ceiling(qty);
            }
            l.Need = l.Qty > 0m;
        }

        /// <summary>The quantity typed for a line, rounded the way the plan rounds it.</summary>
        public static void SetQty(RstLine l, decimal qty)
        {
            if (l == null) return;
            decimal upp = 0m;
            if (Host.Data != null && Host.Data.Products != null)
            {
                Product p = ProductRules.FindById(Host.Data.Products, l.Pid);
                if (p != null) upp = p.UnitsPerPack;
            }
            Round(l, qty, upp);
        }

        /// <summary>The purchase-order lines of one supplier's group: every line with something
        /// to order, at the product's cost.</summary>
        public static List<PoLine> PoLines(RstGroup g, List<Product> products)
        {
            List<PoLine> r = new List<PoLine>();
            if (g == null) return r;
            foreach (RstLine l in g.Lines)
            {
                if (l == null || l.Qty <= 0m) continue;
                Product p = ProductRules.FindById(products, l.Pid);
                r.Add(new PoLine
                {
                    ProductId = l.Pid,
                    ProductName = p != null ? p.Name : l.Name,
                    Barcode = p != null ? p.Barcode ?? "" : "",
                    Qty = l.Qty,
                    Packs = l.Packs,
                    UnitsPerPack = p != null && l.Packs > 0 ? p.UnitsPerPack : 0m,
                    UnitCost = p != null ? p.Cost : l.Cost,
                });
            }
            return r;
        }
    }
}
