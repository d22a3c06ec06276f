namespace ZalteRio
{
    /// <summary>End-of-service gratuity: whether it is due yet, the amount (minor units), the
    /// years of service it was worked on and whether the legal ceiling cut it.</summary>
    public class GratuityResult
    {
        public bool Eligible;
        public long Amount;
        public decimal Years;
        public bool Capped;
    }
}
