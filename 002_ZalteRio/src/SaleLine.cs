using System;

namespace ZalteRio
{
    /// <summary>One line of a sale, a held order or a return. Returns and voids carry negative
    /// quantities and discounts, so every amount below keeps its sign.</summary>
    public class SaleLine
    {
        public string ProductId = "";
        public string Name = "";
        public string Category = "";
        public decimal Qty;
        /// <summary>The unit price charged, modifiers included.</summary>
        public decimal Price;
        /// <summary>The unit cost at the time of the sale.</summary>
        public decimal Cost;
        /// <summary>The whole discount on the line: the promotions' part plus the cashier's.</summary>
        public decimal Discount;
        /// <summary>The part of <see cref="Discount"/> that promotions gave.</summary>
        public decimal PromoOff;
        /// <summary>The unit shown beside the quantity; blank for whole pieces.</summary>
        public string Unit = "";
        /// <summary>The chosen modifiers as one text.</summary>
        public string Modifiers = "";
        public bool Cook;
        /// <summary>The amount printed on a scale label the line came from; 0 for none.</summary>
        public decimal Label;
        /// <summary>The lot the line was sold from; blank when lots are off.</summary>
        public string Lot = "";
        /// <summary>A promotion note printed under the line.</summary>
        public string Promo = "";

        /// <summary>Price times quantity, to the cent.</summary>
        public decimal Gross { get { return Math.Round(Price * Qty, 2, MidpointRounding.AwayFromZero); } }

        /// <summary>What the line comes to after its discounts.</summary>
        public decimal Total { get { return Gross - Discount; } }

        /// <summary>The cashier's own discount: the line discount less the promotions' part.</summary>
        public decimal ManualDiscount
        {
            get
            {
                decimal m = Discount - PromoOff;
                // A return line carries negative amounts; its manual part keeps that sign.
                if (Discount >= 0m) return m > 0m ? m : 0m;
                return m < 0m ? m : 0m;
            }
        }

        /// <summary>Cost times quantity.</summary>
        public decimal CostTotal { get { return Cost * Qty; } }

        /// <summary>The name with the modifiers in brackets.</summary>
        public string Display { get { return DisplayWith(Name, false); } }

        /// <summary>The display name for a right-to-left or left-to-right screen.</summary>
        public string DisplayFor(bool rtl) { return DisplayWith(Name, rtl); }

        /// <summary>Another name (an alternative name) with this line's modifiers; on a
        /// right-to-left screen the brackets are held to the right-to-left run.</summary>
        public string DisplayWith(string name, bool rtl)
        {
            string n = name ?? "";
            if (string.IsNullOrEmpty(Modifiers) || Modifiers.Trim().Length == 0) return n;
            if (rtl) return n + " \u200F(" + Modifiers.Trim() + ")\u200F";
            return n + " (" + Modifiers.Trim() + ")";
        }

        /// <summary>Whether a scale label's amount is what the quantity at this price comes
        /// to, to the cent: only then is the line sold at the label's amount.</summary>
        public static bool LabelFits(decimal label, decimal qty, decimal price)
        {
            if (label <= 0m || qty <= 0m || price <= 0m) return false;
            return Math.Round(qty * price, 2, MidpointRounding.AwayFromZero) == Math.Round(label, 2, MidpointRounding.AwayFromZero);
        }
    }
}
