using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// Moments as the data files keep them: ISO 8601 local wall time with its UTC offset and
    /// milliseconds ("2024-05-31T14:05:09.250+03:00"), so a stamp read anywhere names the same
    /// instant and still shows the shop's own clock time.
    /// </summary>
    public static class Stamps
    {
        public const string IsoFormat = "yyyy-MM-dd'T'HH:mm:ss.fffzzz";

        static readonly string[] Forms =
        {
            "yyyy-MM-dd'T'HH:mm:ss.fffzzz", "yyyy-MM-dd'T'HH:mm:sszzz", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mmzzz",
        };

        /// <summary>The canonical text of a moment.</summary>
        public static string Iso(DateTimeOffset at) { return at.ToString(IsoFormat, CultureInfo.InvariantCulture); }

        /// <summary>The text of a wall-clock time in a zone, with the offset that zone had then.</summary>
        public static string IsoAt(DateTime wall, TimeZoneInfo zone)
        {
            TimeZoneInfo z = zone ?? TimeZoneInfo.Local;
            DateTime w = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
            TimeSpan off;
            try { off = z.GetUtcOffset(w); }
            catch (ArgumentException) { off = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now); }
            return Iso(new DateTimeOffset(w, off));
        }

        /// <summary>Reads a stamp's time, or a time written with a fixed offset or "Z".</summary>
        public static bool TryParseIso(string s, out DateTimeOffset at)
        {
            at = DateTimeOffset.MinValue;
            if (string.IsNullOrWhiteSpace(s)) return false;
            string t = s.Trim();
            if (DateTimeOffset.TryParseExact(t, Forms, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out at)) return true;
            // Anything else must at least look like an ISO date.
            if (t.Length < 10 || t[4] != '-' || t[7] != '-') { at = DateTimeOffset.MinValue; return false; }
            if (DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out at)) return true;
            at = DateTimeOffset.MinValue;
            return false;
        }

        /// <summary>The moment as this computer's local wall time, for showing and reports.</summary>
        public static DateTime Local(DateTimeOffset at)
        {
            return DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(at, TimeZoneInfo.Local).DateTime, DateTimeKind.Local);
        }

        /// <summary>A stamp from a given till, sequence and moment.</summary>
        public static Stamp Make(string till, long seq, DateTimeOffset at)
        {
            return new Stamp { Till = till ?? "", Seq = seq, At = Iso(at) };
        }
    }
}
