using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The instalment settings as the settings hold them.</summary>
    public static class InsKeys
    {
        public const int DefaultMax = 12, Ceiling = 60;

        /// <summary>The most instalments one plan may have (ins_max): 1 to 60, 12 when unset or
        /// unreadable.</summary>
        public static int Max(string setting)
        {
            int n;
            if (!int.TryParse((setting ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return DefaultMax;
            return Math.Max(1, Math.Min(Ceiling, n));
        }
    }
}
