using System;

namespace ZalteRio
{
    /// <summary>What one sale record adds to the day's delivery roll-up: one order more (a void: one less),
    /// its amount, fee, the app's commission and what the app collected. Money in minor units, signed
    /// like the record (a void or return takes away). A sale without order details adds nothing.</summary>
    public class RollupDelta
    {
        public string Type = "";
        public string Channel = "";
        public int Orders;
        public long Sales;
        public long Fees;
        public long Commission;
        public long Collected;

        public static RollupDelta Of(Sale s)
        {
            RollupDelta d = new RollupDelta();
            if (s == null || s.Order == null) return d;
            bool sale = s.Kind == "SALE", isVoid = s.Kind == "VOID", ret = s.Kind == "RETURN";
            if (!sale && !isVoid && !ret) return d;
            OrderInfo o = s.Order;
            d.Type = o.Type ?? "";
            d.Channel = o.Channel ?? "";
            decimal total = s.Total;
            if (isVoid) total = -Math.Abs(total);
            d.Orders = sale ? 1 : isVoid ? -1 : 0;
            d.Sales = Money.ToMinor(total);
            decimal fee = Math.Abs(o.Fee);
            d.Fees = sale ? Money.ToMinor(fee) : isVoid ? -Money.ToMinor(fee) : 0;
            d.Commission = Money.ToMinor(total * o.Commission / 100m);
            d.Collected = o.AppCollects ? d.Sales : 0;
            return d;
        }
    }
}
