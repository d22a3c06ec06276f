using System;

namespace ZalteRio
{
    /// <summary>One writing-off on the waste report: the product, the day, how much and what it was
    /// worth, its supplier, the movement's reference, and whether it went back to the supplier.</summary>
    public class XpWasteLine
    {
        public string Pid = "";
        public string Name = "";
        public string SupplierId = "";
        public string SupplierName = "";
        public string Ref = "";
        public DateTime Day;
        public decimal Qty;
        public decimal Value;
        public bool Returned;

        public XpWasteLine() { }
    }
}
