/*
 * Runs payroll for the HR desk. A run moves from draft through review and approval to final, and
 * Calc builds each person's pay line from their file, attendance, leave, loans, commission, tips
 * and retro pay. Finalise is the one step that writes beyond the runs file. It posts advance and
 * loan recovery to the staff ledger, marks commission approvals, tip pools and retro items paid,
 * posts the salary expense and locks the run. Settlements are runs holding one line rebuilt from a
 * SettleResult. Loans, pools and approvals are loaded and saved as whole lists, and most methods
 * return "" on success or a message key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZalteRio.Hr.Ports;

namespace ZalteRio
{
    public static partial class HrDesk
    {
        // ==== payroll runs ======================================================================

        public static List<HrRun> Runs() { return LoadList(FRuns, HrRun.FromJson); }

        /// <summary>
        /// Replaces the stored run that has the same Id, or adds the run when none matches. Every
        /// change to a run goes through here.
        /// </summary>
        static void SaveRun(HrRun run)
        {
            Upsert(FRuns, run, HrRun.FromJson, x => x.Id, x => x.ToJson());
        }

        /// <summary>Starts a draft run for the period and works out every line. A period may not
        /// overlap another (non-settlement) run or be longer than two months. "" when made.</summary>
        public static string NewRun(DateTime from, DateTime to, out HrRun run)
        {
            run = null;
            if (!Pay) return "hr_err_locked";
            // The period needs a start, may not end before it begins, and may span at most 62 days
            // between its ends. A run from the 1st to the 31st of a month is 30 days apart and
            // passes.
            if (from == DateTime.MinValue || to < from || (to - from).TotalDays > 62) return "hr_err_dates";
            foreach (HrRun r in Runs())
                if (!r.IsSettlement && r.FromDay <= to.Date && r.ToDay >= from.Date) return "hr_err_run_overlap";
            var made = new HrRun
            {
                Id = Ids.New(), From = HrKeys.Day(from), To = HrKeys.Day(to), Status = "draft",
                CreatedBy = Who, CreatedAt = NowIso
            };
            // Lines are computed before the first save, so a new run is never stored without its
            // lines.
            Calc(made);
            SaveRun(made);
            Store.Log("hr: payroll run " + made.From + ".." + made.To + " made by " + Who);
            run = made;
            return "";
        }

        /// <summary>Works a draft's lines out again from the files, timesheets, leave, loans,
        /// commission and tips; hand edits and additions stay. "" when done.</summary>
        public static string Recalc(HrRun run)
        {
            // Each refusal has its own key, so the caller can tell apart a paid run, a run past
            // draft and a settlement. A settlement's line is rebuilt by SettleRunLine, never by
            // Calc.
            if (run.Locked) return "hr_err_locked";
            if (!run.Editable) return "hr_err_not_draft";
            if (run.IsSettlement) return "hr_err_settlement";
            Calc(run);
            SaveRun(run);
            return "";
        }

        /// <summary>A day's pay: the fixed monthly pay over the day basis.</summary>
        static decimal DayRate(HrEmployee f, HrSettings s) { return (decimal)f.Fixed / Math.Max(1, s.DayBasis); }

        /// <summary>An hour's pay for overtime: the hourly rate, or the daily rate (or the basic
        /// over the day basis) over the normal day's hours.</summary>
        static decimal HourRate(HrEmployee f, HrSettings s)
        {
            // A zero or negative normal day setting falls back to 8 hours.
            decimal hours = s.OtDayHours > 0 ? s.OtDayHours : 8m;
            // Hourly lines use their rate directly, daily lines divide the day rate by the day's
            // hours, and weekly lines take the basic over 6 days and then over hours. Any other
            // basis divides the basic by the day basis (at least 1) and then by hours. A basic of
            // 30000 with a day basis of 30 and 8 hours gives 125 per hour.
            switch (f.PayBasis)
            {
                case "hourly": return f.HourlyRate;
                case "daily": return f.DailyRate / hours;
                case "weekly": return f.Basic / 6m / hours;
                default: return (decimal)f.Basic / Math.Max(1, s.DayBasis) / hours;
            }
        }

        /// <summary>
        /// Rounds to whole minor units, with halves going away from zero: 12.5 gives 13 and -12.5
        /// gives -13.
        /// </summary>
        static long Round(decimal v) { return (long)Math.Round(v, MidpointRounding.AwayFromZero); }

        static bool National(HrEmployee f, string country)
        {
            // The nationality is free text, so it is trimmed and lower-cased before matching. An
            // empty nationality never counts as national.
            string n = (f.Nationality ?? "").Trim().ToLowerInvariant();
            if (n.Length == 0) return false;
            // For AE and SA, a code, a name or a substring in English or Arabic is accepted. For
            // any other country, every person with a nationality counts as national.
            if (country == "AE") return n == "ae" || n == "uae" || n == "emirati" || n.Contains("emirat") || n.Contains("إمارات");
            if (country == "SA") return n == "sa" || n == "ksa" || n == "saudi" || n.Contains("saudi") || n.Contains("سعود");
            return true;
        }

        /// <summary>The open advances of a person: what they owe on the staff ledger beyond what
        /// their loans still owe (a loan is repaid by its own instalments).</summary>
        static long OpenAdvance(string staff, List<StaffEntry> entries, List<HrLoan> loans)
        {
            // A negative ledger balance means the person owes. Loans made through NewLoan are
            // posted as advances into the same ledger, so their remaining amounts are taken off to
            // leave only plain advances.
            long balance = StaffLedger.Of(staff, "", entries).Balance;
            long onLoans = 0;
            foreach (HrLoan l in loans) if (l.Staff == staff) onLoans += Outstanding(l, entries);
            // Never negative. A balance of -5000 with 3000 still owed on loans leaves an open
            // advance of 2000, and a positive balance leaves 0.
            return Math.Max(0, -balance - onLoans);
        }

        /// <summary>
        /// Rebuilds every line of a run. Each staff member present in the period gets a fresh line.
        /// The hand edits and adjustments of their previous line are then reapplied, the deduction
        /// cap is enforced, and warnings are added. All sources are loaded once up front, so the
        /// whole run is figured from one snapshot.
        /// </summary>
        static void Calc(HrRun run)
        {
            HrSettings s = Settings();
            WorkRules rules = Rules();
            DateTime from = run.FromDay, to = run.ToDay;
            // Inclusive day count: a run from the 1st to the 30th is 30 days.
            int periodDays = (int)(to - from).TotalDays + 1;
            // True only when the run starts on the 1st and ends on the last day of that same
            // month. It switches proration from a share of the day basis to a share of the month.
            bool fullMonth = from.Day == 1 && to == from.AddMonths(1).AddDays(-1);
            List<StaffMember> staff = StaffDesk.Load();
            List<HrEmployee> files = Employees();
            List<LeaveRequest> leave = Leave();
            List<HrLoan> loans = Loans();
            List<StaffEntry> entries = StaffDesk.Entries();
            List<Punch> punches = StaffDesk.Punches();
            List<TipPool> pools = Pools();
            string period = Commission.PeriodKey(from, to);
            // Commission is computed only when the setting is on. Otherwise an empty map keeps the
            // lookups below uniform.
            Dictionary<string, long> commission = s.Commission ? CommissionOf(s, from, to) : new Dictionary<string, long>();
            Dictionary<string, CommApproval> approved = CommApprovals(period);
            // Sales by cashier are fetched lazily, at most once per Calc, and only when the first
            // piece-rate line needs them.
            Dictionary<string, HrSalesCashier> bySeller = null;
            List<HrRun> runs = Runs();
            // True only when both ends of the period fall under a lock. Lines paid from attendance
            // or sales warn otherwise.
            bool locked = LockOf(from) != null && LockOf(to) != null;

            // The old lines are indexed by staff id before the list is cleared. Their edits and
            // adjustments can then be carried over, and people who have since gone inactive keep
            // their line.
            var old = new Dictionary<string, PayLine>(StringComparer.Ordinal);
            foreach (PayLine l in run.Lines) old[l.Staff] = l;
            run.Lines.Clear();

            foreach (StaffMember m in staff)
            {
                // A person with no HR file gets a blank one holding their staff id and start, so
                // every staff member can still be costed.
                HrEmployee f = HrEmployee.Find(files, m.Id) ?? new HrEmployee { StaffId = m.Id, Joined = m.Start };
                // With no rate of any kind in the file, the staff desk salary stands in as the
                // basic. Calc never saves the files list, so this stays local.
                if (f.Fixed == 0 && f.HourlyRate == 0 && f.DailyRate == 0 && f.PieceRate == 0 && m.Salary > 0) f.Basic = m.Salary;
                DateTime joined = f.JoinedDay != DateTime.MinValue ? f.JoinedDay : HrKeys.ParseDay(m.Start);
                DateTime left = f.LeftDay;
                // People who join after the period ends or leave before it starts get no line.
                if (joined != DateTime.MinValue && joined > to) continue;
                if (left != DateTime.MinValue && left < from) continue;
                // An inactive person with no leaving day is skipped unless the run already had a
                // line for them, so recalculating does not drop someone who was paid in this
                // draft.
                if (!m.Active && left == DateTime.MinValue && !old.ContainsKey(m.Id)) continue;
                // The served span is clipped to the join and leave days. Joining on the 11th of a
                // 1st-to-30th run gives start 11, end 30 and 20 days served.
                DateTime start = joined != DateTime.MinValue && joined > from ? joined : from;
                DateTime end = left != DateTime.MinValue && left < to ? left : to;
                int served = (int)(end - start).TotalDays + 1;

                var line = new PayLine { Staff = m.Id, Name = m.Name, Title = f.JobTitle.Length > 0 ? f.JobTitle : m.Role, Basis = f.PayBasis };
                // Attendance is evaluated over the served span only, which yields the worked
                // minutes, overtime buckets, days worked, absences and lateness used below.
                PeriodEval ev = Evaluate(m, start, end, punches, leave, rules, s);
                line.WorkedMin = ev.Rounded; line.OtMin = ev.Ot; line.DaysWorked = ev.DaysWorked;

                decimal factor;
                // Weekly pay scales by weeks served: 14 days served gives a factor of 2.
                if (line.Basis == "weekly") factor = served / 7m;
                else if (s.Prorata == "working")
                {
                    int work = 0, inPeriod = 0;
                    for (DateTime d = from; d <= to; d = d.AddDays(1))
                        if (HrLeave.WorkingDay(d, m, s)) { inPeriod++; if (d >= start && d <= end) work++; }
                    // Working-day proration. In a full month, the factor is working days served
                    // over working days in the month, such as 18 of 22. Otherwise the working days
                    // served are divided by the day basis.
                    factor = fullMonth ? (inPeriod > 0 ? (decimal)work / inPeriod : 0m) : work / (decimal)Math.Max(1, s.DayBasis);
                }
                else factor = fullMonth ? (decimal)served / periodDays : served / (decimal)Math.Max(1, s.DayBasis);
                // Only monthly and weekly lines get the fixed parts and the unpaid, absence and
                // lateness deductions. Hourly, daily and piece lines are paid from attendance or
                // sales.
                bool fixedPay = line.Basis == "monthly" || line.Basis == "weekly";
                if (fixedPay)
                {
                    line.Basic = Round(f.Basic * factor);
                    line.Housing = Round(f.Housing * factor);
                    line.Transport = Round(f.Transport * factor);
                    line.Other = Round(f.Other * factor);
                }
                // Under time off in lieu, overtime is not paid, so all rounded minutes count as
                // hours pay. Otherwise the overtime minutes are taken out here and paid at the
                // overtime rates below.
                int otMin = rules.Toil ? 0 : ev.Ot;
                // With 10,000 rounded minutes, 600 of them overtime, at 60 per hour, hours pay is
                // 9,400 × 60 / 60 = 9,400.
                if (line.Basis == "hourly") line.HoursPay = Round(f.HourlyRate * Math.Max(0, ev.Rounded - otMin) / 60m);
                if (line.Basis == "daily") line.DaysPay = Round((decimal)f.DailyRate * ev.DaysWorked);
                if (line.Basis == "piece")
                {
                    if (bySeller == null)
                    {
                        // A failing sales lookup is logged and read as no sales. Piece lines then
                        // get zero units rather than the whole run failing.
                        try { bySeller = Ports.Sales.ByCashier("main", from, to).Result; }
                        catch (Exception ex) { Store.Log(ex); bySeller = new Dictionary<string, HrSalesCashier>(); }
                    }
                    HrSalesCashier c;
                    // Units are matched by the member's user id, so a member without one gets
                    // none.
                    if (m.UserId.Length > 0 && bySeller.TryGetValue(m.UserId, out c)) line.Units = c.Items;
                    line.PiecePay = Round((decimal)f.PieceRate * line.Units);
                }
                if (!rules.Toil && ev.Ot > 0)
                {
                    decimal hr = HourRate(f, s);
                    // Each overtime bucket has its own multiplier. Holiday minutes use the holiday
                    // rate only when HolidayOt is on, and the normal rate otherwise. At 120 per
                    // hour, 60 normal minutes at 1.25 give 2 × 75 = 150.
                    line.Overtime = Round(hr / 60m * (ev.OtNormal * s.Ot1 + ev.OtNight * s.Ot2 + ev.OtRest * rules.RestDayRate
                        + ev.OtHoliday * (s.HolidayOt ? rules.HolidayRate : s.Ot1)));
                }
                if (s.Commission)
                {
                    // Commission already posted to the staff ledger for this period is not added
                    // again; the line only warns.
                    bool posted = entries.Exists(e => e.Kind == "commission" && e.Staff == m.Id && e.Period == period);
                    CommApproval a;
                    approved.TryGetValue(m.Id, out a);
                    long c;
                    if (posted) line.Warnings.Add("hr_w_comm_posted");
                    else if (s.Scheme.Approve)
                    {
                        // When approval is required, only an approval not yet paid in a run is
                        // paid, at its approved amount. Computed commission still waiting for
                        // approval only raises a warning.
                        if (a != null && a.PaidIn.Length == 0) line.Commission = a.Approved_;
                        else if (commission.TryGetValue(m.Id, out c) && c != 0) line.Warnings.Add("hr_w_comm_waiting");
                    }
                    else if (commission.TryGetValue(m.Id, out c)) line.Commission = c;
                }
                foreach (TipPool p in pools)
                {
                    // Only approved pools paid through payroll count. A pool belongs to the run
                    // that contains its last day, which is the same test Finalise uses to mark
                    // pools paid.
                    if (p.Status != "approved" || p.Payout != "payroll") continue;
                    if (HrKeys.ParseDay(p.To) > to || HrKeys.ParseDay(p.To) < from) continue;
                    foreach (TipShare sh in p.Shares) if (sh.Staff == m.Id) line.Tips += sh.Amount;
                }
                // Retro items from any run count when not yet paid or already paid in this run.
                // Once Finalise marks an item paid in one run, other runs stop carrying it.
                foreach (HrRun r in runs)
                    foreach (HrRun.Retro x in r.Retros)
                        if (x.Staff == m.Id && (x.PaidIn.Length == 0 || x.PaidIn == run.Id)) line.RetroPlus += x.Amount;
                if (fixedPay)
                {
                    decimal day = DayRate(f, s);
                    if (s.DedUnpaid)
                    {
                        decimal unpaid = 0m;
                        foreach (LeaveRequest r in leave)
                        {
                            if (r.Staff != m.Id || r.Status != "approved") continue;
                            LeaveType t = s.Type(r.Type);
                            // Unpaid leave deducts a full day rate per day and half-paid leave
                            // deducts half. Paid types and unknown types deduct nothing.
                            decimal share = t == null ? 0m : t.Paid == "unpaid" ? 1m : t.Paid == "half" ? 0.5m : 0m;
                            if (share == 0m) continue;
                            // The leave is clipped to the served span. The half-day flag counts
                            // only when the leave's own last day lies inside that span.
                            DateTime a = r.FromDay > start ? r.FromDay : start, b = r.ToDay < end ? r.ToDay : end;
                            if (b < a) continue;
                            decimal days = HrLeave.CountDays(a, b, r.Half && b == r.ToDay, m, s);
                            unpaid += days * share;
                        }
                        line.Unpaid = Round(unpaid * day);
                    }
                    if (s.DedAbsent) line.Absent = Round(ev.AbsentDays * day);
                    if (s.DedLate && ev.LateMin > 0)
                        line.Late = Round(ev.LateMin * day / ((s.OtDayHours > 0 ? s.OtDayHours : 8m) * 60m));
                }
                // With the "full" setting, every open advance is taken back in this run.
                if (s.AdvDefault == "full") line.Advance = OpenAdvance(m.Id, entries, loans);
                foreach (HrLoan l in loans)
                {
                    // Paused loans, settled loans and loans not started by the period's end are
                    // skipped. Each other loan takes one instalment, never more than it still
                    // owes.
                    if (l.Staff != m.Id || l.Paused || l.Settled || HrKeys.ParseDay(l.Start) > to) continue;
                    line.Loan += Math.Min(l.Instalment, Outstanding(l, entries));
                }
                // Social insurance is figured on basic plus housing for AE and SA nationals, and
                // on all four fixed parts for EG, where tax is left to be entered by hand. Basic
                // 10000 and housing 2000 for an AE national give 600.
                long siBase = line.Basic + line.Housing;
                if (s.Country == "AE" && National(f, "AE")) line.Si = Round(siBase * 0.05m);
                else if (s.Country == "SA" && National(f, "SA")) line.Si = Round(siBase * 0.0975m);
                else if (s.Country == "EG") { line.Si = Round((line.Basic + line.Housing + line.Transport + line.Other) * 0.11m); line.Warnings.Add("hr_w_tax_by_hand"); }

                PayLine was;
                if (old.TryGetValue(m.Id, out was))
                {
                    // The previous line's edits and adjustments are copied onto the fresh figures
                    // and reapplied, so recalculating keeps what was set by hand.
                    line.Edits.AddRange(was.Edits);
                    line.Adjusts.AddRange(was.Adjusts);
                    line.ApplyEdits();
                }
                // Totals are worked out before the cap check, which reads Gross and Deductions.
                line.Total();
                // the legal ceiling on deductions: advances and loans give way first
                decimal cap = line.Gross * s.Cap.DedPct / 100m;
                // When deductions pass the cap, the excess comes off the advance first and then
                // the loan, and a figure set by hand is left alone. With gross 10000, a 50 percent
                // cap, deductions of 6500 and an advance of 1000, the advance drops to 0 and the
                // loan by 500.
                if (cap >= 0 && line.Deductions > cap && (line.Advance > 0 || line.Loan > 0))
                {
                    long over = line.Deductions - Round(cap);
                    long cutAdv = Math.Min(over, line.Edited("advance") ? 0 : line.Advance);
                    line.Advance -= cutAdv; over -= cutAdv;
                    long cutLoan = Math.Min(over, line.Edited("loan") ? 0 : line.Loan);
                    line.Loan -= cutLoan;
                    if (cutAdv + cutLoan > 0) line.Warnings.Add("hr_w_capped");
                    // Totals again, because the advance and the loan changed.
                    line.Total();
                }
                if (f.Fixed == 0 && f.HourlyRate == 0 && f.DailyRate == 0 && f.PieceRate == 0) line.Warnings.Add("hr_warn_no_salary");
                if (f.PayMethod != "cash" && f.Iban.Length == 0 && f.AccountNo.Length == 0) line.Warnings.Add("hr_w_no_bank");
                if (ev.Exceptions > 0) line.Warnings.Add("hr_w_exceptions");
                // Lines paid from attendance or sales warn while the period is not locked.
                if (!fixedPay && !locked) line.Warnings.Add("hr_w_not_locked");
                if (line.Net < 0) line.Warnings.Add("hr_w_negative");
                run.Lines.Add(line);
            }
            // Lines are ordered by name, ignoring case in the current culture.
            run.Lines.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            run.Total();
        }

        /// <summary>Moves a run along: review (draft → reviewed), approve (reviewed → approved, by
        /// someone other than the reviewer when two people are needed), back (to draft).</summary>
        public static string Step(HrRun run, string step)
        {
            // A paid run can no longer change state.
            if (run.Locked) return "hr_err_locked";
            switch (step)
            {
                case "review":
                    if (run.Status != "draft") return "hr_err_step";
                    run.Status = "reviewed"; run.ReviewedBy = Who;
                    break;
                case "approve":
                    if (run.Status != "reviewed") return "hr_err_step";
                    // With two-person approval on, whoever reviewed the run cannot also approve
                    // it.
                    if (Settings().TwoPerson && run.ReviewedBy == Who) return "hr_err_same_person";
                    run.Status = "approved"; run.ApprovedBy = Who;
                    break;
                case "back":
                    if (run.Status != "reviewed" && run.Status != "approved") return "hr_err_step";
                    // Going back clears both sign-offs, so the run must be reviewed and approved
                    // again.
                    run.Status = "draft"; run.ReviewedBy = ""; run.ApprovedBy = "";
                    break;
                default: return "hr_err_step";
            }
            SaveRun(run);
            Store.Log("hr: payroll run " + run.From + ".." + run.To + " " + step + " by " + Who);
            return "";
        }

        /// <summary>Sets one figure of a line by hand (kept through recalculation). "" when done.</summary>
        public static string EditLine(HrRun run, string staff, string field, long value, string reason)
        {
            if (run.Locked) return "hr_err_locked";
            if (!run.Editable) return "hr_err_not_draft";
            // The reason is cut to 200 characters before the emptiness test, and the cut text is
            // what the edit keeps.
            if (HrKeys.Cut(reason, 200).Length == 0) return "hr_err_reason";
            if (value < 0) return "hr_err_amount";
            PayLine l = run.LineOf(staff);
            if (l == null) return "hr_err_unknown_staff";
            if (Array.IndexOf(PayLine.Fields, field) < 0) return "hr_err_field";
            // The edit keeps the old and new value on the line, and Calc reapplies it after every
            // recalculation.
            l.Edits.Add(new PayLine.Edit { Field = field, From = l.Get(field), To = value, Reason = HrKeys.Cut(reason, 200), By = Who, At = NowIso });
            l.Set(field, value);
            // Totals are refreshed before saving, so the stored run matches the edited figure.
            run.Total();
            SaveRun(run);
            Store.Log("hr: payroll " + run.From + " " + l.Name + " " + field + " set to " + value + " by " + Who + ": " + reason);
            return "";
        }

        /// <summary>Adds a bonus, leave encashment, addition or deduction to a line. A deduction
        /// needs its reason. "" when added.</summary>
        public static string Adjust(HrRun run, string staff, PayAdjust a, string by)
        {
            if (run.Locked) return "hr_err_locked";
            if (!run.Editable) return "hr_err_not_draft";
            // Amounts are always positive. Whether an adjustment adds or deducts is carried by its
            // kind.
            if (a == null || a.Amount <= 0) return "hr_err_amount";
            if (a.Kind != "bonus" && a.Kind != "encash" && a.Kind != "add" && a.Kind != "deduct") return "hr_err_field";
            if (a.Kind == "deduct" && a.Reason.Length == 0) return "hr_err_reason";
            PayLine l = run.LineOf(staff);
            if (l == null) return "hr_err_unknown_staff";
            // An unlabelled adjustment takes the translated label of its kind.
            if (a.Label.Length == 0) a.Label = L.T("hr_adj_" + a.Kind);
            a.By = string.IsNullOrEmpty(by) ? Who : by;
            a.At = NowIso;
            l.Adjusts.Add(a);
            run.Total();
            SaveRun(run);
            Store.Log("hr: payroll " + run.From + " " + l.Name + " " + a.Kind + " " + a.Amount + " by " + a.By);
            return "";
        }

        /// <summary>Pay owed (or, negative, taken back) for a paid run, paid in the next run. "" when noted.</summary>
        public static string Retro(HrRun run, string staff, long amount, string why)
        {
            // Retro pay is noted only on a paid, non-settlement run. Later runs pick it up through
            // Calc, which adds every unpaid retro item of the person.
            if (!run.Locked || run.IsSettlement) return "hr_err_not_final";
            // The amount may be negative to take pay back, but it may not be zero.
            if (amount == 0) return "hr_err_amount";
            if (HrKeys.Cut(why, 200).Length == 0) return "hr_err_reason";
            if (run.LineOf(staff) == null) return "hr_err_unknown_staff";
            run.Retros.Add(new HrRun.Retro { Id = Ids.New(), Staff = staff, Amount = amount, Reason = HrKeys.Cut(why, 200), By = Who, At = NowIso });
            SaveRun(run);
            Store.Log("hr: retro pay " + amount + " for " + staff + " on run " + run.From + " by " + Who);
            return "";
        }

        /// <summary>The paid run just before this one, or null.</summary>
        public static HrRun Previous(HrRun run)
        {
            HrRun best = null;
            foreach (HrRun r in Runs())
                if (r.Id != run.Id && r.Locked && !r.IsSettlement && r.ToDay < run.FromDay && (best == null || r.ToDay > best.ToDay)) best = r;
            return best;
        }

        static string Post(StaffEntry e)
        {
            // Blocks on the money port's ledger posting. A failure surfaces as an exception for
            // the caller to catch.
            return Ports.Money.PostLedger(e, "", Who).Result;
        }

        /// <summary>Pays a run: the advances and loan instalments it takes back go into the staff
        /// ledger, the commission approvals, tips pools and retro pay it carries are marked paid,
        /// the salaries go to the expenses (when the setting says so), and the run is locked.
        /// moves counts the postings; withheld is the social insurance and tax kept back.</summary>
        public static string Finalise(HrRun run, DateTime payDay, out int moves, out long withheld)
        {
            moves = 0; withheld = 0;
            if (!Pay) return "hr_err_locked";
            if (run.Locked) return "hr_err_locked";
            HrSettings s = Settings();
            // With two-person approval on, only an approved run may be paid.
            if (s.TwoPerson && run.Status != "approved") return "hr_err_not_approved";
            if (run.Lines.Count == 0) return "hr_err_empty";
            // Payment is refused in cloud mode with its own key.
            if (Store.CloudMode) return "web_only";
            string period = HrKeys.Day(run.FromDay) + ".." + HrKeys.Day(run.ToDay);
            List<HrLoan> loans = Loans();
            List<StaffEntry> entries = StaffDesk.Entries();
            try
            {
                foreach (PayLine l in run.Lines)
                {
                    if (l.Advance > 0)
                    {
                        // The advance taken back is posted as an adjustment whose id joins the run
                        // and staff ids, one entry per person per run.
                        Post(new StaffEntry { Id = "run-" + run.Id + "-adv-" + l.Staff, Staff = l.Staff, Name = l.Name, Kind = "adjustment",
                            Amount = l.Advance, Note = L.T("hr_led_advance_back", period), Period = "run:" + run.Id, At = NowIso });
                        moves++;
                    }
                    // The line's loan amount is shared among the person's loans in list order.
                    // Each loan takes at most its instalment and what it still owes, until the
                    // amount runs out. A line loan of 700 against two loans with instalments of
                    // 500 gives the first 500 and the second 200.
                    long loanLeft = l.Loan;
                    foreach (HrLoan loan in loans)
                    {
                        if (loanLeft <= 0) break;
                        if (loan.Staff != l.Staff || loan.Paused || loan.Settled || HrKeys.ParseDay(loan.Start) > run.ToDay) continue;
                        long part = Math.Min(loanLeft, Math.Min(loan.Instalment, Outstanding(loan, entries)));
                        if (part <= 0) continue;
                        // The period starts with the loan's RepayKey and a colon, which is exactly
                        // what Outstanding sums to find what has been repaid.
                        var e = new StaffEntry { Id = "run-" + run.Id + "-loan-" + loan.Id, Staff = l.Staff, Name = l.Name, Kind = "adjustment",
                            Amount = part, Note = L.T("hr_led_loan_back", period), Period = loan.RepayKey + ":" + run.Id, At = NowIso };
                        Post(e);
                        // Adding the entry to the in-memory list lets the following Outstanding
                        // call see it, so a loan paid off here is flagged settled.
                        entries.Add(e);
                        moves++;
                        loanLeft -= part;
                        if (Outstanding(loan, entries) == 0) loan.Settled = true;
                    }
                    // Withheld sums social insurance and tax over all lines for the caller to
                    // report.
                    withheld += l.Si + l.Tax;
                }
                if (run.IsSettlement && run.Settle != null) moves += SettleLedger(run, loans, entries);
                // Loans are saved whole, since settled flags may have changed above or in
                // SettleLedger.
                SaveList(FLoans, loans, x => x.ToJson());

                // what the run carried is now paid
                string key = Commission.PeriodKey(run.FromDay, run.ToDay);
                List<CommApproval> comm = LoadList(FComm, CommApproval.FromJson);
                bool commChanged = false;
                foreach (CommApproval a in comm)
                    if (a.Period == key && a.PaidIn.Length == 0 && run.LineOf(a.Staff) != null && run.LineOf(a.Staff).Commission > 0) { a.PaidIn = run.Id; commChanged = true; }
                if (commChanged) SaveList(FComm, comm, x => x.ToJson());
                List<TipPool> pools = Pools();
                bool poolChanged = false;
                foreach (TipPool p in pools)
                {
                    DateTime pt = HrKeys.ParseDay(p.To);
                    // Pools are marked paid by the same test Calc uses to put tips on lines:
                    // approved, paid through payroll, and last day within the run.
                    if (p.Status == "approved" && p.Payout == "payroll" && pt >= run.FromDay && pt <= run.ToDay) { p.Status = "paid"; p.PaidIn = run.Id; poolChanged = true; }
                }
                if (poolChanged) SaveList(FTips, pools, x => x.ToJson());
                List<HrRun> runs = Runs();
                bool retroChanged = false;
                foreach (HrRun r in runs)
                    foreach (HrRun.Retro x in r.Retros)
                        if (x.PaidIn.Length == 0 && run.LineOf(x.Staff) != null && run.LineOf(x.Staff).RetroPlus != 0) { x.PaidIn = run.Id; retroChanged = true; }
                if (retroChanged) SaveList(FRuns, runs, x => x.ToJson());

                // The salary expense is the run's net, posted on the pay day, and only when the
                // setting is on and the net is positive.
                if (s.Expense && run.Net > 0)
                {
                    Ports.Money.PostExpense("main", payDay, run.Net, "salaries", L.T(run.IsSettlement ? "hr_exp_settlement" : "hr_exp_payroll", period), "", Who).Wait();
                    moves++;
                }
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                // Any failure is logged and returns its message, taken from the inner exception
                // when a task wait wrapped it. The run is not marked final.
                return ex is AggregateException && ex.InnerException != null ? ex.InnerException.Message : ex.Message;
            }
            // The run is reloaded before being marked final, since the retro step may have
            // rewritten the stored runs. The given object is used when the run is not found.
            HrRun fresh = Runs().Find(x => x.Id == run.Id) ?? run;
            fresh.Status = "final";
            fresh.FinalBy = Who;
            fresh.FinalAt = NowIso;
            fresh.PayDay = HrKeys.Day(payDay);
            SaveRun(fresh);
            // The caller's object gets the final fields copied, so it matches what was saved.
            run.Status = fresh.Status; run.FinalBy = fresh.FinalBy; run.FinalAt = fresh.FinalAt; run.PayDay = fresh.PayDay;
            // A paid settlement also closes the person's employee file.
            if (run.IsSettlement && run.Settle != null) CloseFile(run.Settle);
            Store.Log("hr: payroll run " + period + " finalised by " + Who + ": " + moves + " posting(s), net " + run.Net);
            // A notification failure is only logged; the run is already final.
            try { Ports.Notify.Raise(new OwnEvent { Kind = "payroll.final", Ref = run.Id, At = NowIso }).Wait(); } catch (Exception ex) { Store.Log(ex); }
            return "";
        }

        /// <summary>A settlement clears the person's loans and advances in the ledger.</summary>
        static int SettleLedger(HrRun run, List<HrLoan> loans, List<StaffEntry> entries)
        {
            int moves = 0;
            SettleResult r = run.Settle;
            foreach (HrLoan loan in loans)
            {
                // Every unsettled loan of the person is flagged settled. Its remaining amount is
                // posted as repaid only when the settlement carries a loans line.
                if (loan.Staff != r.Staff || loan.Settled) continue;
                long left = Outstanding(loan, entries);
                if (left > 0 && r.Line("loans") != null)
                {
                    var e = new StaffEntry { Id = "settle-" + run.Id + "-loan-" + loan.Id, Staff = r.Staff, Name = r.Name, Kind = "adjustment",
                        Amount = left, Note = L.T("hr_led_settlement"), Period = loan.RepayKey + ":settle", At = NowIso };
                    Post(e); entries.Add(e); moves++;
                }
                loan.Settled = true;
            }
            SettleLine adv = r.Line("advances");
            // A negative advances line is what the person owed. Posting its size as an adjustment
            // clears those advances.
            if (adv != null && adv.Amount < 0)
            {
                Post(new StaffEntry { Id = "settle-" + run.Id + "-adv", Staff = r.Staff, Name = r.Name, Kind = "adjustment",
                    Amount = -adv.Amount, Note = L.T("hr_led_settlement"), Period = "run:" + run.Id, At = NowIso });
                moves++;
            }
            SettleLine led = r.Line("ledger");
            // A positive ledger line is what the ledger owed the person, now paid through the
            // settlement. It is posted with the opposite sign to bring the balance back.
            if (led != null && led.Amount > 0)
            {
                Post(new StaffEntry { Id = "settle-" + run.Id + "-led", Staff = r.Staff, Name = r.Name, Kind = "adjustment",
                    Amount = -led.Amount, Note = L.T("hr_led_settlement"), Period = "run:" + run.Id, At = NowIso });
                moves++;
            }
            return moves;
        }

        static void CloseFile(SettleResult r)
        {
            try
            {
                HrEmployee f = FileOf(r.Staff);
                // Writes only when the file is not already marked as left with a leaving day, and
                // an existing leaving day is kept.
                if (f.LeftOn.Length == 0 || f.Status != "left")
                {
                    if (f.LeftOn.Length == 0) f.LeftOn = r.LastDay;
                    f.Status = "left";
                    PutEmployee(f, true);
                }
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>
        /// Formats an amount in minor units as money text for settlement details.
        /// </summary>
        static string M(long minor) { return Fmt.Money(Money.FromMinor(minor)); }

        /// <summary>A payslip: who and which period, the earnings, the deductions and the net.</summary>
        public static List<TaxSection> PayslipSections(HrRun run, PayLine l)
        {
            HrSettings s = Settings();
            HrEmployee f = FileOf(l.Staff);
            // A payslip has four sections: header pairs, earnings, deductions and net. The company
            // name from the letterhead titles it when set.
            var head = new TaxSection { Key = "payslip", Title = s.Letterhead.Company.Length > 0 ? s.Letterhead.Company : L.T("hr_payslip"), Pairs = true, Columns = new string[0] };
            head.Rows.Add(new object[] { L.T("hr_col_name"), l.Name });
            if (l.Title.Length > 0) head.Rows.Add(new object[] { L.T("hr_f_title"), l.Title });
            if (f.Department.Length > 0) head.Rows.Add(new object[] { L.T("hr_f_dept"), f.Department });
            head.Rows.Add(new object[] { L.T("hr_col_from_to"), StaffUi.D(run.FromDay) + " – " + StaffUi.D(run.ToDay) });
            if (run.PayDay.Length > 0) head.Rows.Add(new object[] { L.T("hr_dk_pay_date"), StaffUi.D(HrKeys.ParseDay(run.PayDay)) });
            head.Rows.Add(new object[] { L.T("hr_f_pay_basis"), L.T("hr_basis_" + l.Basis) });
            if (l.WorkedMin > 0) head.Rows.Add(new object[] { L.T("hr_ts_rounded"), Attendance.Hours(l.WorkedMin) });
            if (l.OtMin > 0) head.Rows.Add(new object[] { L.T("hr_f_overtime"), Attendance.Hours(l.OtMin) });

            var earn = new TaxSection { Key = "earnings", Title = L.T("hr_earnings"), Columns = new[] { L.T("hr_col_item"), L.T("hr_col_amount") } };
            foreach (string fld in new[] { "basic", "housing", "transport", "other", "hours_pay", "days_pay", "piece_pay", "overtime", "commission", "tips" })
                if (l.Get(fld) != 0) earn.Rows.Add(new object[] { L.T(HrFigureForm.FieldKey(fld)), Money.FromMinor(l.Get(fld)) });
            foreach (PayAdjust a in l.Adjusts)
                if (!a.Deducts) earn.Rows.Add(new object[] { a.Label, Money.FromMinor(a.Amount) });
            if (l.RetroPlus != 0) earn.Rows.Add(new object[] { L.T("hr_retro_title"), Money.FromMinor(l.RetroPlus) });
            earn.TotalRow = new object[] { L.T("hr_f_gross"), Money.FromMinor(l.Gross) };

            var ded = new TaxSection { Key = "deductions", Title = L.T("hr_f_deductions"), Columns = new[] { L.T("hr_col_item"), L.T("hr_col_amount") } };
            foreach (string fld in new[] { "unpaid", "absent", "late", "advance", "loan", "si", "tax" })
                if (l.Get(fld) != 0) ded.Rows.Add(new object[] { L.T(HrFigureForm.FieldKey(fld)), Money.FromMinor(l.Get(fld)) });
            foreach (PayAdjust a in l.Adjusts)
                if (a.Deducts) ded.Rows.Add(new object[] { a.Label, Money.FromMinor(a.Amount) });
            ded.TotalRow = new object[] { L.T("hr_f_deductions"), Money.FromMinor(l.Deductions) };

            var net = new TaxSection { Key = "net", Title = L.T("hr_f_net"), Pairs = true, Columns = new string[0] };
            net.Rows.Add(new object[] { L.T("hr_f_net"), Money.FromMinor(l.Net) });
            net.BoldRows.Add(0);
            long bank = Wps.BankPart(l, f);
            // The bank amount shows only when it is positive and differs from the net.
            if (bank > 0 && bank != l.Net) net.Rows.Add(new object[] { L.T("hr_col_bank_amount"), Money.FromMinor(bank) });
            if (f.Iban.Length > 0) net.Rows.Add(new object[] { L.T("hr_col_iban"), f.Iban });
            return new List<TaxSection> { head, earn, ded, net };
        }

        /// <summary>The run's WPS salary file, or its problems.</summary>
        public static SifResult Sif(HrRun run)
        {
            SifResult r = Wps.Sif(run, Settings(), Employees(), Host.Clock.NowOffset);
            // The file's creation is logged only when it was built without problems.
            if (r.Ok) Store.Log("hr: WPS file for " + run.From + ".." + run.To + " made by " + Who);
            return r;
        }

        // ==== end of service ======================================================================

        /// <summary>Works out what is owed either way when a person leaves on the last day: the
        /// days of salary not yet paid, unused annual leave, the gratuity, notice paid or taken,
        /// loans and advances still owed, what the ledger still owes the person, and assets not
        /// returned.</summary>
        public static SettleResult SettlementOf(StaffMember m, DateTime last, int noticeDays, bool noticeDeducted, long assets, string assetsNote)
        {
            HrSettings s = Settings();
            HrEmployee f = FileOf(m.Id);
            // The file's fixed pay and basic are used when set, and the staff desk salary
            // otherwise stands in for both.
            long fixedPay = f.Fixed > 0 ? f.Fixed : m.Salary;
            long basic = f.Basic > 0 ? f.Basic : m.Salary;
            // The day rate is fixed pay over the day basis, while leave days are valued at the
            // basic over 30.
            decimal day = (decimal)fixedPay / Math.Max(1, s.DayBasis), basicDay = basic / 30m;
            var r = new SettleResult { Staff = m.Id, Name = m.Name, LastDay = HrKeys.Day(last) };

            // salary since the last paid run (or the start of the month)
            DateTime paidTo = DateTime.MinValue;
            // Finds the end of the latest paid normal run that had a line for this person.
            foreach (HrRun run in Runs())
                if (run.Locked && !run.IsSettlement && run.LineOf(m.Id) != null && run.ToDay > paidTo) paidTo = run.ToDay;
            DateTime from = new DateTime(last.Year, last.Month, 1);
            // Unpaid salary starts on the 1st of the last day's month. It moves later to the day
            // after the last paid run, or to the join day. Leaving on the 20th after a run paid up
            // to the 10th gives 10 days.
            if (paidTo != DateTime.MinValue && paidTo.AddDays(1) > from) from = paidTo.AddDays(1);
            if (f.JoinedDay > from) from = f.JoinedDay;
            // A start after the last day gives no days, and so a zero salary line.
            int days = from <= last ? (int)(last - from).TotalDays + 1 : 0;
            r.Lines.Add(new SettleLine { Key = "salary", Label = L.T("hr_se_salary"),
                Detail = days.ToString(CultureInfo.InvariantCulture) + " × " + M(Round(day)), Amount = Round(days * day) });

            LeaveType annual = s.Type("annual");
            if (annual != null)
            {
                // The annual leave balance is taken as of the last day, in the last day's year.
                LeaveBalance b = HrLeave.Balance(annual, m, f, Leave(), last.Year, last, s);
                decimal left = b.Left;
                if (left != 0)
                    r.Lines.Add(new SettleLine { Key = "leave", Label = L.T("hr_se_leave"),
                        Detail = left.ToString("0.##", CultureInfo.InvariantCulture) + " × " + M(Round(basicDay)), Amount = Round(left * basicDay) });
            }
            if (s.Pack.Gratuity)
            {
                // The gratuity is worked on a deep copy of the file, made via JSON and given the
                // leaving day, so the stored file is not changed here.
                var copy = HrEmployee.FromJson(JsonText.Parse(JsonText.Write(f.ToJson(true)))) ?? new HrEmployee { StaffId = m.Id };
                copy.LeftOn = HrKeys.Day(last);
                GratuityResult g = GratuityOf(m, copy);
                r.Lines.Add(new SettleLine { Key = "gratuity", Label = L.T("hr_gr_amount"),
                    Detail = L.T("hr_gr_years", g.Years.ToString("0.##", CultureInfo.InvariantCulture)) + (g.Capped ? " · " + L.T("hr_gr_capped") : "")
                        + (g.Eligible ? "" : " · " + L.T("hr_gr_not_yet")), Amount = g.Amount });
            }
            // Notice is paid as a positive line, or deducted as a negative one, at the day rate.
            if (noticeDays > 0)
                r.Lines.Add(new SettleLine { Key = "notice", Label = L.T(noticeDeducted ? "hr_se_notice_deducted" : "hr_se_notice_paid"),
                    Detail = noticeDays.ToString(CultureInfo.InvariantCulture) + " × " + M(Round(day)),
                    Amount = (noticeDeducted ? -1 : 1) * Round(noticeDays * day) });
            List<StaffEntry> entries = StaffDesk.Entries();
            List<HrLoan> loans = Loans();
            long onLoans = 0;
            foreach (HrLoan l in loans) if (l.Staff == m.Id) onLoans += Outstanding(l, entries);
            if (onLoans > 0) r.Lines.Add(new SettleLine { Key = "loans", Label = L.T("hr_loans_title"), Amount = -onLoans });
            long balance = StaffLedger.Of(m.Id, m.Name, entries).Balance;
            // Advances are the ledger debt beyond what loans still owe, as in OpenAdvance. A
            // balance of -5000 with 3000 on loans gives an advances line of -2000.
            long adv = Math.Max(0, -balance - onLoans);
            if (adv > 0) r.Lines.Add(new SettleLine { Key = "advances", Label = L.T("stf_kind_advance"), Amount = -adv });
            // A positive balance is owed to the person and is added.
            if (balance > 0) r.Lines.Add(new SettleLine { Key = "ledger", Label = L.T("stf_balance"), Amount = balance });
            if (assets > 0) r.Lines.Add(new SettleLine { Key = "assets", Label = L.T("hr_se_assets_value"), Detail = HrKeys.Cut(assetsNote, 120), Amount = -assets });
            r.Assumptions.Add("hr_se_as_day_basis");
            if (s.Pack.Gratuity) r.Assumptions.Add("hr_se_as_basic");
            r.Assumptions.Add("hr_se_as_estimate");
            r.Sum();
            return r;
        }

        /// <summary>The settlement run's one line, rebuilt from its settlement.</summary>
        static void SettleRunLine(HrRun run)
        {
            SettleResult r = run.Settle;
            var line = new PayLine { Staff = r.Staff, Name = r.Name, Basis = "settlement" };
            HrEmployee f = FileOf(r.Staff);
            line.Title = f.JobTitle;
            foreach (SettleLine x in r.Lines)
            {
                // Zero lines are dropped. Positive salary goes into basic, and every other line
                // becomes an add or deduct adjustment of its absolute amount, with the sign kept
                // in the kind.
                if (x.Amount == 0) continue;
                if (x.Key == "salary" && x.Amount > 0) { line.Basic += x.Amount; continue; }
                line.Adjusts.Add(new PayAdjust { Kind = x.Amount > 0 ? "add" : "deduct", Label = x.Label, Amount = Math.Abs(x.Amount),
                    Reason = x.Detail, By = Who, At = NowIso });
            }
            // A settlement run always holds exactly this one line.
            run.Lines.Clear();
            run.Lines.Add(line);
            run.Total();
        }

        /// <summary>Makes the settlement a run of its own (a draft until it is paid).</summary>
        public static string MakeSettlement(StaffMember m, DateTime last, int noticeDays, bool noticeDeducted, long assets, string assetsNote, out HrRun run)
        {
            run = null;
            if (!Pay) return "hr_err_locked";
            if (m == null) return "hr_err_unknown_staff";
            // Only one unpaid settlement per person may exist at a time.
            foreach (HrRun x in Runs())
                if (x.IsSettlement && !x.Locked && x.Settle != null && x.Settle.Staff == m.Id) return "hr_err_settle_open";
            SettleResult r = SettlementOf(m, last, noticeDays, noticeDeducted, assets, assetsNote);
            // The run covers the 1st of the last day's month through the last day.
            DateTime from = new DateTime(last.Year, last.Month, 1);
            var made = new HrRun { Id = Ids.New(), From = HrKeys.Day(from), To = HrKeys.Day(last), Status = "draft", IsSettlement = true,
                Settle = r, CreatedBy = Who, CreatedAt = NowIso };
            SettleRunLine(made);
            SaveRun(made);
            Store.Log("hr: settlement of " + m.Name + " (last day " + r.LastDay + ") made by " + Who);
            run = made;
            return "";
        }

        /// <summary>Corrects one line of a settlement run (or adds the "other" line). "" when done.</summary>
        public static string SettleEdit(HrRun run, string key, long amount, string reason, string label)
        {
            if (!run.IsSettlement || run.Settle == null) return "hr_err_settlement";
            if (run.Locked) return "hr_err_locked";
            if (!run.Editable) return "hr_err_not_draft";
            if (HrKeys.Cut(reason, 200).Length == 0) return "hr_err_reason";
            if (string.IsNullOrEmpty(key)) return "hr_err_field";
            // An unknown key adds a new line, labelled with the given label or the generic
            // "other".
            SettleLine l = run.Settle.Line(key);
            if (l == null)
            {
                l = new SettleLine { Key = key, Label = HrKeys.Cut(label, 60).Length > 0 ? HrKeys.Cut(label, 60) : L.T("hr_se_other") };
                run.Settle.Lines.Add(l);
            }
            else if (HrKeys.Cut(label, 60).Length > 0) l.Label = HrKeys.Cut(label, 60);
            l.Amount = amount;
            // The reason and the editor replace the line's detail. The total and the run's line
            // are then rebuilt from it.
            l.Detail = HrKeys.Cut(reason, 200) + " (" + Who + ")";
            run.Settle.Sum();
            SettleRunLine(run);
            SaveRun(run);
            Store.Log("hr: settlement of " + run.Settle.Name + " line " + key + " set to " + amount + " by " + Who + ": " + reason);
            return "";
        }

        /// <summary>The settlement statement: who and the last day, every line, the total and what it assumes.</summary>
        public static List<TaxSection> SettlementStatement(SettleResult r)
        {
            HrSettings s = Settings();
            var head = new TaxSection { Key = "settlement", Title = s.Letterhead.Company.Length > 0 ? s.Letterhead.Company : L.T("hr_se_statement"), Pairs = true, Columns = new string[0] };
            head.Rows.Add(new object[] { L.T("hr_col_name"), r.Name });
            head.Rows.Add(new object[] { L.T("hr_se_last"), StaffUi.D(HrKeys.ParseDay(r.LastDay)) });
            var lines = new TaxSection { Key = "lines", Title = L.T("hr_se_title"), Columns = new[] { L.T("hr_se_lines"), L.T("hr_col_outcome"), L.T("hr_col_amount") } };
            // Every settlement line is listed, with its detail and signed amount.
            foreach (SettleLine l in r.Lines) lines.Rows.Add(new object[] { l.Label, l.Detail, Money.FromMinor(l.Amount) });
            lines.TotalRow = new object[] { L.T("hr_se_total"), "", Money.FromMinor(r.Total) };
            var notes = new TaxSection { Key = "assumptions", Title = L.T("hr_se_assumptions"), Columns = new string[0] };
            foreach (string a in r.Assumptions) notes.Rows.Add(new object[] { L.T(a) });
            return new List<TaxSection> { head, lines, notes };
        }

        // ==== loans ================================================================================

        public static List<HrLoan> Loans() { return LoadList(FLoans, HrLoan.FromJson); }

        /// <summary>What is still owed on a loan: its amount less the ledger lines that repaid it.</summary>
        public static long Outstanding(HrLoan l, List<StaffEntry> entries)
        {
            // A settled loan owes nothing, whatever the entries say.
            if (l.Settled) return 0;
            long repaid = 0;
            if (entries != null)
                foreach (StaffEntry e in entries)
                    if (e.Staff == l.Staff && e.Period.StartsWith(l.RepayKey + ":", StringComparison.Ordinal)) repaid += e.Signed;
            // Never below zero: a loan of 5000 with 6000 repaid owes 0.
            return Math.Max(0, l.Amount - repaid);
        }

        /// <summary>A new loan, repaid by instalments from the start day (the next month when
        /// none is given). Made from an advance already in the ledger, it takes that advance's
        /// amount; otherwise the money lent goes into the ledger as an advance. The instalment may
        /// not pass the legal share of the monthly wage. "" when made.</summary>
        public static string NewLoan(StaffMember m, long amount, long instalment, DateTime start, string note, string advanceId, out HrLoan loan)
        {
            loan = null;
            if (!Pay) return "hr_err_locked";
            if (m == null) return "hr_err_unknown_staff";
            List<HrLoan> all = Loans();
            StaffEntry adv = null;
            if (!string.IsNullOrEmpty(advanceId))
            {
                adv = StaffDesk.Entries().Find(e => e.Id == advanceId && e.Staff == m.Id && e.Kind == "advance");
                if (adv == null) return "hr_err_field";
                if (HrLoan.OfAdvance(all, advanceId) != null) return "hr_err_loan_advance";
                // From an advance, the loan is the given amount capped at the advance, or the
                // whole advance when no amount is given.
                amount = amount > 0 ? Math.Min(amount, adv.Amount) : adv.Amount;
            }
            if (amount <= 0 || instalment <= 0) return "hr_err_amount";
            // An instalment larger than the loan is cut to the loan amount.
            if (instalment > amount) instalment = amount;
            HrEmployee f = FileOf(m.Id);
            long wage = f.Fixed > 0 ? f.Fixed : m.Salary;
            HrSettings s = Settings();
            // The instalment may not exceed the loan percent of the monthly wage: with a wage of
            // 10000 and 20 percent, up to 2000. Without a known wage, there is no limit.
            if (wage > 0 && instalment > Round(wage * s.Cap.LoanPct / 100m)) return "hr_err_loan_cap";
            var l = new HrLoan
            {
                Id = Ids.New(), Staff = m.Id, Amount = amount, Instalment = instalment,
                Start = HrKeys.Day(start != DateTime.MinValue ? start : new DateTime(Today.Year, Today.Month, 1).AddMonths(1)),
                Note = HrKeys.Cut(note, 200), Advance = advanceId ?? "", By = Who, At = NowIso
            };
            // Only a loan not made from an existing advance posts the money lent as a new advance
            // entry.
            if (adv == null)
            {
                try
                {
                    Post(new StaffEntry { Id = "loan-" + l.Id, Staff = m.Id, Name = m.Name, Kind = "advance", Amount = amount,
                        Note = L.T("hr_led_loan") + (l.Note.Length > 0 ? " - " + l.Note : ""), Period = "loan:" + l.Id, At = NowIso });
                }
                catch (Exception ex) { Store.Log(ex); return ex.InnerException != null ? ex.InnerException.Message : ex.Message; }
            }
            // The loan is saved only after any ledger posting has succeeded.
            all.Add(l);
            SaveList(FLoans, all, x => x.ToJson());
            Store.Log("hr: loan " + amount + " for " + m.Name + " by " + Who);
            loan = l;
            return "";
        }

        /// <summary>Pauses or resumes a loan, changes its instalment, or settles it (the rest is
        /// taken as repaid outside payroll). "" when done.</summary>
        public static string ChangeLoan(HrLoan l, bool? paused, long? instalment, bool settle, string note)
        {
            if (!Pay) return "hr_err_locked";
            List<HrLoan> all = Loans();
            // Works on the stored copy found by id, then copies the results back onto the caller's
            // object.
            HrLoan x = all.Find(y => y.Id == l.Id);
            if (x == null) return "hr_dk_pick";
            if (x.Settled) return "hr_loan_settled";
            List<StaffEntry> entries = StaffDesk.Entries();
            if (paused.HasValue) x.Paused = paused.Value;
            if (instalment.HasValue)
            {
                long v = instalment.Value;
                if (v <= 0) return "hr_err_amount";
                StaffMember m = StaffMember.Find(StaffDesk.Load(), x.Staff);
                HrEmployee f = FileOf(x.Staff);
                long wage = f.Fixed > 0 ? f.Fixed : m != null ? m.Salary : 0;
                // The same wage cap as NewLoan applies to a changed instalment.
                if (wage > 0 && v > Round(wage * Settings().Cap.LoanPct / 100m)) return "hr_err_loan_cap";
                x.Instalment = v;
            }
            if (settle)
            {
                // Settling posts what is still owed under the loan's repay key, so Outstanding
                // agrees, and then flags the loan settled.
                long left = Outstanding(x, entries);
                if (left > 0)
                {
                    StaffMember m = StaffMember.Find(StaffDesk.Load(), x.Staff);
                    try
                    {
                        Post(new StaffEntry { Id = "loan-" + x.Id + "-settle", Staff = x.Staff, Name = m != null ? m.Name : x.Staff, Kind = "adjustment",
                            Amount = left, Note = L.T("hr_led_loan_settled") + (string.IsNullOrEmpty(note) ? "" : " - " + note), Period = x.RepayKey + ":settle", At = NowIso });
                    }
                    catch (Exception ex) { Store.Log(ex); return ex.InnerException != null ? ex.InnerException.Message : ex.Message; }
                }
                x.Settled = true;
            }
            if (!string.IsNullOrEmpty(note)) x.Note = HrKeys.Cut(note, 200);
            SaveList(FLoans, all, y => y.ToJson());
            l.Paused = x.Paused; l.Instalment = x.Instalment; l.Settled = x.Settled; l.Note = x.Note;
            Store.Log("hr: loan " + x.Id + " changed by " + Who);
            return "";
        }

        // ==== tips ================================================================================

        public static List<TipPool> Pools() { return LoadList(FTips, TipPool.FromJson); }

        /// <summary>A tips pool over the days from..to, shared among the people who worked them
        /// (or those named): equally, by minutes worked, or by role points times minutes. With the
        /// service charge as source and no amount given, the pool is the service charged. "" when made.</summary>
        public static string NewPool(DateTime from, DateTime to, long amount, string rule, string payout, List<string> staffIds, string note, out TipPool pool)
        {
            pool = null;
            if (from == DateTime.MinValue || to < from) return "hr_err_dates";
            if (rule != "equal" && rule != "hours" && rule != "points") return "hr_err_field";
            if (payout != "payroll" && payout != "cash") return "hr_err_field";
            HrSettings s = Settings();
            // With no amount and the service charge as source, the pool is the service charged on
            // sales over the days, converted to minor units.
            if (amount == 0 && s.TipSource == "service")
            {
                decimal service = 0m;
                foreach (Sale sale in Store.LoadSales(from.Date, to.Date)) service += sale.Service;
                amount = Money.ToMinor(service);
            }
            if (amount <= 0) return "hr_err_amount";
            List<StaffMember> staff = StaffDesk.Load();
            List<Punch> punches = StaffDesk.Punches();
            var shares = new List<TipShare>();
            foreach (StaffMember m in staff)
            {
                if (staffIds != null && !staffIds.Contains(m.Id)) continue;
                int minutes = 0;
                // Minutes count only for complete sessions that started within the days.
                foreach (Attendance.Session x in Attendance.Sessions(punches, m.Id))
                    if (!x.NoIn && x.End != DateTime.MinValue && x.Start.Date >= from.Date && x.Start.Date <= to.Date) minutes += x.Minutes(x.End);
                // Without a named list, people with no minutes are left out. Named people stay
                // even without minutes.
                if (minutes == 0 && staffIds == null) continue;
                int points;
                // A role without points gets 1.
                if (!s.TipPoints.TryGetValue(m.Role ?? "", out points)) points = 1;
                shares.Add(new TipShare { Staff = m.Id, Name = m.Name, Role = m.Role, Minutes = minutes, Points = points });
            }
            if (shares.Count == 0) return "hr_tips_no_people";
            decimal total = 0m;
            foreach (TipShare x in shares)
                total += rule == "equal" ? 1m : rule == "hours" ? x.Minutes : (decimal)x.Points * Math.Max(1, x.Minutes);
            if (total <= 0) return "hr_tips_no_people";
            long given = 0;
            TipShare biggest = shares[0];
            foreach (TipShare x in shares)
            {
                decimal w = rule == "equal" ? 1m : rule == "hours" ? x.Minutes : (decimal)x.Points * Math.Max(1, x.Minutes);
                // Each share is floored, and the leftover minor units go to the largest share.
                // 1000 split equally among 3 gives 333 each, with 334 to the first, so shares
                // always sum to the amount.
                x.Amount = (long)Math.Floor(amount * w / total);
                given += x.Amount;
                if (x.Amount > biggest.Amount) biggest = x;
            }
            biggest.Amount += amount - given;
            var p = new TipPool
            {
                Id = Ids.New(), From = HrKeys.Day(from), To = HrKeys.Day(to), Amount = amount, Rule = rule, Payout = payout,
                Status = "draft", Note = HrKeys.Cut(note, 200), By = Who, At = NowIso, Shares = shares
            };
            List<TipPool> all = Pools();
            all.Add(p);
            SaveList(FTips, all, x => x.ToJson());
            Store.Log("hr: tips pool " + amount + " (" + rule + ") made by " + Who);
            pool = p;
            return "";
        }

        public static string ApprovePool(TipPool p)
        {
            List<TipPool> all = Pools();
            TipPool x = all.Find(y => y.Id == p.Id);
            if (x == null) return "hr_dk_pick";
            // Only draft pools can be approved.
            if (x.Status != "draft") return "hr_err_step";
            x.Status = "approved";
            SaveList(FTips, all, y => y.ToJson());
            Store.Log("hr: tips pool " + x.From + ".." + x.To + " approved by " + Who);
            return "";
        }

        /// <summary>Pays an approved cash pool out of the drawer, each share through the staff
        /// ledger (credited, then paid). "" when paid.</summary>
        public static string PayPoolCash(TipPool p)
        {
            List<TipPool> all = Pools();
            TipPool x = all.Find(y => y.Id == p.Id);
            if (x == null) return "hr_dk_pick";
            if (x.Payout != "cash") return "hr_tips_payroll_only";
            if (x.Status != "approved") return "hr_tips_not_approved";
            List<StaffMember> staff = StaffDesk.Load();
            foreach (TipShare sh in x.Shares)
            {
                if (sh.Amount <= 0) continue;
                StaffMember m = StaffMember.Find(staff, sh.Staff) ?? new StaffMember { Id = sh.Staff, Name = sh.Name };
                // Each share is credited to the ledger and then paid out. Ids are tied to the pool
                // and the person, so running this again after a failure skips lines already
                // posted.
                StaffEntry credit = StaffDesk.NewEntry(m, "adjustment", sh.Amount, L.T("hr_tips_title") + " " + x.From + ".." + x.To, false);
                credit.Id = "tips-" + x.Id + "-" + sh.Staff;
                string bad = PostOnce(credit);
                if (bad.Length > 0) return bad;
                StaffEntry pay = StaffDesk.NewEntry(m, "settle", sh.Amount, L.T("hr_tips_title") + " " + x.From + ".." + x.To, true);
                pay.Id = "tips-" + x.Id + "-" + sh.Staff + "-paid";
                bad = PostOnce(pay);
                if (bad.Length > 0) return bad;
            }
            // The pool is marked paid only after every share has posted.
            x.Status = "paid";
            x.PaidIn = "cash";
            SaveList(FTips, all, y => y.ToJson());
            Store.Log("hr: tips pool " + x.From + ".." + x.To + " paid in cash by " + Who);
            return "";
        }

        // Posts a ledger line once: when a line of its id is booked already, nothing is posted again.
        static string PostOnce(StaffEntry e)
        {
            return StaffDesk.Entries().Exists(y => y.Id == e.Id) ? "" : StaffDesk.Post(null, e);
        }

        public static string DeletePool(TipPool p)
        {
            List<TipPool> all = Pools();
            TipPool x = all.Find(y => y.Id == p.Id);
            if (x == null) return "hr_dk_pick";
            // Paid pools cannot be deleted.
            if (x.Status == "paid") return "hr_tips_paid_already";
            all.Remove(x);
            SaveList(FTips, all, y => y.ToJson());
            Store.Log("hr: tips pool " + x.From + ".." + x.To + " deleted by " + Who);
            return "";
        }

        // ==== commission ============================================================================

        /// <summary>Each person's commission over the period by the staff desk's rules, returns
        /// taking it back when the scheme says so, plus the team bonus once the branch's sales
        /// reach the team target.</summary>
        public static Dictionary<string, long> CommissionOf(HrSettings s, DateTime from, DateTime to)
        {
            var d = new Dictionary<string, long>(StringComparer.Ordinal);
            CommissionReport rep = StaffDesk.CommissionFor(from, to, s.Scheme.Clawback);
            CommScheme.Team team = s.Scheme.TeamOf("main");
            // The team bonus applies once the branch's total sales reach the target. Each seller
            // with sales then gets the team percent of their own sales on top: 20000 at 2 percent
            // adds 400.
            bool bonus = team != null && team.Target > 0 && rep.Sales >= team.Target;
            foreach (CommissionRow r in rep.Rows)
            {
                // Unassigned rows and rows with no staff are dropped.
                if (r.Unassigned || r.Staff.Length == 0) continue;
                long c = r.Commission + (bonus && r.Sales > 0 ? Round(r.Sales * team.Pct / 100m) : 0);
                if (c == 0) continue;
                long had;
                d.TryGetValue(r.Staff, out had);
                // Several rows of the same person are summed.
                d[r.Staff] = had + c;
            }
            return d;
        }

        /// <summary>The approvals of one period, by person.</summary>
        public static Dictionary<string, CommApproval> CommApprovals(string period)
        {
            var d = new Dictionary<string, CommApproval>(StringComparer.Ordinal);
            // When one person has several approvals for the period, the last one read wins.
            foreach (CommApproval a in LoadList(FComm, CommApproval.FromJson)) if (a.Period == period) d[a.Staff] = a;
            return d;
        }

        /// <summary>Approves commission for the period: everyone's as worked out (staff ""), or one
        /// person's at the amount given (-1 = as worked out). Paid approvals stay. Gives the number approved.</summary>
        public static int ApproveCommission(DateTime from, DateTime to, string staff, long amount, string why)
        {
            if (!Pay) return 0;
            string period = Commission.PeriodKey(from, to);
            Dictionary<string, long> computed = CommissionOf(Settings(), from, to);
            List<StaffMember> people = StaffDesk.Load();
            List<CommApproval> all = LoadList(FComm, CommApproval.FromJson);
            int n = 0;
            var who = new List<string>();
            // Approving everyone covers each person with computed commission. A single person must
            // be on the staff list.
            if (string.IsNullOrEmpty(staff)) who.AddRange(computed.Keys);
            else if (StaffMember.Find(people, staff) != null) who.Add(staff);
            foreach (string id in who)
            {
                long c;
                computed.TryGetValue(id, out c);
                // Approving everyone, or passing -1, uses the computed figure, and a person with
                // nothing computed gets 0.
                long v = string.IsNullOrEmpty(staff) || amount < 0 ? c : amount;
                if (v < 0) continue;
                CommApproval a = all.Find(x => x.Period == period && x.Staff == id);
                // Approvals already paid in a run are left untouched.
                if (a != null && a.PaidIn.Length > 0) continue;
                if (a == null) { a = new CommApproval { Period = period, Staff = id }; all.Add(a); }
                a.Computed = c; a.Approved_ = v; a.Status = "approved"; a.Reason = HrKeys.Cut(why, 200); a.By = Who; a.At = NowIso;
                n++;
            }
            if (n > 0)
            {
                SaveList(FComm, all, x => x.ToJson());
                Store.Log("hr: commission " + period + " approved for " + n + " by " + Who);
            }
            return n;
        }
    }
}
