/*
 * Builds a VOID sale from an original in one pass: header fields are copied, money and point
 * fields are negated, and each line is rebuilt with its quantity and discount negated. The
 * promotion and payment parts are then handed to their own helpers.
 */
using System;

namespace ZalteRio
{
    /// <summary>The VOID row of a sale: the original's number, every amount and quantity with
    /// its sign flipped, so the two net to zero in every total.</summary>
    public static class Voids
    {
        public static Sale NegativeCopy(Sale original, string cashier, DateTime time)
        {
            Sale v = new Sale();
            v.ReceiptNo = original.ReceiptNo;
            v.Number = original.Number ?? "";
            // A numbered receipt needs no provisional mark, so the original's Provisional carries
            // over only when ReceiptNo is 0 or less.
            v.Provisional = original.ReceiptNo > 0 ? "" : (original.Provisional ?? "");
            v.Time = time;
            v.Kind = "VOID";
            v.Paid = -original.Paid;
            v.Tender = original.Tender;
            v.Discount = -original.Discount;
            v.PaidCash = -original.PaidCash;
            v.PaidCard = -original.PaidCard;
            v.VatPercent = original.VatPercent;
            v.VatAdded = original.VatAdded;
            v.ServicePercent = original.ServicePercent;
            v.CustomerId = original.CustomerId;
            v.CustomerName = original.CustomerName;
            v.Table = original.Table;
            v.Till = original.Till;
            v.PointsRedeemed = -original.PointsRedeemed;
            v.PointsPaid = -original.PointsPaid;
            v.PointsEarned = -original.PointsEarned;
            // The void is credited to the cashier who voids the sale, not the original's cashier;
            // a null cashier becomes empty.
            v.Cashier = cashier ?? "";
            foreach (SaleLine l in original.Lines)
            {
                SaleLine r = new SaleLine();
                r.ProductId = l.ProductId;
                r.Name = l.Name;
                r.Category = l.Category;
                r.Price = l.Price;
                r.Cost = l.Cost;
                // Price and Cost stay positive and only Qty flips, so a line of 2 at 3.50 becomes
                // -2 at 3.50 and comes to -7.00.
                r.Qty = -l.Qty;
                r.Discount = -l.Discount;
                r.Modifiers = l.Modifiers;
                r.Unit = l.Unit;
                r.Cook = l.Cook;
                r.Lot = l.Lot ?? "";
                v.Lines.Add(r);
            }
            ZalteRio.Promotions.Negate(original, v);
            v.Pay.AddRange(DeskPay.Negated(original));
            return v;
        }
    }
}
