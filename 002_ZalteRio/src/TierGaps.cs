using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// Which switched-on features the licence package does not include: the capability a
    /// setting key turns on, the package it needs, what a shop has on, and a fingerprint of the
    /// locked set so the owner is told once per change.
    /// </summary>
    public static class TierGaps
    {
        /// <summary>The setting keys that switch on a feature some package leaves out.</summary>
        static readonly string[] Gated =
        {
            "kitchen_enabled", "parties_enabled", "auto_backup",
            "feat_discounts", "feat_returns", "feat_shifts", "feat_split", "feat_service", "feat_variants", "feat_invoice",
            "feat_cust_display", "feat_price_tiers", "feat_pay_qr", "feat_decimal_qty", "feat_scale_barcodes", "feat_modifiers",
            "feat_tables", "feat_images", "feat_payables", "feat_lots", "feat_purchasing", "feat_delivery", "feat_staff",
            "feat_hr", "feat_instal", "feat_jobs", "feat_remind", "feat_weight", "feat_proc", "feat_recipes",
        };

        /// <summary>The capability a setting key turns on ("kitchen_enabled" → "kitchen",
        /// "feat_tables" → "tables"); a capability name is its own.</summary>
        public static string CapabilityOf(string key)
        {
            string k = (key ?? "").Trim();
            switch (k)
            {
                case "kitchen_enabled": return "kitchen";
                case "parties_enabled": return "parties";
                case "auto_backup": return "backup";
                case "feat_instal": return "instal";
            }
            return k.StartsWith("feat_", StringComparison.Ordinal) ? k.Substring(5) : k;
        }

        /// <summary>The package a feature needs; None when every package has it.</summary>
        public static LicenseTier NeededFor(string key)
        {
            LicenseTier t = LicenseKeys.MinTier(key);
            return t > LicenseTier.Bronze ? t : LicenseTier.None;
        }

        /// <summary>The gated features switched on in the settings.</summary>
        public static List<string> InUse(SettingsStore s)
        {
            var l = new List<string>();
            if (s == null) return l;
            foreach (string k in Gated) if (s.GetBool(k, false)) l.Add(k);
            return l;
        }

        /// <summary>The gated features a shop kind's profile switches on ("1").</summary>
        public static List<string> TurnedOn(IDictionary<string, string> profile)
        {
            var l = new List<string>();
            if (profile == null) return l;
            foreach (string k in Gated)
            {
                string v;
                if (profile.TryGetValue(k, out v) && (v ?? "").Trim() == "1") l.Add(k);
            }
            return l;
        }

        /// <summary>The features in use that the package does not include.</summary>
        public static List<string> LockedInUse(SettingsStore s, LicenseTier tier)
        {
            var l = new List<string>();
            foreach (string k in InUse(s)) if (!LicenseKeys.Allows(tier, k)) l.Add(k);
            return l;
        }

        /// <summary>Names the package and its locked set; "" when nothing is locked.</summary>
        public static string Fingerprint(LicenseTier tier, List<string> locked)
        {
            if (locked == null || locked.Count == 0) return "";
            var sorted = new List<string>(locked);
            sorted.Sort(StringComparer.Ordinal);
            return LicenseKeys.TierCode(tier) + ":" + string.Join(",", sorted.ToArray());
        }

        /// <summary>The service charge set in percent (0 when blank or unreadable).</summary>
        public static decimal ServicePercentSet(SettingsStore s)
        {
            if (s == null) return 0m;
            decimal v;
            return decimal.TryParse((s.Get("service_percent", "0") ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out v) ? v : 0m;
        }

        /// <summary>Plain parks get their own button only while tables are off (with tables, an
        /// order is held on its table and F6 belongs to the tables).</summary>
        public static bool ParkOn(bool tablesOn) { return !tablesOn; }
    }
}
