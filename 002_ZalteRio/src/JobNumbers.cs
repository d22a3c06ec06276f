using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>How job and piece numbers are written: "J-0012" for the twelfth job of series J,
    /// "J-0012-3" for its third piece (the code on the piece's tag).</summary>
    public static class JobNumbers
    {
        public const int Digits = 4;

        public static string Format(string series, long seq)
        {
            return TillSeries.Text(series, seq, Digits);
        }

        public static string Piece(string number, int n)
        {
            return (number ?? "") + "-" + n.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The job number a piece code belongs to ("J-0012-3" → "J-0012"); the code
        /// itself when it is not a piece code.</summary>
        public static string JobOf(string code)
        {
            string c = (code ?? "").Trim();
            int dash = c.LastIndexOf('-');
            if (dash <= 0 || dash == c.Length - 1) return c;
            for (int i = dash + 1; i < c.Length; i++) if (c[i] < '0' || c[i] > '9') return c;
            // A job number has one dash (series-number); a piece code has two.
            return c.IndexOf('-') < dash ? c.Substring(0, dash) : c;
        }
    }
}
