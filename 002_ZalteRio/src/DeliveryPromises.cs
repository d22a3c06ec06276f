using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The rules of a delivery promise: making one from what the cashier picked (in the store's time
    /// zone, clock changes included), showing it, changing it with an audit trail, and the delivery queue's
    /// filters, overdue test and CSV rows.</summary>
    public static class DeliveryPromises
    {
        /// <summary>The queue's filters; the text of each is "dlv_f_" + key with its count.</summary>
        public static readonly string[] Filters = { "all", "overdue", "today", "later", "unscheduled" };

        /// <summary>The columns of the queue export, in order.</summary>
        public static readonly string[] CsvColumns =
        {
            "order", "placed", "type", "channel", "customer", "phone", "address", "status", "driver",
            "due_day", "due_from", "due_until", "due_shown", "overdue", "total"
        };

        /// <summary>The zone with that id; blank or unknown gives the computer's own zone.</summary>
        public static TimeZoneInfo StoreZone(string id)
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                try { return TimeZoneInfo.FindSystemTimeZoneById(id.Trim()); }
                catch (Exception) { }
            }
            return TimeZoneInfo.Local;
        }

        /// <summary>Reads "yyyy-MM-dd".</summary>
        public static bool TryDay(string s, out DateTime day)
        {
            return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                          DateTimeStyles.None, out day);
        }

        /// <summary>Reads "HH:mm" (or "H:mm") into minutes after midnight.</summary>
        public static bool TryHm(string s, out int minutes)
        {
            minutes = 0;
            string t = (s ?? "").Trim();
            int colon = t.IndexOf(':');
            if (colon <= 0 || colon > 2 || t.Length - colon != 3) return false;
            int h, m;
            if (!int.TryParse(t.Substring(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out h)) return false;
            if (!int.TryParse(t.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out m)) return false;
            if (h > 23 || m > 59) return false;
            minutes = h * 60 + m;
            return true;
        }

        /// <summary>The promise as one line: "yyyy-MM-dd[ HH:mm[-HH:mm]][@+hh:mm]"; "" for none.</summary>
        public static string Key(DeliveryPromise p)
        {
            if (p == null || Fmt.IsBlank(p.Day)) return "";
            string k = p.Day.Trim();
            if (!Fmt.IsBlank(p.Time))
            {
                k += " " + p.Time.Trim();
                if (!Fmt.IsBlank(p.Until)) k += "-" + p.Until.Trim();
            }
            if (p.Repeated && !Fmt.IsBlank(p.Off)) k += "@" + p.Off.Trim();
            return k;
        }

        /// <summary>A promise read back from its key, or null for "" or a key that does not read.</summary>
        public static DeliveryPromise FromKey(string key)
        {
            string k = (key ?? "").Trim();
            if (k.Length == 0) return null;
            DeliveryPromise p = new DeliveryPromise();
            int at = k.IndexOf('@');
            if (at >= 0)
            {
                p.Off = k.Substring(at + 1).Trim();
                p.Repeated = p.Off.Length > 0;
                k = k.Substring(0, at).Trim();
            }
            int sp = k.IndexOf(' ');
            p.Day = sp < 0 ? k : k.Substring(0, sp);
            DateTime day;
            if (!TryDay(p.Day, out day)) return null;
            if (sp >= 0)
            {
                string times = k.Substring(sp + 1).Trim();
                int dash = times.IndexOf('-');
                p.Time = dash < 0 ? times : times.Substring(0, dash).Trim();
                p.Until = dash < 0 ? "" : times.Substring(dash + 1).Trim();
                int m;
                if (!TryHm(p.Time, out m)) return null;
                if (p.Until.Length > 0 && !TryHm(p.Until, out m)) p.Until = "";
            }
            return p;
        }

        /// <summary>A promise for that day, from that time (blank: any time that day) until that time
        /// (blank: no window). Null with a text key in <paramref name="code"/> and the offending value in
        /// <paramref name="detail"/> when it can't be: a time that does not read ("dlv_due_bad_time"),
        /// an until not after the from ("dlv_due_bad_window"), or a clock time the store's zone skips
        /// that day ("dlv_due_gap"). A time that happens twice is taken at its first occurrence and marked.</summary>
        public static DeliveryPromise Make(DateTime day, string from, string until, TimeZoneInfo zone,
                                           out string code, out string detail)
        {
            code = "";
            detail = "";
            zone = zone ?? TimeZoneInfo.Local;
            DeliveryPromise p = new DeliveryPromise();
            p.Day = day.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            from = (from ?? "").Trim();
            until = (until ?? "").Trim();
            if (from.Length == 0) return p;
            int f, u = -1;
            if (!TryHm(from, out f)) { code = "dlv_due_bad_time"; detail = from; return null; }
            if (until.Length > 0)
            {
                if (!TryHm(until, out u)) { code = "dlv_due_bad_time"; detail = until; return null; }
                if (u <= f) { code = "dlv_due_bad_window"; detail = from + " - " + until; return null; }
            }
            DateTime local = DateTime.SpecifyKind(day.Date.AddMinutes(f), DateTimeKind.Unspecified);
            if (zone.IsInvalidTime(local)) { code = "dlv_due_gap"; detail = from; return null; }
            if (u >= 0)
            {
                DateTime end = DateTime.SpecifyKind(day.Date.AddMinutes(u), DateTimeKind.Unspecified);
                if (zone.IsInvalidTime(end)) { code = "dlv_due_gap"; detail = until; return null; }
            }
            p.Time = ScheduleDay.Hm(f);
            p.Until = ScheduleDay.Hm(u);
            if (zone.IsAmbiguousTime(local))
            {
                TimeSpan first = TimeSpan.MinValue;
                foreach (TimeSpan o in zone.GetAmbiguousTimeOffsets(local)) if (o > first) first = o;
                p.Repeated = true;
                p.Off = OffText(first);
            }
            return p;
        }

        static string OffText(TimeSpan o)
        {
            return (o < TimeSpan.Zero ? "-" : "+") + o.Duration().ToString(@"hh\:mm", CultureInfo.InvariantCulture);
        }

        static bool TryOff(string s, out TimeSpan off)
        {
            off = TimeSpan.Zero;
            string t = (s ?? "").Trim();
            if (t.Length < 2) return false;
            bool neg = t[0] == '-';
            if (t[0] == '+' || t[0] == '-') t = t.Substring(1);
            int m;
            if (!TryHm(t, out m)) return false;
            off = TimeSpan.FromMinutes(neg ? -m : m);
            return true;
        }

        /// <summary>The moment a local time of the promise's day is, in the store's zone.</summary>
        static DateTimeOffset Moment(DeliveryPromise p, DateTime local, TimeZoneInfo zone)
        {
            local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            TimeSpan off;
            if (p.Repeated && TryOff(p.Off, out off)) return new DateTimeOffset(local, off);
            if (zone.IsInvalidTime(local)) local = local.AddHours(1);
            return new DateTimeOffset(local, zone.GetUtcOffset(local));
        }

        /// <summary>When the promise runs out: its until, else its time, else the end of its day.</summary>
        static bool TryEnd(DeliveryPromise p, TimeZoneInfo zone, out DateTimeOffset end)
        {
            end = DateTimeOffset.MinValue;
            DateTime day;
            if (p == null || !TryDay(p.Day, out day)) return false;
            int m;
            if (TryHm(p.Until, out m) || TryHm(p.Time, out m)) end = Moment(p, day.AddMinutes(m), zone);
            else end = Moment(p, day.AddDays(1), zone);
            return true;
        }

        /// <summary>When the promise starts: its time, else the start of its day.</summary>
        static bool TryStart(DeliveryPromise p, TimeZoneInfo zone, out DateTimeOffset start)
        {
            start = DateTimeOffset.MinValue;
            DateTime day;
            if (p == null || !TryDay(p.Day, out day)) return false;
            int m;
            start = Moment(p, TryHm(p.Time, out m) ? day.AddMinutes(m) : day, zone);
            return true;
        }

        /// <summary>The promise as the cashier reads it, with the store's zone named when the computer's
        /// clock is in another one, and the offset when the time happens twice that day.</summary>
        public static string Shown(DeliveryPromise p, TimeZoneInfo zone, string locale, string allDay, string until)
        {
            if (p == null) return "";
            string s = KeyShown(Key(p), locale, allDay, until);
            if (p.Repeated && !Fmt.IsBlank(p.Off)) s += " (UTC" + p.Off.Trim() + ")";
            else if (zone != null && zone.Id != TimeZoneInfo.Local.Id) s += " (" + zone.StandardName + ")";
            return s;
        }

        /// <summary>A promise key as shown: "Tue 07/05/2024 13:00 until 15:00", "Tue 07/05/2024 all day".</summary>
        public static string KeyShown(string key, string locale, string allDay, string until)
        {
            DeliveryPromise p = FromKey(key);
            if (p == null) return key ?? "";
            DateTime day;
            TryDay(p.Day, out day);
            string name;
            try { name = CultureInfo.GetCultureInfo(Fmt.IsBlank(locale) ? "en" : locale).DateTimeFormat.GetAbbreviatedDayName(day.DayOfWeek); }
            catch (Exception) { name = CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedDayName(day.DayOfWeek); }
            string s = name + " " + day.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            if (p.Time.Length == 0) return s + " " + (allDay ?? "");
            s += " " + p.Time;
            if (p.Until.Length > 0) s += " " + (until ?? "-") + " " + p.Until;
            return s;
        }

        /// <summary>Two promises say the same (both none is the same).</summary>
        public static bool Same(DeliveryPromise a, DeliveryPromise b)
        {
            return Key(a) == Key(b);
        }

        /// <summary>Setting a first promise is part of taking the order; moving or removing one already
        /// given to the customer needs a right.</summary>
        public static bool NeedsRight(OrderInfo o, DeliveryPromise next)
        {
            return o != null && o.Due != null && !Same(o.Due, next);
        }

        /// <summary>Puts <paramref name="next"/> on the order (null removes the promise) and records the change
        /// on the order's pending list (for the audit file) and its own log (the last 5 changes).
        /// Returns the order's promise afterwards; nothing is recorded when nothing changes.</summary>
        public static DeliveryPromise Apply(OrderInfo o, DeliveryPromise next, string who, DateTimeOffset at)
        {
            if (o == null) return null;
            if (Same(o.Due, next)) return o.Due;
            PromiseChange c = new PromiseChange();
            c.When = at;
            c.By = who ?? "";
            c.Action = o.Due == null ? "set" : next == null ? "clear" : "move";
            c.From = Key(o.Due);
            c.To = Key(next);
            o.Due = next == null ? null : next.Clone();
            if (o.DuePending == null) o.DuePending = new List<PromiseChange>();
            if (o.DueLog == null) o.DueLog = new List<PromiseChange>();
            o.DuePending.Add(c);
            o.DueLog.Add(c);
            while (o.DueLog.Count > 5) o.DueLog.RemoveAt(0);
            return o.Due;
        }

        /// <summary>The changes not yet written to the audit file; the order's list is emptied.</summary>
        public static List<PromiseChange> TakePending(OrderInfo o)
        {
            List<PromiseChange> list = new List<PromiseChange>();
            if (o == null || o.DuePending == null) return list;
            list.AddRange(o.DuePending);
            o.DuePending = new List<PromiseChange>();
            return list;
        }

        /// <summary>The log line of one change: "delivery: promise #12 move 2024-05-07 13:00 -> 2024-05-07 14:00 by Ali".</summary>
        public static string AuditLine(string order, PromiseChange c)
        {
            if (c == null) return "delivery: promise " + (order ?? "");
            return "delivery: promise " + (order ?? "") + " " + c.Action + " "
                 + (c.From.Length == 0 ? "-" : c.From) + " -> " + (c.To.Length == 0 ? "-" : c.To)
                 + " by " + c.By + " at " + c.When.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
        }

        /// <summary>An open order whose promise has run out.</summary>
        public static bool IsOverdue(OrderInfo o, DateTimeOffset now, TimeZoneInfo zone)
        {
            if (o == null || o.Due == null) return false;
            if (!OrderStatus.IsOpen(o.Status)) return false;
            DateTimeOffset end;
            return TryEnd(o.Due, zone ?? TimeZoneInfo.Local, out end) && end < now;
        }

        static string Bucket(HeldOrder h, DateTimeOffset now, TimeZoneInfo zone)
        {
            OrderInfo o = h.Order;
            if (o.Due == null) return "unscheduled";
            if (IsOverdue(o, now, zone)) return "overdue";
            DateTime day;
            if (!TryDay(o.Due.Day, out day)) return "unscheduled";
            DateTime today = TimeZoneInfo.ConvertTime(now, zone).Date;
            return day.Date <= today ? "today" : "later";
        }

        static bool In(string filter, string bucket)
        {
            return filter == "all" || filter == bucket;
        }

        /// <summary>How many orders each filter shows.</summary>
        public static Dictionary<string, int> Counts(IEnumerable<HeldOrder> held, DateTimeOffset now, TimeZoneInfo zone)
        {
            zone = zone ?? TimeZoneInfo.Local;
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (string f in Filters) counts[f] = 0;
            if (held == null) return counts;
            foreach (HeldOrder h in held)
            {
                if (h == null || h.Order == null) continue;
                string b = Bucket(h, now, zone);
                foreach (string f in Filters) if (In(f, b)) counts[f]++;
            }
            return counts;
        }

        /// <summary>The orders a filter shows: overdue first (the longest overdue on top), then by promised
        /// time, then those with no promise, oldest first.</summary>
        public static List<HeldOrder> Queue(IEnumerable<HeldOrder> held, string filter, DateTimeOffset now, TimeZoneInfo zone)
        {
            zone = zone ?? TimeZoneInfo.Local;
            if (Array.IndexOf(Filters, filter) < 0) filter = "all";
            List<HeldOrder> list = new List<HeldOrder>();
            if (held == null) return list;
            foreach (HeldOrder h in held)
                if (h != null && h.Order != null && In(filter, Bucket(h, now, zone))) list.Add(h);
            List<KeyValuePair<HeldOrder, int>> ranked = new List<KeyValuePair<HeldOrder, int>>();
            for (int i = 0; i < list.Count; i++) ranked.Add(new KeyValuePair<HeldOrder, int>(list[i], i));
            ranked.Sort(delegate(KeyValuePair<HeldOrder, int> a, KeyValuePair<HeldOrder, int> b)
            {
                int ra = Rank(a.Key, now, zone), rb = Rank(b.Key, now, zone);
                if (ra != rb) return ra.CompareTo(rb);
                DateTimeOffset ta, tb;
                bool ha = TryStart(a.Key.Order.Due, zone, out ta), hb = TryStart(b.Key.Order.Due, zone, out tb);
                if (ra == 0)
                {
                    TryEnd(a.Key.Order.Due, zone, out ta);
                    TryEnd(b.Key.Order.Due, zone, out tb);
                }
                if (ha && hb && ta != tb) return ta.CompareTo(tb);
                int c = a.Key.Time.CompareTo(b.Key.Time);
                return c != 0 ? c : a.Value.CompareTo(b.Value);
            });
            List<HeldOrder> result = new List<HeldOrder>();
            foreach (KeyValuePair<HeldOrder, int> kv in ranked) result.Add(kv.Key);
            return result;
        }

        static int Rank(HeldOrder h, DateTimeOffset now, TimeZoneInfo zone)
        {
            string b = Bucket(h, now, zone);
            return b == "overdue" ? 0 : b == "unscheduled" ? 2 : 1;
        }

        /// <summary>One row per order for the CSV export, in <see cref="CsvColumns"/> order.</summary>
        public static List<string[]> Rows(IEnumerable<HeldOrder> held, DateTimeOffset now, TimeZoneInfo zone, string locale, string allDay)
        {
            zone = zone ?? TimeZoneInfo.Local;
            List<string[]> rows = new List<string[]>();
            if (held == null) return rows;
            foreach (HeldOrder h in held)
            {
                if (h == null || h.Order == null) continue;
                OrderInfo o = h.Order;
                DeliveryPromise p = o.Due;
                string shown = p == null ? "" : Shown(p, zone, locale, allDay, "-");
                rows.Add(new string[]
                {
                    h.No.ToString(CultureInfo.InvariantCulture),
                    h.Time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    o.Type ?? "",
                    o.Channel ?? "",
                    Fmt.IsBlank(o.Name) ? (h.CustomerName ?? "") : o.Name,
                    o.Phone ?? "",
                    CustomerAddress.OneLine(o.AreaName, o.Address, o.Landmark),
                    Fmt.IsBlank(o.Status) ? "new" : o.Status,
                    o.DriverName ?? "",
                    p == null ? "" : p.Day,
                    p == null ? "" : p.Time,
                    p == null ? "" : p.Until,
                    shown,
                    IsOverdue(o, now, zone) ? "yes" : "no",
                    h.Total.ToString("0.00", CultureInfo.InvariantCulture)
                });
            }
            return rows;
        }
    }
}
