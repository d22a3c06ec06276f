namespace ZalteRio
{
    /// <summary>A promotion that applied to a sale and what it saved there (negative on a
    /// void or return, which give the saving back).</summary>
    public sealed class PromoHit
    {
        public string Id = "";
        public string Name = "";
        public decimal Saving;
    }
}
