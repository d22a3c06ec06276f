using System;

namespace ZalteRio
{
    /// <summary>The shop block at the head of a VAT document.</summary>
    public class DvtShop
    {
        public string Name = "", Address = "", TaxNo = "", TaxLabel = "";
    }
}
