namespace ZalteRio
{
    /// <summary>What is being returned of one product: its id and a positive quantity.</summary>
    public class ReturnLine
    {
        public string ProductId = "";
        public decimal Qty;
    }
}
