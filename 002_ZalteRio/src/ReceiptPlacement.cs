using System;

namespace ZalteRio
{
    /// <summary>Where a receipt's content goes across the paper. The page a print job gets has
    /// its origin at the printer's hard margin; the content is a column WidthMm wide, centred on
    /// the paper and kept inside the printable area the driver reports, then nudged by the
    /// shop's own shift.</summary>
    public static class ReceiptPlacement
    {
        /// <summary>Below this a driver's printable width is not a measurement.</summary>
        public const double MinMeasuredMm = 10;

        public sealed class Result
        {
            /// <summary>Whether the driver gave a printable width (else the paper's usual one is assumed).</summary>
            public bool Measured;
            /// <summary>The printable width: the driver's, or the usual one for the paper.</summary>
            public double PrintableMm;
            /// <summary>The width the content is laid out in.</summary>
            public double WidthMm;
            /// <summary>How far right of the page's origin the content starts.</summary>
            public double OffsetMm;
        }

        /// <summary>The usual printable width of a paper: 48 mm on 58 mm paper (never more than
        /// the paper less 8 mm), 72 mm on 80 mm paper, the paper less 8 mm on wider rolls.</summary>
        public static double UsualPrintableMm(int paperMm)
        {
            if (paperMm <= 58) return Math.Max(10, Math.Min(48, paperMm - 8));
            if (paperMm <= 80) return 72;
            return paperMm - 8;
        }

        /// <param name="paperMm">the roll's width</param>
        /// <param name="wantedMm">the printable width set in the settings; 0 = follow the driver</param>
        /// <param name="measuredMm">the printable width the driver reports; 0 = none</param>
        /// <param name="driverMarginMm">the driver's hard left margin</param>
        /// <param name="shiftMm">the shop's nudge, − left, + right</param>
        public static Result Compute(int paperMm, double wantedMm, double measuredMm, double driverMarginMm, double shiftMm)
        {
            Result r = new Result();
            r.Measured = measuredMm >= MinMeasuredMm;
            r.PrintableMm = r.Measured ? measuredMm : UsualPrintableMm(paperMm);
            r.WidthMm = wantedMm > 0 ? wantedMm : r.PrintableMm;

            // Centred on the paper, in the coordinates of a page that starts at the hard margin.
            double offset = (paperMm - r.WidthMm) / 2.0 - Math.Max(0, driverMarginMm);
            // A measured area is where the head can print: the column is kept inside it.
            if (r.Measured) offset = Math.Max(0, Math.Min(offset, Math.Max(0, r.PrintableMm - r.WidthMm)));
            else offset = Math.Max(0, offset);
            r.OffsetMm = offset + shiftMm;
            return r;
        }
    }
}
