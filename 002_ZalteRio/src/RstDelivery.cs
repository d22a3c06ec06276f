using System;

namespace ZalteRio
{
    /// <summary>A product a supplier delivered or was ordered from, and when: what the usual
    /// supplier of a product is worked out from.</summary>
    public class RstDelivery
    {
        public readonly string ProductId;
        public readonly string SupplierId;
        public readonly string SupplierName;
        public readonly DateTime Time;

        public RstDelivery(string productId, string supplierId, string supplierName, DateTime time)
        {
            ProductId = productId ?? "";
            SupplierId = supplierId ?? "";
            SupplierName = supplierName ?? "";
            Time = time;
        }
    }
}
