using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One person's line of a commission report (money in minor units). Sales nobody
    /// can be credited with are gathered by cashier on rows marked Unassigned.</summary>
    public class CommissionRow
    {
        /// <summary>One receipt behind the row, for the person's statement.</summary>
        public class Receipt
        {
            public DateTime Time;
            public int No;
            public string Kind = "";
            public long Sales, Base, Commission;
        }

        public string Staff = "";
        public string Name = "";
        public bool Unassigned;
        public int Receipts;
        public long Sales;
        /// <summary>The part of the sales commission is worked on.</summary>
        public long Base;
        public long Commission;
        public List<Receipt> Lines = new List<Receipt>();
    }
}
