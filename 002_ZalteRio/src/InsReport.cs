using System;

namespace ZalteRio
{
    /// <summary>The instalments of a period and where they stand today. Minor units.</summary>
    public class InsReport
    {
        public DateTime From, To;
        /// <summary>Plans made in the period: how many, the sales' totals, what was paid down and
        /// by deposits at the sale, what was financed (with the fees) and the fees and their VAT.</summary>
        public int PlansMade;
        public long Sales, Down, DepositsUsed, Financed, Fees, FeeVat;
        /// <summary>Plans cancelled in the period.</summary>
        public int PlansVoided;
        /// <summary>Payments received in the period from customers on plans, by tender.</summary>
        public long CollectedCash, CollectedCard;
        /// <summary>Today: customers with something left, what is left, what is overdue and by how many.</summary>
        public int Customers, OverdueCustomers;
        public long Outstanding, Overdue;

        public long Collected { get { return CollectedCash + CollectedCard; } }
    }
}
