using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// This PC's identity binding (machine.bind, sealed with DPAPI by License): the fingerprint
    /// the licence is tied to, the key activated under it, and a short hash of each machine
    /// value it was made from, so one changed part (a new disk, a renamed PC) does not change
    /// the identity. Text form: one "name=value" a line.
    /// </summary>
    public sealed class IdentityBinding
    {
        public string Fingerprint = "";
        public string Kind = "";
        public string Key = "";
        public long MadeTicks;
        /// <summary>Part name ("name", "cpu", "board", "volume", "guid", "smbios", "iid") to its hash.</summary>
        public Dictionary<string, string> Parts = new Dictionary<string, string>(StringComparer.Ordinal);

        public string ToText()
        {
            var sb = new StringBuilder();
            sb.Append("v=1\n");
            sb.Append("fp=").Append(Fingerprint).Append('\n');
            sb.Append("kind=").Append(Kind).Append('\n');
            sb.Append("key=").Append(Key ?? "").Append('\n');
            sb.Append("made=").Append(MadeTicks.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (KeyValuePair<string, string> p in Parts) sb.Append("part.").Append(p.Key).Append('=').Append(p.Value).Append('\n');
            return sb.ToString();
        }

        /// <summary>The binding in a text, or null when it names no fingerprint.</summary>
        public static IdentityBinding Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var b = new IdentityBinding();
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                int eq = raw.IndexOf('=');
                if (eq <= 0) continue;
                string k = raw.Substring(0, eq).Trim(), v = raw.Substring(eq + 1).Trim();
                if (k == "fp") b.Fingerprint = v.ToLowerInvariant();
                else if (k == "kind") b.Kind = v;
                else if (k == "key") b.Key = v;
                else if (k == "made") long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out b.MadeTicks);
                else if (k.StartsWith("part.", StringComparison.Ordinal) && v.Length > 0) b.Parts[k.Substring(5)] = v;
            }
            return b.Fingerprint.Length == 64 ? b : null;
        }
    }
}
