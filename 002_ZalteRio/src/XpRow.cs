using System;

namespace ZalteRio
{
    /// <summary>One open batch on the near-expiry board: its product, supplier, expiry, what is left and worth,
    /// how much is likely left over at expiry at the usual sell rate, and its markdown (in force / due now).</summary>
    public class XpRow
    {
        public string LotId = "";
        public string Pid = "";
        public string Name = "";
        /// <summary>The batch's own reference.</summary>
        public string Ref = "";
        public string SupplierId = "";
        public string SupplierName = "";
        public string Unit = "";
        public string Barcode = "";
        public DateTime Expiry;
        /// <summary>Days until expiry (below zero: expired that long ago).</summary>
        public int DaysLeft;
        public bool Expired;
        public decimal Qty;
        /// <summary>The shelf price.</summary>
        public decimal Price;
        /// <summary>What the batch is worth at cost.</summary>
        public decimal Value;
        /// <summary>The product's sell rate per day.</summary>
        public decimal Rate;
        /// <summary>Quantity likely still there at expiry, and its cost.</summary>
        public decimal LeftOver;
        public decimal LeftValue;
        /// <summary>The markdown percent in force on the batch (0 = none).</summary>
        public decimal OnPct;
        /// <summary>The markdown percent the schedule asks for now (0 = none).</summary>
        public decimal DuePct;
    }
}
