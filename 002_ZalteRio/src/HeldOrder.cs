using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A bill put aside: a plain park, a table, or a delivery / takeaway order. One file
    /// per bill in the held folder (see <see cref="Tsv.HeldText"/>), named after its number.</summary>
    public class HeldOrder
    {
        /// <summary>The bill's number; it becomes the receipt number when the bill is paid.</summary>
        public int No;
        public DateTime Time;
        public string Table = "";
        public string Cashier = "";
        /// <summary>The seller picked when the bill was put aside; given back when it is resumed.</summary>
        public string Seller = "";
        public string SellerName = "";
        public string CustomerId = "";
        public string CustomerName = "";
        /// <summary>The discount on the whole bill.</summary>
        public decimal Discount;
        /// <summary>The bill this one was split from.</summary>
        public string SplitFrom = "";
        public int Guests;
        public string KitchenNote = "";
        /// <summary>The kitchen ticket the bill's dishes went on, when it is not the bill's own
        /// number (a split or merged bill keeps its original's ticket); 0 for its own.</summary>
        public int TicketNo;
        public List<SaleLine> Lines = new List<SaleLine>();
        /// <summary>Paying in parts: the parts paid so far, how many parts in all, the total
        /// when the bill was split, and the typed amounts when the parts are not equal.</summary>
        public List<HeldPart> Parts = new List<HeldPart>();
        public int PartOf;
        public decimal PartsTotal;
        public List<decimal> PartPlan = new List<decimal>();
        /// <summary>The delivery or takeaway order; null for a park or a table.</summary>
        public OrderInfo Order;

        /// <summary>The kitchen ticket number: <see cref="TicketNo"/>, else the bill's own.</summary>
        public int KitchenNo { get { return TicketNo > 0 ? TicketNo : No; } }

        /// <summary>What the parts paid so far add up to.</summary>
        public decimal PartsPaid
        {
            get
            {
                decimal t = 0m;
                foreach (HeldPart p in Parts) if (p != null) t += p.Amount;
                return t;
            }
        }

        /// <summary>The bill as a sale at the shop's current rates (no promotions applied).</summary>
        public decimal Total { get { return ToSale().Total; } }

        /// <summary>The bill as a sale: its number, time, table, customer, discount and lines
        /// (the same line objects), at the shop's current VAT and service rates.</summary>
        public Sale ToSale()
        {
            Sale s = new Sale();
            s.ReceiptNo = No;
            s.Time = Time;
            s.Table = Table ?? "";
            s.Cashier = Cashier ?? "";
            s.Seller = Seller ?? "";
            s.SellerName = SellerName ?? "";
            s.CustomerId = CustomerId ?? "";
            s.CustomerName = CustomerName ?? "";
            s.Discount = Discount;
            s.SplitFrom = SplitFrom ?? "";
            s.Guests = Guests;
            s.KitchenNote = KitchenNote ?? "";
            s.PartOf = PartOf;
            s.Order = Order;
            s.Lines = new List<SaleLine>(Lines);
            if (Store.Settings != null)
            {
                try
                {
                    s.VatPercent = Store.VatPercent();
                    s.VatAdded = s.VatPercent > 0m && Store.VatAdded();
                    s.ServicePercent = Store.ServicePercent();
                }
                catch (Exception ex) { Store.Log(ex); }
            }
            return s;
        }
    }
}
