using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The shop's rates as the settings hold them: VAT, service, the low-stock
    /// threshold and the expiry warning.</summary>
    public static class Rates
    {
        /// <summary>The VAT rate in percent (0 to 100); a blank or unreadable setting is 0.</summary>
        public static decimal VatPercent(SettingsStore s)
        {
            if (s == null) return 0m;
            return Percent(s.Get("vat_percent", "0"));
        }

        /// <summary>True when VAT is added on top of the prices ("added"), false when the
        /// prices already include it ("included").</summary>
        public static bool VatAdded(SettingsStore s)
        {
            if (s == null) return false;
            return (s.Get("vat_mode", "included") ?? "").Trim() == "added";
        }

        /// <summary>The service charge in percent; 0 when the service feature is off.</summary>
        public static decimal ServicePercent(SettingsStore s, bool on)
        {
            if (s == null || !on) return 0m;
            return Percent(s.Get("service_percent", "0"));
        }

        /// <summary>Stock at or below this percent of the par level counts as low (0 to 100,
        /// 25 when unset).</summary>
        public static int LowStockThreshold(SettingsStore s)
        {
            int v = s == null ? 25 : s.GetInt("low_stock_threshold", 25);
            return Math.Max(0, Math.Min(100, v));
        }

        /// <summary>How many days ahead an expiry date is warned about (0 to 365, 7 when unset).</summary>
        public static int ExpiryWarnDays(SettingsStore s)
        {
            int v = s == null ? 7 : s.GetInt("expiry_warn_days", 7);
            return Math.Max(0, Math.Min(365, v));
        }

        /// <summary>A percent typed as "14", "14.5", "14,5" or "14%"; out of range is held
        /// to 0..100, unreadable text is 0.</summary>
        public static decimal Percent(string text)
        {
            string t = (text ?? "").Trim().TrimEnd('%').Trim().Replace(',', '.');
            decimal v;
            if (!decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out v)) return 0m;
            return Math.Max(0m, Math.Min(100m, v));
        }
    }
}
