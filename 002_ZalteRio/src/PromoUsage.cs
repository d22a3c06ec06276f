namespace ZalteRio
{
    /// <summary>One promotion over a period: the receipts it applied to (voids taken off),
    /// what it saved customers and what the items it touched brought in.</summary>
    public sealed class PromoUsage
    {
        public string Id = "";
        public string Name = "";
        public int Receipts;
        public decimal Saving;
        public decimal Revenue;
    }
}
