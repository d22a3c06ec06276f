using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// The rules of the order desk: what a job needs before it is taken in, how it moves from
    /// step to step, the estimate and the customer's yes or no, cancelling, what collecting
    /// some or all of it comes to, and its promised time. Rules give back "" (or a plan without
    /// an error) when something may be done, else the text key of the reason.
    /// </summary>
    public static class JobRules
    {
        public const int MaxLines = 80;
        public const long MaxQty = 999000;

        // ---- the promised time ------------------------------------------------

        /// <summary>The time a job taken in now is ready by: <paramref name="days"/> days on, on the
        /// next full hour; a same-day job gets at least two hours.</summary>
        public static DateTime DefaultDue(DateTime now, int days)
        {
            DateTime t = days > 0 ? now.AddDays(days) : now.AddHours(2);
            var hour = new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0, t.Kind);
            return hour < t ? hour.AddHours(1) : hour;
        }

        /// <summary>A promised time as a job keeps it ("2024-05-31 18:00"); "" for none.</summary>
        public static string DueText(DateTime d)
        {
            return d == DateTime.MinValue ? "" : d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>The open job is promised on that day.</summary>
        public static bool DueOn(Job j, DateTime day)
        {
            if (j == null || j.Closed) return false;
            DateTime d = j.DueTime;
            return d != DateTime.MinValue && d.Date == day.Date;
        }

        /// <summary>The job is past its promised time and not ready yet.</summary>
        public static bool Overdue(Job j, DateTime now)
        {
            if (j == null || j.Closed || j.Status == "ready") return false;
            DateTime d = j.DueTime;
            return d != DateTime.MinValue && d < now;
        }

        /// <summary>The days a ready job has waited for its customer (0 on the day it got ready);
        /// -1 for a job that is not waiting.</summary>
        public static int WaitingDays(JobState st, DateTimeOffset now)
        {
            if (st == null || st.Job == null || st.Job.Closed || st.Job.Status != "ready") return -1;
            DateTimeOffset since = DateTimeOffset.MinValue;
            for (int i = st.Job.History.Count - 1; i >= 0; i--)
                if (st.Job.History[i].Status == "ready") { since = st.Job.History[i].Moment; break; }
            if (since == DateTimeOffset.MinValue) Stamps.TryParseIso(st.Job.StatusAt, out since);
            if (since == DateTimeOffset.MinValue) return 0;
            int days = (Stamps.Local(now).Date - Stamps.Local(since).Date).Days;
            return Math.Max(0, days);
        }

        // ---- taking in --------------------------------------------------------

        /// <summary>What a job needs to be taken in or changed: a name, lines that make sense (a
        /// laundry job needs at least one), the template's own fields, a promised time not before
        /// the job came in.</summary>
        public static string Check(Job j, JobSettings s)
        {
            if (j == null) return "job_err_not_found";
            if (Fmt.IsBlank(j.Name)) return "job_err_name";
            if (j.Lines.Count > MaxLines) return "job_err_too_many";
            string tpl = j.Template ?? "";
            if (j.Lines.Count == 0 && tpl != "repair" && tpl != "tailoring") return "job_err_empty_cart";
            foreach (JobLine l in j.Lines)
            {
                if (l == null || Fmt.IsBlank(l.Name)) return "job_err_lines";
                if (l.Qty <= 0 || l.Qty > MaxQty) return "job_err_qty";
                if (l.Price < 0 || l.ListPrice < 0) return "job_err_price";
            }
            if (tpl == "repair" && j.Lines.Count == 0 && !Has(j, "device") && !Has(j, "fault")) return "job_err_repair_fields";
            if (tpl == "tailoring" && j.Lines.Count == 0 && !Has(j, "garment") && s != null && s.Garments.Count > 0) return "job_err_garment";
            if (j.Estimate < 0) return "job_err_estimate";
            if (j.Deposit < 0) return "job_err_deposit";
            DateTime due = j.DueTime;
            if (due == DateTime.MinValue) return "job_err_due";
            DateTimeOffset m = j.Moment;
            DateTime from = m == DateTimeOffset.MinValue ? Host.Clock.Now : Stamps.Local(m);
            if (due.Date < from.Date) return "job_err_due";
            return "";
        }

        static bool Has(Job j, string field)
        {
            string v;
            return j.Fields.TryGetValue(field, out v) && !Fmt.IsBlank(v);
        }

        /// <summary>The deposit against the job's total: not below zero and not more than the
        /// job costs (a job with no price yet may hold any deposit).</summary>
        public static string CheckDeposit(Job j, long total)
        {
            if (j == null) return "job_err_not_found";
            if (j.Deposit < 0) return "job_err_deposit";
            if (total > 0 && j.Deposit > total) return "job_err_deposit_over";
            return "";
        }

        // ---- the steps --------------------------------------------------------

        /// <summary>May the job go to step <paramref name="to"/>? Collecting goes through the till
        /// or the hand-over, cancelling through cancel; a step needs to be one of the shop's; the
        /// approval step needs an estimate and the steps after it the customer's yes; a declined
        /// repair only goes back to the customer ("ready") or to the start.</summary>
        public static string CanMove(JobState st, string to, JobSettings s)
        {
            if (st == null || st.Job == null) return "job_err_not_found";
            Job j = st.Job;
            if (j.Closed) return "job_err_closed";
            if (string.IsNullOrEmpty(to)) return "job_err_step";
            if (to == "collected") return "job_err_collect_at_till";
            if (to == "cancelled") return "job_err_use_cancel";
            List<string> flow = s != null ? s.Flow : new List<string>(JobKeys.Of(j.Template).Steps);
            if (to != "received" && !flow.Contains(to)) return "job_err_step";
            if (to == j.Status) return "job_err_same_step";
            if (j.Approval == "no" && to != "ready" && to != "received") return "job_err_declined";
            if (to == "approval" && j.Estimate <= 0) return "job_err_no_estimate";
            int ap = flow.IndexOf("approval"), dest = flow.IndexOf(to);
            if (ap >= 0 && dest > ap && j.Estimate > 0 && j.Approval == "pending") return "job_err_approval_pending";
            return "";
        }

        /// <summary>Puts the job on step <paramref name="to"/>, with a line in its history; a rack
        /// place given (not null) is kept on the job.</summary>
        public static void Move(Job j, string to, DateTimeOffset at, string by, string rack, string note)
        {
            if (j == null) return;
            string stamp = Stamps.Iso(at);
            j.Status = to ?? "";
            j.StatusAt = stamp;
            if (rack != null) j.Rack = Job.Cut(rack, 40);
            Event(j, to, stamp, by, note);
        }

        static void Event(Job j, string status, string stamp, string by, string note)
        {
            j.History.Add(new JobEvent { Status = status ?? "", At = stamp, By = by ?? "", Note = Job.Cut(note, 200) });
            // A very long history keeps its first step and the latest ones.
            while (j.History.Count > 200) j.History.RemoveAt(1);
            j.Rev++;
        }

        // ---- the estimate -------------------------------------------------------

        /// <summary>Gives the job a price to approve: the customer's answer is waited for again, and
        /// a job not yet past the approval step goes to it.</summary>
        public static string Estimate(Job j, long amount, DateTimeOffset at, string by, JobSettings s)
        {
            if (j == null) return "job_err_not_found";
            if (j.Closed) return "job_err_closed";
            if (amount <= 0 || amount > 100000000000L) return "job_err_estimate";
            j.Estimate = amount;
            j.Approval = "pending";
            j.ApprovalNote = "";
            string note = Fmt.Money(Money.FromMinor(amount));
            List<string> flow = s != null ? s.Flow : new List<string>();
            int ap = flow.IndexOf("approval"), here = flow.IndexOf(j.Status);
            if (ap >= 0 && here < ap) Move(j, "approval", at, by, null, note);
            else Event(j, j.Status, Stamps.Iso(at), by, note);
            return "";
        }

        /// <summary>The customer's yes or no to the estimate, and how it was given. A yes moves a
        /// job waiting on the approval step to the next step.</summary>
        public static string Approve(Job j, bool yes, DateTimeOffset at, string by, string how, JobSettings s)
        {
            if (j == null) return "job_err_not_found";
            if (j.Closed) return "job_err_closed";
            if (j.Estimate <= 0) return "job_err_no_estimate";
            if (j.Approval != "pending") return "job_err_approval_done";
            j.Approval = yes ? "yes" : "no";
            j.ApprovalNote = Job.Cut(how, 120);
            string note = (yes ? "\u2713 " : "\u2717 ") + Fmt.Money(Money.FromMinor(j.Estimate))
                + (j.ApprovalNote.Length > 0 ? " " + j.ApprovalNote : "");
            List<string> flow = s != null ? s.Flow : new List<string>();
            int ap = flow.IndexOf("approval");
            if (yes && j.Status == "approval" && ap >= 0 && ap + 1 < flow.Count) Move(j, flow[ap + 1], at, by, null, note);
            else Event(j, j.Status, Stamps.Iso(at), by, note);
            return "";
        }

        // ---- cancelling and collecting ------------------------------------------

        /// <summary>Cancels the job, keeping why.</summary>
        public static void Cancel(Job j, DateTimeOffset at, string by, string why)
        {
            if (j == null) return;
            j.CancelWhy = Job.Cut(why, 200);
            Move(j, "cancelled", at, by, null, j.CancelWhy);
        }

        /// <summary>The last receipt took everything: the job is collected.</summary>
        public static void AfterCollect(Job j, JobState st, DateTimeOffset at, string by)
        {
            if (j == null || j.Closed) return;
            string note = "";
            if (st != null && st.Collections.Count > 0)
            {
                JobCollection last = null;
                foreach (JobCollection c in st.Collections) if (!c.Void) last = c;
                if (last != null) note = "#" + last.Receipt;
            }
            Move(j, "collected", at, by, null, note);
        }

        /// <summary>
        /// What collecting the picked quantities comes to (line index → thousandths): the sale it
        /// becomes, its total, the deposit it uses (as much as is held, up to the total) and what
        /// is paid on top. A repair is collected whole; the estimate's rest is charged with the
        /// receipt that takes the last pieces.
        /// </summary>
        public static JobCollectPlan Plan(JobState st, Dictionary<int, long> picks)
        {
            var p = new JobCollectPlan();
            if (st == null || st.Job == null) { p.Error = "job_err_not_found"; return p; }
            Job j = st.Job;
            if (j.Closed) { p.Error = "job_err_closed"; return p; }
            if (j.Estimate > 0 && j.Approval == "pending") { p.Error = "job_err_approval_pending"; return p; }
            if (picks != null)
                foreach (var kv in picks)
                {
                    if (kv.Value <= 0) continue;
                    if (kv.Key < 0 || kv.Key >= j.Lines.Count) { p.Error = "job_err_lines"; return p; }
                    if (kv.Value > st.Left(kv.Key)) { p.Error = "job_err_qty"; return p; }
                    p.Picks[kv.Key] = kv.Value;
                }
            bool allAfter = true;
            for (int i = 0; i < j.Lines.Count; i++)
            {
                long left = st.Left(i), take;
                p.Picks.TryGetValue(i, out take);
                if (left - take > 0) allAfter = false;
                // A repair goes back whole: every line still held is taken.
                if (j.Template == "repair" && left > 0 && take < left) { p.Error = "job_err_part_repair"; return p; }
            }
            long rest = st.EstimateLeft;
            if (rest > 0 && allAfter) p.Picks[-1] = 1000;
            if (p.Picks.Count == 0) { p.Error = "job_err_nothing_picked"; return p; }

            Sale s = JobMath.NewSale(st.Vat, st.VatAdded);
            s.CustomerId = j.Customer ?? "";
            s.CustomerName = j.Name ?? "";
            for (int i = 0; i < j.Lines.Count; i++)
            {
                long take;
                if (!p.Picks.TryGetValue(i, out take) || take <= 0) continue;
                JobLine l = j.Lines[i];
                s.Lines.Add(new SaleLine
                {
                    ProductId = l.Pid ?? "", Name = l.Name ?? "", Category = l.Cat ?? "",
                    Qty = Money.FromThousandths(take), Price = Money.FromMinor(l.Price)
                });
            }
            if (p.Picks.ContainsKey(-1))
                s.Lines.Add(new SaleLine { Name = L.T("job_estimate") + " " + j.Shown, Qty = 1m, Price = Money.FromMinor(rest) });
            p.Sale = s;
            p.Total = Money.ToMinor(s.Total);
            p.DepositUse = Math.Max(0, Math.Min(st.DepositLeft, p.Total));
            p.Pay = p.Total - p.DepositUse;
            return p;
        }
    }
}
