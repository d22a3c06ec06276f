using System;

namespace ZalteRio
{
    /// <summary>The VAT sums of deposits and mark-ups, in minor units, rates in hundredths of a
    /// percent; halves round away from zero.</summary>
    public static class DvtMath
    {
        /// <summary>The VAT that goes with <paramref name="amount"/> of what is left of an
        /// advance: its share of the VAT left, all of it when the amount takes all that is left.
        /// 1000 left holding 140 VAT, 500 of it gives 70.</summary>
        public static long Part(long left, long vatLeft, long amount)
        {
            if (amount <= 0 || vatLeft <= 0 || left <= 0) return 0;
            if (amount >= left) return vatLeft;
            return (long)Math.Round((decimal)vatLeft * amount / left, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>The VAT inside a gross amount (VAT included) at a rate: of the part of it that
        /// is not exempt, less VAT already charged on it; never below zero. 1140 at 14% gives 140.</summary>
        public static long TakeVat(long gross, long pctH, long exempt, long already)
        {
            if (gross <= 0 || pctH <= 0) return 0;
            long taxable = Math.Max(0L, gross - Math.Max(0L, exempt));
            long vat = (long)Math.Round((decimal)taxable * pctH / (10000m + pctH), 0, MidpointRounding.AwayFromZero);
            return Math.Max(0L, vat - Math.Max(0L, already));
        }
    }
}
