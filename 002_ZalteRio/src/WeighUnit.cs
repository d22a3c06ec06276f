namespace ZalteRio
{
    /// <summary>A shop's own unit of measure (setting wgt_units): a code, the name shown, the
    /// built-in unit it is counted in ("g", "ml"...) and how many of that unit make one
    /// (a tola of oil: base "ml", factor 12).</summary>
    public sealed class WeighUnit
    {
        public string Code = "";
        public string Name = "";
        public string Base = "g";
        public decimal Factor = 1m;
    }
}
