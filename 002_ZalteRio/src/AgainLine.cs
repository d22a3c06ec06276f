namespace ZalteRio
{
    /// <summary>One product to put in the cart again, with the quantity bought last time.</summary>
    public sealed class AgainLine
    {
        public string Pid = "";
        public decimal Qty;
    }
}
