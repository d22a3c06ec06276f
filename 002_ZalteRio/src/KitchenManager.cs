/*
 * Two dialogs for a bookkeeping export. AccountingForm takes a date range and builds an AccJournal
 * through AccStore.Journal, using options from the stored AccMap. It shows totals and checks the
 * journal's net VAT against TaxStore's figure for the same range, previews the export rows, and
 * writes one file in the chosen format. AccMappingForm edits a private copy of that map: the
 * target software, how sales are grouped, the options, and an own account name and code for each
 * bucket. Only its Save writes the copy back through AccStore.SaveMap. After an OK result,
 * AccountingForm reloads the map from the store rather than reading the dialog's copy, then
 * rebuilds the journal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Every control writes into _map, which is a copy, so closing without Save leaves the stored
    /// mapping as it was.
    /// </summary>
    public class AccMappingForm : Form
    {
        readonly AccMap _map;
        readonly AccJournal _journal;
        /// <summary>
        /// Bucket keys in the same order as the rows of _lv, so a selected row index is also an
        /// index here; FillList always rebuilds both in one pass.
        /// </summary>
        readonly List<string> _buckets = new List<string>();

        ComboBox _software, _by;
        CheckBox _discounts, _cost, _parties, _tallyJournal;
        TextBox _xeroTax;

        ListView _lv;
        TextBox _name, _code;

        /// <summary>
        /// Loads the stored map and passes a null journal, which FillList then hands to
        /// AccStore.InUse as it stands.
        /// </summary>
        public AccMappingForm()
            : this(AccStore.LoadMap(), null) { }

        public AccMappingForm(AccMap map, AccJournal journal)
        {
            // The copy is made by turning the given map into settings and loading them again, with
            // null returned for keys it lacks; Country and Locale are passed through. ToSettings
            // is called once per key that is looked up.
            _map = AccMap.Load(key =>
            {
                string v;
                return map.ToSettings().TryGetValue(key, out v) ? v : null;
            }, map.Country, map.Locale);   // work on a copy — Cancel must cost nothing
            _journal = journal;

            Ui.Setup(this, false);
            Text = L.T("acc_mapping_title");
            ClientSize = new Size(1000, 700);

            // BuildUi must run first, because FillList fills _lv, which BuildUi creates.
            BuildUi();
            FillList();
        }

        private void BuildUi()
        {
            TableLayoutPanel page = Ui.Table(1, 5);
            Ui.Rows(page, new float[] { 52, 150, -100, 56, 62 });
            page.Padding = new Padding(10);

            page.Controls.Add(Ui.WrapLbl(L.T("acc_mapping_intro"), 10.5f, false, ContentAlignment.MiddleLeft), 0, 0);

            // ---- the settings, two per row
            TableLayoutPanel s = Ui.Table(4, 4);
            Ui.Cols(s, new float[] { -22, -28, -22, -28 });
            Ui.Rows(s, new float[] { -25, -25, -25, -25 });

            s.Controls.Add(Lbl(L.T("acc_software")), 0, 0);
            _software = Combo();
            foreach (string x in AccSoftware.All) _software.Items.Add(L.T("acc_sw_" + x));
            // If the map's software is not in AccSoftware.All, IndexOf gives -1 and the combo
            // starts with nothing selected. The handler is attached after this line, so setting
            // the start value does not trigger FillList.
            _software.SelectedIndex = Array.IndexOf(AccSoftware.All, _map.Software);
            // Math.Max turns a -1 index into the first software. The list is refilled because the
            // buckets and the default accounts are recomputed from the map's current settings.
            _software.SelectedIndexChanged += delegate { _map.Software = AccSoftware.All[Math.Max(0, _software.SelectedIndex)]; FillList(); };
            s.Controls.Add(_software, 1, 0);

            s.Controls.Add(Lbl(L.T("acc_sales_by")), 2, 0);
            _by = Combo();
            foreach (string x in new[] { "category", "rate", "single" }) _by.Items.Add(L.T("acc_by_" + x));
            // Any stored value other than "rate" or "single" shows as "category". The handler maps
            // the index back, so an unknown value is saved as "category" once the combo is
            // changed.
            _by.SelectedIndex = _map.SalesBy == "rate" ? 1 : (_map.SalesBy == "single" ? 2 : 0);
            _by.SelectedIndexChanged += delegate { _map.SalesBy = _by.SelectedIndex == 1 ? "rate" : (_by.SelectedIndex == 2 ? "single" : "category"); FillList(); };
            s.Controls.Add(_by, 3, 0);

            // Discounts and Cost have no change handlers; their boxes reach the map only in Save.
            _discounts = Check(L.T("acc_opt_discounts"), _map.Discounts);
            s.Controls.Add(_discounts, 0, 1); s.SetColumnSpan(_discounts, 2);
            _cost = Check(L.T("acc_opt_cost"), _map.Cost);
            s.Controls.Add(_cost, 2, 1); s.SetColumnSpan(_cost, 2);

            _parties = Check(L.T("acc_opt_parties"), _map.Parties);
            s.Controls.Add(_parties, 0, 2); s.SetColumnSpan(_parties, 2);
            // Unlike the other check boxes, this one updates the map at once and refills the list,
            // so the rows shown follow the box straight away.
            _parties.CheckedChanged += delegate { _map.Parties = _parties.Checked; FillList(); };
            _tallyJournal = Check(L.T("acc_opt_tally_journal"), _map.TallyJournal);
            s.Controls.Add(_tallyJournal, 2, 2); s.SetColumnSpan(_tallyJournal, 2);

            s.Controls.Add(Lbl(L.T("acc_xero_tax")), 0, 3);
            // The text is applied only in Save, after AccMap.Clean; a value that cleans to empty
            // leaves the map's previous tax value in place.
            _xeroTax = new TextBox { Font = Ui.F(11), Dock = DockStyle.Fill, Text = _map.XeroTax, MaxLength = 60 };
            s.Controls.Add(_xeroTax, 1, 3);

            page.Controls.Add(s, 0, 1);

            // ---- what goes where
            _lv = Ui.BigList(11f, 26);
            _lv.Columns.Add(L.T("acc_col_what"), 300);
            _lv.Columns.Add(L.T("acc_default"), 280);
            _lv.Columns.Add(L.T("acc_col_name"), 260);
            _lv.Columns.Add(L.T("acc_col_code"), 110);
            Ui.FitColumns(_lv);
            // Selecting a row loads that bucket's own account into the edit boxes below the list.
            _lv.SelectedIndexChanged += delegate { Pick(); };
            page.Controls.Add(_lv, 0, 2);

            TableLayoutPanel edit = Ui.Table(5, 1);
            Ui.Cols(edit, new float[] { -18, -42, -10, -15, -15 });
            edit.Controls.Add(Lbl(L.T("acc_col_name")), 0, 0);
            _name = new TextBox { Font = Ui.F(12), Dock = DockStyle.Fill, MaxLength = 100 };
            edit.Controls.Add(_name, 1, 0);
            edit.Controls.Add(Lbl(L.T("acc_col_code")), 2, 0);
            _code = new TextBox { Font = Ui.F(12), Dock = DockStyle.Fill, MaxLength = 30 };
            edit.Controls.Add(_code, 3, 0);
            // Writes the edit boxes into the selected bucket; it does nothing when no row is
            // selected.
            Button use = Ui.Btn("✓", 12, Ui.Blue, Color.White, delegate { Apply(); });
            use.Dock = DockStyle.Fill;
            edit.Controls.Add(use, 4, 0);
            page.Controls.Add(edit, 0, 3);

            FlowLayoutPanel keep = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Button save = Ui.Btn(L.T("acc_save_mapping"), 12, Ui.Green, Color.White, delegate { Save(); });
            save.Size = new Size(240, 50);
            keep.Controls.Add(save);
            // Cancel discards the copy; the caller acts only on an OK result.
            Button cancel = Ui.Btn(L.T("close"), 12, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; Close(); });
            cancel.Size = new Size(150, 50);
            keep.Controls.Add(cancel);
            CancelButton = cancel;
            page.Controls.Add(keep, 0, 4);

            Controls.Add(page);
        }

        private static Label Lbl(string text) { return Ui.Lbl(text, 11f, false, ContentAlignment.MiddleLeft); }
        private static ComboBox Combo() { return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.F(11), Dock = DockStyle.Fill }; }
        private static CheckBox Check(string text, bool on) { return new CheckBox { Text = text, Checked = on, Font = Ui.F(11), Dock = DockStyle.Fill, AutoEllipsis = true }; }

        /// <summary>
        /// For each bucket, FillList shows a label, the default account, and the own override, or
        /// blanks if there is none. A default named Sales with code 4000 reads "Sales  (4000)"; an
        /// empty code shows the name alone. The bucket set is whatever _map.Buckets returns for the
        /// tax names, rates and paid lists that AccStore.InUse reports, plus StaffDesk.HasLedger.
        /// </summary>
        private void FillList()
        {
            List<string> taxNames;
            List<long> taxRates;
            List<string> paid;
            AccStore.InUse(_journal, out taxNames, out taxRates, out paid);

            _buckets.Clear();
            _buckets.AddRange(_map.Buckets(taxNames, taxRates, paid, StaffDesk.HasLedger));

            // BeginUpdate and EndUpdate hold back redrawing while every row is replaced.
            _lv.BeginUpdate();
            _lv.Items.Clear();
            foreach (string b in _buckets)
            {
                AccAccount d = _map.Default(b);
                AccAccount o;
                _map.Own.TryGetValue(b, out o);
                _lv.Items.Add(new ListViewItem(new string[] {
                    AccMap.Label(b, L.Locale),
                    d.Name + (d.Code.Length > 0 ? "  (" + d.Code + ")" : ""),
                    o == null ? "" : o.Name, o == null ? "" : o.Code }));
            }
            _lv.EndUpdate();
        }

        private void Pick()
        {
            if (_lv.SelectedIndices.Count == 0) return;
            // This index is valid only because _buckets and the list items are filled in the same
            // loop.
            string b = _buckets[_lv.SelectedIndices[0]];
            AccAccount o;
            _map.Own.TryGetValue(b, out o);
            _name.Text = o == null ? "" : o.Name;
            _code.Text = o == null ? "" : o.Code;
            _name.Focus();
        }

        /// <summary>
        /// Apply passes the raw text to _map.Set, then refills the list. Refilling clears the
        /// selection, so the same row index is selected again and scrolled into view, but only if
        /// that many rows still exist.
        /// </summary>
        private void Apply()
        {
            if (_lv.SelectedIndices.Count == 0) return;
            int at = _lv.SelectedIndices[0];
            _map.Set(_buckets[at], _name.Text, _code.Text);
            FillList();
            if (at < _lv.Items.Count) { _lv.Items[at].Selected = true; _lv.EnsureVisible(at); }
        }

        /// <summary>
        /// Save copies every check box into the map, including Parties, which its handler already
        /// keeps in step. If saving throws, the error is logged and shown and the dialog stays open
        /// with the edits intact, so the user can retry. On success it reports, returns OK and
        /// closes.
        /// </summary>
        private void Save()
        {
            _map.Discounts = _discounts.Checked;
            _map.Cost = _cost.Checked;
            _map.Parties = _parties.Checked;
            _map.TallyJournal = _tallyJournal.Checked;
            string xp = AccMap.Clean(_xeroTax.Text);
            if (xp.Length > 0) _map.XeroTax = xp;
            try { AccStore.SaveMap(_map); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
            BigMsg.Info(this, L.T("acc_mapping_saved"));
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Exposes the edited copy, not the stored map.
        /// </summary>
        public AccMap Map { get { return _map; } }
        /// <summary>
        /// Out-of-range indices are ignored.
        /// </summary>
        public void PickRow(int i) { if (i >= 0 && i < _lv.Items.Count) { _lv.Items[i].Selected = true; _lv.EnsureVisible(i); } }
    }

    // -------------------------------------------------------------- bookkeeping export

    public class AccountingForm : Form
    {
        /// <summary>
        /// The date pickers, options and format choice drive Reload and SaveFile. _formats holds
        /// the format keys parallel to the _format items, whose texts are localized and may carry a
        /// lock sign.
        /// </summary>
        DateTimePicker _from, _to;
        CheckBox _perReceipt;
        ComboBox _format;
        readonly List<string> _formats = new List<string>();
        readonly KeyMap _km = new KeyMap();
        Label _summary, _check;
        ListView _lv;

        /// <summary>
        /// Null until the first Reload succeeds; SaveFile does nothing while it is null.
        /// </summary>
        AccJournal _journal;
        AccMap _map;
        /// <summary>
        /// Net VAT from the tax report for the same range, kept only so Fill can compare it with
        /// the journal.
        /// </summary>
        long _taxVat;

        /// <summary>The report for people who keep the books.</summary>
        public static void Open(IWin32Window owner)
        {
            // Checks run in this order: licence, then cloud mode (which opens the web report
            // instead), then the money_reports permission. Only after all three does the modal
            // form open.
            if (!License.Allows("acc_export")) { License.ShowLocked(owner, "acc_export"); return; }
            if (Store.CloudMode) { CloudLink.OpenWeb(owner, "reports/accounting"); return; }
            if (!Ui.Require(owner, "money_reports")) return;
            using (AccountingForm f = new AccountingForm()) f.ShowDialog(owner);
        }

        public AccountingForm()
        {
            Ui.Setup(this, true);
            Text = L.T("acc_title");
            _map = AccStore.LoadMap();
            BuildUi();
            // Loads the current month as soon as the controls exist, so the form never opens
            // empty.
            SetMonth(0);
        }

        private void BuildUi()
        {
            TableLayoutPanel page = Ui.Table(1, 5);
            Ui.Rows(page, new float[] { 60, 54, 62, -100, 62 });
            page.Padding = new Padding(8);

            TableLayoutPanel bar = Ui.Table(6, 1);
            Ui.Cols(bar, new float[] { -18, -18, -18, -30, 0, 0 });
            Button today = Ui.Btn(L.T("acc_day"), 11.5f, Ui.Blue, Color.White, delegate { SetDay(); });
            today.Dock = DockStyle.Fill;
            bar.Controls.Add(today, 0, 0);
            Button month = Ui.Btn(L.T("tax_this_month"), 11.5f, Ui.Blue, Color.White, delegate { SetMonth(0); });
            month.Dock = DockStyle.Fill;
            bar.Controls.Add(month, 1, 0);
            Button last = Ui.Btn(L.T("tax_last_month"), 11.5f, Ui.Blue, Color.White, delegate { SetMonth(-1); });
            last.Dock = DockStyle.Fill;
            bar.Controls.Add(last, 2, 0);
            Label why = Ui.Lbl(L.T("acc_intro"), 10f, false, ContentAlignment.MiddleLeft);
            why.ForeColor = Ui.Gray;
            why.AutoEllipsis = true;
            bar.Controls.Add(why, 3, 0);
            Button close = Ui.Btn(L.T("close"), 13, Ui.Red, Color.White, delegate { Close(); });
            close.Dock = DockStyle.Fill;
            close.MinimumSize = new Size(120, 0);
            bar.Controls.Add(close, 4, 0);
            CancelButton = close;
            // The help button is given _km, which collects the key notes added by Bind and Note
            // below.
            Button how = Shortcuts.HelpBtn(this, L.T("acc_title"), _km);
            how.Anchor = AnchorStyles.None;
            bar.Controls.Add(how, 5, 0);
            page.Controls.Add(bar, 0, 0);

            // The owner's method, not ours — today, this month, or any dates.
            FlowLayoutPanel when = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(4, 2, 4, 0) };
            when.Controls.Add(Small(L.T("acc_from")));
            _from = Picker();
            when.Controls.Add(_from);
            when.Controls.Add(Small(L.T("acc_to")));
            _to = Picker();
            when.Controls.Add(_to);
            Button show = Ui.Btn(L.T("acc_show"), 11f, Ui.Blue, Color.White, delegate { Reload(); });
            show.Size = new Size(120, 38);
            when.Controls.Add(show);
            _perReceipt = new CheckBox { Text = L.T("acc_per_receipt"), AutoSize = true, Font = Ui.F(11.5f), Margin = new Padding(12, 10, 4, 0) };
            _perReceipt.CheckedChanged += delegate { Reload(); };
            when.Controls.Add(_perReceipt);
            page.Controls.Add(when, 0, 1);

            TableLayoutPanel result = Ui.Table(1, 2);
            Ui.Rows(result, new float[] { -50, -50 });
            result.BackColor = Ui.Panel;
            result.Margin = new Padding(4, 4, 4, 2);
            _summary = Ui.Lbl("", 11.5f, true, ContentAlignment.MiddleLeft);
            _check = Ui.Lbl("", 11f, false, ContentAlignment.MiddleLeft);
            result.Controls.Add(_summary, 0, 0);
            result.Controls.Add(_check, 0, 1);
            page.Controls.Add(result, 0, 2);

            _lv = Ui.BigList(11f, 26);
            // Column widths: account 300, voucher 190, type 200, party 180, every other column
            // 130. Debit and credit are right-aligned.
            foreach (string c in new[] { "acc_col_date", "acc_col_voucher", "acc_col_type", "acc_col_account", "acc_col_party", "acc_col_debit", "acc_col_credit" })
                _lv.Columns.Add(L.T(c), c == "acc_col_account" ? 300 : (c == "acc_col_voucher" ? 190 : (c == "acc_col_type" ? 200 : (c == "acc_col_party" ? 180 : 130))), c == "acc_col_debit" || c == "acc_col_credit" ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            Ui.FitColumns(_lv);
            page.Controls.Add(_lv, 0, 3);

            // Export row: format + save, and (admins) the account mapping.
            FlowLayoutPanel go = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            go.Controls.Add(Small(L.T("acc_format")));
            _format = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.F(12), Width = 340, Margin = new Padding(4, 10, 4, 0) };
            // Formats that need the acc_formats licence stay listed and selectable but carry a
            // lock sign; SaveFile checks each format's capability again before building anything.
            bool canFormats = License.Allows("acc_formats");
            foreach (string f in AccExport.Formats)
            {
                _formats.Add(f);
                _format.Items.Add(L.T("acc_fmt_" + f) + (AccExport.NeedsFormats(f) && !canFormats ? "  \U0001F512" : ""));
            }
            // Preselects the format that matches the map's software; if that format is missing
            // from the list, Math.Max falls back to the first entry.
            _format.SelectedIndex = Math.Max(0, _formats.IndexOf(DefaultFormat(_map.Software)));
            go.Controls.Add(_format);
            Button save = Ui.Btn(L.T("acc_save"), 12, Ui.Green, Color.White, delegate { SaveFile(); });
            save.Size = new Size(200, 50);
            // Ctrl+S is routed through _km to the same save button.
            go.Controls.Add(_km.Bind(Keys.Control | Keys.S, save));
            // The lock sign only marks the button; EditMapping checks the licence itself.
            Button map = Ui.Btn(L.T("acc_mapping") + (canFormats ? "" : "  \U0001F512"), 12, Ui.Gray, Color.White, delegate { EditMapping(); });
            map.Size = new Size(220, 50);
            go.Controls.Add(map);
            page.Controls.Add(go, 0, 4);

            Controls.Add(page);
            _km.Note(Keys.Escape, "Esc", L.T("sc_close"));
            _km.Note(Keys.F1, "F1", L.T("sc_help"));
        }

        /// <summary>Opens the format of the software the owner already uses
        /// (saved under "Account mapping"). Unknown software → Excel.</summary>
        public static string DefaultFormat(string software)
        {
            // Examples: "xero" gives "xero"; any other value, null included, gives "xlsx".
            switch (software)
            {
                case "tally": return "tally";
                case "zoho": return "zoho";
                case "qbo": return "qbo";
                case "xero": return "xero";
                default: return "xlsx";
            }
        }

        private Label Small(string text)
        {
            // captions stay readable at arm's length, but at most 12 px so they
            // don't grow past the row
            Label l = Ui.Lbl(text, 12f, false, ContentAlignment.MiddleLeft);
            l.AutoSize = true;
            l.Dock = DockStyle.None;
            l.Margin = new Padding(8, 12, 8, 0);
            return l;
        }
        private DateTimePicker Picker()
        {
            return new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd",
                Font = Ui.F(13), Width = 170, RightToLeftLayout = L.IsRtl };
        }

        /// <summary>
        /// One-day range, then reload.
        /// </summary>
        public void SetDay() { _from.Value = Host.Clock.Today; _to.Value = Host.Clock.Today; Reload(); }
        public void SetMonth(int delta)
        {
            // For delta -1, first is the first day of the previous month, and the end date is the
            // day before the current month's first, which is that month's last day whatever its
            // length. AddMonths carries the year, so from January this gives December of the year
            // before.
            DateTime first = new DateTime(Host.Clock.Today.Year, Host.Clock.Today.Month, 1).AddMonths(delta);
            _from.Value = first; _to.Value = first.AddMonths(1).AddDays(-1);
            Reload();
        }
        public void SetRange(DateTime from, DateTime to) { _from.Value = from; _to.Value = to; Reload(); }

        public void Reload()
        {
            // A reversed range is swapped. A span over 366 days is cut by moving the start to 366
            // days before the end; for example, a 400-day span keeps its end and starts 366 days
            // earlier. The pickers keep their values; only the query uses the adjusted range.
            DateTime from = _from.Value.Date, to = _to.Value.Date;
            if (to < from) { DateTime t = from; from = to; to = t; }
            if ((to - from).TotalDays > 366) from = to.AddDays(-366);

            try
            {
                // The per-receipt box is passed into the options from the map, so ticking it
                // rebuilds the journal.
                _journal = AccStore.Journal(from, to, _map.Options(_perReceipt.Checked));
                // the cross-check: the same VAT the tax report states for this range
                _taxVat = TaxStore.Build(from, to, false).Total.NetVat;
            }
            catch (Exception ex)
            {
                // On failure nothing is refilled, so the figures from the previous successful load
                // stay on screen.
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
                return;
            }

            Fill();
        }

        /// <summary>
        /// Formats an amount held in minor currency units.
        /// </summary>
        private static string M(long minor) { return Fmt.Money(Money.FromMinor(minor)); }

        private void Fill()
        {
            AccJournal j = _journal;
            _summary.Text = j.Vouchers.Count == 0 ? L.T("acc_nothing")
                : L.T("acc_summary", j.Vouchers.Count, j.Receipts, j.Returns, j.VoidedOut);

            long debit = 0, credit = 0;
            // The two totals appear in the text only when the journal reports itself balanced.
            foreach (AccVoucher v in j.Vouchers) { debit += v.Debits; credit += v.Credits; }
            string balance = j.Balanced ? L.T("acc_balanced", M(debit), M(credit)) : L.T("acc_unbalanced");
            _check.Text = balance + "   ·   " + L.T("acc_vat_check", M(j.NetVat));
            // Green needs both checks to pass: a balanced journal, and net VAT exactly equal to
            // the tax report's figure. Anything else is red.
            _check.ForeColor = j.Balanced && j.NetVat == _taxVat ? Ui.Green : Ui.Red;

            // The preview says, line by line, what the owner is about to import.
            _lv.BeginUpdate();
            _lv.Items.Clear();
            // An account code, when present, is put before the ledger name; zero amounts show as
            // blank cells.
            foreach (AccRow r in AccExport.Rows(j, _map))
            {
                _lv.Items.Add(new ListViewItem(new string[] {
                    Fmt.Date(r.Voucher.Day), r.Voucher.Number, AccExport.KindName(r.Voucher.Kind, L.Locale),
                    (r.Account.Code.Length > 0 ? r.Account.Code + "  " : "") + r.Ledger,
                    r.Contact, r.Line.Debit == 0 ? "" : M(r.Line.Debit), r.Line.Credit == 0 ? "" : M(r.Line.Credit) }));
                // Only the preview stops at 3000 rows; the file in SaveFile is built from the
                // whole journal.
                if (_lv.Items.Count >= 3000) break;
            }
            _lv.EndUpdate();
        }

        private void SaveFile()
        {
            if (_journal == null) return;
            string format = _formats[Math.Max(0, _format.SelectedIndex)];
            // Each format carries its own licence capability; a locked one shows the licence
            // screen and nothing is built.
            if (!License.Allows(AccExport.Capability(format))) { License.ShowLocked(this, AccExport.Capability(format)); return; }

            // One build, so the file saved is exactly the journal shown above.
            AccFile made = AccStore.File(format, _journal, _map);

            using (SaveFileDialog sd = new SaveFileDialog())
            {
                // The filter is built from the extension of the built file's name, so ".xlsx"
                // becomes "XLSX (*.xlsx)|*.xlsx". The same name is offered as the default file
                // name.
                string ext = Path.GetExtension(made.Name);
                sd.Filter = ext.TrimStart('.').ToUpperInvariant() + " (*" + ext + ")|*" + ext;
                sd.FileName = made.Name;
                // Cancelling the dialog discards the built file without writing anything.
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    File.WriteAllBytes(sd.FileName, made.Bytes);
                    // The log line records the format, the journal's own date range and the
                    // session user.
                    Store.Log("accounting export " + format + " " + Fmt.Date(_journal.From) + ".." + Fmt.Date(_journal.To) + " by " + Session.Name);
                    BigMsg.Info(this, L.T("acc_saved", sd.FileName));
                }
                catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            }
        }

        private void EditMapping()
        {
            // a setting that changes what every export says is for whoever is allowed
            // to change the till
            if (!License.Allows("acc_formats")) { License.ShowLocked(this, "acc_formats"); return; }
            // Admin rights are checked only after the licence, so an unlicensed user sees the
            // licence screen first.
            if (!Ui.RequireAdmin(this)) return;

            using (AccMappingForm f = new AccMappingForm(_map, _journal))
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // The map is read back from the store, not from f.Map. The format then follows
                    // the saved software if it is listed, and Reload rebuilds the journal with the
                    // new options. On Cancel, _map is left as it was, because the dialog edited a
                    // copy.
                    _map = AccStore.LoadMap();
                    int at = _formats.IndexOf(DefaultFormat(_map.Software));
                    if (at >= 0) _format.SelectedIndex = at;
                    Reload();
                }
        }

        public AccJournal Journal { get { return _journal; } }
        public AccMap Map { get { return _map; } }
        /// <summary>
        /// A changed value fires CheckedChanged, which reloads; setting the same value does not.
        /// </summary>
        public void SetPerReceipt(bool on) { _perReceipt.Checked = on; }
        /// <summary>
        /// Unknown format keys are ignored and the current choice stays.
        /// </summary>
        public void SetFormat(string format) { int at = _formats.IndexOf(format); if (at >= 0) _format.SelectedIndex = at; }
    }
}
