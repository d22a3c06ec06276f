using System;

namespace ZalteRio
{
    /// <summary>One item line of a printed receipt, every figure already as printed text. The
    /// lines under the name (Alt, Modifiers, Description, Promo, the discount) are "" when
    /// there is nothing to print.</summary>
    public class ReceiptItem
    {
        public string Name = "";
        public string Qty = "";
        /// <summary>The unit printed beside the quantity ("kg"); "" for pieces.</summary>
        public string Unit = "";
        public string Price = "";
        public string Total = "";
        /// <summary>The product's second name.</summary>
        public string Alt = "";
        public string Modifiers = "";
        public string Description = "";
        /// <summary>The promotions on the line.</summary>
        public string Promo = "";
        /// <summary>The line's discount as an amount; "" for none.</summary>
        public string Discount = "";
        public string DiscountLabel = "";
    }
}
