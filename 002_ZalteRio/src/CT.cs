/*
 * Turns fixed record-kind and subscription-status codes into translated text through L.T, and
 * writes a time span as seconds, minutes, or hours plus minutes. A code that is not in a switch is
 * shown as it stands, and null is shown as an empty string.
 */
using System;

namespace ZalteRio
{
    // Short names for the shared texts: record kinds, elapsed time and
    // subscription status.
    public static class CT
    {
        public static string T(string key)
        {
            return L.T(key);
        }

        public static string T(string key, params object[] args)
        {
            return L.T(key, args);
        }

        public static string Kind(string kind)
        {
            switch (kind)
            {
                case "sale": return T("kind_sale");
                case "return": return T("kind_return");
                case "void": return T("kind_void");
                case "shift_open": return T("kind_shift_open");
                case "shift_cash": return T("kind_shift_cash");
                case "shift_close": return T("kind_shift_close");
                case "customer": return T("kind_customer");
                // An unknown kind comes back raw, so a new kind still shows something readable.
                default: return kind ?? "";
            }
        }

        public static string Elapsed(TimeSpan t)
        {
            // A negative span is clamped to zero. For example, 45.7 seconds is cut to "45"
            // followed by the seconds suffix.
            if (t.TotalSeconds < 60) return ((int)Math.Max(0, t.TotalSeconds)).ToString(Fmt.Inv) + L.T("elapsed_s");
            if (t.TotalMinutes < 60) return ((int)t.TotalMinutes).ToString(Fmt.Inv) + L.T("elapsed_min");
            // t.Minutes is only the minutes part of the span, padded to two digits. For example, 2
            // h 5 min gives "2", the hours suffix, then "05".
            return ((int)t.TotalHours).ToString(Fmt.Inv) + L.T("elapsed_h") + t.Minutes.ToString("00", Fmt.Inv);
        }

        public static string Status(string status)
        {
            switch (status)
            {
                case "trial": return T("status_trial");
                case "active": return T("status_active");
                case "grace": return T("status_grace");
                case "readonly": return T("status_readonly");
                case "cancelled": return T("status_cancelled");
            }
            return status ?? "";
        }
    }
}
