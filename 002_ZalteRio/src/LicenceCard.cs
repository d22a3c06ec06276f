using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// A prepaid licence card as the owner types it: twenty base-32 characters (A-Z, 2-7),
    /// usually printed in fours. Parse checks only the form, so a plain mistype is told at once;
    /// whether the card is genuine and unused is the licence server's answer.
    /// </summary>
    public static class LicenceCard
    {
        public const int Length = 20;

        public enum Problem { None, Empty, TooShort, TooLong, NotBase32, Typo }

        /// <summary>The card's twenty characters, or null with the reason.</summary>
        public static string Parse(string typed, out Problem why)
        {
            why = Problem.None;
            var sb = new StringBuilder();
            foreach (char raw in typed ?? "")
            {
                char c = char.ToUpperInvariant(raw);
                if (c == '-' || c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\u200E' || c == '\u200F') continue;
                if ((c >= 'A' && c <= 'Z') || (c >= '2' && c <= '7')) { sb.Append(c); continue; }
                why = Problem.NotBase32;
                return null;
            }
            if (sb.Length == 0) { why = Problem.Empty; return null; }
            if (sb.Length < Length) { why = Problem.TooShort; return null; }
            if (sb.Length > Length) { why = Problem.TooLong; return null; }
            return sb.ToString();
        }

        public static string Parse(string typed)
        {
            Problem why;
            return Parse(typed, out why);
        }

        /// <summary>The card in groups of four ("ABCD-EFGH-...").</summary>
        public static string Format(string card)
        {
            string c = Parse(card) ?? (card ?? "");
            var sb = new StringBuilder();
            for (int i = 0; i < c.Length; i++)
            {
                if (i > 0 && i % 4 == 0) sb.Append('-');
                sb.Append(c[i]);
            }
            return sb.ToString();
        }
    }
}
