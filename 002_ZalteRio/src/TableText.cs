using System;
using System.Text;

namespace ZalteRio
{
    /// <summary>Table labels as typed, stored and compared: "Table 3", " table  3" and "TABLE ٣"
    /// are the same table.</summary>
    public static class TableText
    {
        /// <summary>The comparable form of a label: trimmed, one space between words, lower case,
        /// Arabic-Indic and Persian digits read as 0-9.</summary>
        public static string Key(string table)
        {
            if (table == null) return "";
            StringBuilder sb = new StringBuilder(table.Length);
            bool space = false;
            foreach (char c0 in table.Trim())
            {
                char c = c0;
                if (c >= '\u0660' && c <= '\u0669') c = (char)('0' + (c - '\u0660'));
                else if (c >= '\u06F0' && c <= '\u06F9') c = (char)('0' + (c - '\u06F0'));
                if (char.IsWhiteSpace(c)) { space = true; continue; }
                if (space && sb.Length > 0) sb.Append(' ');
                space = false;
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>Whether two labels name the same table. Two blank labels are the same (no table).</summary>
        public static bool Same(string a, string b)
        {
            return Key(a) == Key(b);
        }

        /// <summary>A stored label as shown in a list: trimmed, with "takeaway" for a bill that has none.</summary>
        public static string Display(string table)
        {
            string t = (table ?? "").Trim();
            return t.Length == 0 ? L.T("takeaway") : t;
        }
    }
}
