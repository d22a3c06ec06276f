using System;

namespace ZalteRio
{
    /// <summary>Cells of an exported sales sheet (CSV opened in Excel).</summary>
    public static class SalesExport
    {
        /// <summary>A cell as written: null becomes "", and text that a spreadsheet would run as a formula
        /// (starting with = + - @, a tab or a carriage return) is quoted with a leading apostrophe.
        /// A plain negative number such as "-12.50" stays a number.</summary>
        public static string Cell(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            char c = s[0];
            if (c == '=' || c == '+' || c == '@' || c == '\t' || c == '\r') return "'" + s;
            if (c == '-')
            {
                decimal d;
                if (decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out d)) return s;
                return "'" + s;
            }
            return s;
        }
    }
}
