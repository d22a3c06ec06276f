/*
 * Two modal desk dialogs for one job. JobForm reloads the job book through JobDesk on every Fill
 * and shows the job's details, lines, history and money. Each button calls one JobDesk or InsDesk
 * action, puts any returned reason key into the red label, and refreshes, so the screen follows
 * the stored book rather than its own copy. JobChangeForm edits a copy of the job: due time,
 * priority, rack, note and, unless something was collected, its lines. It checks the result with
 * JobRules.Check and returns it in Result, which JobForm.Change passes to JobDesk.Change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>A job from the desk: see it, move it, collect into the open shop,
    /// cancel it, or give the deposit rest back.</summary>
    public sealed class JobForm : Form
    {
        /// <summary>
        /// Key used to find the job again in the book on each Fill.
        /// </summary>
        private readonly string _id;
        /// <summary>
        /// Till callback that takes payment for a job id; true means something changed and the form
        /// refreshes. It is null when the form was opened without a till.
        /// </summary>
        private readonly Func<IWin32Window, string, bool> _collect;
        /// <summary>
        /// Setup is read once at construction; the step flow and status names come from it.
        /// </summary>
        private readonly JobSettings _s;

        private readonly Label      _title, _money, _err;
        private readonly TextBox    _info;
        private readonly ListView   _lines, _history;
        private readonly ComboBox   _to;
        /// <summary>
        /// State from the last Fill that found the job; null until then, and every action returns
        /// early while it is null.
        /// </summary>
        private JobState            _st;

        /// <summary>
        /// Shows the form modally; the using block disposes it after it closes.
        /// </summary>
        public static void Open(IWin32Window owner, string id, Func<IWin32Window, string, bool> collect)
        {
            using (var f = new JobForm(id, collect)) f.ShowDialog(owner);
        }

        public JobForm(string id, Func<IWin32Window, string, bool> collect)
        {
            _id = id; _collect = collect; _s = JobDesk.Setup;
            Ui.Setup(this, false);
            ClientSize = new Size(1000, 690);

            // Six rows, top to bottom: title, info beside the lists, money line, move row, action
            // bar, tool bar.
            var g = Ui.Table(2, 6);
            Ui.Cols(g, -42f, -58f);
            // Both button bars share this height, which is taller when JobUi.Tall is set.
            var barRow = JobUi.Tall ? 84 : 66;
            Ui.Rows(g, 40f, -100f, JobUi.Tall ? 52 : 44, JobUi.Row + 4, barRow, barRow);
            g.Padding = new Padding(8);

            _title = Ui.Lbl("", 14, true);
            g.Controls.Add(_title, 0, 0); g.SetColumnSpan(_title, 2);

            _info = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                                  Dock = DockStyle.Fill, Font = Ui.F(JobUi.Tall ? 9.5f : 10.5f, false),
                                  BackColor = Color.White, Margin = new Padding(3) };
            g.Controls.Add(_info, 0, 1);

            // The right-hand cell stacks the line list, a history caption and the history list.
            var tabs = Ui.Table(1, 3);
            Ui.Rows(tabs, -58f, 30f, -42f);
            // The last column shows how much of each line is still left, taken from the job state.
            _lines = JobUi.List(L.T("job_col_item"), L.T("job_col_qty"), L.T("job_col_price"),
                                L.T("job_col_total"), L.T("job_left"));
            tabs.Controls.Add(_lines, 0, 0);
            tabs.Controls.Add(JobUi.Lbl(L.T("job_history")), 0, 1);
            _history = JobUi.List(L.T("job_status"), L.T("job_dk_when"), L.T("job_dk_by"));
            tabs.Controls.Add(_history, 0, 2);
            g.Controls.Add(tabs, 1, 1);

            _money = Ui.Lbl("", JobUi.Tall ? 10f : 11f, true);
            g.Controls.Add(_money, 0, 2); g.SetColumnSpan(_money, 2);

            // What the job says is next, then where to send it.
            {
                var row = Ui.Table(3, 1);
                Ui.Cols(row, -45f, -30f, -25f);
                _to = JobUi.Combo();
                row.Controls.Add(_to, 0, 0);
                row.Controls.Add(JobUi.Btn(L.T("job_dk_move"), Ui.Blue, delegate { MoveTo(); }), 1, 0);
                _err = Ui.Lbl("", 9.5f, true);
                _err.ForeColor = Ui.Red;
                row.Controls.Add(_err, 2, 0);
                g.Controls.Add(row, 0, 3); g.SetColumnSpan(row, 2);
            }

            // What moves a job on.
            var acts = Ui.Table(7, 1);
            Ui.Cols(acts, -14.3f, -14.3f, -14.3f, -14.3f, -14.3f, -14.3f, -14.2f);
            acts.Controls.Add(JobUi.Small(L.T("job_dk_next"), Ui.Green, delegate { Next(); }), 0, 0);
            acts.Controls.Add(JobUi.Small(L.T("job_collect"), Ui.Orange, delegate { Collect(); }), 1, 0);
            acts.Controls.Add(JobUi.Small(L.T("job_handover"), Ui.Dark, delegate { HandOver(); }), 2, 0);
            acts.Controls.Add(JobUi.Small(L.T("job_estimate_send"), Ui.Blue, delegate { Estimate(); }), 3, 0);
            acts.Controls.Add(JobUi.Small(L.T("job_approval_yes"), Ui.Green, delegate { Approve(true); }), 4, 0);
            acts.Controls.Add(JobUi.Small(L.T("job_approval_no"), Ui.Red, delegate { Approve(false); }), 5, 0);
            acts.Controls.Add(JobUi.Small(L.T("job_send_wa"), Ui.Green, delegate { Tell(); }), 6, 0);
            g.Controls.Add(acts, 0, 4); g.SetColumnSpan(acts, 2);

            // And the paperwork, plus the ways out.
            var tools = Ui.Table(7, 1);
            Ui.Cols(tools, -14.3f, -14.3f, -14.3f, -14.3f, -14.3f, -14.3f, -14.2f);
            tools.Controls.Add(JobUi.Small(L.T("job_print_ticket"), Ui.Dark, delegate { JobDesk.PrintTicket(this, _st, false); }), 0, 0);
            tools.Controls.Add(JobUi.Small(L.T("job_print_copy"), Ui.Dark, delegate { JobDesk.PrintTicket(this, _st, true); }), 1, 0);
            tools.Controls.Add(JobUi.Small(L.T("job_print_tags"), Ui.Dark, delegate { JobDesk.PrintTags(this, _st); }), 2, 0);
            tools.Controls.Add(JobUi.Small(L.T("job_dk_change"), Ui.Gray, delegate { Change(); }), 3, 0);
            tools.Controls.Add(JobUi.Small(L.T("job_cancel"), Ui.Red, delegate { CancelJob(); }), 4, 0);
            tools.Controls.Add(JobUi.Small(L.T("job_payback"), Ui.Gray, delegate { PayBack(); }), 5, 0);
            // The close button is also the CancelButton; Escape is handled in ProcessCmdKey as
            // well.
            var close = JobUi.Small(L.T("close"), Ui.Gray, delegate { Close(); });
            tools.Controls.Add(close, 6, 0);
            g.Controls.Add(tools, 0, 5); g.SetColumnSpan(tools, 2);

            Controls.Add(g);
            CancelButton = close;
            // Runs last because Fill writes into every control built above.
            Fill();
        }

        /// <summary>
        /// Rebuilds every control from a fresh load of the book, so changes saved by any action
        /// show up here.
        /// </summary>
        private void Fill()
        {
            var book = JobDesk.Load();
            var j = book.Find(_id);
            // Only the title changes when the id is missing; the other controls keep their
            // contents and _st keeps its value.
            if (j == null) { _title.Text = L.T("job_not_found"); return; }

            // The state is worked out from the whole book, not from the job alone.
            _st = JobDesk.StateOf(book, j);
            Func<string, string> say = JobDesk.Words;
            // Overdue is judged against the host clock; it adds a marker to the title and turns it
            // red.
            var late = JobRules.Overdue(j, Host.Clock.Now);
            Text = L.T("job_no") + " " + j.Shown;
            _title.Text = j.Shown + "  ·  " + _s.StatusName(j.Status, say)
                + (late ? "  (" + L.T("job_overdue") + ")" : "")
                + "  ·  " + JobText.TemplateName(j.Template, say);
            _title.ForeColor = late ? Ui.Red : Ui.Text;

            var sb = new StringBuilder();
            // Appends a "label: value" line only when the value is non-empty, so missing fields
            // leave no blank rows.
            Action<string, string> row = delegate(string k, string v)
            {
                if (!string.IsNullOrEmpty(v)) sb.Append(k).Append(": ").Append(v).Append("\r\n");
            };
            row(L.T("job_customer"), j.Name);
            row(L.T("job_phone"),    j.Phone);
            row(L.T("job_received"), JobDesk.When(j.Moment));
            row(L.T("job_due"),      JobDesk.When(j.DueTime));
            row(L.T("job_staff"), j.StaffName);
            // The priority appears only when it is not "normal"; its label key is built from the
            // code, for example "high" gives "job_prio_high".
            if (j.Priority != "normal") row(L.T("job_priority"), L.T("job_prio_" + j.Priority));
            // Formatted with the invariant culture, so an ExpressPct of 25 shows as "+25%".
            if (j.Express) row(L.T("job_express"), "+" + j.ExpressPct.ToString(CultureInfo.InvariantCulture) + "%");
            row(L.T("job_rack"), j.Rack);
            if (_st.Pieces > 0) row(L.T("job_pieces"), _st.Pieces.ToString(CultureInfo.InvariantCulture));
            foreach (var p in JobText.Details(j, say, true)) row(p[0], p[1]);
            if (j.Estimate > 0)
                row(L.T("job_estimate"), JobDesk.MC(j.Estimate) + "  —  "
                    + (j.Approval == "yes" ? L.T("job_approval_yes") : j.Approval == "no" ? L.T("job_approval_no") : L.T("job_approval_pending"))
                    + (j.ApprovalNote.Length > 0 ? " (" + j.ApprovalNote + ")" : ""));
            if (j.WarrantyDays > 0) row(L.T("job_warranty"), L.T("job_days_n", j.WarrantyDays));
            row(L.T("job_note"), j.Note);
            // The cancel reason is shown only for cancelled jobs.
            if (j.Status == "cancelled") row(L.T("job_cancel_why"), j.CancelWhy);
            if (_st.Collections.Count > 0)
            {
                sb.Append("\r\n").Append(L.T("job_collections")).Append("\r\n");
                // Voided collections stay in the list with a void marker.
                foreach (var c in _st.Collections)
                    sb.Append("  #").Append(c.Receipt).Append("  ").Append(JobDesk.When(c.Moment))
                      .Append("  ").Append(JobDesk.M(c.Total))
                      .Append(c.Void ? "  (" + L.T("job_void") + ")" : "").Append("\r\n");
            }
            _info.Text = sb.ToString();

            _lines.BeginUpdate();
            _lines.Items.Clear();
            // The index matters: _st.Left(i) gives the remaining quantity for line i, so list
            // order must match the job's line order.
            for (var i = 0; i < j.Lines.Count; i++)
            {
                var l = j.Lines[i];
                var n = JobText.LineNote(l, say);
                var it = new ListViewItem(l.Name + (n.Length > 0 ? " (" + n + ")" : ""));
                it.SubItems.Add(JobDesk.Q(l.Qty));
                it.SubItems.Add(JobDesk.M(l.Price));
                it.SubItems.Add(JobDesk.M(l.Total));
                it.SubItems.Add(JobDesk.Q(_st.Left(i)));
                _lines.Items.Add(it);
            }
            _lines.EndUpdate();
            _history.BeginUpdate();
            _history.Items.Clear();
            // History rows appear in stored order; a non-empty note follows the status name.
            foreach (var ev in j.History)
            {
                var it = new ListViewItem(_s.StatusName(ev.Status, say) + (ev.Note.Length > 0 ? " — " + ev.Note : ""));
                it.SubItems.Add(JobDesk.When(ev.Moment));
                it.SubItems.Add(ev.By);
                _history.Items.Add(it);
            }
            _history.EndUpdate();

            _money.Text = L.T("job_total") + " " + JobDesk.M(_st.Total)
                + "  ·  " + L.T("job_deposit_held") + " " + JobDesk.M(_st.DepositLeft)
                + "  ·  " + L.T("job_balance") + " " + JobDesk.M(_st.Balance);

            _to.Items.Clear();
            // "received" always comes first, then the flow steps without duplicates: a flow of
            // washing, received, ready gives received, washing, ready.
            var steps = new List<string> { "received" };
            foreach (var s in _s.Flow) if (!steps.Contains(s)) steps.Add(s);
            foreach (var s in steps) _to.Items.Add(new Step(s, _s.StatusName(s, say)));
            // Preselects the step JobDesk.NextStep suggests; if none matches, for example when it
            // returns empty, the first step is chosen.
            for (var i = 0; i < _to.Items.Count; i++)
                if (((Step)_to.Items[i]).Code == JobDesk.NextStep(j, _s)) _to.SelectedIndex = i;
            if (_to.SelectedIndex < 0 && _to.Items.Count > 0) _to.SelectedIndex = 0;
        }

        /// <summary>
        /// Turns a reason key into the error label, clearing it when the key is empty, and
        /// refreshes whether or not the action went through.
        /// </summary>
        private void Said(string why) { _err.Text = why.Length > 0 ? L.T(why) : ""; Fill(); }

        /// <summary>
        /// Moving to "ready" first asks for the rack, prefilled with the current one; cancelling
        /// that prompt cancels the move. Other targets pass a null rack.
        /// </summary>
        private void Move(string to)
        {
            if (_st == null) return;
            string rack = null;
            if (to == "ready")
            {
                var r = TextPrompt.Ask(this, L.T("job_rack"), _st.Job.Rack);
                if (r == null) return;
                rack = r;
            }
            Said(JobDesk.Move(_id, to, rack));
        }

        private void MoveTo()
        {
            // Does nothing when no step is selected.
            var pick = _to.SelectedItem as Step;
            if (pick != null) Move(pick.Code);
        }

        private void Next()
        {
            if (_st == null) return;
            // An empty result means the job has no next step; the message is shown without a
            // refresh.
            var to = JobDesk.NextStep(_st.Job, _s);
            if (to.Length == 0) { _err.Text = L.T("job_dk_next_none"); return; }
            Move(to);
        }

        /// <summary>
        /// Taking money needs the till callback. A true return means the job changed, so the form
        /// reloads.
        /// </summary>
        private void Collect()
        {
            if (_st == null) return;
            // Opened from the back office, there is no till to take the money.
            if (_collect == null) { BigMsg.Info(this, L.T("job_dk_open_from_till")); return; }
            if (_collect(this, _id)) Fill();
        }

        private void HandOver()
        {
            if (_st == null) return;
            // Asks for confirmation, showing the help text, before the job is handed over.
            if (!BigMsg.Confirm(this, L.T("job_handover_help") + "\n\n" + L.T("job_handover") + "?")) return;
            Said(JobDesk.HandOver(_id));
        }

        private void Estimate()
        {
            if (_st == null) return;
            long amount;
            { var a = InsUi.AskAmount(this, L.T("job_estimate"), _st.Job.Shown, _st.Job.Estimate); if (a.HasValue) amount = a.Value; else return; }
            Said(JobDesk.Estimate(_id, amount));
        }

        private void Approve(bool yes)
        {
            if (_st == null) return;
            // Approving or refusing needs an estimate above zero.
            if (_st.Job.Estimate <= 0) { _err.Text = L.T("job_err_no_estimate"); return; }
            // Null means cancelled; an empty answer is passed on as it is.
            var how = TextPrompt.Ask(this, L.T("job_approval_how"), "");
            if (how == null) return;
            Said(JobDesk.Approve(_id, yes, how));
        }

        private void Tell()
        {
            if (_st == null) return;
            // An empty link means the job has no usable phone.
            var link = JobDesk.WhatsAppLink(_st);
            if (link.Length == 0) { BigMsg.Info(this, L.T("job_w_no_phone")); return; }
            // The notice is recorded only when the link actually opened.
            if (JobDesk.OpenLink(this, link)) { JobDesk.Notified(_st.Job, "wa"); Fill(); }
        }

        private void Change()
        {
            // Closed jobs can't be changed. The dialog gets AnyCollected so it can lock the lines.
            if (_st == null || _st.Job.Closed) { _err.Text = L.T("job_err_closed"); return; }
            using (var d = new JobChangeForm(_st.Job, _st.AnyCollected))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // A failed save is logged and shown; the form reloads either way.
                try { JobDesk.Change(d.Result); }
                catch (Exception x) { Store.Log(x); BigMsg.Error(this, x.Message, x); }
                Fill();
            }
        }

        /// <summary>
        /// Order: closed check, "void" permission, reason, optional deposit refund, confirmation,
        /// then JobDesk.Cancel. Backing out at any prompt stops before anything is saved.
        /// </summary>
        private void CancelJob()
        {
            if (_st == null) return;
            if (_st.Job.Closed) { _err.Text = L.T("job_err_closed"); return; }
            if (!Ui.Require(this, "void")) return;
            var why = TextPrompt.Ask(this, L.T("job_cancel_why"), "");
            if (why == null) return;
            // Defaults stand unless a refund is chosen; keeping the deposit leaves the refund at
            // zero.
            long refund = 0; string tender = "CASH";
            if (_st.DepositLeft > 0 && PayAsk.Choose(this, L.T("job_cancel"),
                    L.T("job_dk_refund_q", JobDesk.MC(_st.DepositLeft)), L.T("job_refund"), L.T("job_dk_keep_deposit")))
            {
                // A refund needs the separate "ins_refund" permission, then an amount (prefilled
                // with the deposit left) and a tender.
                if (!Ui.Require(this, "ins_refund")) return;
                long rs;
                { var a = InsUi.AskAmount(this, L.T("job_refund"), _st.Job.Name, _st.DepositLeft); if (a.HasValue) rs = a.Value; else return; }
                var t = InsUi.AskTender(this, L.T("job_refund_by")); if (t == null) return;
                refund = rs; tender = t;
            }
            if (!BigMsg.Confirm(this, L.T("job_cancel_go") + ": " + _st.Job.Shown + "?")) return;
            try
            {
                var stop = JobDesk.Cancel(_id, why, refund, tender);
                // A non-empty result is a reason key; the cancel did not happen, so the refund
                // steps are skipped.
                if (stop.Length > 0) { _err.Text = L.T(stop); return; }
                // Cancelling is not swallowing the deposit: the rest went back too.
                if (refund > 0)
                {
                    // The drawer opens only for cash, and a drawer failure is only logged, so the
                    // refund slip still prints.
                    if (tender == "CASH") { try { Drawer.Open(); } catch (Exception x) { Store.Log(x); } }
                    PrintLastRefund(_st.Job.DepId);
                }
            }
            catch (Exception x) { Store.Log(x); BigMsg.Error(this, x.Message, x); }
            Fill();
        }

        /// <summary>
        /// Prints the refund event for this deposit that comes last in DepositEvents order; nothing
        /// prints when there is none.
        /// </summary>
        private void PrintLastRefund(string depId)
        {
            InsDeposit last = null;
            foreach (var e in InsDesk.DepositEvents())
                if (e.Dep == depId && e.Kind == "refund") last = e;
            if (last != null) InsDesk.Print(this, InsDesk.Document(last));
        }

        private void PayBack()
        {
            if (_st == null) return;
            // Paying back needs some deposit left and, in the next check, a closed job.
            if (_st.DepositLeft <= 0) { _err.Text = L.T("job_dk_no_deposit"); return; }
            if (!_st.Job.Closed)
            {
                _err.Text = L.T("job_dk_payback_closed"); return;
            }
            if (!Ui.Require(this, "ins_refund")) return;
            long rs;
            { var a = InsUi.AskAmount(this, L.T("job_payback"), _st.Job.Name, _st.DepositLeft); if (a.HasValue) rs = a.Value; else return; }
            // The amount can't exceed what is held: with 500 left, entering 600 is refused.
            if (rs > _st.DepositLeft) { _err.Text = L.T("job_err_deposit"); return; }
            var tender = InsUi.AskTender(this, L.T("job_refund_by"));
            if (tender == null) return;
            try
            {
                JobDesk.PayBackRest(_st.Job, rs, tender);
                if (tender == "CASH") { try { Drawer.Open(); } catch (Exception x) { Store.Log(x); } }
                PrintLastRefund(_st.Job.DepId);
                // The error label is cleared only when the payback went through.
                _err.Text = "";
            }
            catch (Exception x) { Store.Log(x); BigMsg.Error(this, x.Message, x); }
            Fill();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the form before any control can handle the key.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Combo item that shows the status name and keeps the status code for the move.
        /// </summary>
        private sealed class Step
        {
            public readonly string Code, Name;
            public Step(string code, string name) { Code = code; Name = name; }
            public override string ToString() { return Name; }
        }
    }

    /// <summary>The same job, changed by the desk. Lines stay in the shop's hand
    /// once anything on the job was collected.</summary>
    public sealed class JobChangeForm : Form
    {
        /// <summary>
        /// Set only by Ok once Changed has passed the checks; stays null when the dialog is
        /// cancelled.
        /// </summary>
        public Job Result;
        private readonly Job _j;
        /// <summary>
        /// True when something on the job was collected; line controls are disabled and Add
        /// refuses.
        /// </summary>
        private readonly bool _locked;
        private readonly DateTimePicker _due;
        private readonly ComboBox _prio, _product;
        private readonly TextBox _rack, _note, _qty, _price;
        private readonly ListView _items;
        private readonly Label _err;

        /// <summary>
        /// Opens with lines editable.
        /// </summary>
        public JobChangeForm(Job j) : this(j, false) { }

        /// <summary>
        /// Parallel to the product combo: item i of the combo is _products[i].
        /// </summary>
        private readonly List<Product> _products = new List<Product>();

        public JobChangeForm(Job j, bool collected)
        {
            // Edits happen on Job.Copy's result, or on the job itself if Copy returns null.
            _j = j.Copy() ?? j; _locked = collected;
            Ui.Setup(this, false);
            Text = L.T("job_dk_change") + " — " + j.Shown;
            ClientSize = new Size(900, 620);
            var g = Ui.Table(2, 3);
            Ui.Cols(g, -45f, -55f);
            Ui.Rows(g, -100f, JobUi.Tall ? 46 : 34, JobUi.BtnRow);
            g.Padding = new Padding(10);

            var left = JobUi.Fields(5); left.RowStyles[4] = new RowStyle(SizeType.Percent, 100f);
            var r = 0;
            // A due time of DateTime.MinValue is treated as unset and gets the default from today
            // and the setup's days.
            _due = JobUi.When(_j.DueTime == DateTime.MinValue
                ? JobRules.DefaultDue(Host.Clock.Now, JobDesk.Setup.Days) : _j.DueTime);
            JobUi.AddRow(left, ref r, L.T("job_dk_due_time"), _due);
            _prio = JobUi.Combo();
            foreach (var k in new[] { "normal", "high", "urgent" }) _prio.Items.Add(L.T("job_prio_" + k));
            // An unknown priority code gives IndexOf -1, which Math.Max turns into 0, so it shows,
            // and saves, as normal.
            _prio.SelectedIndex = Math.Max(0, Array.IndexOf(new[] { "normal", "high", "urgent" }, _j.Priority));
            JobUi.AddRow(left, ref r, L.T("job_priority"), _prio);
            _rack = JobUi.Box(_j.Rack);
            JobUi.AddRow(left, ref r, L.T("job_rack"), _rack);
            _note = JobUi.Box(_j.Note);
            JobUi.AddRow(left, ref r, L.T("job_note"), _note);
            g.Controls.Add(left, 0, 0);

            var right = Ui.Table(3, 6);
            Ui.Cols(right, -40f, -27f, -33f);
            Ui.Rows(right, JobUi.Tall ? 60 : 46, -100f, JobUi.Row, JobUi.Row, JobUi.Row + 6, 0f);
            var items = JobUi.Lbl(L.T("job_items") + (_locked ? " — " + L.T("job_err_lines_collected") : ""));
            right.Controls.Add(items, 0, 0); right.SetColumnSpan(items, 3);
            _items = JobUi.List(L.T("job_col_item"), L.T("job_col_qty"), L.T("job_col_price"));
            right.Controls.Add(_items, 0, 1); right.SetColumnSpan(_items, 3);
            _product = JobUi.Combo();
            // Only active products are offered.
            foreach (var p in Store.Products) if (p.Active) { _products.Add(p); _product.Items.Add(p.Name); }
            right.Controls.Add(_product, 0, 2); right.SetColumnSpan(_product, 3);
            _qty = JobUi.Num("1"); _price = JobUi.Num("");
            // Picking a product fills the price with its sell price, rounded through minor units
            // and written with two decimals.
            _product.SelectedIndexChanged += delegate
            {
                var p = Picked; if (p != null) _price.Text = Money.FromMinor(Money.ToMinor(p.SellPrice)).ToString("0.00", CultureInfo.InvariantCulture);
            };
            right.Controls.Add(JobUi.Lbl(L.T("job_col_qty") + " / " + L.T("job_col_price")), 0, 3);
            right.Controls.Add(_qty, 1, 3); right.Controls.Add(_price, 2, 3);
            var add = JobUi.Btn(L.T("job_dk_add_item"), Ui.Blue, delegate { AddItem(); });
            var rem = JobUi.Btn(L.T("job_dk_remove_item"), Ui.Gray, delegate { RemoveItem(); });
            right.Controls.Add(add, 0, 4); right.Controls.Add(rem, 1, 4); right.SetColumnSpan(rem, 2);
            // These controls are disabled when the lines are locked.
            foreach (Control c in new Control[] { _product, _qty, _price, add, rem }) c.Enabled = !_locked;
            g.Controls.Add(right, 1, 0);

            _err = Ui.Lbl("", 9.5f, true); _err.ForeColor = Ui.Red;
            g.Controls.Add(_err, 0, 1); g.SetColumnSpan(_err, 2);
            var pair = Ui.Table(2, 1);
            Ui.Cols(pair, -50f, -50f);
            pair.Controls.Add(JobUi.Btn(L.T("ok"), Ui.Green, delegate { Ok(); }), 0, 0);
            var cancel = JobUi.Btn(L.T("cancel"), Ui.Gray, delegate { DialogResult = DialogResult.Cancel; });
            pair.Controls.Add(cancel, 1, 0);
            g.Controls.Add(pair, 0, 2); g.SetColumnSpan(pair, 2);
            Controls.Add(g);
            CancelButton = cancel;
            FillItems();
        }

        /// <summary>
        /// Null when nothing is selected or the index falls outside the product list.
        /// </summary>
        private Product Picked { get { var i = _product.SelectedIndex; return i >= 0 && i < _products.Count ? _products[i] : null; } }

        private void FillItems()
        {
            _items.BeginUpdate(); _items.Items.Clear();
            foreach (var l in _j.Lines)
            {
                var it = new ListViewItem(l.Name);
                it.SubItems.Add(JobDesk.Q(l.Qty)); it.SubItems.Add(JobDesk.M(l.Price));
                _items.Items.Add(it);
            }
            _items.EndUpdate();
        }

        /// <summary>Add one line. Empty; or the reason it stopped.</summary>
        public string Add(Product p, long qty, long price, bool priceRight)
        {
            if (_locked) return "job_err_lines_collected";
            if (p == null) return "job_err_lines";
            if (qty <= 0 || qty > 999000) return "job_err_qty";
            if (price < 0) return "job_err_price";
            var list = Money.ToMinor(p.SellPrice);
            // A price other than the list price needs priceRight, unless the product's Price is 0.
            if (price != list && p.Price != 0 && !priceRight) return "job_err_price_right";
            if (_j.Lines.Count >= 80) return "job_err_too_many";
            // Name and category are shortened to 120 and 60 characters; the line takes the job's
            // express flag.
            var l = new JobLine { Pid = p.Id, Name = Job.Cut(p.Name, 120), Cat = Job.Cut(p.Category, 60),
                                  Qty = qty, Price = price, ListPrice = list, Express = _j.Express };
            // A product with Price 0 becomes labour; otherwise repair jobs mark it as a part, and
            // any other template leaves Kind as is.
            if (p.Price == 0) l.Kind = "labour"; else if (_j.Template == "repair") l.Kind = "part";
            _j.Lines.Add(l);
            return "";
        }

        private void AddItem()
        {
            var p = Picked;
            // Text that can't be read falls back to -1, and -1 or any value not above zero becomes
            // -1, which Add rejects as a bad quantity.
            var q = Fmt.ParseMoney(_qty.Text, -1);
            var qty = q > 0 ? Money.ToThousandths(q) : -1;
            var price = JobUi.Minor(_price);
            // Short-circuits, so the "price_change" permission is asked for only when a listed
            // product's price was edited.
            var right = p == null || price == Money.ToMinor(p.SellPrice) || p.Price == 0 || Ui.Require(this, "price_change");
            var why = Add(p, qty, price, right);
            _err.Text = why.Length > 0 ? L.T(why) : "";
            FillItems();
        }

        private void RemoveItem()
        {
            // Takes the first selected row; rows match _j.Lines order because FillItems rebuilds
            // from it.
            if (_locked || _items.SelectedIndices.Count == 0) return;
            var i = _items.SelectedIndices[0];
            if (i >= 0 && i < _j.Lines.Count) _j.Lines.RemoveAt(i);
            FillItems();
        }

        /// <summary>The job as it stands. Null, and the label says why.</summary>
        public Job Changed()
        {
            _j.Due = JobRules.DueText(_due.Value);
            // No selection gives index -1, which becomes 0, so priority falls back to normal.
            _j.Priority = new[] { "normal", "high", "urgent" }[Math.Max(0, _prio.SelectedIndex)];
            _j.Rack = Job.Cut(_rack.Text, 40);
            _j.Note = Job.Cut(_note.Text, 300);
            // When lines are editable, piece numbers are rebuilt across all lines, stopping at
            // 500. Lines with 2 and 3 pieces get numbers 1 and 2, then 3 to 5, from
            // JobNumbers.Piece.
            if (!_locked)
            {
                var n = 0;
                foreach (var l in _j.Lines)
                {
                    l.Pieces.Clear();
                    for (var k = 0; k < l.PieceCount && n < 500; k++) l.Pieces.Add(JobNumbers.Piece(_j.Shown, ++n));
                }
            }
            // A non-empty result is a reason key; the label shows it and null is returned.
            var why = JobRules.Check(_j, JobDesk.Setup);
            if (why.Length > 0) { _err.Text = L.T(why); return null; }
            return _j;
        }

        private void Ok()
        {
            // Null keeps the dialog open with the reason showing.
            var j = Changed();
            if (j == null) return;
            Result = j;
            DialogResult = DialogResult.OK;
        }
    }
}
