/*
 * Windows Forms dialogs for the purchasing side of a shop. They pick or create a supplier by name,
 * list one supplier's deliveries, record expenses inside a date window, offer a button list that
 * also takes typed text, and keep and print a supplier's running payable account. Every screen
 * reads its data from Store and rebuilds its whole list in a Fill pass after each change instead
 * of editing single rows. Expenses and supplier payments can also be booked as a cash-out from the
 * running shift, but only when the shifts feature is on and the user confirms. The modal pickers
 * expose a static method that shows the form, reads a private result field before disposal, and
 * returns it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // ---------------------------------------------------------------------
    // Supplier picking — create-or-reuse by exact name.
    // ---------------------------------------------------------------------
    public class SupplierPickForm : Form
    {
        /// <summary>
        /// DropDown style lets the user type a name that is not in the list. The items are only a
        /// sorted list of names, not Supplier objects, so Accept resolves the typed text back to a
        /// supplier through Store.
        /// </summary>
        private readonly ComboBox _name;
        private readonly TextBox _phone;
        /// <summary>
        /// Set only by Accept, after Store.GetOrCreateSupplier succeeds. The no-supplier button
        /// sets it to null.
        /// </summary>
        private Supplier _result;
        private bool _none;  // the user chose to go on without a supplier

        /// <summary>
        /// Returns a supplier only when the dialog closes with OK. There are three outcomes: a
        /// supplier with none false; null with none true, from the no-supplier button; and null
        /// with none false, from Cancel or Escape. Callers must check none to tell skipping apart
        /// from cancelling.
        /// </summary>
        public static Supplier Pick(IWin32Window owner, out bool none)
        {
            using (var f = new SupplierPickForm())
            {
                var dr = f.ShowDialog(owner);
                // Both fields are read inside the using block, before the form is disposed.
                none = f._none;
                return dr == DialogResult.OK ? f._result : null;
            }
        }

        private SupplierPickForm()
        {
            Ui.Setup(this);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(520, 340);
            Padding = new Padding(16);

            var root = Ui.Table(1, 5);
            Ui.Rows(root, 54, 40, 58, 58, -100);
            root.Controls.Add(Ui.Lbl(L.T("pick_supplier"), 17, true, ContentAlignment.MiddleCenter), 0, 0);
            var hint = Ui.Lbl(L.T("new_supplier") + " — " + L.T("existing_customer"), 11, false, ContentAlignment.MiddleCenter);
            hint.ForeColor = Ui.Gray;
            root.Controls.Add(hint, 0, 1);

            _name = new ComboBox();
            _name.DropDownStyle = ComboBoxStyle.DropDown;
            _name.Font = Ui.F(16);
            _name.Dock = DockStyle.Fill;
            _name.Margin = new Padding(0, 4, 0, 4);
            // The supplier list is copied into a new List, so the culture-aware sort reorders only
            // this copy and not Store.Suppliers.
            var _sorted = new List<Supplier>(Store.Suppliers);
            _sorted.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            foreach (Supplier s in _sorted) _name.Items.Add(s.Name);
            root.Controls.Add(_name, 0, 2);

            _phone = new TextBox();
            _phone.Font = Ui.F(14);
            _phone.Dock = DockStyle.Fill;
            // The phone box stays left-to-right so digits keep their order even when the rest of
            // the form is laid out right-to-left.
            _phone.RightToLeft = RightToLeft.No;
            MainForm.SetCue(_phone, L.T("phone"));
            _phone.Margin = new Padding(0, 4, 0, 4);
            root.Controls.Add(_phone, 0, 3);

            // An empty name asks for one; going on without a supplier is a button.
            var row = Ui.Table(3, 1);
            Ui.Cols(row, -40, -30, -30);
            var ok = Ui.Btn(L.T("ok"), 15, Ui.Green, Color.White, (s, e) => Accept());
            ok.Dock = DockStyle.Fill;
            var none = Ui.Btn(L.T("no_supplier"), 12, Ui.Orange, Color.White, (s, e) => {
                // This button reports OK with a null result, which makes Pick return null while
                // the out flag says the user chose to go on without a supplier.
                _none = true; _result = null; DialogResult = DialogResult.OK;
            });
            none.Dock = DockStyle.Fill;
            var cancel = Ui.Btn(L.T("cancel"), 15, Ui.Gray, Color.White, (s, e) => DialogResult = DialogResult.Cancel);
            cancel.Dock = DockStyle.Fill;
            row.Controls.Add(ok, 0, 0);
            row.Controls.Add(none, 1, 0);
            row.Controls.Add(cancel, 2, 0);
            root.Controls.Add(row, 0, 4);
            Controls.Add(root);
            // Escape triggers the cancel button and Enter triggers ok, so both keys follow the
            // same paths as the clicks.
            CancelButton = cancel;
            AcceptButton = ok;
        }

        void Accept()
        {
            // An empty name, after trimming, shows a message and leaves the dialog open. If Store
            // throws, the error is logged and shown and the dialog also stays open, so the user
            // can correct the entry and retry. DialogResult becomes OK only after _result holds a
            // supplier.
            string n = _name.Text.Trim();
            if (n.Length == 0) { BigMsg.Info(this, L.T("name_required")); return; }
            try { _result = Store.GetOrCreateSupplier(n, _phone.Text.Trim()); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
            DialogResult = DialogResult.OK;
        }
    }

    // ---------------------------------------------------------------------
    // All deliveries from one supplier, every one the shop ever received.
    // ---------------------------------------------------------------------
    public class DeliveriesForm : Form
    {
        /// <summary>
        /// Built once from a snapshot of Store; the window has no refresh, so receivings added
        /// while it is open do not appear.
        /// </summary>
        public DeliveriesForm(Supplier s)
        {
            Ui.Setup(this, true);
            Text = L.T("deliveries") + " - " + s.Name;

            var root = Ui.Table(1, 3);
            Ui.Rows(root, 64, -100, 70);
            root.Padding = new Padding(8);

            // Reverse flips the order Store returns, so the entry Store lists last is shown at the
            // top.
            var list = Store.ReceivingFor(s.Id);
            list.Reverse();
            // The header total adds every receiving's Total, including rows whose cost is shown as
            // "-". For example, totals of 300 and 0 give a header of 300.
            decimal sum = 0;
            foreach (Receiving r in list) sum += r.Total;

            // Phone is added only when it is non-empty. Phone must not be null, because Length is
            // read on it directly.
            var head = Ui.Lbl(s.Name + (s.Phone.Length > 0 ? "   " + s.Phone : "")
                + "     " + L.T("deliveries_total") + ": " + Fmt.MoneyCur(sum),
                16, true, ContentAlignment.MiddleLeft);
            head.BackColor = Ui.Orange;
            head.ForeColor = Ui.Fresh ? Ui.On(Ui.Orange) : Color.White;
            head.Padding = new Padding(16, 0, 16, 0);
            root.Controls.Add(head, 0, 0);

            var lv = Ui.BigList(13, 34);
            lv.Columns.Add(L.T("rv_date"), 170);
            lv.Columns.Add(L.T("rv_product"), 280);
            lv.Columns.Add(L.T("rv_qty"), 90, HorizontalAlignment.Center);
            lv.Columns.Add(L.T("rv_cost"), 110, HorizontalAlignment.Center);
            lv.Columns.Add(L.T("rv_total"), 120, HorizontalAlignment.Center);
            lv.Columns.Add(L.T("expiry_short"), 120, HorizontalAlignment.Center);
            lv.Columns.Add(L.T("rv_by"), 120);
            lv.BeginUpdate();
            foreach (Receiving r in list)
            {
                var it = new ListViewItem(r.Time.ToString("yyyy-MM-dd HH:mm", Fmt.Inv));
                it.SubItems.Add(r.ProductName);
                it.SubItems.Add(Fmt.Qty(r.Qty));
                // A unit cost of zero or less is treated as unknown, so both the cost and the row
                // total show "-".
                it.SubItems.Add(r.UnitCost > 0 ? Fmt.Money(r.UnitCost) : "-");
                it.SubItems.Add(r.UnitCost > 0 ? Fmt.Money(r.Total) : "-");
                // DateTime.MinValue marks a receiving with no expiry date.
                it.SubItems.Add(r.Expiry > DateTime.MinValue ? Fmt.Date(r.Expiry) : "-");
                it.SubItems.Add(r.Cashier);
                lv.Items.Add(it);
            }
            lv.EndUpdate();
            root.Controls.Add(lv, 0, 1);

            var bottom = new FlowLayoutPanel();
            bottom.Dock = DockStyle.Fill;
            var close = Ui.Btn(L.T("close"), 13, Ui.Gray, Color.White, (s2, e2) => Close());
            close.Size = new Size(180, 52);
            bottom.Controls.Add(close);
            root.Controls.Add(bottom, 0, 2);
            Controls.Add(root);
        }

        /// <summary>
        /// This form has no CancelButton, so Escape is caught here to close it.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    // ---------------------------------------------------------------------
    // Expenses: rent, salary, utilities — money that leaves the till.
    // ---------------------------------------------------------------------
    public class ExpensesForm : Form
    {
        private readonly ListView _lv;
        private readonly Label _total;
        /// <summary>
        /// An inclusive day window, compared by date only. It starts at the first day of the
        /// current month and ends today.
        /// </summary>
        private DateTime _from, _to;

        public ExpensesForm()
        {
            Ui.Setup(this, true);
            Text = L.T("expenses");
            _from = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _to = DateTime.Today;

            var root = Ui.Table(2, 3);
            Ui.Cols(root, -100, 240);
            Ui.Rows(root, 64, -100, 70);
            root.Padding = new Padding(8);

            _total = Ui.Lbl("", 18, true, ContentAlignment.MiddleRight);
            _total.BackColor = Ui.Dark;
            _total.ForeColor = Color.White;
            _total.Padding = new Padding(16, 0, 16, 0);
            root.Controls.Add(_total, 0, 0);
            root.SetColumnSpan(_total, 2);

            _lv = Ui.BigList(13, 36);
            _lv.Columns.Add(L.T("st_date"), 170);
            _lv.Columns.Add(L.T("category"), 180);
            _lv.Columns.Add(L.T("amount"), 130, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("note"), 320);
            _lv.Columns.Add(L.T("rv_by"), 120);
            root.Controls.Add(_lv, 0, 1);

            var side = Ui.Table(1, 6);
            Ui.Rows(side, 66, 66, 66, 66, 66, -100);
            side.Margin = new Padding(8, 0, 0, 0);
            side.Controls.Add(Btn(L.T("add_expense"), Ui.Green, (s, e) => AddExpense()), 0, 0);
            // Each period button resets the window and calls Fill, so the list and the header
            // total always match the active window.
            side.Controls.Add(Btn(L.T("this_month"), Ui.Blue, (s, e) => { _from = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); _to = DateTime.Today; Fill(); }), 0, 1);
            // Last month runs from the first day of the previous month to the day before the
            // current month's first day. AddMonths handles differing month lengths and the January
            // to December change of year.
            side.Controls.Add(Btn(L.T("last_month"), Ui.Blue, (s, e) => { var last = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1); _from = last; _to = last.AddMonths(1).AddDays(-1); Fill(); }), 0, 2);
            side.Controls.Add(Btn(L.T("today"), Ui.Gray, (s, e) => { _from = DateTime.Today; _to = DateTime.Today; Fill(); }), 0, 3);
            side.Controls.Add(Btn(L.T("close"), Ui.Red, (s, e) => Close()), 0, 4);
            root.Controls.Add(side, 1, 1);

            var note = Ui.Lbl(L.T("expenses_note"), 10, false, ContentAlignment.MiddleLeft);
            note.ForeColor = Ui.Gray; note.AutoEllipsis = true;
            root.Controls.Add(note, 0, 2);
            root.SetColumnSpan(note, 2);

            Controls.Add(root);
            // Fill runs once here so the window opens already showing the current month.
            Fill();
        }

        Button Btn(string text, Color c, EventHandler click)
        {
            var b = Ui.Btn(text, 12, c, Color.White, click);
            b.Dock = DockStyle.Fill;
            return b;
        }

        /// <summary>
        /// Reloads every expense from Store on each call and keeps only those whose date falls
        /// inside the window. The sum covers only the listed rows, and the list order is reversed
        /// from Store's.
        /// </summary>
        void Fill()
        {
            decimal sum = 0;
            _lv.BeginUpdate();
            _lv.Items.Clear();
            var list = Store.LoadExpenses();
            list.Reverse();
            foreach (Expense ex in list)
            {
                // Comparing .Date ignores the time of day. With _to set to today, an expense
                // entered later today still counts.
                if (ex.Time.Date < _from.Date || ex.Time.Date > _to.Date) continue;
                sum += ex.Amount;
                var it = new ListViewItem(ex.Time.ToString("yyyy-MM-dd HH:mm", Fmt.Inv));
                it.SubItems.Add(ex.Category);
                it.SubItems.Add(Fmt.Money(ex.Amount));
                it.SubItems.Add(ex.Note);
                it.SubItems.Add(ex.Cashier);
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
            // The header names the window's two dates and gives the sum of the rows shown.
            _total.Text = L.T("expenses_total", Fmt.Date(_from), Fmt.Date(_to)) + ":   " + Fmt.MoneyCur(sum);
        }

        // Common expense categories; the owner can still type any other.
        public static readonly string[] Categories = { "إيجار", "مرتبات", "كهرباء", "مياه", "إنترنت / تليفون", "صيانة", "نقل / توصيل", "أخرى" };

        /// <summary>
        /// Asks in turn for a category, an amount and a note. A cancelled prompt (null) or an
        /// amount of zero or less stops before anything is saved. An empty note is allowed.
        /// </summary>
        void AddExpense()
        {
            string cat = ListPick.Ask(this, L.T("expense_category"), Categories);
            if (cat == null) return;
            decimal? amt = NumPad.Ask(this, L.T("amount"), cat, true,
                new decimal[] { 50, 100, 200, 500, 1000 }, 0);
            if (amt == null || amt.Value <= 0) return;
            string note = TextPrompt.Ask(this, L.T("note"), "");
            if (note == null) return;
            try
            {
                // The expense is saved first. If the later cash-out fails, the expense stays
                // recorded and the error is shown.
                Store.AppendExpense(cat, amt.Value, note);
                // The drawer is where the money left, so the drawer is where
                // the cashier should see it. Only offered while a shift runs.
                if (Store.Feature("feat_shifts") && Shifts.Current() != null
                    && BigMsg.Confirm(this, L.T("expense_from_drawer")))
                    Shifts.CashOut(amt.Value, cat + (note.Length > 0 ? " - " + note : ""));
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            // Fill runs after both success and failure, so the list shows whatever Store now
            // holds.
            Fill();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    // ---------------------------------------------------------------------
    // A big-button option list with a button to type an option of one's own.
    // ---------------------------------------------------------------------
    public class ListPick : Form
    {
        /// <summary>
        /// Stays null unless an option button or a non-blank typed entry sets it. Cancel, Escape or
        /// closing the window returns null.
        /// </summary>
        private string _result;

        public static string Ask(IWin32Window owner, string title, string[] options)
        {
            using (var f = new ListPick(title, options))
            {
                f.ShowDialog(owner);
                return f._result;
            }
        }

        private ListPick(string title, string[] options)
        {
            Ui.Setup(this);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            Padding = new Padding(16);

            var root = Ui.Table(1, 3);
            Ui.Rows(root, 50, -100, 56);
            root.Controls.Add(Ui.Lbl(title, 16, true, ContentAlignment.MiddleCenter), 0, 0);

            var flow = new FlowLayoutPanel();
            flow.Dock = DockStyle.Fill;
            flow.AutoScroll = true;
            flow.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            foreach (string opt in options)
            {
                // Each button's handler captures its own option string, so a click returns the
                // text of that button.
                string pick = opt;
                var b = Ui.Btn(opt, 12, Ui.LightGray, Ui.Text, (s, e) => { _result = pick; Close(); });
                b.Size = new Size(150, 60);
                flow.Controls.Add(b);
            }
            // An option that is not in the list can be typed.
            var own = Ui.Btn(L.T("custom") + "…", 12, Ui.Blue, Color.White, (s, e) => {
                string typed = TextPrompt.Ask(this, title, "");
                // A blank or cancelled typed entry leaves the dialog open. Typed text is trimmed
                // before it is returned.
                if (!Fmt.IsBlank(typed)) { _result = typed.Trim(); Close(); }
            });
            own.Size = new Size(150, 60);
            flow.Controls.Add(own);
            root.Controls.Add(flow, 0, 1);

            var cancel = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White, (s, e) => Close());
            cancel.Dock = DockStyle.Fill;
            root.Controls.Add(cancel, 0, 2);
            Controls.Add(root);
            // The height assumes about three buttons per row. The options plus the custom button
            // are rounded up to whole rows by the +2 before the integer division. With eight
            // options, (8+1+2)/3 gives 3 rows, and 170+3×68 gives 374. The height is capped at
            // 560, and AutoScroll handles longer lists.
            ClientSize = new Size(520, Math.Min(560, 170 + (options.Length + 1 + 2) / 3 * 68));
            CancelButton = cancel;
        }
    }

    // ---------------------------------------------------------------------
    // Each supplier's own account, printable like a customer statement.
    // ---------------------------------------------------------------------
    public class SupplierAccountForm : Form
    {
        private readonly Supplier _s;
        private readonly ListView _lv;
        private readonly Label _head;

        public SupplierAccountForm(Supplier s)
        {
            // Kept for the whole form's life. Fill, Add and Print all filter and label entries by
            // this supplier.
            _s = s;
            Ui.Setup(this, true);
            Text = L.T("supplier_account") + " - " + s.Name;

            var root = Ui.Table(2, 2);
            Ui.Cols(root, -100, 240);
            Ui.Rows(root, 64, -100);
            root.Padding = new Padding(8);

            _head = Ui.Lbl("", 17, true, ContentAlignment.MiddleLeft);
            _head.BackColor = Ui.Orange;
            _head.ForeColor = Ui.Fresh ? Ui.On(Ui.Orange) : Color.White;
            _head.Padding = new Padding(16, 0, 16, 0);
            root.Controls.Add(_head, 0, 0);
            root.SetColumnSpan(_head, 2);

            _lv = Ui.BigList(13, 36);
            _lv.Columns.Add(L.T("st_date"), 170);
            _lv.Columns.Add(L.T("st_desc"), 260);
            _lv.Columns.Add(L.T("invoice"), 120, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("payment"), 120, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("st_balance"), 140, HorizontalAlignment.Center);
            root.Controls.Add(_lv, 0, 1);

            var side = Ui.Table(1, 5);
            Ui.Rows(side, 66, 66, 66, 66, -100);
            side.Margin = new Padding(8, 0, 0, 0);
            side.Controls.Add(B(L.T("supplier_invoice"), Ui.Orange,
                (s2, e2) => Add("INVOICE")), 0, 0);
            side.Controls.Add(B(L.T("supplier_payment"), Ui.Green,
                (s2, e2) => Add("PAYMENT")), 0, 1);
            side.Controls.Add(B(L.T("print_statement"), Ui.Blue, (s2, e2) => Print()), 0, 2);
            side.Controls.Add(B(L.T("close"), Ui.Gray, (s2, e2) => Close()), 0, 3);
            root.Controls.Add(side, 1, 1);
            Controls.Add(root);
            Fill();
        }

        Button B(string text, Color c, EventHandler click)
        {
            var b = Ui.Btn(text, 12, c, Color.White, click);
            b.Dock = DockStyle.Fill;
            return b;
        }

        /// <summary>
        /// Scans every payable entry and keeps this supplier's entries in the order Store returns
        /// them. The running balances in Fill and Print depend on that order.
        /// </summary>
        List<PayableEntry> Mine()
        {
            var list = new List<PayableEntry>();
            foreach (PayableEntry e in Store.LoadPayables())
                if (e.SupplierId == _s.Id) list.Add(e);
            return list;
        }

        /// <summary>
        /// Rebuilds the statement. The balance column is the running sum of each entry's Signed
        /// value, so if Signed gives +1000 and then −400, the rows show 1000 and 600. The header
        /// shows the final running sum as the amount owed.
        /// </summary>
        void Fill()
        {
            decimal bal = 0;
            _lv.BeginUpdate();
            _lv.Items.Clear();
            foreach (PayableEntry e in Mine())
            {
                bal += e.Signed;
                var it = new ListViewItem(e.Time.ToString("yyyy-MM-dd HH:mm", Fmt.Inv));
                it.SubItems.Add((e.Type == "CREDIT" ? L.T("fxl_supplier_credit")
                    : e.Type == "PAYMENT" ? L.T("payment") : L.T("invoice"))
                    + (e.Note.Length > 0 ? " - " + e.Note : ""));
                // The invoice column is filled only for INVOICE entries, and the payment column
                // only for entries whose Reduces flag is set. Reducing entries are drawn in green.
                it.SubItems.Add(e.Type == "INVOICE" ? Fmt.Money(e.Amount) : "");
                it.SubItems.Add(e.Reduces ? Fmt.Money(e.Amount) : "");
                it.SubItems.Add(Fmt.Money(bal));
                if (e.Reduces) it.ForeColor = Ui.GreenText;
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
            _head.Text = _s.Name + "     " + L.T("owed_to_supplier") + ": " + Fmt.MoneyCur(bal);
        }

        /// <summary>
        /// The type string goes straight to Store.AppendPayable. A cancelled prompt or an amount of
        /// zero or less saves nothing. For an invoice the second prompt asks for the invoice
        /// number, which is stored as the note.
        /// </summary>
        void Add(string type)
        {
            bool inv = type == "INVOICE";
            decimal? amt = NumPad.Ask(this, inv ? L.T("supplier_invoice") : L.T("supplier_payment"),
                _s.Name, true, new decimal[] { 100, 200, 500, 1000, 2000 }, 0);
            if (amt == null || amt.Value <= 0) return;
            string note = TextPrompt.Ask(this, inv ? L.T("invoice_no") : L.T("note"), "");
            if (note == null) return;
            try
            {
                Store.AppendPayable(type, _s, amt.Value, note);
                // A payment may be taken out of the drawer while a shift runs.
                if (!inv && Store.Feature("feat_shifts") && Shifts.Current() != null
                    && BigMsg.Confirm(this, L.T("expense_from_drawer")))
                    Shifts.CashOut(amt.Value, L.T("supplier_payment") + " " + _s.Name);
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            // Fill runs even after an error, so the statement reflects what Store actually saved.
            Fill();
        }

        /// <summary>
        /// Uses the same entries, order and running balance as Fill. Dates are shown without the
        /// time, and reducing amounts get a "- " prefix. The document total is the final balance,
        /// followed by a signature area.
        /// </summary>
        void Print()
        {
            var doc = new Receipt.DocModel();
            doc.Title = L.T("supplier_account");
            doc.Subtitle = _s.Name + (Fmt.IsBlank(_s.Phone) ? "" : "  -  " + _s.Phone);
            doc.HeaderLeft = L.T("st_date") + " / " + L.T("st_desc");
            doc.HeaderRight = L.T("invoice") + " / " + L.T("payment");
            decimal bal = 0;
            foreach (PayableEntry e in Mine())
            {
                bal += e.Signed;
                var row = new Receipt.DocRow();
                row.Left = e.Time.ToString("yyyy-MM-dd", Fmt.Inv) + "  "
                    + (e.Type == "CREDIT" ? L.T("fxl_supplier_credit")
                    : e.Type == "PAYMENT" ? L.T("payment") : L.T("invoice"))
                    + (e.Note.Length > 0 ? " " + e.Note : "");
                row.Right = (e.Reduces ? "- " : "") + Fmt.Money(e.Amount);
                doc.Rows.Add(row);
            }
            doc.TotalLabel = L.T("owed_to_supplier");
            doc.TotalValue = Fmt.MoneyCur(bal);
            doc.Signature = true;
            // A print failure is logged and shown with a localized message. The account data is
            // not affected.
            try { Receipt.PrintDoc("Supplier " + _s.Name, doc); }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, L.T("print_error", ex.Message), ex);
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    // Small shared dialog helpers.
    internal static class PayUi
    {
        /// <summary>
        /// A bold, centred label in the given colour, for headline amounts.
        /// </summary>
        public static Label Big(string text, float pt, Color color)
        {
            var l = Ui.Lbl(text, pt, true, ContentAlignment.MiddleCenter);
            l.ForeColor = color;
            return l;
        }

        public static Label Wrap(string text, float pt, bool bold = false)
        {
            var l = Ui.WrapLbl(text, pt, bold, ContentAlignment.MiddleCenter);
            l.Dock = DockStyle.Fill;
            return l;
        }

        /// <summary>
        /// Fills its cell with a small margin, so buttons in a shared row keep a gap between them.
        /// </summary>
        public static Button Btn(string text, Color back, EventHandler click)
        {
            var b = Ui.Btn(text, 14, back, Color.White, click);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(4);
            return b;
        }

        // Sizes the dialog and centres it on its parent.
        public static void Setup(Form f, string title, int w, int h)
        {
            // A fixed dialog border with no minimize or maximize box keeps the client size set
            // here. The dialog opens centred on its parent.
            Ui.Setup(f);
            f.Text = title;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MinimizeBox = false;
            f.MaximizeBox = false;
            f.BackColor = Ui.Panel;
            f.ClientSize = new Size(w, h);
            f.Padding = new Padding(14);
            f.StartPosition = FormStartPosition.CenterParent;
        }

        public static string Msg(string key)
        {
            // A blank key gives an empty string instead of a lookup in L.T.
            return Fmt.IsBlank(key) ? "" : L.T(key);
        }
    }
}
