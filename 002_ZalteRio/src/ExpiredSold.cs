using System;

namespace ZalteRio
{
    /// <summary>A sale line taken from a lot that had already expired when it was sold.</summary>
    public sealed class ExpiredSold
    {
        public DateTime Time;
        /// <summary>The receipt number as shown.</summary>
        public string Receipt = "";
        /// <summary>The product's name.</summary>
        public string Product = "";
        /// <summary>The lot's label.</summary>
        public string Lot = "";
        public decimal Qty;
        public string Cashier = "";
        /// <summary>The receipt was voided afterwards (the goods came back).</summary>
        public bool Voided;
    }
}
