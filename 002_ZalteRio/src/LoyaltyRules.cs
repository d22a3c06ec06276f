using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The loyalty programme's rules as the settings hold them (loyalty_*): points
    /// earned per amount spent, what a point is worth, the least and most that can be paid in
    /// points, when points lapse, the welcome gift, and the categories that never earn.</summary>
    public sealed class LoyaltyRules
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public bool On;
        /// <summary>Points given for every <see cref="EarnPer"/> spent.</summary>
        public int EarnPoints = 1;
        public decimal EarnPer = 10m;
        /// <summary>The money one point pays.</summary>
        public decimal PointValue = 0.05m;
        /// <summary>The fewest points that can be paid with at once (0: any).</summary>
        public int MinRedeem = 100;
        /// <summary>The most of a receipt points may pay, in percent (0 or 100: all of it).</summary>
        public int MaxPercent = 50;
        /// <summary>Points lapse this many months after they were earned (0: never).</summary>
        public int ExpiryMonths = 12;
        /// <summary>Points a new member is given.</summary>
        public int WelcomePoints;
        /// <summary>Categories whose items never earn points.</summary>
        public List<string> Excluded = new List<string>();

        public bool Excludes(string category)
        {
            return category != null && Excluded.Contains(category.Trim());
        }

        /// <summary>"1 point for every 10.00".</summary>
        public string EarnText()
        {
            return L.T("pts_earn_text", EarnPoints.ToString(Inv), Fmt.Money(EarnPer));
        }

        /// <summary>The rules from the shop's settings.</summary>
        public static LoyaltyRules From(SettingsStore s)
        {
            if (s == null) return new LoyaltyRules();
            return Read(k => s.Get(k, null));
        }

        /// <summary>The rules from a set of values (the settings form, before it saves).</summary>
        public static LoyaltyRules From(IDictionary<string, string> v)
        {
            return Read(k => { string x; return v != null && v.TryGetValue(k, out x) ? x : null; });
        }

        static LoyaltyRules Read(Func<string, string> get)
        {
            LoyaltyRules r = new LoyaltyRules();
            r.On = SettingsStore.Bool(get("loyalty_enabled"), false);
            r.EarnPoints = Math.Max(0, Int(get("loyalty_earn_points"), r.EarnPoints));
            r.EarnPer = Math.Max(0m, Dec(get("loyalty_earn_per"), r.EarnPer));
            r.PointValue = Math.Max(0m, Dec(get("loyalty_point_value"), r.PointValue));
            r.MinRedeem = Math.Max(0, Int(get("loyalty_min_redeem"), r.MinRedeem));
            r.MaxPercent = Math.Max(0, Math.Min(100, Int(get("loyalty_max_pct"), r.MaxPercent)));
            r.ExpiryMonths = Math.Max(0, Math.Min(120, Int(get("loyalty_expiry_months"), r.ExpiryMonths)));
            r.WelcomePoints = Math.Max(0, Int(get("loyalty_welcome"), r.WelcomePoints));
            r.Excluded = SplitList(get("loyalty_exclude_cats"));
            return r;
        }

        /// <summary>The settings that hold these rules.</summary>
        public Dictionary<string, string> ToSettings()
        {
            Dictionary<string, string> v = new Dictionary<string, string>();
            v["loyalty_enabled"] = On ? "true" : "false";
            v["loyalty_earn_points"] = EarnPoints.ToString(Inv);
            v["loyalty_earn_per"] = EarnPer.ToString("0.##", Inv);
            v["loyalty_point_value"] = PointValue.ToString("0.####", Inv);
            v["loyalty_min_redeem"] = MinRedeem.ToString(Inv);
            v["loyalty_max_pct"] = MaxPercent.ToString(Inv);
            v["loyalty_expiry_months"] = ExpiryMonths.ToString(Inv);
            v["loyalty_welcome"] = WelcomePoints.ToString(Inv);
            v["loyalty_exclude_cats"] = JoinList(Excluded);
            return v;
        }

        /// <summary>A list kept in one setting: the names joined with '|' (a '|' inside a name
        /// becomes '/').</summary>
        public static string JoinList(IEnumerable<string> items)
        {
            List<string> parts = new List<string>();
            if (items != null)
                foreach (string s in items)
                {
                    string t = (s ?? "").Replace('|', '/').Trim();
                    if (t.Length > 0 && !parts.Contains(t)) parts.Add(t);
                }
            return string.Join("|", parts.ToArray());
        }

        /// <summary>The names of a list joined by <see cref="JoinList"/>.</summary>
        public static List<string> SplitList(string text)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (string part in text.Split('|'))
            {
                string t = part.Trim();
                if (t.Length > 0 && !list.Contains(t)) list.Add(t);
            }
            return list;
        }

        // The readers of a setting's text (StampRules reads its settings with them too).
        internal static int Int(string v, int def)
        {
            decimal d;
            if (string.IsNullOrEmpty(v) || !decimal.TryParse(v.Trim(), NumberStyles.Number, Inv, out d)) return def;
            return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Truncate(d)));
        }

        internal static decimal Dec(string v, decimal def)
        {
            decimal d;
            if (string.IsNullOrEmpty(v) || !decimal.TryParse(v.Trim().Replace(',', '.'), NumberStyles.Number, Inv, out d)) return def;
            return d;
        }
    }
}
