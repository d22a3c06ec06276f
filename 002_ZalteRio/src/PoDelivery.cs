using System;

namespace ZalteRio
{
    /// <summary>What came in for one line of a purchase order. A negative
    /// <see cref="UnitCost"/> means none was typed (the ordered cost stands); no expiry is
    /// DateTime.MinValue.</summary>
    public class PoDelivery
    {
        public string ProductId = "";
        public decimal Qty;
        public decimal UnitCost = -1m;
        public DateTime Expiry = DateTime.MinValue;
        /// <summary>The supplier's lot or batch reference.</summary>
        public string LotRef = "";
    }
}
