using System;

namespace ZalteRio
{
    /// <summary>One line of the stamp-card book (stamps.tsv; its line is StampCard.Line): EARN,
    /// BACK (taken back by a void or return, negative), REDEEM (a full card used, negative) or
    /// ADJUST.</summary>
    public class StampEntry
    {
        public DateTime Time;
        public string Kind = "";
        public string CustomerId = "";
        public string CustomerName = "";
        /// <summary>Stamps added (positive) or taken (negative).</summary>
        public int Count;
        /// <summary>The receipt number as printed.</summary>
        public string Receipt = "";
        /// <summary>The receipt number an EARN or BACK belongs to, or the redemption number.</summary>
        public string Ref = "";
        public string Note = "";
        public string By = "";
        public Stamp Stamp = new Stamp();
    }
}
