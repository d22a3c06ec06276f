/*
 * Shows every promotion that is not a markdown in a list, and edits one at a time in a panel of
 * fields beside it. The constructor builds the layout, calls Fill, then selects the first row; the
 * selection handler calls Load, which keeps a private copy in _cur and writes its fields into the
 * controls. Read builds a new promotion from a copy of _cur plus the control values. Save
 * validates that result, stores it, refills the list and reselects it, while Toggle flips Enabled
 * on the stored instance directly. When the licence does not allow promotions, the new, save,
 * toggle and delete buttons stay disabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// List + editor for promotions of every kind. Scheduled markdowns are edited from Products,
    /// not here.
    /// </summary>
    public class PromotionsForm : Form
    {
        /// <summary>
        /// Pairs a stored key with its display text; ToString returns Text so combos and checked
        /// lists show Text, while Pick, Picked, Ticks and Ticked compare only Key by exact string
        /// equality.
        /// </summary>
        private sealed class Named
        {
            public readonly string Key, Text;
            public Named(string k, string t) { this.Key = k; this.Text = t; }
            public override string ToString() { return this.Text; }
        }

        private readonly ListView _list;
        private readonly TextBox _name, _value, _buy, _get, _getPct, _bundlePrice;
        private readonly TextBox _start, _end, _hourFrom, _hourTo, _minBasket, _tag, _cap, _priority;
        private readonly CheckBox _enabled, _exclusive;
        private readonly ComboBox _kind, _scope, _getProduct, _level, _who;
        private readonly CheckedListBox _products, _categories;
        /// <summary>
        /// Index i is also the day number written to Promotion.Days, so _days[0] stands for the
        /// token "0".
        /// </summary>
        private readonly CheckBox[] _days = new CheckBox[7];
        private readonly Button _save, _delete, _toggle;
        /// <summary>
        /// Computed once in the constructor, so a licence change while the form is open is not seen
        /// until it is reopened.
        /// </summary>
        private readonly bool _locked;
        private readonly List<Product> _catalog = new List<Product>();
        /// <summary>
        /// Holds a copy of the promotion last loaded, never the stored instance; Read starts from a
        /// copy of it so fields the form has no control for, such as Id, carry over into the saved
        /// result.
        /// </summary>
        private Promotion _cur = new Promotion();

        public PromotionsForm()
        {
            Ui.Setup(this, true);
            Text = L.T("promo_title");
            this._locked = !License.Allows("promotions");
            // Only active products are offered, so a promotion that names an inactive product has
            // no row for it, and Read rebuilds Products from the ticked rows alone.
            foreach (Product p in Store.Products) if (p.Active) _catalog.Add(p);
            // Orders by Order, then by name with a culture-aware compare; the product checklist
            // and the get-product combo both follow this order.
            _catalog.Sort(delegate(Product a, Product b)
            {
                int c = a.Order.CompareTo(b.Order);
                return c != 0 ? c : System.String.Compare(a.Name, b.Name, System.StringComparison.CurrentCulture);
            });

            TableLayoutPanel root = Ui.Table(1, 3);
            // The header row is 96 instead of 56 when locked because it then holds a second label
            // with the licence note.
            Ui.Rows(root, new float[] { _locked ? 96f : 56f, -100f, 70f });
            root.Padding = new Padding(8);

            TableLayoutPanel head = Ui.Table(1, _locked ? 2 : 1);
            Label sub = Ui.WrapLbl(L.T("promo_subtitle"), 12f, false, ContentAlignment.MiddleLeft);
            head.Controls.Add(sub, 0, 0);
            if (_locked)
            {
                Label lockNote = Ui.WrapLbl(L.T("promo_needs", License.TierName(License.NeedTier("promotions"))),
                                            12.5f, true, ContentAlignment.MiddleLeft);
                lockNote.ForeColor = Ui.Red;
                head.Controls.Add(lockNote, 0, 1);
            }
            root.Controls.Add(head, 0, 0);

            TableLayoutPanel middle = Ui.Table(2, 1);
            Ui.Cols(middle, new float[] { -46f, -54f });
            _list = Ui.BigList(12f, 34);
            _list.Columns.Add(L.T("promo_name"), 220);
            _list.Columns.Add(L.T("promo_col_rule"), 420);
            _list.Columns.Add(L.T("promo_col_state"), 110, HorizontalAlignment.Center);
            // Clearing the selection fires this too, but with no selected item nothing loads, so
            // the editor keeps its current values.
            _list.SelectedIndexChanged += delegate { if (_list.SelectedItems.Count > 0) Load(_list.SelectedItems[0].Tag as Promotion); };
            middle.Controls.Add(_list, 0, 0);

            Panel detail = new Panel();
            detail.Dock = DockStyle.Fill;
            detail.AutoScroll = true;
            detail.BackColor = Ui.Panel;

            TableLayoutPanel form = Ui.Table(2, 1);
            Ui.Cols(form, new float[] { -38f, -62f });
            form.Dock = DockStyle.Top;
            form.AutoSize = true;
            form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Starting from zero rows lets Row use RowCount++ as the next row index, so the first
            // captioned row lands at index 0.
            form.RowCount = 0;
            form.Padding = new Padding(8, 8, 8, 16);

            _name = Text_();
            Row(form, L.T("promo_name"), _name);
            _enabled = new CheckBox(); _enabled.Text = L.T("promo_enabled"); _enabled.Font = Ui.F(12f, false); _enabled.AutoSize = true;
            _enabled.Checked = true;
            Row(form, "", _enabled);

            _kind = Combo();
            foreach (string k in Promotion.Kinds) _kind.Items.Add(new Named(k, L.T("promo_kind_" + k)));
            _kind.SelectedIndex = 0;
            Row(form, L.T("promo_kind"), _kind);

            _scope = Combo();
            foreach (string s in Promotion.Scopes) _scope.Items.Add(new Named(s, L.T("promo_scope_" + s)));
            _scope.SelectedIndex = 0;
            Row(form, L.T("promo_scope"), _scope);

            _value = Num_();
            // One box serves as either a percent or an amount; which one applies depends on the
            // chosen kind.
            Row(form, L.T("promo_value_pct") + " / " + L.T("promo_value_amt"), _value);

            _products = new CheckedListBox();
            _products.Font = Ui.F(11.5f, false);
            _products.CheckOnClick = true;
            _products.IntegralHeight = false;
            _products.Height = 150;
            _products.Dock = DockStyle.Fill;
            _products.Margin = new Padding(4, 6, 4, 6);
            foreach (Product p in _catalog)
                _products.Items.Add(new Named(p.Id, p.IsVariant ? p.Name + " — " + p.Variant : p.Name), false);
            Row(form, L.T("promo_products"), _products, 160);

            _categories = new CheckedListBox();
            _categories.Font = Ui.F(11.5f, false);
            _categories.CheckOnClick = true;
            _categories.IntegralHeight = false;
            _categories.Dock = DockStyle.Fill;
            _categories.Margin = new Padding(4, 6, 4, 6);
            foreach (string c in Store.Categories()) _categories.Items.Add(new Named(c, c), false);
            Row(form, L.T("promo_categories"), _categories, 110);

            _buy = Num_();
            Row(form, L.T("promo_buy"), _buy);
            _get = Num_();
            Row(form, L.T("promo_get"), _get);
            _getProduct = Combo();
            // The empty-key item means no get-product; Picked then returns "" and that is what
            // Read stores.
            _getProduct.Items.Add(new Named("", "—"));
            foreach (Product p in _catalog) _getProduct.Items.Add(new Named(p.Id, p.IsVariant ? p.Name + " — " + p.Variant : p.Name));
            _getProduct.SelectedIndex = 0;
            Row(form, L.T("promo_get_product"), _getProduct);
            _getPct = Num_();
            // Matches the default Read uses when this box is left blank.
            _getPct.Text = "100";
            Row(form, L.T("promo_get_pct"), _getPct);
            _bundlePrice = Num_();
            Row(form, L.T("promo_bundle_price"), _bundlePrice);

            _start = Text_(); _start.RightToLeft = RightToLeft.No;
            Row(form, L.T("promo_start") + " (yyyy-MM-dd)", _start);
            _end = Text_(); _end.RightToLeft = RightToLeft.No;
            Row(form, L.T("promo_end") + " (yyyy-MM-dd)", _end);

            FlowLayoutPanel days = new FlowLayoutPanel();
            days.AutoSize = true; days.WrapContents = true; days.Dock = DockStyle.Fill;
            days.Margin = new Padding(4, 6, 4, 6);
            // Builds the seven day boxes in day-number order so the loop index doubles as the
            // stored token.
            for (int i = 0; i < 7; i++)
            {
                CheckBox d = new CheckBox();
                d.Text = L.T("promo_day_" + i.ToString(Fmt.Inv));
                d.Font = Ui.F(11f, false);
                d.AutoSize = true;
                d.Margin = new Padding(2, 2, 10, 2);
                this._days[i] = d;
                days.Controls.Add(d);
            }
            Row(form, L.T("promo_days"), days);

            TableLayoutPanel hours = Ui.Table(3, 1);
            Ui.Cols(hours, new float[] { -45f, 24f, -45f });
            this._hourFrom = Text_(); this._hourTo = Text_();
            _hourFrom.RightToLeft = RightToLeft.No; _hourTo.RightToLeft = RightToLeft.No;
            _hourFrom.Dock = DockStyle.Fill; _hourTo.Dock = DockStyle.Fill;
            Label dash = Ui.Lbl("–", 12f, false, ContentAlignment.MiddleCenter);
            hours.Controls.Add(_hourFrom, 0, 0);
            hours.Controls.Add(dash, 1, 0);
            hours.Controls.Add(_hourTo, 2, 0);
            Row(form, L.T("promo_hours") + " (HH:MM)", hours);

            _minBasket = Num_();
            Row(form, L.T("promo_min_basket"), _minBasket);
            _level = Combo();
            _level.Items.Add(new Named("", L.T("promo_level_any")));
            _level.Items.Add(new Named("R", L.T("promo_level_retail")));
            _level.Items.Add(new Named("W", L.T("promo_level_wholesale")));
            _level.SelectedIndex = 0;
            Row(form, L.T("promo_level"), _level);
            _who = Combo();
            foreach (string w in Promotion.Whos) _who.Items.Add(new Named(w, L.T("promo_who_" + w)));
            _who.SelectedIndex = 0;
            Row(form, L.T("promo_who"), _who);
            _tag = Text_();
            Row(form, L.T("promo_tag"), _tag);
            _cap = Num_();
            Row(form, L.T("promo_cap"), _cap);
            this._exclusive = new CheckBox();
            _exclusive.Text = L.T("promo_exclusive"); _exclusive.Font = Ui.F(11.5f, false); _exclusive.AutoSize = true;
            _exclusive.MaximumSize = new Size(520, 0);
            Row(form, L.T("promo_stackable"), _exclusive);

            _priority = Num_(); _priority.Text = "0";
            Row(form, L.T("promo_priority"), _priority);

            RowFitter.Attach(form);
            detail.Controls.Add(form);
            middle.Controls.Add(detail, 1, 0);
            root.Controls.Add(middle, 0, 1);

            // Column 5 gets no control and acts as a spacer that pushes Close to the far right.
            TableLayoutPanel actions = Ui.Table(7, 1);
            Ui.Cols(actions, new float[] { 170f, 170f, 170f, 190f, 170f, -100f, 170f });
            // Load runs before the selection is cleared; the resulting SelectedIndexChanged sees
            // no selected item and does not overwrite the blank editor.
            Button fresh = Ui.Btn(L.T("promo_new"), 13f, Ui.Green, Color.White, delegate { Load(new Promotion()); _list.SelectedItems.Clear(); });
            _save = Ui.Btn(L.T("save"), 13f, Ui.Blue, Color.White, delegate { Save(); });
            _delete = Ui.Btn(L.T("promo_delete"), 13f, Ui.Red, Color.White, delegate { Delete(); });
            _toggle = Ui.Btn(L.T("promo_turn_off"), 13f, Ui.Orange, Color.White, delegate { Toggle(); });
            Button prevP = Ui.Btn(L.T("promo_preview"), 13f, Ui.Dark, Color.White,
                delegate { using (PromoPreviewForm w = new PromoPreviewForm()) w.ShowDialog(this); });
            Button close = Ui.Btn(L.T("close"), 14f, Ui.Gray, Color.White, delegate { Close(); });
            foreach (Button b in new Button[] { fresh, _save, _delete, _toggle, prevP, close })
            { b.Dock = DockStyle.Fill; b.Margin = new Padding(4, 10, 4, 0); }
            actions.Controls.Add(fresh, 0, 0);
            actions.Controls.Add(_save, 1, 0);
            actions.Controls.Add(_delete, 2, 0);
            actions.Controls.Add(_toggle, 3, 0);
            actions.Controls.Add(prevP, 4, 0);
            actions.Controls.Add(close, 6, 0);
            root.Controls.Add(actions, 0, 2);
            Controls.Add(root);
            CancelButton = close;

            // Delete is not disabled here because Load sets its state, together with the toggle
            // button's, on every load.
            if (this._locked) { fresh.Enabled = false; _save.Enabled = false; _toggle.Enabled = false; }
            Fill();
            // Selecting the first row fires SelectedIndexChanged, which loads it; with no rows the
            // blank promotion is loaded directly.
            if (_list.Items.Count > 0) _list.Items[0].Selected = true; else Load(new Promotion());
        }

        private void Fill()
        {
            _list.BeginUpdate();
            _list.Items.Clear();
            // Markdowns are dropped, and the remaining rows are sorted by Priority ascending, with
            // ties broken by ordinal Id, so the order is stable across refills.
            List<Promotion> shown = Store.Promotions.FindAll(delegate(Promotion x) { return !ExpiryMath.IsMarkdown(x); });
            shown.Sort(delegate(Promotion a, Promotion b)
            {
                int c = a.Priority.CompareTo(b.Priority);
                return c != 0 ? c : System.String.CompareOrdinal(a.Id, b.Id);
            });
            foreach (Promotion p in shown)
            {
                ListViewItem it = new ListViewItem(p.Name);
                it.SubItems.Add(Promotions.Describe(p, L.IsArabic, NameOf));
                it.SubItems.Add(p.Enabled ? L.T("promo_enabled") : L.T("promo_disabled"));
                if (!p.Enabled) it.ForeColor = Color.Gray;
                // The tag is the stored instance; Load copies it, so edits in the fields do not
                // touch the store until Save.
                it.Tag = p;
                _list.Items.Add(it);
            }
            _list.EndUpdate();
        }

        /// <summary>
        /// Passed to Promotions.Describe to turn a product id into a readable label; an id not
        /// found in the store is shown as the raw id.
        /// </summary>
        private string NameOf(string pid)
        {
            Product p = Store.FindById(pid);
            if (p != null) return p.IsVariant ? p.Name + " — " + p.Variant : p.Name;
            return pid;
        }

        /// <summary>
        /// Select one existing promotion by its row index.
        /// </summary>
        public void SelectForShot(int index)
        {
            // Out-of-range indexes are ignored; a valid one fires the selection handler, which
            // loads that promotion.
            if (index < 0 || index >= _list.Items.Count) return;
            _list.Items[index].Selected = true;
            _list.Items[index].EnsureVisible();
        }

        private static TextBox Text_()
        {
            return new TextBox { Font = Ui.F(12.5f, false), Dock = DockStyle.Fill, Margin = new Padding(4, 6, 4, 6) };
        }
        /// <summary>
        /// A number box that always runs left-to-right with left-aligned text.
        /// </summary>
        private static TextBox Num_()
        {
            // Builds on Text_, so these boxes keep its font, docking and margins.
            TextBox t = Text_();
            t.RightToLeft = RightToLeft.No;
            t.TextAlign = HorizontalAlignment.Left;
            return t;
        }
        private static ComboBox Combo()
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.F(12f, false), Dock = DockStyle.Fill, Margin = new Padding(4, 6, 4, 6) };
        }

        /// <summary>
        /// Add one captioned row. With no height given, text boxes, combos and check boxes get a fixed
        /// row height; other controls get an auto-sized row.
        /// </summary>
        private static void Row(TableLayoutPanel t, string label, Control c) { Row(t, label, c, 0); }

        private static void Row(TableLayoutPanel t, string label, Control c, int height)
        {
            // The post-increment yields the old count as this row's index and grows the table by
            // one row.
            int r = t.RowCount++;
            // Text boxes, combos and check boxes get a fixed 42-pixel row; any other control with
            // no height gets an auto-sized row, while callers such as the product list pass their
            // own height (160).
            if (height == 0 && (c is TextBox || c is ComboBox || c is CheckBox)) height = 42;
            t.RowStyles.Add(height > 0
                ? new RowStyle(SizeType.Absolute, height)
                : new RowStyle(SizeType.AutoSize));
            Label l = Ui.WrapLbl(label, 11.5f, false, ContentAlignment.MiddleLeft);
            l.Margin = new Padding(2, 8, 2, 2);
            t.Controls.Add(l, 0, r);
            t.Controls.Add(c, 1, r);
        }

        private static void Pick(ComboBox c, string key)
        {
            // Linear search by key; an unknown key falls back to the first item, so a null Level
            // (passed as "") selects "any". Every item must be a Named or the cast throws.
            for (int i = 0; i < c.Items.Count; i++)
                if (((Named)c.Items[i]).Key == key) { c.SelectedIndex = i; return; }
            c.SelectedIndex = 0;
        }
        private static string Picked(ComboBox c)
        {
            Named n = c.SelectedItem as Named;
            return n != null ? n.Key : "";
        }
        private static void Ticks(CheckedListBox box, List<string> keys)
        {
            // Sets every row on or off, so earlier ticks are cleared; keys with no matching row
            // are ignored.
            for (int i = 0; i < box.Items.Count; i++)
                box.SetItemChecked(i, keys.Contains(((Named)box.Items[i]).Key));
        }
        private static List<string> Ticked(CheckedListBox box)
        {
            List<string> l = new List<string>();
            // Returns keys in list order, not in the order they were ticked.
            foreach (object o in box.CheckedItems) l.Add(((Named)o).Key);
            return l;
        }
        private static string Dec(decimal v)
        {
            // Zero shows as an empty box, and at most two decimals are kept, e.g. 12.5 gives
            // "12.5" and 3.456 gives "3.46"; the box therefore cannot tell a stored zero from an
            // unset value.
            return v == 0 ? "" : v.ToString("0.##", Fmt.Inv);
        }

        private void Load(Promotion p)
        {
            // A null promotion leaves the editor and _cur unchanged.
            if (p == null) return;
            this._cur = p.Copy();
            _name.Text = p.Name;
            _enabled.Checked = p.Enabled;
            Pick(_kind, p.Kind);
            Pick(_scope, p.Scope);
            _value.Text = Dec(p.Value);
            Ticks(_products, p.Products);
            Ticks(_categories, p.Categories);
            // Quantities of zero or less show as blank rather than "0".
            _buy.Text = p.BuyQty > 0 ? p.BuyQty.ToString(Fmt.Inv) : "";
            _get.Text = p.GetQty > 0 ? p.GetQty.ToString(Fmt.Inv) : "";
            Pick(_getProduct, p.GetProduct ?? "");
            _getPct.Text = Dec(p.GetPercent);
            _bundlePrice.Text = Dec(p.BundlePrice);
            _start.Text = Fmt.DateOrEmpty(p.Start);
            _end.Text = Fmt.DateOrEmpty(p.End);
            // All days are cleared first so ticks from the previous promotion do not remain.
            for (int i = 0; i < 7; i++) _days[i].Checked = false;
            // Accepts comma, space or semicolon as separators; e.g. "1, 3;9" ticks days 1 and 3,
            // while 9 is out of range and the empty token between ", " fails to parse, so both are
            // skipped.
            foreach (string tok in (p.Days ?? "").Split(',', ' ', ';'))
            { int d; if (Int32.TryParse(tok.Trim(), System.Globalization.NumberStyles.Integer, Fmt.Inv, out d) && d >= 0 && d < 7) _days[d].Checked = true; }
            _hourFrom.Text = p.HourFrom;
            _hourTo.Text = p.HourTo;
            _minBasket.Text = Dec(p.MinBasket);
            Pick(_level, p.Level ?? "");
            // A null audience falls back to the "all" key, or to the first entry if "all" is not
            // among Promotion.Whos.
            Pick(_who, p.Who ?? "all");
            _tag.Text = p.Tag;
            _cap.Text = Dec(p.Cap);
            // The check box is the inverse of Stackable: ticked means the promotion does not
            // stack.
            _exclusive.Checked = !p.Stackable;
            _priority.Text = p.Priority.ToString(Fmt.Inv);
            // A blank Id marks a promotion not yet saved, which cannot be deleted or toggled.
            bool existing = !Fmt.IsBlank(p.Id);
            _delete.Enabled = existing && !this._locked;
            _toggle.Enabled = existing && !this._locked;
            _toggle.Text = p.Enabled ? L.T("promo_turn_off") : L.T("promo_turn_on");
        }

        private Promotion Read()
        {
            // Copying _cur keeps its Id and any other field not edited here, so saving updates the
            // same promotion instead of making a new one.
            Promotion p = _cur.Copy();
            p.Name = _name.Text.Trim();
            p.Enabled = _enabled.Checked;
            p.Kind = Picked(_kind);
            p.Scope = Picked(_scope);
            p.Value = Fmt.ParseMoney(_value.Text, 0);
            p.Products = Ticked(_products);
            p.Categories = Ticked(_categories);
            // Text that does not parse as an invariant integer, including blank, becomes 0; the
            // same rule applies to GetQty and Priority.
            int n; p.BuyQty = Int32.TryParse(_buy.Text.Trim(), System.Globalization.NumberStyles.Integer, Fmt.Inv, out n) ? n : 0;
            p.GetQty = Int32.TryParse(_get.Text.Trim(), System.Globalization.NumberStyles.Integer, Fmt.Inv, out n) ? n : 0;
            p.GetProduct = Picked(_getProduct);
            // A blank box means 100, so leaving it empty gives the full get-percent.
            p.GetPercent = Fmt.IsBlank(_getPct.Text) ? 100 : Fmt.ParseMoney(_getPct.Text, 100);
            p.BundlePrice = Fmt.ParseMoney(_bundlePrice.Text, 0);
            p.Start = Fmt.ParseDate(_start.Text);
            p.End = Fmt.ParseDate(_end.Text);
            List<string> daysOn = new List<string>();
            // Ticked days become a comma list in day order, e.g. days 1 and 3 give "1,3", and no
            // ticks give "".
            for (int i = 0; i < 7; i++) if (_days[i].Checked) daysOn.Add(i.ToString(Fmt.Inv));
            p.Days = String.Join(",", daysOn.ToArray());
            // Hours are only trimmed here, with no format check in this method.
            p.HourFrom = _hourFrom.Text.Trim();
            p.HourTo = _hourTo.Text.Trim();
            p.MinBasket = Fmt.ParseMoney(_minBasket.Text, 0);
            p.Level = Picked(_level);
            p.Who = Picked(_who);
            p.Tag = _tag.Text.Trim();
            p.Cap = Fmt.ParseMoney(_cap.Text, 0);
            p.Stackable = !_exclusive.Checked;
            p.Priority = Int32.TryParse(_priority.Text.Trim(), System.Globalization.NumberStyles.Integer, Fmt.Inv, out n) ? n : 0;
            return p;
        }

        private void Save()
        {
            // Checked again even though the button is disabled, so a locked licence shows the tier
            // note instead of saving.
            if (this._locked) { BigMsg.Info(this, L.T("promo_needs", License.TierName(License.NeedTier("promotions")))); return; }
            Promotion p = Read();
            // An empty string means the promotion passed; any other value is a code that Explain
            // turns into a message, and nothing is stored.
            string fault = Promotions.Check(p);
            if (fault.Length > 0) { BigMsg.Info(this, Promotions.Explain(fault, L.IsArabic)); return; }
            Store.PutPromotion(p);
            Fill();
            // Fill rebuilt every item, so the saved promotion is found again by Id and reselected,
            // which also fires the selection handler.
            foreach (ListViewItem it in _list.Items)
                if (((Promotion)it.Tag).Id == p.Id) { it.Selected = true; break; }
            // Loading p directly keeps the editor showing the saved values even if no row matched
            // its Id.
            Load(p);
        }

        private void Delete()
        {
            // An unsaved promotion has nothing to delete, so the call is a no-op.
            if (Fmt.IsBlank(_cur.Id)) return;
            if (!BigMsg.Confirm(this, L.T("promo_confirm_delete", _cur.Name))) return;
            Store.DeletePromotion(_cur.Id);
            Fill();
            // After removal the first remaining row is selected, or a blank promotion is loaded
            // when the list is empty.
            if (_list.Items.Count > 0) _list.Items[0].Selected = true; else Load(new Promotion());
        }

        private void Toggle()
        {
            if (Fmt.IsBlank(_cur.Id)) return;
            // Works on the stored instance found by Id rather than on the field values, so unsaved
            // edits in the editor are not written, and Load(p) below replaces them with the stored
            // values.
            Promotion p = Store.Promotions.Find(delegate(Promotion x) { return x.Id == _cur.Id; });
            if (p == null) return;
            p.Enabled = !p.Enabled;
            Store.SavePromotions();
            Fill();
            // Same reselection as in Save, since Fill replaced every list item.
            foreach (ListViewItem it in _list.Items)
                if (((Promotion)it.Tag).Id == p.Id) { it.Selected = true; break; }
            Load(p);
        }
    }
}
