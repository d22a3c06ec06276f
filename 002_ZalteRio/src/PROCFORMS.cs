/*
 * Three procurement dialogs. ProcReturnForm lets the user choose, line by line, how many billed
 * pieces of an invoice go back to the supplier, and asks for a reason afterwards. ProcAgeingForm
 * lists what is owed to each supplier, split by the Ageing.Buckets columns, with a total row; from
 * it the user can print or open the supplier's account, and the list reloads when that account
 * form closes. ProcSettingsForm loads ProcSettings once and shows them in text fields, user check
 * lists and two grids. On save it works on a copy, checks each input in turn, stops at the first
 * bad one with a message, and only then hands the copy to ProcDesk.SaveSettings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>goods that came short or wrong go back to the supplier: the pieces per item, never more than was billed.</summary>
    public class ProcReturnForm : Form
    {
        /// <summary>
        /// the invoice whose Match lines and Billed quantities feed the list; this form only reads
        /// it.
        /// </summary>
        private readonly DeskInv _i;
        private readonly ListView _lv;
        /// <summary>
        /// product id to pieces going back, already converted out of the Billed representation; a
        /// line set to zero keeps its key and is still copied out by Ask.
        /// </summary>
        private readonly Dictionary<string, decimal> _back = new Dictionary<string, decimal>(StringComparer.Ordinal);
        /// <summary>
        /// set only by the return button, so closing with cancel, Escape or the window box leaves
        /// it false.
        /// </summary>
        private bool _ok;

        /// <summary>ask the pieces that go back and the reason; false if cancelled or no reason was given</summary>
        public static bool Ask(IWin32Window owner, DeskInv inv, out Dictionary<string, decimal> pieces, out string note)
        {
            // both outs are cleared first so every false return leaves them null.
            pieces = null;
            note = null;
            using (var f = new ProcReturnForm(inv))
            {
                f.ShowDialog(owner);
                if (!f._ok) return false;
                // the reason is asked only after the list was confirmed, with an empty starting
                // text.
                note = TextPrompt.Ask(owner, L.T("pcd_return_why"), "");
                // a blank reason cancels the whole return even though pieces were chosen.
                if (Fmt.IsBlank(note)) return false;
                // copied because the form and its dictionary are disposed when the using block
                // ends.
                pieces = new Dictionary<string, decimal>(f._back);
                return true;
            }
        }

        public ProcReturnForm(DeskInv inv)
        {
            _i = inv;
            Ui.Setup(this, false);
            Text = L.T("pcd_return_goods") + " - " + inv.Ref;
            ClientSize = new Size(860, 560);

            var root = Ui.Table(1, 3);
            // three rows: the help label, the list that takes the spare height, and the button
            // row.
            Ui.Rows(root, new float[] { 60, -100, 66 });
            root.Padding = new Padding(10);
            root.Controls.Add(Ui.WrapLbl(L.T("pcd_return_help", inv.SupplierName), 11, false, ContentAlignment.MiddleLeft), 0, 0);

            _lv = ProcUi.List(12, 32);
            _lv.Columns.Add(L.T("name"), 300);
            _lv.Columns.Add(L.T("pcd_billed_qty"), 140, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("pcd_col_back"), 140, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("pcd_col_issues"), 220);
            // double click and the middle button both go through TypeSelected, so they behave the
            // same.
            _lv.DoubleClick += (s, e) => TypeSelected();
            root.Controls.Add(_lv, 0, 1);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No };
            // _ok must be set before Close so Ask can tell this exit from a cancel.
            var ok = Ui.Btn(L.T("pcd_return_goods"), 13, Ui.Red, Color.White, (s, e) => { _ok = true; Close(); });
            ok.Size = new Size(220, 52);
            var details = Ui.Btn(L.T("pcd_type_line"), 12, Ui.Blue, Color.White, (s, e) => TypeSelected());
            details.Size = new Size(170, 52);
            var cancel = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White, (s, e) => Close());
            cancel.Size = new Size(150, 52);
            buttons.Controls.Add(ok); buttons.Controls.Add(details); buttons.Controls.Add(cancel);
            root.Controls.Add(buttons, 0, 2);
            Controls.Add(root);
            // Escape presses cancel, which closes with _ok still false.
            CancelButton = cancel;

            // billed lines with issues start with their whole billed quantity marked to go back
            foreach (MatchLine line in inv.Match)
            {
                long billed;
                // TryGetValue leaves billed at 0 for a product missing from Billed, so such a line
                // is never pre-marked.
                inv.Billed.TryGetValue(line.Pid, out billed);
                // lines that match cleanly start at zero and go back only if the user types a
                // quantity.
                if (billed > 0 && line.Issues.Count > 0) _back[line.Pid] = Money.FromThousandths(billed);
            }
            Fill();
        }

        /// <summary>
        /// rebuilds every row from scratch after each change; lines with no billed quantity are
        /// skipped, so they can never be chosen or sent back.
        /// </summary>
        private void Fill()
        {
            _lv.BeginUpdate();
            _lv.Items.Clear();
            foreach (MatchLine l in _i.Match)
            {
                long billed;
                _i.Billed.TryGetValue(l.Pid, out billed);
                if (billed <= 0) continue;
                decimal back;
                _back.TryGetValue(l.Pid, out back);
                var item = new ListViewItem(l.Name);
                item.SubItems.Add(ProcDesk.Qty(billed));
                // zero is shown as an empty cell rather than 0, and such rows keep the normal
                // font.
                item.SubItems.Add(back > 0 ? Fmt.Qty(back) : "");
                // the issue kinds are joined with commas and handed to ProcText.Kinds with the
                // current locale for display.
                item.SubItems.Add(ProcText.Kinds(string.Join(",", l.Issues.ToArray()), L.Locale));
                if (back > 0) item.Font = Ui.F(12, true);
                // the MatchLine is kept on the row so TypeSelected can find its product id.
                item.Tag = l;
                _lv.Items.Add(item);
            }
            _lv.EndUpdate();
        }

        private void TypeSelected()
        {
            // only the first selected row is used.
            if (_lv.SelectedItems.Count == 0) return;
            var l = (MatchLine)_lv.SelectedItems[0].Tag;
            long billed;
            _i.Billed.TryGetValue(l.Pid, out billed);
            // the keypad opens with the billed quantity as its starting value.
            decimal? typed = NumPad.Ask(this, L.T("pcd_ask_back", l.Name), L.T("pcd_billed_qty") + ": " + ProcDesk.Qty(billed), true, null, Money.FromThousandths(billed));
            // a null answer means the keypad was cancelled, and the earlier value stays.
            if (typed == null) return;
            // clamped to between zero and the billed amount; with 3 billed, typing 5 stores 3 and
            // typing -1 stores 0.
            _back[l.Pid] = Math.Max(0, Math.Min(typed.Value, Money.FromThousandths(billed)));
            Fill();
        }
    }

    /// <summary>supplier ageing: what is owed to each supplier, split by how late it is, with a grand total.
    /// Printing and the supplier's account behind a line are reached from the same view.</summary>
    public class ProcAgeingForm : Form
    {
        private readonly ListView _lv;
        private readonly Label _head;
        /// <summary>
        /// the last loaded rows; Print uses them as they are, without reloading.
        /// </summary>
        private List<SupplierAgeing> _rows = new List<SupplierAgeing>();

        public ProcAgeingForm()
        {
            Ui.Setup(this, true);
            Text = L.T("pcd_ageing");

            var root = Ui.Table(2, 3);
            Ui.Cols(root, new float[] { -100, 240 });
            Ui.Rows(root, new float[] { 64, -100, 44 });
            root.Padding = new Padding(8);

            _head = Ui.Lbl("", 16, true, ContentAlignment.MiddleLeft);
            _head.BackColor = Ui.Dark; _head.ForeColor = Color.White;
            _head.Padding = new Padding(16, 0, 16, 0);
            _head.AutoEllipsis = true;
            root.Controls.Add(_head, 0, 0);
            root.SetColumnSpan(_head, 2);

            _lv = ProcUi.List(12, 34);
            _lv.Columns.Add(L.T("supplier"), 240);
            // one column per bucket in Ageing.Buckets order, which is also the index order of
            // Totals.
            foreach (string b in Ageing.Buckets) _lv.Columns.Add(L.T("pcd_age_" + b), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("total"), 120, HorizontalAlignment.Center);
            _lv.DoubleClick += (s, e) => Account();
            root.Controls.Add(_lv, 0, 1);

            var side = Ui.Table(1, 4);
            // the third row takes the spare height, which pushes the close button to the bottom.
            Ui.Rows(side, new float[] { 66, 66, -100, 66 });
            side.Margin = new Padding(8, 0, 0, 0);
            side.Controls.Add(Side(L.T("pcd_print"), Ui.Blue, (s, e) => Print()), 0, 0);
            side.Controls.Add(Side(L.T("supplier_account"), Ui.Orange, (s, e) => Account()), 0, 1);
            side.Controls.Add(Side(L.T("close"), Ui.Red, (s, e) => Close()), 0, 3);
            root.Controls.Add(side, 1, 1);

            var help = Ui.Lbl(L.T("pcd_ageing_help"), 10, false, ContentAlignment.MiddleLeft);
            help.ForeColor = Ui.Gray; help.AutoEllipsis = true;
            root.Controls.Add(help, 0, 2);
            root.SetColumnSpan(help, 2);
            Controls.Add(root);
            Fill();
        }

        private static Button Side(string text, Color c, EventHandler click)
        {
            var b = Ui.Btn(text, 12, c, Color.White, click);
            // fills its table cell so the buttons take the row height.
            b.Dock = DockStyle.Fill;
            return b;
        }

        private void Fill()
        {
            // a loading failure is logged and shown as an empty list instead of escaping the form.
            try { _rows = ProcDesk.Ageing(); } catch (Exception ex) { Store.Log(ex); _rows = new List<SupplierAgeing>(); }
            // per-bucket sums for the total row, indexed like Totals.
            long[] columns = new long[Ageing.Buckets.Length];
            long grand = 0;
            _lv.BeginUpdate();
            _lv.Items.Clear();
            foreach (SupplierAgeing x in _rows)
            {
                var item = new ListViewItem(x.Name);
                for (int i = 0; i < Ageing.Buckets.Length; i++)
                {
                    // a bucket of zero or less shows "-" but is still added to the column sum.
                    item.SubItems.Add(x.Ageing.Totals[i] > 0 ? ProcDesk.Amount(x.Ageing.Totals[i]) : "-");
                    columns[i] += x.Ageing.Totals[i];
                }
                item.SubItems.Add(ProcDesk.Amount(x.Ageing.Total));
                grand += x.Ageing.Total;
                // any amount in buckets 3 or 4 turns the row red, otherwise buckets 1 or 2 turn it
                // orange; totals of {100, 0, 0, 0, 50} give red, and {100, 0, 0, 0, 0} keep the
                // default colour.
                if (x.Ageing.Totals[3] + x.Ageing.Totals[4] > 0) item.ForeColor = Ui.Red;
                else if (x.Ageing.Totals[1] + x.Ageing.Totals[2] > 0) item.ForeColor = Ui.OrangeText;
                item.Tag = x;
                _lv.Items.Add(item);
            }
            // the total row and the "none" row get no Tag, which is how Account tells them from
            // supplier rows.
            if (_rows.Count > 0)
            {
                var total = new ListViewItem(L.T("total"));
                foreach (long v in columns) total.SubItems.Add(v > 0 ? ProcDesk.Amount(v) : "-");
                total.SubItems.Add(ProcDesk.Amount(grand));
                total.Font = Ui.F(12, true);
                _lv.Items.Add(total);
            }
            else _lv.Items.Add(new ListViewItem(L.T("pcd_ageing_none")));
            _lv.EndUpdate();
            // the header repeats the grand total with its currency.
            _head.Text = L.T("pcd_ageing") + "     " + L.T("owed_to_supplier") + ": " + ProcDesk.AmountCur(grand);
        }

        private void Account()
        {
            // ignores the total row and the empty-list row, whose Tag is not a SupplierAgeing.
            if (_lv.SelectedItems.Count == 0 || !(_lv.SelectedItems[0].Tag is SupplierAgeing)) return;
            var s = Store.FindSupplier(((SupplierAgeing)_lv.SelectedItems[0].Tag).Id);
            // a supplier that can no longer be found opens nothing.
            if (s == null) return;
            using (var f = new SupplierAccountForm(s)) f.ShowDialog(this);
            // reloads so the list shows anything that changed while the account form was open.
            Fill();
        }

        private void Print()
        {
            // print failures are logged and reported, and the form stays open.
            try { Receipt.PrintDoc("Supplier ageing", ProcPrint.AgeingDoc(_rows)); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
        }

        /// <summary>
        /// this form sets no CancelButton, so Escape is handled here.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>procurement settings: approval thresholds, match tolerances, payment terms, approvers,
    /// monthly budgets per category and payment terms per supplier.</summary>
    public class ProcSettingsForm : Form
    {
        /// <summary>
        /// loaded once when the form is built; Save edits a copy and never this object.
        /// </summary>
        private readonly ProcSettings _s;
        private readonly TextBox _auto, _two, _priceTol, _qtyTol, _terms, _late;
        private readonly CheckedListBox _first, _second;
        private readonly DataGridView _budgets, _supTerms;

        public static void Open(IWin32Window owner)
        {
            // users who fail the admin check get no form at all.
            if (!Ui.RequireAdmin(owner)) return;
            using (var f = new ProcSettingsForm()) f.ShowDialog(owner);
        }

        public ProcSettingsForm()
        {
            _s = ProcDesk.Settings();
            Ui.Setup(this, true);
            Text = L.T("pcd_settings");

            var root = Ui.Table(2, 3);
            Ui.Cols(root, new float[] { -48, -52 });
            Ui.Rows(root, new float[] { 48, -100, 66 });
            root.Padding = new Padding(8);
            var help = Ui.Lbl(L.T("pcd_settings_help"), 11, false, ContentAlignment.MiddleLeft);
            help.AutoEllipsis = true;
            root.Controls.Add(help, 0, 0);
            root.SetColumnSpan(help, 2);

            // only the "*" rule is shown, and Save rebuilds Rules with at most that single entry.
            ProcBranchRule rule = _s.RuleFor("*");
            var left = Ui.Table(2, 9);
            Ui.Cols(left, new float[] { -62, -38 });
            Ui.Rows(left, new float[] { 44, 44, 44, 44, 44, 44, 64, -50, -50 });
            // a zero threshold shows as blank, and a blank field reads back as zero.
            _auto = Field(left, 0, L.T("pcd_set_auto"), rule.AutoBelow > 0 ? ProcDesk.Amount(rule.AutoBelow) : "");
            _two = Field(left, 1, L.T("pcd_set_two"), rule.TwoStepAbove > 0 ? ProcDesk.Amount(rule.TwoStepAbove) : "");
            // tolerances are kept in hundredths of a percent and shown with up to two decimals, so
            // 250 shows as 2.5.
            _priceTol = Field(left, 2, L.T("pcd_set_price_tol"), Pct(_s.PriceTol));
            _qtyTol = Field(left, 3, L.T("pcd_set_qty_tol"), Pct(_s.QtyTol));
            _terms = Field(left, 4, L.T("pcd_set_terms"), _s.TermsDays.ToString(Fmt.Inv));
            _late = Field(left, 5, L.T("pcd_set_late"), _s.LateDays.ToString(Fmt.Inv));
            Label heading = Ui.WrapLbl(L.T("pcd_set_approvers"), 11, true, ContentAlignment.BottomLeft);
            left.Controls.Add(heading, 0, 6);
            left.SetColumnSpan(heading, 2);
            // only active users are listed; saved ids of other users are not shown and are left
            // out when Save rebuilds the lists from the ticks.
            _first = Users(_s.Approvers);
            _second = Users(_s.SecondApprovers);
            Control lbl1 = Boxed(L.T("pcd_set_first"), _first), lbl2 = Boxed(L.T("pcd_set_second"), _second);
            left.Controls.Add(lbl1, 0, 7); left.SetColumnSpan(lbl1, 2);
            left.Controls.Add(lbl2, 0, 8); left.SetColumnSpan(lbl2, 2);
            root.Controls.Add(left, 0, 1);

            var right = Ui.Table(1, 4);
            Ui.Rows(right, new float[] { 48, -55, 48, -45 });
            right.Margin = new Padding(12, 0, 0, 0);
            right.Controls.Add(Ui.WrapLbl(L.T("pcd_set_budgets"), 11, true, ContentAlignment.BottomLeft), 0, 0);
            _budgets = Grid();
            var cat = new DataGridViewComboBoxColumn { HeaderText = L.T("category"), FlatStyle = FlatStyle.Flat, Width = 220 };
            // this translated label stands for the "*" key, and Save maps it back by comparing
            // against the same text.
            cat.Items.Add(L.T("pcd_cat_all"));
            // blank and duplicate store categories are skipped.
            foreach (string c in Store.Categories())
                if (!Fmt.IsBlank(c) && !cat.Items.Contains(c)) cat.Items.Add(c);
            foreach (ProcBudget x in _s.Budgets)
            {   // categories of saved budgets stay selectable even when no longer in the store
                string l = x.Cat == "*" ? L.T("pcd_cat_all") : x.Cat;
                if (!cat.Items.Contains(l)) cat.Items.Add(l);
            }
            _budgets.Columns.Add(cat);
            _budgets.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T("pcd_set_month_amount"), Width = 150 });
            _budgets.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = L.T("pcd_set_firm"), Width = 90 });
            foreach (ProcBudget b in _s.Budgets)
                _budgets.Rows.Add(b.Cat == "*" ? L.T("pcd_cat_all") : b.Cat, ProcDesk.Amount(b.Amount), b.Hard);
            right.Controls.Add(_budgets, 0, 1);
            right.Controls.Add(Ui.WrapLbl(L.T("pcd_set_supplier_terms"), 11, true, ContentAlignment.BottomLeft), 0, 2);
            _supTerms = Grid();
            // exactly one row per supplier, so rows cannot be added or removed.
            _supTerms.AllowUserToAddRows = _supTerms.AllowUserToDeleteRows = false;
            _supTerms.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T("supplier"), Width = 260, ReadOnly = true });
            _supTerms.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T("pcd_set_days"), Width = 120 });
            foreach (Supplier s in Store.Suppliers)
            {
                int days;
                bool has = _s.SupplierTerms.TryGetValue(s.Id, out days);
                int r = _supTerms.Rows.Add(s.Name, has ? days.ToString(Fmt.Inv) : "");
                // the supplier id rides on the row and becomes the SupplierTerms key on save.
                _supTerms.Rows[r].Tag = s.Id;
            }
            right.Controls.Add(_supTerms, 0, 3);
            root.Controls.Add(right, 1, 1);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No };
            var save = Ui.Btn(L.T("save"), 13, Ui.Green, Color.White, (s, e) => Save());
            save.Size = new Size(190, 52);
            var cancel = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White, (s, e) => Close());
            cancel.Size = new Size(150, 52);
            buttons.Controls.Add(save); buttons.Controls.Add(cancel);
            root.Controls.Add(buttons, 0, 2);
            root.SetColumnSpan(buttons, 2);
            Controls.Add(root);
            CancelButton = cancel;
        }

        private sealed class UserItem
        {
            public readonly User U;
            public UserItem(User u) { U = u; }
            /// <summary>
            /// the text the check list shows; admins get a marker after their name.
            /// </summary>
            public override string ToString() { return U.Name + (U.IsAdmin ? "  (" + L.T("pcd_manager") + ")" : ""); }
        }

        /// <summary>
        /// turns stored hundredths of a percent into invariant text with at most two decimals.
        /// </summary>
        private static string Pct(long hundredths) { return Money.FromPctHundredths(hundredths).ToString("0.##", Fmt.Inv); }

        private static TextBox Field(TableLayoutPanel t, int row, string label, string value)
        {
            var l = Ui.Lbl(label, 11, false, ContentAlignment.MiddleLeft);
            l.AutoEllipsis = true;
            t.Controls.Add(l, 0, row);
            // the field is kept left to right even in a right-to-left layout, since it holds
            // numbers.
            var e = new TextBox { Font = Ui.F(13, false), Dock = DockStyle.Fill, RightToLeft = RightToLeft.No, Text = value, Margin = new Padding(4, 6, 4, 4) };
            t.Controls.Add(e, 1, row);
            return e;
        }

        private static CheckedListBox Users(List<string> ticked)
        {
            var list = new CheckedListBox { Dock = DockStyle.Fill, Font = Ui.F(11, false), CheckOnClick = true, IntegralHeight = false,
                BorderStyle = BorderStyle.None };
            foreach (User u in Store.Users)
            {
                if (!u.Active) continue;
                int i = list.Items.Add(new UserItem(u));
                // a user is ticked when their id is in the saved list.
                if (ticked.Contains(u.Id)) list.SetItemChecked(i, true);
            }
            return list;
        }

        private static Control Boxed(string title, Control inner)
        {
            var box = Ui.Table(1, 2);
            Ui.Rows(box, new float[] { 40, -100 });
            var l = Ui.WrapLbl(title, 10, false, ContentAlignment.BottomLeft);
            l.ForeColor = Ui.Gray;
            box.Controls.Add(l, 0, 0);
            box.Controls.Add(inner, 0, 1);
            box.Margin = new Padding(0, 4, 0, 4);
            return box;
        }

        private static DataGridView Grid()
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill, Font = Ui.F(11, false), RowHeadersVisible = false, BackgroundColor = Ui.Panel,
                BorderStyle = BorderStyle.None, AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
                EditMode = DataGridViewEditMode.EditOnEnter, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No, RowTemplate = { Height = 30 }
            };
        }

        /// <summary>
        /// a blank field counts as valid with zero; the parse fallback is -1, so unreadable text
        /// and negative amounts both fail.
        /// </summary>
        private static bool Money_(string text, out long minor)
        {
            minor = 0;
            if (Fmt.IsBlank(text)) return true;
            decimal v = Fmt.ParseMoney(text, -1m);
            if (v < 0) return false;
            minor = Money.ToMinor(v);
            return true;
        }

        private void Save()
        {
            // a JSON round trip gives a separate copy, so _s stays as loaded if validation stops
            // early, and fields the form never shows carry over.
            ProcSettings n = ProcSettings.FromJson(_s.ToJson());   // keeps the untouched fields
            long auto, two;
            // the first failing field shows its message and returns before anything is saved.
            if (!Money_(_auto.Text, out auto) || !Money_(_two.Text, out two)) { BigMsg.Info(this, ProcDesk.Why("threshold")); return; }
            n.Rules.Clear();
            // when both thresholds are zero no rule is stored at all.
            if (auto > 0 || two > 0) n.Rules["*"] = new ProcBranchRule { AutoBelow = auto, TwoStepAbove = two };

            // the -1 fallback makes unreadable and negative tolerances fail the check below.
            decimal priceTol = Fmt.ParseQty(_priceTol.Text, -1m), qtyTol = Fmt.ParseQty(_qtyTol.Text, -1m);
            if (priceTol < 0 || qtyTol < 0) { BigMsg.Info(this, ProcDesk.Why("tolerance")); return; }
            n.PriceTol = Money.ToPctHundredths(priceTol);              // stored in hundredths of a percent
            n.QtyTol = Money.ToPctHundredths(qtyTol);
            int terms, late;
            // day counts must be plain integers read with the invariant culture.
            if (!int.TryParse(_terms.Text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out terms) ||
                !int.TryParse(_late.Text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out late))
            { BigMsg.Info(this, ProcDesk.Why("days")); return; }
            n.TermsDays = terms;
            n.LateDays = late;

            n.Approvers.Clear();
            // every item in these lists is a UserItem, so the cast holds.
            foreach (object o in _first.CheckedItems) n.Approvers.Add(((UserItem)o).U.Id);
            n.SecondApprovers.Clear();
            foreach (object o in _second.CheckedItems) n.SecondApprovers.Add(((UserItem)o).U.Id);

            n.Budgets.Clear();
            foreach (DataGridViewRow r in _budgets.Rows)
            {
                // skips the grid's empty row for new entries.
                if (r.IsNewRow) continue;
                string cat = Convert.ToString(r.Cells[0].Value ?? "").Trim();
                string amt = Convert.ToString(r.Cells[1].Value ?? "").Trim();
                // fully empty rows are dropped; a category with a blank amount is kept with amount
                // zero.
                if (cat.Length == 0 && amt.Length == 0) continue;
                long minor;
                if (!Money_(amt, out minor)) { BigMsg.Info(this, ProcDesk.Why("budget")); return; }
                n.Budgets.Add(new ProcBudget { Cat = cat == L.T("pcd_cat_all") ? "*" : cat, Amount = minor,
                    Hard = r.Cells[2].Value is bool && (bool)r.Cells[2].Value });
            }
            n.SupplierTerms.Clear();
            foreach (DataGridViewRow r in _supTerms.Rows)
            {
                string d = Convert.ToString(r.Cells[1].Value ?? "").Trim();
                // a blank day cell leaves that supplier without its own terms.
                if (d.Length == 0) continue;
                int days;
                if (!int.TryParse(d, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out days))
                { BigMsg.Info(this, ProcDesk.Why("days")); return; }
                n.SupplierTerms[(string)r.Tag] = days;
            }
            // SaveSettings returns an empty string on success, or a reason key for Why; on a
            // reason the form stays open with the edits intact.
            string problem = ProcDesk.SaveSettings(n);
            if (problem.Length > 0) { BigMsg.Info(this, ProcDesk.Why(problem)); return; }
            Close();
        }

        /// <summary>
        /// Escape closes without saving; CancelButton is also set to the cancel button.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
