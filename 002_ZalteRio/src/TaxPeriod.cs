using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// The tax report's periods. <see cref="Kinds"/> are its buttons (text key "tax_" + kind):
    /// this month, last month, this quarter, last quarter, the month or the quarter of the date
    /// in the From picker, this year, and another period typed in the pickers ("custom").
    /// Month keys are "yyyy-MM", quarter keys "yyyy-Qn".
    /// </summary>
    public static class TaxPeriod
    {
        public static readonly string[] Kinds =
        {
            "this_month", "last_month", "this_quarter", "last_quarter", "month", "quarter", "this_year", "custom"
        };

        public static string MonthKey(DateTime d) { return d.ToString("yyyy-MM", CultureInfo.InvariantCulture); }

        public static int QuarterOf(DateTime d) { return (d.Month - 1) / 3 + 1; }

        public static string QuarterKey(DateTime d)
        {
            return d.Year.ToString(CultureInfo.InvariantCulture) + "-Q" + QuarterOf(d).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The dates of a period. "month" and "quarter" read <paramref name="key"/>;
        /// "custom" takes the dates given (swapped when reversed); the "this_" kinds end today;
        /// an unknown kind or unreadable key gives this month.</summary>
        public static void Resolve(string kind, string key, DateTime from, DateTime to, DateTime today, out DateTime f, out DateTime t)
        {
            today = today.Date;
            DateTime month = new DateTime(today.Year, today.Month, 1);
            DateTime quarter = new DateTime(today.Year, (QuarterOf(today) - 1) * 3 + 1, 1);
            switch (kind)
            {
                case "custom":
                    f = from.Date; t = to.Date;
                    if (t < f) { DateTime x = f; f = t; t = x; }
                    return;
                case "today":
                    f = t = today; return;
                case "last_month":
                    f = month.AddMonths(-1); t = month.AddDays(-1); return;
                case "this_quarter":
                    f = quarter; t = today; return;
                case "last_quarter":
                    f = quarter.AddMonths(-3); t = quarter.AddDays(-1); return;
                case "this_year":
                    f = new DateTime(today.Year, 1, 1); t = today; return;
                case "last_year":
                    f = new DateTime(today.Year - 1, 1, 1); t = new DateTime(today.Year - 1, 12, 31); return;
                case "month":
                    {
                        DateTime m;
                        if (DateTime.TryParseExact(key ?? "", "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out m))
                        {
                            f = m; t = m.AddMonths(1).AddDays(-1); return;
                        }
                        break;
                    }
                case "quarter":
                    {
                        string k = (key ?? "").Trim();
                        int y, q;
                        int at = k.IndexOf("-Q", StringComparison.OrdinalIgnoreCase);
                        if (at > 0 && int.TryParse(k.Substring(0, at), NumberStyles.None, CultureInfo.InvariantCulture, out y)
                            && int.TryParse(k.Substring(at + 2), NumberStyles.None, CultureInfo.InvariantCulture, out q)
                            && y >= 1 && y <= 9999 && q >= 1 && q <= 4)
                        {
                            f = new DateTime(y, (q - 1) * 3 + 1, 1); t = f.AddMonths(3).AddDays(-1); return;
                        }
                        break;
                    }
            }
            f = month; t = today;
        }
    }
}
