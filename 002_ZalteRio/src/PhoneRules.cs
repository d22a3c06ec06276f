using System;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Phone numbers as people type them ("0100 123 4567", "+20 100 123 4567", "00201001234567",
    /// with Arabic-Indic digits): the digits alone, the local form with the trunk 0 and the
    /// international form a wa.me link needs, by the shop's country (Host.Country).
    /// </summary>
    public static class PhoneRules
    {
        /// <summary>Only the digits, Arabic-Indic digits read as 0-9.</summary>
        public static string Digits(string phone)
        {
            var sb = new StringBuilder();
            foreach (char c in phone ?? "")
            {
                if (c >= '0' && c <= '9') sb.Append(c);
                else if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
                else if (c >= '\u06F0' && c <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0')));
            }
            return sb.ToString();
        }

        static CountryProfile Country()
        {
            try { return Host.Country ?? CountryProfile.Egypt; } catch (Exception) { return CountryProfile.Egypt; }
        }

        /// <summary>The number with its country code and without "+" or "00" ("201001234567"):
        /// a number written with "+" or "00" keeps the code it names; a local number (with or
        /// without its trunk 0) gets the shop's country code.</summary>
        public static string International(string phone)
        {
            string raw = (phone ?? "").Trim();
            string d = Digits(raw);
            if (d.Length == 0) return "";
            if (raw.StartsWith("+", StringComparison.Ordinal) || raw.StartsWith("\u200E+", StringComparison.Ordinal)) return d;
            if (d.StartsWith("00", StringComparison.Ordinal)) return d.Substring(2);
            CountryProfile c = Country();
            string dial = c.DialCode ?? "";
            if (dial.Length == 0) return d;
            if (d.StartsWith(dial, StringComparison.Ordinal) && d.Length == dial.Length + c.NationalDigits) return d;
            if (d.StartsWith("0", StringComparison.Ordinal)) return dial + d.TrimStart('0');
            if (d.Length == c.NationalDigits) return dial + d;
            return d;
        }

        /// <summary>The number as dialled inside the shop's country ("01001234567"); a foreign
        /// number stays in its international digits.</summary>
        public static string Local(string phone)
        {
            string i = International(phone);
            if (i.Length == 0) return "";
            CountryProfile c = Country();
            string dial = c.DialCode ?? "";
            if (dial.Length > 0 && i.StartsWith(dial, StringComparison.Ordinal) && i.Length == dial.Length + c.NationalDigits)
                return "0" + i.Substring(dial.Length);
            return i;
        }

        /// <summary>A wa.me link that opens a chat with the number and the text filled in; ""
        /// when the number is too short to be one.</summary>
        public static string WhatsAppLink(string phone, string text)
        {
            string i = International(phone);
            if (i.Length < 8) return "";
            return "https://wa.me/" + i + "?text=" + Uri.EscapeDataString(text ?? "");
        }
    }
}
