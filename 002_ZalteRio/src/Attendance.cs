using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// The clock rules of the staff desk: which punch comes next, how a day of punches turns
    /// into worked time, breaks and overtime, and how a manager's correction is checked and made.
    /// </summary>
    public static class Attendance
    {
        /// <summary>A stretch still open after this many hours is a forgotten clock-out, not a
        /// shift still running.</summary>
        public const int OpenHours = 16;

        /// <summary>The place-wide settings the timesheet is read with (stf_ot_daily, stf_grace).</summary>
        public class Options
        {
            /// <summary>Hours a day after which time counts as overtime; 0 means none.</summary>
            public decimal OvertimeHours = 8m;
            /// <summary>Minutes after the scheduled start before a clock-in counts as late.</summary>
            public int Grace = 5;

            /// <summary>Reads the options through a settings getter (key, default). With clamp, values
            /// out of range fall back to the nearest allowed one instead of the default.</summary>
            public static Options From(Func<string, string, string> get, bool clamp)
            {
                var o = new Options();
                decimal ot;
                if (decimal.TryParse(get("stf_ot_daily", "8"), NumberStyles.Number, CultureInfo.InvariantCulture, out ot))
                {
                    if (ot >= 0 && ot <= 24) o.OvertimeHours = ot;
                    else if (clamp) o.OvertimeHours = ot < 0 ? 0 : 24;
                }
                int grace;
                if (int.TryParse(get("stf_grace", "5"), NumberStyles.Integer, CultureInfo.InvariantCulture, out grace))
                {
                    if (grace >= 0 && grace <= 120) o.Grace = grace;
                    else if (clamp) o.Grace = grace < 0 ? 0 : 120;
                }
                return o;
            }
        }

        /// <summary>Minutes as hours and minutes, "7:05"; negative values keep their sign.</summary>
        public static string Hours(int minutes)
        {
            string sign = minutes < 0 ? "-" : "";
            int m = Math.Abs(minutes);
            return sign + (m / 60).ToString(CultureInfo.InvariantCulture) + ":" + (m % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>The main punch offered in a state: off → in, in → out, on a break → back.</summary>
        public static string NextKind(string state)
        {
            if (state == "in") return "out";
            if (state == "break") return "back";
            return "in";
        }

        /// <summary>The state a person is in after a punch of this kind.</summary>
        public static string StateAfter(string kind)
        {
            if (kind == "in" || kind == "back") return "in";
            if (kind == "break") return "break";
            return "";
        }

        /// <summary>Whether a punch of this kind may follow the state ("" off, "in", "break").</summary>
        public static bool Allowed(string state, string kind)
        {
            if (state == "") return kind == "in";
            if (state == "in") return kind == "out" || kind == "break";
            if (state == "break") return kind == "back" || kind == "out";
            return false;
        }

        /// <summary>"" when a correction can be made, otherwise the text key of what is wrong.
        /// Every correction needs a reason; a fix or an added punch needs a time that is not in
        /// the future; a removal needs the punch it removes.</summary>
        public static string CheckCorrection(Punch target, string kind, string at, bool remove, string reason)
        {
            if (StaffMember.Cut(reason, 200).Length < 3) return "stf_err_reason";
            if (remove) return target == null ? "stf_err_punch" : "";
            if (!Punch.KnownKind(kind)) return "stf_err_punch";
            DateTimeOffset when;
            if (string.IsNullOrEmpty(at) || !Stamps.TryParseIso(at, out when)) return "stf_err_time";
            if (when > Host.Clock.NowOffset.AddMinutes(1)) return "stf_err_future";
            return "";
        }

        /// <summary>The correction punch: a new entry that replaces (or with remove, takes away)
        /// the target, or with no target a missed punch added. It is written by whoever is
        /// signed in, with the reason.</summary>
        public static Punch Correction(Punch target, string staffId, string name, string kind, string at,
            bool remove, string reason, string by, DateTimeOffset now)
        {
            var p = new Punch
            {
                Id = Ids.New(),
                Staff = target != null ? target.Staff : staffId,
                Name = target != null && target.Name.Length > 0 ? target.Name : name,
                Kind = remove && target != null ? target.Kind : kind,
                Via = "manual",
                By = by ?? "",
                Reason = reason ?? "",
                Replaces = target != null ? target.Id : "",
                Removed = remove,
                Correction = true,
                Made = now
            };
            DateTimeOffset when;
            if (remove && target != null) p.Moment = target.Moment;
            else if (Stamps.TryParseIso(at, out when)) p.Moment = when;
            else p.Moment = now;
            return p;
        }

        /// <summary>One stretch from a clock-in to its clock-out, in local time.</summary>
        public class Session
        {
            public DateTime Start;
            /// <summary>DateTime.MinValue while the stretch has no clock-out.</summary>
            public DateTime End = DateTime.MinValue;
            public int BreakMin;
            public bool NoIn;
            public List<Punch> Punches = new List<Punch>();
            public int Minutes(DateTime end)
            {
                DateTime e = End != DateTime.MinValue ? End : end;
                int m = (int)Math.Round((e - Start).TotalMinutes) - BreakMin;
                return m < 0 ? 0 : m;
            }
        }

        /// <summary>One person's punches (already corrected) as stretches of work, oldest first.
        /// A second clock-in with no clock-out in between leaves the first stretch open; a
        /// clock-out with nothing open makes a stretch marked NoIn.</summary>
        public static List<Session> Sessions(List<Punch> punches, string staffId)
        {
            var mine = new List<Punch>();
            foreach (Punch p in punches) if (p.Staff == staffId && !p.Removed) mine.Add(p);
            mine.Sort((a, b) => a.Moment.CompareTo(b.Moment));
            var list = new List<Session>();
            Session cur = null;
            DateTime breakAt = DateTime.MinValue;
            foreach (Punch p in mine)
            {
                DateTime t = Stamps.Local(TimeZoneInfo.ConvertTime(p.Moment, TimeZoneInfo.Local));
                switch (p.Kind)
                {
                    case "in":
                        cur = new Session { Start = t };
                        cur.Punches.Add(p);
                        list.Add(cur);
                        breakAt = DateTime.MinValue;
                        break;
                    case "break":
                        if (cur == null) break;
                        cur.Punches.Add(p);
                        if (breakAt == DateTime.MinValue) breakAt = t;
                        break;
                    case "back":
                        if (cur == null) break;
                        cur.Punches.Add(p);
                        if (breakAt != DateTime.MinValue) { cur.BreakMin += (int)Math.Round((t - breakAt).TotalMinutes); breakAt = DateTime.MinValue; }
                        break;
                    case "out":
                        if (cur == null)
                        {
                            var lone = new Session { Start = t, End = t, NoIn = true };
                            lone.Punches.Add(p);
                            list.Add(lone);
                            break;
                        }
                        cur.Punches.Add(p);
                        if (breakAt != DateTime.MinValue) { cur.BreakMin += (int)Math.Round((t - breakAt).TotalMinutes); breakAt = DateTime.MinValue; }
                        cur.End = t;
                        cur = null;
                        break;
                }
            }
            return list;
        }

        /// <summary>One person's timesheet over the days from..to. A day is listed when it has
        /// punches or is a scheduled working day up to today. The stretch still running today
        /// counts up to now; any other stretch with no clock-out is flagged and counts nothing.</summary>
        public static Timesheet Sheet(StaffMember m, List<Punch> punches, DateTime from, DateTime to, Options o, DateTime now)
        {
            from = from.Date; to = to.Date;
            var ts = new Timesheet { From = from, To = to, Name = m.Name };
            var sessions = Sessions(punches, m.Id);
            var byDay = new SortedDictionary<DateTime, TimesheetDay>();
            Func<DateTime, TimesheetDay> dayOf = d =>
            {
                TimesheetDay x;
                if (!byDay.TryGetValue(d, out x)) { x = new TimesheetDay { Date = d }; byDay[d] = x; }
                return x;
            };
            Session last = sessions.Count > 0 ? sessions[sessions.Count - 1] : null;
            foreach (Session s in sessions)
            {
                DateTime d = s.Start.Date;
                if (d < from || d > to) continue;
                TimesheetDay td = dayOf(d);
                td.Punches.AddRange(s.Punches);
                if (s.NoIn) { td.Flag("stf_flag_no_in"); if (td.LastOut < s.End) td.LastOut = s.End; continue; }
                if (td.FirstIn == DateTime.MinValue || s.Start < td.FirstIn) td.FirstIn = s.Start;
                bool live = s == last && s.End == DateTime.MinValue && (now - s.Start).TotalHours < OpenHours;
                if (s.End == DateTime.MinValue && !live) { td.Flag("stf_flag_no_out"); td.Breaks += s.BreakMin; continue; }
                if (s.End != DateTime.MinValue && td.LastOut < s.End) td.LastOut = s.End;
                td.Breaks += s.BreakMin;
                td.Worked += s.Minutes(now);
                foreach (Punch p in s.Punches) if (p.IsCorrection) td.Flag("stf_flag_corrected");
            }
            // scheduled days up to today with no punches are listed as absent
            for (DateTime d = from; d <= to && d <= now.Date; d = d.AddDays(1))
            {
                ScheduleDay sd = m.ScheduleOn(d.DayOfWeek);
                if (sd == null) continue;
                TimesheetDay td;
                if (!byDay.TryGetValue(d, out td))
                {
                    if (m.Start.Length > 0 && HrKeys.ParseDay(m.Start) > d) continue;
                    if (d == now.Date && now.TimeOfDay.TotalMinutes < sd.From) continue;
                    dayOf(d).Flag("stf_flag_absent");
                    continue;
                }
                if (td.FirstIn != DateTime.MinValue && (td.FirstIn - d).TotalMinutes > sd.From + o.Grace)
                {
                    td.Late = (int)Math.Round((td.FirstIn - d).TotalMinutes) - sd.From;
                    td.Flag("stf_flag_late");
                }
            }
            int otAfter = (int)Math.Round(o.OvertimeHours * 60m);
            foreach (TimesheetDay td in byDay.Values)
            {
                if (otAfter > 0 && td.Worked > otAfter) td.Overtime = td.Worked - otAfter;
                ts.Days.Add(td);
                ts.Worked += td.Worked;
                ts.Overtime += td.Overtime;
                ts.Breaks += td.Breaks;
                if (td.Worked > 0) ts.DaysWorked++;
            }
            if (last != null && last.End == DateTime.MinValue && !last.NoIn && (now - last.Start).TotalHours < OpenHours)
            {
                // the state now, for the summary line
                string state = "in";
                DateTime since = last.Start;
                Punch lp = last.Punches[last.Punches.Count - 1];
                if (lp.Kind == "break") { state = "break"; since = Stamps.Local(TimeZoneInfo.ConvertTime(lp.Moment, TimeZoneInfo.Local)); }
                ts.Now = state;
                ts.Since = since;
            }
            return ts;
        }
    }
}
