using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The payment settings as the till reads them: the card terminal's driver
    /// (pay_card_driver, "manual" by default), whether the last four digits are asked
    /// (pay_card_ask_last4), the QR mode (pay_qr_mode: off, static, live), the QR provider
    /// (pay_qr_provider), how long a live QR lives (pay_qr_expiry_min, stored in MINUTES, 1 to
    /// 30, 5 by default; QrExpirySec gives it in seconds) and whether the payment reference is
    /// printed (pay_qr_print_ref).</summary>
    public sealed class PaySetup
    {
        public string CardDriver = "manual";
        public bool CardAskLast4;
        public string QrMode = "off";
        public string QrProvider = "simulator";
        public int QrExpirySec = 300;
        public bool QrPrintRef = true;

        public bool QrIsLive { get { return QrMode == "live"; } }

        /// <summary>The settings, with overrides (values pushed from elsewhere, by setting key)
        /// taking the place of the stored ones; overrides may be null.</summary>
        public static PaySetup Read(ISettings s, IDictionary<string, string> overrides)
        {
            PaySetup p = new PaySetup();
            string driver = Text(s, overrides, "pay_card_driver", "manual");
            p.CardDriver = driver.Length == 0 ? "manual" : driver;
            p.CardAskLast4 = SettingsStore.Bool(Text(s, overrides, "pay_card_ask_last4", "0"), false);
            string mode = Text(s, overrides, "pay_qr_mode", "off").ToLowerInvariant();
            p.QrMode = mode == "static" || mode == "live" ? mode : "off";
            string provider = Text(s, overrides, "pay_qr_provider", "");
            p.QrProvider = provider.Length == 0 ? "simulator" : provider;
            int minutes;
            if (!int.TryParse(Text(s, overrides, "pay_qr_expiry_min", "5"), System.Globalization.NumberStyles.Integer, Fmt.Inv, out minutes)) minutes = 5;
            p.QrExpirySec = Math.Max(1, Math.Min(30, minutes)) * 60;
            p.QrPrintRef = SettingsStore.Bool(Text(s, overrides, "pay_qr_print_ref", "1"), true);
            return p;
        }

        static string Text(ISettings s, IDictionary<string, string> overrides, string key, string def)
        {
            string v;
            if (overrides != null && overrides.TryGetValue(key, out v) && v != null) return v.Trim();
            if (s == null) return def;
            return (s.Get(key, def) ?? def).Trim();
        }
    }
}
