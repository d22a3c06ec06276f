/*
 * Builds the modal job desk over the job book: a search and filter bar, three tabs (status board,
 * flat list, period report) and a side column of actions on one chosen job. Fill is the one
 * refresh path. It reloads the book and job states, narrows them through Visible and Shown,
 * rebuilds each board column and the list, then the report. Filter changes, clearing the search
 * and each successful action call it. The chosen job id in _selected is the shared state:
 * selection events write it, Fill reselects it after a rebuild, and Current resolves it for every
 * action.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZalteRio
{
    // The staff job desk: a board by status, a list and a report, with the
    // actions on the selected job at the side.
    public sealed class JobsForm : Form
    {
        /// <summary>
        /// These indexes follow the order the tab pages are added to _tabs; ShowTab and TabSections
        /// depend on that order.
        /// </summary>
        public const int TabBoard = 0, TabList = 1, TabReport = 2;

        /// <summary>
        /// Runs a collection for a job id and returns true when it went through; it may be null,
        /// and Collect then only tells the user where to collect from.
        /// </summary>
        private readonly Func<IWin32Window, string, bool> _collect;
        private readonly TableLayoutPanel _board;
        private readonly ListView _list;
        private readonly TextBox _search;
        private readonly TextBox _report;
        private readonly ComboBox _filter;
        private readonly ComboBox _staff;
        private readonly CheckBox _closed;
        private readonly DateTimePicker _from;
        private readonly DateTimePicker _to;
        private readonly Label _status;
        private readonly TabControl _tabs = new TabControl();
        /// <summary>
        /// _columns and _heads run parallel to _flow, so index c in Fill means the same status in
        /// all three lists.
        /// </summary>
        private readonly List<ListView> _columns = new List<ListView>();
        private readonly List<Label> _heads = new List<Label>();
        /// <summary>
        /// Status keys in board order, one board column per key.
        /// </summary>
        private readonly List<string> _flow;
        private readonly JobSettings _s;
        /// <summary>
        /// Each pair holds a staff key, compared with Job.Staff, and a display name; staff combo
        /// index i + 1 maps to _people[i] because index 0 means all staff.
        /// </summary>
        private List<KeyValuePair<string, string>> _people;
        private JobBook _book = new JobBook();
        private List<JobState> _states = new List<JobState>();
        /// <summary>
        /// Empty means no job is chosen; the id outlives each reload, so a refresh keeps the same
        /// job highlighted.
        /// </summary>
        private string _selected = "";

        public JobsForm(Func<IWin32Window, string, bool> collect)
        {
            // Settings and flow are read once here; the settings button closes this window when
            // they change, so a reopened desk picks up the new flow.
            _collect = collect; _s = JobDesk.Setup; _flow = _s.Flow;
            Ui.Setup(this, true);
            Text = L.T("job_nav");

            TableLayoutPanel root = Ui.Table(2, 3); Ui.Cols(root, -100, 226);
            // Three rows: the filter bar, the tabs beside the action column, and the status line.
            Ui.Rows(root, JobUi.Tall ? 72 : JobUi.Row + 6, -100, 34); root.Padding = new Padding(8);

            TableLayoutPanel bar = Ui.Table(4, 1); Ui.Cols(bar, -40, -22, -22, -16); Ui.Rows(bar, -100);
            _search = JobUi.Box(""); MainForm.SetCue(_search, L.T("job_search_ph"));
            // Return runs the search, and SuppressKeyPress keeps the key from reaching the box.
            _search.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Find(); } };
            // Emptying the box drops back to the filtered view; typing alone never searches.
            _search.TextChanged += (s, e) => { if (_search.Text.Trim().Length == 0) Fill(); };
            _filter = JobUi.Combo();
            foreach (string key in new[] { "job_f_all", "job_f_today", "job_f_overdue", "job_f_waiting" })
                _filter.Items.Add(L.T(key));
            _filter.SelectedIndex = 0; _filter.SelectedIndexChanged += (s, e) => Fill();
            _staff = JobUi.Combo(); _staff.Items.Add(L.T("job_dk_all_staff"));
            _people = JobDesk.People();
            foreach (var p in _people) _staff.Items.Add(p.Value);
            _staff.SelectedIndex = 0; _staff.SelectedIndexChanged += (s, e) => Fill();
            _closed = new CheckBox { Text = L.T("job_closed_too"), Dock = DockStyle.Fill, Font = Ui.F(JobUi.Tall ? 8.5f : 9.5f, false) };
            _closed.CheckedChanged += (s, e) => Fill();
            bar.Controls.Add(_search, 0, 0); bar.Controls.Add(_filter, 1, 0); bar.Controls.Add(_staff, 2, 0); bar.Controls.Add(_closed, 3, 0);
            root.Controls.Add(bar, 0, 0); root.SetColumnSpan(bar, 2);

            _tabs.Dock = DockStyle.Fill; _tabs.Font = Ui.F(11f, false);
            // Math.Max keeps at least one board column when the flow is empty; four statuses give
            // each column -100 / 4 = -25.
            _board = Ui.Table(Math.Max(1, _flow.Count), 2);
            float[] cols = new float[Math.Max(1, _flow.Count)];
            for (int i = 0; i < cols.Length; i++) cols[i] = -100f / cols.Length;
            Ui.Cols(_board, cols); Ui.Rows(_board, JobUi.Tall ? 58 : 46, -100);
            for (int i = 0; i < _flow.Count; i++)
            {
                Label head = Ui.Lbl(_s.StatusName(_flow[i], JobDesk.Words), JobUi.Tall ? 9f : 10f, true, ContentAlignment.MiddleCenter);
                // The ready column's head is green; every other head is blue.
                head.BackColor = _flow[i] == "ready" ? Ui.Green : Ui.Blue; head.ForeColor = Color.White;
                head.Margin = new Padding(2); _heads.Add(head); _board.Controls.Add(head, i, 0);
                ListView col = Ui.BigList(JobUi.Tall ? 9.5f : 10.5f, 30);
                col.Columns.Add(_s.StatusName(_flow[i], JobDesk.Words), 200); col.HeaderStyle = ColumnHeaderStyle.None;
                // The header is hidden, so the single column is stretched to the list's width,
                // never below 60.
                col.Margin = new Padding(2); col.Resize += (o, e) => { ListView l = (ListView)o; if (l.Columns.Count > 0) l.Columns[0].Width = Math.Max(60, l.ClientSize.Width - 4); };
                col.SelectedIndexChanged += (o, e) =>
                {
                    ListView l = (ListView)o; if (l.SelectedItems.Count == 0) return;
                    _selected = l.SelectedItems[0].Tag as string ?? "";
                    // Clearing the other columns keeps one board selection at a time; their own
                    // handlers then find no selected item and return before touching _selected.
                    foreach (ListView other in _columns) if (other != l) other.SelectedItems.Clear();
                };
                col.DoubleClick += (s, e) => OpenJob();
                _columns.Add(col); _board.Controls.Add(col, i, 1);
            }
            TabPage boardTab = new TabPage(L.T("job_view_board")); boardTab.Controls.Add(_board);

            _list = JobUi.List(L.T("job_no"), L.T("job_customer"), L.T("job_phone"), L.T("job_status"), L.T("job_due"), L.T("job_staff"),
                L.T("job_total"), L.T("job_deposit_held"), L.T("job_balance"));
            _list.SelectedIndexChanged += (s, e) => { if (_list.SelectedItems.Count > 0) _selected = _list.SelectedItems[0].Tag as string ?? ""; };
            _list.DoubleClick += (s, e) => OpenJob();
            TabPage listTab = new TabPage(L.T("job_view_list")); listTab.Controls.Add(_list);

            TabPage reportTab = new TabPage(L.T("job_report_title"));
            TableLayoutPanel rep = Ui.Table(5, 2); Ui.Rows(rep, JobUi.Row, -100); Ui.Cols(rep, -14, -24, -14, -24, -24); rep.Dock = DockStyle.Fill;
            // The report period starts on the first day of the current month and ends today.
            _from = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", RightToLeft = RightToLeft.No, RightToLeftLayout = false, Value = new DateTime(Host.Clock.Today.Year, Host.Clock.Today.Month, 1), Dock = DockStyle.Fill };
            _to = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", RightToLeft = RightToLeft.No, RightToLeftLayout = false, Value = Host.Clock.Today, Dock = DockStyle.Fill };
            rep.Controls.Add(JobUi.Lbl(L.T("ins_period_from")), 0, 0); rep.Controls.Add(_from, 1, 0);
            rep.Controls.Add(JobUi.Lbl(L.T("ins_period_to")), 2, 0); rep.Controls.Add(_to, 3, 0);
            rep.Controls.Add(JobUi.Btn(L.T("ins_show"), Ui.Blue, (s, e) => FillReport()), 4, 0);
            _report = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Consolas", 11f), BackColor = Color.White };
            rep.Controls.Add(_report, 0, 1); rep.SetColumnSpan(_report, 5); reportTab.Controls.Add(rep);

            _tabs.TabPages.Add(boardTab); _tabs.TabPages.Add(listTab); _tabs.TabPages.Add(reportTab); root.Controls.Add(_tabs, 0, 1);

            FlowLayoutPanel side = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            side.Controls.Add(JobUi.Side(L.T("job_dk_open"), Ui.Blue, (s, e) => OpenJob()));
            side.Controls.Add(JobUi.Side(L.T("job_dk_next"), Ui.Green, (s, e) => Next()));
            side.Controls.Add(JobUi.Side(L.T("job_collect"), Ui.Orange, (s, e) => Collect()));
            side.Controls.Add(JobUi.Side(L.T("job_print_ticket"), Ui.Dark, (s, e) => WithJob(st => JobDesk.PrintTicket(this, st, false))));
            side.Controls.Add(JobUi.Side(L.T("job_print_tags"), Ui.Dark, (s, e) => WithJob(st => JobDesk.PrintTags(this, st))));
            side.Controls.Add(JobUi.Side(L.T("job_send_wa"), Ui.Green, (s, e) => WithJob(Tell)));
            side.Controls.Add(JobUi.Side(L.T("job_print"), Ui.Gray, (s, e) => PrintTab()));
            side.Controls.Add(JobUi.Side(L.T("job_excel"), Ui.Gray, (s, e) => SaveTab(true)));
            side.Controls.Add(JobUi.Side(L.T("job_csv"), Ui.Gray, (s, e) => SaveTab(false)));
            // The settings button appears for admins, or when no user accounts exist yet.
            if (Session.IsAdmin || Store.Users.Count == 0)
                side.Controls.Add(JobUi.Side(L.T("job_dk_settings"), Ui.Gray, (s, e) => { if (JobSettingsForm.Open(this)) Close(); }));
            Button close = JobUi.Side(L.T("close"), Ui.Red, (s, e) => Close()); side.Controls.Add(close); CancelButton = close;
            root.Controls.Add(side, 1, 1);

            _status = Ui.Lbl("", 11f, true, ContentAlignment.MiddleLeft); _status.ForeColor = Ui.GreenText; root.Controls.Add(_status, 0, 2); root.SetColumnSpan(_status, 2);
            Controls.Add(root);
            // The first Fill loads all views before the window is shown.
            Fill();
        }

        public static void Open(IWin32Window owner, Func<IWin32Window, string, bool> collect)
        {
            // With the desk off, cloud mode and secondary tills get an explanation; anywhere else
            // the licence lock screen is shown.
            if (!JobDesk.On)
            {
                if (Store.CloudMode || TillLink.IsSecondary) { BigMsg.Info(owner, Store.CloudMode ? L.T("job_dk_cloud") : L.T("job_dk_secondary")); return; }
                License.ShowLocked(owner, "feat_jobs"); return;
            }
            // The using block disposes the form once the modal dialog returns.
            using (JobsForm f = new JobsForm(collect)) f.ShowDialog(owner);
        }

        /// <summary>
        /// Indexes outside the tab range are ignored.
        /// </summary>
        public void ShowTab(int tab) { if (tab >= 0 && tab < _tabs.TabCount) _tabs.SelectedIndex = tab; }
        public int TabCount { get { return _tabs.TabCount; } }

        void Say(string text, bool bad) { _status.Text = text; _status.ForeColor = bad ? Ui.Red : Ui.GreenText; }

        // One job's place in the window: done ones sit out until ticked on.
        bool Shown(JobState st)
        {
            Job j = st.Job;
            // Closed jobs drop out before any filter unless the closed box is ticked.
            if (j.Closed && !_closed.Checked) return false;
            // Filter index 1 compares due dates by day only, index 2 tests overdue against the
            // full current time, and index 3 drops jobs whose waiting days come out negative.
            DateTime today = Host.Clock.Now;
            switch (_filter.SelectedIndex)
            {
                case 1: if (!JobRules.DueOn(j, today.Date)) return false; break;
                case 2: if (!JobRules.Overdue(j, today)) return false; break;
                case 3: if (JobRules.WaitingDays(st, Host.Clock.NowOffset) < 0) return false; break;
            }
            // Index 0 is all staff; the bound check guards against an index past the people list.
            if (_staff.SelectedIndex > 0 && _staff.SelectedIndex - 1 < _people.Count
                && j.Staff != _people[_staff.SelectedIndex - 1].Key)
                return false;
            return true;
        }

        // The visible jobs: the search hits, else those the filters let through.
        List<JobState> Visible()
        {
            List<JobState> v = new List<JobState>();
            string word = _search.Text.Trim();
            HashSet<string> kept = null;                       // a search reaches jobs the filters hide
            if (word.Length > 0)
            {
                kept = new HashSet<string>(StringComparer.Ordinal);
                foreach (Job j in _book.Search(word)) kept.Add(j.Id);
            }
            foreach (JobState st in _states)
            {
                // When a search is running, its hits are kept even if the filters or the closed
                // box would hide them.
                if (kept != null && !kept.Contains(st.Job.Id)) continue;
                if (kept == null && !Shown(st)) continue;
                v.Add(st);
            }
            // the soonest promise first; no date goes last
            v.Sort((a, b) =>
            {
                // A due time of MinValue is treated as MaxValue so undated jobs sort last; jobs
                // due at the same time are then ordered by their At text, compared ordinally.
                DateTime ad = a.Job.DueTime, bd = b.Job.DueTime;
                if (ad == DateTime.MinValue) ad = DateTime.MaxValue;
                if (bd == DateTime.MinValue) bd = DateTime.MaxValue;
                int cmp = ad.CompareTo(bd);
                return cmp == 0 ? string.CompareOrdinal(a.Job.At, b.Job.At) : cmp;
            });
            return v;
        }

        void Fill()
        {
            // The book and states are reloaded from JobDesk on every call, so changes from other
            // windows show up too.
            JobBook book = _book = JobDesk.Load();
            _states = JobDesk.States(book);
            List<JobState> vis = Visible();
            DateTime now = Host.Clock.Now;
            for (int c = 0; c < _columns.Count; c++)
            {
                ListView col = _columns[c]; col.BeginUpdate(); col.Items.Clear();
                int count = 0;
                foreach (JobState st in vis)
                {
                    // A job whose status is not in the flow appears in no board column, though it
                    // still appears in the list.
                    if (st.Job.Status != _flow[c]) continue;
                    Job j = st.Job;
                    // A board line reads number, first name, then due date and rack when present,
                    // each joined by " · ".
                    string line = j.Shown + " · " + j.FirstName + (j.DueTime == DateTime.MinValue ? "" : " · " + Fmt.Date(j.DueTime))
                        + (j.Rack.Length > 0 ? " · " + j.Rack : "");
                    ListViewItem it = new ListViewItem(line);
                    // Red for overdue takes precedence over orange for a priority other than
                    // normal.
                    if (JobRules.Overdue(j, now)) it.ForeColor = Ui.Red;
                    else if (j.Priority != "normal") it.ForeColor = Ui.Orange;
                    it.Tag = j.Id; col.Items.Add(it); count++;
                    // The chosen job is marked again after the rebuild.
                    if (j.Id == _selected) it.Selected = true;
                }
                col.EndUpdate();
                // The head shows the status name and its count, for example "Ready (3)", with
                // invariant digits.
                _heads[c].Text = _s.StatusName(_flow[c], JobDesk.Words) + " (" + count.ToString(CultureInfo.InvariantCulture) + ")";
            }
            _list.BeginUpdate(); _list.Items.Clear();
            foreach (JobState st in vis)
            {
                Job j = st.Job;
                ListViewItem it = new ListViewItem(j.Shown);
                it.SubItems.Add(j.Name); it.SubItems.Add(j.Phone); it.SubItems.Add(_s.StatusName(j.Status, JobDesk.Words) + (JobRules.Overdue(j, now) ? " (" + L.T("job_overdue") + ")" : ""));
                it.SubItems.Add(JobDesk.When(j.DueTime)); it.SubItems.Add(j.StaffName);
                it.SubItems.Add(JobDesk.M(st.Total)); it.SubItems.Add(JobDesk.M(st.DepositLeft)); it.SubItems.Add(JobDesk.M(st.Balance));
                if (JobRules.Overdue(j, now)) it.ForeColor = Ui.Red; else if (j.Closed) it.ForeColor = Ui.Gray;
                it.Tag = j.Id; _list.Items.Add(it);
                if (j.Id == _selected) it.Selected = true;
            }
            _list.EndUpdate();
            // The report is rebuilt on every Fill, and also on its own Show button.
            FillReport();
        }

        void Find()
        {
            // The first hit becomes the chosen job; a single hit opens straight away.
            List<Job> hits = _book.Search(_search.Text);
            if (hits.Count == 0) { Say(L.T("job_not_found"), true); return; }
            _selected = hits[0].Id; Fill();
            if (hits.Count == 1) OpenJob();
        }

        // The desk's working paper: the sections it prints and exports.
        List<TaxSection> ReportSections()
        {
            // The period report reads the book from the last Fill and the two date pickers, both
            // cut to whole days.
            List<TaxSection> sections = JobText.ReportSections(JobDesk.Report(_book, _from.Value.Date, _to.Value.Date),
                JobDesk.Words, _from.Value.Date, _to.Value.Date, JobDesk.DateText);
            // The jobs not yet collected at the end.
            sections.Add(JobText.UncollectedSection(_states, _s, JobDesk.Words, JobDesk.DateText, Host.Clock.NowOffset));
            return sections;
        }

        void FillReport()
        {
            // Without the reports permission the box shows a notice instead of figures.
            if (!Perms.Can("reports")) { _report.Text = L.T("job_w_forbidden"); return; }
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            foreach (Receipt.DocRow row in InsDesk.Doc(L.T("job_report_title"), ReportSections()).Rows)
                text.Append(row.Bold ? "\r\n" : "").Append(row.Left).Append(row.Right.Length > 0 ? "   " + row.Right : "").Append("\r\n");
            text.Append("\r\n").Append(L.T("job_r_deposits_note")).Append("\r\n").Append(L.T("job_r_commission_note"));
            _report.Text = text.ToString();
        }

        JobState Current()
        {
            // Find returns null when nothing is chosen or the chosen job no longer exists after a
            // reload.
            Job j = _book.Find(_selected);
            if (j == null) { Say(L.T("job_dk_pick"), true); return null; }
            return JobDesk.StateOf(_book, j);
        }

        /// <summary>
        /// The action runs only when Current found a job; otherwise Current has already shown the
        /// pick message.
        /// </summary>
        void WithJob(Action<JobState> act) { JobState st = Current(); if (st != null) act(st); }

        void OpenJob()
        {
            JobState st = Current(); if (st == null) return;
            // The desk refreshes after the job dialog closes so edits made there show.
            JobForm.Open(this, st.Job.Id, _collect); Fill();
        }

        void Next()
        {
            JobState st = Current(); if (st == null) return;
            // An empty next step means the job has no further status to move to.
            string next = JobDesk.NextStep(st.Job, _s);
            if (next.Length == 0) { Say(L.T("job_dk_next_none"), true); return; }
            string rack = null;
            // Moving to ready asks for the rack, prefilled with the current one; cancelling the
            // prompt abandons the move.
            if (next == "ready")
            {
                rack = TextPrompt.Ask(this, L.T("job_rack"), st.Job.Rack); if (rack == null) return;   // cancelled
            }
            // Move returns an error text key, or an empty string on success; rack stays null for
            // every step other than ready.
            string err = JobDesk.Move(st.Job.Id, next, rack);
            if (err.Length > 0) { Say(L.T(err), true); return; }
            // The message uses the state read before the move, with the target status named from
            // its key.
            Say(L.T("job_w_moved") + ": " + st.Job.Shown + " → " + _s.StatusName(next, JobDesk.Words), false);
            Fill();
        }

        void Collect()
        {
            JobState st = Current(); if (st == null) return;
            if (_collect == null) { BigMsg.Info(this, L.T("job_dk_open_from_till")); return; }
            // The desk refreshes only when the collection reports success.
            if (_collect(this, st.Job.Id)) { Say(L.T("job_dk_collected", st.Job.Shown), false); Fill(); }
        }

        void Tell(JobState st)
        {
            string link = JobDesk.WhatsAppLink(st);
            if (link.Length == 0) { BigMsg.Info(this, L.T("job_w_no_phone")); return; }
            // The notice is recorded against the job only when the link actually opened.
            if (JobDesk.OpenLink(this, link)) { JobDesk.Notified(st.Job, "wa"); Say(L.T("job_notified") + ": " + st.Job.Shown, false); }
        }

        List<TaxSection> TabSections(out string title)
        {
            // The report tab prints and exports the report; the board and list tabs both produce a
            // single list section of the visible jobs.
            if (_tabs.SelectedIndex == TabReport) { title = L.T("job_report_title"); return ReportSections(); }
            title = L.T("job_list_title");
            return new List<TaxSection> { JobText.ListSection(Visible(), _s, JobDesk.Words, JobDesk.DateText, Host.Clock.NowOffset) };
        }
        void PrintTab()
        {
            // On the report tab, printing first checks the reports permission through Ui.Require.
            if (_tabs.SelectedIndex == TabReport && !Ui.Require(this, "reports")) return;
            string title; List<TaxSection> s = TabSections(out title);
            // A print failure is logged and shown; on success the status line names the printer
            // used.
            try { Receipt.PrintDoc(title, InsDesk.Doc(title, s)); Say(L.T("sent_to", Printers.Resolve()), false); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
        }
        void SaveTab(bool excel)
        {
            if (_tabs.SelectedIndex == TabReport && !Ui.Require(this, "reports")) return;
            string title; List<TaxSection> s = TabSections(out title);
            // The file name is "jobs-" followed by today's date.
            InsDesk.Save(this, title, "jobs-" + Fmt.Date(Host.Clock.Today), s, excel);
        }

        /// <summary>
        /// Escape closes the window whichever control has focus, because command keys are handled
        /// here before the focused control sees them.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        { if (keyData == Keys.Escape) { Close(); return true; } return base.ProcessCmdKey(ref msg, keyData); }
    }
}
