/*
 * Handles the time side of the HR desk: shift templates, weekly rosters, roster checks, timesheet
 * evaluation, period locks, and labour and staffing reports built on sales figures. Roster edits
 * (Place, Unplace, Pattern, CopyLastWeek) change a RosterWeek in memory, mark it draft and persist
 * it through SaveWeek; Publish marks it final and raises a notification. Evaluate groups a
 * person's punch sessions by working day and compares them with that day's roster cell, or their
 * weekly schedule, to get rounded minutes, exceptions and overtime buckets. Approved periods are
 * stored as lock records that CheckLock consults. LabourDays and Staffing combine the roster or
 * schedule with sales read through Ports.Sales.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ZalteRio.Hr.Ports;

namespace ZalteRio
{
    public static partial class HrDesk
    {
        // ==== shifts and the roster ===================================================================

        public static List<ShiftTemplate> Shifts() { return LoadList(FShifts, ShiftTemplate.FromJson); }

        /// <summary>Stores a shift template (a new one gets its id). "" when stored.</summary>
        public static string PutShift(ShiftTemplate s)
        {
            // The name must keep at least one character after cutting to 40; otherwise the
            // template is refused before any time checks.
            if (HrKeys.Cut(s.Name, 40).Length == 0) return "hr_err_label";
            // Start and End are minutes after midnight and must both fall in 0..1439. End may be
            // smaller than Start, but the two may not be equal, so a template never has zero
            // length.
            if (s.Start < 0 || s.Start >= 1440 || s.End < 0 || s.End >= 1440 || s.Start == s.End) return "hr_err_time";
            // The unpaid break must be shorter than the template's Length. A break of 0 is
            // allowed, but a break equal to the whole shift is refused.
            if (s.BreakMin < 0 || s.BreakMin >= s.Length) return "hr_err_shift_break";
            // Only a new template gets an id here. A template that already has an id replaces the
            // stored entry with that id.
            if (s.Id.Length == 0) s.Id = Ids.New();
            Upsert(FShifts, s, ShiftTemplate.FromJson, x => x.Id, x => x.ToJson());
            return "";
        }

        /// <summary>The first day of the week that holds the day.</summary>
        public static DateTime WeekOf(DateTime day) { return StaffPeriodBar.WeekStart(day.Date); }

        /// <summary>
        /// Reads every stored week on each call. Callers that need several lookups load the list
        /// once and reuse it.
        /// </summary>
        static List<RosterWeek> RosterWeeks() { return LoadList(FRoster, RosterWeek.FromJson); }

        /// <summary>The roster of the week starting on the day (an empty draft when there is none).</summary>
        public static RosterWeek Week(DateTime start)
        {
            // Weeks are matched on the date part only, so a start passed with a time of day still
            // finds its week.
            RosterWeek w = RosterWeeks().Find(x => x.WeekStart == start.Date);
            // The empty draft is not stored. It is written only when one of the editing methods
            // saves it.
            return w ?? new RosterWeek { WeekStart = start.Date };
        }

        /// <summary>
        /// Replaces the stored week with the same WeekStart or appends it, then rewrites the whole
        /// list. This is the only place where roster weeks are persisted.
        /// </summary>
        static void SaveWeek(RosterWeek w)
        {
            // Holding Gate across load, change and save stops two concurrent saves from each
            // writing a list that lacks the other's week.
            lock (Gate)
            {
                List<RosterWeek> all = RosterWeeks();
                int at = all.FindIndex(x => x.WeekStart == w.WeekStart);
                if (at >= 0) all[at] = w; else all.Add(w);
                // weeks more than a year old are no longer kept
                DateTime keep = Today.AddDays(-400);
                all.RemoveAll(x => x.WeekStart < keep);
                SaveList(FRoster, all, x => x.ToJson());
            }
        }

        /// <summary>Puts a shift on the board: a template, or own times (minutes after midnight).
        /// A person has one shift a day, so a new one replaces theirs; open shifts (staff "") add
        /// up. A changed week goes back to draft until it is published again. "" when placed.</summary>
        public static string Place(RosterWeek w, string staff, DateTime day, string template, int start, int end, string note)
        {
            // The day must lie in the week's own range (WeekStart..WeekEnd). A shift cannot be
            // placed on the board of another week.
            if (day.Date < w.WeekStart || day.Date > w.WeekEnd) return "hr_err_dates";
            ShiftTemplate t = null;
            if (!string.IsNullOrEmpty(template))
            {
                t = ShiftTemplate.Find(Shifts(), template);
                // Inactive templates cannot be placed. Shifts already placed with them stay on the
                // board.
                if (t == null || !t.Active) return "hr_err_shift";
            }
            else if (start < 0 || end < 0 || start >= 1440 || end >= 1440 || start == end) return "hr_err_time";
            // An empty or null staff id means an open shift and skips the staff lookup. Any other
            // id must belong to a known staff member.
            if (!string.IsNullOrEmpty(staff) && StaffMember.Find(StaffDesk.Load(), staff) == null) return "hr_err_unknown_staff";
            // A template cell stores Start and End as -1, so its times always follow the template.
            // A custom cell stores its own minutes and has no template id.
            var cell = new RosterWeek.Cell
            {
                Staff = staff ?? "", Day = day.Date, Shift = t != null ? t.Id : "",
                Start = t != null ? -1 : start, End = t != null ? -1 : end, Note = HrKeys.Cut(note, 120)
            };
            // A named person keeps at most one cell per day, so the old cell is removed first.
            // Open shifts (staff "") are never removed here, so placing two open shifts on one day
            // keeps both.
            if (cell.Staff.Length > 0) w.Cells.RemoveAll(c => c.Staff == cell.Staff && c.Day == cell.Day);
            w.Cells.Add(cell);
            w.Published = false;
            SaveWeek(w);
            return "";
        }

        /// <summary>Clears a person's (or the open) shifts of a day.</summary>
        public static void Unplace(RosterWeek w, string staff, DateTime day)
        {
            string s = staff ?? "";
            // When nothing matched, the method returns without saving, so the week's published
            // state stays as it was.
            if (w.Cells.RemoveAll(c => c.Staff == s && c.Day == day.Date) == 0) return;
            w.Published = false;
            SaveWeek(w);
        }

        /// <summary>Lays a days-on/days-off pattern ("6-1": six on, one off) with one template over
        /// the week, counted from the anchor day. "" when laid.</summary>
        public static string Pattern(RosterWeek w, string staff, string text, string template, DateTime anchor)
        {
            // The text may use '-', '/' or a space between the two counts. "6-1", "6/1" and "6 1"
            // all work, but "6 - 1" splits into more than two parts and is refused.
            string[] p = (text ?? "").Trim().Split('-', '/', ' ');
            int on, off;
            // NumberStyles.None rejects signs, spaces and separators. The first count must be
            // 1..14 and the second 0..14, so "7-0" means every day on.
            if (p.Length != 2 || !int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out on)
                || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out off) || on < 1 || on > 14 || off < 0 || off > 14)
                return "hr_err_pattern";
            ShiftTemplate t = ShiftTemplate.Find(Shifts(), template);
            if (t == null || !t.Active) return "hr_err_shift";
            // Unlike Place, a pattern always needs a named person. It cannot lay open shifts.
            if (StaffMember.Find(StaffDesk.Load(), staff) == null) return "hr_err_unknown_staff";
            int cycle = on + off;
            for (int i = 0; i < 7; i++)
            {
                DateTime d = w.WeekStart.AddDays(i);
                // Gives the day's position in the cycle counted from the anchor; the double modulo
                // keeps it non-negative. Example with "6-1" (cycle 7): a day 2 days before the
                // anchor gives -2 % 7 = -2, then (-2 + 7) % 7 = 5. Since 5 < 6 that day is on;
                // position 6 is the day off.
                int at = (((int)(d - anchor.Date).TotalDays % cycle) + cycle) % cycle;
                // The person's cell on each of the seven days is cleared, even on off days, so the
                // pattern fully replaces their week.
                w.Cells.RemoveAll(c => c.Staff == staff && c.Day == d);
                if (at < on) w.Cells.Add(new RosterWeek.Cell { Staff = staff, Day = d, Shift = t.Id });
            }
            w.Published = false;
            SaveWeek(w);
            return "";
        }

        /// <summary>The week before's shifts, a week on, in place of this week's (nothing changes
        /// when the week before is empty).</summary>
        public static RosterWeek CopyLastWeek(RosterWeek w)
        {
            // Week returns an empty draft when the previous week is not stored, so the check below
            // covers both "no week" and "no shifts".
            RosterWeek prev = Week(w.WeekStart.AddDays(-7));
            // Returns without clearing or saving, so this week's shifts survive when there is
            // nothing to copy.
            if (prev.Cells.Count == 0) return w;
            // Every cell of this week is dropped, open shifts included, before the copies are
            // added.
            w.Cells.Clear();
            foreach (RosterWeek.Cell c in prev.Cells)
                w.Cells.Add(new RosterWeek.Cell { Staff = c.Staff, Day = c.Day.AddDays(7), Shift = c.Shift, Start = c.Start, End = c.End, BreakMin = c.BreakMin, Note = c.Note });
            w.Published = false;
            SaveWeek(w);
            return w;
        }

        /// <summary>Publishes the week: it is the schedule people are held to.</summary>
        public static void Publish(RosterWeek w)
        {
            // The week is saved before the log entry and the notification, so a failing
            // notification never leaves the week unpublished.
            w.Published = true;
            w.PublishedBy = Who;
            w.PublishedAt = NowIso;
            SaveWeek(w);
            Store.Log("hr: roster of " + HrKeys.Day(w.WeekStart) + " published by " + Who);
            // Wait blocks until the notification is raised. Any failure, including one wrapped by
            // the task, is logged and not passed to the caller.
            try { Ports.Notify.Raise(new OwnEvent { Kind = "roster.published", Ref = HrKeys.Day(w.WeekStart), At = NowIso }).Wait(); }
            catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>One thing wrong with a roster: the day, the text key (with the name and the
        /// minutes it speaks of).</summary>
        public class RosterConflict
        {
            /// <summary>
            /// For the weekly-limit entry this is the week's first day, not the day of any single
            /// shift.
            /// </summary>
            public DateTime Day;
            public string Key = "";
            public string Name = "";
            /// <summary>
            /// Overlap minutes for a double booking, rest minutes for short rest, and paid minutes
            /// in the week for the weekly limit. It stays 0 for leave and open shifts.
            /// </summary>
            public int Minutes;
        }

        /// <summary>What is wrong with the week: a shift on someone's approved leave, two shifts
        /// of one person that overlap, less than 11 hours' rest between two shifts, more hours in
        /// the week than the weekly limit, and open shifts nobody has taken.</summary>
        public static List<RosterConflict> Conflicts(RosterWeek w)
        {
            // Each entry reports one problem and the list is sorted by day at the end. A single
            // shift can appear more than once, for example once for leave and once for short rest.
            var list = new List<RosterConflict>();
            List<ShiftTemplate> shifts = Shifts();
            List<StaffMember> staff = StaffDesk.Load();
            List<LeaveRequest> leave = Leave();
            WorkRules rules = Rules();
            var byPerson = new Dictionary<string, List<RosterWeek.Cell>>(StringComparer.Ordinal);
            foreach (RosterWeek.Cell c in w.Cells)
            {
                ShiftTemplate t = ShiftTemplate.Find(shifts, c.Shift);
                if (c.Staff.Length == 0)
                {
                    // Open shifts go straight into the list and are not grouped by person. A
                    // custom open shift is named by its start and end times, e.g. "09:00–17:00".
                    list.Add(new RosterConflict { Day = c.Day, Key = "hr_roster_c_open", Name = t != null ? t.Name : ScheduleDay.Hm(c.StartOf(t)) + "–" + ScheduleDay.Hm(c.EndOf(t)) });
                    continue;
                }
                List<RosterWeek.Cell> mine;
                if (!byPerson.TryGetValue(c.Staff, out mine)) { mine = new List<RosterWeek.Cell>(); byPerson[c.Staff] = mine; }
                mine.Add(c);
            }
            foreach (var kv in byPerson)
            {
                StaffMember m = StaffMember.Find(staff, kv.Key);
                string name = m != null ? m.Name : kv.Key;
                List<RosterWeek.Cell> cells = kv.Value;
                // Orders a person's shifts by the moment each starts (day plus start minutes), so
                // each shift is only compared with the one just before it.
                cells.Sort((a, b) => (a.Day.AddMinutes(a.StartOf(ShiftTemplate.Find(shifts, a.Shift))))
                    .CompareTo(b.Day.AddMinutes(b.StartOf(ShiftTemplate.Find(shifts, b.Shift)))));
                int total = 0;
                for (int i = 0; i < cells.Count; i++)
                {
                    RosterWeek.Cell c = cells[i];
                    ShiftTemplate t = ShiftTemplate.Find(shifts, c.Shift);
                    // Paid minutes for each shift add up toward the weekly limit checked after the
                    // loop.
                    total += c.PaidOf(t);
                    // At most one leave entry per shift: the loop breaks at the first approved
                    // request covering the day.
                    foreach (LeaveRequest r in leave)
                        if (r.Staff == kv.Key && r.Status == "approved" && r.Covers(c.Day))
                        { list.Add(new RosterConflict { Day = c.Day, Key = "hr_roster_c_leave", Name = name }); break; }
                    if (i == 0) continue;
                    RosterWeek.Cell p = cells[i - 1];
                    ShiftTemplate pt = ShiftTemplate.Find(shifts, p.Shift);
                    // The previous shift's end is its start plus its length from its own day, so a
                    // shift that runs past midnight ends on the next calendar day.
                    DateTime prevEnd = p.Day.AddMinutes(p.StartOf(pt) + p.LengthOf(pt));
                    DateTime thisStart = c.Day.AddMinutes(c.StartOf(t));
                    // Example: a shift ending Monday 22:00 and the next starting Tuesday 06:00
                    // gives 480 minutes, less than 660, so a rest entry with 480 is added. A
                    // negative value means the shifts overlap; it is reported as a double booking
                    // with the overlap in minutes.
                    int rest = (int)(thisStart - prevEnd).TotalMinutes;
                    if (rest < 0) list.Add(new RosterConflict { Day = c.Day, Key = "hr_roster_c_double", Name = name, Minutes = -rest });
                    else if (rest < 11 * 60) list.Add(new RosterConflict { Day = c.Day, Key = "hr_roster_c_rest", Name = name, Minutes = rest });
                }
                // The same WeeklyOtAfterMin that Evaluate uses as its weekly overtime threshold is
                // applied here to rostered paid minutes. A value of 0 turns the check off.
                if (rules.WeeklyOtAfterMin > 0 && total > rules.WeeklyOtAfterMin)
                    list.Add(new RosterConflict { Day = w.WeekStart, Key = "hr_roster_c_week", Name = name, Minutes = total });
            }
            // List.Sort is not stable, so entries that share a day may come out in any order.
            list.Sort((a, b) => a.Day.CompareTo(b.Day));
            return list;
        }

        // ==== timesheet evaluation ===================================================================

        /// <summary>The person's timesheet over the period, read against the work rules, the
        /// roster (else their weekly schedule), approved leave and public holidays.</summary>
        public static PeriodEval Evaluate(StaffMember m, DateTime from, DateTime to)
        {
            // Loads punches, leave, rules and settings once and passes them to the overload, which
            // does the work.
            return Evaluate(m, from, to, StaffDesk.Punches(), Leave(), Rules(), Settings());
        }

        /// <summary>
        /// Rounds to the nearest multiple of step, with halves going up. Example with step 15: 487
        /// gives 32.47, so 480. With step 10, 5 gives 0.5, rounded away from zero to 1, so 10. A
        /// step of 0 or 1 leaves minutes unchanged.
        /// </summary>
        static int RoundTo(int minutes, int step)
        {
            if (step <= 1) return minutes;
            return (int)Math.Round(minutes / (double)step, MidpointRounding.AwayFromZero) * step;
        }

        static PeriodEval Evaluate(StaffMember m, DateTime from, DateTime to, List<Punch> punches, List<LeaveRequest> leave, WorkRules rules, HrSettings s)
        {
            // Every per-day result is added into ev, so its totals always match the sum of its
            // Days.
            var ev = new PeriodEval { Staff = m.Id, Name = m.Name, From = from.Date, To = to.Date };
            AttSettings att = Att();
            List<ShiftTemplate> shifts = Shifts();
            var cells = new Dictionary<DateTime, RosterWeek.Cell>();
            bool hasRoster = false;
            // Collects this person's cells from all stored weeks, one per date, a later cell
            // replacing an earlier one. hasRoster becomes true if they appear in any stored week.
            foreach (RosterWeek w in RosterWeeks())
                foreach (RosterWeek.Cell c in w.Cells)
                    if (c.Staff == m.Id) { cells[c.Day] = c; hasRoster = true; }
            // A person with a roster or a weekly schedule has a plan. For such a person, a day
            // with no expected shift counts as a rest day even on a weekday.
            bool hasPlan = hasRoster || m.Schedule.Count > 0;
            var byDay = new Dictionary<DateTime, List<Attendance.Session>>();
            foreach (Attendance.Session x in Attendance.Sessions(punches, m.Id))
            {
                // Sessions are filed under a working day that begins att.DayStart hours after
                // midnight. With DayStart 4, a session starting at 02:00 on Tuesday belongs to
                // Monday.
                DateTime d = x.Start.AddHours(-att.DayStart).Date;
                List<Attendance.Session> l;
                if (!byDay.TryGetValue(d, out l)) { l = new List<Attendance.Session>(); byDay[d] = l; }
                l.Add(x);
            }
            DateTime now = Host.Clock.Now;
            int weekNormal = 0;
            // Tracks the current week for the weekly threshold. It starts at MinValue so the first
            // day handled always opens a new week with weekNormal 0.
            DateTime week = DateTime.MinValue;
            for (DateTime d = from.Date; d <= to.Date; d = d.AddDays(1))
            {
                var day = new PeriodEval.Day { Date = d };
                RosterWeek.Cell cell;
                if (cells.TryGetValue(d, out cell))
                {
                    // Expected start and end stay at their default when the day has no cell. The
                    // checks below treat a negative ExpectedStart as "nothing expected".
                    ShiftTemplate t = ShiftTemplate.Find(shifts, cell.Shift);
                    day.ExpectedStart = cell.StartOf(t);
                    day.ExpectedEnd = day.ExpectedStart + cell.LengthOf(t);
                }
                else if (!hasRoster)
                {
                    ScheduleDay sd = m.ScheduleOn(d.DayOfWeek);
                    if (sd != null) { day.ExpectedStart = sd.From; day.ExpectedEnd = sd.From + sd.Minutes; }
                }
                day.Holiday = s.HolidayOn(d) != null;
                foreach (LeaveRequest r in leave)
                    if (r.Staff == m.Id && r.Status == "approved" && r.Covers(d)) { day.OnLeave = true; break; }
                // Without any plan, only the settings' weekend days count as rest days.
                day.RestDay = day.ExpectedStart < 0 && (hasPlan || s.Weekend(d));

                List<Attendance.Session> sessions;
                byDay.TryGetValue(d, out sessions);
                int first = -1, last = -1, breaks = 0, night = 0;
                if (sessions != null)
                    foreach (Attendance.Session x in sessions)
                    {
                        // A session without a clock-in only raises an exception; it adds no
                        // minutes.
                        if (x.NoIn) { day.Exceptions.Add("hr_x_no_in"); continue; }
                        if (x.End == DateTime.MinValue)
                        {
                            // An open session counts no minutes. It is flagged as a missing
                            // clock-out only once it has been open at least Attendance.OpenHours,
                            // so a shift still in progress is not flagged.
                            if ((now - x.Start).TotalHours >= Attendance.OpenHours) day.Exceptions.Add("hr_x_no_out");
                            continue;
                        }
                        // Clock times become minutes from the day's midnight. A session after
                        // midnight on a shifted working day gives values above 1440, in line with
                        // expected ends past midnight.
                        int a = (int)Math.Round((x.Start - d).TotalMinutes), b = (int)Math.Round((x.End - d).TotalMinutes);
                        // Raw holds the actual minutes less the break, before grace and rounding
                        // are applied.
                        day.Raw += Math.Max(0, b - a - x.BreakMin);
                        // a clock-in within grace of the expected start counts from the start
                        if (day.ExpectedStart >= 0 && a > day.ExpectedStart && a - day.ExpectedStart <= rules.Grace) a = day.ExpectedStart;
                        // The mirror rule for leaving: a clock-out at most EarlyGrace before the
                        // expected end counts as the expected end.
                        if (day.ExpectedEnd >= 0 && b < day.ExpectedEnd && day.ExpectedEnd - b <= rules.EarlyGrace) b = day.ExpectedEnd;
                        int ra = RoundTo(a, rules.RoundTo), rb = RoundTo(b, rules.RoundTo);
                        day.Rounded += Math.Max(0, rb - ra - x.BreakMin);
                        breaks += x.BreakMin;
                        // Night minutes are measured on the rounded span. They later cap how much
                        // of the daily overtime is paid as night overtime.
                        night += rules.NightMinutes(ra, rb);
                        // first and last keep the grace-adjusted clock times, so being late or
                        // leaving early is reported only beyond the grace.
                        if (first < 0 || a < first) first = a;
                        if (b > last) last = b;
                    }
                // When the day ran past MinBreakAfterMin and the breaks taken fall short of
                // MinBreakMin, the shortfall is deducted. Example: 420 rounded minutes, threshold
                // 360, minimum 30, breaks 0: the day becomes 390 and is flagged.
                if (rules.MinBreakMin > 0 && day.Rounded > rules.MinBreakAfterMin && breaks < rules.MinBreakMin)
                {
                    day.Rounded = Math.Max(0, day.Rounded - (rules.MinBreakMin - breaks));
                    day.Exceptions.Add("hr_x_short_break");
                }
                if (day.ExpectedStart >= 0 && first >= 0)
                {
                    // The late minutes are the full difference from the expected start, not just
                    // the part beyond the grace.
                    if (first - day.ExpectedStart > rules.Grace) { day.LateMin = first - day.ExpectedStart; day.Exceptions.Add("hr_x_late"); }
                    if (day.ExpectedEnd - last > rules.EarlyGrace) { day.EarlyMin = day.ExpectedEnd - last; day.Exceptions.Add("hr_x_early"); }
                }
                // A day is absent only if it is fully past (before today), not on leave or a
                // holiday, and has no open or unmatched punch that could explain it.
                if (day.ExpectedStart >= 0 && first < 0 && !day.OnLeave && !day.Holiday && d < now.Date
                    && !day.Exceptions.Contains("hr_x_no_out") && !day.Exceptions.Contains("hr_x_no_in"))
                {
                    day.Absent = true;
                    day.Exceptions.Add("hr_x_absent");
                }
                // Work on a day with no expected shift is flagged unless it falls on a rest day or
                // a holiday; those days are paid as overtime below.
                if (day.ExpectedStart < 0 && day.Rounded > 0 && !day.RestDay && !day.Holiday) day.Exceptions.Add("hr_x_unscheduled");

                // overtime: the whole day on a holiday or a rest day, else beyond the daily threshold
                if (day.Rounded > 0)
                {
                    // Holiday work is all holiday overtime and rest-day work is all rest overtime.
                    // Neither adds to the weekly running total of normal minutes.
                    if (day.Holiday) day.OtHoliday = day.Rounded;
                    else if (day.RestDay && hasPlan) day.OtRest = day.Rounded;
                    else
                    {
                        // Example: 600 rounded minutes, DailyOtAfterMin 480: 120 overtime. With 30
                        // night minutes that gives OtNight 30 and OtNormal 90.
                        int ot = Math.Max(0, day.Rounded - rules.DailyOtAfterMin);
                        // The overtime cap cuts the minutes counted as overtime but not
                        // day.Rounded, so normal minutes below are the rounded minutes less the
                        // capped overtime.
                        if (rules.MaxOtDailyMin > 0 && ot > rules.MaxOtDailyMin) { ot = rules.MaxOtDailyMin; day.Exceptions.Add("hr_x_ot_cap"); }
                        day.OtNight = Math.Min(ot, night);
                        day.OtNormal = ot - day.OtNight;
                        // the weekly threshold: normal hours beyond it in the week are overtime too
                        DateTime wk = WeekOf(d);
                        // The running week total starts again whenever a day falls in a new week.
                        // A period that starts mid-week does not count normal minutes from days
                        // before from.
                        if (wk != week) { week = wk; weekNormal = 0; }
                        int normal = day.Rounded - ot;
                        if (rules.WeeklyOtAfterMin > 0 && weekNormal + normal > rules.WeeklyOtAfterMin)
                        {
                            // Example: limit 2400, 2100 already in the week, 480 normal today:
                            // extra is min(480, 180) = 180, which moves to OtNormal, leaving 300
                            // normal and a week total of 2400.
                            int extra = Math.Min(normal, weekNormal + normal - rules.WeeklyOtAfterMin);
                            day.OtNormal += extra;
                            normal -= extra;
                        }
                        weekNormal += normal;
                    }
                }
                day.Ot = day.OtNormal + day.OtNight + day.OtRest + day.OtHoliday;
                ev.Rounded += day.Rounded;
                ev.OtNormal += day.OtNormal; ev.OtNight += day.OtNight; ev.OtRest += day.OtRest; ev.OtHoliday += day.OtHoliday;
                ev.LateMin += day.LateMin;
                if (day.Absent) ev.AbsentDays++;
                if (day.Rounded > 0) ev.DaysWorked++;
                ev.Exceptions += day.Exceptions.Count;
                ev.Days.Add(day);
            }
            return ev;
        }

        // ==== period locks ==========================================================================

        public static List<HrTsApproval> TsApprovals() { return LoadList(FLocks, HrTsApproval.FromJson); }

        /// <summary>Approves (locks) the timesheets of a period: punches in it can no longer be
        /// corrected or added. "" when locked.</summary>
        public static string ApproveTimesheets(DateTime from, DateTime to)
        {
            // MinValue is refused as an unset start date. The end may equal the start, which locks
            // a single day.
            if (from == DateTime.MinValue || to < from) return "hr_err_dates";
            // A period cannot be locked while any of its days lies after today.
            if (to.Date > Today) return "hr_ts_future";
            lock (Gate)
            {
                List<HrTsApproval> all = TsApprovals();
                // The id comes from the period's dates, so approving the same range again updates
                // its existing record rather than adding one. A different but overlapping range
                // gets a record of its own.
                string id = HrTsApproval.IdOf(from, to);
                HrTsApproval a = all.Find(x => x.Id == id);
                if (a == null) { a = new HrTsApproval { Id = id, From = HrKeys.Day(from), To = HrKeys.Day(to) }; all.Add(a); }
                // The reason is cleared so a previous reopen reason does not stay on an approved
                // record.
                a.Status = "approved"; a.By = Who; a.At = NowIso; a.Reason = "";
                SaveList(FLocks, all, x => x.ToJson());
            }
            Store.Log("hr: timesheets " + HrKeys.Day(from) + ".." + HrKeys.Day(to) + " approved by " + Who);
            return "";
        }

        /// <summary>Opens the locked periods that overlap from..to again, with a reason. "" when reopened.</summary>
        public static string ReopenTimesheets(DateTime from, DateTime to, string why)
        {
            if (HrKeys.Cut(why, 200).Length == 0) return "hr_err_reason";
            // Counts the live locks reopened; without any, nothing is saved and the caller gets an
            // error key.
            int n = 0;
            lock (Gate)
            {
                List<HrTsApproval> all = TsApprovals();
                // Reopens every live lock overlapping from..to, even one that extends beyond that
                // range on either side.
                foreach (HrTsApproval a in all)
                    if (a.Live && a.FromDay <= to.Date && a.ToDay >= from.Date)
                    { a.Status = "reopened"; a.Reason = HrKeys.Cut(why, 200); a.By = Who; a.At = NowIso; n++; }
                if (n == 0) return "hr_ts_not_locked";
                SaveList(FLocks, all, x => x.ToJson());
            }
            Store.Log("hr: timesheets " + HrKeys.Day(from) + ".." + HrKeys.Day(to) + " reopened by " + Who + ": " + why);
            return "";
        }

        /// <summary>The lock that covers the day, or null.</summary>
        public static HrTsApproval LockOf(DateTime day)
        {
            // Returns the first live lock in stored order that covers the day. Reopened locks are
            // not Live, so they are skipped.
            foreach (HrTsApproval a in TsApprovals())
                if (a.Live && a.FromDay <= day.Date && a.ToDay >= day.Date) return a;
            return null;
        }

        /// <summary>"" when the day's punches may change; the text key when it sits in a locked period.</summary>
        public static string CheckLock(DateTime day)
        {
            try
            {
                // With no settings, in cloud mode, or before any lock file exists, nothing is
                // locked. Any error is logged and also answers "", so a failing check never stops
                // punches from changing.
                if (Store.Settings == null || Store.CloudMode || !File.Exists(PathOf(FLocks))) return "";
                return LockOf(day) != null ? "hr_ts_locked" : "";
            }
            catch (Exception ex) { Store.Log(ex); return ""; }
        }

        // ==== labour against sales ====================================================================

        /// <summary>Who worked how much in a labour report and what it cost.</summary>
        public class LabourLoad
        {
            public class Person
            {
                public string Staff = "";
                public string Name = "";
                public int ScheduledMin;
                public int WorkedMin;
                /// <summary>
                /// Set from RatePerMinute whether or not cost was asked for; Cost stays 0 unless
                /// pay is true.
                /// </summary>
                public decimal RatePerMinute;
                /// <summary>
                /// Sum of per-session costs, each rounded by Round before it is added.
                /// </summary>
                public long Cost;
            }

            /// <summary>
            /// Only people with scheduled or worked minutes in the period are listed, most worked
            /// minutes first.
            /// </summary>
            public List<Person> People = new List<Person>();
        }

        /// <summary>What a minute of the person's work costs.</summary>
        static decimal RatePerMinute(HrEmployee f, StaffMember m, HrSettings s)
        {
            // The length of a working day in hours comes from the settings, with 8 when it is not
            // set.
            decimal hours = s.OtDayHours > 0 ? s.OtDayHours : 8m;
            switch (f.PayBasis)
            {
                // Example: an hourly rate of 1200 gives 20 per minute; a daily rate of 9600 over
                // an 8-hour day gives 9600 / 480 = 20 as well.
                case "hourly": return f.HourlyRate / 60m;
                case "daily": return f.DailyRate / (hours * 60m);
                // A weekly amount is spread over six working days of the set length.
                case "weekly": return f.Fixed / (6m * hours * 60m);
                // Piece pay has no time rate, so worked minutes of piece workers add no cost.
                case "piece": return 0m;
                default:
                    // Monthly and other bases use the file's fixed pay, falling back to the staff
                    // salary. It is divided by DayBasis days (at least 1, so a missing basis never
                    // divides by zero) of the set length.
                    long fixedPay = f.Fixed > 0 ? f.Fixed : m.Salary;
                    return fixedPay / (Math.Max(1, s.DayBasis) * hours * 60m);
            }
        }

        /// <summary>Minutes the person is expected on a day: their roster shift, else their weekly schedule.</summary>
        static int ScheduledOn(StaffMember m, DateTime d, Dictionary<string, RosterWeek.Cell> cells, List<ShiftTemplate> shifts, bool hasRoster)
        {
            RosterWeek.Cell c;
            // Cells are keyed by staff id and the day's text key, which LabourDays builds the same
            // way. A cell gives its paid minutes.
            if (cells.TryGetValue(m.Id + "|" + HrKeys.Day(d), out c)) return c.PaidOf(ShiftTemplate.Find(shifts, c.Shift));
            // A rostered person with no cell that day is not expected, just as in Evaluate.
            if (hasRoster) return 0;
            ScheduleDay sd = m.ScheduleOn(d.DayOfWeek);
            return sd != null ? sd.Minutes : 0;
        }

        /// <summary>Labour against sales day by day: minutes scheduled and worked, their cost (with
        /// pay), sales and receipts; and the same per person.</summary>
        public static List<LabourDay> LabourDays(DateTime from, DateTime to, bool pay, out LabourLoad load)
        {
            load = new LabourLoad();
            var days = new List<LabourDay>();
            HrSettings s = Settings();
            List<StaffMember> staff = StaffDesk.Load();
            List<HrEmployee> files = Employees();
            List<Punch> punches = StaffDesk.Punches();
            List<ShiftTemplate> shifts = Shifts();
            // One roster cell per person and day across all stored weeks; a later cell replaces an
            // earlier one under the same key. Open shifts are left out, since they belong to
            // nobody.
            var cells = new Dictionary<string, RosterWeek.Cell>(StringComparer.Ordinal);
            var rostered = new HashSet<string>(StringComparer.Ordinal);
            foreach (RosterWeek w in RosterWeeks())
                foreach (RosterWeek.Cell c in w.Cells)
                    if (c.Staff.Length > 0) { cells[c.Staff + "|" + HrKeys.Day(c.Day)] = c; rostered.Add(c.Staff); }
            Dictionary<DateTime, HrSalesHour> sales;
            // The sales lookup is for "main". Any failure is logged and the report carries on with
            // no sales rather than failing.
            try { sales = Ports.Sales.ByDay("main", from, to).Result; }
            catch (Exception ex) { Store.Log(ex); sales = new Dictionary<DateTime, HrSalesHour>(); }
            var people = new Dictionary<string, LabourLoad.Person>(StringComparer.Ordinal);
            var byDay = new Dictionary<DateTime, LabourDay>();
            // Every day in the range gets an entry, so days with no sales or staff still show up
            // with zeros.
            for (DateTime d = from.Date; d <= to.Date; d = d.AddDays(1))
            {
                var ld = new LabourDay { Day = d };
                HrSalesHour h;
                if (sales.TryGetValue(d, out h)) { ld.Sales = h.Sales; ld.Receipts = h.Receipts; }
                byDay[d] = ld;
                days.Add(ld);
            }
            foreach (StaffMember m in staff)
            {
                // A person without an employee file gets a blank one, so RatePerMinute falls back
                // to their staff salary.
                HrEmployee f = HrEmployee.Find(files, m.Id) ?? new HrEmployee { StaffId = m.Id };
                decimal rate = RatePerMinute(f, m, s);
                var p = new LabourLoad.Person { Staff = m.Id, Name = m.Name, RatePerMinute = rate };
                for (DateTime d = from.Date; d <= to.Date; d = d.AddDays(1))
                {
                    // Inactive people add no scheduled minutes. Their worked minutes are still
                    // counted in the loop below.
                    if (!m.Active) break;
                    int sch = ScheduledOn(m, d, cells, shifts, rostered.Contains(m.Id));
                    p.ScheduledMin += sch;
                    byDay[d].ScheduledMin += sch;
                }
                foreach (Attendance.Session x in Attendance.Sessions(punches, m.Id))
                {
                    if (x.NoIn || x.End == DateTime.MinValue) continue;
                    // Sessions are filed under the calendar date they start on, without Evaluate's
                    // DayStart shift. Sessions starting outside from..to are skipped.
                    DateTime d = x.Start.Date;
                    LabourDay ld;
                    if (!byDay.TryGetValue(d, out ld)) continue;
                    // Only closed sessions with both punches get here, so the minutes are measured
                    // up to a real clock-out.
                    int min = x.Minutes(x.End);
                    p.WorkedMin += min;
                    ld.WorkedMin += min;
                    if (pay)
                    {
                        // Each session's cost is rounded on its own, so the day and person totals
                        // are sums of rounded amounts.
                        long cost = Round(min * rate);
                        p.Cost += cost;
                        ld.Cost += cost;
                    }
                }
                if (p.ScheduledMin > 0 || p.WorkedMin > 0) people[m.Id] = p;
            }
            load.People.AddRange(people.Values);
            load.People.Sort((a, b) => b.WorkedMin.CompareTo(a.WorkedMin));
            return days;
        }

        /// <summary>The staffing forecast of the week starting on the day: for each day and hour,
        /// the average sales of that weekday and hour over the past weeks, the people that needs
        /// at the sales-per-labour-hour target, and the people rostered (or scheduled). enough is
        /// false when the past weeks hold too few days of sales to go on.</summary>
        public static List<StaffingHour[]> Staffing(DateTime weekStart, int weeks, long splh, out bool enough)
        {
            var rows = new List<StaffingHour[]>();
            for (int d = 0; d < 7; d++)
            {
                var hours = new StaffingHour[24];
                for (int h = 0; h < 24; h++) hours[h] = new StaffingHour { Hour = h };
                rows.Add(hours);
            }
            // The history window is the weeks whole weeks just before weekStart, ending the day
            // before it.
            DateTime histFrom = weekStart.AddDays(-7 * weeks), histTo = weekStart.AddDays(-1);
            List<HrSalesHour> hist;
            try { hist = Ports.Sales.ByHour("main", histFrom, histTo).Result; }
            catch (Exception ex) { Store.Log(ex); hist = new List<HrSalesHour>(); }
            var sums = new long[7, 24];
            var daysSeen = new HashSet<DateTime>();
            foreach (HrSalesHour h in hist)
            {
                if (h.Hour < 0 || h.Hour > 23) continue;
                // History days lie before weekStart, so d is negative; the double modulo maps it
                // to the same weekday slot. Example: 7 days earlier gives -7, which maps to 0; 6
                // days earlier gives -6, which maps to 1.
                int d = (int)(h.Day.Date - weekStart).TotalDays;
                d = ((d % 7) + 7) % 7;
                sums[d, h.Hour] += h.Sales;
                daysSeen.Add(h.Day.Date);
            }
            // Enough history means sales on at least half the days looked back over. Example: 4
            // weeks need 14 distinct days; with weeks 0 the need is still 1.
            enough = daysSeen.Count >= Math.Max(1, weeks * 7 / 2);
            RosterWeek w = Week(weekStart);
            List<ShiftTemplate> shifts = Shifts();
            List<StaffMember> staff = StaffDesk.Load();
            var rostered = new HashSet<string>(StringComparer.Ordinal);
            foreach (RosterWeek.Cell c in w.Cells)
            {
                if (c.Staff.Length > 0) rostered.Add(c.Staff);
                // The cell's offset into the week picks its row. Cover drops hours that fall
                // outside the seven days.
                int d = (int)(c.Day - weekStart).TotalDays;
                ShiftTemplate t = ShiftTemplate.Find(shifts, c.Shift);
                // Open shifts are covered too, so an open slot counts as a person in the Scheduled
                // count.
                Cover(rows, d, c.StartOf(t), c.StartOf(t) + c.LengthOf(t));
            }
            foreach (StaffMember m in staff)
            {
                // People in this week's roster count only through their cells. Others fall back to
                // their weekly schedule.
                if (!m.Active || rostered.Contains(m.Id)) continue;
                for (int d = 0; d < 7; d++)
                {
                    ScheduleDay sd = m.ScheduleOn(weekStart.AddDays(d).DayOfWeek);
                    if (sd != null) Cover(rows, d, sd.From, sd.From + sd.Minutes);
                }
            }
            for (int d = 0; d < 7; d++)
                for (int h = 0; h < 24; h++)
                {
                    StaffingHour x = rows[d][h];
                    // The average is integer division over the requested weeks, not over the weeks
                    // that had sales, so missing days pull it down.
                    x.AvgSales = weeks > 0 ? sums[d, h] / weeks : 0;
                    // Need is the average sales divided by the target per labour hour, rounded up.
                    // Example: 25000 at a target of 10000 needs 3 people.
                    x.Need = splh > 0 && x.AvgSales > 0 ? (int)Math.Ceiling(x.AvgSales / (double)splh) : 0;
                }
            return rows;
        }

        /// <summary>Counts one person in every hour a shift touches (minutes from the day's midnight).</summary>
        static void Cover(List<StaffingHour[]> rows, int day, int start, int end)
        {
            // Starts at the top of the hour holding start and steps an hour at a time. Example:
            // 510..1020 (08:30–17:00) counts hours 8 through 16.
            for (int m = start - start % 60; m < end; m += 60)
            {
                // Minutes past 1440 roll over into the next day's row. Example: 1320..1680 counts
                // hours 22 and 23, then 0 to 3 of the following day.
                int d = day + m / 1440, h = (m % 1440) / 60;
                // Hours that fall outside the seven rows are ignored, so a Sunday night shift does
                // not spill past the week.
                if (d >= 0 && d < 7 && m + 60 > start) rows[d][h].Scheduled++;
            }
        }
    }
}
