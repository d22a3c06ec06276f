using System;

namespace ZalteRio
{
    /// <summary>One day's labour against sales: minutes scheduled and worked, what the worked
    /// time cost, sales and receipts (money in minor units).</summary>
    public class LabourDay
    {
        public DateTime Day;
        public int ScheduledMin;
        public int WorkedMin;
        public long Cost;
        public long Sales;
        public int Receipts;

        /// <summary>Labour cost as a percent of sales.</summary>
        public decimal LabourPct { get { return Sales > 0 ? Math.Round(Cost * 100m / Sales, 1) : 0m; } }
        /// <summary>Sales per labour hour.</summary>
        public long Splh { get { return WorkedMin > 0 ? (long)Math.Round(Sales * 60m / WorkedMin) : 0; } }
    }
}
