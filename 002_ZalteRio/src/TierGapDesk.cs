using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace ZalteRio
{
    // How the tier gaps are shown: short feature names and the package each one
    // needs, for a plan card or a warning box.
    public static class TierGapDesk
    {
        private static string LabelKey(string key)
        {
            switch (key)
            {
                case "kitchen_enabled": return "kitchen";
                case "parties_enabled": return "parties_enabled";
                case "auto_backup": return "backup_short";
                case "feat_delivery": return "dlv_feat";
                case "feat_staff": return "stf_feat";
                case "feat_hr": return "hr_switch_label";
                case "feat_instal": return "ins_feature";
                case "feat_jobs": return "job_feature";
                case "feat_remind": return "rem_dk_feature";
                case "feat_weight": return "wgt_d_feature";
                default: return key;
            }
        }

        // A feature's checkbox label with the description after the colon cut off.
        public static string NameOf(string key) { return Short(L.T(LabelKey(key))); }

        internal static string Short(string t)
        {
            int cut = -1;
            // Both the ASCII colon and the full-width colon count; whichever comes first wins. A
            // colon at position 0 is ignored.
            foreach (char c in new char[] { ':', '：' })
            {
                int i = t.IndexOf(c);
                if (i > 0 && (cut < 0 || i < cut)) cut = i;
            }
            // The " (" cut only applies when there is no colon, so "Kitchen (KDS): screens" is cut
            // at the colon.
            if (cut < 0)
            {
                int bracket = t.IndexOf(" (");
                if (bracket > 0) cut = bracket;
            }
            return (cut > 0 ? t.Substring(0, cut) : t).Trim();
        }

        public static string PackageOf(string key) { return License.TierName(TierGaps.NeededFor(key)); }

        public static List<string> LockedAmong(IEnumerable<string> keys)
        {
            List<string> l = new List<string>();
            // Duplicate keys are listed once, in the order first seen.
            foreach (string k in keys) if (!License.Allows(TierGaps.CapabilityOf(k)) && !l.Contains(k)) l.Add(k);
            return l;
        }

        // One per line, for a card or a warning box.
        public static string Lines(IEnumerable<string> keys)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string k in keys)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append("• ");
                // A set service charge is listed with its percentage rather than the feature name.
                if (k == "feat_service" && Store.Settings != null && TierGaps.ServicePercentSet(Store.Settings) > 0)
                    sb.Append(L.T("tg_service_item", Fmt.Money(TierGaps.ServicePercentSet(Store.Settings)))).Append(" — ").Append(PackageOf(k));
                else
                    sb.Append(L.T("tg_item", NameOf(k), PackageOf(k)));
            }
            return sb.ToString();
        }

        // The note on a shop kind's card: what that kind turns on that its tier
        // does not allow. Empty for one with nothing missing.
        public static string PresetNote(StoreType t)
        {
            if (t == null) return "";
            List<string> keys = LockedAmong(TierGaps.TurnedOn(t.Profile));
            return keys.Count == 0 ? "" : L.T("tg_preset_locked", Lines(keys));
        }

        // A service charge that is set but not included in the current package.
        public static string ServiceNote()
        {
            if (Store.CloudMode || Store.Settings == null) return "";
            if (!Store.Settings.GetBool("feat_service", false)) return "";
            if (License.Allows("feat_service")) return "";
            decimal pct = TierGaps.ServicePercentSet(Store.Settings);
            // A service charge that is switched on but set to zero or less raises no warning.
            if (pct <= 0) return "";
            return L.T("tg_service_locked", Fmt.Money(pct), PackageOf("feat_service"));
        }

        // A tag naming the package a feature needs, empty when the tier allows it.
        public static string NeedsSentence(string key)
        {
            return License.Allows(TierGaps.CapabilityOf(key)) ? "" : " " + L.T("tg_needs_pkg", PackageOf(key));
        }

        // Tells once about features in use that the license tier does not include;
        // it comes back only when that set changes.
        public static void NoticeOnce(IWin32Window owner)
        {
            try
            {
                if (Store.CloudMode || Store.Settings == null) return;
                LicenseStatus st = License.Current();
                // Only a valid license is checked; trial and other modes never get this notice.
                if (st.Mode != LicenseMode.Valid) return;
                List<string> locked = TierGaps.LockedInUse(Store.Settings, st.Tier);
                string fp = TierGaps.Fingerprint(st.Tier, locked);
                // The fingerprint is stored before the box is shown, so the notice comes up once
                // even if the box is closed or an error follows. An empty fingerprint never shows
                // it.
                if (fp.Length == 0 || Store.Settings.Get("tier_gap_seen", "") == fp) return;
                Store.Settings.Set("tier_gap_seen", fp);
                Store.Settings.Save();
                string text = L.T("tg_notice", License.TierName(st.Tier), Lines(locked));
                if (BigMsg.Choice(owner, text, L.T("tg_lock_open"), L.T("close")))
                    License.OpenLicenseTab(owner);
            }
            catch (Exception e) { Store.Log(e); }
        }

        // What a trial shop has in use that only a paid package includes, as one sentence.
        public static string TrialUses()
        {
            if (Store.CloudMode || Store.Settings == null) return "";
            List<string> names = new List<string>();
            foreach (string k in TierGaps.InUse(Store.Settings))
                if (TierGaps.NeededFor(k) != LicenseTier.None) names.Add(k);
            return names.Count == 0 ? "" : L.T("tg_trial_uses", Lines(names));
        }
    }
}
