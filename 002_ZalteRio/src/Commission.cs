using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>Commission helpers shared by the staff desk and HR.</summary>
    public static class Commission
    {
        /// <summary>The key of a commission period, "from..to" as days; the same dates always give
        /// the same key, so a period is posted or approved only once.</summary>
        public static string PeriodKey(DateTime from, DateTime to)
        {
            return from.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".."
                + to.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
