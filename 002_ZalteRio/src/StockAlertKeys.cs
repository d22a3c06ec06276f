using System;

namespace ZalteRio
{
    /// <summary>The stock-alert settings: cost_rise_pct (a cost rise above this percent is
    /// flagged, 0 = off; default 10), margin_floor_pct (the gross margin to protect, 0 = off),
    /// slow_days (not sold for this many days = slow, 7..365, default 45), slow_mail ("off",
    /// "daily" or "weekly": when the day's summary carries the slow-stock block).</summary>
    public static class StockAlertKeys
    {
        public static int RisePct(ISettings s)
        {
            return Math.Max(0, Math.Min(500, s != null ? s.GetInt("cost_rise_pct", 10) : 10));
        }

        public static int FloorPct(ISettings s)
        {
            return Math.Max(0, Math.Min(95, s != null ? s.GetInt("margin_floor_pct", 0) : 0));
        }

        public static int SlowDays(ISettings s)
        {
            return Math.Max(7, Math.Min(365, s != null ? s.GetInt("slow_days", 45) : 45));
        }

        public static string SlowMail(ISettings s)
        {
            string v = s != null ? (s.Get("slow_mail", "weekly") ?? "").Trim().ToLowerInvariant() : "weekly";
            return v == "daily" || v == "off" ? v : "weekly";
        }

        // Countries whose week starts on Saturday (the Arab working week).
        static readonly string[] SaturdayFirst = { "EG", "SA", "AE", "KW", "QA", "BH", "OM", "JO", "IQ", "LY", "SY", "YE", "DZ", "SD", "PS", "LB", "AF" };

        /// <summary>The first day of the week that holds the date, as the country counts
        /// weeks: Saturday in the Arab countries, Monday elsewhere.</summary>
        public static DateTime WeekStart(DateTime day, CountryProfile country)
        {
            string code = country != null ? (country.Code ?? "").Trim().ToUpperInvariant() : "";
            DayOfWeek first = Array.IndexOf(SaturdayFirst, code) >= 0 ? DayOfWeek.Saturday : DayOfWeek.Monday;
            int back = ((int)day.DayOfWeek - (int)first + 7) % 7;
            return day.Date.AddDays(-back);
        }
    }
}
