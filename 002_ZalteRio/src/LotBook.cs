using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>Keeps the lots in step with the stock: a delivery opens a lot, a sale takes
    /// from the lot its line names (else oldest first), a void or return puts back into the
    /// lot it names, a count sets a lot. Only the main till writes lots.</summary>
    public static class LotBook
    {
        /// <summary>The day lots are judged against (expired, expiring).</summary>
        public static DateTime Today { get { return Host.Clock.Today; } }

        /// <summary>Whether this delivery is the product's first lot, so lot tracking starts
        /// for it with this receipt.</summary>
        public static bool TurnsTrackingOn(Product p)
        {
            if (p == null || !Store.LotsOn) return false;
            return Lots.Of(Store.Lots, p.Id, false).Count == 0;
        }

        /// <summary>A delivery received into a new lot; the move is written and the product's
        /// expiry follows its oldest open lot.</summary>
        public static Lot Receive(Product p, decimal qty, decimal unitCost, DateTime expiry, Supplier sup, string lotRef,
                                  string poId, DateTime time, Stamp stamp, string who)
        {
            if (p == null || qty <= 0m) return null;
            Lot l = new Lot();
            l.Id = Ids.New();
            l.ProductId = p.Id;
            l.Ref = (lotRef ?? "").Trim();
            l.Received = qty;
            l.Qty = qty;
            l.UnitCost = unitCost < 0m ? 0m : unitCost;
            l.Expiry = expiry > DateTime.MinValue ? expiry.Date : DateTime.MinValue;
            l.Time = time;
            l.SupplierId = sup != null ? (sup.Id ?? "") : "";
            l.SupplierName = sup != null ? (sup.Name ?? "") : "";
            l.PoId = poId ?? "";
            l.Cashier = who ?? "";
            if (stamp != null) l.Stamp = stamp;
            Store.Lots.Add(l);
            Note(stamp, l, p, qty, "receive", "receiving" + (stamp != null && stamp.IsSet ? "#" + stamp.Seq.ToString(CultureInfo.InvariantCulture) : ""), who);
            FollowExpiry(p);
            Store.SaveLots();
            return l;
        }

        /// <summary>Names a lot on every line of a sale that has none yet: the oldest open lot
        /// of a product with lots; a line bigger than that lot is split over the next lots.
        /// Lines already carrying a lot are left as they are, so calling it twice changes
        /// nothing.</summary>
        public static void Assign(Sale s)
        {
            if (s == null || s.Kind != "SALE" || !Store.LotsOn) return;
            List<SaleLine> result = new List<SaleLine>();
            Dictionary<string, decimal> used = new Dictionary<string, decimal>(StringComparer.Ordinal);
            // Lines that already name a lot take from it first.
            foreach (SaleLine l in s.Lines)
                if (!string.IsNullOrEmpty(l.Lot) && l.Qty > 0m)
                {
                    decimal u; used.TryGetValue(l.Lot, out u);
                    used[l.Lot] = u + l.Qty;
                }
            foreach (SaleLine l in s.Lines)
            {
                if (!string.IsNullOrEmpty(l.Lot) || l.Qty <= 0m || string.IsNullOrEmpty(l.ProductId))
                {
                    result.Add(l);
                    continue;
                }
                List<Lot> open = Lots.Of(Store.Lots, l.ProductId, true);
                if (open.Count == 0) { result.Add(l); continue; }
                decimal left = l.Qty;
                List<KeyValuePair<Lot, decimal>> takes = new List<KeyValuePair<Lot, decimal>>();
                foreach (Lot lot in open)
                {
                    decimal u; used.TryGetValue(lot.Id, out u);
                    decimal free = lot.Qty - u;
                    if (free <= 0m) continue;
                    decimal take = Math.Min(free, left);
                    takes.Add(new KeyValuePair<Lot, decimal>(lot, take));
                    used[lot.Id] = u + take;
                    left -= take;
                    if (left <= 0m) break;
                }
                // What the lots cannot cover stays on the last lot taken (or the oldest one).
                if (takes.Count == 0) takes.Add(new KeyValuePair<Lot, decimal>(open[0], left));
                else if (left > 0m) takes[takes.Count - 1] = new KeyValuePair<Lot, decimal>(takes[takes.Count - 1].Key, takes[takes.Count - 1].Value + left);
                if (takes.Count == 1 || l.Label > 0m || l.ProductId.Length == 0)
                {
                    l.Lot = takes[0].Key.Id;
                    result.Add(l);
                    continue;
                }
                decimal discLeft = l.Discount, promoLeft = l.PromoOff;
                for (int i = 0; i < takes.Count; i++)
                {
                    SaleLine part = Copy(l);
                    part.Qty = takes[i].Value;
                    part.Lot = takes[i].Key.Id;
                    if (i == takes.Count - 1)
                    {
                        part.Discount = discLeft;
                        part.PromoOff = promoLeft;
                    }
                    else
                    {
                        part.Discount = Money.Round(l.Discount * part.Qty / l.Qty);
                        part.PromoOff = Money.Round(l.PromoOff * part.Qty / l.Qty);
                        discLeft -= part.Discount;
                        promoLeft -= part.PromoOff;
                    }
                    result.Add(part);
                }
            }
            s.Lines = result;
        }

        static SaleLine Copy(SaleLine l)
        {
            SaleLine c = new SaleLine();
            c.ProductId = l.ProductId; c.Name = l.Name; c.Category = l.Category; c.Qty = l.Qty; c.Price = l.Price;
            c.Cost = l.Cost; c.Discount = l.Discount; c.PromoOff = l.PromoOff; c.Unit = l.Unit; c.Modifiers = l.Modifiers;
            c.Cook = l.Cook; c.Label = l.Label; c.Lot = l.Lot; c.Promo = l.Promo;
            return c;
        }

        /// <summary>Whether selling the quantity takes units from a lot already expired: the
        /// lot named, or the oldest lots that would cover it.</summary>
        public static bool SellsExpired(Product p, decimal qty, string lot)
        {
            if (p == null || !Store.LotsOn) return false;
            DateTime today = Today;
            if (!string.IsNullOrEmpty(lot))
            {
                Lot l = Lots.Find(Store.Lots, lot);
                return l != null && l.Expired(today);
            }
            decimal left = qty <= 0m ? 1m : qty;
            foreach (Lot l in Lots.Of(Store.Lots, p.Id, true))
            {
                if (l.Expired(today)) return true;
                left -= l.Qty;
                if (left <= 0m) break;
            }
            return false;
        }

        /// <summary>A lot counted: its quantity becomes what was counted, the product's stock
        /// moves by the same difference; returns that difference.</summary>
        public static decimal Count(Product p, Lot lot, decimal counted, string reference, string user, Stamp stamp)
        {
            if (p == null || lot == null || counted < 0m) return 0m;
            decimal delta = counted - lot.Qty;
            if (delta == 0m) return 0m;
            lot.Qty = counted;
            Note(stamp, lot, p, delta, "count", reference, user);
            Store.SaveLots();
            // The product's own stock follows; the lot is already right, so the move names no lot.
            Store.MoveStock(p, delta, "count", reference, user);
            FollowExpiry(p);
            return delta;
        }

        /// <summary>Told of every stock move written while lots are on. A move that names its
        /// lot changes that lot; a sale or other take without a lot leaves the unlotted stock
        /// first and then takes from the oldest lots so the lots never hold more than the
        /// product has; stock coming in without a lot stays unlotted (a delivery's lot is
        /// opened by <see cref="Receive"/>).</summary>
        public static void OnMove(Product p, decimal delta, string kind, string reference, string user, string lot, Stamp stamp)
        {
            if (p == null || delta == 0m || !Store.LotsOn) return;
            bool changed = false;
            if (!string.IsNullOrEmpty(lot))
            {
                Lot l = Lots.Find(Store.Lots, lot);
                if (l != null)
                {
                    decimal d = delta > 0m ? delta : -Math.Min(-delta, Math.Max(0m, l.Qty));
                    if (d != 0m)
                    {
                        l.Qty += d;
                        Note(stamp, l, p, d, kind, reference, user);
                        changed = true;
                    }
                }
            }
            if (delta < 0m)
            {
                // The lots may not hold more than the product's stock.
                decimal inLots = 0m;
                List<Lot> open = Lots.Of(Store.Lots, p.Id, true);
                foreach (Lot l in open) inLots += l.Qty;
                decimal excess = inLots - Math.Max(0m, p.Stock);
                foreach (Lot l in open)
                {
                    if (excess <= 0m) break;
                    decimal take = Math.Min(l.Qty, excess);
                    l.Qty -= take;
                    excess -= take;
                    Note(stamp, l, p, -take, kind, reference, user);
                    changed = true;
                }
            }
            if (changed)
            {
                FollowExpiry(p);
                Store.SaveLots();
            }
        }

        static void Note(Stamp stamp, Lot l, Product p, decimal delta, string kind, string reference, string user)
        {
            LotMove m = new LotMove();
            m.Stamp = stamp ?? Events.Take();
            m.LotId = l.Id;
            m.ProductId = p.Id;
            m.Delta = delta;
            m.After = l.Qty;
            m.Kind = kind ?? "";
            m.Ref = reference ?? "";
            m.User = user ?? "";
            Store.AppendLotMove(m);
        }

        /// <summary>The product's expiry date is its oldest open lot's (left as it is when no
        /// open lot has one).</summary>
        static void FollowExpiry(Product p)
        {
            foreach (Lot l in Lots.Of(Store.Lots, p.Id, true))
            {
                if (!l.HasExpiry) continue;
                p.Expiry = l.Expiry;
                return;
            }
        }
    }
}
