using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One customer's instalments: the account balance (what they owe; below zero is
    /// credit they hold), their plans, what is left on them and overdue, and the next instalment
    /// to pay (the oldest unpaid). Minor units.</summary>
    public class InsCustomerState
    {
        public string Customer = "", Name = "", Phone = "";
        public long Balance, PlansLeft, Overdue;
        public List<InsPlanState> Plans = new List<InsPlanState>();
        public InsItemState Next;
    }
}
