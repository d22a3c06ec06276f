using System;
using System.Text;

namespace ZalteRio
{
    /// <summary>Staff sign-in cards read by a keyboard-style reader.</summary>
    public static class Cards
    {
        /// <summary>A reader types a whole card within this many milliseconds between keys; a
        /// longer pause starts a new card (a person typing is slower).</summary>
        public const int GapMs = 80;

        /// <summary>The card code as stored and compared: the track sentinels (% ; ? and a
        /// trailing LRC), spaces and control characters removed, letters upper-cased. Never null.</summary>
        public static string Normalize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            string s = raw.Trim();
            // Magnetic stripe tracks come as %...? or ;...? - only what lies between counts.
            if (s.Length > 0 && (s[0] == '%' || s[0] == ';')) s = s.Substring(1);
            int end = s.IndexOf('?');
            if (end >= 0) s = s.Substring(0, end);
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (char.IsControl(c) || char.IsWhiteSpace(c)) continue;
                sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>A card as it may be shown: all but the last four characters hidden.</summary>
        public static string Mask(string card)
        {
            string c = Normalize(card);
            if (c.Length == 0) return "";
            if (c.Length <= 4) return new string('•', c.Length);
            return "•••• " + c.Substring(c.Length - 4);
        }

        /// <summary>Whether any active account has a card; with <paramref name="adminOnly"/>
        /// only administrators count.</summary>
        public static bool AnyRegistered(bool adminOnly)
        {
            if (Store.Users == null) return false;
            foreach (User u in Store.Users)
            {
                if (u == null || !u.Active || (string.IsNullOrEmpty(u.Card) && string.IsNullOrEmpty(u.CardHash))) continue;
                if (adminOnly && !u.IsAdmin) continue;
                return true;
            }
            return false;
        }
    }
}
