using System;

namespace ZalteRio
{
    /// <summary>One delivery taken into stock (receiving.tsv, see <see cref="Tsv.ReceivingLine"/>).</summary>
    public class Receiving
    {
        public DateTime Time;
        public string ProductId = "";
        public string ProductName = "";
        public decimal Qty;
        public decimal UnitCost;
        public string SupplierId = "";
        public string SupplierName = "";
        /// <summary>The expiry date given; DateTime.MinValue for none.</summary>
        public DateTime Expiry = DateTime.MinValue;
        /// <summary>Who received it.</summary>
        public string Cashier = "";
        public Stamp Stamp = new Stamp();
        /// <summary>The lot opened for it, the supplier's lot reference and the purchase order.</summary>
        public string LotId = "";
        public string LotRef = "";
        public string PoId = "";

        /// <summary>What the delivery is worth at its unit cost.</summary>
        public decimal Total { get { return Qty * UnitCost; } }
    }
}
