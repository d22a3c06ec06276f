/*
 * Staff and attendance dialog. Open chooses one path: hand off to the web view, show a
 * locked-feature notice, or open this form, first asking for the manager password when a non-admin
 * has no staff record of their own. The constructor builds the tabs. Admins get people, timesheet,
 * commission and ledger; everyone else gets only the timesheet. Reload loads the staff list and
 * punches into the shared fields _staff and _punches and then refills each tab that exists.
 * Corrections, commission posting and ledger entries refresh only the parts they change, and the
 * pay flag read at construction gates the commission and ledger content.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZalteRio
{
    // ----------------------------------------------------------------------
    // الموظفون والدوام.
    //
    // المدير يدير القائمة وسجل الدوام والعمولات؛ الموظف لا يرى إلا وقته.
    // ----------------------------------------------------------------------
    public class StaffForm : Form
    {
        /// <summary>
        /// Set once by the constructor and never changed. It decides which tabs are built, whether
        /// the person picker is enabled and whether corrections are allowed. It can be true for a
        /// non-admin session after Open elevates.
        /// </summary>
        private readonly bool _admin;

        public static void Open(IWin32Window owner)
        {
            // The web hand-off is tried first. When StaffDesk.Web returns true, the license check
            // and the form are both skipped, and admins are sent to the full staff page rather
            // than the timesheet page.
            if (StaffDesk.Web(owner, StaffDesk.Admin ? "staff" : "staff/timesheet")) return;
            // With the staff feature off, the locked notice for "feat_staff" is shown instead of
            // the form.
            if (!StaffDesk.On) { License.ShowLocked(owner, "feat_staff"); return; }

            bool admin = StaffDesk.Admin;
            // Only a non-admin whose own record Mine cannot find in the loaded list reaches the
            // elevation prompt. A cancelled or failed prompt returns without opening anything.
            if (!admin && StaffDesk.Mine(StaffDesk.Load()) == null)
            {
                // موظف بلا دخول: لا يفتح دوامه إلا بكلمة مرور المدير.
                if (!LoginForm.Elevate(owner)) return;
                // Elevation only changes the local flag, so this form instance opens in admin mode
                // with all four tabs. StaffDesk.Admin is not changed here.
                admin = true;
            }

            // Shown modally and disposed by the using block once the dialog closes.
            using (var f = new StaffForm(admin)) f.ShowDialog(owner);
        }

        /// <summary>
        /// Uses the session's admin flag as it stands, without the elevation step that Open
        /// performs.
        /// </summary>
        public StaffForm() : this(StaffDesk.Admin) { }

        public StaffForm(bool admin)
        {
            _admin = admin;
            Ui.Setup(this, true);
            Text = L.T("stf_title");

            var root = Ui.Table(1, 2); Ui.Rows(root, 52, -100);
            root.Padding = new Padding(8);

            // The HR button is added only for admins when HR is on. The header then gets a third
            // column, which moves the close button from column 1 to column 2.
            var hrOn = _admin && HrDesk.On;
            var head = StaffUi.Line(hrOn ? 3 : 2);
            if (hrOn) Ui.Cols(head, -64, -16, -20); else Ui.Cols(head, -80, -20);
            head.Controls.Add(Ui.Lbl(L.T("stf_title"), 16, true, ContentAlignment.MiddleLeft), 0, 0);
            if (hrOn)
                head.Controls.Add(StaffUi.Btn("hr_nav", Ui.Blue, (s, e) => { HrForm.Open(this); Reload(); }), 1, 0);
            var close = StaffUi.Btn("close", Ui.Red, (s, e) => Close());
            head.Controls.Add(close, hrOn ? 2 : 1, 0);
            // Setting CancelButton lets Escape close the dialog through the same button.
            CancelButton = close;
            root.Controls.Add(head, 0, 0);

            _tabs.Font = Ui.F(11.5f, true);
            _tabs.RightToLeftLayout = L.IsRtl;
            _tabs.Padding = new Point(16, 6);
            // Tab order matters to index-based code. For admins the timesheet is tab 1, which the
            // people tab's timesheet button selects by number. For everyone else it is tab 0 and
            // the only tab.
            if (_admin) _tabs.TabPages.Add(PeopleTab());
            _tabs.TabPages.Add(TimeTab());
            if (_admin) _tabs.TabPages.Add(CommissionTab());
            if (_admin) _tabs.TabPages.Add(LedgerTab());
            root.Controls.Add(_tabs, 0, 1);

            Controls.Add(root);
            // Must run after TimeTab, because RunTimesheet reads the period that TimeTab sets on
            // _tsPeriod.
            Reload();
        }

        // ------------------------------------------------------------ الواجهة

        private static TabPage Page(string key)
        {
            return new TabPage(L.T(key)) { BackColor = Ui.Bg, Padding = new Padding(6) };
        }

        /// <summary>
        /// Lays the buttons out in one row of equal share. With three buttons, each column gets
        /// -100/3, about -33.3.
        /// </summary>
        private static TableLayoutPanel Buttons(params Button[] bs)
        {
            var t = StaffUi.Line(bs.Length);
            var w = new float[bs.Length];
            for (int i = 0; i < w.Length; i++) w[i] = -100f / bs.Length;
            Ui.Cols(t, w);
            for (int i = 0; i < bs.Length; i++) t.Controls.Add(bs[i], i, 0);
            return t;
        }

        private static Label Locked(string cap)
        {
            // Shows the license lock text for the given capability in red, shortened with an
            // ellipsis when it does not fit.
            var l = Ui.Lbl("🔒 " + License.LockedText(cap), 11f, true, ContentAlignment.MiddleLeft);
            l.ForeColor = Ui.Red; l.AutoEllipsis = true;
            return l;
        }

        // ------------------------------------------------------------ الحالة + التحميل

        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        /// <summary>
        /// Read once when the form is created, so a change in pay rights takes effect only when the
        /// dialog is reopened.
        /// </summary>
        private readonly bool _pay = StaffDesk.Pay;
        /// <summary>
        /// Shared by all tabs. Reload replaces both lists, and Correct replaces only _punches.
        /// </summary>
        private List<StaffMember> _staff = new List<StaffMember>();
        private List<Punch> _punches = new List<Punch>();

        /// <summary>التبويبات بالترتيب الذي يراها المستخدم.</summary>
        public void ShowTab(int i) { if (i >= 0 && i < _tabs.TabCount) _tabs.SelectedIndex = i; }
        public int TabCount { get { return _tabs.TabCount; } }

        /// <summary>
        /// Data is loaded before any filling. FillPersons runs before RunTimesheet because the
        /// sheet is built for the person the picker has selected.
        /// </summary>
        private void Reload()
        {
            _staff = StaffDesk.Load();
            _punches = StaffDesk.Punches();
            if (_admin) FillPeople();
            FillPersons();
            RunTimesheet();
            if (_admin) { RunCommission(); FillLedger(); }
        }

        // ------------------------------------------------------------ القائمة

        private readonly ListView _people = Ui.BigList(11f, 34);

        private TabPage PeopleTab()
        {
            var p = Page("stf_tab_people");
            var panel = Ui.Table(1, 2); Ui.Rows(panel, -100, 60);

            foreach (var cap in new[] { "name", "role", "stf_user", "stf_today", "stf_pin_card" })
                _people.Columns.Add(L.T(cap), 180);
            // Double-clicking a row opens the same editor as the edit button.
            _people.DoubleClick += (s, e) => Edit();
            StaffUi.Spread(_people, 30, 18, 16, 20, 16);
            panel.Controls.Add(_people, 0, 0);

            panel.Controls.Add(Buttons(
                StaffUi.Btn("add", Ui.Green, (s, e) => Add()),
                StaffUi.Btn("edit", Ui.Blue, (s, e) => Edit()),
                StaffUi.Btn("stf_timesheet", Ui.Gray, (s, e) => { var m = SelPerson(); if (m != null) { PickPerson(m.Id); _tabs.SelectedIndex = 1; } })
            ), 0, 1);

            p.Controls.Add(panel);
            return p;
        }

        private StaffMember SelPerson()
        {
            // Returns null when nothing is selected or when the selected row is the placeholder
            // row, which has no Tag.
            return _people.SelectedItems.Count > 0 ? _people.SelectedItems[0].Tag as StaffMember : null;
        }

        private void FillPeople()
        {
            _people.BeginUpdate(); _people.Items.Clear();
            foreach (var m in _staff)
            {
                DateTime since;
                // StateOf works out the person's current attendance state from the punches and
                // returns through since the time that state began.
                var state = StaffDesk.StateOf(m, _punches, out since);
                // The linked user is looked up only when UserId is non-empty. If no user matches,
                // the column stays blank.
                var user = m.UserId.Length > 0 ? Store.Users.Find(x => x.Id == m.UserId) : null;

                var it = new ListViewItem(m.Name + (m.Active ? "" : "  (" + L.T("stf_inactive") + ")"));
                it.SubItems.Add(m.Role);
                it.SubItems.Add(user != null ? user.Name : "");
                it.SubItems.Add(StaffDesk.StateText(state, since));
                // Shows PIN alone, card alone, PIN + card when both exist, or nothing when neither
                // does.
                it.SubItems.Add((m.HasPin ? L.T("stf_pin") : "") + (m.HasPin && m.HasCard ? " + " : "") + (m.HasCard ? L.T("stf_card") : ""));
                if (!m.Active) it.ForeColor = Ui.Gray;
                it.Tag = m;
                _people.Items.Add(it);
            }
            // The placeholder row carries no Tag, so selecting or double-clicking it does nothing.
            if (_staff.Count == 0) _people.Items.Add(new ListViewItem(L.T("stf_none_yet")));
            _people.EndUpdate();
        }

        /// <summary>
        /// A null member asks the editor for a new record. The form reloads only when the editor
        /// returns true.
        /// </summary>
        private void Add() { if (StaffEditForm.Edit(this, null)) Reload(); }

        private void Edit()
        {
            var m = SelPerson();
            if (m != null && StaffEditForm.Edit(this, m)) Reload();
        }

        // ------------------------------------------------------------ الدوام

        private readonly ComboBox _person = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly StaffPeriodBar _tsPeriod = new StaffPeriodBar(false);
        private readonly ListView _days = Ui.BigList(11f, 32);
        private readonly Label _tsSum = new Label();
        /// <summary>
        /// The last computed timesheet. It is null when no person is selected, and the print and
        /// export buttons do nothing while it is null.
        /// </summary>
        private Timesheet _ts;

        private TabPage TimeTab()
        {
            var p = Page("stf_timesheet");
            var panel = Ui.Table(1, 4); Ui.Rows(panel, 52, 34, -100, 60);

            var top = StaffUi.Line(2); Ui.Cols(top, -30, -70);
            _person.Dock = DockStyle.Fill; _person.Font = Ui.F(12, false);
            _person.Margin = new Padding(3, 10, 3, 3);
            // Each selection change, including those made while FillPersons refills the list,
            // rebuilds the sheet.
            _person.SelectedIndexChanged += (s, e) => RunTimesheet();
            top.Controls.Add(_person, 0, 0);

            // The period defaults to the week start of today, as computed by
            // StaffPeriodBar.WeekStart, through today, using the host clock.
            _tsPeriod.Set(StaffPeriodBar.WeekStart(Host.Clock.Now.Date), Host.Clock.Now.Date);
            _tsPeriod.Changed += (s, e) => RunTimesheet();
            top.Controls.Add(_tsPeriod, 1, 0);
            panel.Controls.Add(top, 0, 0);

            _tsSum.Dock = DockStyle.Fill; _tsSum.Font = Ui.F(11f, true);
            _tsSum.TextAlign = ContentAlignment.MiddleLeft; _tsSum.AutoEllipsis = true;
            panel.Controls.Add(_tsSum, 0, 1);

            foreach (var cap in new[] { "stf_day", "stf_in", "stf_out", "stf_breaks", "stf_hours", "stf_overtime", "stf_flags" })
                _days.Columns.Add(L.T(cap), 120);
            // Double-click corrections are ignored outside admin mode, even though the list is
            // shown to everyone.
            _days.DoubleClick += (s, e) => { if (_admin) Correct(); };
            StaffUi.Spread(_days, 16, 10, 10, 10, 10, 11, 33);
            panel.Controls.Add(_days, 0, 2);

            var row = new List<Button>();
            if (_admin) row.Add(StaffUi.Btn("stf_correct", Ui.Orange, (s, e) => Correct()));
            row.Add(StaffUi.Btn("stf_print", Ui.Gray, (s, e) => { if (_ts != null) StaffUi.Print(this, Sections(), StaffUi.Title(L.T("stf_timesheet"))); }));
            row.Add(StaffUi.Btn("stf_excel", Ui.Green, (s, e) => { if (_ts != null) StaffUi.Export(this, Sections(), StaffUi.Title(L.T("stf_timesheet")), FileBase(), true); }));
            row.Add(StaffUi.Btn("stf_csv", Ui.Blue, (s, e) => { if (_ts != null) StaffUi.Export(this, Sections(), StaffUi.Title(L.T("stf_timesheet")), FileBase(), false); }));
            panel.Controls.Add(Buttons(row.ToArray()), 0, 3);

            p.Controls.Add(panel);
            return p;
        }

        /// <summary>
        /// Builds the export sections from _ts. Callers check that _ts is non-null first.
        /// </summary>
        private List<TaxSection> Sections()
        {
            return StaffExport.Timesheet(_ts, StaffUi.T, StaffUi.D);
        }

        private string FileBase()
        {
            // Names the file after the sheet's own period, as timesheet-<from>-<to> using
            // StaffUi.FileDate.
            return "timesheet-" + StaffUi.FileDate(_ts.From) + "-" + StaffUi.FileDate(_ts.To);
        }

        /// <summary>
        /// Wraps a member so the combo box shows the name through ToString while keeping the whole
        /// record for lookups.
        /// </summary>
        private sealed class Person
        {
            public readonly StaffMember M;
            public Person(StaffMember m) { M = m; }
            public override string ToString() { return M.Name; }
        }

        private void FillPersons()
        {
            // The selected member's Id is kept before Clear drops the selection, so the same
            // person can be picked again after the refill.
            var was = _person.SelectedItem is Person ? ((Person)_person.SelectedItem).M.Id : "";
            _person.Items.Clear();
            if (_admin)
            {
                foreach (var m in _staff) _person.Items.Add(new Person(m));
            }
            else
            {
                // A non-admin sees only their own record. The picker is disabled below, so they
                // cannot switch to anyone else.
                var mine = StaffDesk.Mine(_staff);
                if (mine != null) _person.Items.Add(new Person(mine));
            }
            _person.Enabled = _admin;
            // If the remembered person is gone, or there was none, the first entry is selected.
            // With an empty list the index stays -1 and RunTimesheet shows the empty message.
            if (was.Length > 0) PickPerson(was);
            if (_person.SelectedIndex < 0 && _person.Items.Count > 0) _person.SelectedIndex = 0;
        }

        /// <summary>
        /// Selects the first item whose member Id matches. With no match, the current selection is
        /// left as it was.
        /// </summary>
        private void PickPerson(string id)
        {
            for (int i = 0; i < _person.Items.Count; i++)
                if (((Person)_person.Items[i]).M.Id == id) { _person.SelectedIndex = i; return; }
        }

        private StaffMember Current
        {
            get { return _person.SelectedItem is Person ? ((Person)_person.SelectedItem).M : null; }
        }

        private void RunTimesheet()
        {
            var m = Current;
            _days.BeginUpdate(); _days.Items.Clear();
            // With no person, the sheet is cleared and the summary shows the empty message.
            // EndUpdate still runs so the list is not left frozen.
            if (m == null) { _ts = null; _tsSum.Text = L.T("stf_none_yet"); _days.EndUpdate(); return; }

            // The sheet is built from the shared punch list for the period currently chosen on the
            // period bar.
            _ts = StaffDesk.Sheet(m, _punches, _tsPeriod.From, _tsPeriod.To);
            foreach (var d in _ts.Days)
            {
                var it = new ListViewItem(StaffUi.D(d.Date));
                it.SubItems.Add(StaffExport.Time(d.FirstIn));
                it.SubItems.Add(StaffExport.Time(d.LastOut));
                it.SubItems.Add(Attendance.Hours(d.Breaks));
                it.SubItems.Add(Attendance.Hours(d.Worked));
                // The overtime cell is left blank on days with no overtime, so only positive
                // values are shown.
                it.SubItems.Add(d.Overtime > 0 ? Attendance.Hours(d.Overtime) : "");
                it.SubItems.Add(StaffExport.Flags(d, StaffUi.T));
                if (d.HasFlag) it.ForeColor = Ui.Red;
                // Each day row carries its TimesheetDay so that Correct can reach that day's
                // punches.
                it.Tag = d;
                _days.Items.Add(it);
            }
            _days.EndUpdate();

            // The current state is appended only when the sheet reports one, that is, when _ts.Now
            // is non-empty.
            _tsSum.Text = L.T("stf_days_worked") + ": " + _ts.DaysWorked.ToString()
                + "   ·   " + L.T("stf_hours") + ": " + Attendance.Hours(_ts.Worked)
                + "   ·   " + L.T("stf_overtime") + ": " + Attendance.Hours(_ts.Overtime)
                + "   ·   " + L.T("stf_breaks") + ": " + Attendance.Hours(_ts.Breaks)
                + (_ts.Now.Length > 0 ? "   ·   " + StaffDesk.StateText(_ts.Now, _ts.Since) : "");
        }

        private void Correct()
        {
            var m = Current;
            if (m == null || !_admin) return;
            var d = _days.SelectedItems.Count > 0 ? _days.SelectedItems[0].Tag as TimesheetDay : null;
            // With no day row selected, the correction targets the last day of the period and
            // starts from an empty punch list.
            var day = d != null ? d.Date : _tsPeriod.To;
            // اليوم المقفل لا يُعدّل.
            var blocked = HrDesk.CheckLock(day);
            // CheckLock returns a text key, and an empty key means the day is open. Otherwise the
            // key's message is shown and the dialog is never opened.
            if (blocked.Length > 0) { BigMsg.Info(this, L.T(blocked)); return; }
            using (var f = new CorrectionForm(m, day, d != null ? d.Punches : new List<Punch>())) f.ShowDialog(this);
            // Punches are reloaded after the dialog whatever its result. The staff list is not
            // reloaded, because only punches can change here.
            _punches = StaffDesk.Punches();
            // The people tab's today column is derived from punches, so it is refilled along with
            // the timesheet.
            if (_admin) FillPeople();
            RunTimesheet();
        }

        // ------------------------------------------------------------ العمولات

        private readonly StaffPeriodBar _cmPeriod = new StaffPeriodBar(true);
        private readonly ListView _comm = Ui.BigList(11f, 32);
        private readonly Label _cmSum = new Label();
        /// <summary>
        /// Null when pay rights are missing, when the last run failed, or before the first run.
        /// Every commission action checks for this.
        /// </summary>
        private CommissionReport _rep;

        private TabPage CommissionTab()
        {
            var p = Page("stf_commission");
            var panel = Ui.Table(1, 4); Ui.Rows(panel, 52, 34, -100, 60);

            _cmPeriod.Changed += (s, e) => RunCommission();
            panel.Controls.Add(_cmPeriod, 0, 0);

            _cmSum.Dock = DockStyle.Fill; _cmSum.Font = Ui.F(11f, true);
            _cmSum.TextAlign = ContentAlignment.MiddleLeft; _cmSum.AutoEllipsis = true;
            // العمولة مالية: بلا حق الرواتب يظهر القفل بدل الملخص.
            panel.Controls.Add(_pay ? (Control)_cmSum : Locked("staff_pay"), 0, 1);

            foreach (var cap in new[] { "stf_person", "stf_receipts", "stf_sales", "stf_base", "stf_commission" })
                _comm.Columns.Add(L.T(cap), 150);
            // Double-clicking a row opens that person's statement.
            _comm.DoubleClick += (s, e) => Statement();
            StaffUi.Spread(_comm, 34, 12, 18, 18, 18);
            panel.Controls.Add(_comm, 0, 2);

            var btns = new[]
            {
                StaffUi.Btn("stf_statement", Ui.Blue,  (s, e) => Statement()),
                StaffUi.Btn("stf_post", Ui.Green, (s, e) => PostCommission()),
                StaffUi.Btn("stf_print", Ui.Gray,  (s, e) => { if (_rep != null) StaffUi.Print(this, StaffExport.Commission(_rep, null, StaffUi.T, StaffUi.D), StaffUi.Title(L.T("stf_commission"))); }),
                StaffUi.Btn("stf_excel", Ui.Green, (s, e) => { if (_rep != null) StaffUi.Export(this, StaffExport.Commission(_rep, null, StaffUi.T, StaffUi.D), StaffUi.Title(L.T("stf_commission")), CommFile(), true); }),
                StaffUi.Btn("stf_csv", Ui.Blue,  (s, e) => { if (_rep != null) StaffUi.Export(this, StaffExport.Commission(_rep, null, StaffUi.T, StaffUi.D), StaffUi.Title(L.T("stf_commission")), CommFile(), false); })
            };
            // بلا حق الرواتب تُعطّل الأزرار.
            foreach (var b in btns) b.Enabled = _pay;
            panel.Controls.Add(Buttons(btns), 0, 3);

            p.Controls.Add(panel);
            return p;
        }

        /// <summary>
        /// Needs a non-null _rep, which the export handlers check before calling.
        /// </summary>
        private string CommFile() { return "commission-" + StaffUi.FileDate(_rep.From) + "-" + StaffUi.FileDate(_rep.To); }

        private void RunCommission()
        {
            // _rep is cleared before recomputing, so a failed or unauthorised run cannot leave a
            // stale report to print or post.
            _comm.BeginUpdate(); _comm.Items.Clear(); _rep = null;
            if (_pay)
            {
                // A failure is logged and its message is put in the summary label, leaving the
                // list empty and _rep null.
                try { _rep = StaffDesk.CommissionFor(_cmPeriod.From, _cmPeriod.To); }
                catch (Exception ex) { Store.Log(ex); _cmSum.Text = ex.Message; }
            }

            if (_rep != null)
            {
                foreach (var r in _rep.Rows)
                {
                    // Unassigned rows are labelled and greyed, and every row carries its
                    // CommissionRow for Statement and posting.
                    var it = new ListViewItem(r.Unassigned ? r.Name + " (" + L.T("stf_unassigned") + ")" : r.Name);
                    it.SubItems.Add(r.Receipts.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    it.SubItems.Add(StaffUi.M(r.Sales));
                    it.SubItems.Add(StaffUi.M(r.Base));
                    it.SubItems.Add(StaffUi.M(r.Commission));
                    if (r.Unassigned) it.ForeColor = Ui.Gray;
                    it.Tag = r;
                    _comm.Items.Add(it);
                }
                // The total row has no Tag, so SelRow returns null for it and Statement asks the
                // user to pick a person.
                var tot = new ListViewItem(L.T("stf_total"));
                tot.SubItems.Add(_rep.Receipts.ToString(System.Globalization.CultureInfo.InvariantCulture));
                tot.SubItems.Add(StaffUi.M(_rep.Sales));
                tot.SubItems.Add(StaffUi.M(_rep.Base));
                tot.SubItems.Add(StaffUi.M(_rep.Commission));
                tot.Font = Ui.F(11f, true);
                _comm.Items.Add(tot);

                // A note that no commission rules exist is appended when StaffDesk.Rules().Any is
                // false.
                _cmSum.Text = L.T("stf_sales") + ": " + StaffUi.M(_rep.Sales)
                    + "   ·   " + L.T("stf_commission") + ": " + StaffUi.M(_rep.Commission)
                    + (StaffDesk.Rules().Any ? "" : "   ·   " + L.T("stf_no_rules"));
            }
            _comm.EndUpdate();
        }

        private CommissionRow SelRow()
        {
            return _comm.SelectedItems.Count > 0 ? _comm.SelectedItems[0].Tag as CommissionRow : null;
        }

        private void Statement()
        {
            var r = SelRow();
            // Unassigned rows, the total row and a missing report all give the same pick-a-person
            // message.
            if (r == null || r.Unassigned || _rep == null) { BigMsg.Info(this, L.T("stf_pick_person")); return; }
            using (var f = new StaffSectionsForm(StaffExport.Commission(_rep, r.Staff, StaffUi.T, StaffUi.D),
                StaffUi.Title(L.T("stf_statement")),
                "statement-" + StaffUi.FileDate(_rep.From) + "-" + StaffUi.FileDate(_rep.To))) f.ShowDialog(this);
        }

        // رصد العمولة مرة واحدة للفترة ولكل موظف؛ المرصود سابقاً يُتخطّى.
        private void PostCommission()
        {
            if (_rep == null || !_pay) return;
            // The period key is stamped on each new entry so that StaffLedger.Check can recognise
            // a commission already posted for the same span.
            var period = Commission.PeriodKey(_rep.From, _rep.To);
            var all = StaffDesk.Entries();
            var fresh = new List<StaffEntry>();
            int already = 0;

            foreach (var r in _rep.Rows)
            {
                // Unassigned rows and rows whose commission is zero or negative are never posted.
                if (r.Unassigned || r.Commission <= 0) continue;
                var m = StaffMember.Find(_staff, r.Staff);
                // A staff id that is not in the current list still gets an entry, through a
                // temporary member built from the row's id and name.
                if (m == null) { m = new StaffMember { Id = r.Staff, Name = r.Name }; }
                var e = StaffDesk.NewEntry(m, "commission", r.Commission,
                    L.T("stf_comm_note", StaffUi.D(_rep.From), StaffUi.D(_rep.To)), false);
                e.Period = period;
                // Rows that Check reports as already posted are counted and skipped. Anything else
                // goes on to the confirmation.
                if (StaffLedger.Check(e, all) == "stf_err_posted") { already++; continue; }
                fresh.Add(e);
            }

            if (fresh.Count == 0)
            {
                // When every payable row was already posted, the already-posted message is shown.
                // When no row had a positive commission, the nothing-to-post message is shown.
                BigMsg.Info(this, L.T(already > 0 ? "stf_err_posted" : "stf_post_none"));
                return;
            }
            // For example, fresh entries of 1500 and 2500 give a sum of 4000, and the prompt asks
            // about 2 entries totalling M(4000).
            long sum = 0; foreach (var e in fresh) sum += e.Amount;
            if (!BigMsg.Confirm(this, L.T("stf_post_ask", fresh.Count, StaffUi.M(sum)))) return;

            foreach (var e in fresh)
            {
                var msg = StaffDesk.Post(this, e);
                // Post returns an error text, and empty means success. The first failure stops the
                // loop, and entries posted before it remain posted.
                if (msg.Length > 0) { BigMsg.Info(this, msg); break; }
            }
            FillLedger();
        }

        // ------------------------------------------------------------ السجل

        private readonly ListView _bal = Ui.BigList(11f, 30);
        private readonly ListView _ent = Ui.BigList(11f, 30);
        private readonly Label _entHead = new Label();
        /// <summary>
        /// A cache of all ledger entries, refreshed only by FillLedger and read by FillEntries and
        /// LedgerOut.
        /// </summary>
        private List<StaffEntry> _entries = new List<StaffEntry>();

        private TabPage LedgerTab()
        {
            var p = Page("stf_ledger");
            // The first row gets height 0 when pay is allowed, which hides the lock row. It gets
            // 34 when the lock label must show.
            var panel = Ui.Table(1, 5); Ui.Rows(panel, _pay ? 0f : 34f, -45, 34, -55, 60);

            if (!_pay) panel.Controls.Add(Locked("staff_pay"), 0, 0);

            foreach (var cap in new[] { "stf_person", "stf_kind_advance", "stf_kind_deduction", "stf_kind_commission", "stf_kind_adjustment", "stf_kind_settle", "stf_balance" })
                _bal.Columns.Add(L.T(cap), 130);
            // Changing the selected person refills the entry list below.
            _bal.SelectedIndexChanged += (s, e) => FillEntries();
            StaffUi.Spread(_bal, 26, 12, 12, 12, 12, 12, 14);
            panel.Controls.Add(_bal, 0, 1);

            _entHead.Dock = DockStyle.Fill; _entHead.Font = Ui.F(11f, true);
            _entHead.TextAlign = ContentAlignment.MiddleLeft; _entHead.AutoEllipsis = true;
            panel.Controls.Add(_entHead, 0, 2);

            foreach (var cap in new[] { "stf_when", "stf_entry", "stf_note", "stf_amount", "stf_balance", "stf_by" })
                _ent.Columns.Add(L.T(cap), 140);
            panel.Controls.Add(_ent, 0, 3);
            StaffUi.Spread(_ent, 20, 18, 26, 12, 12, 12);

            var btns = new[]
            {
                StaffUi.Btn("stf_kind_advance", Ui.Orange, (s, e) => NewEntry("advance")),
                StaffUi.Btn("stf_kind_deduction", Ui.Red, (s, e) => NewEntry("deduction")),
                StaffUi.Btn("stf_kind_adjustment", Ui.Blue, (s, e) => NewEntry("adjustment")),
                StaffUi.Btn("stf_kind_settle", Ui.Green, (s, e) => NewEntry("settle")),
                StaffUi.Btn("stf_print", Ui.Gray, (s, e) => LedgerOut(0)),
                StaffUi.Btn("stf_excel", Ui.Green, (s, e) => LedgerOut(1)),
                StaffUi.Btn("stf_csv", Ui.Blue, (s, e) => LedgerOut(2))
            };
            // Without pay rights, all seven buttons, including the exports, are disabled.
            foreach (var b in btns) b.Enabled = _pay;
            panel.Controls.Add(Buttons(btns), 0, 4);

            p.Controls.Add(panel);
            return p;
        }

        private StaffMember SelLedgerPerson()
        {
            return _bal.SelectedItems.Count > 0 ? _bal.SelectedItems[0].Tag as StaffMember : null;
        }

        private void FillLedger()
        {
            // Without pay rights, nothing is loaded and both lists stay empty.
            if (!_pay) return;
            var was = SelLedgerPerson() != null ? SelLedgerPerson().Id : "";
            _entries = StaffDesk.Entries();

            _bal.BeginUpdate(); _bal.Items.Clear();
            foreach (var m in _staff)
            {
                var b = StaffLedger.Of(m.Id, m.Name, _entries);
                // Inactive members are listed only if they have ledger lines. Active members
                // always appear, even with zero balances.
                if (!m.Active && b.Lines.Count == 0) continue;
                var it = new ListViewItem(m.Name);
                it.SubItems.Add(StaffUi.M(b.Advances));
                it.SubItems.Add(StaffUi.M(b.Deductions));
                it.SubItems.Add(StaffUi.M(b.Commission));
                it.SubItems.Add(StaffUi.M(b.Adjustments));
                it.SubItems.Add(StaffUi.M(b.Settled));
                it.SubItems.Add(StaffUi.M(b.Balance));
                if (b.Balance < 0) it.ForeColor = Ui.Red;
                it.Tag = m;
                _bal.Items.Add(it);
                // The previously selected person is re-selected by Id. If they are absent, the
                // first row is selected next.
                if (m.Id == was) it.Selected = true;
            }
            _bal.EndUpdate();
            if (_bal.SelectedItems.Count == 0 && _bal.Items.Count > 0) _bal.Items[0].Selected = true;
            // Called directly so the entry list matches the refreshed balances even when selection
            // events did not refill it.
            FillEntries();
        }

        private void FillEntries()
        {
            var m = SelLedgerPerson();
            _ent.BeginUpdate(); _ent.Items.Clear();
            if (m != null)
            {
                var b = StaffLedger.Of(m.Id, m.Name, _entries);
                // Each line pairs an entry with a value shown in the balance column.
                foreach (var kv in b.Lines)
                {
                    var e = kv.Key;
                    // The entry moment is converted to the local time zone before Stamps.Local and
                    // Fmt format it.
                    var it = new ListViewItem(Fmt.DateTimeShown(Stamps.Local(TimeZoneInfo.ConvertTime(e.Moment, TimeZoneInfo.Local))));
                    // The kind label key is built as "stf_kind_" plus the entry kind. Drawer
                    // entries get an extra note.
                    it.SubItems.Add(L.T("stf_kind_" + e.Kind) + (e.Drawer ? " · " + L.T("stf_from_drawer") : ""));
                    it.SubItems.Add(e.Note);
                    it.SubItems.Add(StaffUi.M(e.Signed));
                    it.SubItems.Add(StaffUi.M(kv.Value));
                    it.SubItems.Add(e.By);
                    _ent.Items.Add(it);
                }
                _entHead.Text = m.Name + "   ·   " + L.T("stf_balance") + ": " + StaffUi.M(b.Balance);
            }
            else _entHead.Text = "";
            _ent.EndUpdate();
        }

        /// <summary>
        /// Needs a selected person. The ledger is refreshed after the dialog closes whatever its
        /// result.
        /// </summary>
        private void NewEntry(string kind)
        {
            var m = SelLedgerPerson();
            if (m == null) { BigMsg.Info(this, L.T("stf_pick_person")); return; }
            using (var f = new LedgerEntryForm(m, kind)) f.ShowDialog(this);
            FillLedger();
        }

        private void LedgerOut(int how)
        {
            var m = SelLedgerPerson();
            if (m == null) { BigMsg.Info(this, L.T("stf_pick_person")); return; }
            // Uses the cached _entries from the last FillLedger, with the same local-time
            // formatting as the entry list.
            var secs = StaffExport.Ledger(StaffLedger.Of(m.Id, m.Name, _entries), StaffUi.T,
                at => Fmt.DateTimeShown(Stamps.Local(TimeZoneInfo.ConvertTime(at, TimeZoneInfo.Local))));
            var title = StaffUi.Title(L.T("stf_ledger"));
            // 0 prints, 1 exports to Excel and 2 exports to CSV. The export file name carries
            // today's date rather than a period.
            if (how == 0) StaffUi.Print(this, secs, title);
            else StaffUi.Export(this, secs, title, "staff-ledger-" + StaffUi.FileDate(Host.Clock.Now.Date), how == 1);
        }
    }
}
