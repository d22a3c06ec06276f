using System;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The program's number and date formats. Everything a file, a wire or a URL carries is
    /// invariant: money with two decimals and a "." ("12.50"), quantities with up to three
    /// decimals ("1.5"), dates as "yyyy-MM-dd" (so they sort as text) and times as
    /// "yyyy-MM-dd HH:mm:ss". The parsers take what a person types: Arabic-Indic digits, the
    /// Arabic decimal mark and a comma used as the decimal point.
    /// </summary>
    public static class Fmt
    {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public const string DateFormat = "yyyy-MM-dd";
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        static readonly string[] DateForms =
        {
            "yyyy-MM-dd", "yyyy-M-d", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd'T'HH:mm:ss",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", "yyyy/MM/dd", "yyyy/M/d", "yyyyMMdd",
            "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy", "dd.MM.yyyy", "d.M.yyyy",
            "dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss",
        };

        public static bool IsBlank(string s) { return string.IsNullOrWhiteSpace(s); }

        /// <summary>Money as data: two decimals, invariant, no grouping ("1250.50", "-3.00").</summary>
        public static string Money(decimal v) { return ZalteRio.Money.Round(v).ToString("0.00", Inv); }

        /// <summary>Money with the shop's currency after it ("12.50 EGP"); the currency is the
        /// "currency" setting, else the country's symbol in the interface language.</summary>
        public static string MoneyCur(decimal v)
        {
            string cur = Currency();
            return cur.Length == 0 ? Money(v) : Money(v) + " " + cur;
        }

        static string Currency()
        {
            string def = "";
            try
            {
                CountryProfile c = Host.Country;
                if (c != null) def = L.IsArabic ? c.CurrencySymbolAr : c.CurrencySymbolEn;
            }
            catch (Exception) { }
            try
            {
                ISettings s = Host.Settings;
                if (s != null) return (s.Get("currency", def) ?? "").Trim();
            }
            catch (Exception) { }
            return def ?? "";
        }

        /// <summary>A quantity: up to three decimals, no trailing zeros, invariant, so it is also
        /// a valid JSON number ("2", "1.5", "-0.25").</summary>
        public static string Qty(decimal v) { return Math.Round(v, 3, MidpointRounding.AwayFromZero).ToString("0.###", Inv); }

        /// <summary>A quantity followed by its unit when there is one ("1.5 kg").</summary>
        public static string Qty(decimal v, string unit)
        {
            return IsBlank(unit) ? Qty(v) : Qty(v) + " " + unit.Trim();
        }

        public static string Date(DateTime d) { return d.ToString(DateFormat, Inv); }

        public static string DateTime(DateTime d) { return d.ToString(DateTimeFormat, Inv); }

        /// <summary>The date, or "" for DateTime.MinValue (no date).</summary>
        public static string DateOrEmpty(DateTime d) { return d == System.DateTime.MinValue ? "" : Date(d); }

        public static string DateOrEmpty(DateTime? d) { return d.HasValue ? DateOrEmpty(d.Value) : ""; }

        /// <summary>A date as the screens show it.</summary>
        public static string DateShown(DateTime d) { return d.ToString("yyyy-MM-dd", Inv); }

        /// <summary>A date and time as the screens show it, to the minute.</summary>
        public static string DateTimeShown(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm", Inv); }

        public static string Time(DateTime d) { return d.ToString("HH:mm", Inv); }

        /// <summary>Marks the text left-to-right, so a date or number keeps its order inside
        /// right-to-left text.</summary>
        public static string Ltr(string s) { return "\u200E" + (s ?? "") + "\u200E"; }

        /// <summary>The date and time format a printed receipt uses: the country's date order.</summary>
        public static string ReceiptDateFormat()
        {
            string f = null;
            try { if (Host.Country != null) f = Host.Country.DateFormat; } catch (Exception) { }
            if (IsBlank(f)) f = "yyyy-MM-dd";
            return f + " HH:mm";
        }

        /// <summary>Typed or stored money; the fallback when blank or not a number.</summary>
        public static decimal ParseMoney(string s, decimal def)
        {
            decimal v;
            return TryNumber(s, out v) ? v : def;
        }

        public static decimal ParseMoney(string s) { return ParseMoney(s, 0m); }

        public static decimal ParseQty(string s, decimal def)
        {
            decimal v;
            return TryNumber(s, out v) ? v : def;
        }

        public static decimal ParseQty(string s) { return ParseQty(s, 0m); }

        /// <summary>A stored or typed date ("2024-05-31", "31/05/2024", also with a time);
        /// DateTime.MinValue when blank or unreadable.</summary>
        public static DateTime ParseDate(string s)
        {
            string t = Digits(s).Trim();
            if (t.Length == 0) return System.DateTime.MinValue;
            DateTime d;
            if (System.DateTime.TryParseExact(t, DateForms, Inv, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
            DateTimeOffset o;
            if (DateTimeOffset.TryParse(t, Inv, DateTimeStyles.AllowWhiteSpaces, out o) && t.Length >= 10 && char.IsDigit(t[0]))
                return o.DateTime;
            return System.DateTime.MinValue;
        }

        /// <summary>Reads a number the way a person types it.</summary>
        public static bool TryNumber(string s, out decimal v)
        {
            v = 0m;
            string t = Digits(s).Replace(" ", "").Replace("\u00A0", "").Replace("\u066C", "").Replace("\u066B", ".");
            if (t.Length == 0) return false;
            if (t.IndexOf('.') >= 0) t = t.Replace(",", "");
            else if (t.IndexOf(',') >= 0 && t.IndexOf(',') == t.LastIndexOf(',') && t.Length - t.IndexOf(',') - 1 != 3) t = t.Replace(',', '.');
            else t = t.Replace(",", "");
            return decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out v);
        }

        /// <summary>Arabic-Indic and Eastern Arabic-Indic digits as ASCII digits.</summary>
        static string Digits(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = null;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                char r = c;
                if (c >= '\u0660' && c <= '\u0669') r = (char)('0' + (c - '\u0660'));
                else if (c >= '\u06F0' && c <= '\u06F9') r = (char)('0' + (c - '\u06F0'));
                else if (c == '\u2212') r = '-';
                if (r != c && sb == null) sb = new StringBuilder(s, 0, i, s.Length);
                if (sb != null) sb.Append(r);
            }
            return sb == null ? s : sb.ToString();
        }
    }
}
