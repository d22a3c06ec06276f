using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A packed-weight label (WeighLabels.Build): its text lines, the scale barcode
    /// ("" without a label layout), and what it is for; or the error (a text key).</summary>
    public sealed class WeighLabel
    {
        public bool Ok;
        public string Error = "";
        public string Code = "";
        public List<string> Lines = new List<string>();
        public Product Product;
        public decimal Qty;
        public string Unit = "";
        public decimal UnitPrice;
        public decimal Total;
        public DateTime Packed;
        /// <summary>The last day to sell; MinValue when the product has no shelf life set.</summary>
        public DateTime BestBefore = DateTime.MinValue;
    }
}
