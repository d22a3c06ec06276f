namespace ZalteRio
{
    /// <summary>The reasons weighed goods shrink, offered when stock is taken off by the
    /// weighing desk (texts "wgt_waste_&lt;reason&gt;"); the move is a waste move.</summary>
    public static class WeighWaste
    {
        public static readonly string[] Reasons = { "shrinkage", "spoiled", "spilled", "evaporation", "sample", "other" };
    }
}
