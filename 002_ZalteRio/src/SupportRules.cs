using System;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The small rules of a remote support session: the session code the shop reads out (12
    /// digits, shown in groups of four), the secrets (hex), the toast line an edit shows at the
    /// till, and the line each event leaves in Data\support-log.tsv.
    /// </summary>
    public static class SupportRules
    {
        public const int CodeDigits = 12;

        /// <summary>12 digits from random bytes (at least 8 are used), with no separators.</summary>
        public static string SessionCode(byte[] random)
        {
            if (random == null || random.Length < 5) throw new ArgumentException("not enough random bytes for a session code");
            ulong n = 0;
            for (int i = 0; i < Math.Min(8, random.Length); i++) n = (n << 8) | random[i];
            ulong mod = 1;
            for (int i = 0; i < CodeDigits; i++) mod *= 10;
            return (n % mod).ToString(CultureInfo.InvariantCulture).PadLeft(CodeDigits, '0');
        }

        /// <summary>A secret from random bytes: lowercase hex.</summary>
        public static string Secret(byte[] random)
        {
            if (random == null || random.Length < 16) throw new ArgumentException("not enough random bytes for a secret");
            return TillSigning.Hex(random);
        }

        /// <summary>The code as read out: groups of four digits ("1234 5678 9012"); an empty
        /// code stays empty.</summary>
        public static string Display(string code)
        {
            string c = (code ?? "").Trim();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < c.Length; i++)
            {
                if (i > 0 && i % 4 == 0) sb.Append(' ');
                sb.Append(c[i]);
            }
            return sb.ToString();
        }

        /// <summary>What the till shows when the support person changed something: the field,
        /// the item and the values before and after.</summary>
        public static string Toast(string field, string item, string before, string after)
        {
            string b = Short(before), a = Short(after);
            string what = string.IsNullOrEmpty(item) ? (field ?? "") : (field ?? "") + " · " + item;
            string t = SupportText.T("sup_toast", what, b.Length == 0 ? "—" : b, a.Length == 0 ? "—" : a);
            // With no text for the key, L hands the key back: the plain line is used instead.
            if (t.StartsWith("sup_toast", StringComparison.Ordinal))
                t = what + ": " + (b.Length == 0 ? "—" : b) + " → " + (a.Length == 0 ? "—" : a);
            return t;
        }

        private static string Short(string v)
        {
            string s = Tsv.Clean(v);
            return s.Length > 60 ? s.Substring(0, 57) + "..." : s;
        }

        /// <summary>One tab-separated log line: time, admin, session code, what, item id, item,
        /// field, before, after. Tabs and line breaks inside values become spaces.</summary>
        public static string LogLine(DateTime at, string admin, string code, string what, string itemId,
            string item, string field, string before, string after)
        {
            return string.Join("\t", new string[]
            {
                at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Tsv.Clean(admin), Tsv.Clean(code), Tsv.Clean(what), Tsv.Clean(itemId), Tsv.Clean(item),
                Tsv.Clean(field), Tsv.Clean(before), Tsv.Clean(after),
            });
        }
    }
}
