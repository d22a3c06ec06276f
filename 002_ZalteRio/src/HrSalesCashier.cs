namespace ZalteRio.Hr.Ports
{
    /// <summary>One cashier's sales over a period: sales (minor units, voids and refunds netted
    /// in), receipts, items, discounts given, voids and refunds.</summary>
    public class HrSalesCashier
    {
        public string UserId = "";
        public string Name = "";
        public long Sales;
        public int Receipts;
        public long Items;
        public long Discounts;
        public int Voids;
        public int Refunds;
    }
}
