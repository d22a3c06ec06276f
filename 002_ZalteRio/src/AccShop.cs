using System;

namespace ZalteRio
{
    /// <summary>The shop as an accounting file names it: name, tax number and what the country calls it, currency code.</summary>
    public class AccShop
    {
        public string Name = "";
        public string TaxNumber = "";
        public string TaxLabel = "";
        public string Currency = "";
    }
}
