/*
 * Builds a product management screen with a search box, a filter dropdown, a category dropdown and
 * a count label above a multi-select list, plus a column of action buttons on the right. Search
 * edits, filter changes and catalogue updates all lead to Fill. Fill refreshes the category
 * dropdown, gets the visible products from Visible (which uses Passes and Matches), and rebuilds
 * the list while keeping scroll position and selection. Add, edit, delete, toggle, move, bulk and
 * import actions change Store.Products and then call Save, which persists the catalogue and
 * re-lists with a chosen product selected. The filter dropdown's index is translated through
 * _filterModes, because switched-off features remove entries from it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Products tool: every product can be viewed, searched, filtered, added, edited, hidden
    /// or deleted from one place.
    /// </summary>
    public class ProductsPanel : UserControl
    {
        /// <summary>
        /// Each item's Tag holds its Product, and Selected, SelectedAll, MoveProduct and
        /// EditProduct cast it back, so items must come from Fill.
        /// </summary>
        private readonly ListView _lv;
        private readonly TextBox _search;
        /// <summary>
        /// _filter's SelectedIndex is a dropdown position, not a filter mode; FilterMode translates
        /// it through _filterModes.
        /// </summary>
        private readonly ComboBox _filter, _catFilter;
        private readonly Label _count;
        private readonly CheckBox _pics;
        /// <summary>
        /// Category keys in dropdown order. Dropdown entry i+1 shows key i, because entry 0 is the
        /// all-categories entry. RefreshCats replaces the whole list.
        /// </summary>
        private List<string> _catKeys = new List<string>();
        /// <summary>
        /// Position i holds the filter constant shown at dropdown index i. For example, with cost
        /// fields off, index 3 holds FHidden (4) instead of FNoCost.
        /// </summary>
        private readonly List<int> _filterModes = new List<int>();
        /// <summary>
        /// Read once in the constructor, so the expiry column and the expiring filter stay fixed
        /// for the panel's lifetime, even if the setting changes later.
        /// </summary>
        private readonly bool _expiryOn;
        private readonly EmptyView _empty;

        // Filter modes, in the order they appear in the dropdown.
        public const int FAll = 0, FNoBarcode = 1, FNoPrice = 2, FNoCost = 3, FHidden = 4, FVisible = 5;
        /// <summary>
        /// These values are also indexes into the filters key array in the constructor, so both
        /// must keep the same order.
        /// </summary>
        public const int FTracked = 6, FLow = 7, FExpiring = 8, FNoImage = 9, FVariants = 10, FDupBarcode = 11, FDupName = 12;

        /// <summary>
        /// Builds the whole layout first and calls Fill(null) last, so the list is populated before
        /// the panel is first shown.
        /// </summary>
        public ProductsPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = Ui.Bg;

            var root = Ui.Table(2, 1);
            Ui.Cols(root, -100, 220);
            root.Padding = new Padding(8);

            var left = Ui.Table(1, 2);
            Ui.Rows(left, 46, -100);

            var bar = Ui.Table(5, 1);
            Ui.Cols(bar, -100, 190, 170, 90, 44);
            _search = new TextBox { Font = Ui.F(13), Dock = DockStyle.Fill, Margin = new Padding(0, 5, 6, 5) };
            MainForm.SetCue(_search, L.T("products_search_cue"));
            // Debounce for large catalogues: above 2000 products, each keystroke restarts a 200 ms
            // timer, so the list is rebuilt once typing pauses.
            var searchTimer = new Timer { Interval = 200 };
            // The timer stops itself before filling, so each pause triggers one Fill rather than
            // one every 200 ms.
            searchTimer.Tick += (a, b) => { searchTimer.Stop(); Fill(null); };
            _search.TextChanged += (a, b) =>
            {
                // Small catalogues filter on every keystroke with no delay.
                if (Store.Products.Count <= 2000) { Fill(null); return; }
                searchTimer.Stop();
                searchTimer.Start();
            };
            // The timer is disposed with the panel, so it cannot tick into a disposed list.
            Disposed += (a, b) => { searchTimer.Dispose(); };
            bar.Controls.Add(_search, 0, 0);

            _filter = Combo();
            // A filter for a feature that is switched off can hide whole categories of
            // products, and the user has no way to know why. Only offer what is visible.
            bool cost = Store.FieldOn("feat_cost"), stock = Store.FieldOn("feat_stock_fields");
            _expiryOn = Store.FieldOn("feat_expiry");
            string[] filters = { "all", "filter_no_barcode", "filter_no_price", "filter_no_cost",
                "filter_hidden", "filter_visible", "filter_tracked", "filter_low",
                "filter_expiring", "filter_no_image", "filter_variants", "filter_dup_barcode", "filter_dup_name" };
            // Example: with cost on, stock fields off and expiry on, modes 6 and 7 are skipped.
            // The dropdown then has 11 entries, and _filterModes holds 0,1,2,3,4,5,8,9,10,11,12.
            for (int i = 0; i < filters.Length; i++)
            {
                if (i == FNoCost && !cost) continue;
                if (i == FExpiring && !_expiryOn) continue;
                if ((i == FTracked || i == FLow) && !stock) continue;
                _filterModes.Add(i);
                _filter.Items.Add(L.T(filters[i]));
            }
            // Mode 0 is never skipped, so index 0 is always FAll.
            _filter.SelectedIndex = 0;
            _filter.SelectedIndexChanged += (a, b) => Fill(null);
            bar.Controls.Add(_filter, 1, 0);

            _catFilter = Combo();
            // The change handler is attached after the first build, so filling the dropdown here
            // does not call Fill. Fill also returns early while _lv is still null.
            RefreshCats();
            _catFilter.SelectedIndexChanged += (a, b) => Fill(null);
            bar.Controls.Add(_catFilter, 2, 0);

            _count = Ui.Lbl("", 12F, true, ContentAlignment.MiddleCenter);
            _count.ForeColor = Ui.Gray;
            bar.Controls.Add(_count, 3, 0);

            var keys = Ui.Btn("?", 13F, Ui.LightGray, Ui.Text, (a, b) => ShowKeys());
            keys.Dock = DockStyle.Fill;
            keys.Margin = new Padding(0, 4, 0, 4);
            bar.Controls.Add(keys, 4, 0);

            left.Controls.Add(bar, 0, 0);

            _lv = Ui.BigList(13F, 38);
            _lv.MultiSelect = true;
            DoubleBuffer(_lv);
            _lv.Columns.Add(L.T("category"), 150);
            _lv.Columns.Add(L.T("name"), 260);
            _lv.Columns.Add(L.T("description"), 300);
            _lv.Columns.Add(L.T("price"), 100, HorizontalAlignment.Center);
            // The expiry column exists only when _expiryOn is set, and Fill adds the matching
            // subitem under the same condition, so subitems stay aligned with columns.
            if (_expiryOn) _lv.Columns.Add(L.T("expiry_short"), 120, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("active"), 100, HorizontalAlignment.Center);
            // Double-click goes through Edit, so with two or more rows selected it opens the
            // multi-edit form instead of one product.
            _lv.DoubleClick += (a, b) => Edit();
            _empty = new EmptyView(_lv, "empty-products", 180, L.T("vis_empty_products"), L.T("vis_empty_products_hint"));
            left.Controls.Add(_empty.Host, 0, 1);
            // The pictures switch is offered to admins, or to anyone while no users are defined.
            bool canShow = Session.IsAdmin || Store.Users.Count == 0;
            if (canShow && License.Allows("feat_images"))
            {
                left.RowCount = 3;
                Ui.Rows(left, 46, -100, 44);
                _pics = new CheckBox();
                _pics.UseMnemonic = false;
                _pics.Text = L.T("pack_pics_switch");
                _pics.Font = Ui.F(12);
                _pics.Dock = DockStyle.Fill;
                _pics.Margin = new Padding(4, 6, 4, 0);
                _pics.Checked = Store.Settings.GetBool("feat_images", false);
                // A user's click is forwarded to CatalogAccess.SetPictures. Syncs made through
                // ShowPictures set _picsQuiet, so they are not forwarded back.
                _pics.CheckedChanged += (a, b) => { if (!_picsQuiet) CatalogAccess.SetPictures(_pics.Checked); };
                left.Controls.Add(_pics, 0, 2);
                // When PicturesSwitched is raised, follow re-reads the stored setting. It is
                // unsubscribed on Disposed so the event stops calling into a disposed panel.
                EventHandler follow = (a, b) => ShowPictures(Store.Settings.GetBool("feat_images", false));
                CatalogAccess.PicturesSwitched += follow;
                Disposed += (a, b) => CatalogAccess.PicturesSwitched -= follow;
            }
            // When the banner's callback runs, categories are refreshed before re-listing, so new
            // categories appear in the dropdown.
            CatalogUpdatesBanner.Attach(left, (a, b) => { RefreshCats(); Fill(null); });
            root.Controls.Add(left, 0, 0);

            // Right-hand tools.
            var side = Ui.Table(1, 13);
            // Buttons occupy rows 0 to 8 and 10 to 12; row 9 is left empty to separate the upper
            // and lower groups.
            Ui.Rows(side, 48, 48, 48, 48, 48, 48, 48, 48, 48, -100, 48, 48, 48);
            side.Margin = new Padding(8, 0, 0, 0);
            Button add = SideBtn(L.T("add"), Ui.Green, (a, b) => Add());
            Button edit = SideBtn(L.T("edit"), Ui.Blue, (a, b) => Edit());
            Button del = SideBtn(L.T("delete"), Ui.Red, (a, b) => Delete());
            side.Controls.Add(add, 0, 0);
            side.Controls.Add(edit, 0, 1);
            side.Controls.Add(del, 0, 2);
            side.Controls.Add(SideBtn(L.T("active") + " / " + L.T("inactive"), Ui.Orange, (a, b) => ToggleActive()), 0, 3);

            side.Controls.Add(SideBtn(L.T("up"), Ui.Gray, (a, b) => MoveProduct(-1)), 0, 4);
            side.Controls.Add(SideBtn(L.T("down"), Ui.Gray, (a, b) => MoveProduct(1)), 0, 5);
            side.Controls.Add(SideBtn(L.T("cats_manage"), Ui.Dark, (a, b) => ManageCategories()), 0, 6);
            side.Controls.Add(SideBtn(L.T("sort_by_cat"), Ui.Dark, (a, b) => SortByCategory()), 0, 7);
            side.Controls.Add(SideBtn(L.T("bulk_btn"), Ui.Orange, (a, b) => Bulk()), 0, 8);
            side.Controls.Add(SideBtn(L.T("import_csv"), Ui.Dark, (a, b) => Import()), 0, 10);
            side.Controls.Add(SideBtn(L.T("export_formats"), Ui.Dark, (a, b) => Export()), 0, 11);
            side.Controls.Add(SideBtn(L.T("mig_btn"), Ui.Blue, (a, b) => MigrateIn()), 0, 12);
            CatalogPicker.SideButton(side, 13, (a, b) => { RefreshCats(); Fill(null); }, (a, b) => Import());
            Ui.ToolColumn(side, add, edit, del);
            root.Controls.Add(side, 1, 0);

            Controls.Add(root);
            // First population of the list with no product to force-select.
            Fill(null);
        }

        /// <summary>The pictures switch, or null when it is not shown.</summary>
        public CheckBox PicturesSwitch { get { return _pics; } }

        /// <summary>Sync without firing the switch's own handler — this is NOT a user gesture,
        /// it is this panel learning what the rest of the program already decided.</summary>
        public void ShowPictures(bool on)
        {
            // Returns early when the switch is not shown or already in the requested state, so no
            // handler runs.
            if (_pics == null || _pics.Checked == on) return;
            // While _picsQuiet is true, the CheckedChanged handler skips SetPictures. The finally
            // block clears it even if a handler throws, so later user clicks still register.
            _picsQuiet = true;
            try { _pics.Checked = on; } finally { _picsQuiet = false; }
        }
        bool _picsQuiet;

        static ComboBox Combo()
        {
            // DropDownList makes the combo selection-only, so SelectedIndex always refers to an
            // entry that Items holds.
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.F(12), Dock = DockStyle.Fill, Margin = new Padding(0, 5, 6, 5) };
        }

        Button SideBtn(string text, Color color, EventHandler click)
        {
            Button b = Ui.Btn(text, 12F, color, Color.White, click);
            b.Dock = DockStyle.Fill;
            return b;
        }

        /// <summary>
        /// Double-buffers a ListView so scrolling a large catalogue does not flicker.
        /// </summary>
        public static void DoubleBuffer(Control c)
        {
            try
            {
                // DoubleBuffered is a protected Control property, so it is reached through
                // reflection. Any failure is logged and the list simply works without buffering.
                var p = typeof(Control).GetProperty("DoubleBuffered",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (p != null) p.SetValue(c, true, null);
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        // ---------- filtering & listing ----------

        int FilterMode { get { int i = _filter.SelectedIndex; return i >= 0 && i < _filterModes.Count ? _filterModes[i] : FAll; } }

        /// <summary>
        /// Rebuilt only when the category set changed, and the current choice is remembered.
        /// This runs on every keystroke in the search box; rebuilding it each time threw the
        /// selection away, so the only way back was a mouse trip to the first entry.
        /// </summary>
        void RefreshCats()
        {
            // The new keys are compared item by item with _catKeys. The rebuild is skipped only
            // when the keys match and the dropdown already holds them plus the all entry.
            List<string> keys = Store.Categories();
            bool same = keys.Count == _catKeys.Count;
            if (same)
                for (int i = 0; i < keys.Count; i++)
                    if (keys[i] != _catKeys[i]) { same = false; break; }
            // The item count check catches the first call: with no categories, both key lists are
            // empty but Items is 0, not 1, so the all entry still gets added.
            if (same && _catFilter.Items.Count == keys.Count + 1) return;

            // The chosen key is read before the clear, while _catKeys still matches the current
            // dropdown index.
            string chosenKey = SelectedCategory;
            _catKeys = keys;
            _catFilter.Items.Clear();
            _catFilter.Items.Add(L.T("filter_all_cats"));
            foreach (string cat in keys) _catFilter.Items.Add(L.Cat(cat));
            // Example: if the previously chosen key is now at position 2, SelectedIndex becomes 3.
            // If that category no longer exists, it falls back to 0 (all).
            int at = chosenKey == null ? -1 : keys.IndexOf(chosenKey);
            // Once the handler is attached, this assignment raises SelectedIndexChanged and runs
            // Fill. The nested RefreshCats then finds the dropdown current and returns at once.
            _catFilter.SelectedIndex = at < 0 ? 0 : at + 1;
        }

        /// <summary>The category key of the chosen dropdown entry, or null for "all".</summary>
        string SelectedCategory
        {
            get
            {
                // The minus one skips the all entry, so index 0 (all) and -1 (nothing selected)
                // both yield null.
                int i = _catFilter.SelectedIndex - 1;
                return i < 0 || i >= _catKeys.Count ? null : _catKeys[i];
            }
        }

        List<Product> Visible()
        {
            List<Product> list = new List<Product>();
            // The query is normalized once. Matches normalizes each field through the same
            // ProductIO.Norm, so both sides are compared in the same form.
            string query = ProductIO.Norm(_search.Text);
            int mode = FilterMode;
            string cat = SelectedCategory;
            // The duplicate set is built only for the two duplicate modes; the argument is true
            // for barcode duplicates and false for name duplicates.
            List<Product> dups = mode == FDupBarcode || mode == FDupName ? ProductIO.Duplicates(mode == FDupBarcode) : null;
            int low = Store.LowStockThreshold();
            int warn = Store.ExpiryWarnDays();
            // The VariantIndex is built only for FNoBarcode, the only mode whose test uses vx; all
            // other modes pass null.
            VariantIndex vx = mode == FNoBarcode ? new VariantIndex(Store.Products) : null;
            // A HashSet keeps the per-product duplicate lookup constant-time instead of scanning
            // the list each time.
            HashSet<Product> dupSet = dups != null ? new HashSet<Product>(dups) : null;
            foreach (Product p in Store.Products)
            {
                // A product is listed only if it passes the category, the filter mode and the
                // search, checked in that order.
                if (cat != null && p.Category != cat) continue;
                if (!Passes(p, mode, dupSet, low, warn, vx)) continue;
                // An empty query matches everything, so guard the search-field lookup.
                if (query.Length > 0 && !Matches(p, query)) continue;
                list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// Returns whether p passes the given filter mode. The default case covers FAll and any
        /// value not listed.
        /// </summary>
        static bool Passes(Product p, int mode, HashSet<Product> dups, int low, int warn, VariantIndex vx)
        {
            switch (mode)
            {
                // A parent whose variants exist is not reported as missing a barcode, even when
                // its own barcode is blank.
                case FNoBarcode: return Fmt.IsBlank(p.Barcode) && !vx.HasVariants(p);
                case FNoPrice: return p.Price <= 0;
                case FNoCost: return p.Cost <= 0;
                case FHidden: return !p.Active;
                case FVisible: return p.Active;
                case FTracked: return DishDesk.Tracked(p);
                case FLow: return DishDesk.Low(p, low);
                case FExpiring: return p.ExpiringWithin(warn);
                // Variants are excluded from the no-image filter, so only standalone and parent
                // products appear.
                case FNoImage: return Fmt.IsBlank(p.Image) && !p.IsVariant;
                case FVariants: return p.IsVariant;
                case FDupBarcode: case FDupName: return dups != null && dups.Contains(p);
                default: return true;
            }
        }

        /// <summary>
        /// Matches the name, barcode, category key or label, description, variant or id.
        /// </summary>
        static bool Matches(Product p, string q)
        {
            // Substring search over normalized fields. It includes both the raw category key and
            // its displayed label, so typing either finds the product. The id must equal the query
            // exactly.
            return ProductIO.Norm(p.Name).IndexOf(q) >= 0 || ProductIO.Norm(p.Barcode).IndexOf(q) >= 0
                || ProductIO.Norm(p.Category).IndexOf(q) >= 0 || ProductIO.Norm(L.Cat(p.Category)).IndexOf(q) >= 0
                || ProductIO.Norm(p.Description).IndexOf(q) >= 0 || ProductIO.Norm(p.Variant).IndexOf(q) >= 0
                || p.Id == q;
        }

        /// <summary>Jumps to a filtered list.</summary>
        public void SetFilter(string search, int mode, string categoryKey)
        {
            // Setting Text raises TextChanged, which may fill or start the debounce timer. The
            // final Fill applies all three settings together.
            _search.Text = search ?? "";
            // A mode that is not offered (its feature is off) is not found, so the current filter
            // choice stays as it was.
            int i = _filterModes.IndexOf(mode);
            if (i >= 0) _filter.SelectedIndex = i;
            // An unknown or null category key falls back to the all-categories entry.
            int c = categoryKey == null ? -1 : _catKeys.IndexOf(categoryKey);
            _catFilter.SelectedIndex = c < 0 ? 0 : c + 1;
            Fill(null);
        }

        /// <summary>
        /// Back to a clean view.
        /// </summary>
        void ClearFilter()
        {
            // Each assignment may trigger a Fill through its handler. The last Fill guarantees a
            // refresh even when nothing actually changed.
            _search.Text = "";
            _filter.SelectedIndex = 0;
            _catFilter.SelectedIndex = 0;
            Fill(null);
        }

        /// <summary>
        /// The select argument is the product to select and scroll to. Null keeps whatever was
        /// selected before the rebuild.
        /// </summary>
        void Fill(Product select)
        {
            // Handlers can fire during construction before these controls exist, so Fill does
            // nothing until all three are set.
            if (_lv == null || _filter == null || _catFilter == null) return;
            RefreshCats();
            List<Product> visible = Visible();

            // Keep the reader's place: anything that edits the catalogue re-lists the whole thing.
            int top = 0;
            // If reading the top item throws, the error is logged and the list simply starts at
            // the top.
            try { if (_lv.TopItem != null) top = _lv.TopItem.Index; } catch (Exception ex) { Store.Log(ex); }

            Product keep = select ?? Selected;
            List<Product> keepMany = SelectedAll();
            // A multi-selection is restored only when at least two rows were selected and any
            // forced product is among them. Example: three rows selected and Fill(null) reselects
            // all three; Fill(x) with x outside them selects only x.
            if (keepMany.Count < 2 || (select != null && !keepMany.Contains(select))) keepMany.Clear();

            _lv.BeginUpdate();
            _lv.Items.Clear();
            ListViewItem pick = null;
            // Built over the whole catalogue, not the filtered list, so a parent's variant count
            // includes variants that the filter hides.
            VariantIndex vx = new VariantIndex(Store.Products);
            HashSet<Product> marked = new HashSet<Product>(keepMany);
            foreach (Product p in visible)
            {
                // A variant row leaves the category blank and shows an indented variant name, so
                // it reads as part of the parent above it.
                ListViewItem it = new ListViewItem(p.IsVariant ? "" : L.Cat(p.Category));
                it.SubItems.Add(p.IsVariant ? "      ↳ " + p.Variant
                    : vx.HasVariants(p) ? p.Name + "  (" + L.T("variants_n", vx.Variants(p.Id).Count) + ")" : p.Name);
                it.SubItems.Add(p.Description);
                // An item on sale shows the sale price first, with the regular price in brackets.
                it.SubItems.Add(p.OnSale ? Fmt.Money(p.SalePrice) + " (" + Fmt.Money(p.Price) + ")" : Fmt.Money(p.Price));
                if (_expiryOn) it.SubItems.Add(p.HasExpiry ? Fmt.Date(p.Expiry) : "-");
                it.SubItems.Add(p.Active ? L.T("active") : L.T("inactive"));
                // Grey for inactive takes precedence over red for expired.
                if (!p.Active) it.ForeColor = Ui.Gray;
                else if (p.Expired) it.ForeColor = Ui.Red;
                it.Tag = p;
                _lv.Items.Add(it);
                // ReferenceEquals matches by identity, so only the same Product instance becomes
                // the picked row.
                if (ReferenceEquals(p, keep)) pick = it;
                else if (marked.Count > 0 && marked.Contains(p)) it.Selected = true;
            }
            _lv.EndUpdate();
            // The empty view depends on the whole catalogue being empty. A filter with no matches
            // shows an empty list, not the empty view.
            if (_empty != null) _empty.Show(Store.Products.Count == 0);
            // Scroll position is restored and clamped to the last row. Example: top was 120 and
            // the list now has 50 rows, so row 49 becomes the top item.
            if (top > 0 && _lv.Items.Count > 0)
                try { _lv.TopItem = _lv.Items[Math.Min(top, _lv.Items.Count - 1)]; }
                catch (Exception ex) { Store.Log(ex); }
            // The picked row is handled after scrolling is restored, so EnsureVisible can still
            // move the view to bring it into sight.
            if (pick != null) { pick.Selected = true; pick.Focused = true; pick.EnsureVisible(); }
            // Shows the visible count against the full catalogue count.
            _count.Text = L.T("products_count", visible.Count, Store.Products.Count);
        }

        Product Selected
        {
            // Returns the first selected row's product, or null when nothing is selected.
            get { return _lv.SelectedItems.Count > 0 ? (Product)_lv.SelectedItems[0].Tag : null; }
        }

        /// <summary>Every selected product — the whole set the bulk actions apply to.</summary>
        List<Product> SelectedAll()
        {
            List<Product> list = new List<Product>();
            foreach (ListViewItem it in _lv.SelectedItems) list.Add((Product)it.Tag);
            return list;
        }

        /// <summary>
        /// The selected products plus the variants of every selected parent, in catalogue order.
        /// </summary>
        static List<Product> Expand(List<Product> sel)
        {
            // Walking Store.Products keeps the result in catalogue order. The sel.Contains checks
            // are linear scans over the selection.
            List<Product> list = new List<Product>();
            foreach (Product p in Store.Products)
            {
                // A selected product is added once and skips the parent check, so a selected
                // variant is not counted twice.
                if (sel.Contains(p)) { if (!list.Contains(p)) list.Add(p); continue; }
                if (!p.IsVariant) continue;
                Product parent = Store.FindById(p.Parent);
                // A variant is added when its parent is selected, even if the filter hides that
                // variant from the list.
                if (parent != null && sel.Contains(parent)) list.Add(p);
            }
            return list;
        }

        void SelectAll()
        {
            _lv.BeginUpdate();
            // BeginUpdate and EndUpdate wrap the loop so the list is not redrawn once per selected
            // row.
            foreach (ListViewItem it in _lv.Items) it.Selected = true;
            _lv.EndUpdate();
            _lv.Focus();
        }

        /// <summary>
        /// Ctrl+F searches; Enter and Delete act on the selection once the list has focus.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // ProcessCmdKey sees keys before the focused child does, so Ctrl+F and Ctrl+N work
            // from anywhere in the panel. Esc clears the filters only when a search or filter is
            // active.
            if (keyData == (Keys.Control | Keys.F)) { _search.Focus(); _search.SelectAll(); return true; }
            if (keyData == (Keys.Control | Keys.N)) { Add(); return true; }
            // Esc clears the search/filter first, and only passes on when there is nothing
            // left to clear.
            if (keyData == Keys.Escape && (_search.Text.Length > 0 || _filter.SelectedIndex > 0 || _catFilter.SelectedIndex > 0))
            { ClearFilter(); return true; }
            // Enter in the search box opens the selection, or the first match when nothing is selected.
            if (_search.Focused && keyData == Keys.Enter)
            {
                // If nothing is selected, the first listed row is selected so Enter opens it. With
                // an empty list, Edit gets null and EditProduct's loop does not run.
                if (_lv.SelectedItems.Count == 0 && _lv.Items.Count > 0) _lv.Items[0].Selected = true;
                Edit();
                return true;
            }
            // Enter, Delete and Ctrl+A act on products only while the list has focus, so the
            // search box keeps its own editing keys.
            if (_lv.Focused)
            {
                if (keyData == Keys.Enter) { Edit(); return true; }
                if (keyData == Keys.Delete) { Delete(); return true; }
                if (keyData == (Keys.Control | Keys.A)) { SelectAll(); return true; }
            }
            // All other keys go through the normal base handling.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void ShowKeys()
        {
            // Collects shortcut entries into a KeyMap and passes its Help to Shortcuts.Show under
            // the panel's form.
            KeyMap m = new KeyMap();
            m.Note(Keys.Control | Keys.F, Shortcuts.Name(Keys.Control | Keys.F), L.T(""));
            m.Note(Keys.Escape, Shortcuts.Name(Keys.Escape), L.T("key_esc"));
            m.Note(Keys.Enter, Shortcuts.Name(Keys.Enter), L.T("key_enter"));
            m.Note(Keys.Delete, Shortcuts.Name(Keys.Delete), L.T("key_delete"));
            m.Note(Keys.Control | Keys.A, Shortcuts.Name(Keys.Control | Keys.A), L.T(""));
            m.Note(Keys.Control | Keys.N, Shortcuts.Name(Keys.Control | Keys.N), L.T(""));
            m.Note(Keys.Control | Keys.Enter, Shortcuts.Name(Keys.Control | Keys.Enter), L.T("key_ctrl_enter"));
            // The multi-select entry describes a mouse gesture, so it gets literal display text
            // instead of a key name.
            m.Note(Keys.Shift | Keys.Control, "Ctrl / Shift + 🖱", L.T("key_multi"));
            Shortcuts.Show(FindForm(), L.T("products_keys_title"), m.Help);
        }

        // ---------- actions ----------

        /// <summary>
        /// Category to pre-select when adding: the filter's category, else the first one.
        /// "General" only as a last resort for an empty catalogue.
        /// </summary>
        void Add()
        {
            List<string> cats = Store.Categories();
            // Pre-selected category: the filter's category first, otherwise the first existing
            // category, and "General" only when none exist.
            string start = SelectedCategory ?? (cats.Count > 0 ? cats[0] : "General");
            Product made = null;
            // Each pass creates a fresh product with a new id. The loop continues only while the
            // form reports chained (save-and-new).
            while (true)
            {
                Product p = new Product();
                p.Id = Store.NewProductId();
                p.Category = start;
                // Save-and-new carries the last category across, so a whole aisle can be keyed
                // in one pass instead of selecting the same category on every product.
                if (made != null) { p.Category = made.Category; p.Cook = made.Cook; p.Unit = made.Unit; p.ByWeight = made.ByWeight; }
                Product openNext;
                bool chained;
                // A false result means nothing was saved. The form may instead hand back another
                // product to open, which EditProduct then takes over.
                if (!ProductEditForm.Edit(this, p, out openNext, out chained))
                {
                    if (openNext != null) EditProduct(openNext);
                    return;
                }
                // The product is added to the catalogue before Save, so Fill can find and select
                // it.
                Store.AddInCategory(p);
                Save(p);
                if (!chained) return;
                // made becomes the template for the next product's category, Cook, Unit and
                // ByWeight.
                made = p;
            }
        }

        /// <summary>
        /// Regroups the catalogue by category, each in one block.
        /// </summary>
        void SortByCategory()
        {
            if (Store.Products.Count == 0) { BigMsg.Info(this, L.T("cats_none")); return; }
            if (!BigMsg.Confirm(this, L.T("sort_by_cat_confirm"))) return;
            Product keep = Selected;
            // Passing the current category order regroups the products while keeping the category
            // sequence.
            Store.ReorderCategories(Store.Categories());
            // Save re-lists and reselects the product that was selected before the reorder.
            Save(keep);
        }

        void Edit()
        {
            // Select more than one and Edit changes them all at once.
            if (_lv.SelectedItems.Count >= 2) { EditMany(); return; }
            // With one row or none selected, this opens that product; EditProduct(null) does
            // nothing.
            EditProduct(Selected);
        }

        void EditMany()
        {
            List<Product> picked = SelectedAll();
            // EditMany is also reached from Bulk, so the two-or-more condition is checked again
            // here.
            if (picked.Count < 2) { EditProduct(Selected); return; }
            int n = ProductEditForm.EditMany(this, picked);
            // A negative result means the form was cancelled; otherwise n is the number of
            // products changed.
            if (n < 0) return;
            // Save selects the first picked product. Fill then reselects the rest, because they
            // are all still selected and include it.
            Save(picked[0]);
            BigMsg.Info(this, n == 0 ? L.T("multi_nothing") : L.T("multi_done", n));
        }

        /// <summary>
        /// One product at a time, walking on through the listed products when chained.
        /// Variants have their own form: their name already belongs to the parent.
        /// </summary>
        void EditProduct(Product p)
        {
            // Each pass edits one product. p becomes the next product to open, or null to stop.
            while (p != null)
            {
                if (p.IsVariant)
                {
                    Product parent = Store.FindById(p.Parent);
                    // A variant whose parent is gone has its Parent cleared, which turns it into
                    // an ordinary product. It is saved without opening a form.
                    if (parent == null) { p.Parent = ""; Save(p); return; }
                    // The variant form gets the axes parsed from the parent's Variant text.
                    if (VariantEditForm.Edit(this, parent, p, VariantsForm.ParseAxes(parent.Variant))) Save(p);
                    return;
                }
                // The listed products this chain walks through.
                List<Product> chain = new List<Product>();
                // The list order is captured before the form opens, so chaining follows the rows
                // as they were shown.
                foreach (ListViewItem it in _lv.Items) { Product q = it.Tag as Product; if (q != null) chain.Add(q); }
                Product openNext; bool chained;
                if (ProductEditForm.EditOrNext(this, p, out openNext, out chained))
                {
                    // After a parent is saved, its variants are synced with it.
                    Store.SyncVariants(p);
                    Product nxt = null;
                    if (chained)
                    {
                        // Finds the next row after p that is still in the catalogue, skipping
                        // products deleted meanwhile. If p was not listed, at is -1 and there is
                        // no next product.
                        int at = chain.IndexOf(p);
                        for (int i = at + 1; at >= 0 && i < chain.Count; i++)
                            if (Store.Products.Contains(chain[i])) { nxt = chain[i]; break; }
                    }
                    // The next product is selected and scrolled to before its form opens in the
                    // following pass.
                    Save(nxt ?? p);
                    p = nxt;
                }
                else
                {
                    // The product handed back may be hidden by the current filter, so the filter
                    // is cleared first to let Fill list and select it.
                    if (openNext != null) ClearFilter();
                    p = openNext;
                }
            }
        }

        void Delete()
        {
            List<Product> picked = SelectedAll();
            if (picked.Count == 0) return;
            // Deleting a parent also deletes its variants, so the confirmation counts use the
            // expanded list.
            List<Product> doomed = Expand(picked);
            if (picked.Count == 1)
            {
                Product p = picked[0];
                // For a single product, the confirmation names it and, if it has variants, says
                // how many go with it.
                int sizes = Store.Variants(p.Id).Count;
                if (!BigMsg.Confirm(this, sizes > 0
                    ? L.T("confirm_delete_variants", p.Name, sizes)
                    : L.T("confirm_delete", p.Name))) return;
            }
            else if (!BigMsg.Confirm(this, L.T("bulk_delete_confirm", doomed.Count))) return;

            // The catalogue position of the first deleted product is taken before deletion.
            // Whatever then occupies that position gets selected, otherwise the last product,
            // otherwise nothing. Example: ten products and deleting the last gives idx 9, which
            // now equals the count, so index 8 is chosen.
            int idx = Store.Products.IndexOf(doomed[0]);
            Store.DeleteProducts(doomed, "products: deleted");
            Product pick = idx >= 0 && idx < Store.Products.Count
                ? Store.Products[idx]
                : (Store.Products.Count > 0 ? Store.Products[Store.Products.Count - 1] : null);
            Save(pick);
        }

        /// <summary>
        /// Imports a CSV / Excel file. Shows what it found first and writes nothing until the
        /// cashier confirms.
        /// </summary>
        void Import()
        {
            // The using block disposes the dialog after the import finishes.
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "CSV / Excel / backup|*.csv;*.txt;*.tsv;*.xlsx;*.zip;*.pmbak|All files|*.*";
                dlg.Title = L.T("import_csv");
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                ImportFrom(dlg.FileName);
            }
        }

        /// <summary>Import a known file — shared by the button and drag-and-drop.</summary>
        internal void ImportFrom(string path)
        {
            ImportFile file;
            try
            {
                // Inspect reads the file before anything is written. A file that cannot be read is
                // reported and the import stops there.
                file = ProductFiles.Inspect(path);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, L.T("import_failed", ex.Message), ex);
                return;
            }
            // A file type that cannot be imported gets its own message, in Arabic or not depending
            // on L.IsArabic.
            if (!file.CanImport)
            {
                BigMsg.Info(this, file.Message(L.IsArabic));
                return;
            }
            // The plan is built from the file without writing anything. Its counts drive the
            // confirmation text.
            ProductIO.Plan plan = file.Plan();

            // If every row failed and nothing remains to import, the errors are shown and the
            // import stops.
            if (plan.Errors.Count > 0 && plan.Rows.Count == 0)
            {
                BigMsg.Info(this, String.Join("\n", plan.Errors.ToArray()));
                return;
            }

            // Some file types supply their own question; otherwise the generic text reports the
            // row, add and update counts.
            string q = file.AskFirst ? file.Ask(L.IsArabic, plan.ToAdd, plan.ToUpdate)
                : L.T("import_confirm", plan.Rows.Count, plan.ToAdd, plan.ToUpdate);
            if (plan.Unknown.Count > 0)
                q += "\n" + L.T("import_unknown_cols", String.Join("، ", plan.Unknown.ToArray()));
            if (plan.Errors.Count > 0)
                q += "\n" + L.T("import_skipped_rows", plan.Errors.Count);
            if (!BigMsg.Confirm(this, q)) return;

            try
            {
                // Pictures are saved before the rows are applied. On failure, the list is refilled
                // anyway to show the catalogue as it now stands.
                ProductFiles.SavePictures(plan);
                ProductIO.Apply(plan);
            }
            catch (Exception wex)
            {
                Store.Log(wex);
                BigMsg.Error(this, L.T("import_failed", wex.Message), wex);
                Fill(null);
                return;
            }

            // Added, updated and skipped counts are read from the plan after Apply.
            string msg = L.T("import_done", plan.Added, plan.Updated, plan.Skipped);
            if (plan.Errors.Count > 0)
            {
                // At most six error lines are listed. Example: ten errors give six lines followed
                // by an ellipsis.
                int shown = Math.Min(6, plan.Errors.Count);
                msg += "\n\n" + String.Join("\n", plan.Errors.GetRange(0, shown).ToArray());
                if (plan.Errors.Count > shown) msg += "\n…";
            }
            BigMsg.Info(this, msg);
            Fill(null);
        }

        void MigrateIn()
        {
            // The list is refilled only when the migration dialog closes with OK.
            using (MigrateForm f = new MigrateForm())
                if (f.ShowDialog(this) == DialogResult.OK) Fill(null);
        }

        /// <summary>
        /// Exports the full catalogue in the chosen format — CSV, Excel or JSON.
        /// </summary>
        void Export()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "CSV (*.csv)|*.csv|Excel (*.xlsx)|*.xlsx|JSON (*.json)|*.json";
                dlg.Title = L.T("export_formats");
                dlg.FileName = "products-" + Fmt.Date(DateTime.Today) + ".csv";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // FilterIndex starts at 1, and the extension is forced to match the chosen
                    // format. Example: "list.csv" saved with the Excel entry becomes "list.xlsx".
                    string ext = dlg.FilterIndex == 2 ? "xlsx" : dlg.FilterIndex == 3 ? "json" : "csv";
                    dlg.FileName = Path.ChangeExtension(dlg.FileName, ext);
                    ProductFiles.Export(dlg.FileName);
                    // The message reports the full catalogue count, not just the visible rows.
                    BigMsg.Info(this, L.T("export_done", Store.Products.Count, dlg.FileName));
                }
                catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            }
        }

        /// <summary>
        /// Flips every selected product between active and inactive.
        /// </summary>
        void ToggleActive()
        {
            // Each product's state is flipped on its own, so a mixed selection swaps each item
            // rather than setting them all the same.
            List<Product> many = SelectedAll();
            if (many.Count == 0) return;
            foreach (Product p in many)
            {
                p.Active = !p.Active;
                // Only parents are synced to their variants; a selected variant just changes
                // itself.
                if (!p.IsVariant) Store.SyncVariants(p);
            }
            // Save reselects the first product, and Fill restores the rest of the selection.
            Save(many[0]);
        }

        /// <summary>
        /// Moves the selected product past its neighbour in the list.
        /// </summary>
        void MoveProduct(int delta)
        {
            // Works only with exactly one row selected. The indices are list rows, which can
            // differ from catalogue positions while a filter is active.
            if (_lv.SelectedIndices.Count != 1) return;
            int from = _lv.SelectedIndices[0];
            int to = from + delta;
            if (to < 0 || to >= _lv.Items.Count) return;  // already first / last

            Product cur = (Product)_lv.Items[from].Tag;
            Product other = (Product)_lv.Items[to].Tag;
            // Example: catalogue [A,B,C,D] with only A and C listed; moving C up gives a=2,
            // leaving [A,B,D], then b=0 and C is inserted at 0, giving [C,A,B,D]. It moves past
            // the listed neighbour and any hidden products between them.
            int a = Store.Products.IndexOf(cur);
            if (a < 0) return;
            Store.Products.RemoveAt(a);
            int b = Store.Products.IndexOf(other);
            // If the neighbour is no longer in the catalogue, cur is put back where it was and
            // nothing is saved.
            if (b < 0) { Store.Products.Insert(a, cur); return; }
            Store.Products.Insert(delta < 0 ? b : b + 1, cur);
            Save(cur);
        }

        /// <summary>
        /// A failed save is logged and shown, but Fill still runs so the list reflects the
        /// in-memory catalogue.
        /// </summary>
        void Save(Product select)
        {
            try { Store.SaveProducts(); }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
            }
            Fill(select);
        }

        /// <summary>Fills in barcodes for products that lack one, keeping the list in place.</summary>
        void GiveBarcodes()
        {
            Product keep = Selected;
            // The list is refilled only when at least one barcode was assigned.
            if (BarcodeTools.GiveMissing(FindForm()) > 0) Fill(keep);
        }

        /// <summary>
        /// Opens the category manager and re-lists when anything changed.
        /// </summary>
        void ManageCategories()
        {
            // With no products there is nothing to manage, so a message is shown instead.
            if (Store.Products.Count == 0) { BigMsg.Info(this, L.T("cats_none")); return; }
            using (CategoriesForm f = new CategoriesForm())
            {
                f.ShowDialog(this);
                // Re-lists only when the manager reports a change, keeping the current selection.
                if (f.Changed) Fill(Selected);
            }
        }

        /// <summary>
        /// One screen for everything that acts on a group of products.
        /// </summary>
        void Bulk()
        {
            List<Product> picked = SelectedAll();
            int missing = BarcodeTools.MissingCount();
            // With nothing selected, missing barcodes are still offered; otherwise a message
            // explains that nothing is selected.
            if (picked.Count == 0)
            {
                // Nothing selected is still useful: the barcode step does not need a selection.
                if (missing > 0) { GiveBarcodes(); return; }
                BigMsg.Info(this, L.T("bulk_none"));
                return;
            }
            // The expanded list includes variants of selected parents. Its count appears in every
            // prompt, and each change applies to all of it.
            List<Product> doomed = Expand(picked);
            int count = doomed.Count;
            int choice = BulkForm.Ask(this, count, Store.Feature("feat_price_tiers"), missing);
            // A negative choice means the bulk form was cancelled.
            if (choice < 0) return;
            Product keep = picked[0];
            switch (choice)
            {
                case BulkForm.Move:
                    // A null category means the picker was cancelled, and nothing has changed yet.
                    string dest = CategoriesForm.PickCategory(this, L.T("bulk_move_prompt", count), null, true);
                    if (dest == null) return;
                    // TrimEnd drops a trailing ellipsis from the action label before the category
                    // name is appended.
                    if (!BigMsg.Confirm(this, L.T("bulk_confirm", L.T("bulk_move").TrimEnd('…') + " " + L.Cat(dest), count))) return;
                    foreach (Product p in doomed) p.Category = dest;
                    // Parents are synced after every category is set, so variants pick up the new
                    // category.
                    foreach (Product p in doomed) if (!p.IsVariant) Store.SyncVariants(p);
                    break;
                case BulkForm.Hide:
                case BulkForm.Show:
                    bool show = choice == BulkForm.Show;
                    if (!BigMsg.Confirm(this, L.T("bulk_confirm", L.T(show ? "bulk_show" : "bulk_hide"), count))) return;
                    // Unlike ToggleActive, this sets the same state on every product.
                    foreach (Product p in doomed) p.Active = show;
                    break;
                case BulkForm.CookOn:
                case BulkForm.CookOff:
                    bool cookOn = choice == BulkForm.CookOn;
                    if (!BigMsg.Confirm(this, L.T("bulk_confirm", L.T(cookOn ? "bulk_cook_on" : "bulk_cook_off"), count))) return;
                    foreach (Product p in doomed) p.Cook = cookOn;
                    break;
                case BulkForm.Price:
                case BulkForm.Price2:
                    bool two = choice == BulkForm.Price2;
                    bool pct; decimal amt, round;
                    // The form returns percent-or-amount, the amount and the rounding, using the
                    // first picked product's price as its reference.
                    if (!PriceChangeForm.Ask(this, L.T(two ? "price2_change_title" : "price_change_title", count), keep.Price, two, out pct, out amt, out round)) return;
                    // Non-negative amounts get an explicit plus sign in the confirmation, with a
                    // percent sign when pct is set.
                    if (!BigMsg.Confirm(this, L.T("bulk_confirm", L.T(two ? "bulk_price2" : "bulk_price").TrimEnd('…')
                        + " " + (amt >= 0 ? "+" : "") + Fmt.Money(amt) + (pct ? "%" : ""), count))) return;
                    foreach (Product p in doomed)
                    {
                        // Each product gets its new value from PriceChangeForm.Adjust with the
                        // same pct, amt and round.
                        decimal now = PriceChangeForm.Adjust(p.Price, pct, amt, round);
                        if (two) p.Price2 = now; else p.Price = now;
                    }
                    break;
                case BulkForm.Delete:
                    if (!BigMsg.Confirm(this, L.T("bulk_delete_confirm", count))) return;
                    Store.DeleteProducts(doomed, "products: bulk delete");
                    // The kept product may have been deleted, so nothing is forced into selection
                    // afterwards.
                    keep = null;
                    break;
                // GiveBarcodes re-lists on its own, so this case returns without Save.
                case BulkForm.GenBarcodes: GiveBarcodes(); return;
                case BulkForm.EditSel:
                    // With one picked product, this opens the normal single-product editor.
                    if (picked.Count < 2) { EditProduct(keep); return; }
                    EditMany();
                    return;        // EditMany saves by itself
                default: return;
            }
            // Only choices that reach break get here. Every cancel returns earlier, before any
            // product is changed.
            Save(keep);
            BigMsg.Info(this, L.T("bulk_done", count));
        }
    }
}
