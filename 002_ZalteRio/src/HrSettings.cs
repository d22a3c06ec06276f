/*
 * Builds one shop's HR configuration in layers. Read starts from the field initialisers and lays
 * the country values over them; AE, SA and EG are recognised, and any other code is treated as AE.
 * Each hr_* setting from the getter then overrides, but only when it is present and readable. The
 * parse helpers (Dec, On, Windows, Points and the JSON readers) never throw: they return the given
 * default, or null, and Read turns null into the existing value or the country list. The finished
 * object answers lookups by leave code, by holiday date, by weekend and by review scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// The HR settings, read from the shop's settings (hr_* keys) over the country's defaults:
    /// overtime multiples and the day basis, advances, proration, deductions, reminders, the
    /// commission scheme, tips, the letterhead, the review scale, labour targets, WPS, the
    /// country pack and caps, leave types and public holidays.
    /// </summary>
    public class HrSettings
    {
        /// <summary>What the country's law brings: the WPS salary file and end-of-service gratuity.</summary>
        public class CountryPack
        {
            /// <summary>
            /// Set only by Read from the country code; the shop's settings cannot turn either flag
            /// on or off.
            /// </summary>
            public bool Wps;
            public bool Gratuity;
        }

        /// <summary>The legal ceilings: a loan instalment as a percent of the monthly wage, and all
        /// deductions together as a percent of the gross.</summary>
        public class Caps
        {
            /// <summary>
            /// These are the AE figures; Read writes 10 and 50 for SA and EG, and no hr_* key
            /// changes them.
            /// </summary>
            public decimal LoanPct = 20m;
            public decimal DedPct = 50m;
        }

        /// <summary>
        /// Weekend branches on this code; Read only ever stores AE, SA or EG here.
        /// </summary>
        public string Country = "AE";
        /// <summary>
        /// The AE multiples. Read replaces them with 1.5/1.5 for SA or 1.35/1.7 for EG, and then
        /// hr_ot1 and hr_ot2 can override either one.
        /// </summary>
        public decimal Ot1 = 1.25m;
        public decimal Ot2 = 1.5m;
        public decimal OtDayHours = 8m;
        /// <summary>
        /// Read accepts hr_day_basis only as a whole number from 20 to 31; any other value leaves
        /// 30.
        /// </summary>
        public int DayBasis = 30;
        /// <summary>"full": open advances are taken back in the next payroll; "none": they are not.</summary>
        public string AdvDefault = "full";
        /// <summary>"calendar" or "working" days for part months.</summary>
        public string Prorata = "calendar";
        /// <summary>
        /// Read takes hr_var_pct over this, with a dot as the decimal mark.
        /// </summary>
        public decimal VarPct = 10m;
        public bool HolidayOt = true;
        public bool Commission = true;
        public bool Expense = true;
        public bool TwoPerson;
        public bool DedUnpaid = true;
        public bool DedAbsent = true;
        public bool DedLate;
        /// <summary>
        /// Read replaces this only with a non-empty list from Windows, which is deduplicated and
        /// sorted from longest to shortest.
        /// </summary>
        public List<int> RemWindows = new List<int> { 60, 30, 7 };
        public CommScheme Scheme = new CommScheme();
        /// <summary>
        /// Read stores only "manual" or "service"; any other text becomes "manual".
        /// </summary>
        public string TipSource = "manual";
        /// <summary>
        /// Read stores only "hours", "equal" or "points"; anything else becomes "hours".
        /// </summary>
        public string TipRule = "hours";
        /// <summary>
        /// Role names match without regard to case, so "Chef" and "chef" share one entry.
        /// </summary>
        public Dictionary<string, int> TipPoints = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Letterhead Letterhead = new Letterhead();
        public string ReviewScaleText = "";
        /// <summary>
        /// Read sets this from hr_labour_pct, falling back to 0 when the setting is blank or
        /// unreadable.
        /// </summary>
        public decimal LabourPct;
        /// <summary>Sales per labour hour target, minor units.</summary>
        public long Splh;
        public string WpsEmployer = "";
        public string WpsRouting = "";
        public string WpsRef = "";
        public string WpsBank = "";
        public string LetterTplJson = "";
        public CountryPack Pack = new CountryPack();
        public Caps Cap = new Caps();
        public List<LeaveType> Leave = new List<LeaveType>();
        public List<Holiday> Holidays = new List<Holiday>();

        /// <summary>The review ratings offered: the typed list, or 1 to 5.</summary>
        public List<string> ReviewScale
        {
            get
            {
                // Rebuilt on every get from ReviewScaleText. It splits on commas, semicolons and
                // newlines, trims each part, drops empty parts and repeats, and keeps the first
                // order: "Poor, Good;Good\nGreat" gives Poor, Good, Great.
                var l = new List<string>();
                foreach (string p in (ReviewScaleText ?? "").Split(',', ';', '\n'))
                    if (p.Trim().Length > 0 && !l.Contains(p.Trim())) l.Add(p.Trim());
                // A blank or separator-only text falls back to the five numeric ratings.
                if (l.Count == 0) l.AddRange(new[] { "1", "2", "3", "4", "5" });
                return l;
            }
        }

        public LeaveType Type(string code)
        {
            // Matches the code exactly (case-sensitive) and returns the first match; an unknown
            // code gives null, so callers must check.
            foreach (LeaveType t in Leave) if (t.Code == code) return t;
            return null;
        }

        public Holiday HolidayOn(DateTime day)
        {
            // Compares each holiday's Date with the day's date part, so any time on the argument
            // is ignored. Returns the first match, or null.
            foreach (Holiday h in Holidays) if (h.Date == day.Date) return h;
            return null;
        }

        /// <summary>The country's weekly rest days: Saturday and Sunday in the UAE, Friday and
        /// Saturday in Saudi Arabia and Egypt.</summary>
        public bool Weekend(DateTime day)
        {
            DayOfWeek d = day.DayOfWeek;
            // Any code other than SA or EG, including the AE default, falls through to Saturday
            // and Sunday.
            if (Country == "SA" || Country == "EG") return d == DayOfWeek.Friday || d == DayOfWeek.Saturday;
            return d == DayOfWeek.Saturday || d == DayOfWeek.Sunday;
        }

        static decimal Dec(Func<string, string, string> get, string key, decimal def)
        {
            decimal d;
            // The invariant culture makes a dot the decimal mark whatever the machine culture. A
            // blank or unparseable value returns the caller's default.
            return decimal.TryParse(get(key, ""), NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : def;
        }

        static bool On(Func<string, string, string> get, string key, bool def)
        {
            string v = get(key, "");
            // Blank keeps the default. Only "1", "true" and "True" mean on; any other non-blank
            // text, such as "yes" or "TRUE", means off.
            return v.Length == 0 ? def : v == "1" || v == "true" || v == "True";
        }

        /// <summary>The settings through a getter (key, default) for a country (AE, SA, EG).</summary>
        public static HrSettings Read(Func<string, string, string> get, string country, int year)
        {
            // Unknown or null country codes are treated as AE from here on.
            string c = country == "SA" || country == "EG" ? country : "AE";
            var s = new HrSettings { Country = c };
            // The country flags are fixed here before any setting is read; nothing later changes
            // them.
            s.Pack.Wps = c == "AE";
            s.Pack.Gratuity = c == "AE" || c == "SA";
            if (c == "SA") { s.Cap.LoanPct = 10m; s.Cap.DedPct = 50m; s.Ot1 = 1.5m; s.Ot2 = 1.5m; }
            if (c == "EG") { s.Cap.LoanPct = 10m; s.Cap.DedPct = 50m; s.Ot1 = 1.35m; s.Ot2 = 1.7m; }
            // The shop's values are read after the country block so that they win. A blank key
            // keeps the country figure, for example 1.35 for EG.
            s.Ot1 = Dec(get, "hr_ot1", s.Ot1);
            s.Ot2 = Dec(get, "hr_ot2", s.Ot2);
            s.OtDayHours = Dec(get, "hr_ot_day", s.OtDayHours);
            int basis;
            // Out-of-range bases such as 0 or 45 are ignored, not clamped.
            if (int.TryParse(get("hr_day_basis", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out basis) && basis >= 20 && basis <= 31) s.DayBasis = basis;
            // Only the exact value "none" turns automatic recovery of advances off.
            s.AdvDefault = get("hr_adv_default", "full") == "none" ? "none" : "full";
            s.Prorata = get("hr_prorata", "calendar") == "working" ? "working" : "calendar";
            s.VarPct = Dec(get, "hr_var_pct", s.VarPct);
            s.HolidayOt = On(get, "hr_holiday_ot", s.HolidayOt);
            s.Commission = On(get, "hr_comm", s.Commission);
            s.Expense = On(get, "hr_expense", s.Expense);
            s.TwoPerson = On(get, "hr_two_person", s.TwoPerson);
            s.DedUnpaid = On(get, "hr_ded_unpaid", s.DedUnpaid);
            s.DedAbsent = On(get, "hr_ded_absent", s.DedAbsent);
            s.DedLate = On(get, "hr_ded_late", s.DedLate);
            List<int> windows = Windows(get("hr_rem_windows", ""));
            // An unreadable list (null) or an empty one keeps the 60/30/7 defaults.
            if (windows != null && windows.Count > 0) s.RemWindows = windows;
            s.Scheme = CommScheme.FromJson(get("hr_comm_scheme", ""));
            s.TipSource = get("hr_tip_source", "manual") == "service" ? "service" : "manual";
            string rule = get("hr_tip_rule", "hours");
            s.TipRule = rule == "equal" || rule == "points" ? rule : "hours";
            // An unreadable JSON text (null) keeps the existing empty dictionary; a blank setting
            // yields an empty one.
            s.TipPoints = Points(get("hr_tip_points", "")) ?? s.TipPoints;
            // The shop's name, address and phone go to Letterhead.Read together with the
            // hr_letterhead text.
            s.Letterhead = Letterhead.Read(get("hr_letterhead", ""), get("shop_name", ""), get("shop_address", ""), get("shop_phone", ""));
            s.ReviewScaleText = get("hr_review_scale", "");
            s.LabourPct = Dec(get, "hr_labour_pct", 0m);
            long splh;
            if (long.TryParse(get("hr_splh", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out splh) && splh > 0) s.Splh = splh;
            s.WpsEmployer = get("hr_wps_employer", "");
            s.WpsRouting = get("hr_wps_routing", "");
            s.WpsRef = get("hr_wps_ref", "");
            s.WpsBank = get("hr_wps_bank", "");
            s.LetterTplJson = get("hr_letter_tpl", "");
            // A blank, unreadable or entry-less list falls back to the country's law defaults.
            s.Leave = ReadLeaveTypes(get("hr_leave_types", "")) ?? LeaveDefaults(c);
            // The holidays fall back to the country list for the year passed in. An explicit empty
            // JSON array, however, comes back as an empty list and is kept.
            s.Holidays = ReadHolidays(get("hr_holidays", "")) ?? Holiday.CountryDefaults(c, year);
            return s;
        }

        /// <summary>"60,30,7" as days; null when any part is not a number from 1 to 365.</summary>
        public static List<int> Windows(string text)
        {
            var l = new List<int>();
            foreach (string p in (text ?? "").Split(',', ';', ' '))
            {
                if (p.Trim().Length == 0) continue;
                int n;
                // One bad part rejects the whole text: "60,abc" or "0,30" returns null, so Read
                // keeps the defaults.
                if (!int.TryParse(p.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 1 || n > 365) return null;
                // Repeats are dropped, so "30,30,7" yields 30 and 7.
                if (!l.Contains(n)) l.Add(n);
            }
            // Sorted descending, so "7 60;30" becomes 60, 30, 7.
            l.Sort((a, b) => b.CompareTo(a));
            return l;
        }

        /// <summary>The role points of the tips rule from their JSON; null when unreadable.</summary>
        public static Dictionary<string, int> Points(string json)
        {
            var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Blank input means no points at all, which is different from the null returned for
            // bad JSON.
            if (string.IsNullOrWhiteSpace(json)) return d;
            Dictionary<string, object> o;
            try { o = JsonText.Parse(json) as Dictionary<string, object>; } catch (Exception) { return null; }
            // Valid JSON that is not an object, such as an array, also counts as unreadable.
            if (o == null) return null;
            foreach (var kv in o)
            {
                int n = JsonText.Int(o, kv.Key, -1);
                // Entries that JsonText.Int gives as negative, including its -1 fallback, are left
                // out; zero points are kept.
                if (n >= 0) d[kv.Key] = n;
            }
            return d;
        }

        static List<LeaveType> ReadLeaveTypes(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            object o;
            try { o = JsonText.Parse(json); } catch (Exception) { return null; }
            var list = new List<LeaveType>();
            // Anything but a JSON array yields no entries, which becomes null below.
            if (o is List<object>)
                foreach (object x in (List<object>)o)
                {
                    LeaveType t = LeaveType.FromJson(x);
                    // Entries LeaveType.FromJson cannot read are skipped, and a repeated code
                    // keeps its first entry.
                    if (t != null && list.Find(y => y.Code == t.Code) == null) list.Add(t);
                }
            return list.Count > 0 ? list : null;
        }

        static List<Holiday> ReadHolidays(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            object o;
            try { o = JsonText.Parse(json); } catch (Exception) { return null; }
            // Unlike leave types, a non-array here returns null directly; entries FromJson rejects
            // are skipped.
            if (!(o is List<object>)) return null;
            var list = new List<Holiday>();
            foreach (object x in (List<object>)o)
            {
                Holiday h = Holiday.FromJson(x);
                if (h != null) list.Add(h);
            }
            // Sorted by date so the list reads in calendar order.
            list.Sort((a, b) => a.Date.CompareTo(b.Date));
            return list;
        }

        /// <summary>
        /// Shorthand for the default tables. It takes days of entitlement, the pay kind ("full",
        /// "half" or "unpaid"), whether the leave accrues, and the days that carry over.
        /// </summary>
        static LeaveType T(string code, decimal days, string paid, bool accrues, decimal carry)
        {
            return new LeaveType { Code = code, Days = days, Paid = paid, Accrues = accrues, Carry = carry };
        }

        /// <summary>The leave types the country's labour law gives.</summary>
        public static List<LeaveType> LeaveDefaults(string country)
        {
            // Each call builds new objects, so callers may edit the list freely. In every table
            // only "annual" accrues; it carries 21 days for SA, 0 for EG and 15 otherwise. Codes
            // other than SA and EG get the last table.
            switch (country)
            {
                case "SA":
                    return new List<LeaveType> {
                        T("annual", 21, "full", true, 21), T("sick", 30, "full", false, 0), T("sick_half", 60, "half", false, 0),
                        T("sick_unpaid", 30, "unpaid", false, 0), T("maternity", 70, "full", false, 0), T("parental", 3, "full", false, 0),
                        T("bereavement", 5, "full", false, 0), T("marriage", 5, "full", false, 0), T("hajj", 10, "full", false, 0),
                        T("unpaid", 0, "unpaid", false, 0) };
                case "EG":
                    return new List<LeaveType> {
                        T("annual", 21, "full", true, 0), T("casual", 6, "full", false, 0), T("sick", 0, "half", false, 0),
                        T("maternity", 120, "full", false, 0), T("hajj", 30, "full", false, 0), T("unpaid", 0, "unpaid", false, 0) };
                default:
                    return new List<LeaveType> {
                        T("annual", 30, "full", true, 15), T("sick", 15, "full", false, 0), T("sick_half", 30, "half", false, 0),
                        T("sick_unpaid", 45, "unpaid", false, 0), T("maternity", 60, "full", false, 0), T("parental", 5, "full", false, 0),
                        T("bereavement", 5, "full", false, 0), T("hajj", 30, "unpaid", false, 0), T("unpaid", 0, "unpaid", false, 0) };
            }
        }
    }
}
