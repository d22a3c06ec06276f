/*
 * A modal credit-book window over CreditBookDesk: Open checks that the desk is available, may
 * rebuild the reminder queue, then shows the dialog. Fill reloads the settings, the book and the
 * customer rows, sets the six summary tiles and repaints all three tabs. Any action that changes
 * data (payment, customer edit, queue outcome, build, settings) calls Fill again. Search and the
 * two filter combos only repaint the owes grid from the cached rows. Actions find their target
 * through the Tag of the selected list item: a customer key in the owes grid, an entry id in the
 * queue.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using BytesGlue.POS.Core;

namespace ZalteRio
{
    // The daily debt desk: what customers owe, the follow-up queue of
    // reminders, and a report over a date range.
    public sealed class CreditBookForm : Form
    {
        /// <summary>
        /// These indices follow the order in which the pages are added to _tabs; ShowTab,
        /// SelectedCustomer, SelectedEntry and TabSections all compare SelectedIndex against them.
        /// </summary>
        public const int TabOwes = 0, TabQueue = 1, TabReport = 2;

        private readonly ListView _owes;
        private readonly ListView _queue;
        private readonly TextBox _search, _report;
        private readonly ComboBox _filter, _bucket;
        private readonly DateTimePicker _from, _to;
        private readonly NumericUpDown _within;
        private readonly Label _status, _queueNote;
        /// <summary>
        /// Settings snapshot taken by Fill; FillOwes does nothing while it is still null.
        /// </summary>
        private RemSettings _s;

        public static void Open(IWin32Window owner)
        {
            // When the desk is off, a cloud store or a secondary till gets an information message,
            // and any other setup gets the locked-feature screen for "feat_remind"; either way the
            // dialog is not shown.
            if (!CreditBookDesk.On)
            {
                // A cloud store or a secondary till cannot open the book.
                if (Store.CloudMode || TillLink.IsSecondary) { BigMsg.Info(owner, Store.CloudMode ? L.T("rem_dk_cloud") : L.T("rem_dk_secondary")); return; }
                License.ShowLocked(owner, "feat_remind");
                return;
            }
            // With Auto on, the queue is built before the window opens; a failure is only logged,
            // so the desk still opens on the last saved book.
            try { if (CreditBookDesk.Setup.Auto) CreditBookDesk.Build(false); } catch (Exception ex) { Store.Log(ex); }
            using (var f = new CreditBookForm()) f.ShowDialog(owner);
        }

        private readonly TabControl _tabs = new TabControl();
        /// <summary>
        /// Tile 0 is the amount owed (orange), tile 1 the overdue amount (red), and tiles 2 to 5
        /// the four age buckets (blue); Fill writes their text.
        /// </summary>
        private readonly Label[] _tiles = new Label[6];
        /// <summary>
        /// Both are replaced on every Fill; each row carries the account (A), its reminder profile
        /// (P) and its credit Limit.
        /// </summary>
        private RemDeskBook _book = new RemDeskBook();
        private List<RemText.Row> _rows = new List<RemText.Row>();

        public CreditBookForm()
        {
            Ui.Setup(this, true);
            Text = L.T("rem_dk_book");
            var form = Ui.Table(2, 4);
            Ui.Cols(form, -100f, 226f);
            // Four rows: the tile bar, the filters, the tab area that takes the remaining height,
            // and a 34-pixel status line.
            Ui.Rows(form, JobUi.Tall ? 74f : 62f, JobUi.Tall ? 60f : JobUi.Row + 6f, -100f, 34f);
            form.Padding = new Padding(8);

            // The live day: the six numbers this slice exists for, always on
            // screen. Red carries money that is OVER its due date.
            var bar = Ui.Table(6, 1);
            // The six percentages add up to 100: two wider tiles for owed and overdue, then four
            // equal age tiles.
            Ui.Cols(bar, -18f, -18f, -16f, -16f, -16f, -16f);
            Ui.Rows(bar, -100f);
            for (var i = 0; i < 6; i++)
            {
                var t = Ui.Lbl("", JobUi.Tall ? 9f : 10f, true, ContentAlignment.MiddleCenter);
                t.BackColor = i == 0 ? Ui.Orange : i == 1 ? Ui.Red : Ui.Blue;
                t.ForeColor = Color.White;
                t.Margin = new Padding(2);
                _tiles[i] = t;
                bar.Controls.Add(t, i, 0);
            }
            form.Controls.Add(bar, 0, 0);
            form.SetColumnSpan(bar, 2);

            // Filters.
            var filters = Ui.Table(3, 1);
            Ui.Cols(filters, -46f, -30f, -24f);
            Ui.Rows(filters, -100f);
            _search = JobUi.Box(""); MainForm.SetCue(_search, L.T("rem_dk_search"));
            _search.TextChanged += (a, b) => FillOwes();
            _filter = JobUi.Combo();
            // The position of each label must match the Filters array at the end of the class,
            // because Visible maps the selected index through it.
            var names = new[] { "rem_dk_f_all", "rem_dk_f_overdue", "rem_dk_f_promised", "rem_dk_f_over_limit", "rem_dk_f_opted_out" };
            foreach (var n in names) _filter.Items.Add(L.T(n));
            _filter.SelectedIndex = 0;
            _filter.SelectedIndexChanged += (a, b) => FillOwes();
            _bucket = JobUi.Combo();
            _bucket.Items.Add(L.T("rem_dk_all_ages"));
            // "All ages" takes index 0, so the age keys start at 1; Visible subtracts one, so
            // "all" becomes -1 and the first age bucket becomes 0.
            foreach (var k in RemKeys.AgeKeys) _bucket.Items.Add(L.T(k));
            _bucket.SelectedIndex = 0;
            _bucket.SelectedIndexChanged += (a, b) => FillOwes();
            filters.Controls.Add(_search, 0, 0);
            filters.Controls.Add(_filter, 1, 0);
            filters.Controls.Add(_bucket, 2, 0);
            form.Controls.Add(filters, 0, 1);
            form.SetColumnSpan(filters, 2);

            _tabs.Dock = DockStyle.Fill; _tabs.Font = Ui.F(11f);
            _owes = JobUi.List(new[] { L.T("rem_col_name"), L.T("rem_col_phone"), L.T("rem_col_owed"), L.T("rem_col_overdue"), L.T("rem_col_oldest"), L.T("rem_col_days"), L.T("rem_col_last_pay"), L.T("rem_col_last_rem"), L.T("rem_col_promise"), L.T("rem_col_limit") });
            _owes.DoubleClick += (a, b) => OpenCustomer();
            var t1 = new TabPage(L.T("rem_dk_tab_owes")); t1.Controls.Add(_owes);

            var t2 = new TabPage(L.T("rem_dk_queue"));
            var q = Ui.Table(1, 2);
            Ui.Rows(q, JobUi.Tall ? 64f : 48f, -100f);
            _queueNote = Ui.Lbl("", JobUi.Tall ? 8.5f : 9.5f, false, ContentAlignment.MiddleLeft);
            _queueNote.ForeColor = Ui.Gray;
            q.Controls.Add(_queueNote, 0, 0);
            _queue = JobUi.List(new[] { L.T("rem_col_name"), L.T("rem_col_phone"), L.T("rem_col_amount"), L.T("rem_st_due"), L.T("rem_dk_tone"), L.T("rem_dk_outcome") });
            // Double-clicking a queue row sends its WhatsApp reminder, while double-clicking the
            // owes grid opens the customer.
            _queue.DoubleClick += (a, b) => SendWhatsApp();
            q.Controls.Add(_queue, 0, 1);
            t2.Controls.Add(q);

            // Report: an actual RANGE, never "this month".
            var t3 = new TabPage(L.T("rem_dk_report"));
            var report = Ui.Table(7, 2);
            Ui.Rows(report, JobUi.Tall ? 56f : JobUi.Row, -100f);
            Ui.Cols(report, -9f, -17f, -9f, -17f, -16f, -12f, -20f);
            report.Dock = DockStyle.Fill;
            // The range starts on the first of the current month and runs to today; for a today in
            // mid-month, that is the 1st through today, and both ends stay editable.
            _from = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", RightToLeft = RightToLeft.No, RightToLeftLayout = false, Value = new DateTime(Host.Clock.Today.Year, Host.Clock.Today.Month, 1), Dock = DockStyle.Fill };
            _to = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", RightToLeft = RightToLeft.No, RightToLeftLayout = false, Value = Host.Clock.Today, Dock = DockStyle.Fill };
            // The "within days" value is held to 1–90, defaults to 7, and is passed to the report
            // as a whole number.
            _within = new NumericUpDown { Minimum = 1, Maximum = 90, Value = 7, Dock = DockStyle.Fill, Font = Ui.F(11f) };
            report.Controls.Add(JobUi.Lbl(L.T("rem_dk_from")), 0, 0); report.Controls.Add(_from, 1, 0);
            report.Controls.Add(JobUi.Lbl(L.T("rem_dk_to")), 2, 0); report.Controls.Add(_to, 3, 0);
            report.Controls.Add(JobUi.Lbl(L.T("rem_dk_within_days")), 4, 0); report.Controls.Add(_within, 5, 0);
            report.Controls.Add(JobUi.Btn(L.T("ins_show"), Ui.Blue, (a, b) => FillReport()), 6, 0);
            // A fixed-width font keeps the left and right text of each report line in line.
            _report = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Consolas", 11f), BackColor = Color.White };
            report.Controls.Add(_report, 0, 1); report.SetColumnSpan(_report, 7);
            t3.Controls.Add(report);

            _tabs.TabPages.Add(t1); _tabs.TabPages.Add(t2); _tabs.TabPages.Add(t3);
            form.Controls.Add(_tabs, 0, 2);

            var side = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            side.Controls.Add(JobUi.Side(L.T("rem_dk_customer"), Ui.Blue, (a, b) => OpenCustomer()));
            side.Controls.Add(JobUi.Side(L.T("rem_dk_take_payment"), Ui.Green, (a, b) => TakePayment()));
            side.Controls.Add(JobUi.Side(L.T("rem_dk_statement_print"), Ui.Dark, (a, b) => PrintStatement()));
            side.Controls.Add(JobUi.Side(L.T("rem_dk_send_wa"), Ui.Green, (a, b) => SendWhatsApp()));
            side.Controls.Add(JobUi.Side(L.T("rem_dk_mark_sent"), Ui.Dark, (a, b) => Answer("sent")));
            side.Controls.Add(JobUi.Side(L.T("rem_dk_snooze"), Ui.Dark, (a, b) => Answer("snooze")));
            side.Controls.Add(JobUi.Side(L.T("rem_dk_promised_on"), Ui.Dark, (a, b) => Answer("promise")));
            side.Controls.Add(JobUi.Side(L.T("rem_dk_skip"), Ui.Gray, (a, b) => Answer("skip")));
            // The build and settings buttons appear only for an admin or when no users exist;
            // BuildNow also checks RequireAdmin itself.
            if (Session.IsAdmin || Store.Users.Count == 0)
                side.Controls.Add(JobUi.Side(L.T("rem_dk_build"), Ui.Orange, (a, b) => BuildNow()));
            side.Controls.Add(JobUi.Side(L.T("rem_dk_print"), Ui.Gray, (a, b) => PrintTab()));
            side.Controls.Add(JobUi.Side(L.T("job_excel"), Ui.Gray, (a, b) => SaveTab(true)));
            side.Controls.Add(JobUi.Side(L.T("job_csv"), Ui.Gray, (a, b) => SaveTab(false)));
            if (Session.IsAdmin || Store.Users.Count == 0)
                side.Controls.Add(JobUi.Side(L.T("rem_dk_settings"), Ui.Gray, (a, b) => { CreditBookSettingsForm.Open(this); Fill(); }));
            var close = JobUi.Side(L.T("close"), Ui.Red, (a, b) => Close());
            // Escape closes the form through CancelButton, and ProcessCmdKey handles it too.
            side.Controls.Add(close); CancelButton = close;
            form.Controls.Add(side, 1, 2);

            _status = Ui.Lbl("", 11f, true, ContentAlignment.MiddleLeft);
            _status.ForeColor = Ui.GreenText;
            form.Controls.Add(_status, 0, 3);
            form.SetColumnSpan(_status, 2);
            Controls.Add(form);
            // Fill runs last, after every control it writes to exists.
            Fill();
        }

        // For hosts that open the desk on a specific tab.
        public void ShowTab(int tab) { if (tab >= 0 && tab < _tabs.TabCount) _tabs.SelectedIndex = tab; }

        /// <summary>
        /// The status line is red for an error or refusal and green otherwise.
        /// </summary>
        private void Say(string text, bool bad) { _status.Text = text; _status.ForeColor = bad ? Ui.Red : Ui.GreenText; }

        /// <summary>
        /// Settings load first, because Rows, FillOwes and FillQueue all read _s; the tile totals
        /// cover every row, whatever the filters, so the tiles show the whole book while the grid
        /// may show a subset.
        /// </summary>
        private void Fill()
        {
            _s = CreditBookDesk.Setup;
            _book = CreditBookDesk.Load();
            _rows = CreditBookDesk.Rows(_book, _s);
            var all = new List<RemAccount>();
            foreach (var r in _rows) all.Add(r.A);
            var t = RemBook.Sum(all);
            _tiles[0].Text = L.T("rem_dk_owed") + "\n" + CreditBookDesk.M(t.Owed) + "  ·  " + t.Customers.ToString(CultureInfo.InvariantCulture) + " " + L.T("rem_dk_customers");
            _tiles[1].Text = L.T("rem_dk_overdue") + "\n" + CreditBookDesk.M(t.Overdue) + "  ·  " + t.OverdueCustomers.ToString(CultureInfo.InvariantCulture);
            // The four ageing totals fill tiles 2–5, read by index from RemKeys.AgeKeys and
            // t.Ageing.
            for (var i = 0; i < 4; i++) _tiles[2 + i].Text = L.T(RemKeys.AgeKeys[i]) + "\n" + CreditBookDesk.M(t.Ageing[i]);
            FillOwes();
            FillQueue();
            FillReport();
        }

        private List<RemText.Row> Visible()
        {
            var list = new List<RemText.Row>();
            // Math.Max turns a SelectedIndex of -1 (nothing selected) into 0, which is the "all"
            // filter.
            var kind = Filters[Math.Max(0, _filter.SelectedIndex)];
            // The age buckets sit AFTER "all ages" in the combo.
            foreach (var r in _rows)
                if (RemBook.Matches(r.A, r.P, _s, kind, _search.Text, _bucket.SelectedIndex - 1)) list.Add(r);
            return list;
        }

        private void FillOwes()
        {
            if (_s == null) return;
            _ = Host.Clock.Today;
            _owes.BeginUpdate(); _owes.Items.Clear();
            foreach (var r in Visible())
            {
                var a = r.A; var p = r.P;
                var it = new ListViewItem(a.Name);
                it.SubItems.Add(a.Phone);
                it.SubItems.Add(CreditBookDesk.M(a.Owed));
                // Zero overdue amounts and zero overdue days leave empty cells, so only customers
                // who are behind show numbers there.
                it.SubItems.Add(a.Overdue > 0 ? CreditBookDesk.M(a.Overdue) : "");
                it.SubItems.Add(CreditBookDesk.D(a.OldestUnpaid));
                it.SubItems.Add(a.DaysOverdue > 0 ? a.DaysOverdue.ToString(CultureInfo.InvariantCulture) : "");
                it.SubItems.Add(CreditBookDesk.D(a.LastPayment));
                // The last-reminder date shows only when the profile records a last reminder.
                it.SubItems.Add(p.Last.Length > 0 ? CreditBookDesk.D(p.LastDate) : "");
                it.SubItems.Add(p.HasPromise ? CreditBookDesk.D(Fmt.ParseDate(p.PromiseDay)) : "");
                // A negative limit means no limit: the cell stays empty and the orange over-limit
                // colour can't apply.
                it.SubItems.Add(r.Limit < 0 ? "" : CreditBookDesk.M(r.Limit));
                // Overdue red wins over over-limit orange; the limit check compares Balance, not
                // Owed.
                if (a.Overdue > 0) it.ForeColor = Ui.Red;
                else if (r.Limit >= 0 && a.Balance > r.Limit) it.ForeColor = Ui.Orange;
                // The customer key is stored in the Tag for SelectedCustomer to read back.
                it.Tag = a.Customer;
                _owes.Items.Add(it);
            }
            _owes.EndUpdate();
        }

        private void FillQueue()
        {
            // Quiet hours only add a note here; the queue is still listed, and SendWhatsApp
            // refuses to send while quiet.
            var quiet = CreditBookDesk.QuietNow;
            var notes = new List<string> { L.T("rem_dk_queue_intro") };
            if (!_s.Auto) notes.Add(L.T("rem_dk_auto_off"));
            if (quiet) notes.Add(RemText.F(CreditBookDesk.Words, "rem_dk_quiet_now", RemSettings.Hhmm(_s.QuietFrom), RemSettings.Hhmm(_s.QuietTo)));
            _queueNote.Text = string.Join("  ", notes.ToArray());
            _queue.BeginUpdate(); _queue.Items.Clear();
            // Entries that are no longer open still appear, greyed, with their outcome; each Tag
            // holds the entry id that SelectedEntry looks up.
            foreach (var e in _book.ToSend(Host.Clock.Today))
            {
                var it = new ListViewItem(e.Name);
                it.SubItems.Add(e.Phone);
                it.SubItems.Add(CreditBookDesk.M(e.Amount));
                it.SubItems.Add(CreditBookDesk.D(Fmt.ParseDate(e.Due)));
                it.SubItems.Add(L.T("rem_dk_tone_" + e.Tone) + (e.Broken ? " · " + L.T("rem_dk_promise_missed") : ""));
                // An open entry shows the open label; any other state shows its label plus its
                // Until date when one is set.
                it.SubItems.Add(e.State == "open" ? L.T("rem_dk_state_open") : L.T("rem_dk_state_" + e.State) + (e.Until.Length > 0 ? " " + CreditBookDesk.D(Fmt.ParseDate(e.Until)) : ""));
                if (e.State != "open") it.ForeColor = Ui.Gray;
                it.Tag = e.Id;
                _queue.Items.Add(it);
            }
            // The placeholder row has no Tag, so selecting it gives no entry id.
            if (_queue.Items.Count == 0)
            {
                var none = new ListViewItem(L.T("rem_dk_queue_empty"));
                none.ForeColor = Ui.Gray;
                _queue.Items.Add(none);
            }
            _queue.EndUpdate();
        }

        /// <summary>
        /// Both the screen report and print/save use this, so they match; only the date parts of
        /// the pickers are used.
        /// </summary>
        private List<TaxSection> ReportSections() { return RemText.ReportSections(CreditBookDesk.Report(_from.Value.Date, _to.Value.Date, (int)_within.Value), CreditBookDesk.Words, CreditBookDesk.DateText); }

        private void FillReport()
        {
            var doc = InsDesk.Doc(L.T("rem_report_title"), ReportSections());
            var text = new StringBuilder();
            // A bold row gets a blank line before it; right-hand text follows after three spaces;
            // CRLF breaks suit the multiline TextBox.
            foreach (var row in doc.Rows) text.Append(row.Bold ? "\r\n" : "").Append(row.Left).Append(row.Right.Length > 0 ? "   " + row.Right : "").Append("\r\n");
            _report.Text = text.ToString();
        }

        // ----- actions -----

        // The customer in whichever grid the work is being done from.
        private string SelectedCustomer()
        {
            // On the queue tab with a row selected, the entry's customer is used; in every other
            // case, even on the queue tab with nothing selected, the owes selection is used.
            if (_tabs.SelectedIndex == TabQueue && _queue.SelectedItems.Count > 0)
            {
                var e = _book.Entry(_queue.SelectedItems[0].Tag as string);
                if (e != null) return e.Customer;
            }
            return _owes.SelectedItems.Count > 0 ? _owes.SelectedItems[0].Tag as string : null;
        }

        private Customer PickCustomer()
        {
            var key = SelectedCustomer();
            // A missing key or a customer no longer in the store gives the same "pick a customer"
            // error.
            var c = key == null ? null : Store.FindCustomer(key);
            if (c == null) Say(L.T("rem_dk_pick"), true);
            return c;
        }

        /// <summary>
        /// Fill runs after the customer form closes, in case balances or reminder settings changed
        /// there.
        /// </summary>
        private void OpenCustomer() { var c = PickCustomer(); if (c == null) return; CreditCustomerForm.Open(this, c.Id); Fill(); }

        private void TakePayment()
        {
            var c = PickCustomer(); if (c == null) return;
            // The book reloads only when the payment was recorded.
            if (CreditCustomerForm.TakePayment(this, c)) { Say(L.T("rem_dk_paid"), false); Fill(); }
        }

        private void PrintStatement()
        {
            var c = PickCustomer(); if (c == null) return;
            CreditCustomerForm.PrintStatement(this, c);
        }

        // The selected follow-up, switching to the queue so the cashier can
        // SEE what is being actioned.
        private RemQueueEntry SelectedEntry()
        {
            // From another tab, the first click only switches to the queue and asks for a pick; a
            // second click is needed to act.
            if (_tabs.SelectedIndex != TabQueue) { _tabs.SelectedIndex = TabQueue; Say(L.T("rem_dk_pick_entry"), true); return null; }
            var e = _queue.SelectedItems.Count > 0 ? _book.Entry(_queue.SelectedItems[0].Tag as string) : null;
            if (e == null) { Say(L.T("rem_dk_pick_entry"), true); return null; }
            // Entries already sent, snoozed, promised or skipped are refused.
            if (e.State != "open") { Say(L.T("rem_invalid"), true); return null; }
            return e;
        }

        private void SendWhatsApp()
        {
            var e = SelectedEntry();
            if (e == null) return;
            // Quiet hours are checked before any link is built, so nothing opens and nothing is
            // recorded.
            if (CreditBookDesk.QuietNow) { BigMsg.Info(this, L.T("rem_quiet")); return; }
            var p = _book.Profile(e.Customer);
            // The account is rebuilt for this customer so the message text uses the current
            // figures.
            var a = CreditBookDesk.AccountOf(e.Customer, p, _s);
            var link = CreditBookDesk.WhatsAppLink(e.Phone, CreditBookDesk.Message(a, p, _s, e));
            // An empty link means there is no usable phone number.
            if (link.Length == 0) { BigMsg.Info(this, L.T("rem_dk_no_phone")); return; }
            // Only when the link opened is the entry marked "sent", with no promise day and a zero
            // amount.
            if (!JobDesk.OpenLink(this, link)) return;
            var err = CreditBookDesk.Answer(e.Id, "sent", "", 0);
            if (err != null) Say(L.T(err), true);
            else Say(L.T("rem_dk_state_sent") + ": " + e.Name, false);
            Fill();
            // Fill keeps the selected tab, and ShowTab keeps the queue in front after the action.
            ShowTab(TabQueue);
        }

        // The manual outcome when the text was sent outside the link.
        private void Answer(string outcome)
        {
            var e = SelectedEntry();
            if (e == null) return;
            // The promise day and amount stay empty and zero for every outcome except "promise".
            var promiseDay = ""; long amount = 0;
            if (outcome == "promise")
            {
                // The date picker defaults to three days from today; cancelling records nothing.
                DateTime? when = DatePickForm.Ask(this, L.T("rem_dk_promise"), Host.Clock.Today.AddDays(3), false);
                if (when == null) return;
                promiseDay = Fmt.Date(when.Value.Date);
                // The amount is optional; a cancelled prompt records 0.
                amount = InsUi.AskAmount(this, L.T("rem_dk_amount") + " (" + L.T("rem_dk_optional") + ")", e.Name, 0) ?? 0L;
            }
            // The returned value is a text key for an error, and null on success.
            var err = CreditBookDesk.Answer(e.Id, outcome, promiseDay, amount);
            if (err != null) { Say(L.T(err), true); return; }
            Say(L.T("rem_dk_saved"), false);
            Fill();
            ShowTab(TabQueue);
        }

        private void BuildNow()
        {
            if (!Ui.RequireAdmin(this)) return;
            var r = CreditBookDesk.Build(true);
            // A non-empty Why is the reason nothing was built and shows in red; otherwise the
            // count of added entries shows in green.
            Say(r.Why.Length > 0 ? L.T(r.Why) : L.T("rem_dk_built", r.Added.Count), r.Why.Length > 0);
            Fill();
            ShowTab(TabQueue);
        }

        // The sections behind the tab being printed or saved.
        private List<TaxSection> TabSections(out string title)
        {
            // The report tab reuses the report sections; the queue tab builds one section from
            // ToSend; any other tab exports the owes grid with its current filters.
            if (_tabs.SelectedIndex == TabReport) { title = L.T("rem_report_title"); return ReportSections(); }
            if (_tabs.SelectedIndex == TabQueue)
            {
                title = L.T("rem_dk_queue");
                var sec = new TaxSection { Key = "queue", Title = title, Columns = new[] { L.T("rem_col_name"), L.T("rem_col_phone"), L.T("rem_col_amount"), L.T("rem_st_due"), L.T("rem_dk_tone"), L.T("rem_dk_outcome") } };
                foreach (var e in _book.ToSend(Host.Clock.Today))
                    sec.Rows.Add(new object[] { e.Name, e.Phone, Money.FromMinor(e.Amount), CreditBookDesk.D(Fmt.ParseDate(e.Due)), L.T("rem_dk_tone_" + e.Tone), e.State == "open" ? L.T("rem_dk_state_open") : L.T("rem_dk_state_" + e.State) });
                return new List<TaxSection> { sec };
            }
            title = L.T("rem_book_title");
            var rows = Visible();
            var all = new List<RemAccount>();
            foreach (var r in rows) all.Add(r.A);
            // Totals here cover only the visible rows, unlike the tiles, which cover the whole
            // book.
            return RemText.BookSections(rows, RemBook.Sum(all), Host.Clock.Today, CreditBookDesk.Words, CreditBookDesk.DateText);
        }

        private void PrintTab()
        {
            string title; var sections = TabSections(out title);
            // Any print failure is logged and shown; on success the status names the resolved
            // printer.
            try { Receipt.PrintDoc(title, InsDesk.Doc(title, sections)); Say(L.T("sent_to", Printers.Resolve()), false); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
        }

        private void SaveTab(bool excel)
        {
            string title; var sections = TabSections(out title);
            // The file name starts with "credit-book-" and today's date.
            InsDesk.Save(this, title, "credit-book-" + Fmt.Date(Host.Clock.Today), sections, excel);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the window from any focused control.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // The combo's rows, for the filter lookup.
        private static readonly string[] Filters = { "", "overdue", "promised", "over_limit", "opted_out" };
    }
}
