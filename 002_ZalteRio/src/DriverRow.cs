using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One driver's delivered orders and cash: what is still in the driver's hand (outstanding),
    /// what was settled, and the variance of the settlements. Money in minor units.</summary>
    public class DriverRow
    {
        public string DriverId = "";
        public string Name = "";
        public int Orders;
        public long Sales;
        /// <summary>The cash the driver took from customers.</summary>
        public long Cash;
        public long Fees;
        /// <summary>Cash of the orders not settled yet.</summary>
        public long Outstanding;
        /// <summary>Cash of the orders already settled.</summary>
        public long Settled;
        /// <summary>Counted less expected, over the settlements of these orders.</summary>
        public long Variance;
        /// <summary>The order keys (receipt numbers) not settled yet.</summary>
        public List<string> Unsettled = new List<string>();
    }
}
