using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The label page geometry, shared by printing, the preview and the calibration screen:
    /// which item each page slot prints, which physical row a slot is, where each label sits on
    /// the page with the calibration applied, the content area inside it, and where the name,
    /// price, barcode and digits go.
    /// </summary>
    public static class LabelLayout
    {
        /// <summary>The pages for count items: each page a slot per row, holding the item's
        /// index or -1 when the last page has a spare row. Every column of a row prints the
        /// same item.</summary>
        public static List<int[]> Paginate(int count, LabelSpec spec)
        {
            int per = Math.Max(1, spec != null ? spec.RowsPerPage : 1);
            List<int[]> pages = new List<int[]>();
            for (int start = 0; start < count; start += per)
            {
                int[] slots = new int[per];
                for (int k = 0; k < per; k++) slots[k] = start + k < count ? start + k : -1;
                pages.Add(slots);
            }
            return pages;
        }

        /// <summary>The physical row (0 top, 1 bottom of a pair) a page slot prints on. A pair
        /// printed one row per page alternates: even pages the top row, odd pages the bottom.</summary>
        public static int RowOf(LabelSpec spec, int pageIndex, int slot)
        {
            if (spec != null && spec.Pair && spec.SplitRows) return Math.Abs(pageIndex) % 2;
            return slot;
        }

        /// <summary>Where one label sits on its page: its column, its row (with the pair gap
        /// between rows printed on one page), the row's own vertical calibration and the
        /// sideways shift.</summary>
        public static RectMm LabelRect(LabelSpec spec, LabelCalibration cal, int column, int row)
        {
            if (cal == null) cal = new LabelCalibration();
            double x = column * (spec.WidthMm + spec.ColumnGapMm) + cal.PairShiftX;
            double y = row == 0 ? cal.TopRowShift : cal.BottomRowOffset;
            if (spec.RowsPerPage > 1) y += row * (spec.HeightMm + cal.PairGap);
            return new RectMm(x, y, spec.WidthMm, spec.HeightMm);
        }

        /// <summary>The area inside a label that content may use: the paddings taken off and
        /// the shifts applied.</summary>
        public static RectMm ContentRect(RectMm label, LabelCalibration cal)
        {
            if (cal == null) cal = new LabelCalibration();
            double x = label.X + cal.PadLeft + cal.ShiftRight - cal.ShiftLeft;
            double y = label.Y + cal.PadTop + cal.ShiftDown - cal.ShiftUp;
            double w = Math.Max(1, label.W - cal.PadLeft - cal.PadRight);
            double h = Math.Max(1, label.H - cal.PadTop - cal.PadBottom);
            return new RectMm(x, y, w, h);
        }

        /// <summary>The font size, in points, that fills a text box of this height.</summary>
        public static double PtFor(double heightMm)
        {
            return Math.Max(4.5, Math.Min(18, heightMm / 0.40572));
        }

        /// <summary>
        /// Lays out one label. Text labels: two lines, the first a little taller. Barcode labels:
        /// the name and the price above the bars (on one line when the label is wide and short),
        /// the digits under the bars when there is room; the bars keep at least half the height.
        /// Without a symbol the name and price take the whole label.
        /// </summary>
        public static LabelBoxes Arrange(LabelSpec spec, LabelCalibration cal, RectMm label, LabelSymbol sym, int dpi)
        {
            if (cal == null) cal = new LabelCalibration();
            RectMm c = ContentRect(label, cal);
            double gap = Math.Max(0, cal.LineGap);
            LabelBoxes b = new LabelBoxes();
            b.Wide = c.W >= c.H * 2.2;
            b.Fit = BarcodeFit.For(null, c, dpi);

            if (spec != null && spec.TextOnly)
            {
                double h1 = Math.Max(0.5, (c.H - gap) * 0.55), h2 = Math.Max(0.5, c.H - gap - h1);
                b.Line1 = new RectMm(c.X, c.Y, c.W, h1);
                b.Line2 = new RectMm(c.X, c.Y + h1 + gap, c.W, h2);
                b.Line1Pt = PtFor(h1);
                b.Line2Pt = PtFor(h2);
                b.Name = b.Line1; b.Price = b.Line2;
                b.Bars = new RectMm(c.X, c.Bottom, c.W, 0);
                b.Digits = new RectMm(c.X, c.Bottom, c.W, 0);
                return b;
            }

            if (sym == null)
            {
                if (b.Wide)
                {
                    b.Name = new RectMm(c.X, c.Y, c.W, c.H);
                    b.Price = new RectMm(c.X, c.Y, c.W, c.H);
                }
                else
                {
                    double nh = Math.Max(0.5, (c.H - gap) * 0.55);
                    b.Name = new RectMm(c.X, c.Y, c.W, nh);
                    b.Price = new RectMm(c.X, c.Y + nh + gap, c.W, Math.Max(0.5, c.H - gap - nh));
                }
                b.Bars = new RectMm(c.X, c.Bottom, c.W, 0);
                b.Digits = new RectMm(c.X, c.Bottom, c.W, 0);
                b.Line1 = b.Name; b.Line2 = b.Price;
                b.Line1Pt = PtFor(b.Name.H); b.Line2Pt = PtFor(b.Price.H);
                return b;
            }

            // The digit line only where the label is tall enough to spare it.
            double digits = c.H >= 14 ? Math.Max(1.8, Math.Min(3.2, c.H * 0.14)) : 0;
            double textShare = b.Wide ? 0.30 : 0.46;
            double text = c.H * textShare;
            double barsH = c.H - text - digits - gap * (b.Wide ? 1 : 2) - (digits > 0 ? gap : 0);
            double minBars = c.H * 0.45;
            if (barsH < minBars)
            {
                // Text gives way first, then the digit line.
                double need = minBars - barsH;
                double giveText = Math.Min(need, Math.Max(0, text - c.H * 0.2));
                text -= giveText; need -= giveText;
                if (need > 0 && digits > 0) { double d = Math.Min(need, digits); digits -= d; need -= d; if (digits < 1.2) digits = 0; }
                barsH = Math.Max(1, c.H - text - digits - gap * (b.Wide ? 1 : 2) - (digits > 0 ? gap : 0));
            }
            double y = c.Y;
            if (b.Wide)
            {
                b.Name = new RectMm(c.X, y, c.W, text);
                b.Price = new RectMm(c.X, y, c.W, text);
                y += text + gap;
            }
            else
            {
                double nameH = text * 0.52, priceH = text - nameH;
                b.Name = new RectMm(c.X, y, c.W, nameH);
                y += nameH + gap;
                b.Price = new RectMm(c.X, y, c.W, priceH);
                y += priceH + gap;
            }
            b.Bars = new RectMm(c.X, y, c.W, barsH);
            y += barsH + (digits > 0 ? gap : 0);
            b.Digits = new RectMm(c.X, y, c.W, digits);
            b.Fit = BarcodeFit.For(sym, b.Bars, dpi);
            b.Line1 = b.Name; b.Line2 = b.Price;
            b.Line1Pt = PtFor(b.Name.H); b.Line2Pt = PtFor(b.Price.H);
            return b;
        }
    }
}
