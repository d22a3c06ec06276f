using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Leave arithmetic: what a request costs in working days, a person's balance on a type
    /// for a year, who else is off at the same time, and the month calendar of who is off.
    /// </summary>
    public static class HrLeave
    {
        /// <summary>One day of the leave calendar.</summary>
        public class CalendarDay
        {
            public DateTime Date;
            public Holiday Holiday;
            public bool Weekend;
            public List<LeaveRequest> Off = new List<LeaveRequest>();
        }

        /// <summary>The type's own name, or the built-in name of its code in the language.</summary>
        public static string TypeName(LeaveType t, string locale)
        {
            if (t == null) return "";
            if (t.Name.Length > 0) return t.Name;
            string key = "hr_lt_" + t.Code;
            return L.Has(key) ? L.GetIn(key, locale) : t.Code;
        }

        /// <summary>Whether the person works that day: by their own weekly schedule when they have
        /// one, else every day but the country's weekend; never on a public holiday.</summary>
        public static bool WorkingDay(DateTime day, StaffMember s, HrSettings settings)
        {
            if (settings.HolidayOn(day) != null) return false;
            if (s != null && s.Schedule.Count > 0) return s.ScheduleOn(day.DayOfWeek) != null;
            return !settings.Weekend(day);
        }

        /// <summary>The working days from..to; a half day costs half of the last day.</summary>
        public static decimal CountDays(DateTime from, DateTime to, bool half, StaffMember s, HrSettings settings)
        {
            if (from == DateTime.MinValue || to == DateTime.MinValue || to.Date < from.Date) return 0m;
            decimal n = 0m;
            bool lastWorks = false;
            for (DateTime d = from.Date; d <= to.Date; d = d.AddDays(1))
            {
                lastWorks = WorkingDay(d, s, settings);
                if (lastWorks) n++;
            }
            if (half && lastWorks) n -= 0.5m;
            return n;
        }

        static decimal DaysIn(int year) { return DateTime.IsLeapYear(year) ? 366m : 365m; }

        /// <summary>A person's balance on one type for the year, as of a day. The allowance is cut
        /// for a year joined (or left) part way; an accruing type builds up day by day; up to the
        /// type's carry-over comes from last year's unused allowance.</summary>
        public static LeaveBalance Balance(LeaveType t, StaffMember s, HrEmployee f, List<LeaveRequest> all, int year,
            DateTime asOf, HrSettings settings)
        {
            var b = new LeaveBalance { Unlimited = t.Days <= 0 };
            decimal entitled, accrued;
            Allowance(t, s, f, year, asOf, out entitled, out accrued);
            b.Entitled = entitled;
            b.Accrued = accrued;
            decimal taken, pending;
            Used(t, s, all, year, out taken, out pending);
            b.Taken = taken;
            b.Pending = pending;
            if (t.Carry > 0 && !b.Unlimited)
            {
                decimal pe, pa, pt, pp;
                Allowance(t, s, f, year - 1, new DateTime(year - 1, 12, 31), out pe, out pa);
                Used(t, s, all, year - 1, out pt, out pp);
                b.Carried = Math.Max(0m, Math.Min(t.Carry, pe - pt));
            }
            b.Left = b.Accrued + b.Carried - b.Taken - b.Pending;
            b.LeftYear = b.Entitled + b.Carried - b.Taken - b.Pending;
            return b;
        }

        static void Allowance(LeaveType t, StaffMember s, HrEmployee f, int year, DateTime asOf, out decimal entitled, out decimal accrued)
        {
            entitled = accrued = 0m;
            if (t.Days <= 0) return;
            DateTime y0 = new DateTime(year, 1, 1), y1 = new DateTime(year, 12, 31);
            DateTime start = y0, end = y1;
            DateTime joined = f != null && f.JoinedDay != DateTime.MinValue ? f.JoinedDay
                : s != null ? HrKeys.ParseDay(s.Start) : DateTime.MinValue;
            if (joined > start) start = joined;
            DateTime left = f != null ? f.LeftDay : DateTime.MinValue;
            if (left != DateTime.MinValue && left < end) end = left;
            if (end < start) return;
            decimal served = (decimal)((end - start).TotalDays + 1);
            entitled = Math.Round(t.Days * served / DaysIn(year), 2);
            if (!t.Accrues) { accrued = entitled; return; }
            DateTime upTo = asOf.Date < end ? asOf.Date : end;
            if (upTo < start) return;
            decimal sofar = (decimal)((upTo - start).TotalDays + 1);
            accrued = Math.Round(entitled * sofar / served, 2);
        }

        static void Used(LeaveType t, StaffMember s, List<LeaveRequest> all, int year, out decimal taken, out decimal pending)
        {
            taken = pending = 0m;
            if (all == null || s == null) return;
            foreach (LeaveRequest r in all)
            {
                if (r.Staff != s.Id || r.Type != t.Code || r.FromDay.Year != year) continue;
                if (r.Status == "approved") taken += r.Days;
                else if (r.Status == "pending") pending += r.Days;
            }
        }

        /// <summary>Other people's pending or approved leave that overlaps the request's days.</summary>
        public static List<LeaveRequest> Team(List<LeaveRequest> all, LeaveRequest r)
        {
            var list = new List<LeaveRequest>();
            if (all == null || r == null || r.FromDay == DateTime.MinValue) return list;
            foreach (LeaveRequest x in all)
                if (x.Live && x.Staff != r.Staff && x.Id != r.Id && x.FromDay <= r.ToDay && x.ToDay >= r.FromDay) list.Add(x);
            return list;
        }

        /// <summary>Each day from..to with its holiday, whether it is a weekend, and who is off
        /// (pending or approved leave).</summary>
        public static List<CalendarDay> Calendar(List<LeaveRequest> all, HrSettings settings, DateTime from, DateTime to)
        {
            var days = new List<CalendarDay>();
            for (DateTime d = from.Date; d <= to.Date; d = d.AddDays(1))
            {
                var c = new CalendarDay { Date = d, Holiday = settings.HolidayOn(d), Weekend = settings.Weekend(d) };
                if (all != null) foreach (LeaveRequest r in all) if (r.Live && r.Covers(d)) c.Off.Add(r);
                days.Add(c);
            }
            return days;
        }
    }
}
