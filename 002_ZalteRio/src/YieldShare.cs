namespace ZalteRio
{
    /// <summary>One output's part of a batch: how much was made, its share of the batch cost,
    /// the cost of one unit of it, and the product's cost once this batch joins its stock.</summary>
    public sealed class YieldShare
    {
        public Product Product;
        public decimal Qty;
        public decimal Share;
        public decimal UnitCost;
        public decimal NewCost;
    }
}
