/*
 * Runs the instalments desk window: four tabs (instalments due soon, every customer on a plan,
 * open deposits, period report) and a column of action buttons. Fill reloads customer states from
 * InsDesk, overlays names and phones from Store.Customers, rebuilds the three lists and then
 * re-renders the report. Every action that records money or changes a plan calls Fill afterwards,
 * even when it failed, so the lists show what is actually stored. Selected works out the customer
 * from whichever tab is active, and the print and export buttons share TabSections to choose what
 * the current tab produces.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using POS.Core.Db;
using POS.Core.Money;
using ZalteRio.Properties;

namespace ZalteRio
{
    /// <summary>
    /// The instalments desk — due soon, every sale on plan, the deposits table, and the
    /// period report.
    /// </summary>
    public sealed class InstalmentsForm : Form
    {
        /// <summary>
        /// Row tags differ by list: _due and _plans store the customer id string, while _deps
        /// stores the whole DepositState so refund and forfeit can read its Id and Left.
        /// </summary>
        readonly ListView _due, _plans, _deps;
        readonly TextBox _report;
        readonly DateTimePicker _from, _to;
        readonly Label _status;
        readonly TabControl _tabs = new TabControl();
        /// <summary>
        /// Snapshot from the last Fill, reused by the report and by printing the due list without
        /// reloading.
        /// </summary>
        List<InsCustomerState> _all = new List<InsCustomerState>();
        /// <summary>
        /// Holds every deposit state, closed ones included; the deposits list shows only the open
        /// ones, while the liability figures are computed over this whole list.
        /// </summary>
        List<DepositState> _states = new List<DepositState>();

        /// <summary>
        /// Entry point. When the desk is off, nothing opens: cloud mode and secondary tills get an
        /// explanatory message, and any other till gets the licence lock screen for the instalments
        /// feature.
        /// </summary>
        public static void Open(IWin32Window owner)
        {
            if (!InsDesk.On)
            {
                if (Store.CloudMode || TillLink.IsSecondary)
                    BigMsg.Info(owner, Store.CloudMode ? L.T("ins_cloud_web") : L.T("ins_secondary"));
                else
                    License.ShowLocked(owner, "feat_instal");
                return;
            }
            // While the deposits-and-VAT choice awaits confirmation, an admin answers it once.
            if (InsDesk.Dvt.NeedsConfirm && Session.Current != null && Session.Current.IsAdmin)
            {
                // Only an admin session gets this prompt. The answer becomes key/value settings
                // that are written and saved, and the choice and the user's name are logged.
                bool advanced = PayAsk.Choose(owner, L.T("dvt_prompt_title"), L.T("dvt_prompt_text"),
                                              L.T("dvt_prompt_yes"), L.T("dvt_prompt_no"));
                foreach (KeyValuePair<string, string> pair in InsDesk.Dvt.Answer(advanced, Host.Clock.Today))
                    Store.Settings.Set(pair.Key, pair.Value);
                // A failed save is only logged, so the desk still opens with the answer applied in
                // memory.
                try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
                Store.Log("deposits and VAT: the one-time question answered " + (advanced
                    ? "yes (the country's defaults)" : "no (the old way kept)") + " by " + Session.Name);
                BigMsg.Info(owner, L.T("dvt_prompt_done"));
            }
            // The form is modal and is disposed as soon as it closes.
            using (InstalmentsForm f = new InstalmentsForm()) f.ShowDialog(owner);
        }

        InstalmentsForm()
        {
            Ui.Setup(this, true);
            Text = L.T("ins_btn");
            TableLayoutPanel root = Ui.Table(2, 2);
            Ui.Cols(root, new float[] { -100f, 240f });
            Ui.Rows(root, new float[] { -100f, 36f });
            root.Padding = new Padding(8);

            _tabs.Dock = DockStyle.Fill;
            _tabs.Font = Ui.F(11f, false);
            _due = InsUi.List(L.T("ins_customer"), L.T("ins_phone"), L.T("ins_receipt"), L.T("ins_due"), L.T("ins_left"), L.T("ins_state"));
            _plans = InsUi.List(L.T("ins_customer"), L.T("ins_phone"), L.T("ins_plans_left"), L.T("ins_overdue"), L.T("ins_next_due"), L.T("ins_balance"));
            _deps = InsUi.List(L.T("ins_date"), L.T("ins_customer"), L.T("ins_held_order"), L.T("ins_dep_amount"), L.T("ins_dep_held"));
            TabPage t1 = new TabPage(L.T("ins_tab_due")); t1.Controls.Add(_due);
            TabPage t2 = new TabPage(L.T("ins_tab_plans")); t2.Controls.Add(_plans);
            TabPage t3 = new TabPage(L.T("ins_tab_deposits")); t3.Controls.Add(_deps);
            TabPage t4 = new TabPage(L.T("ins_tab_report"));
            TableLayoutPanel rp = Ui.Table(5, 2);
            Ui.Rows(rp, new float[] { 44f, -100f });
            Ui.Cols(rp, new float[] { 70f, 160f, 70f, 160f, -100f });
            rp.Dock = DockStyle.Fill;
            // The report period defaults to the first day of the current month through today.
            _from = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = new DateTime(Host.Clock.Today.Year, Host.Clock.Today.Month, 1) };
            _to = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = Host.Clock.Today };
            rp.Controls.Add(Ui.Lbl(L.T("ins_period_from"), 10f, false, ContentAlignment.MiddleLeft), 0, 0); rp.Controls.Add(_from, 1, 0);
            rp.Controls.Add(Ui.Lbl(L.T("ins_period_to"), 10f, false, ContentAlignment.MiddleLeft), 2, 0); rp.Controls.Add(_to, 3, 0);
            Button run = Ui.Btn(L.T("ins_show"), 10f, Ui.Blue, Color.White, delegate { FillReport(); });
            run.Size = new Size(120, 34);
            rp.Controls.Add(run, 4, 0);
            _report = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill, Font = new Font("Consolas", 11f)
            };
            // The report text sits under the period bar and spans all five columns.
            rp.Controls.Add(_report, 0, 1); rp.SetColumnSpan(_report, 5);
            t4.Controls.Add(rp);
            _tabs.TabPages.AddRange(new[] { t1, t2, t3, t4 });
            root.Controls.Add(_tabs, 0, 0);

            FlowLayoutPanel side = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            side.Controls.Add(Side(L.T("ins_collect"), Ui.Green, delegate { Collect(); }));
            side.Controls.Add(Side(L.T("ins_statement"), Ui.Blue, delegate { Statement(); }));
            side.Controls.Add(Side(L.T("ins_dep_take"), Ui.Orange, delegate { TakeDeposit(); }));
            side.Controls.Add(Side(L.T("ins_dep_refund"), Ui.Dark, delegate { RefundDeposit(); }));
            side.Controls.Add(Side(L.T("dvt_forfeit"), Ui.Dark, delegate { KeepDeposit(); }));
            side.Controls.Add(Side(L.T("ins_reschedule"), Ui.Dark, delegate { Reschedule(); }));
            side.Controls.Add(Side(L.T("ins_pay_back"), Ui.Dark, delegate { PayBack(); }));
            side.Controls.Add(Side(L.T("ins_print"), Ui.Gray, delegate { PrintTab(); }));
            side.Controls.Add(Side(L.T("ins_excel"), Ui.Gray, delegate { SaveTab(true); }));
            side.Controls.Add(Side(L.T("ins_csv"), Ui.Gray, delegate { SaveTab(false); }));
            Button close = Side(L.T("close"), Ui.Red, delegate { Close(); });
            // Making Close the CancelButton lets Escape shut the desk.
            side.Controls.Add(close); CancelButton = close;
            root.Controls.Add(side, 1, 0);

            _status = Ui.Lbl("", 11f, true, ContentAlignment.MiddleLeft);
            _status.ForeColor = Ui.GreenText;
            root.Controls.Add(_status, 0, 1); root.SetColumnSpan(_status, 2);
            Controls.Add(root);
            // Filling at the end of construction means all tabs hold data before the dialog is
            // shown.
            Fill();
        }

        /// <summary>
        /// Gives every side button the same 220×50 size so the column lines up.
        /// </summary>
        static Button Side(string text, Color c, EventHandler click)
        {
            Button b = Ui.Btn(text, 11f, c, Color.White, click);
            b.Size = new Size(220, 50); b.Margin = new Padding(4);
            return b;
        }

        /// <summary>
        /// Status line: red when something needs attention, green for success.
        /// </summary>
        void Say(string text, bool bad)
        {
            _status.Text = text; _status.ForeColor = bad ? Ui.Red : Ui.GreenText;
        }

        void Fill()
        {
            // Refreshes everything from the stored books, in the order the later steps depend on.
            _all = InsDesk.All();
            Dictionary<string, Customer> named = new Dictionary<string, Customer>();
            // Builds an id lookup; if two customers share an id, the later one wins.
            foreach (Customer c in Store.Customers) named[c.Id] = c;
            foreach (InsCustomerState s in _all)
            {
                Customer c;
                if (named.TryGetValue(s.Customer, out c))
                {
                    s.Name = c.Name;
                    // A blank stored phone does not overwrite a phone the state already carries.
                    if (!Fmt.IsBlank(c.Phone)) s.Phone = c.Phone;
                }
            }
            Func<string, string> word = InsDesk.Words;
            _due.BeginUpdate(); _due.Items.Clear();
            // The due list takes today and 7 as its window argument. The receipt column joins
            // receipt and instalment number, so receipt R12, instalment 3 shows as "R12 · 3".
            foreach (InsDueRow row in InsBook.DueList(_all, Host.Clock.Today, 7))
            {
                ListViewItem it = new ListViewItem(row.Name);
                it.SubItems.Add(row.Phone); it.SubItems.Add(row.Receipt + " · " + row.Item.Item.No.ToString(Fmt.Inv));
                it.SubItems.Add(Fmt.Date(row.Item.Item.DueDate)); it.SubItems.Add(Fmt.Money(Money.FromMinor(row.Left)));
                it.SubItems.Add(InsText.State(row.Item, word));
                // Overdue instalments are drawn in red.
                if (row.Item.State == "overdue") it.ForeColor = Ui.Red;
                it.Tag = row.Customer; _due.Items.Add(it);
            }
            _due.EndUpdate();

            _plans.BeginUpdate(); _plans.Items.Clear();
            foreach (InsCustomerState c in _all)
            {
                InsItemState nxt = c.Next;
                ListViewItem it = new ListViewItem(c.Name);
                it.SubItems.Add(c.Phone); it.SubItems.Add(Fmt.Money(Money.FromMinor(c.PlansLeft)));
                it.SubItems.Add(Fmt.Money(Money.FromMinor(c.Overdue)));
                // Shows "-" when the customer has no next instalment; otherwise its due date
                // followed by the amount still left on it.
                it.SubItems.Add(nxt == null ? "-" : Fmt.Date(nxt.Item.DueDate) + "  " + Fmt.Money(Money.FromMinor(nxt.Left)));
                it.SubItems.Add(Fmt.Money(Money.FromMinor(c.Balance)));
                // Any overdue amount above zero turns the whole customer row red.
                if (c.Overdue > 0) it.ForeColor = Ui.Red;
                it.Tag = c.Customer; _plans.Items.Add(it);
            }
            _plans.EndUpdate();

            // Deposit states are rebuilt from the event history on every Fill, so a refund or
            // forfeit drops a closed deposit from the list.
            _states = Deposits.States(InsDesk.DepositEvents());
            _deps.BeginUpdate(); _deps.Items.Clear();
            foreach (DepositState d in _states)
            {
                if (!d.Open) continue;
                ListViewItem it = new ListViewItem(Fmt.Date(d.Moment.DateTime));
                it.SubItems.Add(d.Name); it.SubItems.Add(d.Held); it.SubItems.Add(Fmt.Money(Money.FromMinor(d.Taken)));
                it.SubItems.Add(Fmt.Money(Money.FromMinor(d.Left))); it.Tag = d;
                _deps.Items.Add(it);
            }
            _deps.EndUpdate();
            // The report is rendered last so it uses the fresh _all and _states.
            FillReport();
        }

        List<TaxSection> ReportSections()
        {
            // The period is taken from the pickers with times stripped. The report also receives
            // the deposit liability and a count of deposits still open.
            InsReport r = InsBook.Report(_all, Store.LoadCredit(), InsDesk.Plans(), _from.Value.Date, _to.Value.Date, Host.Clock.Today);
            int open = 0;
            foreach (DepositState d in _states) if (d.Open) open++;
            return InsText.ReportSections(r, Deposits.Liability(_states), open, InsDesk.Words, delegate(DateTime d) { return InsDesk.D(d); });
        }

        void FillReport()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Bold rows get a blank line before them. A non-empty right column is appended after
            // three spaces on the same line.
            foreach (Receipt.DocRow row in InsDesk.Doc(L.T("ins_report"), ReportSections()).Rows)
            {
                if (row.Bold) sb.Append("\r\n");
                sb.Append(row.Left);
                if (row.Right.Length > 0) sb.Append("   " + row.Right);
                sb.Append("\r\n");
            }
            _report.Text = sb.ToString();
        }

        /// <summary>The one customer the row or the tab points at; opens the picker when asked to.</summary>
        Customer Selected(bool pick)
        {
            // Tab 0 reads the due list, tab 1 the plans list, tab 2 the deposit row's customer,
            // and tab 3 has no selection. For example, on the report tab with pick true the picker
            // always opens; with pick false the result is null.
            ListView active = _tabs.SelectedIndex == 0 ? _due : _tabs.SelectedIndex == 1 ? _plans : null;
            string id = active != null && active.SelectedItems.Count > 0 ? active.SelectedItems[0].Tag as string : null;
            if (_tabs.SelectedIndex == 2 && _deps.SelectedItems.Count > 0)
                id = ((DepositState)_deps.SelectedItems[0].Tag).Customer;
            Customer c = id == null ? null : Store.FindCustomer(id);
            if (c == null && pick) c = CustomerPickForm.Pick(this);
            return c;
        }

        void Collect()
        {
            // The suggested amount is what is left on the next instalment; with none, it is the
            // balance floored at zero, so a balance of -500 suggests 0.
            Customer c = Selected(true); if (c == null) return;
            InsCustomerState s = InsDesk.StateOf(c.Id);
            long? amount = InsUi.AskAmount(this,
                L.T("ins_collect_title", c.Name), L.T("ins_balance") + ": " + Fmt.MoneyCur(Money.FromMinor(s.Balance)),
                s.Next != null ? s.Next.Left : Math.Max(0L, s.Balance));
            if (amount == null) return;
            string tender = InsUi.AskTender(this, L.T("ins_paid_by")); if (tender == null) return;
            try
            {
                // Pay returns the customer's state after the payment, which the slip prints.
                InsCustomerState now = InsDesk.Pay(c, amount.Value, tender, "");
                // The drawer opens only for cash and only while drawer_on_sale is on, defaulting
                // to on. A drawer failure is ignored so the payment is not reported as failed.
                if (tender == "CASH" && Store.Settings.GetBool("drawer_on_sale", true))
                    try { Drawer.Open(); } catch { /* best effort */ }
                InsDesk.Print(this, InsText.PaymentSlip(c.Name, amount.Value, tender, Host.Clock.NowOffset, now,
                    InsDesk.Words, delegate(DateTime d) { return InsDesk.D(d); }));
                Say(L.T("ins_paid_msg", Fmt.MoneyCur(Money.FromMinor(amount.Value)), c.Name), false);
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            // Refreshing even after an error shows whatever was actually recorded.
            Fill();
        }

        List<TaxSection> StatementOf(Customer c)
        {
            // Recomputes the state straight from the customer's ledger and gathers all their
            // deposits, closed ones included, for the statement.
            List<CreditEntry> ledger = Store.CreditFor(c.Id);
            InsCustomerState state = InsBook.Of(c.Id, ledger, InsDesk.Plans(), Host.Clock.Today);
            List<DepositState> held = new List<DepositState>();
            foreach (DepositState d in Deposits.States(InsDesk.DepositEvents()))
                if (d.Customer == c.Id) held.Add(d);
            return InsText.Statement(c.Name, c.Phone, ledger, state, held, InsDesk.Words,
                delegate(DateTime d) { return InsDesk.D(d); }, delegate(CreditEntry e) { return Ledgers.Describe(e); });
        }

        void Statement()
        {
            Customer c = Selected(true); if (c == null) return;
            try
            {
                Receipt.PrintDoc(L.T("ins_statement") + " " + c.Name, InsDesk.Doc(L.T("ins_statement") + " — " + c.Name, StatementOf(c)));
                // Success reports the printer the document was sent to.
                Say(L.T("sent_to", Printers.Resolve()), false);
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
        }

        void TakeDeposit()
        {
            // Uses a selected row when there is one, otherwise opens the picker. The amount prompt
            // starts at 0.
            Customer c = Selected(false) ?? CustomerPickForm.Pick(this); if (c == null) return;
            long? amount = InsUi.AskAmount(this, L.T("ins_dep_take"), c.Name, 0);
            if (amount == null) return;
            string tender = InsUi.AskTender(this, L.T("ins_paid_by")); if (tender == null) return;
            try
            {
                // Short-circuiting means the choice dialog appears only when charging is enabled
                // and the user holds ins_edit; charge is true only when that dialog returns false.
                bool charge = InsDesk.Dvt.Charges && Perms.Can("ins_edit") &&
                              !PayAsk.Choose(this, L.T("ins_dep_take"), L.T("dvt_sec_help"),
                                             L.T("dvt_mode_adv"), L.T("dvt_sec_label"));
                InsDeposit dep = InsDesk.TakeDeposit(c, amount.Value, tender, "", "", charge);
                if (tender == "CASH" && Store.Settings.GetBool("drawer_on_sale", true))
                    try { Drawer.Open(); } catch { /* best effort */ }
                // The slip is printed from the deposit record that TakeDeposit returns.
                InsDesk.Print(this, InsDesk.Document(dep));
                Say(L.T("ins_dep_msg", Fmt.MoneyCur(Money.FromMinor(amount.Value)), c.Name), false);
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            Fill();
        }

        void RefundDeposit()
        {
            // Refunds work only from a selected deposits row. Otherwise the desk switches to that
            // tab and asks for a row.
            if (_tabs.SelectedIndex != 2 || _deps.SelectedItems.Count == 0)
            { _tabs.SelectedIndex = 2; Say(L.T("ins_pick_row"), true); return; }
            DepositState d = (DepositState)_deps.SelectedItems[0].Tag;
            if (!Ui.Require(this, "ins_refund")) return;
            // Needs ins_refund. The suggested amount is the deposit's remaining balance, and the
            // user must confirm before anything is recorded.
            long? amount = InsUi.AskAmount(this, L.T("ins_dep_refund"), d.Name, d.Left);
            if (amount == null) return;
            string tender = InsUi.AskTender(this, L.T("ins_paid_by")); if (tender == null) return;
            if (!BigMsg.Confirm(this, L.T("ins_dep_refund_q", Fmt.MoneyCur(Money.FromMinor(amount.Value)), d.Name))) return;
            try
            {
                InsDeposit dep = InsDesk.RefundDeposit(d.Id, amount.Value, tender, "");
                // Cash refunds open the drawer without checking drawer_on_sale.
                if (tender == "CASH")
                    try { Drawer.Open(); } catch { /* best effort */ }
                InsDesk.Print(this, InsDesk.Document(dep));
                Say(L.T("ins_back_msg", Fmt.MoneyCur(Money.FromMinor(amount.Value)), d.Name), false);
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            Fill();
        }

        /// <summary>
        /// Forfeits a deposit selected on the deposits tab, under the same tab, row and ins_refund
        /// rules as a refund.
        /// </summary>
        void KeepDeposit()
        {
            if (_tabs.SelectedIndex != 2 || _deps.SelectedItems.Count == 0)
            { _tabs.SelectedIndex = 2; Say(L.T("ins_pick_row"), true); return; }
            DepositState d = (DepositState)_deps.SelectedItems[0].Tag;
            if (!Ui.Require(this, "ins_refund")) return;
            if (!BigMsg.Confirm(this, L.T("dvt_forfeit_help") + "\n\n" + L.T("fx2_forfeit_q", Fmt.MoneyCur(Money.FromMinor(d.Left)), d.Name))) return;
            try
            {
                // The whole remaining balance is kept; there is no amount prompt. The message
                // shows the amount on the returned record.
                InsDeposit dep = InsDesk.ForfeitDeposit(d.Id, d.Left, "");
                InsDesk.Print(this, InsDesk.Document(dep));
                Say(L.T("fx2_forfeit_msg", Fmt.MoneyCur(Money.FromMinor(dep.Amount)), d.Name), false);
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            Fill();
        }

        /// <summary>
        /// Pays money back to a customer whose balance is negative, meaning the store owes them.
        /// </summary>
        void PayBack()
        {
            Customer c = Selected(true); if (c == null) return;
            InsCustomerState s = InsDesk.StateOf(c.Id);
            // A zero or positive balance has nothing to return, so it stops before the permission
            // check.
            if (s.Balance >= 0) { BigMsg.Info(this, L.T("ins_err_too_much")); return; }
            if (!Ui.Require(this, "ins_refund")) return;
            // The suggested amount is the credit as a positive number: a balance of -1200 suggests
            // 1200. No slip is printed for a pay-back.
            long? amount = InsUi.AskAmount(this, L.T("ins_pay_back"), c.Name, -s.Balance);
            if (amount == null) return;
            string tender = InsUi.AskTender(this, L.T("ins_paid_by")); if (tender == null) return;
            try
            {
                InsDesk.PayBack(c, amount.Value, tender);
                if (tender == "CASH")
                    try { Drawer.Open(); } catch { /* best effort */ }
                Say(L.T("ins_back_msg", Fmt.MoneyCur(Money.FromMinor(amount.Value)), c.Name), false);
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            Fill();
        }

        void Reschedule()
        {
            Customer c = Selected(true); if (c == null) return;
            InsCustomerState s = InsDesk.StateOf(c.Id);
            InsPlanState target = null;
            // Takes the first plan in the state's order that is not void and still has money left;
            // later plans are left as they are.
            foreach (InsPlanState p in s.Plans) if (!p.Plan.IsVoid && p.Left > 0) { target = p; break; }
            if (target == null) { BigMsg.Info(this, L.T("ins_err_nothing_left")); return; }
            if (!Ui.Require(this, "ins_edit")) return;
            // The count of instalments comes from the number pad, with presets 2, 3, 6 and 12 and
            // 3 as the default.
            decimal? n = NumPad.Ask(this, L.T("ins_reschedule") + " — " + c.Name,
                L.T("ins_plans_left") + ": " + Fmt.MoneyCur(Money.FromMinor(target.Left)) + "  ·  " + L.T("ins_count"),
                false, new[] { 2m, 3m, 6m, 12m }, 3m);
            // Cancelling or entering less than 1 stops. The cast truncates, so 2.7 becomes 2
            // monthly instalments.
            if (n == null || n.Value < 1m) return;
            string message;
            // The new schedule is monthly and starts on InsMath's default first date after today.
            InsPlan plan = InsDesk.Reschedule(target.Plan, (int)n.Value, "month",
                Fmt.Date(InsMath.DefaultFirst(Host.Clock.Today, "month")), out message);
            // A null plan means the reschedule was refused; the message comes back as a text key
            // and is translated for display.
            if (plan == null) { BigMsg.Info(this, L.T(message)); return; }
            InsDesk.Print(this, InsText.PlanSlip(plan, InsDesk.Words, delegate(DateTime d) { return InsDesk.D(d); }));
            Say(L.T("ins_saved"), false);
            Fill();
        }

        /// <summary>
        /// Tab 3 gives the period report and tab 2 the deposit liability over all deposit states.
        /// Tab 1 gives the selected customer's statement, and falls through to the due list when no
        /// row is chosen, which is also what tab 0 gives.
        /// </summary>
        List<TaxSection> TabSections(out string title)
        {
            if (_tabs.SelectedIndex == 3) { title = L.T("ins_report"); return ReportSections(); }
            if (_tabs.SelectedIndex == 2)
            {
                title = L.T("ins_dep_liability");
                return new List<TaxSection> { InsText.DepositSection(_states, InsDesk.Words, delegate(DateTime d) { return InsDesk.D(d); }) };
            }
            if (_tabs.SelectedIndex == 1)
            {
                Customer c = Selected(false);
                if (c != null) { title = L.T("ins_statement") + " — " + c.Name; return StatementOf(c); }
            }
            title = L.T("ins_due_list");
            return new List<TaxSection> { InsText.DueSection(InsBook.DueList(_all, Host.Clock.Today, 7), InsDesk.Words,
                delegate(DateTime d) { return InsDesk.D(d); }) };
        }

        void PrintTab()
        {
            string title;
            List<TaxSection> sections = TabSections(out title);
            try
            {
                // Print failures are logged and shown with the error text; the form stays open.
                Receipt.PrintDoc(title, InsDesk.Doc(title, sections));
                Say(L.T("sent_to", Printers.Resolve()), false);
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
        }

        void SaveTab(bool excel)
        {
            string title;
            List<TaxSection> sections = TabSections(out title);
            // The file name is "instalments-" plus today's date, and the flag chooses Excel or
            // CSV.
            InsDesk.Save(this, title, "instalments-" + Fmt.Date(Host.Clock.Today), sections, excel);
        }
    }
}
