using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>How a return is priced against its sale: the returned items at their sold
    /// price with their own discount share, the receipt discount's share, the service charge
    /// and added VAT on what comes back (never more of those than the sale had left), and the
    /// refund that makes.</summary>
    public static class Returns
    {
        static decimal R2(decimal v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }

        /// <summary>What a return pays back in money (positive): its total less the part given
        /// back as points.</summary>
        public static decimal Refund(Sale r)
        {
            if (r == null) return 0m;
            return -r.Due;
        }

        /// <summary>The return's share of the receipt discount, by product, shared by what
        /// each line came to; the shares of successive returns add up to the whole.</summary>
        public static void ShareDiscounts(Sale original, Sale r, Dictionary<string, decimal> soFar)
        {
            if (original == null || r == null) return;
            if (original.Discount == 0m) { r.Discount = 0m; return; }
            Dictionary<string, decimal> before = soFar ?? new Dictionary<string, decimal>();
            decimal[] nets = original.LineNets();
            Dictionary<string, decimal> share = new Dictionary<string, decimal>(StringComparer.Ordinal);
            Dictionary<string, decimal> qty = new Dictionary<string, decimal>(StringComparer.Ordinal);
            for (int i = 0; i < original.Lines.Count; i++)
            {
                SaleLine l = original.Lines[i];
                if (l.Qty <= 0m) continue;
                decimal d; share.TryGetValue(l.ProductId ?? "", out d);
                share[l.ProductId ?? ""] = d + (l.Total - nets[i]);
                decimal q; qty.TryGetValue(l.ProductId ?? "", out q);
                qty[l.ProductId ?? ""] = q + l.Qty;
            }
            Dictionary<string, decimal> thisTime = new Dictionary<string, decimal>(StringComparer.Ordinal);
            decimal total = 0m;
            foreach (SaleLine rl in r.Lines)
            {
                string pid = rl.ProductId ?? "";
                decimal d, q, done, now;
                if (!share.TryGetValue(pid, out d) || !qty.TryGetValue(pid, out q) || q <= 0m) continue;
                before.TryGetValue(pid, out done);
                thisTime.TryGetValue(pid, out now);
                decimal back = Math.Abs(rl.Qty);
                decimal from = Math.Min(q, done + now), to = Math.Min(q, done + now + back);
                total += R2(d * to / q) - R2(d * from / q);
                thisTime[pid] = now + back;
            }
            r.Discount = -total;
        }

        /// <summary>The service charge and added VAT of a return follow from its rates; when
        /// they would give back more than the sale has left of them (what earlier returns
        /// already gave back is in <paramref name="refundedSoFar"/>), the service charge is cut
        /// down to what is left.</summary>
        public static void ShareCharges(Sale original, Sale r, Dictionary<string, decimal> soFar, decimal? refundedSoFar)
        {
            if (original == null || r == null) return;
            r.ServicePercent = original.ServicePercent;
            r.VatPercent = original.VatPercent;
            r.VatAdded = original.VatAdded;
            if (!refundedSoFar.HasValue) return;
            decimal had = original.Service + (original.VatAdded ? original.Vat : 0m);
            decimal left = Math.Max(0m, had - refundedSoFar.Value);
            decimal now = -(r.Service + (r.VatAdded ? r.Vat : 0m));
            if (now <= left + 0.001m) return;
            decimal over = now - left;
            decimal service = -r.Service;
            if (service <= 0m || r.Net == 0m) return;
            decimal want = Math.Max(0m, service - over);
            // The rate is set so that the return's own service works out to what is left.
            r.ServicePercent = want <= 0m ? 0m : want * 100m / -r.Net;
        }

        /// <summary>A return record built from the lines and quantities to return, priced
        /// against the sale as <see cref="Store.ReturnSale"/> prices one (used where the
        /// return is queued rather than written here).</summary>
        public static Sale Build(Sale original, List<ReturnLine> lines, string tender, string cashier)
        {
            Sale r = new Sale();
            r.Kind = "RETURN";
            r.Time = Host.Clock.Now;
            r.RefNo = original.ReceiptNo;
            r.Tender = tender ?? "CASH";
            r.VatPercent = original.VatPercent;
            r.VatAdded = original.VatAdded;
            r.ServicePercent = original.ServicePercent;
            r.CustomerId = original.CustomerId ?? "";
            r.CustomerName = original.CustomerName ?? "";
            r.Cashier = cashier ?? "";
            Dictionary<SaleLine, decimal> used = new Dictionary<SaleLine, decimal>();
            foreach (ReturnLine want in lines ?? new List<ReturnLine>())
            {
                decimal left = Math.Abs(want.Qty);
                foreach (SaleLine l in original.Lines)
                {
                    if (left <= 0m) break;
                    if (l.ProductId != want.ProductId || l.Qty <= 0m) continue;
                    decimal u; used.TryGetValue(l, out u);
                    decimal free = l.Qty - u;
                    if (free <= 0m) continue;
                    decimal q = Math.Min(free, left);
                    used[l] = u + q;
                    left -= q;
                    SaleLine n = new SaleLine();
                    n.ProductId = l.ProductId;
                    n.Name = l.Name;
                    n.Category = l.Category;
                    n.Price = l.Price;
                    n.Cost = l.Cost;
                    n.Qty = -q;
                    n.Discount = -(l.Qty > 0m ? Money.Round(l.Discount * q / l.Qty) : 0m);
                    n.Modifiers = l.Modifiers;
                    n.Unit = l.Unit;
                    n.Lot = l.Lot ?? "";
                    r.Lines.Add(n);
                }
            }
            ShareDiscounts(original, r, null);
            Promotions.ShareOnReturn(original, r, null);
            ShareCharges(original, r, null, null);
            r.Paid = r.Total;
            if (r.Tender == "SPLIT")
            {
                r.PaidCash = r.Total;
                r.Tender = "CASH";
            }
            return r;
        }
    }
}
