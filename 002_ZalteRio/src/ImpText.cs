using System;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>How the import reads a cell's text: tidied of invisible marks and doubled blanks,
    /// numbers with either decimal mark, thousands separators, Arabic or Persian digits and a
    /// currency sign, dates in the usual forms, yes/no words in English and Arabic.</summary>
    public static class ImpText
    {
        /// <summary>The text without byte order marks, zero-width or direction marks, with any
        /// blank (no-break space, tab, line break) as one space, trimmed.</summary>
        public static string Tidy(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            bool space = false;
            foreach (char c in s)
            {
                if (c == '\uFEFF' || c == '\u200B' || c == '\u200C' || c == '\u200D' || c == '\u200E' || c == '\u200F'
                    || (c >= '\u202A' && c <= '\u202E') || (c >= '\u2066' && c <= '\u2069')) continue;
                if (char.IsWhiteSpace(c) || c == '\u00A0' || char.IsControl(c)) { space = true; continue; }
                if (space && sb.Length > 0) sb.Append(' ');
                space = false;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Arabic-Indic and Persian digits as 0-9, the Arabic decimal and thousands marks
        /// as '.' and ','.</summary>
        public static string Digits(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
                else if (c >= '\u06F0' && c <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0')));
                else if (c == '\u066B') sb.Append('.');
                else if (c == '\u066C' || c == '\u060C') sb.Append(',');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>A number from a cell: "1,250.50", "1.250,50", "1 250", "12.5 EGP", "EGP 12.5",
        /// "-3", "(3)" for minus 3, "٢٥٠". False for blank or anything else.</summary>
        public static bool Number(string text, out decimal value)
        {
            value = 0m;
            string s = Digits(Tidy(text));
            // A currency or unit sign before or after the number is not part of it.
            int a = 0, b = s.Length;
            while (a < b && !IsNumberChar(s[a])) a++;
            while (b > a && !IsNumberChar(s[b - 1]) && s[b - 1] != ')') b--;
            s = s.Substring(a, b - a).Trim();
            if (s.Length == 0) return false;
            bool neg = false;
            if (s.StartsWith("(", StringComparison.Ordinal) && s.EndsWith(")", StringComparison.Ordinal)) { neg = true; s = s.Substring(1, s.Length - 2).Trim(); }
            if (s.StartsWith("-", StringComparison.Ordinal)) { neg = !neg; s = s.Substring(1).Trim(); }
            else if (s.StartsWith("+", StringComparison.Ordinal)) s = s.Substring(1).Trim();
            if (s.EndsWith("-", StringComparison.Ordinal)) { neg = !neg; s = s.Substring(0, s.Length - 1).Trim(); }
            StringBuilder sb = new StringBuilder();
            int digits = 0;
            foreach (char c in s)
            {
                if (c >= '0' && c <= '9') { sb.Append(c); digits++; }
                else if (c == '.' || c == ',') sb.Append(c);
                else if (c == ' ' || c == '\'') { }
                else return false;
            }
            if (digits == 0) return false;
            string n = sb.ToString();
            int lastDot = n.LastIndexOf('.'), lastComma = n.LastIndexOf(',');
            if (lastDot >= 0 && lastComma >= 0)
            {
                // The mark that comes last is the decimal one.
                if (lastDot > lastComma) n = n.Replace(",", "");
                else n = n.Replace(".", "").Replace(',', '.');
            }
            else if (lastComma >= 0)
            {
                // "1,250" (one comma, three digits after) is a thousand; "12,5" is twelve and a half.
                int after = n.Length - lastComma - 1;
                bool thousands = n.IndexOf(',') != lastComma || (after == 3 && lastComma > 0);
                n = thousands ? n.Replace(",", "") : n.Replace(',', '.');
            }
            else if (lastDot >= 0 && n.IndexOf('.') != lastDot) n = n.Replace(".", "");
            if (n.StartsWith(".", StringComparison.Ordinal)) n = "0" + n;
            if (!decimal.TryParse(n, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)) return false;
            if (neg) value = -value;
            return true;
        }

        static bool IsNumberChar(char c)
        {
            return (c >= '0' && c <= '9') || c == '.' || c == ',' || c == '-' || c == '+' || c == '(';
        }

        static readonly string[] DateForms = {
            "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy/MM/dd", "yyyy/M/d", "yyyy-M-d",
            "yyyyMMdd", "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy", "dd.MM.yyyy", "d.M.yyyy",
            "dd/MM/yy", "d/M/yy", "MM/yyyy", "M/yyyy", "yyyy-MM" };

        /// <summary>A date from a cell, day before month when it is ambiguous ("03/04/2025" is
        /// 3 April), unless <paramref name="monthFirst"/>. Month-and-year alone is the month's
        /// last day (a best-before date). False for blank or anything else.</summary>
        public static bool Date(string text, bool monthFirst, out DateTime value)
        {
            value = DateTime.MinValue;
            string s = Digits(Tidy(text));
            if (s.Length == 0) return false;
            string[] forms = DateForms;
            if (monthFirst)
            {
                forms = (string[])DateForms.Clone();
                for (int i = 0; i < forms.Length; i++)
                    if (forms[i].StartsWith("d", StringComparison.Ordinal))
                        forms[i] = forms[i].Replace("dd", "\u0001").Replace("d", "\u0002").Replace("MM", "dd").Replace("M", "d").Replace("\u0001", "MM").Replace("\u0002", "M");
            }
            if (DateTime.TryParseExact(s, forms, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out value))
            {
                if (s.Length <= 7 && (s.IndexOf('/') >= 0 || s.IndexOf('-') == 4)) value = value.AddMonths(1).AddDays(-1);
                return value.Year >= 1900 && value.Year <= 2200;
            }
            return false;
        }

        /// <summary>A yes/no cell: 1, yes, true, y, x, ✓, نعم; 0, no, false, n, لا. Null when it says neither.</summary>
        public static bool? YesNo(string text)
        {
            string s = Tidy(text).ToLowerInvariant();
            switch (s)
            {
                case "1": case "yes": case "y": case "true": case "x": case "on": case "✓": case "✔": case "نعم": case "oui": return true;
                case "0": case "no": case "n": case "false": case "off": case "لا": case "non": return false;
                default: return null;
            }
        }
    }
}
