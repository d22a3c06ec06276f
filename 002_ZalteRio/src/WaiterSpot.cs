using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One table on the floor: its label, the held order(s) seated there and what they come to.</summary>
    public class WaiterSpot
    {
        /// <summary>The table's label as shown and as stored on its held bills.</summary>
        public string Label = "";
        /// <summary>The table's first (oldest) held order, or null when the table is free.</summary>
        public HeldOrder Held;
        /// <summary>How many held orders sit on this table.</summary>
        public int Orders;
        /// <summary>What all the table's orders come to.</summary>
        public decimal Total;
        /// <summary>One of the table's orders is recalled into the till's cart right now.</summary>
        public bool InCart;
        /// <summary>One of the table's orders is being paid in parts.</summary>
        public bool InParts;

        /// <summary>A table with an order on it.</summary>
        public bool Busy { get { return Held != null; } }
    }
}
