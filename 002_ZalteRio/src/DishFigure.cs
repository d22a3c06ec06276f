namespace ZalteRio
{
    /// <summary>What a dish can still make from its ingredients (DishStock.Of).</summary>
    public sealed class DishFigure
    {
        public Product Dish;
        /// <summary>How many the tracked ingredients allow (whole dishes unless sold by weight).</summary>
        public decimal CanMake;
        /// <summary>At least one ingredient keeps a count; otherwise nothing limits the dish.</summary>
        public bool Tracked;
        /// <summary>The ingredient that runs out first; null when nothing is tracked.</summary>
        public Product Limit;

        /// <summary>Sold out: tracked and not enough for one more.</summary>
        public bool Out { get { return Tracked && CanMake < 1m; } }
    }
}
