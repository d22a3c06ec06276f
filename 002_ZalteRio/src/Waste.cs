using System;

namespace ZalteRio
{
    /// <summary>
    /// Stock written off: the reasons offered, and the reference a waste move carries in the
    /// movement log ("waste:&lt;reason&gt;" and the note, if any), which the usage and waste
    /// reports read back.
    /// </summary>
    public static class Waste
    {
        public const string Kind = "waste";
        public const string Prefix = "waste:";

        /// <summary>The reasons the waste screen offers, in order.</summary>
        public static readonly string[] Reasons = { "expired", "damaged", "spoiled", "prep", "staff", "other" };

        /// <summary>The reference of a waste move: the reason code and the note.</summary>
        public static string Reference(string why, string note)
        {
            string w = Code(why);
            string n = (note ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (n.Length > 120) n = n.Substring(0, 120);
            return Prefix + w + (n.Length > 0 ? " " + n : "");
        }

        /// <summary>The reason in words: the waste screen's own reasons, the weighed-goods
        /// shrinkage reasons, else the code as it is.</summary>
        public static string Label(string why)
        {
            string w = Code(why);
            if (L.Has("waste_why_" + w)) return L.T("waste_why_" + w);
            if (L.Has("wgt_waste_" + w)) return L.T("wgt_waste_" + w);
            return w;
        }

        /// <summary>A reason code as stored: lower case letters, digits and '_' only.</summary>
        static string Code(string why)
        {
            string w = (why ?? "").Trim().ToLowerInvariant();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char ch in w) if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_') sb.Append(ch);
            return sb.Length > 0 ? sb.ToString() : "other";
        }
    }
}
