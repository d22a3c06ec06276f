using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One page of cloud receipts and the cursor of the next page (empty on the last).</summary>
    public sealed class CloudSales
    {
        public List<Sale> Items = new List<Sale>();
        public string Next = "";
    }
}
