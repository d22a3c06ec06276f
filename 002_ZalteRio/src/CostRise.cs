namespace ZalteRio
{
    /// <summary>A cost change worth a warning (CostRiseMath.Check): the costs, how much the cost
    /// rose, the margin before and after at the current price, and the price that keeps the
    /// margin (0 when the current price already does).</summary>
    public sealed class CostRise
    {
        public string Pid = "";
        public string Name = "";
        public decimal PrevCost;
        public decimal NewCost;
        public decimal Price;
        /// <summary>The rise in percent of the old cost (0 when there was no old cost).</summary>
        public decimal RisePct;
        public decimal OldMarginPct;
        public decimal MarginPct;
        public int FloorPct;
        /// <summary>The new margin is under the shop's floor.</summary>
        public bool BelowFloor;
        /// <summary>The rise is over the shop's limit.</summary>
        public bool BigRise;
        public decimal SuggestedPrice;
    }
}
