using System;
using SolsaTec.Devices;

namespace ZalteRio
{
    /// <summary>
    /// The brand this build ships under. The names shared with the device library (the brand
    /// name, the data folder, the printer and mutex prefixes) come from its DeviceBrand, so both
    /// parts always agree. Every server address and support contact is configuration, not a
    /// constant: an environment variable ZALTERIO_&lt;KEY&gt; (e.g. ZALTERIO_BRAND_API_URL)
    /// wins, else the local setting of the same key in lower case (e.g. brand_api_url). A blank
    /// address means the service is not offered.
    /// </summary>
    public static class BrandPack
    {
        public static string Name { get { return DeviceBrand.Name; } }
        public static string DataFolder { get { return DeviceBrand.DataFolder; } }
        public static string PrinterPrefix { get { return DeviceBrand.PrinterPrefix; } }
        public static string MutexPrefix { get { return DeviceBrand.MutexPrefix; } }

        /// <summary>The brand as a short lower-case token ("zalterio"): beacon tag, thread names.</summary>
        public static string Code
        {
            get
            {
                var sb = new System.Text.StringBuilder();
                foreach (char c in Name) if (char.IsLetterOrDigit(c) && c < 128) sb.Append(char.ToLowerInvariant(c));
                return sb.Length > 0 ? sb.ToString() : "pos";
            }
        }

        /// <summary>The program's name on windows and in the task bar.</summary>
        public static string DesktopName { get { return Name + " POS"; } }

        public static bool IsSolsaTec { get { return string.Equals(Name, "SolsaTec", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>The languages the program offers, in the order the settings list shows them.</summary>
        public static readonly string[] Languages = { "ar", "ar-EG", "en", "hi", "ur", "ml", "bn" };

        /// <summary>The language of a fresh install.</summary>
        public static string DefaultLanguage { get { string v = Config("brand_language"); return v.Length > 0 ? v : "en"; } }

        public static bool ShipsLanguage(string locale) { return locale != null && Array.IndexOf(Languages, locale) >= 0; }

        public static string UserAgent(string version) { return Code + "-desktop/" + (version ?? ""); }

        /// <summary>HKCU key of the program's own registry values.</summary>
        public static string RegistryPath { get { return @"Software\" + Name; } }

        /// <summary>The device helper beside the program.</summary>
        public static string DevicesExe { get { return "SolsaTecDevicesHelper.exe"; } }

        /// <summary>The start of a downloaded setup file's name.</summary>
        public static string SetupPrefix { get { return Name + "-setup-"; } }

        /// <summary>The Windows firewall rule that opens the web port.</summary>
        public static string FirewallRule { get { return Name + " POS web"; } }

        // ---- servers (configuration) ----

        /// <summary>The brand API (cloud, sync, licence services): "https://host[/base]".</summary>
        public static string ApiUrl { get { return Config("brand_api_url"); } }
        /// <summary>The cloud web app the till opens in the browser.</summary>
        public static string AppUrl { get { return Config("brand_app_url"); } }
        /// <summary>The portal's phone-home address; it already carries a query ("...?v=1"),
        /// the caller adds "&amp;op=...".</summary>
        public static string PortalApiUrl { get { return Config("brand_portal_url"); } }
        public static bool HasPortal { get { return PortalApiUrl.Length > 0; } }
        public static string UpdateFeedUrl { get { return Config("brand_update_url"); } }
        public static string OnlineRegisterUrl { get { return Config("brand_register_url"); } }
        public static string OfflinePurchaseUrl { get { return Config("brand_purchase_url"); } }
        /// <summary>The port check that answers {"ip":"…","open":true|false} for ?port=N.</summary>
        public static string PortCheckApi { get { return Config("brand_port_check_api"); } }
        public static string PortCheckPage { get { return Config("brand_port_check_page"); } }
        /// <summary>The guide's error pages: the only addresses an error box may open.</summary>
        public static string HelpBaseUrl { get { return Config("brand_help_url"); } }

        /// <summary>True only for an http(s) address under the guide's own error pages.</summary>
        public static bool IsHelpErrorUrl(string url)
        {
            string b = HelpBaseUrl.TrimEnd('/');
            string u = (url ?? "").Trim();
            if (b.Length == 0 || u.Length <= b.Length) return false;
            if (!u.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return false;
            if (!u.StartsWith(b, StringComparison.OrdinalIgnoreCase)) return false;
            char next = u[b.Length];
            return next == '/' || next == '?' || next == '#';
        }

        // ---- support contacts (configuration) ----

        /// <summary>The support WhatsApp number as shown ("+20 100 000 0000"); blank when none.</summary>
        public static string SupportWhatsAppShown { get { return Config("brand_support_whatsapp"); } }
        public static bool HasSupportWhatsApp { get { return PhoneRules.Digits(SupportWhatsAppShown).Length >= 8; } }
        public static string SupportEmail { get { return Config("brand_support_email"); } }

        /// <summary>The support hours in a language ("" when not given): brand_support_hours_ar
        /// for Arabic, brand_support_hours otherwise.</summary>
        public static string SupportHours(string locale)
        {
            string ar = (locale ?? "").StartsWith("ar", StringComparison.OrdinalIgnoreCase) ? Config("brand_support_hours_ar") : "";
            return ar.Length > 0 ? ar : Config("brand_support_hours");
        }

        /// <summary>A wa.me link to support with the message filled in; "" without a number.</summary>
        public static string WhatsAppLink(string text)
        {
            string d = PhoneRules.Digits(SupportWhatsAppShown);
            if (d.Length == 0) return "";
            return "https://wa.me/" + d + "?text=" + Uri.EscapeDataString(text ?? "");
        }

        /// <summary>A mailto link to support with subject and body; "" without an address.</summary>
        public static string SupportMailLink(string subject, string body)
        {
            string to = SupportEmail;
            if (to.Length == 0) return "";
            return "mailto:" + to + "?subject=" + Uri.EscapeDataString(subject ?? "") + "&body=" + Uri.EscapeDataString(body ?? "");
        }

        /// <summary>A configured value: the environment first, then the local settings.</summary>
        public static string Config(string key)
        {
            try
            {
                string env = Environment.GetEnvironmentVariable("ZALTERIO_" + key.ToUpperInvariant());
                if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
            }
            catch (System.Security.SecurityException) { }
            try
            {
                ISettings s = Host.Settings;
                if (s != null) return (s.Get(key, "") ?? "").Trim();
            }
            catch (Exception) { }
            return "";
        }
    }
}
