using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The HR module's small text helpers: cut a field to length, and days as yyyy-MM-dd.</summary>
    public static class HrKeys
    {
        /// <summary>Trimmed and at most max characters; null gives "".</summary>
        public static string Cut(string s, int max)
        {
            if (s == null) return "";
            string t = s.Trim();
            return t.Length > max ? t.Substring(0, max).TrimEnd() : t;
        }

        /// <summary>A day as it is stored: 2024-05-31.</summary>
        public static string Day(DateTime d)
        {
            return d.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>A decimal as stored in JSON text: invariant, no trailing zeros.</summary>
        public static string Dec(decimal d) { return d.ToString("0.####", CultureInfo.InvariantCulture); }

        /// <summary>A stored decimal back; 0 for blank or unreadable text.</summary>
        public static decimal Dec(string s)
        {
            decimal d;
            return decimal.TryParse((s ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }

        /// <summary>A stored day back as a date; DateTime.MinValue for blank or unreadable text.
        /// A full ISO moment is read as its own calendar day.</summary>
        public static DateTime ParseDay(string s)
        {
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            string t = s.Trim();
            DateTime d;
            if (t.Length >= 10 && DateTime.TryParseExact(t.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d.Date;
            return DateTime.MinValue;
        }
    }
}
