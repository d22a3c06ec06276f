using System;

namespace ZalteRio
{
    /// <summary>Calendar days as the shop's country counts them.</summary>
    public static class LocalDay
    {
        // Countries whose working week starts on Saturday.
        static readonly string[] SaturdayFirst = { "EG", "SA", "AE", "KW", "QA", "BH", "OM", "JO", "IQ", "LY", "SY", "YE", "DZ", "SD", "PS", "LB", "AF" };

        /// <summary>The first day of the country's week: Saturday for the Arab countries,
        /// Monday elsewhere.</summary>
        public static DayOfWeek FirstDay
        {
            get
            {
                string code = "";
                try { code = (Host.Country.Code ?? "").Trim().ToUpperInvariant(); }
                catch { }
                return Array.IndexOf(SaturdayFirst, code) >= 0 ? DayOfWeek.Saturday : DayOfWeek.Monday;
            }
        }

        /// <summary>The first day of the week that holds <paramref name="d"/>, at midnight.</summary>
        public static DateTime WeekStart(DateTime d)
        {
            int back = ((int)d.DayOfWeek - (int)FirstDay + 7) % 7;
            return d.Date.AddDays(-back);
        }
    }
}
