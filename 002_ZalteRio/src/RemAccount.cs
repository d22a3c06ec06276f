using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// One customer's account as the credit book sees it (<see cref="RemBook.Of"/>): the balance,
    /// the items still open (sales on account and the instalments of plans, each with its due
    /// day and what is left of it after the payments, oldest first), what of that is overdue,
    /// the oldest due day passed, the next due day to come, the last payment and the ageing of
    /// what is owed. Money in minor units.
    /// </summary>
    public class RemAccount
    {
        /// <summary>One open item.</summary>
        public class Item
        {
            public DateTime Dated;
            public DateTime Due;
            public int Receipt;
            /// <summary>The plan it belongs to ("" for a plain sale on account).</summary>
            public string Plan = "";
            /// <summary>The instalment's number (0 for a sale or a plan's down payment).</summary>
            public int Instalment;
            public long Amount;
            public long Left;

            /// <summary>Past its due day and not paid.</summary>
            public bool Overdue(DateTime today) { return Left > 0 && Due != DateTime.MinValue && Due.Date < today.Date; }
        }

        public string Customer = "";
        public string Name = "";
        public string Phone = "";
        /// <summary>The ledger's balance (below zero: the shop owes the customer).</summary>
        public long Balance;
        public List<Item> Open = new List<Item>();
        public long Overdue;
        public DateTime OldestDue = DateTime.MinValue;
        public DateTime NextDue = DateTime.MinValue;
        /// <summary>What falls due on <see cref="NextDue"/>.</summary>
        public long NextAmount;
        public DateTime OldestUnpaid = DateTime.MinValue;
        public DateTime LastPayment = DateTime.MinValue;
        /// <summary>What is owed by the age of the items (see <see cref="RemKeys.AgeKeys"/>).</summary>
        public long[] Ageing = new long[4];

        /// <summary>What the customer owes (never below zero).</summary>
        public long Owed { get { return Math.Max(0, Balance); } }

        /// <summary>Days since the oldest passed due day (0 when nothing is overdue).</summary>
        public int DaysOverdue { get { return DaysLate; } }
        internal int DaysLate;
    }
}
