using System;
using System.Text;

namespace ZalteRio
{
    /// <summary>What may be kept of a card payment typed by hand: the card's last four digits
    /// (whatever was typed, even a whole card number, only the last four are kept) and the
    /// approval code. Arabic-Indic digits are read as digits.</summary>
    public static class CardMask
    {
        /// <summary>The last four digits typed; "" when fewer than four digits were typed.</summary>
        public static string Last4(string typed)
        {
            string d = Digits(typed, false);
            return d.Length < 4 ? "" : d.Substring(d.Length - 4);
        }

        /// <summary>An approval code: its letters and digits, upper case, at most max of them.</summary>
        public static string Code(string typed, int max)
        {
            string c = Digits(typed, true).ToUpperInvariant();
            if (max > 0 && c.Length > max) c = c.Substring(0, max);
            return c;
        }

        static string Digits(string s, bool letters)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in s ?? "")
            {
                if (ch >= '0' && ch <= '9') sb.Append(ch);
                else if (ch >= '\u0660' && ch <= '\u0669') sb.Append((char)('0' + (ch - '\u0660')));
                else if (ch >= '\u06F0' && ch <= '\u06F9') sb.Append((char)('0' + (ch - '\u06F0')));
                else if (letters && ch < 128 && char.IsLetter(ch)) sb.Append(ch);
            }
            return sb.ToString();
        }
    }
}
