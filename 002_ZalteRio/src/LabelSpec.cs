using System;

namespace ZalteRio
{
    /// <summary>
    /// The geometry of one label stock, in millimetres: the label's width and height, how many
    /// labels sit side by side (columns, with the gap between them), whether the stock carries
    /// a pair of rows (two labels one above the other on one backing), whether the content is
    /// turned a quarter-turn, and the style ("barcode" = name, price and barcode; "text" = two
    /// text lines). A pair is printed as one page of two rows, or, with SplitRows, as one page
    /// per row (for drivers that see every row as its own label).
    /// </summary>
    public sealed class LabelSpec
    {
        public string Key = "custom";
        public double WidthMm;
        public double HeightMm;
        public int Columns = 1;
        public double ColumnGapMm;
        public int Rows = 1;
        public bool Rotate;
        public string Style = "barcode";
        public bool SplitRows;

        public LabelSpec() { }

        public LabelSpec(string key, double widthMm, double heightMm, int columns, double columnGapMm, int rows, bool rotate, string style)
        {
            Key = string.IsNullOrEmpty(key) ? "custom" : key;
            WidthMm = Math.Max(1, widthMm);
            HeightMm = Math.Max(1, heightMm);
            Columns = Math.Max(1, Math.Min(12, columns));
            ColumnGapMm = Math.Max(0, columnGapMm);
            Rows = Math.Max(1, Math.Min(2, rows));
            Rotate = rotate;
            Style = style == "text" ? "text" : "barcode";
        }

        /// <summary>Two rows of labels on one backing.</summary>
        public bool Pair { get { return Rows > 1; } }

        /// <summary>Text-only labels: two lines of text and no barcode.</summary>
        public bool TextOnly { get { return Style == "text"; } }

        /// <summary>Label rows on one printed page: two for a pair printed together, else one.</summary>
        public int RowsPerPage { get { return Pair && !SplitRows ? 2 : 1; } }

        /// <summary>The page width: every column and the gaps between them.</summary>
        public double PageWidthMm { get { return Columns * WidthMm + (Columns - 1) * ColumnGapMm; } }

        /// <summary>The page height: the rows on a page and the calibrated gap between them.</summary>
        public double PageHeightMm(LabelCalibration cal)
        {
            if (RowsPerPage < 2) return HeightMm;
            double gap = cal != null ? cal.PairGap : 0;
            return Math.Max(HeightMm, 2 * HeightMm + gap);
        }

        public LabelSpec Copy()
        {
            return (LabelSpec)MemberwiseClone();
        }
    }
}
