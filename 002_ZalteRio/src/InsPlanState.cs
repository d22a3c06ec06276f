using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A plan as the payments leave it: what was paid of its instalments, what is left
    /// of them and what of that is overdue, and each instalment's state.</summary>
    public class InsPlanState
    {
        public InsPlan Plan;
        public long Paid, Left, Overdue;
        public List<InsItemState> Items = new List<InsItemState>();
    }
}
