using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The expiry control: the near-expiry board (what each open batch is likely to leave over at the
    /// usual sell rate), the markdown schedule and keeping its markdown promotions in line, shelf labels,
    /// writing off and returning batches, the expired-stock rule at the till, and the waste report.</summary>
    public static class ExpiryMath
    {
        /// <summary>The markdown promotions' own id prefix; their Tag is "lot:" + the batch id.</summary>
        public const string IdPrefix = "xp-";
        public const string TagPrefix = "lot:";
        /// <summary>Stock-move references of the two ways a batch leaves.</summary>
        public const string OffRef = "xp-off";
        public const string ReturnPrefix = "xp-ret:";

        /// <summary>What <see cref="Sync"/> did: the markdowns in force (to put) and the ids to delete.</summary>
        public class SyncResult
        {
            public List<Promotion> Put = new List<Promotion>();
            public List<string> Delete = new List<string>();
            /// <summary>Something was added, changed or ended.</summary>
            public bool Any;
        }

        /// <summary>A promotion the expiry control made (and may change or end).</summary>
        public static bool IsMarkdown(Promotion p)
        {
            return p != null && p.Id != null && p.Id.StartsWith(IdPrefix, StringComparison.Ordinal)
                && p.Tag != null && p.Tag.StartsWith(TagPrefix, StringComparison.Ordinal);
        }

        static string LotOf(Promotion p)
        {
            return p.Tag.Substring(TagPrefix.Length);
        }

        /// <summary>The price with the markdown off, in money steps.</summary>
        public static decimal Marked(decimal price, decimal pct)
        {
            if (pct <= 0m) return price;
            return Money.Round(price * (100m - Math.Min(100m, pct)) / 100m);
        }

        /// <summary>The markdown the schedule asks for with that many days left: the percent of the smallest
        /// window the days fall in (the last percent repeats for more windows); 0 beyond the largest window.</summary>
        public static decimal DueFor(int daysLeft, RstSettings s)
        {
            if (daysLeft < 0 || s == null || s.Markdowns.Count == 0 || s.Windows.Count == 0) return 0m;
            List<int> w = new List<int>(s.Windows);
            w.Sort((a, b) => b.CompareTo(a));
            decimal pct = 0m;
            for (int i = 0; i < w.Count; i++)
                if (daysLeft <= w[i]) pct = s.Markdowns[Math.Min(i, s.Markdowns.Count - 1)];
            return pct;
        }

        /// <summary>The board: every open batch with an expiry date - with <paramref name="all"/> false only those
        /// within the watch days or with a markdown in force - soonest first.</summary>
        public static List<XpRow> Board(IEnumerable<Lot> lots, IEnumerable<Product> products, IDictionary<string, decimal> rates,
                                        IEnumerable<Promotion> markdowns, RstSettings s, DateTime today, bool all)
        {
            s = s ?? new RstSettings();
            Dictionary<string, Product> byId = new Dictionary<string, Product>(StringComparer.Ordinal);
            if (products != null) foreach (Product p in products) if (p != null && !byId.ContainsKey(p.Id)) byId[p.Id] = p;
            Dictionary<string, decimal> onLot = new Dictionary<string, decimal>(StringComparer.Ordinal);
            if (markdowns != null)
                foreach (Promotion m in markdowns)
                    if (IsMarkdown(m) && m.Enabled && (m.End == DateTime.MinValue || m.End.Date >= today.Date)) onLot[LotOf(m)] = m.Value;

            // Open batches per product, oldest first: a product's older batches sell before this one.
            List<Lot> open = new List<Lot>();
            if (lots != null) foreach (Lot l in lots) if (l != null && l.Open) open.Add(l);
            open.Sort(Lots.FifoCompare);
            Dictionary<string, decimal> ahead = new Dictionary<string, decimal>(StringComparer.Ordinal);

            List<XpRow> rows = new List<XpRow>();
            foreach (Lot l in open)
            {
                decimal before;
                ahead.TryGetValue(l.ProductId, out before);
                // An expired batch is not sold any more, so it does not stand before the younger ones.
                if (!l.Expired(today)) ahead[l.ProductId] = before + l.Qty;
                if (!l.HasExpiry) continue;
                Product p;
                if (!byId.TryGetValue(l.ProductId, out p)) continue;
                XpRow r = new XpRow();
                r.LotId = l.Id;
                r.Pid = p.Id;
                r.Name = p.Name;
                r.Ref = l.Ref;
                r.SupplierId = l.SupplierId;
                r.SupplierName = l.SupplierName;
                r.Unit = p.Unit;
                r.Barcode = p.Barcode;
                r.Expiry = l.Expiry.Date;
                r.DaysLeft = (int)(l.Expiry.Date - today.Date).TotalDays;
                r.Expired = l.Expired(today);
                r.Qty = l.Qty;
                r.Price = p.SellPrice;
                decimal cost = l.UnitCost > 0m ? l.UnitCost : p.Cost;
                r.Value = Money.Round(l.Qty * cost);
                decimal rate;
                if (rates == null || !rates.TryGetValue(p.Id, out rate) || rate < 0m) rate = 0m;
                r.Rate = rate;
                decimal sells = r.Expired ? 0m : Math.Max(0m, rate * Math.Max(0, r.DaysLeft) - before);
                r.LeftOver = Math.Max(0m, l.Qty - sells);
                r.LeftValue = Money.Round(r.LeftOver * cost);
                decimal on;
                r.OnPct = onLot.TryGetValue(l.Id, out on) ? on : 0m;
                r.DuePct = r.Expired || (s.LeftOnly && r.LeftOver <= 0m) ? 0m : DueFor(r.DaysLeft, s);
                if (!all && r.DaysLeft > s.Watch && r.OnPct <= 0m) continue;
                rows.Add(r);
            }
            rows.Sort(delegate(XpRow a, XpRow b)
            {
                int c = a.Expiry.CompareTo(b.Expiry);
                return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return rows;
        }

        /// <summary>The markdowns the board asks for: every batch not expired with a markdown due.</summary>
        public static List<XpMarkdown> Wanted(IEnumerable<XpRow> board)
        {
            List<XpMarkdown> list = new List<XpMarkdown>();
            if (board == null) return list;
            foreach (XpRow r in board)
            {
                if (r == null || r.Expired || r.DuePct <= 0m) continue;
                list.Add(new XpMarkdown { LotId = r.LotId, Pid = r.Pid, Name = r.Name, Pct = r.DuePct, Price = r.Price, Until = r.Expiry });
            }
            return list;
        }

        /// <summary>Brings the markdown promotions in line with <paramref name="apply"/> (null: end them all): one
        /// percent promotion per batch, on its product, for that batch only, until it expires; a markdown whose
        /// batch is gone or has expired ends.</summary>
        public static SyncResult Sync(IEnumerable<Promotion> existing, IEnumerable<XpMarkdown> apply, ICollection<string> openLots,
                                      DateTime today, Func<decimal, string> name)
        {
            SyncResult r = new SyncResult();
            Dictionary<string, Promotion> have = new Dictionary<string, Promotion>(StringComparer.Ordinal);
            if (existing != null)
                foreach (Promotion p in existing) if (IsMarkdown(p)) have[LotOf(p)] = p;
            Dictionary<string, XpMarkdown> want = new Dictionary<string, XpMarkdown>(StringComparer.Ordinal);
            if (apply != null)
                foreach (XpMarkdown m in apply)
                {
                    if (m == null || m.Pct <= 0m || Fmt.IsBlank(m.LotId)) continue;
                    if (openLots != null && !openLots.Contains(m.LotId)) continue;
                    if (m.Until != DateTime.MinValue && m.Until.Date < today.Date) continue;
                    want[m.LotId] = m;
                }
            foreach (KeyValuePair<string, Promotion> kv in have)
                if (!want.ContainsKey(kv.Key)) { r.Delete.Add(kv.Value.Id); r.Any = true; }
            foreach (KeyValuePair<string, XpMarkdown> kv in want)
            {
                XpMarkdown m = kv.Value;
                Promotion old;
                have.TryGetValue(kv.Key, out old);
                Promotion p = old != null ? old.Copy() : new Promotion();
                p.Id = IdPrefix + m.LotId;
                p.Tag = TagPrefix + m.LotId;
                p.Kind = "percent";
                p.Scope = "products";
                p.Products = new List<string> { m.Pid };
                p.Categories = new List<string>();
                p.Value = m.Pct;
                p.Enabled = true;
                p.Who = "all";
                p.Start = old != null && old.Start != DateTime.MinValue ? old.Start : today.Date;
                p.End = m.Until == DateTime.MinValue ? DateTime.MinValue : m.Until.Date;
                p.Name = name != null ? name(m.Pct) : m.Pct.ToString("0.##", CultureInfo.InvariantCulture) + "%";
                if (old == null || old.Value != p.Value || old.End != p.End || !old.Enabled || old.Name != p.Name
                    || old.Products.Count != 1 || old.Products[0] != m.Pid) r.Any = true;
                r.Put.Add(p);
            }
            return r;
        }

        /// <summary>Shelf labels for the rows with a markdown (in force, else due); with <paramref name="all"/> every
        /// row gets one at its price. One label per unit (one for a weighed product).</summary>
        public static List<XpLabel> Labels(IEnumerable<XpRow> rows, bool all)
        {
            List<XpLabel> list = new List<XpLabel>();
            if (rows == null) return list;
            foreach (XpRow r in rows)
            {
                if (r == null || r.Expired || r.Qty <= 0m) continue;
                decimal pct = r.OnPct > 0m ? r.OnPct : r.DuePct;
                if (pct <= 0m && !all) continue;
                int count = r.Qty == Math.Floor(r.Qty) ? (int)Math.Min(500m, r.Qty) : 1;
                list.Add(new XpLabel { Name = r.Name, Barcode = r.Barcode, Count = Math.Max(1, count), New = Marked(r.Price, pct),
                                       Old = r.Price, Pct = pct, Expiry = r.Expiry });
            }
            return list;
        }

        /// <summary>The expired batches on the board.</summary>
        public static List<XpRow> ExpiredRows(IEnumerable<XpRow> board)
        {
            List<XpRow> list = new List<XpRow>();
            if (board != null) foreach (XpRow r in board) if (r != null && r.Expired && r.Qty > 0m) list.Add(r);
            return list;
        }

        /// <summary>Per supplier, the batches it takes back now: its own batches within the days before expiry it
        /// accepts (expired ones included); a supplier without a return window takes none.</summary>
        public static Dictionary<string, List<XpRow>> ReturnSheets(IEnumerable<XpRow> board, RstSettings s)
        {
            Dictionary<string, List<XpRow>> sheets = new Dictionary<string, List<XpRow>>(StringComparer.Ordinal);
            if (board == null || s == null) return sheets;
            foreach (XpRow r in board)
            {
                if (r == null || r.Qty <= 0m || Fmt.IsBlank(r.SupplierId)) continue;
                RstSupplier sup = s.Supplier(r.SupplierId);
                if (sup.Ret < 0 || r.DaysLeft > sup.Ret) continue;
                List<XpRow> list;
                if (!sheets.TryGetValue(r.SupplierId, out list)) { list = new List<XpRow>(); sheets[r.SupplierId] = list; }
                list.Add(r);
            }
            return sheets;
        }

        /// <summary>The stock-move reference of a write-off.</summary>
        public static string WriteOffRef(string note)
        {
            return Fmt.IsBlank(note) ? OffRef : OffRef + " " + note.Trim();
        }

        /// <summary>The stock-move reference of a return to a supplier: "xp-ret:supplier:credit|replace".</summary>
        public static string ReturnRef(string supplierId, string mode, string note)
        {
            string r = ReturnPrefix + (supplierId ?? "").Replace(":", "_") + ":" + (mode == "replace" ? "replace" : "credit");
            return Fmt.IsBlank(note) ? r : r + " " + note.Trim();
        }

        /// <summary>Takes up to <paramref name="qty"/> of the batch out of stock as waste (the batch and the product
        /// both go down, the move names the reference); returns what left, at cost.</summary>
        public static decimal Post(Product p, Lot lot, decimal qty, string reference, string who)
        {
            if (p == null || qty <= 0m) return 0m;
            decimal take = lot != null ? Math.Min(qty, Math.Max(0m, lot.Qty)) : qty;
            if (take <= 0m) return 0m;
            decimal cost = lot != null && lot.UnitCost > 0m ? lot.UnitCost : p.Cost;
            decimal was = lot != null ? lot.Qty : 0m;
            lock (StockLog.Lock)
            {
                StockLog.Batch batch = new StockLog.Batch();
                batch.Move(p, -take, "waste", reference ?? "", who ?? "", lot != null ? lot.Id : "");
                batch.Commit();
            }
            // Where the move was not told to the batches (no stock log on this till), the batch is taken down here.
            if (lot != null && lot.Qty > was - take)
            {
                lot.Qty = Math.Max(0m, was - take);
                Store.SaveLots();
            }
            return Money.Round(take * cost);
        }

        /// <summary>What the sale does with expired stock: "" when nothing in it is held back (the switch is off,
        /// nothing expired, or the rule only warns), else "block" or "approve".</summary>
        public static string ExpiredVerdict(bool on, string sell, Sale s)
        {
            if (!on || s == null || sell == "warn") return "";
            if (ExpiredNames(s).Count == 0) return "";
            return sell == "approve" ? "approve" : "block";
        }

        /// <summary>The names of the sale's lines that take expired stock (the batch named, else the oldest batches,
        /// else the product's own expiry date).</summary>
        public static List<string> ExpiredNames(Sale s)
        {
            List<string> names = new List<string>();
            if (s == null) return names;
            foreach (SaleLine l in s.Lines)
            {
                if (l == null || l.Qty <= 0m || Fmt.IsBlank(l.ProductId)) continue;
                Product p = Store.FindById(l.ProductId);
                if (p == null) continue;
                bool expired = Store.LotsOn && Lots.Of(Store.Lots, p.Id, true).Count > 0
                    ? LotBook.SellsExpired(p, l.Qty, l.Lot)
                    : p.Expired;
                if (expired && !names.Contains(p.Name)) names.Add(p.Name);
            }
            return names;
        }

        /// <summary>One waste move as a report line (null for a move that is not waste): its cost, and whether it
        /// went back to a supplier (the supplier named in the reference) or was written off.</summary>
        public static XpWasteLine WasteLine(string pid, DateTime on, decimal delta, string kind, string reference,
                                            IEnumerable<Product> products, Func<string, string> supplierOf, Func<string, string> supplierName)
        {
            if (kind != "waste" || delta == 0m) return null;
            Product p = null;
            if (products != null) foreach (Product x in products) if (x != null && x.Id == pid) { p = x; break; }
            XpWasteLine l = new XpWasteLine();
            l.Pid = pid ?? "";
            l.Name = p != null ? p.Name : (pid ?? "");
            l.Day = on.Date;
            l.Qty = -delta;
            l.Value = Money.Round(-delta * (p != null ? p.Cost : 0m));
            l.Ref = reference ?? "";
            l.Returned = l.Ref.StartsWith(ReturnPrefix, StringComparison.Ordinal);
            if (l.Returned)
            {
                string rest = l.Ref.Substring(ReturnPrefix.Length);
                int colon = rest.IndexOf(':');
                l.SupplierId = colon >= 0 ? rest.Substring(0, colon) : rest;
            }
            else if (supplierOf != null) l.SupplierId = supplierOf(l.Pid) ?? "";
            l.SupplierName = l.SupplierId.Length > 0 && supplierName != null ? supplierName(l.SupplierId) ?? "" : "";
            return l;
        }

        /// <summary>The waste report over the lines: totals written off and returned, and per month ("yyyy-MM", oldest first).</summary>
        public static XpWaste Report(IEnumerable<XpWasteLine> lines)
        {
            XpWaste w = new XpWaste();
            SortedDictionary<string, XpWasteSum> months = new SortedDictionary<string, XpWasteSum>(StringComparer.Ordinal);
            if (lines != null)
                foreach (XpWasteLine l in lines)
                {
                    if (l == null) continue;
                    w.Lines.Add(l);
                    string key = l.Day.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                    XpWasteSum m;
                    if (!months.TryGetValue(key, out m)) { m = new XpWasteSum { Key = key }; months[key] = m; }
                    if (l.Returned) { w.Returned += l.Value; m.Returned += l.Value; }
                    else { w.WrittenOff += l.Value; m.WrittenOff += l.Value; }
                }
            w.ByMonth.AddRange(months.Values);
            w.Lines.Sort((a, b) => a.Day.CompareTo(b.Day));
            return w;
        }
    }
}
