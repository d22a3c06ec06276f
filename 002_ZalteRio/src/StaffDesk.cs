/*
 * Three staff dialogs that read and write through StaffDesk and Store.Settings. LedgerEntryForm
 * turns a typed amount, a sign for corrections and a drawer tick into one entry.
 * StaffDesk.NewEntry builds that entry and StaffDesk.Post takes it, and the dialog stays open
 * whenever Post returns a message. StaffSectionsForm lays a list of TaxSection reports out in one
 * list view and hands the same list to print and export. StaffSetupForm loads overtime, grace and
 * the commission rules into fields and grids, checks them on save and writes them back. Its
 * commission part is locked unless License.Allows("staff_pay").
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // One ledger entry from a dialog. Cash only moves when the drawer box is ticked.
    public class LedgerEntryForm : Form
    {
        /// <summary>
        /// The member and the kind are fixed for the life of the dialog, and _kind is always one
        /// that StaffEntry.KnownKind accepts.
        /// </summary>
        StaffMember _m; string _kind;
        TextBox _amount = new TextBox(), _note = new TextBox();
        RadioButton _plus = new RadioButton(), _minus = new RadioButton();
        CheckBox _drawer = new CheckBox();
        Label _err = new Label();

        public LedgerEntryForm(StaffMember m, string kind)
        {
            // A null member becomes a blank one, so the header and NewEntry never get null.
            _m = m ?? new StaffMember { Id = "", Name = "" };
            // An unknown kind falls back to advance, so a kind of "xyz" opens an advance dialog.
            _kind = StaffEntry.KnownKind(kind) ? kind : "advance";
            Ui.Setup(this, false);
            Text = L.T("stf_kind_" + _kind);
            BackColor = Ui.Panel;
            ClientSize = new Size(620, 360);
            Padding = new Padding(12);

            var root = Ui.Table(2, 7);
            Ui.Cols(root, -30, -70);
            Ui.Rows(root, 44, 52, 46, 46, 52, 28, 62);

            var head = Ui.Lbl(L.T("stf_kind_" + _kind) + "   ·   " + _m.Name,
                14f, true, ContentAlignment.MiddleLeft);
            head.AutoEllipsis = true;
            root.Controls.Add(head, 0, 0); root.SetColumnSpan(head, 2);

            root.Controls.Add(StaffUi.Lbl("stf_amount"), 0, 1);
            _amount.Dock = DockStyle.Fill; _amount.Font = Ui.F(14); _amount.RightToLeft = RightToLeft.No;
            _amount.Margin = new Padding(3, 8, 3, 6);
            root.Controls.Add(_amount, 1, 1);

            // add / claw back — only for a correction
            var dir = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            // Add is ticked by default, so a correction is positive unless claw back is picked.
            _plus.Text = L.T("stf_adj_plus"); _minus.Text = L.T("stf_adj_minus"); _plus.Checked = true;
            foreach (var r in new[] { _plus, _minus }) { r.AutoSize = true; r.Font = Ui.F(11); r.Margin = new Padding(3, 10, 12, 3); dir.Controls.Add(r); }
            // Shown only for adjustment. For every other kind the sign is ignored in Done.
            dir.Visible = _kind == "adjustment";
            root.Controls.Add(dir, 1, 2);

            // the drawer, but only when it really moved
            _drawer.Text = L.T("stf_from_drawer"); _drawer.Font = Ui.F(11); _drawer.Dock = DockStyle.Fill; _drawer.AutoEllipsis = true;
            // Advance is ticked and locked on. Settle is ticked but the user may untick it. Every
            // other kind starts unticked and locked.
            _drawer.Checked = (_kind == "advance" || _kind == "settle"); _drawer.Enabled = (_kind == "settle");
            // Hidden for kinds that do not move cash. Done checks MovesCash again, so a hidden
            // tick never counts.
            _drawer.Visible = StaffEntry.MovesCash(_kind);
            root.Controls.Add(_drawer, 1, 3);

            root.Controls.Add(StaffUi.Lbl("stf_note"), 0, 4);
            _note.Dock = DockStyle.Fill; _note.Font = Ui.F(12); _note.Margin = new Padding(3, 10, 3, 6);
            root.Controls.Add(_note, 1, 4);

            _err.Dock = DockStyle.Fill; _err.ForeColor = Ui.Red; _err.Font = Ui.F(10.5f, true); _err.AutoEllipsis = true;
            root.Controls.Add(_err, 0, 5); root.SetColumnSpan(_err, 2);

            var line = StaffUi.Line(2);
            Ui.Cols(line, -55, -45);
            var ok = StaffUi.Btn("ok", Ui.Green, (s, a) => Done());
            var cancel = StaffUi.Btn("cancel", Ui.Gray, (s, a) => Close());
            line.Controls.Add(ok, 0, 0); line.Controls.Add(cancel, 1, 0);
            root.Controls.Add(line, 0, 6); root.SetColumnSpan(line, 2);
            Controls.Add(root);
            // Escape closes the dialog through the cancel button without posting.
            CancelButton = cancel;
        }

        void Done()
        {
            // Text that cannot be parsed gives -1, so empty, zero, negative or garbage input all
            // fail the next check with one message.
            decimal a = Fmt.ParseMoney(_amount.Text, -1m);
            if (a <= 0) { _err.Text = L.T("stf_err_amount"); _amount.Focus(); return; }
            long amount = Money.ToMinor(a);
            // The typed amount is always positive and the sign is added after conversion, so 5
            // with claw back posts the negative minor value of 5.
            if (_kind == "adjustment" && _minus.Checked) amount = -amount;
            var e = StaffDesk.NewEntry(_m, _kind, amount, _note.Text, StaffEntry.MovesCash(_kind) && _drawer.Checked);
            // Post returns an empty string on success. Any other text is shown and the dialog
            // stays open, so the user can correct the entry and try again.
            string err = StaffDesk.Post(this, e);
            if (err.Length > 0) { _err.Text = err; return; }
            Close();
        }
    }

    // report sections in one list, with print and export
    public class StaffSectionsForm : Form
    {
        List<TaxSection> _secs; string _title, _file;

        public StaffSectionsForm(List<TaxSection> secs, string title, string fileBase)
        {
            // Nulls are replaced here, so a null list gives an empty view and the export file base
            // defaults to staff.
            _secs = secs ?? new List<TaxSection>(); _title = title ?? ""; _file = fileBase ?? "staff";
            Ui.Setup(this, false);
            Text = _title; BackColor = Ui.Panel; ClientSize = new Size(900, 640); Padding = new Padding(10);

            var root = Ui.Table(1, 2);
            Ui.Rows(root, -100, 60);

            var lv = Ui.BigList(11f, 28);
            // The view has at least two columns, and the widest section sets the count: sections
            // with 3 and 5 columns give 5.
            int cols = 2;
            foreach (var s in _secs) if (s.Columns != null) cols = Math.Max(cols, s.Columns.Length);
            for (int i = 0; i < cols; i++) lv.Columns.Add("", i == 0 ? 260 : 150);
            // Headers are hidden because each section adds its own row of column names.
            lv.HeaderStyle = ColumnHeaderStyle.None;
            var widths = new float[cols];
            // The first column gets weight 3 and the rest get 2, so 4 columns spread as 3, 2, 2,
            // 2.
            for (int i = 0; i < cols; i++) widths[i] = i == 0 ? 3f : 2f;
            StaffUi.Spread(lv, widths);
            // Each section adds a bold title on the Bg colour, then its column names if any, then
            // its rows, then a bold total if any, then a blank spacer line.
            foreach (var s in _secs)
            {
                var h = new ListViewItem(s.Title ?? ""); h.Font = Ui.F(12, true); h.BackColor = Ui.Bg; lv.Items.Add(h);
                if (s.Columns != null) { var c = new ListViewItem(s.Columns); c.Font = Ui.F(11, true); lv.Items.Add(c); }
                // Rows is cast to List<object[]>, and each array becomes one list item.
                foreach (object[] r in (List<object[]>)s.Rows) lv.Items.Add(Row(r));
                if (s.TotalRow != null) { var t = Row((object[])s.TotalRow); t.Font = Ui.F(11, true); lv.Items.Add(t); }
                lv.Items.Add(new ListViewItem(""));
            }
            root.Controls.Add(lv, 0, 0);

            var close = StaffUi.Btn("close", Ui.Red, (s, a) => Close());
            var line = StaffUi.Line(4);
            Ui.Cols(line, -25, -25, -25, -25);
            // Print and both exports get the same sections and title that are shown. The last
            // export argument is true for the stf_excel button and false for stf_csv.
            line.Controls.Add(StaffUi.Btn("stf_print", Ui.Gray, (s, a) => StaffUi.Print(this, _secs, _title)), 0, 0);
            line.Controls.Add(StaffUi.Btn("stf_excel", Ui.Green, (s, a) => StaffUi.Export(this, _secs, _title, _file, true)), 1, 0);
            line.Controls.Add(StaffUi.Btn("stf_csv", Ui.Blue, (s, a) => StaffUi.Export(this, _secs, _title, _file, false)), 2, 0);
            line.Controls.Add(close, 3, 0);
            root.Controls.Add(line, 0, 1);

            Controls.Add(root);
            CancelButton = close;
        }

        static ListViewItem Row(object[] r)
        {
            var strs = new string[r.Length];
            // Decimal cells are formatted as money, and every other value goes through
            // TaxExport.Cell.
            for (int i = 0; i < r.Length; i++) strs[i] = (r[i] is decimal) ? Fmt.Money((decimal)r[i]) : TaxExport.Cell(r[i]);
            return new ListViewItem(strs);
        }
    }

    // Staff settings: overtime, grace and the commission rules.
    public class StaffSetupForm : Form
    {
        TextBox _ot = new TextBox(), _grace = new TextBox(), _pct = new TextBox();
        CheckBox _seller = new CheckBox();
        ComboBox _disc = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        DataGridView _cats = Grid(), _tiers = Grid();
        Label _err = new Label();

        public static void Open(IWin32Window owner)
        {
            // When StaffDesk.Web returns true the dialog is not opened here. Otherwise an admin is
            // required before it opens modally.
            if (StaffDesk.Web(owner, "settings/staff")) return;
            if (!Ui.RequireAdmin(owner)) return;
            using (var f = new StaffSetupForm()) f.ShowDialog(owner);
        }

        static DataGridView Grid()
        {
            // Users may add and delete rows, so each grid ends with a new row that Save skips.
            var g = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true,
                RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, Font = Ui.F(11),
                BackgroundColor = Color.White, RowTemplate = { Height = 28 },
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                ColumnHeadersDefaultCellStyle = { WrapMode = DataGridViewTriState.True } };
            return g;
        }

        public StaffSetupForm()
        {
            // The licence check decides whether the seller switch and the commission controls can
            // be used. Overtime and grace stay editable either way.
            bool full = License.Allows("staff_pay");
            Ui.Setup(this, false);
            Text = L.T("stf_setup").TrimEnd('…'); BackColor = Ui.Panel; ClientSize = new Size(840, 680); Padding = new Padding(12);

            var root = Ui.Table(4, 9);
            Ui.Cols(root, -27, -18, -20, -35);
            Ui.Rows(root, 48, 46, 34, 48, 32, -50, 32, -50, 86);

            // overtime + the grace rule: both for the whole place
            Field(root, 0, 0, "stf_ot_daily", _ot);
            Field(root, 0, 2, "stf_grace", _grace);

            _seller.Text = L.T("stf_seller_switch") + (full ? "" : "   🔒 " + License.LockedText("staff_pay"));
            _seller.Font = Ui.F(11.5f); _seller.Dock = DockStyle.Fill; _seller.AutoEllipsis = true;
            _seller.Enabled = full;
            root.Controls.Add(_seller, 0, 1); root.SetColumnSpan(_seller, 4);

            var rh = Ui.Lbl(L.T("stf_rules"), 12f, true, ContentAlignment.MiddleLeft);
            rh.AutoEllipsis = true;
            root.Controls.Add(rh, 0, 2); root.SetColumnSpan(rh, 4);

            Field(root, 3, 0, "stf_base_pct", _pct);
            _disc.Items.Add(L.T("stf_disc_after")); _disc.Items.Add(L.T("stf_disc_before"));
            Field(root, 3, 2, "stf_disc", _disc);

            // per-category %s
            var ch = Ui.Lbl(L.T("stf_cats"), 11f, true, ContentAlignment.MiddleLeft);
            ch.AutoEllipsis = true;
            root.Controls.Add(ch, 0, 4); root.SetColumnSpan(ch, 4);
            _cats.Columns.Add("cat", L.T("category")); _cats.Columns.Add("pct", "%"); _cats.Columns[1].FillWeight = 40;
            root.Controls.Add(_cats, 0, 5); root.SetColumnSpan(_cats, 4);

            var th = Ui.Lbl(L.T("stf_tiers"), 11f, true, ContentAlignment.MiddleLeft);
            th.AutoEllipsis = true;
            root.Controls.Add(th, 0, 6); root.SetColumnSpan(th, 4);
            _tiers.Columns.Add("target", L.T("stf_tier_target")); _tiers.Columns.Add("pct", L.T("stf_tier_pct"));
            root.Controls.Add(_tiers, 0, 7); root.SetColumnSpan(_tiers, 4);

            foreach (var c in new Control[] { _pct, _disc, _cats, _tiers }) c.Enabled = full;

            var bot = Ui.Table(1, 2);
            Ui.Rows(bot, 26, -100);
            _err.Dock = DockStyle.Fill; _err.ForeColor = Ui.Red; _err.Font = Ui.F(10.5f, true); _err.AutoEllipsis = true;
            bot.Controls.Add(_err, 0, 0);
            var line = StaffUi.Line(3);
            Ui.Cols(line, -50, -20, -30);
            line.Controls.Add(StaffUi.Btn("save", Ui.Green, (s, a) => Save()), 0, 0);
            line.Controls.Add(StaffUi.Btn("stf_help_btn", Ui.Blue, (s, a) => BigMsg.Info(this, L.T("stf_help"))), 1, 0);
            var close = StaffUi.Btn("close", Ui.Red, (s, a) => Close());
            line.Controls.Add(close, 2, 0);
            bot.Controls.Add(line, 0, 1);
            root.Controls.Add(bot, 0, 8); root.SetColumnSpan(bot, 4);

            Controls.Add(root);
            CancelButton = close;
            // Loading runs after the grids have their columns, because LoadFields adds cells by
            // position.
            LoadFields();
            // an empty grid otherwise opens with a ring drawn around its first (new
            // row) cell — that read as a broken button
            Shown += (s, a) => { _cats.ClearSelection(); _tiers.ClearSelection(); };
        }

        /// <summary>
        /// Puts the label at col and the control at col + 1 on the same row. Text boxes are forced
        /// left to right and centred for numbers.
        /// </summary>
        static void Field(TableLayoutPanel t, int row, int col, string key, Control c)
        {
            var l = StaffUi.Lbl(key);
            t.Controls.Add(l, col, row);
            c.Dock = DockStyle.Fill; c.Font = Ui.F(12); c.Margin = new Padding(3, 9, 3, 6);
            if (c is TextBox) { ((TextBox)c).RightToLeft = RightToLeft.No; ((TextBox)c).TextAlign = HorizontalAlignment.Center; }
            t.Controls.Add(c, col + 1, row);
        }

        /// <summary>
        /// Writes at most two decimals in invariant culture: 12.50 gives "12.5" and 10 gives "10".
        /// </summary>
        static string P(decimal v) { return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }

        void LoadFields()
        {
            // Options are read through a delegate that passes each key and default to the settings
            // store.
            var o = Attendance.Options.From((k, d) => Store.Settings.Get(k, d), true);
            _ot.Text = P(o.OvertimeHours);
            _grace.Text = o.Grace.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _seller.Checked = Store.Settings.GetBool("stf_seller", false);
            var r = StaffDesk.Rules();
            _pct.Text = P(r.Pct);
            // "before" selects index 1, and any other value selects 0, the after choice.
            _disc.SelectedIndex = r.Discounts == "before" ? 1 : 0;
            var have = new List<string>();
            // Categories that already have a rule come first and are remembered, so they are not
            // listed twice.
            foreach (var kv in r.Categories) { _cats.Rows.Add(kv.Key, P(kv.Value)); have.Add(kv.Key); }
            // Store categories without a rule are added with a blank percent, which Save skips. If
            // reading them throws, the error is logged and the grid keeps the rule rows.
            try { foreach (string c in Store.Categories()) if (!have.Contains(c)) _cats.Rows.Add(c, ""); } catch (Exception e) { Store.Log(e); }
            // Tier targets are shown as money, and their percents go through P.
            foreach (var kv in r.Tiers) _tiers.Rows.Add(Fmt.Money(kv.Key), P(kv.Value));
        }

        /// <summary>
        /// Null gives "". Any other value becomes its invariant string, trimmed.
        /// </summary>
        static string Str(object v) { return v == null ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture).Trim(); }

        static bool Pct(string s, out decimal p)
        {
            // Trims and drops trailing % signs, so " 15% " parses as 15, and the result must also
            // pass CommissionRules.ValidPct.
            p = 0; s = (s ?? "").Trim().TrimEnd('%');
            return decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out p)
                && CommissionRules.ValidPct(p);
        }

        void Save()
        {
            // Overtime must be 0 to 24 decimal hours and grace a whole number from 0 to 120. The
            // first failure shows its message, focuses its box and stops the save.
            decimal ot; int grace;
            if (!decimal.TryParse(_ot.Text.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out ot)
                || ot < 0 || ot > 24) { _err.Text = L.T("stf_err_ot"); _ot.Focus(); return; }
            if (!int.TryParse(_grace.Text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out grace)
                || grace < 0 || grace > 120) { _err.Text = L.T("stf_err_grace"); _grace.Focus(); return; }

            Store.Settings.Set("stf_ot_daily", P(ot));
            Store.Settings.Set("stf_grace", grace.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // the rules of pay only change on a shop that is allowed to use them
            if (License.Allows("staff_pay"))
            {
                // The rules are built fresh from the form, so any category or tier left out of the
                // grids is dropped.
                var nr = new CommissionRules();
                decimal p;
                if (!Pct(_pct.Text, out p)) { _err.Text = L.T("stf_err_pct"); _pct.Focus(); return; }
                nr.Pct = p;
                nr.Discounts = _disc.SelectedIndex == 1 ? "before" : "after";
                foreach (DataGridViewRow row in _cats.Rows)
                {
                    if (row.IsNewRow) continue;
                    // Names are cut to 80 characters, and a row with a blank name or a blank
                    // percent is skipped.
                    string c = StaffMember.Cut(Str(row.Cells[0].Value), 80), t = Str(row.Cells[1].Value);
                    if (c.Length == 0 || t.Length == 0) continue;
                    // A bad percent stops the whole save, and the message names the category.
                    if (!Pct(t, out p)) { _err.Text = L.T("stf_err_pct") + ": " + c; return; }
                    // With duplicate names the first row wins and later rows are ignored.
                    if (CommissionRules.Find(nr.Categories, c) == null) nr.Categories.Add(new KeyValuePair<string, decimal>(c, p));
                }
                foreach (DataGridViewRow row in _tiers.Rows)
                {
                    if (row.IsNewRow) continue;
                    string t = Str(row.Cells[0].Value), p2 = Str(row.Cells[1].Value);
                    // A fully blank tier row is skipped. A half-filled one fails, since the target
                    // must parse above 0 and the percent must be valid.
                    if (t.Length == 0 && p2.Length == 0) continue;
                    decimal target = Fmt.ParseMoney(t, -1m);
                    if (target <= 0 || !Pct(p2, out p)) { _err.Text = L.T("stf_err_tier"); return; }
                    // Tiers are stored in grid order.
                    nr.Tiers.Add(new KeyValuePair<decimal, decimal>(target, p));
                }
                // product rules are not edited here; keep them
                foreach (var kv in StaffDesk.Rules().Products) nr.Products.Add(kv);
                // The whole rule set is stored as JSON under stf_comm, replacing the previous one.
                Store.Settings.Set("stf_comm", nr.ToJson());
                // The seller switch is written only on a licensed shop, so otherwise its stored
                // value stays as it was.
                Store.Settings.Set("stf_seller", _seller.Checked);
            }

            // Reached only after every check has passed, then persisted, logged with the session
            // name and closed.
            Store.Settings.Save();
            Store.Log("staff: settings saved by " + Session.Name);
            Close();
        }
    }
}
