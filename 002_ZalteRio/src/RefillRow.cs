using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A refill size offered for a product: the size in its unit, what the fill alone
    /// costs, and what it costs with each container that is sold.</summary>
    public sealed class RefillRow
    {
        public Product Product;
        public decimal Size;
        public string Unit = "";
        public decimal Fill;
        public List<KeyValuePair<Container, decimal>> WithContainer = new List<KeyValuePair<Container, decimal>>();
    }
}
