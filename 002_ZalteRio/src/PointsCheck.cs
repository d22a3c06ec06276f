namespace ZalteRio
{
    /// <summary>Whether a customer may pay with this many points, and why not.</summary>
    public sealed class PointsCheck
    {
        public bool Ok;
        /// <summary>"" when Ok; else "off", "no_member", "credit", "zero", "min", "balance" or "max".</summary>
        public string Reason = "";
        public long Points;
        public long Balance;
        /// <summary>The most points this receipt can take.</summary>
        public long Max;
    }
}
