using System;

namespace ZalteRio
{
    /// <summary>One part of a held bill that has been paid (paying a table in parts).</summary>
    public class HeldPart
    {
        public decimal Amount;
        /// <summary>"CASH" or "CARD".</summary>
        public string Tender = "CASH";
        public DateTime Time;
        public string Cashier = "";
    }
}
