/*
 * Builds the Windows Forms screens for staff loans, tip pools, commission approval and the
 * end-of-service settlement. HrDepthUi assembles HrAskForm dialogs that read their fields, reject
 * a negative amount from HrUi.Minor with "hr_err_amount", and hand the rest to an HrDesk method or
 * a caller's save delegate; the returned string is an error key, and an empty one counts as
 * success. The three list screens fill a ListView from HrDesk, put the loan, pool or staff member
 * in each row's Tag for Pick, and refill after every action. HrSettleForm checks its inputs
 * through Read, previews into _res, and on making keeps the new run in Made before closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZalteRio
{
    // HR's funds and the last day. Every write goes through HrDesk; these screens collect it.
    public static class HrDepthUi
    {
        // A new loan. “From advance” lists the advances of the picked staff member that no
        // loan uses yet.
        public static HrAskForm LoanForm(string staff)
        {
            var f = new HrAskForm(L.T("hr_loan_new"), 940);
            var who = f.Add("hr_col_name", HrAskForm.People(true, staff));
            var adv = f.Add("hr_loan_advance_existing", HrUi.Combo());
            var amount = f.Add("hr_col_amount", HrUi.Num());
            var inst = f.Add("hr_loan_instalment", HrUi.Num());
            var start = f.Add("hr_loan_start", HrUi.Date(true));
            var note = f.Add("hr_note", HrUi.Box());
            HrDesk.Settings();
            f.Note(L.T("hr_loan_advance_help"), 44);
            // Rebuilds the advance drop for whoever is picked now. The first row has an empty id
            // and means no advance. After it come that person's entries of kind "advance" that
            // HrLoan.OfAdvance does not find among the existing loans.
            EventHandler fill = delegate
            {
                adv.Items.Clear();
                adv.Items.Add(new HrItem("", "—"));
                List<HrLoan> all = HrDesk.Loans();
                // Receives the parsed entry time; if At does not parse as ISO, the date part of
                // the row text is left blank.
                DateTimeOffset ised;
                foreach (StaffEntry e in StaffDesk.Entries())
                {
                    if (e.Staff != HrItem.IdOf(who) || e.Kind != "advance") continue;
                    if (HrLoan.OfAdvance(all, e.Id) != null) continue;   // already someone's loan
                    adv.Items.Add(new HrItem(e.Id, HrUi.M(e.Amount) + "  ·  " + (Stamps.TryParseIso(e.At, out ised) ? StaffUi.D(ised.Date) : "") + "  " + e.Note));
                }
                // Always goes back to the empty row, so switching person drops an advance picked
                // for the previous one.
                adv.SelectedIndex = 0;
            };
            who.SelectedIndexChanged += fill;
            // Called by hand once, because the handler is attached after the person drop already
            // holds its first selection.
            fill(null, EventArgs.Empty);
            return f.Finish("save", delegate
            {
                // Despite its name, adv0 is the loan amount from the amount box; ins is the
                // instalment.
                long adv0 = HrUi.Minor(amount), ins = HrUi.Minor(inst);
                // Only negatives are refused here, so zero for either value goes on to
                // HrDesk.NewLoan.
                if (adv0 < 0 || ins < 0) return "hr_err_amount";
                StaffMember m = StaffMember.Find(StaffDesk.Load(), HrItem.IdOf(who));
                HrLoan l;
                // An unchecked start date is sent as DateTime.MinValue, and the dash row sends an
                // empty advance id.
                return HrDesk.NewLoan(m, adv0, ins, start.Checked ? start.Value.Date : DateTime.MinValue, note.Text, HrItem.IdOf(adv), out l);
            });
        }

        // One amount, optionally a reason and a plus/minus choice. `now` is the number it
        // opens with; a negative one opens on minus.
        public static HrAskForm AmountForm(string title, string help, long now, bool reason,
            bool direction, Func<long, string, string> save)
        {
            var f = new HrAskForm(title, 760);
            ComboBox dir = direction ? f.Add("hr_retro_direction",
                HrAskForm.Choice("plus", "hr_retro_plus", "minus", "hr_retro_minus")) : null;
            var amount = f.Add("hr_col_amount", HrUi.Num());
            // Prefills only a nonzero value and only its size. For example, now = -2500 fills in
            // the money text of 2500 minor units, and the next line turns the direction to minus.
            if (now != 0) amount.Text = Fmt.Money(Money.FromMinor(Math.Abs(now)));
            if (now < 0 && dir != null) HrItem.Pick(dir, "minus");
            var why = reason ? f.Add("hr_reason", HrUi.Box()) : null;
            if (!string.IsNullOrEmpty(help)) f.Note(help, 48);
            return f.Finish("save", delegate
            {
                long a = HrUi.Minor(amount);
                if (a < 0) return "hr_err_amount";
                // The user types a size and the direction supplies the sign. For example, 1500
                // with minus reaches save as -1500; without a direction box the value stays as
                // typed.
                if (dir != null && HrItem.IdOf(dir) == "minus") a = -a;
                // Without a reason box, save receives an empty reason. Whatever save returns
                // becomes the dialog's result.
                return save(a, why == null ? "" : why.Text);
            });
        }

        public static HrAskForm TipForm()
        {
            HrSettings s = HrDesk.Settings();
            var f = new HrAskForm(L.T("hr_tips_new"), 820);
            // The default range is the seven days up to yesterday. For example, if today is the
            // 10th, the range runs from the 3rd to the 9th.
            DateTime today = HrDesk.Today;
            var from = f.Add("hr_from", HrUi.Date(false));
            var to = f.Add("hr_to", HrUi.Date(false));
            from.Value = today.AddDays(-7);
            to.Value = today.AddDays(-1);
            var amount = f.Add("hr_col_amount", HrUi.Num());
            // The rule choice opens on the configured TipRule, and payout opens on payroll.
            var rule = f.Add("hr_tips_rule", HrAskForm.Choice(s.TipRule,
                "equal", "hr_tips_rule_equal", "hours", "hr_tips_rule_hours", "points", "hr_tips_rule_points"));
            var payout = f.Add("hr_tips_payout_lbl", HrAskForm.Choice("payroll",
                "payroll", "hr_tips_payout_payroll", "cash", "hr_tips_payout_cash"));
            var note = f.Add("hr_note", HrUi.Box());
            // The help text depends on whether the settings take tips from service ("service") or
            // from manual entry.
            f.Note(L.T(s.TipSource == "service" ? "hr_tips_amount_help_service"
                : "hr_tips_amount_help_manual"), 44);
            return f.Finish("save", delegate
            {
                long a = HrUi.Minor(amount);
                if (a < 0) return "hr_err_amount";
                TipPool p;
                // Both dates are cut to their date part, so any time of day on the pickers is
                // ignored.
                return HrDesk.NewPool(from.Value.Date, to.Value.Date, a,
                    HrItem.IdOf(rule), HrItem.IdOf(payout), null, note.Text, out p);
            });
        }

        // One settlement line's correction, on the run it was made for. The drop lists the
        // lines on this settlement, the amount is whatever is on it now, and saving it goes
        // through HrDesk.SettleEdit.
        public static HrAskForm SettleLineForm(HrRun run)
        {
            var f = new HrAskForm(L.T("hr_se_title") + " · " + (run.Settle == null ? "" : run.Settle.Name), 820);
            var key = f.Add("hr_se_lines", HrUi.Combo());
            // Each row's id is the line's Key. The shown text is the label, or the key when the
            // label is empty, followed by the current amount.
            if (run.Settle != null)
                foreach (SettleLine line in run.Settle.Lines)
                    key.Items.Add(new HrItem(line.Key, (line.Label.Length > 0 ? line.Label : line.Key)
                        + "  ·  " + HrUi.M(line.Amount)));
            // Adds an "other" row when there is no settlement or the settlement has no "other"
            // line, so a correction can still be aimed at "other".
            if (run.Settle == null || run.Settle.Line("other") == null)
                key.Items.Add(new HrItem("other", L.T("")));
            // This selection happens before the handler below is attached, so it does not load an
            // amount.
            if (key.Items.Count > 0) key.SelectedIndex = 0;
            var label = f.Add("hr_adj_label", HrUi.Box());
            // A picked line brings its current amount in, with the sign it is paid with.
            var dir = f.Add("hr_retro_direction", HrAskForm.Choice("plus", "hr_retro_plus", "minus", "hr_retro_minus"));
            var amount = f.Add("hr_col_amount", HrUi.Num());
            var reason = f.Add("hr_reason", HrUi.Box());
            key.SelectedIndexChanged += delegate
            {
                // For an "other" row with no matching line, sel is null and the amount and
                // direction are left as they are.
                SettleLine sel = run.Settle == null ? null : run.Settle.Line(HrItem.IdOf(key));
                if (sel != null)
                {
                    amount.Text = Fmt.Money(Money.FromMinor(Math.Abs(sel.Amount)));
                    // Zero counts as plus. A line of -800 shows 800 with minus, so saving it
                    // unchanged sends -800 again.
                    HrItem.Pick(dir, sel.Amount < 0 ? "minus" : "plus");
                }
            };
            // Index 0 was already set before the handler existed, and setting the same index again
            // raises no event; passing through -1 makes the handler run for the first row.
            if (key.Items.Count > 0) { key.SelectedIndex = -1; key.SelectedIndex = 0; }   // fire once
            return f.Finish("save", delegate
            {
                long a = HrUi.Minor(amount);
                if (a < 0) return "hr_err_amount";
                // The typed size is turned negative for minus, so SettleEdit receives the signed
                // amount together with the line key, reason and label.
                if (HrItem.IdOf(dir) == "minus") a = -a;
                return HrDesk.SettleEdit(run, HrItem.IdOf(key), a, reason.Text, label.Text);
            });
        }

        // A single reason box.
        public static HrAskForm ReasonForm(string title, Func<string, string> save)
        {
            var f = new HrAskForm(title, 760);
            var why = f.Add("hr_reason", HrUi.Box());
            // The dialog's result is whatever save returns for the typed reason.
            return f.Finish("save", delegate { return save(why.Text); });
        }
    }

    // Staff loans: amount, instalment, what is outstanding, start and state.
    public class HrLoansForm : HrListForm
    {
        /// <summary>
        /// The help text fills in the loan and deduction caps with the "0.#" format in the
        /// invariant culture. For example, 33.333 becomes "33.3" and 50 becomes "50".
        /// </summary>
        public HrLoansForm()
            : base(L.T("hr_loans_title"), L.T("hr_loans_help",
                HrDesk.Settings().Cap.LoanPct.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                HrDesk.Settings().Cap.DedPct.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)), false,
                new[] { "hr_col_name", "hr_col_amount", "hr_loan_instalment", "hr_loan_outstanding", "hr_loan_start", "hr_col_state", "hr_note" },
                new float[] { 20f, 12f, 12f, 12f, 12f, 12f, 20f })
        {
            // Every button works on the row picked in the list, apart from New, which opens
            // LoanForm with no preset person and refills only when Ask returns true.
            SetButtons(
                StaffUi.Btn("hr_loan_new", Ui.Green, delegate { if (HrDepthUi.LoanForm("").Ask(this)) Fill(); }),
                StaffUi.Btn("hr_loan_pause", Ui.Gray, delegate { Pause(); }),
                StaffUi.Btn("hr_loan_instalment", Ui.Blue, delegate { Instalment(); }),
                StaffUi.Btn("hr_loan_settle", Ui.Orange, delegate { Settle(); }));
            Fill();
        }

        private void Fill()
        {
            // The staff entries are loaded once here and passed to HrDesk.Outstanding for every
            // loan, rather than loaded again for each row.
            List<StaffEntry> all = StaffDesk.Entries();
            List<StaffMember> staff = StaffDesk.Load();
            List.BeginUpdate();
            List.Items.Clear();
            foreach (HrLoan l in HrDesk.Loans())
            {
                StaffMember m = StaffMember.Find(staff, l.Staff);
                // Falls back to the raw staff id when no loaded member matches.
                var item = new ListViewItem(m == null ? l.Staff : m.Name);
                item.SubItems.Add(HrUi.M(l.Amount));
                item.SubItems.Add(HrUi.M(l.Instalment));
                item.SubItems.Add(HrUi.M(HrDesk.Outstanding(l, all)));
                item.SubItems.Add(HrUi.Day(l.Start));
                // Settled takes precedence over paused; a loan that is neither shows as active.
                item.SubItems.Add(L.T(l.Settled ? "hr_loan_settled" : l.Paused ? "hr_loan_paused" : "hr_dk_loan_active"));
                item.SubItems.Add(l.Note);
                if (l.Settled) item.ForeColor = Ui.Gray; else if (l.Paused) item.ForeColor = Ui.Orange;
                item.Tag = l;
                List.Items.Add(item);
            }
            // An empty list gets a placeholder row that has no Tag.
            if (List.Items.Count == 0) List.Items.Add(new ListViewItem(L.T("hr_loan_none")));
            List.EndUpdate();
        }

        private void Pause()
        {
            object o;
            if (!Pick(out o)) return;
            HrLoan l = (HrLoan)o;
            // Sends the opposite of the loan's current paused flag, with no instalment and the
            // settle flag false. Say shows the returned key before the list refills.
            Say(HrDesk.ChangeLoan(l, !l.Paused, null, false, null));
            Fill();
        }

        private void Instalment()
        {
            object o;
            if (!Pick(out o)) return;
            HrLoan l = (HrLoan)o;
            // Opens on the current instalment, with no reason box and no direction box. The reason
            // argument is ignored, and only the new value goes to ChangeLoan.
            if (HrDepthUi.AmountForm(L.T("hr_loan_instalment"), "", l.Instalment, false, false,
                delegate(long v, string why) { return HrDesk.ChangeLoan(l, null, v, false, null); }).Ask(this))
                Fill();
        }

        private void Settle()
        {
            object o;
            if (!Pick(out o)) return;
            // Asks for confirmation before anything is sent; declining leaves the loan untouched.
            if (!BigMsg.Confirm(this, L.T("hr_loan_settle_help"))) return;
            // Only the settle flag is set here; pause and instalment are passed as null.
            Say(HrDesk.ChangeLoan((HrLoan)o, null, null, true, null));
            Fill();
        }
    }

    // Tip pools and each person's share.
    public class HrTipsForm : HrListForm
    {
        public HrTipsForm()
            : base(L.T("hr_tips_title"), L.T("hr_tips_help"), true,
                new[] { "hr_col_from_to", "hr_col_amount", "hr_tips_rule", "hr_tips_payout_lbl", "hr_col_state", "hr_col_people" },
                new float[] { 24f, 14f, 18f, 18f, 14f, 12f })
        {
            // These are the columns of the per-person share list under the pool list;
            // StaffUi.Spread then sets their width weights.
            foreach (string h in new[] { "hr_col_name", "hr_col_role", "hr_labour_worked", "hr_tips_points", "hr_col_amount" })
                Detail.Columns.Add(L.T(h), 120);
            StaffUi.Spread(Detail, 30, 22, 16, 14, 18);
            // Selecting another pool rebuilds the share list for that pool.
            List.SelectedIndexChanged += delegate { Shares(); };
            SetButtons(
                StaffUi.Btn("hr_tips_new", Ui.Green, delegate { if (HrDepthUi.TipForm().Ask(this)) Fill(); }),
                StaffUi.Btn("hr_tips_approve", Ui.Blue, delegate { Act(HrDesk.ApprovePool); }),
                StaffUi.Btn("hr_tips_payout_btn", Ui.Orange, delegate { Act(HrDesk.PayPoolCash); }),
                StaffUi.Btn("delete", Ui.Gray, delegate { Act(HrDesk.DeletePool); }));
            Fill();
        }

        private void Fill()
        {
            List.BeginUpdate();
            List.Items.Clear();
            foreach (TipPool p in HrDesk.Pools())
            {
                var item = new ListViewItem(HrUi.Range(p.From, p.To));
                item.SubItems.Add(HrUi.M(p.Amount));
                // The rule's resource key is built from its id. For example, "hours" gives
                // "hr_tips_rule_hours", the same key TipForm uses for that choice.
                item.SubItems.Add(L.T("hr_tips_rule_" + p.Rule));
                item.SubItems.Add(L.T(p.Payout == "cash" ? "hr_tips_payout_cash" : "hr_tips_payout_payroll"));
                // Any status other than "paid" or "approved" is shown as draft.
                item.SubItems.Add(L.T(p.Status == "paid" ? "hr_dk_paid" : p.Status == "approved" ? "hr_ls_approved" : "hr_run_draft"));
                item.SubItems.Add(p.Shares.Count.ToString(Fmt.Inv));
                if (p.Status == "draft") item.ForeColor = Ui.Orange; else if (p.Status == "paid") item.ForeColor = Ui.Gray;
                item.Tag = p;
                List.Items.Add(item);
            }
            if (List.Items.Count == 0) List.Items.Add(new ListViewItem(L.T("hr_tips_none")));
            else List.Items[0].Selected = true;
            List.EndUpdate();
            Shares();
        }

        private void Shares()
        {
            TipPool p = Sel() as TipPool;
            Detail.BeginUpdate();
            Detail.Items.Clear();
            if (p != null)
                foreach (TipShare s in p.Shares)
                {
                    var item = new ListViewItem(s.Name);
                    item.SubItems.Add(s.Role);
                    // The hours cell is left blank when no minutes were recorded.
                    item.SubItems.Add(s.Minutes > 0 ? Attendance.Hours(s.Minutes) : "");
                    // Points are written in Fmt.Inv, the invariant format used for the share
                    // count.
                    item.SubItems.Add(s.Points.ToString(Fmt.Inv));
                    item.SubItems.Add(HrUi.M(s.Amount));
                    Detail.Items.Add(item);
                }
            Detail.EndUpdate();
        }

        private void Act(Func<TipPool, string> f)
        {
            object o;
            if (!Pick(out o)) return;
            // Runs the chosen HrDesk action on the picked pool.
            string e = f((TipPool)o);
            // C# delegates compare equal when they point to the same method and target. This is
            // how a successful cash payout is told apart from approve or delete so the extra
            // notice can be shown.
            if (e.Length == 0 && f == (Func<TipPool, string>)HrDesk.PayPoolCash)
                BigMsg.Info(this, L.T("hr_tips_paid_out"));
            Say(e);
            Fill();
        }
    }

    // Commission per staff member over the period: what was computed, what was approved and
    // who approved it.
    public class HrCommForm : HrListForm
    {
        public HrCommForm()
            : base(L.T("hr_comm_title"), L.T("hr_comm_help") + "  " + L.T(
                HrDesk.Settings().Scheme.Approve ? "hr_comm_scheme_on" : "hr_comm_scheme_off"), false,
                new[] { "hr_col_name", "hr_comm_computed", "hr_col_state", "hr_comm_approved_amt", "hr_dk_made_by" },
                new float[] { 30f, 18f, 16f, 18f, 18f })
        {
            // Changing the period refills the list for the new dates.
            _period.Changed += delegate { Fill(); };
            TopRight(_period, 76);
            SetButtons(
                StaffUi.Btn("hr_comm_approve_all", Ui.Green, delegate { All(); }),
                StaffUi.Btn("hr_comm_approve_one", Ui.Blue, delegate { One(); }));
            Fill();
        }

        /// <summary>
        /// Field initialisers run before the constructor body, so _period already exists when the
        /// constructor uses it.
        /// </summary>
        private readonly StaffPeriodBar _period = new StaffPeriodBar(true);

        private void Fill()
        {
            // Computed commission is fetched per staff id for the period, and approvals are
            // fetched under the period's key.
            Dictionary<string, long> computed = HrDesk.CommissionOf(HrDesk.Settings(), _period.From, _period.To);
            Dictionary<string, CommApproval> approved = HrDesk.CommApprovals(Commission.PeriodKey(_period.From, _period.To));
            List.BeginUpdate();
            List.Items.Clear();
            foreach (StaffMember m in StaffDesk.Load())
            {
                long c;
                // When a member has no computed amount, c stays 0 and the computed column shows
                // zero.
                bool hasC = computed.TryGetValue(m.Id, out c);
                CommApproval a;
                approved.TryGetValue(m.Id, out a);
                // Staff with neither a computed amount nor an approval record get no row.
                if (!hasC && a == null) continue;
                var item = new ListViewItem(m.Name);
                item.SubItems.Add(HrUi.M(c));
                // A member shows as approved only when an approval record exists and its status is
                // "approved"; otherwise the row shows pending.
                item.SubItems.Add(L.T(a != null && a.Status == "approved" ? "hr_ls_approved" : "hr_ls_pending"));
                item.SubItems.Add(a == null ? "" : HrUi.M(a.Approved_));
                item.SubItems.Add(a == null ? "" : a.By);
                // Orange marks members with no approval record at all.
                if (a == null) item.ForeColor = Ui.Orange;
                item.Tag = m;
                List.Items.Add(item);
            }
            if (List.Items.Count == 0) List.Items.Add(new ListViewItem(L.T("hr_dk_no_comm")));
            List.EndUpdate();
        }

        private void All()
        {
            // Approves the whole period with an empty staff id, an amount of -1 and no reason.
            // Whatever the call returns is not used before the list refills.
            HrDesk.ApproveCommission(_period.From, _period.To, "", -1, "");
            Fill();
        }

        private void One()
        {
            object o;
            if (!Pick(out o)) return;
            StaffMember m = (StaffMember)o;
            long c;
            // Recomputes this member's commission to prefill the dialog; it stays 0 when nothing
            // was computed.
            HrDesk.CommissionOf(HrDesk.Settings(), _period.From, _period.To).TryGetValue(m.Id, out c);
            if (HrDepthUi.AmountForm(L.T("hr_comm_approved_amt") + " · " + m.Name, "", c, true, false,
                delegate(long amt, string why)
                {
                    // A result above zero counts as success; otherwise the dialog shows
                    // hr_err_unknown_staff.
                    return HrDesk.ApproveCommission(_period.From, _period.To, m.Id, amt, why) > 0 ? "" : "hr_err_unknown_staff";
                }).Ask(this)) Fill();
        }
    }

    // The end-of-service settlement: notice, assets still held. Preview first, then make it.
    public class HrSettleForm : Form
    {
        private readonly ComboBox _who;
        private readonly DateTimePicker _last = HrUi.Date(false);
        private readonly TextBox _days = HrUi.Num();
        private readonly ComboBox _notice;
        private readonly TextBox _assets = HrUi.Num();
        private readonly TextBox _assetsNote = HrUi.Box();
        private readonly ListView _lines = Ui.BigList(10.5f, 28);
        private readonly Label _note = new Label();
        private readonly Label _err = HrUi.Err();
        /// <summary>
        /// Holds the last successful preview; the statement button uses it and does nothing while
        /// it is null.
        /// </summary>
        private SettleResult _res;
        /// <summary>
        /// Set only by a successful Make, so a caller can check it after the dialog closes to see
        /// whether a settlement run was created.
        /// </summary>
        public HrRun Made;

        public HrSettleForm(string staff, DateTime last)
        {
            HrUi.Dialog(this, L.T("hr_se_title"), 1000, 690);
            TableLayoutPanel t = Ui.Table(4, 8);
            Ui.Cols(t, -20f, -30f, -20f, -30f);
            Ui.Rows(t, 40, HrUi.HS(46), HrUi.HS(46), HrUi.HS(46), -100, HrUi.Tall ? 110 : 84, 28, HrUi.BtnRow);
            var title = Ui.Lbl(L.T("hr_se_title"), 14, true, ContentAlignment.MiddleLeft);
            title.AutoEllipsis = true;
            t.Controls.Add(title, 0, 0); t.SetColumnSpan(title, 4);
            _who = HrAskForm.People(false, staff);
            HrUi.Pair(t, 1, "hr_col_name", _who, "hr_se_last", _last);
            // DateTime.MinValue means no last day was supplied, so the picker keeps its own
            // initial value.
            if (last != DateTime.MinValue) _last.Value = last;
            _notice = HrAskForm.Choice("paid", "paid", "hr_se_notice_paid", "deducted", "hr_se_notice_deducted");
            HrUi.Pair(t, 2, "hr_se_notice_days", _days, "hr_se_notice_kind", _notice);
            HrUi.Pair(t, 3, "hr_se_assets_value", _assets, "hr_se_assets_note", _assetsNote);
            foreach (string h in new[] { "hr_se_lines", "hr_col_outcome", "hr_col_amount" })
                _lines.Columns.Add(L.T(h), 200);
            StaffUi.Spread(_lines, 34f, 44f, 22f);
            t.Controls.Add(_lines, 0, 4); t.SetColumnSpan(_lines, 4);
            _note.Dock = DockStyle.Fill;
            _note.Font = Ui.F(9.5f, false);
            _note.ForeColor = Ui.Gray;
            t.Controls.Add(_note, 0, 5); t.SetColumnSpan(_note, 4);
            t.Controls.Add(_err, 0, 6); t.SetColumnSpan(_err, 4);
            Button close = StaffUi.Btn("close", Ui.Red, delegate { Close(); });
            TableLayoutPanel buttons = HrUi.Buttons(
                StaffUi.Btn("hr_se_preview", Ui.Blue, delegate { Preview(); }),
                StaffUi.Btn("hr_se_make", Ui.Green, delegate { Make(); }),
                StaffUi.Btn("hr_se_statement", Ui.Gray, delegate
                {
                    // Prints the statement of the last preview, which may lag behind fields
                    // changed since then.
                    if (_res != null) StaffUi.Print(this, HrDesk.SettlementStatement(_res), StaffUi.Title(L.T("hr_se_statement") + " · " + _res.Name));
                }), close);
            t.Controls.Add(buttons, 0, 7); t.SetColumnSpan(buttons, 4);
            Controls.Add(t);
            // Assigning CancelButton makes Esc act as the Close button.
            CancelButton = close;
            // Runs a preview as soon as the dialog opens, so the lines or an input error appear at
            // once.
            Preview();
        }

        /// <summary>
        /// Reads and checks the inputs in order: notice days, then asset value, then staff member.
        /// The first failure writes its error and returns false; success clears the error.
        /// </summary>
        private bool Read(out StaffMember m, out int days, out long assets)
        {
            m = StaffMember.Find(StaffDesk.Load(), HrItem.IdOf(_who));
            days = 0;
            assets = HrUi.Minor(_assets);
            // Blank days means 0. Otherwise NumberStyles.None allows only plain digits up to 365,
            // so "30" passes while "-5", "1,000" and "400" fail.
            if (_days.Text.Trim().Length > 0 && (!int.TryParse(_days.Text.Trim(), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out days) || days > 365))
            { _err.Text = L.T("hr_err_field"); return false; }
            if (assets < 0) { _err.Text = L.T("hr_err_amount"); return false; }
            if (m == null) { _err.Text = L.T("hr_err_unknown_staff"); return false; }
            _err.Text = "";
            return true;
        }

        private void Preview()
        {
            StaffMember m; int days; long assets;
            if (!Read(out m, out days, out assets)) return;
            // The notice choice becomes a true/false flag that is true when notice is deducted.
            _res = HrDesk.SettlementOf(m, _last.Value.Date, days,
                HrItem.IdOf(_notice) == "deducted", assets, _assetsNote.Text);
            _lines.BeginUpdate();
            _lines.Items.Clear();
            foreach (SettleLine l in _res.Lines)
            {
                var item = new ListViewItem(l.Label);
                item.SubItems.Add(l.Detail);
                item.SubItems.Add(HrUi.M(l.Amount));
                // Negative lines, which reduce the payout, are shown in red.
                if (l.Amount < 0) item.ForeColor = Ui.Red;
                _lines.Items.Add(item);
            }
            // A bold total row is added after the lines, with an empty outcome cell.
            var tot = new ListViewItem(L.T("hr_se_total"));
            tot.SubItems.Add(""); tot.SubItems.Add(HrUi.M(_res.Total));
            tot.Font = Ui.F(10.5f, true);
            _lines.Items.Add(tot);
            _lines.EndUpdate();
            List<string> as0 = new List<string>();
            // Each assumption key is translated, and the texts are joined with two spaces under
            // the list.
            foreach (string k in _res.Assumptions) as0.Add(L.T(k));
            _note.Text = string.Join("  ", as0.ToArray());
        }

        private void Make()
        {
            StaffMember m; int days; long assets;
            // Make reads the fields again instead of reusing _res, so it uses the current inputs
            // even if no preview was run after a change.
            if (!Read(out m, out days, out assets)) return;
            if (!BigMsg.Confirm(this, L.T("hr_se_make_help"))) return;
            HrRun run;
            string e = HrDesk.MakeSettlement(m, _last.Value.Date, days,
                HrItem.IdOf(_notice) == "deducted", assets, _assetsNote.Text, out run);
            // An error key from HrDesk is translated and shown, and the dialog stays open so the
            // input can be corrected.
            if (e.Length > 0) { _err.Text = L.T(e); return; }
            // Made is set before Close so the caller can find the new run once the dialog has
            // closed.
            Made = run;
            Close();
        }
    }
}
