/*
 * Shows tax totals for a chosen date range and lets the user settle, edit or cancel settlements,
 * print the report and export it. A period button, the range pickers or a test hook calls SetKind,
 * which resolves the dates into the pickers and calls Reload. Reload rebuilds the report, reloads
 * every settlement and computes their status, then Fill pushes all three into the tiles, the note
 * panel, the lists and the chart. The fields _report, _st and _all are the shared state that
 * printing, exporting and settling read. Each action that writes to TaxStore ends with Reload so
 * the screen matches the stored data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZalteRio
{
    public class TaxReportForm : Form
    {
        /// <summary>
        /// Hold both the range the user typed and the range SetKind resolves, because SetKind
        /// writes the resolved dates back into them.
        /// </summary>
        private DateTimePicker _from, _to;
        /// <summary>
        /// The report is built with or without categories depending on this box, and Fill shows or
        /// hides the category tab to match it.
        /// </summary>
        private CheckBox _cats;
        private Label _period;
        /// <summary>
        /// _tReceiptsTitle is the title label of the receipts tile. Fill rewrites it each time to
        /// add the void and return counts.
        /// </summary>
        private Label _tVat, _tService, _tBase, _tReceipts, _tReceiptsTitle;
        // Why not ListBox: six long Arabic lines, a ListBox paints eight
        // rows in Segoe UI and cuts the last one in half. A wrapping flow
        // panel of AutoSize labels never clips and never scrolls sideways.
        private FlowLayoutPanel _status;
        /// <summary>
        /// Kept so LayoutStatus can set the height of row 3 once it has measured the notes.
        /// </summary>
        private TableLayoutPanel _root;
        /// <summary>
        /// Stays null until the first Fill. The SizeChanged handler and LayoutStatus both check it
        /// so that no layout runs before there is anything to show.
        /// </summary>
        private List<TaxNote> _notes;
        /// <summary>
        /// Guard against re-entry. Changing the status row height resizes _status, which raises
        /// SizeChanged and would call LayoutStatus again while it is still running.
        /// </summary>
        private bool _laying;
        private TabControl _tabs;
        private ListView _lvRates, _lvDays, _lvCats, _lvSettled;
        private BarChart _chDays;
        /// <summary>
        /// Built once but added to _tabs only while categories are on. Fill inserts and removes it.
        /// </summary>
        private TabPage _catPage;

        /// <summary>
        /// The current period kind. Fill reads it to decide whether the period label gets a
        /// quarter-name prefix.
        /// </summary>
        private string _kind = "this_month";
        /// <summary>
        /// _report, _st and _all are replaced together in Reload. Every later read, such as
        /// printing, exporting or proposing a settlement, uses the last successful load.
        /// </summary>
        private TaxReport _report;
        private TaxStatus _st;
        private List<TaxSettlement> _all = new List<TaxSettlement>();
        /// <summary>
        /// Binds shortcut keys to buttons and collects the lines shown by the F1 help.
        /// </summary>
        private readonly KeyMap _km = new KeyMap();

        /// <summary>The one way to open the screen, so every door into it
        /// checks the licence, cloud mode and permission the same way.</summary>
        public static void Open(IWin32Window owner)
        {
            // The licence is checked first. A locked feature shows its notice and goes no further,
            // not even to the cloud page.
            if (!License.Allows("tax_report")) { License.ShowLocked(owner, "tax_report"); return; }
            // In cloud mode the report opens as a web page and no local form is created.
            if (Store.CloudMode) { CloudLink.OpenWeb(owner, "reports/tax"); return; }
            // Settling locks the days, so this is the money-reports door.
            if (!Ui.Require(owner, "money_reports")) return;
            // The form is shown modally and disposed when the dialog closes.
            using (var f = new TaxReportForm()) f.ShowDialog(owner);
        }

        public TaxReportForm()
        {
            // BuildUi must run before SetKind, because SetKind reads the date pickers and Fill
            // writes into every control built there.
            Ui.Setup(this, true);
            Text = L.T("tax_title");
            BuildUi();
            SetKind("this_month");
        }

        private void BuildUi()
        {
            // Fixed rows around one stretching row for the tabs; the status
            // row is resized to its content by LayoutStatus.
            var root = Ui.Table(1, 6);
            // Six rows: period buttons, range, tiles, status notes, tabs and actions. Row 3 starts
            // at 104, and LayoutStatus replaces it with an absolute height fitted to the notes.
            Ui.Rows(root, new float[] { 60, 54, 92, 104, -100, 62 });
            root.Padding = new Padding(8);

            var header = Ui.Table(10, 1);
            // Each period button goes into the column equal to its index in TaxPeriod.Kinds.
            // Columns 8 and 9 hold the close and help buttons.
            Ui.Cols(header, new float[] { -12, -12, -12, -12, -9, -9, -9, -12, 0, 0 });
            string[] kinds = TaxPeriod.Kinds;
            for (int i = 0; i < kinds.Length; i++)
            {
                // A per-iteration copy is needed. A lambda that captured the loop variable i would
                // see its final value, not the value for its own button.
                string kind = kinds[i];
                // The first four kinds are drawn blue and the rest gray.
                Button b = Ui.Btn(L.T("tax_" + kind), 11.5f, i < 4 ? Ui.Blue : Ui.Gray,
                    Color.White, (s, e) => SetKind(kind));
                b.Dock = DockStyle.Fill;
                header.Controls.Add(b, i, 0);
            }
            Button close = Ui.Btn(L.T("close"), 13, Ui.Red, Color.White, (s, e) => Close());
            close.Dock = DockStyle.Fill;
            close.MinimumSize = new Size(120, 0);
            header.Controls.Add(close, 8, 0);
            // One place for "what can I do here", not dotted text in every
            // caption.
            Button help = Shortcuts.HelpBtn(this, L.T("tax_title"), _km);
            help.Anchor = AnchorStyles.None;
            header.Controls.Add(help, 9, 0);
            // Makes close the form's cancel button, in addition to the Escape handling in
            // ProcessCmdKey.
            CancelButton = close;
            root.Controls.Add(header, 0, 0);

            var range = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(4, 6, 4, 0) };
            range.Controls.Add(Small(L.T("tax_from")));
            _from = Picker(); range.Controls.Add(_from);
            range.Controls.Add(Small(L.T("tax_to")));
            _to = Picker(); range.Controls.Add(_to);
            // Forces the custom kind, so SetKind resolves the period from the dates now in the
            // pickers.
            Button apply = Ui.Btn(L.T("tax_show"), 11, Ui.Blue, Color.White, (s, e) => SetKind("custom"));
            apply.Size = new Size(110, 40);
            range.Controls.Add(apply);
            _cats = new CheckBox { Text = L.T("tax_with_categories"), AutoSize = true, Font = Ui.F(11.5f), Margin = new Padding(12, 10, 4, 0) };
            // Toggling rebuilds the report, because TaxStore.Build takes the category flag.
            _cats.CheckedChanged += (s, e) => Reload();
            range.Controls.Add(_cats);
            _period = Small("");
            _period.ForeColor = Ui.Gray;
            _period.Font = Ui.F(12, true);
            range.Controls.Add(_period);
            root.Controls.Add(range, 0, 1);

            var tiles = Ui.Table(4, 1);
            Ui.Cols(tiles, new float[] { -25, -25, -25, -25 });
            _tVat = Tile(tiles, 0, L.T("tax_net_vat"), Ui.Green);
            _tService = Tile(tiles, 1, L.T("tax_net_service"), Color.FromArgb(0, 121, 107));
            _tBase = Tile(tiles, 2, L.T("tax_net_base"), Ui.Blue);
            _tReceipts = Tile(tiles, 3, L.T("tax_receipts"), Ui.Gray);
            // Tile places its title label at cell (0,0) of its own table. Reaching it through the
            // value label's parent lets Fill rewrite the receipts title.
            _tReceiptsTitle = (Label)((TableLayoutPanel)_tReceipts.Parent).GetControlFromPosition(0, 0);
            root.Controls.Add(tiles, 0, 2);

            // Sized to its content at runtime, so a warning about edited
            // days stays readable while the window is open.
            _status = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, Dock = DockStyle.Fill, BackColor = Ui.Panel,
                Padding = new Padding(10, 6, 10, 6), Margin = new Padding(4, 6, 4, 2),
                RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No,
            };
            // Re-wraps the notes at the new width whenever the panel is resized after the first
            // Fill.
            _status.SizeChanged += (s, e) => { if (_notes != null) LayoutStatus(); };
            root.Controls.Add(_status, 0, 3);
            // Assigned only after the status row exists. LayoutStatus skips the row resize while
            // _root is null.
            _root = root;

            _tabs = new TabControl();
            _tabs.Dock = DockStyle.Fill;
            _tabs.Font = Ui.F(12, true);
            _tabs.ItemSize = new Size(190, 40);
            _tabs.SizeMode = TabSizeMode.Fixed;
            _tabs.RightToLeftLayout = L.IsRtl;
            _tabs.Margin = new Padding(0, 6, 0, 0);

            _lvRates = Ui.BigList(12, 30);
            foreach (string c in new[] { "tax_rate", "tax_receipts", "tax_sales_before", "tax_vat_collected", "tax_back_vat_short", "tax_net_vat", "tax_net_service" })
                _lvRates.Columns.Add(L.T(c), c == "tax_rate" ? 190 : 185, c == "tax_rate" ? HorizontalAlignment.Left : HorizontalAlignment.Center);
            TabPage pRates = new TabPage(L.T("tax_by_rate"));
            pRates.Controls.Add(_lvRates);
            _tabs.TabPages.Add(pRates);

            _lvDays = Ui.BigList(12, 30);
            foreach (string c in new[] { "tax_day_col", "tax_receipts", "tax_back_short", "tax_net_base", "tax_net_vat", "tax_net_service" })
                _lvDays.Columns.Add(L.T(c), c == "tax_day_col" ? 130 : 125, c == "tax_day_col" ? HorizontalAlignment.Left : HorizontalAlignment.Center);
            // The chart sits beside the day list in a 62/38 split and plots net VAT per day.
            _chDays = new BarChart { BarColor = Ui.Green, Margin = new Padding(6, 0, 0, 0) };
            TabPage pDays = new TabPage(L.T("tax_by_day"));
            var daysLayout = Ui.Table(2, 1);
            Ui.Cols(daysLayout, new float[] { -62, -38 });
            daysLayout.Controls.Add(_lvDays, 0, 0);
            daysLayout.Controls.Add(_chDays, 1, 0);
            pDays.Controls.Add(daysLayout);
            _tabs.TabPages.Add(pDays);

            _lvCats = Ui.BigList(12, 30);
            foreach (string c in new[] { "tax_category", "tax_net_base", "tax_net_vat", "tax_net_service" })
                _lvCats.Columns.Add(L.T(c), c == "tax_category" ? 240 : 210, c == "tax_category" ? HorizontalAlignment.Left : HorizontalAlignment.Center);
            // Not added to _tabs here. Fill inserts it at index 2 when categories are checked.
            _catPage = new TabPage(L.T("tax_by_category"));
            _catPage.Controls.Add(_lvCats);

            TabPage pSettled = new TabPage(L.T("tax_settlements"));
            var settledLayout = Ui.Table(1, 2);
            Ui.Rows(settledLayout, new float[] { -100, 58 });
            _lvSettled = Ui.BigList(12, 30);
            foreach (string c in new[] { "tax_from", "tax_to", "tax_paid_on", "tax_amount", "tax_reference", "tax_when_settled", "tax_status" })
                _lvSettled.Columns.Add(L.T(c), c == "tax_when_settled" ? 420 : c == "tax_reference" ? 190 : c == "tax_status" ? 230 : 125, HorizontalAlignment.Center);
            // Double-click does the same as the edit button.
            _lvSettled.DoubleClick += (s, e) => EditSelected();
            settledLayout.Controls.Add(_lvSettled, 0, 0);
            var settledActions = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Button edit = Ui.Btn(L.T("tax_edit"), 11, Ui.Blue, Color.White, (s, e) => EditSelected());
            edit.Size = new Size(170, 46);
            settledActions.Controls.Add(edit);
            Button undo = Ui.Btn(L.T("tax_cancel_settle"), 11, Ui.Red, Color.White, (s, e) => UndoSelected());
            undo.Size = new Size(200, 46);
            settledActions.Controls.Add(undo);
            settledLayout.Controls.Add(settledActions, 0, 1);
            pSettled.Controls.Add(settledLayout);
            _tabs.TabPages.Add(pSettled);
            root.Controls.Add(_tabs, 0, 4);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Button settle = Ui.Btn(L.T("tax_settle"), 12, Ui.Green, Color.White, (s, e) => Settle());
            settle.Size = new Size(300, 50);
            // Bind returns the button it registers, so F2 triggers settle. Ctrl+P prints A4 and
            // Ctrl+E exports Excel; the thermal print and CSV buttons get no key.
            actions.Controls.Add(_km.Bind(Keys.F2, settle));
            Button a4 = Ui.Btn(L.T("tax_print_a4"), 12, Ui.Gray, Color.White, (s, e) => PrintA4());
            a4.Size = new Size(150, 50);
            actions.Controls.Add(_km.Bind(Keys.Control | Keys.P, a4));
            Button thermal = Ui.Btn(L.T("tax_print_80"), 12, Ui.Gray, Color.White, (s, e) => PrintThermal());
            thermal.Size = new Size(250, 50);
            actions.Controls.Add(thermal);
            Button xlsx = Ui.Btn(L.T("tax_export_xlsx"), 12, Ui.Gray, Color.White, (s, e) => Export(true));
            xlsx.Size = new Size(120, 50);
            actions.Controls.Add(_km.Bind(Keys.Control | Keys.E, xlsx));
            Button csv = Ui.Btn(L.T("tax_export_csv"), 12, Ui.Gray, Color.White, (s, e) => Export(false));
            csv.Size = new Size(110, 50);
            actions.Controls.Add(csv);
            root.Controls.Add(actions, 0, 5);

            Controls.Add(root);

            // These two keys are only listed for the help screen. ProcessCmdKey handles them
            // itself.
            _km.Note(Keys.Escape, "Esc", L.T("sc_close"));
            _km.Note(Keys.F1, "F1", L.T("sc_help"));
        }

        private Label Small(string text)
        {
            // Auto-sized and undocked, so the flow panel places the label by its own size next to
            // the pickers.
            var l = Ui.Lbl(text, 12, false, ContentAlignment.MiddleLeft);
            l.AutoSize = true;
            l.Dock = DockStyle.None;
            l.Margin = new Padding(8, 8, 8, 0);
            return l;
        }

        private DateTimePicker Picker()
        {
            // A fixed year-month-day format, whatever the culture's own date pattern is.
            return new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd",
                Font = Ui.F(13), Width = 170, RightToLeftLayout = L.IsRtl,
            };
        }

        /// <summary>
        /// Builds a coloured tile with a title row (38) over a value row (62) in the given column
        /// and returns the value label for Fill to update. The text colour comes from Ui.On(color)
        /// when Ui.Fresh is set and is white otherwise.
        /// </summary>
        private Label Tile(TableLayoutPanel parent, int col, string title, Color color)
        {
            var p = Ui.Table(1, 2);
            Ui.Rows(p, new float[] { -38, -62 });
            p.BackColor = color;
            p.Margin = new Padding(4);
            Color fg = Ui.Fresh ? Ui.On(color) : Color.White;
            Label t = Ui.Lbl(title, 11, false, ContentAlignment.MiddleCenter);
            t.ForeColor = fg;
            Label v = Ui.Lbl("", 19, true, ContentAlignment.MiddleCenter);
            v.ForeColor = fg;
            p.Controls.Add(t, 0, 0);
            p.Controls.Add(v, 0, 1);
            parent.Controls.Add(p, col, 0);
            return v;
        }

        public void SetKind(string kind)
        {
            _kind = kind;
            DateTime from, to;
            // The key comes from the current start date. Month and quarter kinds therefore resolve
            // around the period that contains the date shown in the From picker.
            DateTime pivot = _from.Value.Date;
            // Month and quarter take a period key; every other kind takes
            // the date itself.
            string key = kind == "month" ? TaxPeriod.MonthKey(pivot)
                : kind == "quarter" ? TaxPeriod.QuarterKey(pivot) : Fmt.Date(pivot);
            // Resolve receives the kind, the key, both picker dates and today, and returns the
            // final range. That range is written back before Reload reads the pickers.
            TaxPeriod.Resolve(kind, key, _from.Value.Date, _to.Value.Date, Host.Clock.Today, out from, out to);
            _from.Value = from;
            _to.Value = to;
            Reload();
        }

        public void Reload()
        {
            // Reads the pickers and not _kind, so Reload can be called directly after the category
            // box changes and keeps the same range.
            DateTime from = _from.Value.Date;
            DateTime to = _to.Value.Date;
            try
            {
                // If anything throws, the error is logged and shown, and the method returns before
                // Fill. The screen keeps the values from the previous successful load.
                _report = TaxStore.Build(from, to, _cats.Checked);
                _all = TaxStore.Load();
                _st = TaxStore.Status(_report, _all);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
                return;
            }
            Fill();
        }

        /// <summary>
        /// Amounts are kept as whole piastres (long). This turns one into formatted money text for
        /// a list cell.
        /// </summary>
        private static string M(long p) { return Fmt.Money(Money.FromPiastres(p)); }

        private void Fill()
        {
            TaxReport r = _report;
            TaxTotals t = r.Total;
            // All three quarter kinds get a prefix built from the quarter number and year of the
            // report start, followed by the period text.
            string prefix = _kind == "quarter" || _kind == "this_quarter"
                || _kind == "last_quarter"
                ? L.T("tax_q_name", TaxPeriod.QuarterOf(r.From), r.From.Year) + "  ·  " : "";
            _period.Text = prefix + TaxExport.PeriodText(r);

            _tVat.Text = Fmt.MoneyCur(Money.FromPiastres(t.NetVat));
            _tService.Text = Fmt.MoneyCur(Money.FromPiastres(t.NetService));
            _tBase.Text = Fmt.MoneyCur(Money.FromPiastres(t.NetBase));
            _tReceipts.Text = t.Receipts.ToString(Fmt.Inv);
            // The receipts title also carries the void and return counts, because the tile itself
            // has room for a single number.
            _tReceiptsTitle.Text = L.T("tax_receipts") + "  ·  " + L.T("tax_voids") + " " + t.Voids.ToString(Fmt.Inv)
                + "  ·  " + L.T("tax_returns") + " " + t.Returns.ToString(Fmt.Inv);

            List<TaxNote> notes = TaxExport.Notes(r, _st, L.IsArabic);
            // Both inserts go to index 0, so when a secondary till shows an empty period the
            // secondary note ends up first and the empty note second, above the notes from
            // TaxExport.
            if (r.Total.Records == 0) notes.Insert(0, new TaxNote("info", L.T("tax_empty")));
            if (TillLink.IsSecondary) notes.Insert(0, new TaxNote("info", L.T("tax_secondary")));
            // Notes about returns of sales from earlier periods come after the notes from
            // TaxExport, and only when there are any.
            if (r.BackOfEarlier > 0)
                notes.Add(new TaxNote("info", L.T("tax_back_earlier", TaxExport.Ni(r.BackOfEarlier), TaxExport.Mi(r.BackOfEarlierVat))));
            // Sent to the tax system is not the same as accepted by it, so
            // the counts come as a note, and only when e-invoicing is on.
            if (r.EtaOn)
                notes.Add(new TaxNote("info", L.T("tax_eta") + ": "
                    + L.T("tax_eta_sent") + " " + TaxExport.Ni(r.EtaAccepted) + " · "
                    + L.T("tax_eta_pending") + " " + TaxExport.Ni(r.EtaPending) + " · "
                    + L.T("tax_eta_rejected") + " " + TaxExport.Ni(r.EtaRejected) + " · "
                    + L.T("tax_eta_not") + " " + TaxExport.Ni(r.EtaNotSent)
                    + " — " + L.T("tax_eta_note")));
            // Stored before layout so later resizes can rebuild the same notes without calling
            // Fill again.
            _notes = notes;
            LayoutStatus();

            _lvRates.BeginUpdate();
            _lvRates.Items.Clear();
            // One row per rate key, labelled by TaxExport.RateLabel. A bold total row on the
            // background colour follows the rates.
            foreach (KeyValuePair<long, TaxTotals> kv in r.Rates)
            {
                TaxTotals x = kv.Value;
                _lvRates.Items.Add(Row(TaxExport.RateLabel(kv.Key, L.IsArabic), x.Receipts.ToString(Fmt.Inv),
                    M(x.NetBase), M(x.SalesVat), M(x.BackVat), M(x.NetVat), M(x.NetService)));
            }
            ListViewItem total = Row(L.T("tax_total_row"), t.Receipts.ToString(Fmt.Inv),
                M(t.NetBase), M(t.SalesVat), M(t.BackVat), M(t.NetVat), M(t.NetService));
            total.Font = Ui.F(12, true);
            total.BackColor = Ui.Bg;
            _lvRates.Items.Add(total);
            _lvRates.EndUpdate();

            _lvDays.BeginUpdate();
            _lvDays.Items.Clear();
            List<string> labels = new List<string>();
            List<decimal> bars = new List<decimal>();
            Dictionary<string, bool> changed = new Dictionary<string, bool>();
            // The set of days that changed after settling, taken from the status. It gives the day
            // rows their warning marks.
            foreach (TaxDayChange ch in _st.Changes) changed[ch.Day] = true;
            foreach (KeyValuePair<string, TaxTotals> kv in r.Days)
            {
                TaxTotals d = kv.Value;
                // The second count column combines voids and returns.
                ListViewItem li = Row(kv.Key, d.Receipts.ToString(Fmt.Inv), (d.Voids + d.Returns).ToString(Fmt.Inv),
                    M(d.NetBase), M(d.NetVat), M(d.NetService));
                bool covered = false;
                // A day counts as covered when any settlement in range covers its parsed date.
                foreach (TaxSettlement s in _st.InRange)
                    if (s.Covers(Fmt.ParseDate(kv.Key))) { covered = true; break; }
                // Colour precedence: a changed day is red with a warning sign even when covered;
                // otherwise a covered day is green; otherwise a day with no records is gray.
                if (changed.ContainsKey(kv.Key)) { li.ForeColor = Ui.Red; li.Text += "  ⚠"; }
                else if (covered) { li.ForeColor = Ui.GreenText; }
                else if (d.Records == 0) li.ForeColor = Ui.Gray;
                _lvDays.Items.Add(li);
                // Bar labels are cut from the day key, keeping characters from index 8 when the
                // range has more than seven days and from index 5 otherwise, so longer ranges get
                // shorter labels.
                labels.Add(r.Days.Count > 7 ? kv.Key.Substring(8) : kv.Key.Substring(5));
                bars.Add(Money.FromPiastres(d.NetVat));
            }
            _lvDays.EndUpdate();
            _chDays.SetData(labels, bars);

            // Inserted at index 2, after the rate and day tabs and before settlements. The
            // Contains checks make repeated Fills add or remove it only once.
            if (_cats.Checked && !_tabs.TabPages.Contains(_catPage)) _tabs.TabPages.Insert(2, _catPage);
            if (!_cats.Checked && _tabs.TabPages.Contains(_catPage)) _tabs.TabPages.Remove(_catPage);
            _lvCats.BeginUpdate();
            _lvCats.Items.Clear();
            List<KeyValuePair<string, TaxTotals>> cats = new List<KeyValuePair<string, TaxTotals>>(r.Categories);
            // Sorted by net base from largest to smallest. The list is filled even while its tab
            // is hidden.
            cats.Sort((a, b) => b.Value.NetBase.CompareTo(a.Value.NetBase));
            foreach (KeyValuePair<string, TaxTotals> kv in cats)
                _lvCats.Items.Add(Row(TaxExport.CategoryName(kv.Key, L.IsArabic),
                    M(kv.Value.NetBase), M(kv.Value.NetVat), M(kv.Value.NetService)));
            _lvCats.EndUpdate();

            // Settlements are filled last, because they read _st and _all that Reload just
            // replaced.
            FillSettled();
        }

        /// <summary>Redraws the status panel for the current width. The
        /// notes are kept and this re-runs on resize and when the warning
        /// appears or disappears, so no stale label survives.</summary>
        private void LayoutStatus()
        {
            // Returns when called again during its own run, and before any notes exist.
            if (_laying || _notes == null) return;
            _laying = true;
            try
            {
                _status.SuspendLayout();
                // Old labels are disposed, not only removed, since a new set is created on every
                // layout.
                Ui.DisposeChildren(_status);
                // The wrap width leaves room for padding, a vertical scroll bar and 8 pixels, with
                // a floor of 320. For example, a 900 wide client with 20 of padding and a 17 pixel
                // scroll bar gives 900-20-17-8 = 855.
                int width = Math.Max(320, _status.ClientSize.Width - _status.Padding.Horizontal
                    - SystemInformation.VerticalScrollBarWidth - 8);
                // Starts from the vertical padding (6+6) plus 4, which is 16, and adds each
                // label's height and vertical margin.
                int used = _status.Padding.Vertical + 4;
                foreach (TaxNote n in _notes)
                {
                    var la = new Label
                    {
                        AutoSize = true, MaximumSize = new Size(width, 0), UseMnemonic = false,
                        Margin = new Padding(0, 2, 0, 2),
                        RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No,
                        TextAlign = L.IsRtl ? ContentAlignment.TopRight : ContentAlignment.TopLeft,
                    };
                    // Each note kind sets the label's font and colour. Changed-day titles get a
                    // warning sign and extra top margin, changed days get a bullet and indent, and
                    // any other kind, such as info, is small and gray.
                    switch (n.Kind)
                    {
                        case "unsettled":
                            la.Font = Ui.F(13.5f, true); la.ForeColor = Ui.OrangeText; la.Text = n.Text; break;
                        case "all_settled":
                            la.Font = Ui.F(12.5f, true); la.ForeColor = Ui.GreenText; la.Text = n.Text; break;
                        case "none":
                            la.Font = Ui.F(12.5f, true); la.ForeColor = Ui.Text; la.Text = n.Text; break;
                        case "changed_title":
                            la.Font = Ui.F(11.5f, true); la.ForeColor = Ui.Red; la.Text = "⚠  " + n.Text;
                            la.Margin = new Padding(0, 6, 0, 2); break;
                        case "changed":
                            la.Font = Ui.F(11.5f); la.ForeColor = Ui.Red; la.Text = "•  " + n.Text;
                            la.Padding = new Padding(18, 0, 18, 0); break;
                        default:
                            la.Font = Ui.F(10.5f); la.ForeColor = Ui.Gray; la.Text = n.Text; break;
                    }
                    _status.Controls.Add(la);
                    // For example, three labels 20 high with the default 2+2 margin give used = 16
                    // + 3 × 24 = 88.
                    used += la.PreferredSize.Height + la.Margin.Vertical;
                }
                _status.ResumeLayout(true);
                // The row becomes used plus the panel's own vertical margin (6+2), capped at 190.
                // The 88 above gives 96. Taller content scrolls inside the panel.
                if (_root != null && _root.RowStyles.Count > 3)
                    _root.RowStyles[3] = new RowStyle(SizeType.Absolute,
                        Math.Min(190, used + _status.Margin.Vertical));
            }
            finally { _laying = false; }
        }

        /// <summary>The notes as last computed, for tests that must not
        /// parse rendered text back out of the panel.</summary>
        public List<TaxNote> StatusNotes
        {
            get { return _notes; }
        }

        /// <summary>How many lines the panel actually holds right now.
        /// Tests read this instead of scraping control text, so a line
        /// that is not drawn at all still fails.</summary>
        public int StatusLabelCount
        {
            // After LayoutStatus this is one label per note.
            get { return _status.Controls.Count; }
        }

        private void FillSettled()
        {
            _lvSettled.BeginUpdate();
            _lvSettled.Items.Clear();
            // Every settlement is shown, not only those in range, newest start first. The sort
            // works on a copy so _all keeps its stored order.
            List<TaxSettlement> sorted = new List<TaxSettlement>(_all);
            sorted.Sort((a, b) => b.From.CompareTo(a.From));
            foreach (TaxSettlement s in sorted)
            {
                ListViewItem li = Row(Fmt.Date(s.From), Fmt.Date(s.To), Fmt.DateOrEmpty(s.PaidOn),
                    M(s.Amount), s.Reference, L.T("tax_snapshot", TaxExport.Mi(s.Vat), TaxExport.Mi(s.Service), TaxExport.Ni(s.Receipts)),
                    L.T(s.Cancelled ? "tax_st_cancelled" : "tax_st_paid"));
                // The Tag carries the settlement that Selected returns for edit and undo.
                li.Tag = s;
                if (s.Cancelled) li.ForeColor = Ui.Gray;
                // A settlement whose days changed turns red and its status column (index 6) says
                // changed. This overrides the gray of a cancelled one.
                foreach (TaxDayChange ch in _st.Changes)
                    if (ch.SettlementId == s.Id) { li.ForeColor = Ui.Red; li.SubItems[6].Text = L.T("tax_st_changed"); break; }
                _lvSettled.Items.Add(li);
            }
            if (sorted.Count == 0)
            {
                // A placeholder row with no Tag, so Selected returns null for it and edit and undo
                // do nothing.
                ListViewItem li = new ListViewItem(L.T("tax_no_settlements"));
                li.ForeColor = Ui.Gray;
                _lvSettled.Items.Add(li);
            }
            _lvSettled.EndUpdate();
        }

        private static ListViewItem Row(params string[] cells)
        {
            // A null cell becomes an empty one, so every later column keeps
            // its place.
            ListViewItem li = new ListViewItem(cells[0] ?? "");
            for (int i = 1; i < cells.Length; i++) li.SubItems.Add(cells[i] ?? "");
            return li;
        }

        private void Settle()
        {
            // A secondary till does not hold the ledger, so it cannot settle.
            if (TillLink.IsSecondary) { BigMsg.Info(this, L.T("tax_secondary")); return; }
            // The permission is checked again here, not only when the screen opens.
            if (!Ui.Require(this, "money_reports")) return;
            // The proposed settlement comes from the shown report and status plus today.
            TaxSettlement proposal = TaxSettlements.Proposal(_report, _st, Host.Clock.Today);
            // A null result means the user cancelled the dialog.
            TaxSettlement s = TaxSettleForm.Ask(this, proposal, false);
            if (s == null) return;
            string why;
            TaxSettlement at;
            try { why = TaxStore.Add(s, out at); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
            // A non-empty reason means the store refused. Explain turns it into text, using the
            // settlement returned in at, and nothing reloads.
            if (why.Length > 0) { BigMsg.Info(this, TaxStore.Explain(why, at)); return; }
            Reload();
            BigMsg.Info(this, L.T("tax_saved"));
        }

        private TaxSettlement Selected
        {
            // The first selected row only. A row without a settlement Tag yields null.
            get { return _lvSettled.SelectedItems.Count > 0 ? _lvSettled.SelectedItems[0].Tag as TaxSettlement : null; }
        }

        private void EditSelected()
        {
            TaxSettlement old = Selected;
            // Cancelled settlements cannot be edited.
            if (old == null || old.Cancelled) return;
            if (!Ui.RequireAdmin(this)) { BigMsg.Info(this, L.T("tax_manager_only")); return; }
            TaxSettleForm.Result res;
            // The dialog works on a copy, so cancelling it leaves the listed settlement as it was.
            TaxSettlement s = TaxSettleForm.Ask(this, old.Copy(), true, out res);
            if (s == null) return;
            TaxSettlement at;
            string why;
            // The refresh choice from the dialog is passed on to the store together with the
            // edited settlement.
            try { why = TaxStore.Edit(old.Id, s, res.Refresh, out at); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
            if (why.Length > 0) { BigMsg.Info(this, TaxStore.Explain(why, at)); return; }
            Reload();
            BigMsg.Info(this, L.T("tax_updated"));
        }

        private void UndoSelected()
        {
            TaxSettlement s = Selected;
            if (s == null || s.Cancelled) return;
            if (!Ui.RequireAdmin(this)) { BigMsg.Info(this, L.T("tax_manager_only")); return; }
            // The confirmation names the settlement's start and end dates.
            if (!BigMsg.Confirm(this, L.T("tax_cancel_confirm", TaxExport.Di(s.From), TaxExport.Di(s.To)))) return;
            string why;
            try { why = TaxStore.Cancel(s.Id); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
            // No related settlement exists here, so Explain gets null.
            if (why.Length > 0) { BigMsg.Info(this, TaxStore.Explain(why, null)); return; }
            Reload();
            BigMsg.Info(this, L.T("tax_undone"));
        }

        private string Title
        {
            get
            {
                // When a shop name is set it comes first, then the title and period, for the
                // export document heading.
                string shop = Store.Settings.Get("shop_name", "");
                return (shop.Length > 0 ? shop + " — " : "") + L.T("tax_title") + " — " + TaxExport.PeriodText(_report);
            }
        }

        private void PrintThermal()
        {
            // The print job is named by the report start date. Print errors are logged and shown,
            // and the form stays open.
            try { Receipt.PrintDoc("Tax " + Fmt.Date(_report.From), ThermalDoc(_report, _st)); }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, L.T("print_error", ex.Message), ex);
            }
        }

        /// <summary>
        /// Static, so a thermal document can be built from any report and status without opening
        /// the form.
        /// </summary>
        public static Receipt.DocModel ThermalDoc(TaxReport r, TaxStatus st)
        {
            Receipt.DocModel d = new Receipt.DocModel();
            d.Title = L.T("tax_title");
            d.Subtitle = TaxExport.ForGdi(TaxExport.PeriodText(r), L.IsArabic);
            d.HeaderLeft = L.T("tax_summary");
            d.HeaderRight = L.T("tax_amount");
            foreach (TaxLine line in TaxExport.Thermal(r, st, L.IsArabic))
            {
                Receipt.DocRow row = new Receipt.DocRow();
                // A rule line becomes 24 dashes; any other line passes its left and right text
                // through TaxExport.Plain.
                if (line.Rule) row.Left = new string('-', 24);
                else { row.Left = TaxExport.Plain(line.Left); row.Right = TaxExport.Plain(line.Right); }
                d.Rows.Add(row);
            }
            d.TotalLabel = L.T("tax_net_vat");
            // The document total is the net VAT of the whole report.
            d.TotalValue = Fmt.MoneyCur(Money.FromPiastres(r.Total.NetVat));
            return d;
        }

        private void PrintA4()
        {
            // Uses the same section builder as the export, with the final flag set to false.
            try { TaxA4.Print(TaxExport.Sections(_report, _st, _all, L.IsArabic, false), TaxA4.PageTitle()); }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, L.T("print_error", ex.Message), ex);
            }
        }

        private void Export(bool excel)
        {
            using (SaveFileDialog sd = new SaveFileDialog())
            {
                // Excel, CSV or JSON, all built from the same sections; the
                // JSON is the CSV document passed through CsvFormatExport.
                sd.Filter = excel ? "Excel (*.xlsx)|*.xlsx" : "CSV (*.csv)|*.csv|JSON (*.json)|*.json";
                sd.FileName = TaxExport.FileName(_report, excel ? "xlsx" : "csv");
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    List<TaxSection> doc = TaxExport.Sections(_report, _st, _all, L.IsArabic, true);
                    // FilterIndex is 1-based, so 2 is the JSON entry. The name is forced to .json
                    // and the CSV bytes are converted into JSON.
                    if (!excel && sd.FilterIndex == 2)
                    {
                        sd.FileName = Path.ChangeExtension(sd.FileName, ".json");
                        File.WriteAllBytes(sd.FileName, CsvFormatExport.Convert(
                            TaxExport.Csv(doc, Title), sd.FileName, "json", L.IsArabic));
                    }
                    else
                        File.WriteAllBytes(sd.FileName, excel ? TaxExport.Excel(doc, Title, L.IsArabic) : TaxExport.Csv(doc, Title));
                    // Reports the final file name, including any extension change made for JSON.
                    BigMsg.Info(this, L.T("tax_exported", sd.FileName));
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                    BigMsg.Error(this, ex.Message, ex);
                }
            }
        }

        /// <summary>Read access to what the screen is showing, for the tests.</summary>
        public TaxReport Report { get { return _report; } }
        public TaxStatus Status { get { return _st; } }
        public List<TaxSettlement> Settlements { get { return _all; } }
        /// <summary>
        /// Out-of-range indexes are ignored. Hiding the category tab shifts the settlements tab
        /// from 3 to 2.
        /// </summary>
        public void ShowTab(int i) { if (i >= 0 && i < _tabs.TabCount) _tabs.SelectedIndex = i; }
        /// <summary>
        /// Reloads through CheckedChanged, but only when the value actually changes.
        /// </summary>
        public void SetCategories(bool on) { _cats.Checked = on; }
        /// <summary>
        /// Writes the pickers and then takes the custom path, the same way the show button does.
        /// </summary>
        public void SetRange(DateTime from, DateTime to) { _from.Value = from; _to.Value = to; SetKind("custom"); }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F1 and Escape are handled before the key map. Other keys go to bound buttons, and
            // only unhandled keys reach the base class.
            if (keyData == Keys.F1) { Shortcuts.Show(this, L.T("tax_title"), _km.Help); return true; }
            if (keyData == Keys.Escape) { Close(); return true; }
            if (_km.Handle(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
