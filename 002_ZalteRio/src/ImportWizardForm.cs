/*
 * Runs a two-page import dialog in one window: a start page that lists past import batches and can
 * undo one, and a mapping page for the file being imported. Open checks whether importing is
 * allowed before the form is built. PickFile reads the chosen file into _book and starts a session
 * _s, and ShowMapper then fills the mapping page from that session. Recheck turns the page's
 * controls back into the session's mapping and options and stores the check result in _r, which
 * Run uses to apply the import and return to the start page. The _loading flag keeps change events
 * from re-entering while ShowMapper sets controls from code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using SolsaTec.Devices;

namespace ZalteRio
{
    // The import wizard: pick a file, map its columns to fields, check the
    // rows against the data already there and import. Recent imports are
    // listed on the start page and can be undone from there.
    public sealed class ImportWizardForm : Form
    {
        /// <summary>
        /// Both pages fill the whole form, and ShowStart and ShowMapper switch between them by
        /// toggling which one is visible.
        /// </summary>
        readonly Panel _start;
        readonly Panel _map;
        readonly ListView _history;
        readonly Label _fileLbl;
        readonly Label _summary;
        readonly TableLayoutPanel _rows;
        readonly ListView _preview;
        readonly ListView _issues;
        readonly RadioButton _skip;
        readonly RadioButton _prices;
        readonly RadioButton _all;
        readonly Button _run;
        /// <summary>
        /// Each entry's position matches an item in _kindPick. The empty first entry appears as the
        /// automatic choice and is passed on as an empty kind.
        /// </summary>
        static readonly string[] Kinds = { "", "products", "customers", "suppliers", "stock" };

        /// <summary>
        /// _book is the parsed file and _s is the session built on it. Both are null before a file
        /// is read and are cleared again after Run.
        /// </summary>
        ImpBook _book;
        ImpSession _s;
        /// <summary>
        /// Holds the result of the latest Recheck. It is null after a failed check, which stops
        /// Run.
        /// </summary>
        ImpResult _r;
        /// <summary>
        /// _kindPick on the start page sets the kind before reading and uses the Kinds list. _kind
        /// on the mapping page re-reads the file and is filled from ImpKinds.All, so the two lists
        /// are indexed differently.
        /// </summary>
        readonly ComboBox _kindPick = new ComboBox();
        readonly ComboBox _sheet = new ComboBox();
        readonly ComboBox _kind = new ComboBox();
        /// <summary>
        /// Shown 1-based while the session stores the header row 0-based, so every read subtracts
        /// one and every write adds one.
        /// </summary>
        readonly NumericUpDown _headerRow = new NumericUpDown();
        readonly DateTimePicker _date = new DateTimePicker();
        readonly ProgressBar _bar = new ProgressBar();
        /// <summary>
        /// Holds one box per session column, with index i matching _s.Columns[i]. It is empty until
        /// BuildRows runs.
        /// </summary>
        ComboBox[] _combos = new ComboBox[0];
        /// <summary>
        /// While this is true, the sheet, kind, header-row, radio and mapping handlers do nothing.
        /// This stops ShowMapper's own assignments from firing Restart or Recheck again in a loop.
        /// </summary>
        bool _loading;

        /// <summary>
        /// Applies two gates in order: a non-empty refusal text from the store, then a manager
        /// check. A non-admin may import only while the user list is null or empty.
        /// </summary>
        public static void Open(IWin32Window owner)
        {
            string why = Store.ImportRefusal();
            if (why.Length > 0) { BigMsg.Info(owner, L.T(why)); return; }
            // Imports are manager work; with no PIN holders set up yet the
            // install is still a sole operator.
            if (!Session.IsAdmin && Host.Data.Users != null && Host.Data.Users.Count > 0)
            { BigMsg.Info(owner, L.T("imp_managers_only")); return; }
            // The using block disposes the form once the modal dialog returns.
            using (var dlg = new ImportWizardForm()) dlg.ShowDialog(owner);
        }

        /// <summary>
        /// Builds both pages in code. The start page is left visible, and the history list is
        /// filled at the end.
        /// </summary>
        ImportWizardForm()
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            Text = L.T("imp_title");
            ClientSize = new Size(1120, 780);
            MinimumSize = new Size(900, 640);

            // ---------------- START PAGE ----------------
            _start = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg };
            var st = Ui.Table(1, 6);
            Ui.Rows(st, new[] { 92f, 64f, 50f, 34f, -100f, 56f });
            st.Padding = new Padding(16);
            var intro = Ui.Lbl(L.T("imp_intro"), 11.5f);
            st.Controls.Add(intro, 0, 0);
            var warn = Ui.Lbl(L.T("imp_no_history"), 10.5f);
            warn.ForeColor = Ui.OrangeText;
            st.Controls.Add(warn, 0, 1);

            var pick = Ui.Table(5, 1);
            Ui.Cols(pick, new[] { 200f, 260f, 220f, 190f, -100f });
            pick.Controls.Add(Ui.Lbl(L.T("imp_what"), 12f, true), 0, 0);
            _kindPick.DropDownStyle = ComboBoxStyle.DropDownList;
            _kindPick.Font = Ui.F(11.5f);
            _kindPick.Dock = DockStyle.Fill;
            _kindPick.Margin = new Padding(4, 8, 8, 4);
            foreach (string k in Kinds)
                _kindPick.Items.Add(k.Length == 0 ? L.T("imp_kind_auto") : L.T("imp_kind_" + k));
            _kindPick.SelectedIndex = 0;
            pick.Controls.Add(_kindPick, 1, 0);
            var pickBtn = Ui.Btn(L.T("imp_read"), 12.5f, Ui.Green, Color.White, delegate { PickFile(); });
            pickBtn.Dock = DockStyle.Fill; pickBtn.Margin = new Padding(4);
            pick.Controls.Add(pickBtn, 2, 0);
            // Reuses a label text and strips a trailing colon from it so it reads as a button
            // caption.
            var tpl = Ui.Btn(L.T("imp_templates").TrimEnd(':'), 10.5f, Ui.Gray, Color.White, delegate { SaveTemplate(); });
            tpl.Dock = DockStyle.Fill; tpl.Margin = new Padding(4);
            pick.Controls.Add(tpl, 3, 0);
            st.Controls.Add(pick, 0, 2);

            st.Controls.Add(Ui.Lbl(L.T("imp_history"), 12f, true), 0, 3);
            _history = Ui.BigList(11f, 28);
            _history.Columns.Add(L.T("imp_col_head"), 200);
            _history.Columns.Add(L.T("imp_what"), 160);
            _history.Columns.Add(L.T("imp_col_state"), 380);
            _history.Columns.Add(L.T("imp_findings"), 300);
            st.Controls.Add(_history, 0, 4);

            var tools = Ui.Table(3, 1);
            Ui.Cols(tools, new[] { -100f, 260f, 160f });
            var undo = Ui.Btn(L.T("imp_undo"), 12f, Ui.Red, Color.White, delegate { UndoSelected(); });
            undo.Dock = DockStyle.Fill; undo.Margin = new Padding(4, 8, 4, 4);
            var x1 = Ui.Btn(L.T("cancel"), 12f, Ui.Gray, Color.White, delegate { Close(); });
            x1.Dock = DockStyle.Fill; x1.Margin = new Padding(4, 8, 4, 4);
            tools.Controls.Add(undo, 1, 0);
            tools.Controls.Add(x1, 2, 0);
            st.Controls.Add(tools, 0, 5);
            _start.Controls.Add(st);

            // ---------------- MAPPING PAGE ----------------
            _map = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg, Visible = false };
            var m = Ui.Table(1, 8);
            // The preview grows when the window is maximised.
            Ui.Rows(m, new[] { 34f, 44f, -38f, 24f, -22f, 70f, -26f, 92f });
            m.Padding = new Padding(12);

            _fileLbl = Ui.Lbl("", 11.5f, true);
            m.Controls.Add(_fileLbl, 0, 0);

            var top = Ui.Table(6, 1);
            Ui.Cols(top, new[] { 90f, -40f, 170f, 80f, 110f, -40f });
            top.Controls.Add(Ui.Lbl(L.T("imp_sheet"), 11f), 0, 0);
            Combo(_sheet);
            top.Controls.Add(_sheet, 1, 0);
            top.Controls.Add(Ui.Lbl(L.T("imp_header_row"), 11f), 2, 0);
            // Limits the header row to 1 through 31. ShowMapper clamps to this range because
            // setting a Value above Maximum throws.
            _headerRow.Minimum = 1; _headerRow.Maximum = 31; _headerRow.Font = Ui.F(11f);
            _headerRow.Dock = DockStyle.Fill; _headerRow.Margin = new Padding(2, 8, 8, 2);
            top.Controls.Add(_headerRow, 3, 0);
            top.Controls.Add(Ui.Lbl(L.T("imp_read_as"), 11f), 4, 0);
            Combo(_kind);
            foreach (string k in ImpKinds.All) _kind.Items.Add(L.T("imp_kind_" + k));
            top.Controls.Add(_kind, 5, 0);
            // A sheet change passes -1 rather than the current header row, so the row chosen for
            // the old sheet is not carried over. A kind or header change passes the current row,
            // 0-based.
            _sheet.SelectedIndexChanged += delegate { if (!_loading) Restart(-1); };
            _kind.SelectedIndexChanged += delegate { if (!_loading) Restart((int)_headerRow.Value - 1); };
            _headerRow.ValueChanged += delegate { if (!_loading) Restart((int)_headerRow.Value - 1); };
            m.Controls.Add(top, 0, 1);

            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Ui.Panel,
                Margin = new Padding(0, 0, 0, 6) };
            // Starts with no rows, and BuildRows adds one row per column. AutoSize with Dock Top
            // lets the panel around it scroll when there are many columns.
            _rows = Ui.Table(3, 0);
            _rows.AutoSize = true;
            _rows.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _rows.Dock = DockStyle.Top;
            Ui.Cols(_rows, new[] { -40f, -30f, -30f });
            scroll.Controls.Add(_rows);
            m.Controls.Add(scroll, 0, 2);

            m.Controls.Add(Ui.Lbl(L.T("imp_preview"), 11f, true), 0, 3);
            _preview = Ui.BigList(10f, 24);
            m.Controls.Add(_preview, 0, 4);

            var mode = Ui.Table(4, 2);
            Ui.Cols(mode, new[] { -34f, -33f, -33f, 260f });
            Ui.Rows(mode, new[] { 30f, 34f });
            mode.Controls.Add(Ui.Lbl(L.T("imp_existing"), 11f, true), 0, 0);
            // The first argument is used for the label key and the Tag. Recheck reads the mode
            // from which button is checked, not from Tag.
            _skip = Radio("skip", true);
            _prices = Radio("prices", false);
            _all = Radio("all", false);
            mode.Controls.Add(_skip, 0, 1);
            mode.Controls.Add(_prices, 1, 1);
            mode.Controls.Add(_all, 2, 1);
            mode.Controls.Add(Ui.Lbl(L.T("imp_opening_date"), 10.5f), 3, 0);
            _date.Format = DateTimePickerFormat.Short;
            // Defaults to today. Recheck copies only the date part into the session options.
            _date.Value = Host.Clock.Today;
            _date.Font = Ui.F(11f);
            _date.Dock = DockStyle.Fill;
            _date.Margin = new Padding(2, 4, 8, 2);
            mode.Controls.Add(_date, 3, 1);
            m.Controls.Add(mode, 0, 5);

            _issues = Ui.BigList(10f, 24);
            _issues.Columns.Add(L.T("imp_row", ""), 90);
            _issues.Columns.Add(L.T("imp_col_head"), 160);
            _issues.Columns.Add(L.T("imp_findings"), 760);
            m.Controls.Add(_issues, 0, 6);

            var bot = Ui.Table(5, 2);
            Ui.Cols(bot, new[] { -100f, 170f, 200f, 200f, 140f });
            Ui.Rows(bot, new[] { 40f, 50f });
            _summary = Ui.Lbl("", 11.5f, true);
            // The summary spans all five columns of the first row. The progress bar sits in column
            // 0 of the second row, beside the buttons.
            bot.Controls.Add(_summary, 0, 0); bot.SetColumnSpan(_summary, 5);
            _bar.Dock = DockStyle.Fill; _bar.Margin = new Padding(4, 14, 8, 14);
            _bar.Visible = false;
            bot.Controls.Add(_bar, 0, 1);
            var back = Ui.Btn(L.T("back"), 12f, Ui.Gray, Color.White, delegate { ShowStart(); });
            back.Dock = DockStyle.Fill; back.Margin = new Padding(4);
            var chk = Ui.Btn(L.T("imp_check"), 12f, Ui.Blue, Color.White, delegate { Recheck(); });
            chk.Dock = DockStyle.Fill; chk.Margin = new Padding(4);
            // Stays disabled until Recheck finds that the result can run.
            _run = Ui.Btn(L.T("imp_run"), 13f, Ui.Green, Color.White, delegate { Run(); });
            _run.Dock = DockStyle.Fill; _run.Margin = new Padding(4);
            var no = Ui.Btn(L.T("cancel"), 12f, Ui.Gray, Color.White, delegate { Close(); });
            no.Dock = DockStyle.Fill; no.Margin = new Padding(4);
            bot.Controls.Add(back, 1, 1);
            bot.Controls.Add(chk, 2, 1);
            bot.Controls.Add(_run, 3, 1);
            bot.Controls.Add(no, 4, 1);
            m.Controls.Add(bot, 0, 7);
            _map.Controls.Add(m);

            Controls.Add(_map);
            Controls.Add(_start);
            CancelButton = x1;
            // Fills the list so the start page opens with the recent batches already shown.
            FillHistory();
        }

        /// <summary>
        /// Applies the common drop-down style of the mapping page's top row.
        /// </summary>
        static void Combo(ComboBox c)
        { c.DropDownStyle = ComboBoxStyle.DropDownList; c.Font = Ui.F(11f); c.Dock = DockStyle.Fill; c.Margin = new Padding(2, 8, 8, 2); }

        /// <summary>
        /// Runs Recheck only from the button that becomes checked. The button being unchecked is
        /// ignored, so one click leads to one check.
        /// </summary>
        RadioButton Radio(string mode, bool on)
        {
            var r = new RadioButton { Text = L.T("imp_mode_" + mode), Checked = on, Font = Ui.F(10.5f),
                Dock = DockStyle.Fill, Tag = mode };
            r.CheckedChanged += delegate { if (r.Checked && !_loading) Recheck(); };
            return r;
        }

        /// <summary>
        /// Returns a new context on each call. This means Recheck can set DuplicateOf on its own
        /// copy without it reaching any other call.
        /// </summary>
        static ImpContext Context()
        {
            return new ImpContext
            {
                Country = Host.Country,
                Locale = L.Locale,
                Today = Host.Clock.Today,
                Catalog = delegate(string code) { return CatalogIndex.Find(code); }
            };
        }

        // ---------------- START PAGE ----------------

        void ShowStart() { _map.Visible = false; _start.Visible = true; FillHistory(); }

        /// <summary>
        /// Rebuilds the list from the store each time. Each item's Tag holds its batch, which
        /// UndoSelected reads back.
        /// </summary>
        void FillHistory()
        {
            _history.BeginUpdate();
            _history.Items.Clear();
            foreach (ImpBatch b in Store.ImportStore().LoadBatches())
            {
                // The status text key is "imp_st_" followed by the batch status.
                string st = L.T("imp_st_" + (b.Status == "running" ? "running" : b.Status == "failed" ? "failed" : b.Status));
                // Adds the undo deadline only while the batch can still be undone at the current
                // clock time.
                if (b.CanUndo(Host.Clock.Now)) st = st + " · " + L.T("imp_undo_until", Fmt.DateShown(b.UndoUntil));
                var it = new ListViewItem(Fmt.DateTime(b.At) + "  " + b.FileName);
                it.SubItems.Add(L.T("imp_kind_" + b.Kind));
                it.SubItems.Add(st);
                // Shows the added, updated and skipped counts. When an undo kept some records, it
                // also shows how many were undone against how many were kept.
                it.SubItems.Add(L.T("imp_done", b.Added, b.Updated, b.Skipped)
                    + (b.Kept.Count > 0 ? " · " + L.T("imp_undone", b.UndoneCount, b.Kept.Count) : ""));
                it.Tag = b;
                _history.Items.Add(it);
            }
            _history.EndUpdate();
        }

        /// <summary>
        /// Uses the kind chosen on the start page, and falls back to products when the automatic
        /// choice (index 0) is selected. The file format follows the filter chosen in the dialog:
        /// filter 2 writes CSV, any other writes xlsx.
        /// </summary>
        void SaveTemplate()
        {
            string kind = _kindPick.SelectedIndex > 0 ? Kinds[_kindPick.SelectedIndex] : "products";
            using (var d = new SaveFileDialog())
            {
                d.FileName = ImpTemplates.FileName(kind, "xlsx");
                d.Filter = "Excel|*.xlsx|CSV|*.csv";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string ext = d.FilterIndex == 2 ? "csv" : "xlsx";
                try
                {
                    File.WriteAllBytes(d.FileName, ImpTemplates.Build(kind, L.Locale, ext, Host.Country));
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                    // A write failure is logged and shown, and the dialog stays open on the start
                    // page.
                    BigMsg.Error(this, ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Checks the licence twice. The first check uses the chosen kind before the dialog opens.
        /// The second uses _s.Kind after reading, because the automatic choice can resolve to a
        /// kind that is locked.
        /// </summary>
        void PickFile()
        {
            // Math.Max turns a SelectedIndex of -1 into the automatic entry.
            string kind = Kinds[Math.Max(0, _kindPick.SelectedIndex)];
            string locked = Locked(kind);
            if (locked != null) { BigMsg.Info(this, locked); return; }
            using (var d = new OpenFileDialog())
            {
                d.Title = L.T("imp_file");
                d.Filter = "Excel / CSV|*.xlsx;*.csv;*.tsv;*.txt|All files|*.*";
                d.CheckFileExists = true;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                Cursor = Cursors.WaitCursor;
                try
                {
                    var fi = new FileInfo(d.FileName);
                    // The size is checked before the whole file is loaded into memory. The limit
                    // is shown in whole MiB by integer division, so 20,971,520 bytes shows as 20.
                    if (fi.Length > ImpLimits.Default.MaxFileBytes)
                    { BigMsg.Info(this, L.T("imp_e_too_big", ImpLimits.Default.MaxFileBytes / (1024 * 1024))); return; }
                    byte[] bytes = File.ReadAllBytes(d.FileName);
                    _book = ImpReader.Read(bytes, Path.GetFileName(d.FileName), null);
                    _s = ImpEngine.Start(_book, kind, Context());
                    // No branch is picked in the wizard.
                    _s.Options.Branch = "";
                    locked = Locked(_s.Kind);
                    if (locked != null) { BigMsg.Info(this, locked); return; }
                    ShowMapper();
                }
                catch (ImpFileException fe)
                {
                    BigMsg.Error(this, fe.Text(L.Locale), fe);
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                    BigMsg.Error(this, L.T("import_failed", ex.Message), ex);
                }
                finally { Cursor = Cursors.Default; }
            }
        }

        /// <summary>
        /// Maps each kind to the licence feature it needs. Products and the empty kind have no
        /// feature, so they are never locked. The method returns null when the import is allowed,
        /// or otherwise the text to show.
        /// </summary>
        static string Locked(string kind)
        {
            string feature = kind == "customers" ? "credit" : kind == "suppliers" ? "parties" : kind == "stock" ? "inventory" : null;
            return (feature != null && !License.Allows(feature)) ? License.LockedText(feature) : null;
        }

        /// <summary>
        /// Acts only when exactly one row is selected. A batch that can no longer be undone gets
        /// the "undone" status text if its status is "undone", and the "done" text otherwise.
        /// </summary>
        void UndoSelected()
        {
            if (_history.SelectedItems.Count != 1) return;
            var b = (ImpBatch)_history.SelectedItems[0].Tag;
            if (!b.CanUndo(Host.Clock.Now))
            { BigMsg.Info(this, L.T("imp_st_" + (b.Status == "undone" ? "undone" : "done"))); return; }
            if (!BigMsg.Confirm(this, L.T("imp_undo_confirm"))) return;
            Cursor = Cursors.WaitCursor;
            try
            {
                ImpApply.Undo(b, Store.ImportStore(), Session.Name, L.Locale);
                string msg = L.T("imp_undone", b.UndoneCount, b.Kept.Count);
                if (b.Kept.Count > 0)
                    msg += "\n\n" + L.T("imp_kept_list") + "\n" + string.Join("\n", b.Kept.GetRange(0, Math.Min(12, b.Kept.Count)).ToArray());
                BigMsg.Info(this, msg);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, L.T("import_failed", ex.Message), ex);
            }
            finally { Cursor = Cursors.Default; FillHistory(); }
        }

        // ---------------- MAPPING PAGE ----------------

        void ShowMapper()
        {
            _loading = true;
            try
            {
                var sheet = _book.Sheets[_s.Sheet];
                var saved = ImpProfiles.Get(_s.ProfileId);
                // The data row count is the total rows minus the 0-based header row minus one,
                // floored at 0. With 50 rows and the header at index 0, it shows 49. The format
                // gets the encoding appended when one is known, plus a note when a saved profile
                // matches the session.
                _fileLbl.Text = L.T("imp_file_info", _book.FileName, Math.Max(0, sheet.Rows.Count - _s.HeaderRow - 1), _book.Format
                    + (_book.Encoding.Length > 0 ? " " + _book.Encoding : ""))
                    + (saved != null ? "   ·   " + L.T("imp_profile_found", saved.Shown(delegate(string k) { return L.T(k); })) : "");
                _sheet.Items.Clear();
                foreach (ImpSheet s in _book.Sheets) _sheet.Items.Add(s.Name + " (" + s.Rows.Count + ")");
                _sheet.SelectedIndex = _s.Sheet;
                // Clamps to the control's maximum of 31, because setting Value beyond Maximum
                // throws.
                _headerRow.Value = Math.Min(_headerRow.Maximum, _s.HeaderRow + 1);
                // IndexOf returns -1 for a kind missing from ImpKinds.All, which leaves the box
                // with no selection.
                _kind.SelectedIndex = Array.IndexOf(ImpKinds.All, _s.Kind);
                // Customers and suppliers get a different label for the prices mode.
                _prices.Text = (_s.Kind == "customers" || _s.Kind == "suppliers")
                    ? L.T("imp_mode_prices_p") : L.T("imp_mode_prices");
                BuildRows();
                FillPreview();
            }
            finally { _loading = false; }
            _start.Visible = false;
            _map.Visible = true;
            Recheck();
        }

        // Changing what the reading depends on (sheet, header row, kind)
        // keeps the options already chosen.
        void Restart(int headerRow)
        {
            if (_book == null) return;
            string kind = ImpKinds.All[Math.Max(0, _kind.SelectedIndex)];
            string locked = Locked(kind);
            if (locked != null) { BigMsg.Info(this, locked); return; }
            ImpOptions keep = _s.Options;
            _s = ImpEngine.Restart(_book, Math.Max(0, _sheet.SelectedIndex), headerRow, kind, Context());
            _s.Options = keep;
            ShowMapper();
        }

        // One row per column: the header, what is in the first values and the
        // field it is read as.
        void BuildRows()
        {
            _rows.SuspendLayout();
            Ui.ClearAndDispose(_rows);
            _rows.RowStyles.Clear();
            _rows.RowCount = _s.Columns.Count;
            _combos = new ComboBox[_s.Columns.Count];
            var fields = ImpKinds.Fields(_s.Kind);
            for (int i = 0; i < _s.Columns.Count; i++)
            {
                var c = _s.Columns[i];
                _rows.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
                // A column with an empty header shows its 1-based position, for example "#3".
                var name = Ui.Lbl(c.Header.Length > 0 ? c.Header : "#" + (i + 1), 10.5f, true);
                name.Margin = new Padding(6, 2, 6, 2);
                var vals = Ui.Lbl(string.Join(" · ", c.Samples.ToArray()), 10f);
                vals.ForeColor = Ui.Gray;
                vals.Margin = new Padding(6, 2, 6, 2);
                var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.F(10.5f),
                    Dock = DockStyle.Fill, Margin = new Padding(4, 4, 8, 4) };
                box.Items.Add(L.T("imp_f_ignore"));
                foreach (ImpField f in fields)
                    box.Items.Add(ImpKinds.Label(_s.Kind, f.Key, L.Locale));
                int sel = fields.FindIndex(delegate(ImpField f) { return f.Key == ImpKinds.BaseKey(c.Field); });
                box.SelectedIndex = sel < 0 ? 0 : sel + 1;
                box.SelectedIndexChanged += delegate { if (!_loading) Recheck(); };
                _rows.Controls.Add(name, 0, i);
                _rows.Controls.Add(vals, 1, i);
                _rows.Controls.Add(box, 2, i);
                _combos[i] = box;
            }
            _rows.ResumeLayout(true);
        }

        /// <summary>
        /// Rebuilds the columns, with a row number column first and then one column per session
        /// column. It then adds up to 15 non-blank data rows. Rows shorter than the column count
        /// are padded with empty cells.
        /// </summary>
        void FillPreview()
        {
            _preview.BeginUpdate();
            _preview.Items.Clear();
            _preview.Columns.Clear();
            _preview.Columns.Add("#", 50);
            foreach (ImpColumn c in _s.Columns) _preview.Columns.Add(c.Header.Length > 0 ? c.Header : "#" + (c.Index + 1), 130);
            int shown = 0;
            foreach (var kv in ImpEngine.DataRows(_book, _s))
            {
                if (ImpReader.IsBlank(kv.Value)) continue;
                var it = new ListViewItem(kv.Key.ToString());
                for (int i = 0; i < _s.Columns.Count; i++)
                    it.SubItems.Add(i < kv.Value.Length ? ImpText.Tidy(kv.Value[i]) : "");
                _preview.Items.Add(it);
                if (++shown >= 15) break;
            }
            _preview.EndUpdate();
        }

        // Reads the mapping off the boxes, runs the check again and shows
        // what remains.
        void Recheck()
        {
            if (_s == null) return;
            var fields = ImpKinds.Fields(_s.Kind);
            var map = new string[_combos.Length];
            for (int i = 0; i < _combos.Length; i++)
                map[i] = _combos[i].SelectedIndex <= 0 ? "" : fields[_combos[i].SelectedIndex - 1].Key;
            _s.SetMapping(map);
            // When more than one button reads as checked, "all" wins over "prices", and "prices"
            // wins over "skip".
            _s.Options.Mode = _all.Checked ? "all" : _prices.Checked ? "prices" : "skip";
            _s.Options.OpeningDate = _date.Value.Date;
            _s.Options.Branch = "";
            Cursor = Cursors.WaitCursor;
            try
            {
                ImpContext ctx = Context();
                // Has this file gone in before?
                foreach (ImpBatch old in Store.ImportStore().LoadBatches())
                {
                    if (old.FileHash == _book.Hash && old.Kind == _s.Kind && old.Status == "done")
                    { ctx.DuplicateOf = Fmt.Date(old.At); break; }
                }
                _r = ImpEngine.Check(_book, _s, Store.ImportExisting(), ctx);
                _issues.BeginUpdate();
                _issues.Items.Clear();
                var shown = new List<ImpIssue>(_r.Issues);
                // Sorts errors first, then warnings, then everything else, and orders by row
                // within each rank. A warning on row 3 and an error on row 10 list the error
                // first.
                shown.Sort(delegate(ImpIssue a, ImpIssue b)
                {
                    return Rank(a.Severity) != Rank(b.Severity) ? Rank(a.Severity) - Rank(b.Severity)
                        : a.Row - b.Row;
                });
                foreach (ImpIssue i in shown)
                {
                    // Stops at 300 entries. Because of the sort, the entries dropped are the
                    // lowest-ranked ones.
                    if (_issues.Items.Count >= 300) break;
                    // An issue with Row 0 or below gets an empty row cell.
                    var it = new ListViewItem(new string[] { i.Row > 0 ? "" + i.Row : "", i.Column,
                        i.Text(L.Locale) + "  (" + L.T("imp_sev_" + i.Severity) + ")" });
                    it.ForeColor = i.Severity == "error" ? Ui.Red : i.Severity == "warn" ? Ui.OrangeText : Ui.Gray;
                    _issues.Items.Add(it);
                }
                // A placeholder row tells the user that the check found nothing.
                if (_issues.Items.Count == 0) _issues.Items.Add(new ListViewItem(new string[] { "", "", L.T("imp_findings_none") }));
                _issues.EndUpdate();
                // When there is a blocker, its text replaces the summary. The colour and the Run
                // button both follow CanRun.
                string block = _r.Blocker.Length > 0 ? L.T("imp_b_" + _r.Blocker, _r.BlockerArgs) : "";
                _summary.Text = block.Length > 0 ? block : _r.Summary(_s.Kind, L.Locale);
                _summary.ForeColor = _r.CanRun ? Ui.BlueText : Ui.Red;
                _run.Enabled = _r.CanRun;
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                _r = null;
                _summary.Text = L.T("import_failed", ex.Message);
                _summary.ForeColor = Ui.Red;
                _run.Enabled = false;
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Gives the sort key for a severity: "error" is 0 and "warn" is 1. Any other severity,
        /// including null, is 2.
        /// </summary>
        static int Rank(string s)
        {
            return s == "error" ? 0 : s == "warn" ? 1 : 2;
        }

        // ---------------- IMPORT ----------------

        void Run()
        {
            Recheck();
            if (_r == null || !_r.CanRun) return;
            if (!BigMsg.Confirm(this, L.T("imp_run_confirm", _r.Summary(_s.Kind, L.Locale)))) return;
            // Take a backup first for a big import; if that fails the user
            // may still go on.
            if (_r.Add + _r.Update + _r.Masters > 200)
            {
                try { Store.Log("import: backup first - " + Backup.Create(Store.BackupsDir)); }
                catch (Exception ex)
                {
                    Store.Log(ex);
                    if (!BigMsg.Confirm(this, L.T("mig_backup_failed", Migrate.Why(ex)))) return;
                }
            }
            _bar.Visible = true;
            _bar.Value = 0;
            // The page is disabled because the progress callback pumps messages with DoEvents, and
            // the user could otherwise click or edit during the import.
            _map.Enabled = false;
            _run.Enabled = false;
            Cursor = Cursors.WaitCursor;
            ImpBatch b;
            try
            {
                b = ImpApply.Run(_s, _r, Store.ImportStore(), Session.Name, _book.FileName, _book.Hash, L.Locale,
                    delegate(int done, int total)
                    {
                        // A total of 0 gives Maximum 1, and done is clamped to Maximum, so
                        // assigning Value cannot throw.
                        _bar.Maximum = Math.Max(1, total);
                        _bar.Value = Math.Min(_bar.Maximum, done);
                        _summary.Text = L.T("imp_running", done, total);
                        Application.DoEvents();
                    });
            }
            finally { Cursor = Cursors.Default; _bar.Visible = false; _map.Enabled = true; }
            string msg = b.Status == "done"
                ? L.T("imp_done", b.Added, b.Updated, b.Skipped)
                : L.T("imp_failed", b.Error);
            // The owed total is formatted with the invariant culture and "#,0.00", so 1234.5 shows
            // as 1,234.50 whatever the locale.
            if (b.Balances > 0) msg += "\n" + L.T("imp_done_balances", b.Balances,
                b.Owed.ToString("#,0.00", System.Globalization.CultureInfo.InvariantCulture));
            msg += "\n" + L.T("imp_undo_until", Fmt.DateShown(b.UndoUntil));
            BigMsg.Info(this, msg);
            // Clears the file and session so that nothing from this import stays behind. ShowStart
            // then reloads the history, which now includes the new batch.
            _book = null;
            _s = null;
            ShowStart();
        }
    }
}
