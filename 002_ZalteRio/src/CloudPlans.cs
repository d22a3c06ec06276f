using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// How the till's switches and capabilities are named in the cloud plans, which ones never
    /// exist in cloud mode, and the plans' display names.
    /// </summary>
    public static class CloudPlans
    {
        /// <summary>
        /// Capabilities that belong to a till keeping its own data: the LAN till link, its own web
        /// server and the price checker it serves, the desktop sync group and local backups. The
        /// cloud does these itself, so a cloud till never has them.
        /// </summary>
        static readonly HashSet<string> LocalOnly = new HashSet<string>(StringComparer.Ordinal)
        {
            "link", "web", "price_checker", "sync", "auto_backup", "tables", "payables",
        };

        public static bool NeverInCloud(string cap)
        {
            return LocalOnly.Contains(Bare(cap));
        }

        /// <summary>The plan capability a feature switch needs: "feat_recipes" → "recipes".</summary>
        public static string KeyOfSwitch(string featureKey)
        {
            return Bare(featureKey);
        }

        /// <summary>The plan capability for a licence capability name (the same bare name; a
        /// "feat_" prefix is dropped).</summary>
        public static string KeyOfCapability(string cap)
        {
            return Bare(cap);
        }

        private static string Bare(string key)
        {
            string k = (key ?? "").Trim();
            return k.StartsWith("feat_", StringComparison.Ordinal) ? k.Substring(5) : k;
        }

        /// <summary>A plan's name for the user: the text "plan_&lt;code&gt;" in the asked language,
        /// or the code itself with a capital when there is no such text. Empty for no plan.</summary>
        public static string PlanName(string code, bool arabic)
        {
            string c = (code ?? "").Trim();
            if (c.Length == 0) return "";
            string key = "plan_" + c.ToLowerInvariant();
            string t = null;
            try { t = L.Get(key, arabic); } catch (Exception) { t = null; }
            if (!string.IsNullOrEmpty(t) && t != key) return t;
            return char.ToUpperInvariant(c[0]) + c.Substring(1).Replace('_', ' ');
        }
    }
}
