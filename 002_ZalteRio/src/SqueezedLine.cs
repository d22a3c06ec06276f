namespace ZalteRio
{
    /// <summary>A product selling under the margin floor, with the price that would bring it
    /// back to the floor.</summary>
    public sealed class SqueezedLine
    {
        public string Pid = "";
        public string Name = "";
        public decimal PrevCost;
        public decimal Cost;
        public decimal Price;
        public decimal MarginPct;
        public int FloorPct;
        public decimal SuggestedPrice;
    }
}
