namespace ZalteRio
{
    /// <summary>One ingredient's movements over a period (RecipeReports.Usage), in its own
    /// unit: taken by sales, by preparations and as waste, received, and what stock takes found.</summary>
    public sealed class UsageRow
    {
        public Product Product;
        public decimal Sold;
        public decimal Prepared;
        public decimal Waste;
        public decimal Received;
        /// <summary>A stock take counted it in the period.</summary>
        public bool HasStockTake;
        /// <summary>The last count in the period.</summary>
        public decimal Actual;
        /// <summary>What the counts corrected, added up (negative = less on the shelf than booked).</summary>
        public decimal Variance;
        /// <summary>The cost of what sales, preparations and waste took, and of what went missing.</summary>
        public decimal UsedValue;
    }
}
