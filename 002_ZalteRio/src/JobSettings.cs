using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The order desk as the owner set it up, read from and written to the settings: the
    /// template (kind of work), which optional steps are off and what the shop calls its steps,
    /// the tag, accessory and garment lists, the days a job takes, the express percentage, the
    /// warranty, the measuring unit, the terms on the ticket and what gets printed. A blank
    /// template key (tags, accessories, garments, steps, names, days, warranty, piece tags)
    /// means the template's own default, so switching the template starts from its defaults.
    /// </summary>
    public class JobSettings
    {
        public string Code = "laundry";
        public JobKeys.TemplateInfo Template = JobKeys.Of("laundry");
        /// <summary>Optional steps switched off.</summary>
        public List<string> Off = new List<string>();
        /// <summary>The shop's own names for steps (step → name).</summary>
        public Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal);
        public List<string> Tags = new List<string>();
        public List<string> Accessories = new List<string>();
        public List<KeyValuePair<string, string[]>> Garments = new List<KeyValuePair<string, string[]>>();
        /// <summary>"cm" or "in".</summary>
        public string Unit = "cm";
        public int Days;
        public int ExpressPct = 50;
        public int WarrantyDays;
        public string Terms = "";
        public bool ShopCopy;
        public bool PieceTags;

        public const int MaxExpressPct = 300;

        /// <summary>The working steps in order: the template's, less the optional ones switched off.</summary>
        public List<string> Flow
        {
            get
            {
                var f = new List<string>();
                foreach (string s in Template.Steps)
                    if (!(Off.Contains(s) && Array.IndexOf(Template.Optional, s) >= 0) && !f.Contains(s)) f.Add(s);
                return f;
            }
        }

        /// <summary>A step's name: the shop's own, else the text job_s_&lt;step&gt;.</summary>
        public string StatusName(string code, Func<string, string> words)
        {
            string n;
            if (code != null && Names.TryGetValue(code, out n) && !string.IsNullOrEmpty(n)) return n;
            return Word("job_s_", code, words);
        }

        /// <summary>A list key as shown: the text prefix+key when there is one, else the key as the
        /// shop typed it.</summary>
        public static string Word(string prefix, string key, Func<string, string> words)
        {
            if (string.IsNullOrEmpty(key)) return "";
            if (words == null) return key;
            string k = (prefix ?? "") + key;
            string t = words(k);
            return string.IsNullOrEmpty(t) || t == k ? key : t;
        }

        /// <summary>The setup from the settings (<paramref name="get"/> gives "" or null for a key never set).</summary>
        public static JobSettings Read(Func<string, string> get)
        {
            Func<string, string> g = k => { string v = get == null ? null : get(k); return (v ?? "").Trim(); };
            var s = new JobSettings();
            string code = g("job_template");
            s.Code = JobKeys.Known(code) ? code : "laundry";
            s.Template = JobKeys.Of(s.Code);

            string tags = g("job_tags");
            s.Tags = tags.Length > 0 ? SplitList(tags, '|') : new List<string>(s.Template.Tags);
            string acc = g("job_accessories");
            s.Accessories = acc.Length > 0 ? SplitList(acc, '|') : new List<string>(s.Template.Accessories);
            string gar = g("job_garments");
            s.Garments = gar.Length > 0 ? ParseGarments(gar) : CopyGarments(s.Template.Garments);

            foreach (string off in SplitList(g("job_steps"), ','))
                if (Array.IndexOf(s.Template.Optional, off) >= 0 && !s.Off.Contains(off)) s.Off.Add(off);
            foreach (string pair in g("job_names").Split('|'))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                string step = pair.Substring(0, eq).Trim(), name = pair.Substring(eq + 1).Trim();
                if (step.Length > 0 && name.Length > 0 && name.Length <= 40) s.Names[step] = name;
            }

            s.Days = Clamp(Int(g("job_days"), s.Template.Days), 0, 90);
            s.WarrantyDays = Clamp(Int(g("job_warranty_days"), s.Template.WarrantyDays), 0, 730);
            s.PieceTags = SettingsStore.Bool(g("job_piece_tags"), s.Template.PieceTags);
            s.ExpressPct = Clamp(Int(g("job_express_pct"), 50), 0, MaxExpressPct);
            s.Unit = g("job_unit") == "in" ? "in" : "cm";
            s.Terms = g("job_terms").Replace("\r", "");
            if (s.Terms.Length > 600) s.Terms = s.Terms.Substring(0, 600);
            s.ShopCopy = SettingsStore.Bool(g("job_shop_copy"), false);
            return s;
        }

        /// <summary>The setup as settings keys and values. Lists equal to the template's own
        /// are written blank, so they keep following the template.</summary>
        public List<KeyValuePair<string, string>> ToSettings()
        {
            JobKeys.TemplateInfo t = JobKeys.Of(Code);
            var kv = new List<KeyValuePair<string, string>>();
            Action<string, string> put = (k, v) => kv.Add(new KeyValuePair<string, string>(k, v ?? ""));
            put("job_template", JobKeys.Known(Code) ? Code : "laundry");
            put("job_tags", Same(Tags, t.Tags) ? "" : JoinList(Tags, '|'));
            put("job_accessories", Same(Accessories, t.Accessories) ? "" : JoinList(Accessories, '|'));
            string garments = GarmentsText(Garments);
            put("job_garments", garments == GarmentsText(t.Garments) ? "" : garments);
            var off = new List<string>();
            foreach (string o in Off) if (Array.IndexOf(t.Optional, o) >= 0 && !off.Contains(o)) off.Add(o);
            put("job_steps", string.Join(",", off.ToArray()));
            var names = new List<string>();
            foreach (var n in Names)
            {
                string name = Job.Cut(n.Value, 40).Replace("|", "/").Replace("=", "-");
                if (n.Key.Length > 0 && name.Length > 0) names.Add(n.Key + "=" + name);
            }
            put("job_names", string.Join("|", names.ToArray()));
            put("job_days", Clamp(Days, 0, 90).ToString(CultureInfo.InvariantCulture));
            put("job_warranty_days", Clamp(WarrantyDays, 0, 730).ToString(CultureInfo.InvariantCulture));
            put("job_piece_tags", PieceTags ? "1" : "0");
            put("job_express_pct", Clamp(ExpressPct, 0, MaxExpressPct).ToString(CultureInfo.InvariantCulture));
            put("job_unit", Unit == "in" ? "in" : "cm");
            string terms = (Terms ?? "").Replace("\r", "").Trim();
            put("job_terms", terms.Length > 600 ? terms.Substring(0, 600) : terms);
            put("job_shop_copy", ShopCopy ? "1" : "0");
            return kv;
        }

        /// <summary>Garments as typed: "shirt: chest, waist; trousers: waist, length" (a garment a
        /// part, its measurements after the colon). Blank parts and repeats are dropped; at most 30
        /// garments of 30 measurements each.</summary>
        public static List<KeyValuePair<string, string[]>> ParseGarments(string text)
        {
            var list = new List<KeyValuePair<string, string[]>>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (text ?? "").Replace("\r", "").Replace('\n', ';').Split(';'))
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                int colon = p.IndexOf(':');
                string key = CleanWord(colon >= 0 ? p.Substring(0, colon) : p);
                if (key.Length == 0 || !seen.Add(key)) continue;
                var measures = new List<string>();
                if (colon >= 0)
                    foreach (string m in p.Substring(colon + 1).Split(','))
                    {
                        string w = CleanWord(m);
                        if (w.Length > 0 && !measures.Contains(w) && measures.Count < 30) measures.Add(w);
                    }
                list.Add(new KeyValuePair<string, string[]>(key, measures.ToArray()));
                if (list.Count >= 30) break;
            }
            return list;
        }

        /// <summary>Garments written the way <see cref="ParseGarments"/> reads them.</summary>
        public static string GarmentsText(List<KeyValuePair<string, string[]>> garments)
        {
            var parts = new List<string>();
            if (garments != null)
                foreach (var g in garments) parts.Add(g.Key + ": " + string.Join(", ", g.Value ?? new string[0]));
            return string.Join(";", parts.ToArray());
        }

        // ---- inside ----

        static string CleanWord(string w)
        {
            var sb = new StringBuilder();
            foreach (char c in (w ?? "").Trim())
                if (c != ':' && c != ';' && c != ',' && c != '|' && c != '=' && !char.IsControl(c)) sb.Append(c);
            string s = sb.ToString().Trim();
            return s.Length > 40 ? s.Substring(0, 40).Trim() : s;
        }

        static List<string> SplitList(string text, char sep)
        {
            var list = new List<string>();
            foreach (string raw in (text ?? "").Split(sep))
            {
                string w = raw.Trim();
                if (w.Length > 0 && w.Length <= 60 && !list.Contains(w) && list.Count < 60) list.Add(w);
            }
            return list;
        }

        static string JoinList(List<string> list, char sep)
        {
            var clean = new List<string>();
            foreach (string w in list ?? new List<string>())
            {
                string c = (w ?? "").Replace(sep.ToString(), " ").Trim();
                if (c.Length > 0 && !clean.Contains(c)) clean.Add(c);
            }
            return string.Join(sep.ToString(), clean.ToArray());
        }

        static bool Same(List<string> a, string[] b)
        {
            if (a == null) return b == null || b.Length == 0;
            if (a.Count != b.Length) return false;
            for (int i = 0; i < b.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        static List<KeyValuePair<string, string[]>> CopyGarments(List<KeyValuePair<string, string[]>> g)
        {
            var list = new List<KeyValuePair<string, string[]>>();
            foreach (var kv in g) list.Add(new KeyValuePair<string, string[]>(kv.Key, (string[])kv.Value.Clone()));
            return list;
        }

        static int Int(string v, int def)
        {
            int n;
            return int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n) ? n : def;
        }

        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }
    }
}
