namespace ZalteRio
{
    /// <summary>A product made from a recipe against its price (RecipeReports.FoodCost): the
    /// price without tax, the recipe's cost, the margin and the cost as a percent of the price.</summary>
    public sealed class FoodCostRow
    {
        public Product Product;
        public decimal Price;
        public decimal Cost;
        public decimal Margin;
        public decimal Percent;
    }
}
