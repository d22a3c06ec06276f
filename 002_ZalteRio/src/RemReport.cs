using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The credit book over a period (<see cref="RemFile.Report"/>). Money in minor units.</summary>
    public class RemReport
    {
        /// <summary>One payment on account, as the ledger holds it.</summary>
        public class Payment
        {
            public string Customer = "";
            /// <summary>"CASH", "CARD" or "DEP" (a deposit used).</summary>
            public string Tender = "CASH";
            public string Cashier = "";
            public DateTime Day;
            public long Amount;
        }

        public DateTime From, To;
        /// <summary>The days after a reminder a payment counts as its answer.</summary>
        public int Days = 7;

        public int Payments;
        public int Payers;
        public long Paid;
        public long PaidCash;
        public long PaidCard;
        public long PaidDeposit;

        public int Reminders;
        public int Reminded;
        /// <summary>Customers reminded who paid within <see cref="Days"/> days after the first reminder.</summary>
        public int PaidAfter;
        public long PaidAfterAmount;

        public int Promises;
        public int PromisesKept;
        public int PromisesBroken;
        public int Snoozed;
        public int Skipped;
    }
}
