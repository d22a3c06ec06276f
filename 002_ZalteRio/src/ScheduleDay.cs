using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// One working day of a weekly schedule: the weekday (0 = Sunday, as DayOfWeek) and the
    /// start and end as minutes after midnight. An end before the start runs past midnight.
    /// </summary>
    public class ScheduleDay
    {
        public int Day;
        public int From;
        public int To;

        /// <summary>Minutes of the day, the end past midnight counted on.</summary>
        public int Minutes { get { return To > From ? To - From : To + 1440 - From; } }

        /// <summary>Minutes after midnight as "HH:mm"; "" for a negative value.</summary>
        public static string Hm(int minutes)
        {
            if (minutes < 0) return "";
            minutes %= 1440;
            return (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":"
                + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>"9:30", "09:30", "0930", "9.30" or "9" as minutes after midnight; -1 when the
        /// text is not a time of day.</summary>
        public static int ParseHm(string text)
        {
            string s = (text ?? "").Trim();
            if (s.Length == 0) return -1;
            int h, m = 0;
            int sep = s.IndexOfAny(new[] { ':', '.', 'h', 'H' });
            if (sep >= 0)
            {
                string hs = s.Substring(0, sep), ms = s.Substring(sep + 1);
                if (!Digits(hs) || !Digits(ms) || hs.Length == 0 || hs.Length > 2 || ms.Length != 2) return -1;
                h = int.Parse(hs, CultureInfo.InvariantCulture);
                m = int.Parse(ms, CultureInfo.InvariantCulture);
            }
            else
            {
                if (!Digits(s) || s.Length > 4) return -1;
                if (s.Length <= 2) h = int.Parse(s, CultureInfo.InvariantCulture);
                else
                {
                    h = int.Parse(s.Substring(0, s.Length - 2), CultureInfo.InvariantCulture);
                    m = int.Parse(s.Substring(s.Length - 2), CultureInfo.InvariantCulture);
                }
            }
            if (h == 24 && m == 0) return 0;
            if (h < 0 || h > 23 || m < 0 || m > 59) return -1;
            return h * 60 + m;
        }

        static bool Digits(string s)
        {
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }
    }
}
