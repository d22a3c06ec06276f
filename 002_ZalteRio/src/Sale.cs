using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>One receipt as the sales files hold it: a SALE, or a VOID or RETURN against
    /// one (those carry negative quantities and amounts, so their figures net against the
    /// original).
    ///
    /// The money works like this:
    /// <list type="bullet">
    /// <item>Subtotal = the lines' totals (their own and promotion discounts already off);</item>
    /// <item>Net = Subtotal less the receipt <see cref="Discount"/>;</item>
    /// <item>Service = Net × ServicePercent, to the cent;</item>
    /// <item>Vat = (Net + Service) × VatPercent when VAT is added on top, else the VAT
    /// already inside Net + Service (× p / (100 + p));</item>
    /// <item>Total = Net + Service, plus Vat when it is added;</item>
    /// <item>Due = Total less what points paid.</item>
    /// </list></summary>
    public class Sale
    {
        /// <summary>"SALE", "VOID" or "RETURN".</summary>
        public string Kind = "SALE";
        /// <summary>The receipt number; 0 while it has none (an offline cloud sale, a cart).</summary>
        public int ReceiptNo;
        /// <summary>The number as printed when the service gives one of its own ("B1/000123");
        /// blank when the receipt number is all there is.</summary>
        public string Number = "";
        /// <summary>The provisional number of a sale taken offline.</summary>
        public string Provisional = "";
        /// <summary>Taken offline and still waiting for its number.</summary>
        public bool Offline;
        public DateTime Time;
        public string Cashier = "";
        /// <summary>The seller picked at the till (a staff id and name) for commission; blank for none.</summary>
        public string Seller = "";
        public string SellerName = "";
        /// <summary>"CASH", "CARD", "SPLIT" or "CREDIT".</summary>
        public string Tender = "CASH";
        /// <summary>What the customer handed over (cash may be more than due).</summary>
        public decimal Paid;
        /// <summary>The cash and card parts of a SPLIT payment.</summary>
        public decimal PaidCash;
        public decimal PaidCard;
        /// <summary>The discount on the whole receipt.</summary>
        public decimal Discount;
        public decimal VatPercent;
        /// <summary>VAT added on top of the prices; otherwise the prices include it.</summary>
        public bool VatAdded;
        public decimal ServicePercent;
        public string CustomerId = "";
        public string CustomerName = "";
        /// <summary>For a RETURN: the receipt it returns against.</summary>
        public int RefNo;
        /// <summary>The linked till that rang the sale; blank for this till on a single till.</summary>
        public string Till = "";
        public string Table = "";
        /// <summary>"W" for the wholesale tier, blank for retail.</summary>
        public string PriceLevel = "";
        public int Guests;
        public string KitchenNote = "";
        /// <summary>The bill this sale was split from.</summary>
        public string SplitFrom = "";
        /// <summary>Paid in parts: which part and of how many; PartAdjust is how far the total
        /// moved after the bill was split.</summary>
        public int PartNo;
        public int PartOf;
        public decimal PartAdjust;
        /// <summary>Loyalty: points paid with, their money value, points earned and the
        /// balance after the sale.</summary>
        public long PointsRedeemed;
        public decimal PointsPaid;
        public long PointsEarned;
        public long PointsBalance;
        /// <summary>What the customer owes after a credit sale (for the invoice).</summary>
        public decimal CreditBalance;
        /// <summary>The promotions version the sale was priced with.</summary>
        public string PromoVersion = "";
        /// <summary>The till's stamp; not set (IsSet false) until the sale is written.</summary>
        public Stamp Stamp = new Stamp();
        public List<SaleLine> Lines = new List<SaleLine>();
        /// <summary>The payment records (card terminal, QR, by hand).</summary>
        public List<SalePayment> Pay = new List<SalePayment>();
        /// <summary>The promotions that applied and what each saved.</summary>
        public List<PromoHit> Promos = new List<PromoHit>();
        /// <summary>The delivery or takeaway order the sale closes; null for a counter sale.</summary>
        public OrderInfo Order;

        static decimal R2(decimal v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }

        /// <summary>The number as shown: the printed number, else the receipt number, else
        /// the provisional one.</summary>
        public string DisplayNo
        {
            get
            {
                if (!string.IsNullOrEmpty(Number) && Number.Trim().Length > 0) return Number;
                if (ReceiptNo > 0) return ReceiptNo.ToString(CultureInfo.InvariantCulture);
                return Provisional ?? "";
            }
        }

        /// <summary>The lines' totals added up.</summary>
        public decimal Subtotal
        {
            get
            {
                decimal t = 0m;
                foreach (SaleLine l in Lines) t += l.Total;
                return t;
            }
        }

        /// <summary>The goods after every discount, before service and added VAT.</summary>
        public decimal Net { get { return Subtotal - Discount; } }

        /// <summary>The service charge on the net goods.</summary>
        public decimal Service { get { return ServicePercent == 0m ? 0m : R2(Net * ServicePercent / 100m); } }

        /// <summary>The VAT on the goods and the service: added on top, or the part the
        /// prices already hold.</summary>
        public decimal Vat
        {
            get
            {
                if (VatPercent <= 0m) return 0m;
                decimal baseAmount = Net + Service;
                if (VatAdded) return R2(baseAmount * VatPercent / 100m);
                return R2(baseAmount * VatPercent / (100m + VatPercent));
            }
        }

        public decimal Total { get { return Net + Service + (VatAdded ? Vat : 0m); } }

        /// <summary>What is left to pay once points paid their part.</summary>
        public decimal Due { get { return Total - PointsPaid; } }

        /// <summary>Line discounts (promotions included) and the receipt discount together.</summary>
        public decimal TotalDiscount
        {
            get
            {
                decimal d = Discount;
                foreach (SaleLine l in Lines) d += l.Discount;
                return d;
            }
        }

        /// <summary>What the promotions saved on this receipt.</summary>
        public decimal PromoSaving
        {
            get
            {
                decimal s = 0m;
                foreach (PromoHit h in Promos) if (h != null) s += h.Saving;
                return s;
            }
        }

        public decimal ItemCount
        {
            get
            {
                decimal n = 0m;
                foreach (SaleLine l in Lines) n += l.Qty;
                return n;
            }
        }

        public decimal CostOfGoods
        {
            get
            {
                decimal c = 0m;
                foreach (SaleLine l in Lines) c += l.CostTotal;
                return c;
            }
        }

        /// <summary>The revenue without VAT: goods and service.</summary>
        public decimal RevenueExVat { get { return Total - Vat; } }

        /// <summary>The service charge without its VAT.</summary>
        public decimal ServiceExVat
        {
            get
            {
                decimal s = Service;
                if (VatAdded || VatPercent <= 0m) return s;
                return R2(s * 100m / (100m + VatPercent));
            }
        }

        public decimal Profit { get { return RevenueExVat - CostOfGoods; } }

        public bool HasPoints { get { return PointsEarned != 0 || PointsRedeemed != 0; } }

        /// <summary>The cash that went into the drawer for this receipt.</summary>
        public decimal CashPart
        {
            get
            {
                if (Tender == "CASH") return Due;
                if (Tender == "SPLIT") return PaidCash;
                return 0m;
            }
        }

        /// <summary>The part paid electronically (card, QR).</summary>
        public decimal CardPart
        {
            get
            {
                if (Tender == "CARD") return Due;
                if (Tender == "SPLIT") return PaidCard;
                return 0m;
            }
        }

        /// <summary>Each line's share of the net goods: its total less its part of the receipt
        /// discount, shared by line total; the last line takes the rounding, so the shares add
        /// up to <see cref="Net"/>. One value per line, in the order of <see cref="Lines"/>.</summary>
        public decimal[] LineNets()
        {
            decimal[] nets = new decimal[Lines.Count];
            decimal sub = Subtotal;
            decimal left = Discount;
            int last = -1;
            for (int i = 0; i < Lines.Count; i++) if (Lines[i].Total != 0m) last = i;
            for (int i = 0; i < Lines.Count; i++)
            {
                decimal t = Lines[i].Total;
                decimal share = 0m;
                if (Discount != 0m && sub != 0m && t != 0m)
                    share = i == last ? left : R2(Discount * t / sub);
                left -= share;
                nets[i] = t - share;
            }
            return nets;
        }

        /// <summary>The given line nets without their VAT (as they are when VAT is added on
        /// top, since then the prices hold none).</summary>
        public decimal[] LinesExVat(decimal[] nets)
        {
            decimal[] outv = new decimal[nets == null ? 0 : nets.Length];
            for (int i = 0; i < outv.Length; i++)
                outv[i] = VatAdded || VatPercent <= 0m ? nets[i] : R2(nets[i] * 100m / (100m + VatPercent));
            return outv;
        }
    }
}
