using System;

namespace ZalteRio
{
    /// <summary>How suppliers keep their dates.</summary>
    public static class Scorecards
    {
        /// <summary>Whole days an order is past its expected date on the given day; 0 when it is
        /// not late or has no expected date (DateTime.MinValue).</summary>
        public static int DaysLate(DateTime expected, DateTime today)
        {
            if (expected == DateTime.MinValue) return 0;
            return Math.Max(0, (today.Date - expected.Date).Days);
        }
    }
}
