/*
 * Turns the shop's time-zone name into a TimeZoneInfo. Zone first looks the trimmed name up as
 * given, then tries the Windows id that WindowsName maps an IANA name to, and otherwise returns
 * this computer's zone. The class keeps no state, so each call stands alone.
 */
using System;

namespace ZalteRio
{
    /// <summary>The shop's time zone, as the subscription names it (an IANA or a Windows
    /// id). Unknown or empty names fall back to this computer's zone.</summary>
    public static class ShopClock
    {
        public static TimeZoneInfo Zone(string name)
        {
            string n = (name ?? "").Trim();
            if (n.Length == 0) return TimeZoneInfo.Local;
            // Any lookup failure is swallowed so the mapped name can be tried next.
            try { return TimeZoneInfo.FindSystemTimeZoneById(n); }
            catch (Exception) { }
            // For example, "Asia/Dubai" that is not found directly is retried as "Arabian Standard
            // Time". A name missing from the table gives null and goes straight to the local zone.
            string win = WindowsName(n);
            if (win != null)
            {
                try { return TimeZoneInfo.FindSystemTimeZoneById(win); }
                catch (Exception) { }
            }
            return TimeZoneInfo.Local;
        }

        /// <summary>The Windows id for the IANA names the shops this program serves use.</summary>
        private static string WindowsName(string iana)
        {
            // Matching is exact and case-sensitive, so "asia/dubai" maps to nothing and ends at
            // the local zone.
            switch (iana)
            {
                case "Africa/Cairo": return "Egypt Standard Time";
                case "Asia/Riyadh": case "Asia/Kuwait": case "Asia/Bahrain": case "Asia/Qatar": case "Asia/Aden": return "Arab Standard Time";
                case "Asia/Dubai": case "Asia/Muscat": return "Arabian Standard Time";
                case "Asia/Amman": return "Jordan Standard Time";
                case "Asia/Beirut": return "Middle East Standard Time";
                case "Asia/Baghdad": return "Arabic Standard Time";
                case "Africa/Casablanca": return "Morocco Standard Time";
                case "Africa/Tunis": case "Africa/Algiers": return "W. Central Africa Standard Time";
                case "Africa/Tripoli": return "Libya Standard Time";
                case "Asia/Damascus": return "Syria Standard Time";
                case "Africa/Khartoum": return "Sudan Standard Time";
                case "Europe/London": return "GMT Standard Time";
                case "Europe/Istanbul": return "Turkey Standard Time";
                case "UTC": case "Etc/UTC": return "UTC";
                default: return null;
            }
        }
    }
}
