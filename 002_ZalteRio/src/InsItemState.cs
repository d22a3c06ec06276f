using System;

namespace ZalteRio
{
    /// <summary>One instalment as the payments leave it: what was paid of it, what is left, and
    /// its state: "paid", "overdue" (its day has passed), "today", or "open".</summary>
    public class InsItemState
    {
        public InsItem Item;
        public long Paid, Left;
        public string State = "open";
    }
}
