using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>One change of an order's delivery promise: when, by whom, what ("set", "move", "clear"),
    /// from which promise to which (promise keys, see <see cref="DeliveryPromises.Key"/>; "" for none).</summary>
    public class PromiseChange
    {
        public DateTimeOffset When;
        public string By = "";
        public string Action = "";
        public string From = "";
        public string To = "";

        /// <summary>The change on one line: when|by|action|from|to, with "\" escaping "|", "\" and line breaks
        /// so every field comes back as it was.</summary>
        public string ToText()
        {
            return When.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture) + "|" + Esc(By) + "|"
                 + Esc(Action) + "|" + Esc(From) + "|" + Esc(To);
        }

        /// <summary>A change read back from <see cref="ToText"/>, or null when the text is not one.</summary>
        public static PromiseChange FromText(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            List<string> f = Split(text);
            if (f.Count < 5) return null;
            DateTimeOffset when;
            if (!DateTimeOffset.TryParse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out when)) return null;
            return new PromiseChange { When = when, By = f[1], Action = f[2], From = f[3], To = f[4] };
        }

        static string Esc(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("|", "\\p").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        static List<string> Split(string text)
        {
            List<string> fields = new List<string>();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '|') { fields.Add(sb.ToString()); sb.Length = 0; continue; }
                if (c == '\\' && i + 1 < text.Length)
                {
                    char n = text[++i];
                    sb.Append(n == 'p' ? '|' : n == 'r' ? '\r' : n == 'n' ? '\n' : n == 't' ? '\t' : n);
                    continue;
                }
                sb.Append(c);
            }
            fields.Add(sb.ToString());
            return fields;
        }
    }
}
