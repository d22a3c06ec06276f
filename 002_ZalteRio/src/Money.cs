using System;

namespace ZalteRio
{
    /// <summary>
    /// Money in whole minor units: the files and the wire keep amounts as integers (12.50 is
    /// 1250; piastres are the Egyptian name of the same hundredths), quantities in thousandths
    /// (1.5 is 1500) and rates in hundredths of a percent (14% is 1400). Rounding is to the
    /// nearest unit with halves away from zero, so 0.005 becomes 0.01 and -0.005 becomes -0.01.
    /// </summary>
    public static class Money
    {
        public const int MinorDigits = 2;
        const decimal MinorPerUnit = 100m;

        /// <summary>An amount rounded to the minor unit.</summary>
        public static decimal Round(decimal v) { return Math.Round(v, MinorDigits, MidpointRounding.AwayFromZero); }

        public static long ToMinor(decimal v) { return (long)Math.Round(v * MinorPerUnit, 0, MidpointRounding.AwayFromZero); }

        public static decimal FromMinor(long minor) { return minor / MinorPerUnit; }

        public static long ToPiastres(decimal v) { return ToMinor(v); }

        public static decimal FromPiastres(long p) { return FromMinor(p); }

        public static long ToThousandths(decimal v) { return (long)Math.Round(v * 1000m, 0, MidpointRounding.AwayFromZero); }

        public static decimal FromThousandths(long t) { return t / 1000m; }

        /// <summary>A percentage in hundredths of a percent: 14 gives 1400, 12.5 gives 1250.</summary>
        public static long ToPctHundredths(decimal pct) { return (long)Math.Round(pct * 100m, 0, MidpointRounding.AwayFromZero); }

        public static decimal FromPctHundredths(long h) { return h / 100m; }
    }
}
