using System;

namespace ZalteRio
{
    /// <summary>A line of the due list: the customer, the sale the plan came from, the
    /// instalment and what is left of it.</summary>
    public class InsDueRow
    {
        public string Customer = "", Name = "", Phone = "";
        public string Receipt = "";
        public InsItemState Item;
        public long Left;
    }
}
