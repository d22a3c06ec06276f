namespace ZalteRio
{
    /// <summary>One output of a batch: the product made and how much (its own unit).</summary>
    public sealed class YieldOut
    {
        public string Pid = "";
        public decimal Qty;
    }
}
