using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>A product's modifiers as kept on the product:
    /// <c>Size:Small|Medium=+5|Large=+10;Extras*:Cheese=+7|Olives=+3</c> - groups separated by ";",
    /// the group's name before ":", a trailing "*" on it for a group that takes several choices,
    /// options separated by "|", each with an optional "=price change".</summary>
    public static class ModifierRules
    {
        const int MaxGroups = 20;
        const int MaxOptions = 40;

        /// <summary>The groups that read; groups without a name or without options are left out.</summary>
        public static List<ModGroup> Parse(string text)
        {
            List<ModGroup> groups = new List<ModGroup>();
            if (string.IsNullOrWhiteSpace(text)) return groups;
            foreach (string raw in text.Split(';'))
            {
                ModGroup g;
                string why = ReadGroup(raw, out g);
                if (why == null && g != null && groups.Count < MaxGroups) groups.Add(g);
            }
            return groups;
        }

        /// <summary>Null when the text reads in full; otherwise what is wrong, ready to show.</summary>
        public static string Validate(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            int n = 0;
            List<string> names = new List<string>();
            foreach (string raw in text.Split(';'))
            {
                if (raw.Trim().Length == 0) continue;
                ModGroup g;
                string why = ReadGroup(raw, out g);
                if (why != null) return why;
                if (++n > MaxGroups) return L.T("mod_err_too_many", MaxGroups);
                string key = g.Name.ToLowerInvariant();
                if (names.Contains(key)) return L.T("mod_err_dup_group", g.Name);
                names.Add(key);
            }
            return null;
        }

        /// <summary>Reads one group; null when it reads, else why not (a blank part gives null and no group).</summary>
        static string ReadGroup(string raw, out ModGroup g)
        {
            g = null;
            string part = (raw ?? "").Trim();
            if (part.Length == 0) return null;
            int colon = part.IndexOf(':');
            if (colon <= 0) return L.T("mod_err_group", part);
            string name = part.Substring(0, colon).Trim();
            bool multi = name.EndsWith("*", StringComparison.Ordinal);
            name = name.TrimEnd('*').Trim();
            if (name.Length == 0) return L.T("mod_err_group", part);
            g = new ModGroup { Name = name, Multi = multi };
            List<string> seen = new List<string>();
            foreach (string o in part.Substring(colon + 1).Split('|'))
            {
                string t = o.Trim();
                if (t.Length == 0) continue;
                ModOption opt = new ModOption();
                int eq = t.IndexOf('=');
                opt.Name = (eq >= 0 ? t.Substring(0, eq) : t).Trim();
                if (opt.Name.Length == 0) { g = null; return L.T("mod_err_option", name); }
                if (eq >= 0)
                {
                    string v = t.Substring(eq + 1).Trim().Replace(" ", "");
                    if (v.Length > 0)
                    {
                        decimal d;
                        if (!decimal.TryParse(v, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                                              CultureInfo.InvariantCulture, out d))
                        { g = null; return L.T("mod_err_price", opt.Name, v); }
                        opt.Delta = d;
                    }
                }
                string key = opt.Name.ToLowerInvariant();
                if (seen.Contains(key)) { g = null; return L.T("mod_err_dup", opt.Name, name); }
                seen.Add(key);
                if (g.Options.Count >= MaxOptions) { g = null; return L.T("mod_err_too_many", MaxOptions); }
                g.Options.Add(opt);
            }
            if (g.Options.Count == 0) { g = null; return L.T("mod_err_empty", name); }
            return null;
        }
    }
}
