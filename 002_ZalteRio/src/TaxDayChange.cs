using System;

namespace ZalteRio
{
    /// <summary>A settled day whose figures are no longer what they were when the period was
    /// filed: the day ("yyyy-MM-dd"), the settlement that covers it, and the net VAT then and now
    /// (minor units).</summary>
    public class TaxDayChange
    {
        public string Day = "";
        public string SettlementId = "";
        public long WasVat, NowVat;
    }
}
