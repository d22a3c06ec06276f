using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>A customer's measurements for one garment, kept against the customer so the next
    /// order can start from them: a name, the garment, the unit ("cm" or "in"), the values
    /// (measurement key → cleaned number) and who took them when.</summary>
    public class MeasureSet
    {
        public string Id = "";
        public string Name = "";
        public string Garment = "";
        public string Unit = "cm";
        public List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>();
        public string At = "";
        public string By = "";

        /// <summary>The value of one measurement ("" when it was not taken).</summary>
        public string Get(string key)
        {
            foreach (var kv in Values) if (kv.Key == key) return kv.Value;
            return "";
        }

        /// <summary>The measurements on one line, each named by <paramref name="name"/>:
        /// "Chest 102 · Waist 88 (cm)".</summary>
        public string Line(Func<string, string> name)
        {
            var parts = new List<string>();
            foreach (var kv in Values)
                if (kv.Value.Length > 0) parts.Add((name != null ? name(kv.Key) : kv.Key) + " " + kv.Value);
            if (parts.Count == 0) return "";
            return string.Join(" · ", parts.ToArray()) + " (" + (Unit == "in" ? "in" : "cm") + ")";
        }

        /// <summary>A typed measurement as it is kept: a number above 0 and below 1000 with at
        /// most two decimals ("102", "40.5"); Arabic-Indic digits and a decimal comma are read;
        /// "" when the text is not such a number.</summary>
        public static string Clean(string text)
        {
            string t = (text ?? "").Trim();
            if (t.Length == 0) return "";
            var sb = new StringBuilder();
            foreach (char c in t)
            {
                if (c >= '0' && c <= '9') sb.Append(c);
                else if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
                else if (c >= '\u06F0' && c <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0')));
                else if (c == '.' || c == ',' || c == '\u066B') sb.Append('.');
                else return "";
            }
            decimal v;
            if (!decimal.TryParse(sb.ToString(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out v)) return "";
            if (v <= 0m || v >= 1000m) return "";
            v = Math.Round(v, 2, MidpointRounding.AwayFromZero);
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
