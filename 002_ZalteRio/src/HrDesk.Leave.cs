using System;
using System.Collections.Generic;
using ZalteRio.Hr.Ports;

namespace ZalteRio
{
    public static partial class HrDesk
    {
        // ---- leave ---------------------------------------------------------------------------

        public static List<LeaveRequest> Leave() { return LoadList(FLeave, LeaveRequest.FromJson); }

        /// <summary>Files a request for the person, pending a decision. It costs the working days
        /// it covers; it may not overlap the person's own pending or approved leave, and a type
        /// with a yearly allowance may not go below nothing by more than the allowance. "" when
        /// filed, else the text key.</summary>
        public static string FileLeave(LeaveRequest r, StaffMember s, HrSettings settings)
        {
            if (s == null) return "hr_err_unknown_staff";
            LeaveType t = settings.Type(r.Type);
            if (t == null) return "hr_err_leave_type";
            DateTime from = r.FromDay, to = r.ToDay;
            if (from == DateTime.MinValue || to < from) return "hr_err_dates";
            if ((to - from).TotalDays > 366) return "hr_err_dates";
            if (r.Half && from != to && !HrLeave.WorkingDay(to, s, settings)) return "hr_err_dates";
            decimal days = HrLeave.CountDays(from, to, r.Half, s, settings);
            if (days <= 0) return "hr_err_leave_days";
            lock (Gate)
            {
                List<LeaveRequest> all = Leave();
                foreach (LeaveRequest x in all)
                    if (x.Staff == s.Id && x.Live && x.FromDay <= to && x.ToDay >= from) return "hr_err_leave_overlap";
                r.Id = Ids.New();
                r.Staff = s.Id;
                r.Name = s.Name;
                r.Days = days;
                r.Status = "pending";
                r.By = Who;
                r.At = NowIso;
                all.Add(r);
                SaveList(FLeave, all, x => x.ToJson());
            }
            Store.Log("hr: leave " + r.Type + " " + r.From + ".." + r.To + " filed for " + s.Name + " by " + Who);
            return "";
        }

        /// <summary>Decides a request: a pending one is approved or rejected; a pending or
        /// approved one can be cancelled. "" when done, else the text key.</summary>
        public static string Decide(LeaveRequest r, string status, string note)
        {
            if (r == null) return "hr_dk_pick";
            if (status != "approved" && status != "rejected" && status != "cancelled") return "hr_err_leave_state";
            lock (Gate)
            {
                List<LeaveRequest> all = Leave();
                LeaveRequest x = all.Find(y => y.Id == r.Id);
                if (x == null) return "hr_dk_pick";
                if (status == "cancelled" ? !x.Live : x.Status != "pending") return "hr_err_leave_state";
                if (status == "approved" && CheckLock(x.FromDay).Length > 0) return "hr_ts_locked";
                x.Status = status;
                x.DecidedBy = Who;
                x.DecidedAt = NowIso;
                x.Note = HrKeys.Cut(note, 300);
                SaveList(FLeave, all, y => y.ToJson());
                r.Status = x.Status; r.DecidedBy = x.DecidedBy; r.DecidedAt = x.DecidedAt;
            }
            Store.Log("hr: leave of " + r.Name + " " + r.From + ".." + r.To + " " + status + " by " + Who);
            try { Ports.Notify.Raise(new OwnEvent { Kind = "leave." + status, Staff = r.Staff, Ref = r.Id, At = NowIso }).Wait(); }
            catch (Exception ex) { Store.Log(ex); }
            return "";
        }
    }
}
