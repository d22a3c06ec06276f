using System;

namespace ZalteRio
{
    /// <summary>One row of the delivery report (a channel, an order type, or the total). Money in minor units.</summary>
    public class DeliveryRow
    {
        /// <summary>The channel code or order type ("" for none).</summary>
        public string Key = "";
        public string Name = "";
        public int Orders;
        /// <summary>What the orders came to, delivery fees included.</summary>
        public long Sales;
        public long Average;
        /// <summary>What the apps charge to sell them.</summary>
        public long Commission;
        /// <summary>Sales less commission.</summary>
        public long Net;
        /// <summary>The delivery fees charged.</summary>
        public long Fees;
        /// <summary>What the apps collected from the customers (they owe it to the shop, less commission).</summary>
        public long Collected;
    }
}
