namespace ZalteRio
{
    /// <summary>One part of a blend: the product, and either its percent of the blend's size
    /// or an amount in a unit ("" = the product's own unit).</summary>
    public sealed class BlendPart
    {
        public string Pid = "";
        public decimal Percent;
        public decimal Amount;
        public string Unit = "";
    }
}
