using System;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Provisional receipt numbers for documents taken while the cloud was out of reach: the
    /// till's letter and its sequence, e.g. "K-10452". The server hands out the real number on
    /// the replay; the provisional one only has to be unique and stable for its key.
    /// </summary>
    public static class OfflineNumbers
    {
        /// <summary>
        /// The till's letter: the first Latin letter or digit of its name, upper-cased; when the
        /// name has none (an Arabic name, an empty one), a letter worked out from the device id, so
        /// it stays the same on every start.
        /// </summary>
        public static string Letter(string name, string device)
        {
            foreach (char c in (name ?? "").Trim())
            {
                char u = char.ToUpperInvariant(c);
                if ((u >= 'A' && u <= 'Z') || (u >= '0' && u <= '9')) return u.ToString();
            }
            string d = device ?? "";
            if (d.Length == 0) return "T";
            int h = 0;
            foreach (byte b in Encoding.UTF8.GetBytes(d)) h = (h * 31 + b) & 0x7fffffff;
            return ((char)('A' + h % 26)).ToString();
        }

        /// <summary>The provisional number for a sequence: letter, dash, sequence.</summary>
        public static string Provisional(string letter, long seq)
        {
            return (string.IsNullOrEmpty(letter) ? "T" : letter) + "-" + seq.ToString(CultureInfo.InvariantCulture);
        }
    }
}
