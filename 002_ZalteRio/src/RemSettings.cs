using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// The credit book's settings (settings keys rem_*): the terms (days an item on account is
    /// due after the sale), the shop's credit limit and whether passing it refuses the sale or
    /// only warns, how to pay (a line the messages end with), and the reminders: whether the
    /// daily list is built by itself, how many days before the due day and whether on the day,
    /// how many days apart and how many at most for an overdue account, the smallest amount worth
    /// a reminder, the quiet hours and the language of the messages. Money in minor units; the
    /// quiet hours in minutes after midnight (-1 for none).
    /// </summary>
    public class RemSettings
    {
        public int Days = 30;
        /// <summary>The shop's credit limit; -1 for none.</summary>
        public long Limit = -1;
        /// <summary>Passing the limit refuses the sale (else it warns).</summary>
        public bool Block;
        /// <summary>How to pay, as the messages say it ("" for nothing).</summary>
        public string Pay = "";
        public bool Auto = true;
        public int Before = 3;
        public bool OnDue = true;
        public int Every = 7;
        public int Max = 5;
        /// <summary>The smallest amount worth a reminder.</summary>
        public long Min;
        public int QuietFrom = -1;
        public int QuietTo = -1;
        /// <summary>The language reminders are written in ("" = the till's).</summary>
        public string Lang = "";

        /// <summary>The settings as stored; anything blank or out of range reads as its default.</summary>
        public static RemSettings Read(Func<string, string> get)
        {
            Func<string, string> g = k => { string v = get == null ? null : get(k); return (v ?? "").Trim(); };
            var s = new RemSettings();
            s.Days = Int(g("rem_days"), 30, 0, 3650);
            s.Limit = Minor(g("rem_limit"), -1);
            s.Block = g("rem_limit_mode") == "block";
            s.Pay = g("rem_pay").Replace("\r", "");
            if (s.Pay.Length > 500) s.Pay = s.Pay.Substring(0, 500);
            s.Auto = SettingsStore.Bool(g("rem_auto"), true);
            s.Before = Int(g("rem_before"), 3, 0, 60);
            s.OnDue = SettingsStore.Bool(g("rem_on_due"), true);
            s.Every = Int(g("rem_every"), 7, 1, 90);
            s.Max = Int(g("rem_max"), 5, 1, 30);
            s.Min = Math.Max(0, Minor(g("rem_min"), 0));
            s.QuietFrom = Minutes(g("rem_quiet_from"));
            s.QuietTo = Minutes(g("rem_quiet_to"));
            s.Lang = g("rem_lang");
            return s;
        }

        /// <summary>Why a value cannot be stored under a key (a text key), or null when it can.</summary>
        public static string Invalid(string key, string value)
        {
            string v = (value ?? "").Trim();
            switch (key)
            {
                case "rem_days": return IntIn(v, 0, 3650) ? null : "rem_invalid";
                case "rem_before": return IntIn(v, 0, 60) ? null : "rem_invalid";
                case "rem_every": return IntIn(v, 1, 90) ? null : "rem_invalid";
                case "rem_max": return IntIn(v, 1, 30) ? null : "rem_invalid";
                case "rem_limit":
                case "rem_min":
                    return v.Length == 0 || Minor(v, -1) >= 0 ? null : "rem_invalid";
                case "rem_limit_mode": return v == "warn" || v == "block" ? null : "rem_invalid";
                case "rem_auto":
                case "rem_on_due":
                    return v == "0" || v == "1" || v == "true" || v == "false" ? null : "rem_invalid";
                case "rem_pay": return v.Length <= 500 && v.IndexOf('\t') < 0 ? null : "rem_invalid";
                case "rem_quiet_from":
                case "rem_quiet_to":
                    return v.Length == 0 || Minutes(v) >= 0 ? null : "rem_invalid";
                case "rem_lang": return null;
                default: return "rem_invalid";
            }
        }

        /// <summary>Minutes after midnight as "HH:mm"; "" for none (below zero).</summary>
        public static string Hhmm(int minutes)
        {
            if (minutes < 0) return "";
            minutes %= 24 * 60;
            return (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>Is the minute of the day inside the quiet hours? Hours that cross midnight
        /// (21:00–09:00) count; no quiet hours, or a start equal to the end, is never quiet.</summary>
        public bool QuietAt(int minuteOfDay)
        {
            if (QuietFrom < 0 || QuietTo < 0 || QuietFrom == QuietTo) return false;
            int m = ((minuteOfDay % 1440) + 1440) % 1440;
            if (QuietFrom < QuietTo) return m >= QuietFrom && m < QuietTo;
            return m >= QuietFrom || m < QuietTo;
        }

        // ---- inside ----

        // "21:00", "9:30", "21" → minutes after midnight; -1 for blank or not a time.
        static int Minutes(string v)
        {
            if (string.IsNullOrEmpty(v)) return -1;
            string t = v.Trim().Replace('.', ':');
            string[] p = t.Split(':');
            if (p.Length > 2) return -1;
            int h, m = 0;
            if (!int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out h)) return -1;
            if (p.Length == 2 && (p[1].Length != 2 || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out m))) return -1;
            if (h < 0 || h > 23 || m < 0 || m > 59) return -1;
            return h * 60 + m;
        }

        static long Minor(string v, long def)
        {
            if (string.IsNullOrEmpty(v)) return def;
            long n;
            return long.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : def;
        }

        static int Int(string v, int def, int lo, int hi)
        {
            int n;
            if (!int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n)) return def;
            return n < lo ? lo : n > hi ? hi : n;
        }

        static bool IntIn(string v, int lo, int hi)
        {
            int n;
            return int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n) && n >= lo && n <= hi;
        }
    }
}
