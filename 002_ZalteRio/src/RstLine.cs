using System;

namespace ZalteRio
{
    /// <summary>One product on a reorder suggestion: what it is, where it stands (stock, on order, position =
    /// stock + on order), how fast it sells (per day), its ABC class by revenue, and how much to order
    /// (Qty, in the stock unit; Packs when bought by the pack).</summary>
    public class RstLine
    {
        public string Pid = "";
        public string Name = "";
        public string Category = "";
        public string Unit = "";
        public string SupplierId = "";
        public string SupplierName = "";
        public decimal Cost;
        public decimal Stock;
        public decimal OnOrder;
        public decimal Position;
        /// <summary>Sold per day over the rate window.</summary>
        public decimal Rate;
        public decimal Qty;
        public int Packs;
        /// <summary>'A' (the top of revenue), 'B' or 'C'.</summary>
        public char Abc = 'C';
        /// <summary>The position is below what the cover needs (or the line was added by hand).</summary>
        public bool Need;
        public bool Weighed;
    }
}
