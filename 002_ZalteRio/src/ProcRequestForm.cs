/*
 * Shows one purchase request in a window: a coloured header with its state, a list of its lines,
 * its history, a summary text and a column of action buttons. Fill draws every part from the
 * request held in _r, and BuildSide picks the buttons from the request's state and the current
 * user's rights. Each action calls into ProcDesk or opens another form and then calls Reload,
 * which fetches the request again and runs Fill. The buttons are rebuilt each time, so they always
 * follow the latest state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>The request itself, with who asked for it and, once it has been
    /// decided on, who changed what. The side column is what can be done from
    /// here — approve, turn down, edit and send, withdraw, make the orders.</summary>
    public class ProcRequestForm : Form
    {
        /// <summary>
        /// Not readonly, because Reload replaces it with the fetched copy. When the fetch returns
        /// null the old object is kept.
        /// </summary>
        DeskReq _r;
        readonly Label _head, _info;
        readonly ListView _lines, _history;
        readonly TableLayoutPanel _side;

        /// <summary>
        /// The table has the header across both columns on top, then the lines list and the history
        /// in the left column. The side buttons span those two rows on the right, and the summary
        /// runs across the bottom. Fill runs last so everything shows real data when the form
        /// opens.
        /// </summary>
        public ProcRequestForm(DeskReq r)
        {
            _r = r;
            Ui.Setup(this, true);
            Text = L.T("pcd_request") + " " + r.Number;
            var t = Ui.Table(2, 4);
            Ui.Cols(t, -100, 240);
            Ui.Rows(t, 56, -60, -40, 88);
            t.Padding = new Padding(8);

            _head = Ui.Lbl("", 14, true, ContentAlignment.MiddleLeft);
            _head.BackColor = Ui.Orange;
            // Only a starting colour; Fill sets both colours again from the request's state.
            _head.ForeColor = Ui.Fresh ? Ui.On(Ui.Orange) : Color.White;
            _head.Padding = new Padding(16, 0, 16, 0);
            _head.AutoEllipsis = true;
            t.Controls.Add(_head, 0, 0);
            t.SetColumnSpan(_head, 2);

            _lines = ProcUi.List(12, 32);
            _lines.Columns.Add(L.T("name"), 260);
            _lines.Columns.Add(L.T("rv_qty"), 90, HorizontalAlignment.Center);
            _lines.Columns.Add(L.T("pcd_est_cost"), 120, HorizontalAlignment.Center);
            _lines.Columns.Add(L.T("total"), 110, HorizontalAlignment.Center);
            _lines.Columns.Add(L.T("supplier"), 160);
            _lines.Columns.Add(L.T("note"), 180);
            t.Controls.Add(_lines, 0, 1);

            _history = ProcUi.List(11, 28);
            _history.Columns.Add(L.T("rv_date"), 150);
            _history.Columns.Add(L.T("pcd_col_who"), 150);
            _history.Columns.Add(L.T("pcd_col_what"), 200);
            _history.Columns.Add(L.T("note"), 360);
            _history.Margin = new Padding(0, 8, 0, 0);
            t.Controls.Add(_history, 0, 2);

            _side = Ui.Table(1, 1);
            _side.Margin = new Padding(8, 0, 0, 0);
            t.Controls.Add(_side, 1, 1);
            t.SetRowSpan(_side, 2);

            _info = Ui.WrapLbl("", 10, false, ContentAlignment.TopLeft);
            _info.ForeColor = Ui.Text;
            t.Controls.Add(_info, 0, 3);
            t.SetColumnSpan(_info, 2);

            Controls.Add(t);
            Fill();
        }

        /// <summary>The request's state as the line above the list shows it,
        /// with how far along it is once it still has steps to go.</summary>
        public static string StateLine(DeskReq r)
        {
            // A pending request shows its progress through the approval steps. For example,
            // NextStep 2 with Steps 3 passes 2 and 3 to the "pcd_st_pending_step" text. Every
            // other state uses ProcDesk.StateText.
            return r.State == "pending"
                ? L.T("pcd_st_pending_step", r.NextStep, r.Steps)
                : ProcDesk.StateText(r.State);
        }

        void Fill()
        {
            _head.Text = _r.Number + "  ·  " + StateLine(_r) + "  ·  " +
                L.T("pcd_asked_by", _r.ByName, ProcDesk.When(_r.At));
            // Approved and ordered show green, rejected and cancelled show gray, and any other
            // state shows orange. The text colour is worked out after the background, because in
            // the Fresh style it depends on it.
            _head.BackColor = _r.State == "approved" || _r.State == "ordered" ? Ui.Green
                : _r.State == "rejected" || _r.State == "cancelled" ? Ui.Gray : Ui.Orange;
            _head.ForeColor = Ui.Fresh ? Ui.On(_head.BackColor) : Color.White;

            _lines.BeginUpdate();
            // Fill runs again after every reload, so the old rows must go first or they would be
            // repeated.
            _lines.Items.Clear();
            foreach (var l in _r.Lines)
            {
                // A line with no Pid gets the text-line mark. MakeOrders leaves such lines out of
                // supplier checks, and Groups hands them back separately.
                var it = new ListViewItem(l.Name + (string.IsNullOrEmpty(l.Pid) ? "  " + L.T("pcd_text_line_mark") : ""));
                it.SubItems.Add(ProcDesk.Qty(l.Qty));
                // A cost of zero or less shows "-" in both the cost and total columns, not an
                // amount.
                it.SubItems.Add(l.Cost > 0 ? ProcDesk.Amount(l.Cost) : "-");
                it.SubItems.Add(l.Cost > 0 ? ProcDesk.Amount(l.Total) : "-");
                // The supplier is looked up only when the line names one. An id that FindSupplier
                // cannot match leaves the cell blank.
                var sup = l.Supplier.Length > 0 ? Store.FindSupplier(l.Supplier) : null;
                it.SubItems.Add(sup != null ? sup.Name : "");
                it.SubItems.Add(l.Note);
                _lines.Items.Add(it);
            }
            _lines.EndUpdate();

            _history.BeginUpdate();
            _history.Items.Clear();
            foreach (var e in _r.History)
            {
                var it = new ListViewItem(ProcDesk.When(e.At));
                it.SubItems.Add(e.Name);
                it.SubItems.Add(ProcDesk.EventText(e.What));
                it.SubItems.Add(e.Note);
                // Returned and rejected entries show red, approved and auto show green, and other
                // events keep the default colour.
                if (e.What == "returned" || e.What == "rejected") it.ForeColor = Ui.Red;
                else if (e.What == "approved" || e.What == "auto") it.ForeColor = Ui.GreenText;
                _history.Items.Add(it);
            }
            _history.EndUpdate();

            _info.Text = InfoText(_r);
            BuildSide();
        }

        /// <summary>The budget and estimate line and the notes that go under it.</summary>
        public static string InfoText(DeskReq r)
        {
            // The first line joins the head items with dots; each note then gets its own line. The
            // online RFQ note is always added, so there is at least one note line.
            var head = new List<string>();
            head.Add(L.T("total") + ": " + ProcDesk.AmountCur(r.Total));
            if (r.NeededBy.Length > 0) head.Add(L.T("pcd_needed_by") + ": " + r.NeededBy);
            if (r.SupplierName.Length > 0) head.Add(L.T("pcd_supplier_suggested") + ": " + r.SupplierName);
            head.Add(r.Steps == 0 ? L.T("pcd_steps_0") : L.T("pcd_steps_n", r.Steps));
            if (r.Note.Length > 0) head.Add(L.T("note") + ": " + r.Note);

            var notes = new List<string>();
            // Only budgets flagged Over add a note, worded by Hard or soft. The amount shown
            // against the budget is Committed plus Adding.
            foreach (var b in r.Budgets)
                if (b.Over) notes.Add(L.T(b.Hard ? "pcd_budget_hard" : "pcd_budget_soft",
                    ProcDesk.CatName(b.Cat), ProcDesk.AmountCur(b.Budget), ProcDesk.AmountCur(b.Committed + b.Adding)));
            if (r.Orders.Count > 0)
            {
                var nos = new List<string>();
                foreach (var o in r.Orders) nos.Add(o.Number);
                notes.Add(L.T("pcd_orders_made", string.Join(", ", nos.ToArray())));
            }
            notes.Add(L.T("pcd_rfq_online"));
            return string.Join("   ·   ", head.ToArray()) + "\n" + string.Join("\n", notes.ToArray());
        }

        void BuildSide()
        {
            _side.SuspendLayout();
            // BuildSide runs on every Fill; Controls.Clear only detaches controls, so the old
            // buttons are disposed first.
            Ui.DisposeChildren(_side);
            _side.Controls.Clear();
            var s = ProcDesk.Settings();
            var actions = new List<Button>();
            // IsManager is passed for two arguments of the flow checks. The Approve button appears
            // only when CannotApprove gives no reason.
            string me = ProcDesk.UserId; bool mine = ProcDesk.IsManager, canDecide = ProcDesk.CanApprove;
            if (DeskReqFlow.CannotApprove(_r, s, me, mine, mine, canDecide).Length == 0)
                actions.Add(Side(L.T("pcd_approve"), Ui.Green, (o, e) => Decide("approve")));
            if (DeskReqFlow.MayTurnDown(_r, s, me, mine, mine, canDecide))
            {
                // Return and reject share one check, so they always appear together.
                actions.Add(Side(L.T("pcd_return"), Ui.Orange, (o, e) => Decide("return")));
                actions.Add(Side(L.T("pcd_reject"), Ui.Red, (o, e) => Decide("reject")));
            }
            if (DeskReqFlow.MayEdit(_r, me, mine))
                actions.Add(Side(L.T("pcd_edit_send"), Ui.Green, (o, e) => EditAndSend()));
            // Withdrawing is open to the requester or a manager while the request is pending or
            // returned.
            if ((_r.State == "pending" || _r.State == "returned") && (_r.By == me || mine))
                actions.Add(Side(L.T("pcd_withdraw"), Ui.Gray, (o, e) => Withdraw()));
            if (_r.State == "approved" && Perms.Can("inventory"))
                actions.Add(Side(L.T("pcd_make_order"), Ui.Orange, (o, e) => MakeOrders()));
            if (_r.Orders.Count > 0 && Perms.Can("inventory"))
                actions.Add(Side(L.T("purchase_orders"), Ui.Dark, (o, e) =>
                {
                    using (var f = new PurchaseOrdersForm()) f.ShowDialog(this);
                }));
            actions.Add(Side(L.T("pcd_print"), Ui.Blue, (o, e) => Print()));
            actions.Add(Side(L.T("close"), Ui.Red, (o, e) => Close()));

            // Each button gets a 62 row, and one last row takes the rest. With three buttons the
            // rows are {62, 62, 62, -100} and RowCount is 4. Print and Close are always added, so
            // there are at least two buttons.
            _side.RowCount = actions.Count + 1;
            var rows = new float[actions.Count + 1];
            for (int i = 0; i < actions.Count; i++) rows[i] = 62;
            rows[actions.Count] = -100;
            Ui.Rows(_side, rows);
            for (int i = 0; i < actions.Count; i++) _side.Controls.Add(actions[i], 0, i);
            _side.ResumeLayout();
        }

        static Button Side(string text, Color c, EventHandler click)
        {
            var b = Ui.Btn(text, 12, c, Color.White, click);
            b.Dock = DockStyle.Fill;
            return b;
        }

        void Reload()
        {
            // If the request can no longer be found, the old copy is redrawn so the buttons still
            // get rebuilt.
            var r = ProcDesk.Request(_r.Id);
            if (r != null) _r = r;
            Fill();
        }

        void Decide(string action)
        {
            // Approving asks for an optional note, while return and reject use the prompt that
            // asks for one. A null answer means the prompt was cancelled.
            var need = action == "approve";
            var note = TextPrompt.Ask(this, L.T(need ? "pcd_note_optional" : "pcd_note_needed"), "");
            if (note == null) return;
            if (action == "reject" && !BigMsg.Confirm(this, L.T("pcd_reject_q", _r.Number))) return;
            string why = ProcDesk.Decide(_r, action, note);
            // A non-empty reason means the decision did not go through. The form reloads anyway so
            // it shows whatever state the request is now in.
            if (why.Length > 0) { BigMsg.Info(this, ProcDesk.Why(why)); Reload(); return; }
            // This reads _r.State before Reload fetches a new copy. The approved text shows only
            // if the object held here already reads "approved"; otherwise the step text shows.
            BigMsg.Info(this, action == "approve"
                ? (_r.State == "approved" ? L.T("pcd_ok_approved") : L.T("pcd_ok_step"))
                : (action == "return" ? L.T("pcd_ok_returned") : L.T("pcd_ok_rejected")));
            Reload();
        }

        void EditAndSend()
        {
            // A message shows only for OK with a sent result, but the form reloads either way.
            using (var f = new ProcRequestEditForm(_r)) if (f.ShowDialog(this) == DialogResult.OK && f.Sent != null)
                    BigMsg.Info(this, ProcRequestEditForm.SentText(f.Sent));
            Reload();
        }

        void Withdraw()
        {
            if (!BigMsg.Confirm(this, L.T("pcd_withdraw_q", _r.Number))) return;
            string why = ProcDesk.Withdraw(_r);
            if (why.Length > 0) BigMsg.Info(this, ProcDesk.Why(why));
            Reload();
        }

        /// <summary>Orders are made from here, from a request already approved.
        /// The request stays there, now carrying the numbers of the orders it
        /// became. If the lines name more than one supplier, the buyer decides
        /// between one order to one supplier and one order to each.</summary>
        void MakeOrders()
        {
            // Only product lines that name a supplier count. Lines naming A, A, B set only to A
            // and several to true; one supplier, or none, never asks the buyer.
            bool several = false; string only = null;
            foreach (var l in _r.Lines)
                if (!string.IsNullOrEmpty(l.Pid) && l.Supplier.Length > 0)
                {
                    if (only == null) only = l.Supplier;
                    else if (l.Supplier != only) several = true;
                }
            bool split = false;
            if (several)
            {
                var pick = ChoiceForm.Ask(this, L.T("pcd_make_order"),
                    L.T("pcd_mode_one"), L.T("pcd_mode_split"));
                if (pick < 0) return;
                split = pick == 1;
            }
            // The request's own supplier comes first, then the one line supplier, then none. When
            // splitting, no default is passed, so each group keeps its own supplier.
            string sup = _r.Supplier.Length > 0 ? _r.Supplier : (only ?? "");
            List<ReqLine> text;
            // Groups maps a supplier id to its lines and hands back the text lines through text.
            // No groups means there is nothing to order.
            var groups = DeskReqFlow.Groups(_r, split, split ? "" : sup, out text);
            if (groups.Count == 0)
            {
                BigMsg.Info(this, L.T("pcd_order_no_products"));
                return;
            }
            // The text lines are listed and must be confirmed. Cancelling stops before any order
            // form opens.
            if (text.Count > 0)
            {
                var names = new List<string>();
                foreach (var l in text) names.Add(l.Name);
                if (!BigMsg.Confirm(this,
                    L.T("pcd_order_text_lines", text.Count) + "\n" + string.Join("\n", names.ToArray()))) return;
            }
            var made = new List<PurchaseOrder>();
            var needed = Fmt.ParseDate(_r.NeededBy);
            // One order form opens per group. The buyer may cancel some forms, and only the saved
            // orders are collected.
            foreach (var g in groups)
            {
                // An empty key opens the order form with no supplier.
                var s = g.Key.Length > 0 ? Store.FindSupplier(g.Key) : null;
                using (var f = new PurchaseOrderEditForm(ProcDesk.OrderLines(g.Value), s,
                    _r.Number + (_r.Note.Length > 0 ? " · " + _r.Note : ""), needed))
                    if (f.ShowDialog(this) == DialogResult.OK && f.Saved != null)
                    {
                        made.Add(f.Saved);
                        if (BigMsg.Confirm(this, L.T("po_print_now", f.Saved.Number)))
                            PurchaseOrdersForm.PrintOrder(f.Saved);
                    }
            }
            // If no order was saved, the request is left as it is.
            if (made.Count == 0) return;
            // The saved orders are recorded against the request. A returned reason is shown;
            // otherwise the new order numbers are listed.
            string why = ProcDesk.Ordered(_r, made);
            if (why.Length > 0) BigMsg.Info(this, ProcDesk.Why(why));
            else
            {
                var nos = new List<string>();
                foreach (var o in made) nos.Add(o.Number);
                BigMsg.Info(this, L.T("pcd_orders_made", string.Join(", ", nos.ToArray())));
            }
            Reload();
        }

        void Print()
        {
            try { Receipt.PrintDoc(_r.Number, ProcPrint.RequestDoc(_r)); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the form and the key goes no further.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
