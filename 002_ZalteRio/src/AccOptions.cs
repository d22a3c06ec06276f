using System;

namespace ZalteRio
{
    /// <summary>How the journal is built: one voucher per receipt or one per day, sales split by category,
    /// VAT rate or on one account, discounts shown gross, cost of goods posted, customers/suppliers named.</summary>
    public class AccOptions
    {
        public bool PerReceipt;
        /// <summary>"category", "rate" or "single".</summary>
        public string SalesBy = "category";
        public bool Discounts;
        public bool Cost;
        public bool Parties;
    }
}
