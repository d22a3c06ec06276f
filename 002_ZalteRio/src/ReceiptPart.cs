using System;

namespace ZalteRio
{
    /// <summary>What a part-payment slip prints: part No of Of, its amount, what was paid before it,
    /// what was handed over for it and how.</summary>
    public class ReceiptPart
    {
        public int No;
        public int Of;
        public decimal Amount;
        public decimal PaidBefore;
        public decimal Paid;
        public string Tender = "CASH";
    }
}
