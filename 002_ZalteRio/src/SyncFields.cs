using System.Globalization;

namespace ZalteRio
{
    /// <summary>Reads the values desktop sync keeps for shared product fields back into figures:
    /// money travels in minor units ("1250" = 12.50) and quantities in thousandths ("1500" = 1.5).
    /// A value that is not a whole number reads as 0.</summary>
    public static class SyncFields
    {
        public static decimal ToMoney(string v)
        {
            return Money.FromMinor(Whole(v));
        }

        public static decimal ToQty(string v)
        {
            return Money.FromThousandths(Whole(v));
        }

        private static long Whole(string v)
        {
            long n;
            return long.TryParse((v ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0L;
        }
    }
}
