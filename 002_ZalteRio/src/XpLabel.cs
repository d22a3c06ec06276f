using System;

namespace ZalteRio
{
    /// <summary>Shelf labels for a marked-down batch: how many, the new and old price, the barcode.</summary>
    public class XpLabel
    {
        public string Name = "";
        public string Barcode = "";
        public int Count;
        public decimal New;
        public decimal Old;
        public decimal Pct;
        public DateTime Expiry;
    }
}
