/*
 * A modal dialog that collects an instalment plan for one customer's sale: the down part and how
 * it is paid, the number and interval of payments, the first due date, the optional mark-up fee
 * fields and which of the customer's open deposits to apply. Every edit calls Preview, which
 * builds an InsAsk from the controls through Typed, checks it with InsMath.Check and, when it
 * passes and has payments, fills the list from InsMath.Make. Confirm repeats the build and check
 * before it stores Result and closes with OK, and Ask hands back Result only on OK, otherwise
 * null. All amounts are held as long minor units.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZalteRio
{
    // The optional plan
    // details: a down part, payments, deposits to use, mark-up only with the setting on.
    public sealed class InsPayForm : Form
    {
        /// <summary>
        /// Set only by Confirm just before the dialog closes with OK; otherwise it stays null.
        /// </summary>
        public InsDesk.SaleAsk Result;

        /// <summary>
        /// The sale total in minor units, fixed for the dialog's life; the down part and deposit
        /// use are measured against it.
        /// </summary>
        private readonly long _total;
        private readonly Customer _c;
        private readonly TextBox _down, _fee, _pct;
        private readonly ComboBox _tender, _every;
        private readonly NumericUpDown _n;
        private readonly DateTimePicker _first;
        private readonly ListView _preview;
        private readonly Label _err;
        /// <summary>
        /// Each deposit checkbox paired with its state, in the order Deposits.OpenOf returned them;
        /// Typed spends deposits in this same order.
        /// </summary>
        private readonly List<KeyValuePair<CheckBox, DepositState>> _deps = new List<KeyValuePair<CheckBox, DepositState>>();

        /// <summary>
        /// Converts the decimal total to minor units once, so the form works only in minor units;
        /// the form is disposed when the call returns.
        /// </summary>
        public static InsDesk.SaleAsk Ask(IWin32Window owner, Customer c, decimal total)
        {
            using (InsPayForm f = new InsPayForm(c, Money.ToMinor(total)))
                return f.ShowDialog(owner) == DialogResult.OK ? f.Result : null;
        }

        /// <summary>
        /// A null box is read as empty text, which lets this be called on _fee or _pct even when
        /// they were never created.
        /// </summary>
        private static long Parse(TextBox t) { return Money.ToMinor(Fmt.ParseMoney(t == null ? "" : t.Text, 0)); }

        private InsPayForm(Customer c, long total)
        {
            _c = c; _total = total;
            Ui.Setup(this);
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 620);
            Text = L.T("ins_title", c.Name);
            TableLayoutPanel t = Ui.Table(2, 3);
            Ui.Cols(t, -50, -50);
            Ui.Rows(t, 44, -100, 60);
            t.Padding = new Padding(10);
            Label head = Ui.Lbl(L.T("ins_title", c.Name) + "   " + L.T("ins_total") + ": " + Fmt.MoneyCur(Money.FromMinor(total)), 14, true, ContentAlignment.MiddleLeft);
            t.Controls.Add(head, 0, 0); t.SetColumnSpan(head, 2);

            // Left column: the options.
            TableLayoutPanel opt = Ui.Table(2, 10);
            Ui.Cols(opt, -45, -55);
            // Ten fixed 40-pixel rows: the base options use five, the mark-up fields two more, and
            // deposit checkboxes take whatever rows are left.
            for (int i = 0; i < 10; i++) opt.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            int row = 0;
            _down = Box("0"); AddRow(opt, ref row, L.T("ins_down"), _down);
            _tender = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.F(11), Dock = DockStyle.Fill };
            _tender.Items.Add(L.T("ins_tender_cash")); _tender.Items.Add(L.T("ins_tender_card"));
            _tender.SelectedIndex = 0;
            AddRow(opt, ref row, L.T("ins_paid_by"), _tender);
            // Zero payments is allowed; Preview and Confirm then skip the schedule and Ui.Require,
            // so only the down part and deposits apply. The default of 3 is capped at InsDesk.Max.
            _n = new NumericUpDown { Minimum = 0, Maximum = InsDesk.Max, Value = Math.Min(3, InsDesk.Max), Font = Ui.F(11), Dock = DockStyle.Fill };
            AddRow(opt, ref row, L.T("ins_count"), _n);
            _every = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.F(11), Dock = DockStyle.Fill };
            _every.Items.Add(L.T("ins_monthly")); _every.Items.Add(L.T("ins_weekly"));
            _every.SelectedIndex = 0;
            AddRow(opt, ref row, L.T("ins_every"), _every);
            // The default first due date is always computed for a monthly interval; picking weekly
            // later does not move it.
            _first = new DateTimePicker { Format = DateTimePickerFormat.Short, Font = Ui.F(11), Dock = DockStyle.Fill, Value = InsMath.DefaultFirst(Host.Clock.Today, "month") };
            AddRow(opt, ref row, L.T("ins_first_due"), _first);
            // With the mark-up setting off, _fee and _pct stay null, and Typed and the TextChanged
            // wiring below test for that.
            if (InsDesk.Markup)
            {
                _fee = Box("0"); AddRow(opt, ref row, L.T("ins_fee_fixed"), _fee);
                _pct = Box("0"); AddRow(opt, ref row, L.T("ins_fee_pct"), _pct);
            }
            foreach (DepositState d in Deposits.OpenOf(Deposits.States(InsDesk.DepositEvents()), c.Id))
            {
                CheckBox cb = new CheckBox { Text = L.T("ins_use_deposit", Fmt.Money(Money.FromMinor(d.Left))) + (Fmt.IsBlank(d.Held) ? "" : " · " + d.Held), Dock = DockStyle.Fill, Font = Ui.F(10) };
                cb.CheckedChanged += delegate { Preview(); };
                _deps.Add(new KeyValuePair<CheckBox, DepositState>(cb, d));
                // A checkbox past the tenth row is not placed on the panel, though its pair stays
                // in _deps; such a box stays unchecked, so Typed skips it.
                if (row < 10) { opt.Controls.Add(cb, 0, row); opt.SetColumnSpan(cb, 2); row++; }
            }
            t.Controls.Add(opt, 0, 1);

            // Right column: the preview and any note.
            _preview = InsUi.List(L.T("ins_no"), L.T("ins_due"), L.T("ins_amount"));
            TableLayoutPanel right = Ui.Table(1, 2);
            Ui.Rows(right, -100, 60);
            right.Controls.Add(_preview, 0, 0);
            _err = Ui.Lbl("", 10, true, ContentAlignment.MiddleLeft); _err.ForeColor = Ui.Red; _err.Dock = DockStyle.Fill;
            right.Controls.Add(_err, 0, 1);
            t.Controls.Add(right, 1, 1);

            FlowLayoutPanel p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            Button ok = Ui.Btn(L.T("ins_confirm"), 13, Ui.Green, Color.White, delegate { Confirm(); }); ok.Size = new Size(220, 48);
            Button cancel = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; }); cancel.Size = new Size(140, 48);
            p.Controls.Add(ok); p.Controls.Add(cancel);
            t.Controls.Add(p, 0, 2); t.SetColumnSpan(p, 2);
            Controls.Add(t);
            AcceptButton = ok; CancelButton = cancel;
            // Events are wired only after _err and _preview exist, because each handler runs
            // Preview, which writes to both.
            foreach (Control c2 in new Control[] { _down, _fee, _pct }) if (c2 != null) c2.TextChanged += delegate { Preview(); };
            _tender.SelectedIndexChanged += delegate { Preview(); };
            _every.SelectedIndexChanged += delegate { Preview(); };
            _n.ValueChanged += delegate { Preview(); };
            _first.ValueChanged += delegate { Preview(); };
            // Fills the preview and the note once from the default values.
            Preview();
        }

        private static TextBox Box(string v) { return new TextBox { Text = v, Font = Ui.F(12), Dock = DockStyle.Fill, RightToLeft = RightToLeft.No }; }

        private static void AddRow(TableLayoutPanel t, ref int row, string label, Control c)
        {
            t.Controls.Add(Ui.Lbl(label, 11, false, ContentAlignment.MiddleLeft), 0, row);
            t.Controls.Add(c, 1, row);
            row++;
        }

        /// <summary>
        /// Builds a fresh ask on every call, so each preview gets a new PlanId and the Token
        /// "pending"; tender index 1 maps to CARD and interval index 1 to week, anything else to
        /// CASH and month.
        /// </summary>
        private InsAsk Typed()
        {
            InsAsk a = new InsAsk { PlanId = Ids.New(), Token = "pending", Down = Parse(_down), DownTender = _tender.SelectedIndex == 1 ? "CARD" : "CASH", Count = (int)_n.Value, Every = _every.SelectedIndex == 1 ? "week" : "month", First = Fmt.Date(_first.Value.Date) };
            if (_fee != null) a.FeeFixed = Parse(_fee);
            // Any negative result from ParsePct is stored as -1.
            if (_pct != null) { long p = InsMath.ParsePct(_pct.Text); a.FeePct = p < 0 ? -1 : p; }
            // Deposits are spent greedily up to what remains: total 10000, down 2000 leaves 8000;
            // checked deposits of 5000 and 6000 give 5000, then 3000, and any later checked
            // deposit is skipped. A down part above the total leaves nothing to cover, so no
            // deposit is used.
            long left = _total - a.Down;
            foreach (KeyValuePair<CheckBox, DepositState> d in _deps)
            {
                if (!d.Key.Checked || left <= 0) continue;
                long use = Math.Min(d.Value.Left, left);
                a.Deposits.Add(new KeyValuePair<string, long>(d.Value.Id, use));
                left -= use;
            }
            return a;
        }

        private void Preview()
        {
            InsAsk a = Typed();
            string err = InsMath.Check(a, _total, Host.Clock.Today, InsDesk.Markup, InsDesk.Max);
            // On success the note shows the amount left on account, total minus down minus
            // deposits, floored at zero.
            _err.Text = err.Length > 0 ? L.T(err) : L.T("ins_left_on_account") + ": " + Fmt.MoneyCur(Money.FromMinor(Math.Max(0, _total - a.Down - a.DepositTotal)));
            _err.ForeColor = err.Length > 0 ? Ui.Red : Ui.GreenText;
            // BeginUpdate and EndUpdate keep the list from redrawing while it is cleared and
            // refilled.
            _preview.BeginUpdate(); _preview.Items.Clear();
            if (err.Length == 0 && a.Count > 0)
            {
                // Make is called with blank strings and zero for the other arguments, with the
                // current time offset and the country's minor digits.
                InsPlan plan = InsMath.Make(a, _total, "", "", "", "", 0, Host.Clock.NowOffset, "", "", Host.Country.MinorDigits);
                foreach (InsItem it in plan.Items)
                {
                    ListViewItem li = new ListViewItem(it.No.ToString(Fmt.Inv));
                    li.SubItems.Add(Fmt.Date(it.DueDate));
                    li.SubItems.Add(Fmt.Money(Money.FromMinor(it.Amount)));
                    _preview.Items.Add(li);
                }
                // The mark-up fee gets its own row after the payments, with an empty due column.
                if (plan.Fee > 0)
                {
                    ListViewItem li = new ListViewItem(L.T("ins_markup")); li.SubItems.Add(""); li.SubItems.Add(Fmt.Money(Money.FromMinor(plan.Fee)));
                    _preview.Items.Add(li);
                }
            }
            _preview.EndUpdate();
        }

        private void Confirm()
        {
            InsAsk a = Typed();
            // The ask is rebuilt and checked again from the current controls rather than taken
            // from the last preview.
            string err = InsMath.Check(a, _total, Host.Clock.Today, InsDesk.Markup, InsDesk.Max);
            if (err.Length > 0) { BigMsg.Info(this, L.T(err)); return; }
            // When Ui.Require returns false, the dialog stays open and Result stays null.
            if (a.Count > 0 && !Ui.Require(this, "ins_plan")) return;
            Result = new InsDesk.SaleAsk { Ask = a, Total = _total };
            DialogResult = DialogResult.OK;
        }
    }
}
