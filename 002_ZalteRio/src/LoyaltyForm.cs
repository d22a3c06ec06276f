/*
 * Builds a header label, two tabs (every member's balance, and a ranked top list with a period
 * picker) and a row of buttons, then fills both lists at the end of the constructor. FillMembers
 * lists every member and sums the positive balances into the header's total and active count.
 * FillTop turns the chosen period into a start date and asks the store for up to 50 customers.
 * History and Adjust both turn the selected row into a customer through Selected, and both refill
 * the two lists afterwards so they match what the store now holds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // One screen for the points programme: what is owed to the members, and the top customers over a chosen period.
    public class LoyaltyForm : Form
    {
        private readonly TabControl _tabs;
        private readonly ListView _members;
        private readonly ListView _top;
        private readonly Label _liab;
        private readonly ComboBox _period;

        public LoyaltyForm()
        {
            Ui.Setup(this, true);
            Text = L.T("pts_title");
            var root = Ui.Table(1, 3);
            Ui.Rows(root, 64, -100, 70);
            root.Padding = new Padding(8);

            _liab = Ui.Lbl("", 18, true, ContentAlignment.MiddleCenter);
            _liab.BackColor = Ui.Blue;
            _liab.ForeColor = Ui.Fresh ? Ui.On(Ui.Blue) : Color.White;
            root.Controls.Add(_liab, 0, 0);

            _tabs = new TabControl { Dock = DockStyle.Fill, Font = Ui.F(13, true), ItemSize = new Size(280, 46), SizeMode = TabSizeMode.Fixed, RightToLeftLayout = L.IsRtl };
            var pm = new TabPage(L.T("pts_rep_liab"));
            _members = Ui.BigList(13, 36);
            _members.Columns.Add(L.T("pts_rep_col_customer"), 260);
            _members.Columns.Add(L.T("pts_rep_col_phone"), 150, HorizontalAlignment.Center);
            _members.Columns.Add(L.T("pts_rep_col_balance"), 110, HorizontalAlignment.Center);
            _members.Columns.Add(L.T("pts_rep_col_value"), 120, HorizontalAlignment.Center);
            _members.Columns.Add(L.T("pts_rep_col_earned"), 100, HorizontalAlignment.Center);
            _members.Columns.Add(L.T("pts_rep_col_redeemed"), 100, HorizontalAlignment.Center);
            _members.Columns.Add(L.T("pts_rep_col_expired"), 100, HorizontalAlignment.Center);
            _members.Columns.Add(L.T("pts_rep_col_last"), 130, HorizontalAlignment.Center);
            // Double-clicking a row opens that customer's history, the same as the history button.
            _members.DoubleClick += (a, b) => History(_members);
            pm.Controls.Add(_members);
            _tabs.TabPages.Add(pm);

            var pt = new TabPage(L.T("pts_rep_top"));
            var tt = Ui.Table(1, 2);
            Ui.Rows(tt, 52, -100);
            _period = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.F(13) };
            _period.Items.AddRange(new object[] { L.T("this_month"), L.T("pts_last_30"), L.T("pts_last_90"), L.T("pts_this_year") });
            // The default is the second item, the last 30 days. It is set before the handler below
            // is attached, so it does not start a fill of its own; the constructor calls FillTop
            // explicitly at the end.
            _period.SelectedIndex = 1;
            _period.Width = 260;
            _period.Margin = new Padding(4, 8, 4, 4);
            _period.SelectedIndexChanged += (a, b) => FillTop();
            tt.Controls.Add(_period, 0, 0);
            _top = Ui.BigList(13, 36);
            _top.Columns.Add("#", 50, HorizontalAlignment.Center);
            _top.Columns.Add(L.T("pts_rep_col_customer"), 260);
            _top.Columns.Add(L.T("pts_rep_col_phone"), 150, HorizontalAlignment.Center);
            _top.Columns.Add(L.T("pts_rep_col_spent"), 130, HorizontalAlignment.Center);
            _top.Columns.Add(L.T("pts_rep_col_visits"), 90, HorizontalAlignment.Center);
            _top.Columns.Add(L.T("pts_rep_col_earned"), 100, HorizontalAlignment.Center);
            _top.Columns.Add(L.T("pts_rep_col_balance"), 110, HorizontalAlignment.Center);
            _top.Columns.Add(L.T("pts_rep_col_last"), 130, HorizontalAlignment.Center);
            _top.DoubleClick += (a, b) => History(_top);
            tt.Controls.Add(_top, 0, 1);
            pt.Controls.Add(tt);
            _tabs.TabPages.Add(pt);
            root.Controls.Add(_tabs, 0, 1);

            var buttons = Ui.Table(4, 1);
            Ui.Cols(buttons, 220, 220, -100, 200);
            // The history button follows the visible tab: tab 0 uses the members list and any
            // other tab uses the top list.
            var h = Ui.Btn(L.T("pts_history"), 13, Ui.Dark, Color.White, (a, b) => History(_tabs.SelectedIndex == 0 ? _members : _top));
            var ad = Ui.Btn(L.T("pts_adjust"), 13, Ui.Orange, Color.White, (a, b) => Adjust());
            var cl = Ui.Btn(L.T("close"), 14, Ui.Gray, Color.White, (a, b) => Close());
            foreach (var x in new[] { h, ad, cl }) { x.Dock = DockStyle.Fill; x.Margin = new Padding(4, 10, 4, 0); }
            buttons.Controls.Add(h, 0, 0);
            buttons.Controls.Add(ad, 1, 0);
            // Column 2 gets no control, so it stands between the first two buttons and the close
            // button.
            buttons.Controls.Add(cl, 3, 0);
            root.Controls.Add(buttons, 0, 2);
            Controls.Add(root);
            // Pressing Escape now triggers the close button.
            CancelButton = cl;
            FillMembers();
            FillTop();
        }

        /// <summary>
        /// An index outside the tab range is ignored, and the current tab stays.
        /// </summary>
        public void SelectTab(int i) { if (i >= 0 && i < _tabs.TabCount) _tabs.SelectedIndex = i; }

        private void FillMembers()
        {
            // The rules are read once and used both for each row's value and for the header total.
            LoyaltyRules r = Store.PointsRules();
            var all = Store.PointsMembers();
            long liab = 0;
            int active = 0;
            _members.BeginUpdate();
            _members.Items.Clear();
            foreach (Loyalty.Member m in all)
            {
                // Only positive balances count toward the total and the active count; members at
                // zero or below are still listed. Balances of 120, 0 and 30 give a total of 150
                // points and 2 active members.
                if (m.Balance > 0) { liab += m.Balance; active++; }
                var it = new ListViewItem(m.Name);
                it.SubItems.Add(m.Phone);
                it.SubItems.Add(Loyalty.Pts(m.Balance));
                it.SubItems.Add(Fmt.Money(Loyalty.ValueOf(r, m.Balance)));
                it.SubItems.Add(Loyalty.Pts(m.Earned));
                it.SubItems.Add(Loyalty.Pts(m.Redeemed));
                // An expired count of zero shows as "-".
                it.SubItems.Add(m.Expired > 0 ? Loyalty.Pts(m.Expired) : "-");
                // A last visit equal to DateTime.MinValue shows as "-".
                it.SubItems.Add(m.LastVisit > DateTime.MinValue ? Fmt.Date(m.LastVisit) : "-");
                // Selected reads the tag back as a string id.
                it.Tag = m.Id;
                _members.Items.Add(it);
            }
            _members.EndUpdate();
            _liab.Text = L.T("pts_rep_members", active) + "  ·  " + L.T("pts_rep_liab_total", Loyalty.Pts(liab), Fmt.MoneyCur(Loyalty.ValueOf(r, liab)));
        }

        // The top customers over the period the cashier picks, ranked by the store.
        private void FillTop()
        {
            DateTime today = Host.Clock.Today;
            DateTime from;
            // Index 0 starts on the first of the current month and index 2 starts 89 days back, so
            // today is the 90th day. Index 3 starts on 1 January of this year. Any other index,
            // including 1 and the -1 of no selection, starts 29 days back, a 30-day window that
            // includes today.
            int k = _period.SelectedIndex;
            if (k == 0) from = new DateTime(today.Year, today.Month, 1);
            else if (k == 2) from = today.AddDays(-89);
            else if (k == 3) from = new DateTime(today.Year, 1, 1);
            else from = today.AddDays(-29);
            System.Collections.Generic.List<Loyalty.Member> rows;
            // If the store call fails, the error is logged and the list is shown empty instead of
            // the exception escaping the handler.
            try { rows = Store.TopCustomers(from, today, 50); }
            catch (Exception ex) { Store.Log(ex); rows = new System.Collections.Generic.List<Loyalty.Member>(); }
            _top.BeginUpdate();
            _top.Items.Clear();
            int n = 0;
            foreach (Loyalty.Member m in rows)
            {
                // The rank counts from 1 in the order the store returned the rows.
                var it = new ListViewItem((++n).ToString(Fmt.Inv));
                it.SubItems.Add(m.Name);
                it.SubItems.Add(m.Phone);
                it.SubItems.Add(Fmt.Money(m.Spent));
                it.SubItems.Add(m.Receipts.ToString(Fmt.Inv));
                it.SubItems.Add(Loyalty.Pts(m.Earned));
                it.SubItems.Add(Loyalty.Pts(m.Balance));
                it.SubItems.Add(m.LastVisit > DateTime.MinValue ? Fmt.Date(m.LastVisit) : "-");
                it.Tag = m.Id;
                _top.Items.Add(it);
            }
            _top.EndUpdate();
        }

        private Customer Selected(ListView lv)
        {
            // Returns null when nothing is selected, or when the id is blank and no customer is
            // found.
            if (lv.SelectedItems.Count == 0) return null;
            string id = lv.SelectedItems[0].Tag as string;
            Customer c = Store.FindCustomer(id);
            // If the store has no customer with this id, a minimal customer is built from the row.
            // Its name comes from column 1 on the top list, because column 0 there holds the rank,
            // and from column 0 on the members list.
            if (c == null && !Fmt.IsBlank(id)) { c = new Customer { Id = id, Name = lv.SelectedItems[0].SubItems[lv == _top ? 1 : 0].Text }; }
            return c;
        }

        private void History(ListView lv)
        {
            Customer c = Selected(lv);
            if (c == null) { BigMsg.Info(this, L.T("pick_client_first")); return; }
            PointsHistoryForm.Open(this, c);
            FillMembers();
            FillTop();
        }

        private void Adjust()
        {
            Customer c = Selected(_tabs.SelectedIndex == 0 ? _members : _top);
            if (c == null) { BigMsg.Info(this, L.T("pick_client_first")); return; }
            // The admin check runs only after a customer is selected, so nobody is prompted when
            // there is nothing to adjust.
            if (!Ui.RequireAdmin(this)) return;
            long d; string why;
            // If the dialog is cancelled, the method returns before anything is written or
            // refilled.
            if (!PointsAdjustForm.Ask(this, c, out d, out why)) return;
            try
            {
                Store.AdjustPoints(c, d, why);
                // The balance in the status is read from the store again after the adjustment, not
                // worked out from d.
                SetStatusText(L.T("pts_adjust_done", c.Name, Loyalty.Pts(Store.PointsBalance(c.Id))));
            }
            catch (CloudException cex) { BigMsg.Cloud(this, cex); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            // Both lists are refilled whether the adjustment succeeded or failed.
            FillMembers();
            FillTop();
        }

        /// <summary>
        /// The status is appended to the base title, so each call replaces the previous status.
        /// </summary>
        private void SetStatusText(string s) { Text = L.T("pts_title") + " — " + s; }
    }
}
