namespace ZalteRio
{
    /// <summary>How much of one stocked product a sale or a preparation takes, in the
    /// product's own unit.</summary>
    public sealed class RecipeNeed
    {
        public Product Product;
        public decimal Qty;

        public RecipeNeed() { }

        public RecipeNeed(Product product, decimal qty)
        {
            Product = product;
            Qty = qty;
        }
    }
}
