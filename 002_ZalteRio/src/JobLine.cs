using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One line of a job: an item brought in (a shirt, a phone), a part or the labour.
    /// Qty is in thousandths, prices in minor units per unit.</summary>
    public class JobLine
    {
        public string Pid = "";
        public string Name = "";
        public string Cat = "";
        public long Qty;
        /// <summary>The unit price charged (the express price when the line is express).</summary>
        public long Price;
        /// <summary>The shop's list price, kept to tell a hand-set price from the list one.</summary>
        public long ListPrice;
        public bool Express;
        /// <summary>"" for an item brought in, "part" for a repair part, "labour" for work.</summary>
        public string Kind = "";
        /// <summary>The condition tags ticked on the line (keys).</summary>
        public List<string> Tags = new List<string>();
        public string Note = "";
        /// <summary>The piece numbers given at intake, one tag each.</summary>
        public List<string> Pieces = new List<string>();

        /// <summary>The pieces the line brings in: one per whole unit (a part of a unit counts
        /// as a piece); parts and labour bring none.</summary>
        public int PieceCount
        {
            get
            {
                if (Kind == "part" || Kind == "labour" || Qty <= 0) return 0;
                long n = (Qty + 999) / 1000;
                return n > 500 ? 500 : (int)n;
            }
        }

        /// <summary>The line's money: unit price × quantity, rounded as a sale line rounds.</summary>
        public long Total { get { return JobMath.LineTotal(Price, Qty); } }
    }
}
