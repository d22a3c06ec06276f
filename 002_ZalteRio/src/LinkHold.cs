using System;

namespace ZalteRio
{
    /// <summary>
    /// One hold in the main till's book (LinkHoldBook, link-holds.tsv): a credit amount (minor
    /// units) or a number of points set aside for a sale under way on a till, until the ledger
    /// line of its receipt is booked or the hold is given up.
    /// </summary>
    public sealed class LinkHold
    {
        /// <summary>The sale's key (LinkNumbers.SaleKey): "tillId:seq" of its stamp.</summary>
        public string Id = "";
        /// <summary>"credit" or "points".</summary>
        public string Kind = "";
        public string Customer = "";
        public long Amount;
        /// <summary>The till (name) that asked.</summary>
        public string From = "";
        public string By = "";
        /// <summary>"held", "settled" (its ledger line is booked) or "released".</summary>
        public string State = "";
        /// <summary>The receipt number once its receipt arrived (0 before).</summary>
        public int Receipt;
        /// <summary>The till id that stamped the sale.</summary>
        public string StampTill = "";
        public DateTime CreatedUtc;
        public string ReleasedBy = "";
        /// <summary>Minutes a held hold is past its grace without a receipt (0: not late).</summary>
        public int Late;
        /// <summary>Held again after a restore lost its ledger line.</summary>
        public bool Rearmed;
    }
}
