/*
 * Provides two credit screens: a borderless picker that turns a typed or chosen name plus a phone
 * into a Customer, and a list of customers with their balances. CustomerPickForm hands the name
 * and phone to CustomerAdd.Run and keeps the answer in Result. Pick and PickClient wrap it in a
 * modal call, and PickClient also reports through none whether the user chose no client.
 * CreditForm rebuilds its list from Store.CustomersWithBalances in Fill after actions that may
 * change balances or customers, and each row's Tag carries the Customer the side buttons act on.
 * The side buttons double as shortcuts through one KeyMap, consulted in ProcessCmdKey after F1 and
 * Esc.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BytesGlue.POS;

namespace ZalteRio
{
    public class CustomerPickForm : Form
    {
        private readonly ComboBox _name;
        private readonly TextBox _phone;
        /// <summary>
        /// Set by Accept or cleared by the no-client button, and read by Pick and PickClient only
        /// when the dialog returned OK.
        /// </summary>
        public Customer Result;
        /// <summary>
        /// True only after the no-client button. A cancel leaves it false, which is how PickClient
        /// tells cancel from no client when both return null.
        /// </summary>
        private bool _none;

        public static Customer Pick(IWin32Window owner)
        {
            // Returns null on cancel; this picker has no no-client button.
            using (var f = new CustomerPickForm(L.T("pick_customer"), false, null))
                return f.ShowDialog(owner) == DialogResult.OK ? f.Result : null;
        }

        // A sale's client (POS-39) may also be "no client" — none is NULL, not an error.
        public static Customer PickClient(IWin32Window owner, Customer current, out bool none)
        {
            // The current customer's name is pre-filled. The result is null both on cancel and on
            // no client, so callers must check none.
            using (var f = new CustomerPickForm(L.T("pick_client"), true, current))
            {
                var r = f.ShowDialog(owner);
                none = f._none;
                return r == DialogResult.OK ? f.Result : null;
            }
        }

        private CustomerPickForm(string title, bool allowNone, Customer current)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(520, 340);
            Padding = new Padding(16);

            var t = Ui.Table(1, 5);
            Ui.Rows(t, 54f, 40f, 58f, 58f, -100f);
            t.Controls.Add(Ui.Lbl(title, 17f, true, ContentAlignment.MiddleCenter), 0, 0);

            var hint = Ui.Lbl(L.T("new_customer") + " — " + L.T("existing_customer"),
                11f, false, ContentAlignment.MiddleCenter);
            hint.ForeColor = Ui.Gray;
            t.Controls.Add(hint, 0, 1);

            _name = new ComboBox();
            // DropDown style lets the user type a name that isn't in the list as well as pick one.
            _name.DropDownStyle = ComboBoxStyle.DropDown;   // type a new name, or pick one
            _name.Font = Ui.F(16);
            _name.Dock = DockStyle.Fill;
            _name.Margin = new Padding(0, 4, 0, 4);

            // Known customers, sorted by name.
            var all = new List<Customer>(Store.Customers);
            all.Sort(delegate(Customer a, Customer b)
                     { return String.Compare(a.Name, b.Name, StringComparison.CurrentCulture); });
            foreach (var c in all) _name.Items.Add(c.Name);
            if (current != null) _name.Text = current.Name;
            t.Controls.Add(_name, 0, 2);

            // Phone digits stay left-to-right.
            _phone = new TextBox();
            _phone.Font = Ui.F(14);
            _phone.Dock = DockStyle.Fill;
            // Set explicitly so a right-to-left layout does not reverse phone numbers.
            _phone.RightToLeft = RightToLeft.No;
            MainForm.SetCue(_phone, L.T("phone"));
            _phone.Margin = new Padding(0, 4, 0, 4);
            t.Controls.Add(_phone, 0, 3);

            // A sale's client (POS-39) may legitimately be nobody; a purchase's supplier may not.
            var btns = Ui.Table(3, 1);
            // The middle column gets zero width when no no-client button is created, so OK and
            // Cancel share the row.
            Ui.Cols(btns, -40f, allowNone ? -30 : 0, -30f);
            var ok = Ui.Btn(L.T("ok"), 15f, Ui.Green, Color.White, delegate { Accept(); });
            ok.Dock = DockStyle.Fill;
            var cancel = Ui.Btn(L.T("cancel"), 15f, Ui.Gray, Color.White,
                    delegate { DialogResult = DialogResult.Cancel; });
            cancel.Dock = DockStyle.Fill;
            btns.Controls.Add(ok, 0, 0);
            if (allowNone)
            {
                var none = Ui.Btn(L.T("no_client"), 12f, Ui.Orange, Color.White,
                    delegate { _none = true; Result = null; DialogResult = DialogResult.OK; });
                none.Dock = DockStyle.Fill;
                btns.Controls.Add(none, 1, 0);
            }
            btns.Controls.Add(cancel, 2, 0);
            t.Controls.Add(btns, 0, 4);

            Controls.Add(t);
            CancelButton = cancel;
            // Enter runs Accept and Esc cancels.
            AcceptButton = ok;
        }

        /// <summary>
        /// Stays open with DialogResult unset on an empty name, on a null result from
        /// CustomerAdd.Run, or on an exception, which is logged and shown. Only a returned customer
        /// closes the dialog with OK.
        /// </summary>
        private void Accept()
        {
            string name = _name.Text.Trim();
            if (name.Length == 0)
            {
                BigMsg.Info(this, L.T("name_needed"));
                return;
            }
            try
            {
                Result = CustomerAdd.Run(this, name, _phone.Text.Trim());
                if (Result == null) return;
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
            DialogResult = DialogResult.OK;
        }
    }

    public class CreditForm : Form
    {
        private ListView _lv;
        private Label _totalLabel;
        private Label _status;
        private EmptyView _empty;
        private readonly KeyMap _km = new KeyMap();

        public CreditForm()
        {
            Ui.Setup(this, true);
            Text = L.T("credit_customers");

            var t = Ui.Table(2, 3);   // rows: total bar, list · side buttons, status
            Ui.Cols(t, -100f, 250f);
            Ui.Rows(t, 64f, -100f, 40f);
            t.Padding = new Padding(8);

            _totalLabel = Ui.Lbl("", 20f, true, ContentAlignment.MiddleRight);
            _totalLabel.BackColor = Ui.Orange;
            _totalLabel.ForeColor = Ui.Fresh ? Ui.On(Ui.Orange) : Color.White;
            _totalLabel.Padding = new Padding(16, 0, 16, 0);
            t.Controls.Add(_totalLabel, 0, 0);
            t.SetColumnSpan(_totalLabel, 2);

            _lv = Ui.BigList(14f, 40);
            _lv.Columns.Add(L.T("customer"), 300);
            _lv.Columns.Add(L.T("phone"), 170, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("balance"), 150, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("last_activity"), 180, HorizontalAlignment.Center);
            _lv.DoubleClick += delegate { ShowStatement(); };
            // Shown when the list is empty.
            _empty = new EmptyView(_lv, "empty-credit", 180,
                                   L.T("vis_empty_credit"), L.T("vis_empty_credit_hint"));
            t.Controls.Add(_empty.Host, 0, 1);

            var side = Ui.Table(1, 6);
            Ui.Rows(side, 66f, 66f, 66f, 66f, 66f, -100f);
            side.Margin = new Padding(8, 0, 0, 0);
            // Bind ties a key to its button and returns the button so it can be placed directly.
            // ProcessCmdKey and the help dialog use the same map.
            side.Controls.Add(_km.Bind(Keys.Return,
                SideBtn(L.T("statement"), Ui.Blue, delegate { ShowStatement(); })), 0, 0);
            side.Controls.Add(_km.Bind(Keys.Control | Keys.M,
                SideBtn(L.T("record_payment"), Ui.Green, delegate { RecordPayment(); })), 0, 1);
            side.Controls.Add(_km.Bind(Keys.Control | Keys.P,
                SideBtn(L.T("print_all_owed"), Ui.Dark, delegate { PrintAll(); })), 0, 2);
            side.Controls.Add(_km.Bind(Keys.Control | Keys.N,
                SideBtn(L.T("new_customer"), Ui.Gray, delegate { AddCustomer(); })), 0, 3);
            Button closeBtn = SideBtn(L.T("close"), Ui.Red, delegate { Close(); });
            side.Controls.Add(closeBtn, 0, 4);
            // Esc is also caught in ProcessCmdKey, which closes the form directly.
            CancelButton = closeBtn;
            // Shortcut help for this screen.
            Button help = Shortcuts.HelpBtn(this, L.T("credit_customers"), _km);
            help.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            side.Controls.Add(help, 0, 5);
            // These entries add text to the shortcut help; Esc and F1 are acted on in
            // ProcessCmdKey.
            _km.Note(Keys.Up, "↑ ↓", L.T("sc_list_move"));
            _km.Note(Keys.Escape, "Esc", L.T("sc_close"));
            _km.Note(Keys.F1, "F1", L.T("sc_help"));
            t.Controls.Add(side, 1, 1);

            _status = Ui.Lbl("", 11f, true, ContentAlignment.MiddleLeft);
            _status.ForeColor = Ui.GreenText;
            t.Controls.Add(_status, 0, 2);
            t.SetColumnSpan(_status, 2);

            Controls.Add(t);
            // The list is filled once here, and every later refresh goes through Fill.
            Fill();
        }

        private Button SideBtn(string text, Color color, EventHandler click)
        {
            Button b = Ui.Btn(text, 12f, color, Color.White, click);
            b.Dock = DockStyle.Fill;
            return b;
        }

        private void Fill()
        {
            var rows = new List<Customer>(Store.CustomersWithBalances());
            // Comparing b to a sorts by descending balance, so those owing most are on top.
            rows.Sort(delegate(Customer a, Customer b) { return b.Balance.CompareTo(a.Balance); });

            decimal owed = 0m;
            // Batching the updates means the list redraws once rather than once per row.
            _lv.BeginUpdate();
            _lv.Items.Clear();
            foreach (Customer c in rows)
            {
                // Only positive balances count toward the total, so customers in credit don't
                // reduce it; for example, balances 30, 0 and -10 give 30.
                if (c.Balance > 0m) owed += c.Balance;
                var it = new ListViewItem(c.Name);
                it.SubItems.Add(c.Phone);
                it.SubItems.Add(Fmt.Money(c.Balance));
                // DateTime.MinValue marks a customer with no recorded activity and shows as a
                // dash.
                it.SubItems.Add(c.LastActivity == DateTime.MinValue ? "-" : Fmt.Date(c.LastActivity));
                // Owing is red, in credit is green, and a zero balance keeps the default color.
                if (c.Balance > 0m) it.ForeColor = Ui.Red;
                else if (c.Balance < 0m) it.ForeColor = Ui.GreenText;
                // Selected reads the Customer back from here.
                it.Tag = c;
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
            _empty.Show(_lv.Items.Count == 0);
            _totalLabel.Text = L.T("total_owed") + ":   " + Fmt.MoneyCur(owed);
        }

        private Customer Selected
        {
            // Uses the first selected row and gives null when nothing is selected; each action
            // checks for null before use.
            get { return _lv.SelectedItems.Count > 0 ? (Customer)_lv.SelectedItems[0].Tag : null; }
        }

        private void SetStatus(string text, bool error)
        {
            _status.Text = text;
            _status.ForeColor = error ? Ui.Red : Ui.GreenText;
        }

        private void ShowStatement()
        {
            Customer c = Selected;
            if (c == null) { SetStatus(L.T("pick_customer_first"), true); return; }
            using (var f = new StatementForm(c)) f.ShowDialog(this);
            // Refilled after the statement closes so the list shows current balances.
            Fill();
        }

        private void RecordPayment()
        {
            Customer c = Selected;
            if (c == null) { SetStatus(L.T("pick_customer_first"), true); return; }
            // The balance is read fresh from the store rather than from the row, which may be
            // older than the last change.
            decimal balance = Store.CustomerBalance(c.Id);
            // The pad offers fixed quick amounts and starts at the full balance when something is
            // owed, else at zero; for example, 35 owed starts at 35, and a balance of -5 starts at
            // 0.
            decimal? amount = NumPad.Ask(this,
                L.T("payment_amount", c.Name), L.T("balance") + ": " + Fmt.MoneyCur(balance),
                true, new[] { 10m, 20m, 50m, 100m, 200m },
                balance > 0 ? balance : 0m);
            // A dismissed pad or a zero or negative amount records nothing and skips the refresh.
            if (amount == null || amount.Value <= 0m) return;
            try
            {
                Store.AppendCredit("PAYMENT", c, amount.Value, 0, "");
                // The drawer opens only when drawer_on_sale is on, which is the default. A drawer
                // failure is swallowed so it never reaches the outer handler and shows an error
                // for a payment already recorded.
                if (Store.Settings.GetBool("drawer_on_sale", true))
                    try { Drawer.Open(); } catch { }
                SetStatus(L.T("payment_recorded", Fmt.MoneyCur(amount.Value), c.Name), false);
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            // Runs after a successful append and after a failed one alike.
            Fill();
        }

        private void PrintAll()
        {
            var owed = new List<Customer>();
            decimal total = 0m;
            // Only customers who owe are printed, largest first, with their total. When none owe,
            // an empty list and a zero total are still passed on.
            foreach (Customer c in Store.CustomersWithBalances())
                if (c.Balance > 0m) { owed.Add(c); total += c.Balance; }
            owed.Sort(delegate(Customer a, Customer b) { return b.Balance.CompareTo(a.Balance); });
            try
            {
                Receipt.PrintBalances(owed, total);
                // The status names the printer chosen by Printers.Resolve.
                SetStatus(L.T("sent_to", Printers.Resolve()), false);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, L.T("print_error", ex.Message), ex);
            }
        }

        private void AddCustomer()
        {
            // The list is rebuilt only when the picker returned a customer.
            if (CustomerPickForm.Pick(this) != null) Fill();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F1 and Esc are checked before the key map, then the mapped shortcuts; a key the map
            // doesn't handle goes on to normal processing.
            if (keyData == Keys.F1)
            { Shortcuts.Show(this, L.T("credit_customers"), _km.Help); return true; }
            else if (keyData == Keys.Escape) { Close(); return true; }
            else if (_km.Handle(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
