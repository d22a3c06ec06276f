/*
 * Runs the inventory screen as a set of tabs. The stock tab lists products, filtered by the search
 * box, and acts on the selected row. The low-stock tab lists items under a chosen percentage of
 * par. The expiry and ingredients tabs appear only when their features are on, and a stock alerts
 * tab appears where it is allowed. Each action changes a product through Store and then calls
 * Save, which writes the products and refills the stock list with the same row index selected.
 * Tabs other than stock are filled only when they are selected. The threshold and expiry-window
 * buttons store their choice in settings and refill every list that depends on it. ProcessCmdKey
 * routes F1, Enter and Esc before the key map gets a key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace ZalteRio {
    // Stock screen: view/filter all products (including weighed), receive stock, adjust,
    // and a separate tab for low stock items.
    public class InventoryForm : Form {
        /// <summary>
        /// Tab order is fixed by the constructor: stock at 0, low at 1, then expiry at 2 when it is
        /// on, then ingredients and alerts, whose indexes are stored in _ingTab and _staTab.
        /// </summary>
        TabControl _tabs;
        TextBox _search;
        ListView _lv;
        Label _status;
        /// <summary>
        /// Clears the status label 6 seconds after the last SetStatus call, because SetStatus
        /// restarts it each time.
        /// </summary>
        Timer _statusTimer;
        ListView _lvLow;
        Label _thLabel;
        /// <summary>
        /// Percentage of par at or below which a tracked product counts as low. It is read from
        /// Store at startup and changed by SetThreshold.
        /// </summary>
        int _threshold;
        ListView _lvExp;
        /// <summary>
        /// Warning window in days for expiry colouring and the expiring list. It is read from Store
        /// and changed by SetExpiryDays.
        /// </summary>
        int _expDays;
        FlowLayoutPanel _expBar;
        /// <summary>
        /// Supplier that deliveries from this screen are recorded against. Null means none, either
        /// not yet picked or picked as "none".
        /// </summary>
        Supplier _supplier;
        /// <summary>
        /// Created only when parties are enabled. ShowSupplier checks for null, so the code works
        /// without it.
        /// </summary>
        Button _supplierBtn;
        /// <summary>
        /// Index values the constructor's tab argument is compared against. TabExpiring points at
        /// the expiry tab only when that tab was built.
        /// </summary>
        public const int TabStock = 0;
        public const int TabLow = 1;
        public const int TabExpiring = 2;
        private StockAlertsTab _sta;
        ListView _lvUse;
        ListView _lvFood;
        Label _useTitle;

        /// <summary>
        /// Opens on the stock tab.
        /// </summary>
        public InventoryForm() : this(TabStock) { }

        readonly KeyMap _km = new KeyMap();
        /// <summary>
        /// Feature flags are read once, when the form is created. Every build and fill step
        /// branches on these copies, so the form keeps the same tabs and columns for its whole
        /// life.
        /// </summary>
        readonly bool _expiryOn = Store.FieldOn("feat_expiry");
        readonly bool _recipesOn = Store.Feature("feat_recipes");

        int _ingTab = -1; // where the "ingredients" tab sits; -1 without recipes
        int _staTab = -1; // where Stock alerts sits; -1 when not allowed
        /// <summary>
        /// Builds every tab first and fills the stock list. Then it selects and fills the requested
        /// tab. A tab value of 0, a negative value, or one past the last tab leaves the stock tab
        /// showing.
        /// </summary>
        public InventoryForm(int tab) {
            Ui.Setup(this, true);
            Text = L.T("inventory");
            // Both thresholds come from stored settings. They decide row colours from the first
            // fill onward.
            _threshold = Store.LowStockThreshold();
            _expDays = Store.ExpiryWarnDays();
            _statusTimer = new Timer();
            _statusTimer.Interval = 6000;
            // The tick stops the timer so the status clears only once. The null check covers a
            // tick that arrives before the stock tab has created _status.
            _statusTimer.Tick += delegate { _statusTimer.Stop(); if (_status != null) _status.Text = ""; };

            TableLayoutPanel root = Ui.Table(1, 2);
            // The tab area takes the remaining height and the button bar below it keeps a fixed
            // 70.
            Ui.Rows(root, new float[] { -100, 70 });
            root.Padding = new Padding(8);

            _tabs = new TabControl();
            _tabs.Dock = DockStyle.Fill;
            _tabs.Font = Ui.F(13f, true);
            // With fixed sizing, every tab header is 240 by 46 whatever its label length.
            _tabs.ItemSize = new Size(240, 46);
            _tabs.SizeMode = TabSizeMode.Fixed;
            _tabs.RightToLeftLayout = L.IsRtl;

            // The build order is what gives the low tab index 1 and the expiry tab index 2. The
            // SelectedIndexChanged handler and ProcessCmdKey rely on those positions.
            BuildStockTab();
            BuildLowTab();
            if (_expiryOn) BuildExpiryTab();
            if (_recipesOn) BuildIngredientsTab();
            // "Stock alerts" gets its own tab where it is allowed.
            if (StockAlertsDesk.Allowed) { _sta = new StockAlertsTab(this); _tabs.TabPages.Add(_sta.Page); _staTab = _tabs.TabPages.Count - 1; }

            // Only the secondary tabs refill when they are selected. The stock list is refilled by
            // its own actions and by Save. The expiry check needs _expiryOn because, without the
            // expiry tab, index 2 belongs to another tab.
            _tabs.SelectedIndexChanged += delegate {
                if (_tabs.SelectedIndex == 1) FillLow();
                else if (_expiryOn && _tabs.SelectedIndex == 2) FillExpiring();
                else if (_ingTab >= 0 && _tabs.SelectedIndex == _ingTab) FillIngredients();
                else if (_staTab >= 0 && _tabs.SelectedIndex == _staTab) _sta.Fill();
            };
            root.Controls.Add(_tabs, 0, 0);

            FlowLayoutPanel bot = new FlowLayoutPanel();
            bot.Dock = DockStyle.Fill;
            Button close = Ui.Btn(L.T("close"), 13f, Ui.Red, Color.White, delegate { Close(); });
            close.Size = new Size(180, 52);
            bot.Controls.Add(close);
            CancelButton = close;
            bot.Controls.Add(Shortcuts.HelpBtn(this, L.T("inventory"), _km));
            root.Controls.Add(bot, 0, 1);
            Controls.Add(root);

            // -- Shortcuts --
            _km.Add(Keys.F | Keys.Control, L.T("sc_focus_search"), delegate { _tabs.SelectedIndex = TabStock; _search.Focus(); _search.SelectAll(); });
            // Enter edits the row on the stock tab and sets the expiry on the expiring tab. On
            // other tabs it does nothing. ProcessCmdKey passes Enter in the search box on to the
            // box instead, so a scan is never treated as an edit.
            _km.Add(Keys.Return, L.T("sc_open_row"), delegate { if (_tabs.SelectedIndex == TabStock) EditSelected(); else if (_expiryOn && _tabs.SelectedIndex == TabExpiring) SetExpiryFromList(); });
            // Key code 49 is Keys.D1, so tab ti gets Ctrl plus the digit ti+1. For example, ti = 2
            // maps to Ctrl+3. Copying ti into idx gives each delegate its own tab index, not the
            // final loop value.
            for (int ti = 0; ti < _tabs.TabCount; ti++) { int idx = ti; _km.Silent(Keys.Control | (Keys) (49 + ti), delegate { _tabs.SelectedIndex = idx; }); }
            // Registers only the help text shown for the Ctrl+digit keys. The keys themselves were
            // bound silently above.
            _km.Note(Keys.Control | Keys.D1, "Ctrl+1…" + _tabs.TabCount.ToString(Fmt.Inv), L.T("sc_tabs"));
            _km.Note(Keys.Escape, "Esc", L.T("sc_close"));
            _km.Note(Keys.F1, "F1", L.T("sc_help"));

            // The stock tab is always filled, even when another tab will be shown, so switching
            // back shows data at once.
            FillStock(-1);
            // The requested tab is filled here directly, so it opens with its list already filled.
            if (tab > TabStock && tab < _tabs.TabCount) {
                _tabs.SelectedIndex = tab;
                if (tab == TabLow) FillLow();
                else if (_expiryOn && tab == TabExpiring) FillExpiring();
                else if (tab == _ingTab) FillIngredients();
                else if (_staTab >= 0 && tab == _staTab) _sta.Fill();
            }
        }

        /// <summary>
        /// Lays out the stock tab as two columns, the list and a 240-wide button column. It has
        /// three rows: search, list, and status. The status row spans both columns.
        /// </summary>
        void BuildStockTab() {
            TabPage page = new TabPage(L.T("tab_stock"));
            page.BackColor = Ui.Panel;

            TableLayoutPanel p = Ui.Table(2, 3);
            Ui.Cols(p, new float[] { -100, 240 });
            Ui.Rows(p, new float[] { 52, -100, 34 });
            p.Padding = new Padding(8);

            _search = new TextBox();
            _search.Font = Ui.F(15f);
            _search.Dock = DockStyle.Fill;
            _search.Margin = new Padding(0, 0, 0, 6);
            MainForm.SetCue(_search, L.T("scan_to_receive"));
            // Debounce timer for large catalogues. It refills 200 ms after the last keystroke.
            Timer searchTimer = new Timer();
            searchTimer.Interval = 200;
            searchTimer.Tick += delegate { searchTimer.Stop(); FillStock(-1); };
            _search.TextChanged += delegate {
                // Up to 2000 products, the list refills on every keystroke. Above that, each
                // keystroke restarts the timer. For example, five quick keys over 5000 products
                // cause one refill, 200 ms after the last key.
                if (Store.Products.Count <= 2000) { FillStock(-1); return; }
                searchTimer.Stop();
                searchTimer.Start();
            };
            // This timer belongs to no container, so it is disposed together with the form.
            Disposed += delegate { searchTimer.Dispose(); };
            _search.KeyDown += delegate (object s, KeyEventArgs e) {
                // Enter treats the search text as a scanned barcode and receives it.
                // SuppressKeyPress keeps the key from reaching the box. Esc only clears the text,
                // and ProcessCmdKey decides whether a later Esc closes the window.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ScanReceive(); }
                else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; _search.Clear(); }
            };
            p.Controls.Add(_search, 0, 0);

            // Supplier context for deliveries received from this list
            if (Store.PartiesEnabled) {
                // Clicking opens the supplier chooser. The button's text and colour are then set
                // by ShowSupplier.
                _supplierBtn = Ui.Btn("", 11f, Ui.Orange, Color.White, delegate { PickSupplier(); });
                _supplierBtn.Dock = DockStyle.Fill;
                _supplierBtn.Margin = new Padding(8, 0, 0, 6);
                _supplierBtn.AutoEllipsis = true;
                p.Controls.Add(_supplierBtn, 1, 0);
                ShowSupplier();
            }

            // The columns must match the order of the SubItems added in FillStock: name, barcode,
            // stock, par, cost, price, stock value, then expiry only when that feature is on.
            _lv = Ui.BigList(12f, 32);
            _lv.Columns.Add(L.T("name"), 210);
            _lv.Columns.Add(L.T("barcode"), 130);
            _lv.Columns.Add(L.T("stock"), 80, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("par"), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("cost"), 100, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("price"), 80, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("stock_value"), 110, HorizontalAlignment.Center);
            if (_expiryOn) _lv.Columns.Add(L.T("expiry_short"), 120, HorizontalAlignment.Center);
            _lv.DoubleClick += delegate { EditSelected(); };
            p.Controls.Add(_lv, 0, 1);

            // Buttons are built first, then laid out, so the row can pick its own
            // height. A fixed 66px row simply fell off a small screen's bottom edge,
            // and everything past it was unreachable with no way to scroll back.
            List<Button> btns = new List<Button>();
            // Bind registers Ctrl+R for this button and hands the button back, so one call both
            // lists and binds it.
            btns.Add(_km.Bind(Keys.R | Keys.Control, SideBtn(L.T("receive"), Ui.Green, delegate { ReceiveSelected(); })));
            btns.Add(SideBtn(L.T("set_stock"), Ui.Blue, delegate { SetStockSelected(); }));
            if (_recipesOn) {
                // The lock mark reflects the licence only when the tab is built. Each click checks
                // the licence again, so a change takes effect at once even though the label stays
                // the same.
                bool cook = License.Allows("prep_waste");
                btns.Add(SideBtn(L.T("prepare") + (cook ? "" : "  🔒"), Ui.Orange, delegate { if (License.Allows("prep_waste")) PrepareSelected(); else License.ShowLocked(this, "prep_waste"); }));
                btns.Add(SideBtn(L.T("waste"), Ui.Red, delegate { if (License.Allows("prep_waste")) WasteSelected(); else License.ShowLocked(this, "prep_waste"); }));
            }
            if (_expiryOn) btns.Add(SideBtn(L.T("expiry"), Ui.Orange, delegate { SetExpirySelected(); }));
            btns.Add(SideBtn(L.T("labels"), Ui.Dark, delegate { if (License.Allows("labels")) PrintLabelSelected(); else License.ShowLocked(this, "labels"); }));
            btns.Add(SideBtn(L.T("edit"), Ui.Gray, delegate { EditSelected(); }));
            btns.Add(_km.Bind(Keys.P | Keys.Control, SideBtn(L.T("print_stock"), Ui.Blue, delegate { PrintStock(); })));
            // After the lots dialog closes, products are reloaded from Store and the list is
            // refilled at the same row index. Selected may be null when no row is chosen.
            if (Store.LotsOn) btns.Add(SideBtn(L.T("lots"), Ui.Dark, delegate {
                using (LotsForm lf = new LotsForm(Selected, false)) lf.ShowDialog(this);
                Store.LoadProducts(); FillStock(SelectedIndex);
            }));
            if (Store.PurchasingOn) btns.Add(SideBtn(L.T("purchase_orders"), Ui.Orange, delegate {
                using (PurchaseOrdersForm pf = new PurchaseOrdersForm()) pf.ShowDialog(this);
                Store.LoadProducts(); FillStock(SelectedIndex);
            }));

            // Rows are laid out as one per button, then an empty filler, then the stock-take
            // button last. For example, 6 buttons give 8 rows: filler at index 6 and stock take at
            // 7.
            TableLayoutPanel side = Ui.Table(1, btns.Count + 2); // stock take at the bottom
            float[] sizes = new float[btns.Count + 2];
            const int Optimal = 66;
            for (int i = 0; i < sizes.Length; i++) sizes[i] = Optimal;
            sizes[btns.Count] = -100; // the empty filler row takes what's left over
            Ui.Rows(side, sizes);
            side.Margin = new Padding(8, 0, 0, 0);
            for (int i = 0; i < btns.Count; i++) side.Controls.Add(btns[i], 0, i);
            // The dot and the orange colour show whether a stock take was open when the tab was
            // built. After the dialog closes, products are reloaded and the list is refilled with
            // no selection.
            Button take = SideBtn(L.T("stocktake") + (StockTake.IsOpen ? "  ●" : ""), StockTake.IsOpen ? Ui.Orange : Ui.Dark, delegate {
                using (StockTakeForm f = new StockTakeForm()) f.ShowDialog(this);
                Store.LoadProducts(); FillStock(-1);
            });
            side.Controls.Add(take, 0, btns.Count + 1);
            // Shrink to keep every button reachable when the window is short.
            int fixedRows = btns.Count + 1;
            // Every row except the filler shares the height left after an 8 px allowance, clamped
            // between 34 and 66. For example, a height of 408 with 9 fixed rows gives 400 / 9 = 44
            // per row. Only absolute rows whose height differs are rewritten.
            side.Resize += delegate {
                const int Min = 34;
                int row = Math.Max(Min, Math.Min(Optimal, (side.ClientSize.Height - 8) / fixedRows));
                for (int i = 0; i < side.RowStyles.Count; i++) {
                    if (i == btns.Count) continue; // the empty filler row
                    if (side.RowStyles[i].SizeType == SizeType.Absolute
                            && (int) side.RowStyles[i].Height != row) side.RowStyles[i].Height = row;
                }
            };
            // In quiet mode ToolColumn receives the receive, set-stock and stock-take buttons.
            // When fewer than two buttons exist, it receives only stock take.
            if (Ui.Quiet) Ui.ToolColumn(side, btns.Count > 1 ? new[] { btns[0], btns[1], take } : new[] { take });
            p.Controls.Add(side, 1, 1);

            // The status line shows the outcome of the last action. Callers set its colour: green
            // for done, orange for waste, red for errors.
            _status = Ui.Lbl("", 11f, true);
            _status.ForeColor = Ui.GreenText;
            _status.AutoEllipsis = true;
            p.Controls.Add(_status, 0, 2);
            p.SetColumnSpan(_status, 2);

            page.Controls.Add(p);
            _tabs.TabPages.Add(page);
        }

        /// <summary>
        /// Common factory for the side column. It fills its table cell so the row height decides
        /// the button height.
        /// </summary>
        Button SideBtn(string text, Color color, EventHandler click) {
            Button b = Ui.Btn(text, 12f, color, Color.White, click);
            b.Dock = DockStyle.Fill;
            return b;
        }

        /// <summary>
        /// Rebuilds the whole list from Store.Products. The filter is a case-insensitive substring
        /// match on the name or the barcode; a blank barcode never matches. A select value between
        /// 0 and the item count minus 1 is selected and scrolled into view.
        /// </summary>
        void FillStock(int select) {
            string filter = _search != null ? _search.Text.Trim().ToLowerInvariant() : "";
            _lv.BeginUpdate();
            _lv.Items.Clear();
            // A dish with a recipe has no counter of its own: it shows what its
            // ingredients say it could make, and the count it holds is never touched.
            Dictionary<string, DishFigure> dish = DishDesk.All();
            // Items appear in Store.Products order. Each row's Tag holds its Product, which
            // Selected and PrintStock read back.
            foreach (Product p in Store.Products) {
                if (filter.Length > 0) {
                    bool nameHit = p.Name.ToLowerInvariant().IndexOf(filter) >= 0;
                    bool barHit = !Fmt.IsBlank(p.Barcode) && p.Barcode.ToLowerInvariant().IndexOf(filter) >= 0;
                    if (!nameHit && !barHit) continue;
                }
                DishFigure df;
                // A null Id is looked up as "" because a Dictionary throws on a null key. For
                // products that are not dishes, df stays null.
                dish.TryGetValue(p.Id ?? "", out df);
                // Dishes get a "from ingredients" suffix, plus the limiting ingredient when there
                // is one. Ingredients are tagged as such only when recipes are on.
                string name = df != null ? p.Name + "  ·  " + L.T("dish_from_ingredients")
                    + (df.Limit != null ? "  ·  " + L.T("dish_limit", df.Limit.Name) : "") : _recipesOn && p.Ingredient ? p.Name + "  ·  " + L.T("ingredient") : p.Name;
                ListViewItem it = new ListViewItem(name);
                it.SubItems.Add(p.Barcode);
                // A dish row shows how many could be made instead of a stock count. Its stock
                // value is "-" because it holds no stock of its own.
                if (df != null) {
                    it.SubItems.Add(df.Tracked ? Fmt.Qty(df.CanMake) : "-");
                    it.SubItems.Add(p.Par > 0 ? Fmt.Qty(p.Par) : "-");
                    it.SubItems.Add(p.Cost > 0 ? Fmt.Money(p.Cost) : "-");
                    it.SubItems.Add(Fmt.Money(p.Price));
                    it.SubItems.Add("-");
                    if (_expiryOn) it.SubItems.Add("-");
                    if (df.Out) it.ForeColor = Ui.Red;
                    else if (DishStock.Low(df, _threshold)) it.ForeColor = Ui.OrangeText;
                    it.Tag = p;
                    _lv.Items.Add(it);
                    continue;
                }
                // Untracked products, such as weighed goods, show "-" for stock, par and value.
                // Cost shows "-" when it is zero.
                it.SubItems.Add(p.Tracked ? Fmt.Qty(p.Stock) : "-");
                it.SubItems.Add(p.Tracked ? Fmt.Qty(p.Par) : "-");
                it.SubItems.Add(p.Cost > 0 ? Fmt.Money(p.Cost) : "-");
                it.SubItems.Add(Fmt.Money(p.Price));
                // Stock value is stock times cost. For example, 12 units at a cost of 1.50 gives
                // 18.00.
                it.SubItems.Add(p.Tracked ? Fmt.Money(p.Stock * p.Cost) : "-");
                if (_expiryOn) it.SubItems.Add(p.HasExpiry ? Fmt.Date(p.Expiry) : "-");
                // Red means out of stock or expired and takes priority. Orange means a tracked
                // ratio at or below the threshold, or expiry within the window. For example, a
                // ratio of 0.2 with the threshold at 20 is orange.
                if (p.OutOfStock || p.Expired) it.ForeColor = Ui.Red;
                else if ((p.Tracked && p.StockRatio * 100.0 <= _threshold) || p.ExpiringWithin(_expDays)) it.ForeColor = Ui.OrangeText;
                it.Tag = p;
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
            // An index past the end is ignored. This can happen after a filter shortens the list.
            if (select >= 0 && select < _lv.Items.Count) { _lv.Items[select].Selected = true; _lv.Items[select].EnsureVisible(); }
        }

        Product Selected {
            // Uses the first selected row and casts its Tag to Product. Returns null when nothing
            // is selected.
            get { return _lv.SelectedItems.Count > 0 ? (Product) _lv.SelectedItems[0].Tag : null; }
        }
        int SelectedIndex { get { return _lv.SelectedIndices.Count > 0 ? _lv.SelectedIndices[0] : -1; } }

        /// <summary>
        /// Restarting the timer gives every message the full 6 seconds before it clears.
        /// </summary>
        void SetStatus(string text) { _status.Text = text; _statusTimer.Stop(); _statusTimer.Start(); }

        void ScanReceive() {
            // The barcode is the trimmed search text. Empty input does nothing.
            string bc = _search.Text.Trim();
            if (bc.Length == 0) return;
            Product p = Store.FindByBarcode(bc);
            decimal qty = 1;
            // If no product has this barcode, a pack barcode is tried. It resolves to the parent
            // product and the units per pack. For example, scanning a 12-pack receives 12 units of
            // the single item.
            if (p == null) { Product parent; decimal u; if (Packs.Scan(Store.Products, bc, out parent, out u)) { p = parent; qty = u; } }
            if (p == null) {
                SetStatus(L.T("scan_not_found", bc));
                _status.ForeColor = Ui.Red;
                return;
            }
            // A dish with a recipe is never counted: sell some and its ingredients
            // are what goes down. Receiving here would bump a stored number the
            // computed one ignores and the two would disagree.
            if (DishDesk.IsDish(p)) {
                _status.ForeColor = Ui.Red;
                SetStatus(p.Name + ": " + DishStock.Refusal());
                _search.Clear();
                return;
            }
            // A par of zero or less takes the received quantity, so the stock ratio has a base.
            // For example, a first 12-pack sets par to 12.
            if (p.Par <= 0) p.Par = qty;
            Receive(p, qty);
            Save();
            _status.ForeColor = Ui.GreenText;
            // The pack message adds the quantity only when more than one unit was received.
            SetStatus(qty == 1
                ? L.T("received_one", p.Name, p.Stock)
                : L.T("received_pack", p.Name, Fmt.Qty(qty), p.Stock));
            // Clearing and refocusing the box lets the next scan follow straight away.
            _search.Clear();
            _search.Focus();
        }

        /// <summary>
        /// Receives stock into the selected product, through either a full delivery dialog or a
        /// signed number pad. Dishes are refused first.
        /// </summary>
        void ReceiveSelected() {
            Product p = Selected;
            if (p == null) return;
            if (DishDesk.Refuse(this, p)) return;
            // When parties are enabled, no supplier is chosen yet and suppliers exist, the chooser
            // opens first. Closing it without an answer cancels the receipt, while choosing "none"
            // goes on with no supplier.
            if (Store.PartiesEnabled && _supplier == null && Store.Suppliers.Count > 0 && !PickSupplier()) return;
            // Lot + invoice details apply when specific-lot tracking is on, or when
            // this product is bought in packs and purchasing is on.
            if (Store.LotsOn || (Store.PurchasingOn && p.HasPack)) {
                // The dialog supplies quantity, cost, expiry and invoice together. Cancelling it
                // records nothing.
                decimal qty; decimal cost; DateTime expiry; string invoice;
                if (!ReceiveDialog.Ask(this, p, 0, -1, out qty, out cost, out expiry, out invoice)) return;
                if (p.Par <= 0) p.Par = qty;
                // The supplier is passed only when parties are enabled. The invoice and the
                // current session name are recorded with the delivery.
                Store.ReceiveDelivery(p, qty, cost, Store.PartiesEnabled ? _supplier : null, expiry, invoice, "", Session.Name);
                Save(SelectedIndex);
                _status.ForeColor = Ui.GreenText;
                SetStatus(_supplier != null
                    ? L.T("received_from", Fmt.Qty(qty, p.Unit), p.Name, _supplier.Name)
                    : L.T("received_pack", p.Name, Fmt.Qty(qty), p.Stock));
                return;
            }
            // The pad accepts a signed amount. Products without fractions are truncated toward
            // zero: 2.7 becomes 2 and -1.5 becomes -1. A result of zero is treated as no change.
            decimal? amt = NumPad.Ask(this, L.T("receive_qty", p.Name), L.T("stock") + ": " + Fmt.Qty(p.Stock, p.Unit), p.Fractional, null, decimal.Zero);
            if (amt == null) return;
            decimal add = p.Fractional ? amt.Value : Math.Truncate(amt.Value);
            if (add == 0) return;
            // An unset par takes the amount received, or 1 when stock was taken off.
            if (p.Par <= 0) p.Par = add > 0 ? add : 1;
            // A positive amount is a delivery. A negative amount is booked as a manual edit, not a
            // purchase.
            if (add > 0) Receive(p, add);
            else Store.MoveStock(p, add, "edit", "inventory: taken off"); // negative: taken off the shelf, no purchase
            Save(SelectedIndex);
            // A confirmation appears only when a supplier is chosen. Otherwise only the refreshed
            // row shows the change.
            if (_supplier != null) {
                _status.ForeColor = Ui.GreenText;
                SetStatus(L.T("received_from", Fmt.Qty(add, p.Unit), p.Name, _supplier.Name));
            }
        }

        // Records the delivery against the selected supplier (or against none).
        void Receive(Product p, decimal qty) {
            // The product's current expiry is passed with the stock, so a plain receipt keeps the
            // date already set.
            Store.ReceiveStock(p, qty, Store.PartiesEnabled ? _supplier : null, p.Expiry, Session.Name);
        }

        // Supplier chooser shared by the buttons; picking none is a legitimate answer.
        bool PickSupplier() {
            // Returns false only when the chooser closed with neither a supplier nor "none". Both
            // real answers update the button.
            bool none;
            Supplier s = SupplierPickForm.Pick(this, out none);
            if (s == null && !none) return false;
            _supplier = s;
            ShowSupplier();
            return true;
        }

        /// <summary>
        /// Does nothing when parties are disabled, because then the button was never created.
        /// </summary>
        void ShowSupplier() {
            if (_supplierBtn == null) return;
            _supplierBtn.Text = L.T("supplier") + ": " + (_supplier != null ? _supplier.Name : L.T("no_supplier"));
            _supplierBtn.BackColor = _supplier != null ? Ui.Orange : Ui.Gray;
        }

        /// <summary>
        /// Cooks a quantity of a recipe product and takes its ingredients out of stock. The status
        /// then lists what was used.
        /// </summary>
        void PrepareSelected() {
            Product p = Selected;
            if (p == null) return;
            if (!Recipes.HasRecipe(p)) { BigMsg.Info(this, L.T("prepare_no_recipe")); return; }
            decimal? amt = NumPad.Ask(this, L.T("prepare_title", p.Name), L.T("prepare_qty"), p.Fractional, null, decimal.Zero);
            if (amt == null) return;
            decimal cooked = p.Fractional ? amt.Value : Math.Truncate(amt.Value);
            // Zero or negative amounts do nothing. Non-fractional products are truncated first.
            if (cooked <= 0) return;
            List<RecipeNeed> used;
            lock (Host.Stock.Lock) { // two preparations at once must not read the same batch
                // The whole preparation runs as one batch inside the lock. Apply takes the
                // ingredients and returns the list of quantities used, and Commit writes the
                // batch. The reference is built from the product and an event taken from
                // ZalteRio.Events.
                IStockBatch b = Host.Stock.Begin();
                used = PrepBatches.Apply(Store.Products, p, cooked, b, PrepBatches.Reference(p, ZalteRio.Events.Take()), Session.Name);
                b.Commit();
            }
            Save(SelectedIndex);
            // Builds the list of ingredients used, joined with the localized comma. Each entry is
            // the quantity with its unit, then the ingredient name.
            StringBuilder takes = new StringBuilder();
            foreach (RecipeNeed u in used) {
                if (takes.Length > 0) takes.Append(L.T("list_comma"));
                takes.Append(Fmt.Qty(u.Qty, u.Product.Unit)).Append(' ').Append(u.Product.Name);
            }
            _status.ForeColor = Ui.GreenText;
            SetStatus(L.T("prepare_done", Fmt.Qty(cooked), p.Name)
                + (takes.Length > 0 ? "  —  " + L.T("prepare_takes", takes.ToString()) : ""));
        }

        // Take stock off the shelf as waste, without the person typing a sign.
        void WasteSelected() {
            // The dialog returns the quantity, the reason and the note, or null when cancelled.
            Product p = Selected;
            if (p == null) return;
            if (DishDesk.Refuse(this, p)) return;
            object[] ans = WasteForm.Ask(this, p);
            if (ans == null) return;
            decimal n = (decimal) ans[0]; string why = (string) ans[1]; string note = (string) ans[2];
            // An unset par falls back to the current stock, but never below 1, before the stock
            // goes down.
            if (p.Par <= 0) p.Par = Math.Max(1, p.Stock);
            // The quantity is negated here so a positive entry removes stock. The reason and note
            // become the movement reference.
            Store.MoveStock(p, -n, "waste", Waste.Reference(why, note), Session.Name);
            Save(SelectedIndex);
            _status.ForeColor = Ui.OrangeText;
            SetStatus(L.T("waste_done", Fmt.Qty(n, p.Unit), p.Name, Waste.Label(why)));
        }

        // -- Usage report: sold, prepared, wasted and received, against what was really counted --
        // This month, and the food cost per dish: price, cost, margin.
        void BuildIngredientsTab() {
            // The tab has four rows: title 40, usage list 60%, food-cost caption 36, food-cost
            // list 40%.
            TabPage page = new TabPage(L.T("ingredients_tab"));
            page.BackColor = Ui.Panel;

            TableLayoutPanel p = Ui.Table(1, 4);
            Ui.Rows(p, new float[] { 40, -60, 36, -40 });
            p.Padding = new Padding(8);

            _useTitle = Ui.Lbl("", 13f, true);
            p.Controls.Add(_useTitle, 0, 0);

            _lvUse = Ui.BigList(12f, 32);
            _lvUse.Columns.Add(L.T("ingredient"), 220);
            _lvUse.Columns.Add(L.T("stock"), 90, HorizontalAlignment.Center);
            _lvUse.Columns.Add(L.T("col_used_sales"), 120, HorizontalAlignment.Center);
            _lvUse.Columns.Add(L.T("col_used_prep"), 120, HorizontalAlignment.Center);
            _lvUse.Columns.Add(L.T("col_waste"), 90, HorizontalAlignment.Center);
            _lvUse.Columns.Add(L.T("col_received"), 100, HorizontalAlignment.Center);
            _lvUse.Columns.Add(L.T("col_actual"), 100, HorizontalAlignment.Center);
            _lvUse.Columns.Add(L.T("col_variance"), 120, HorizontalAlignment.Center);
            _lvUse.Columns.Add(L.T("col_used_value"), 110, HorizontalAlignment.Center);
            p.Controls.Add(_lvUse, 0, 1);

            Label food = Ui.Lbl(L.T("food_cost") + " — " + L.T("food_cost_intro"), 10f, false);
            food.ForeColor = Ui.Gray;
            food.AutoEllipsis = true;
            p.Controls.Add(food, 0, 2);

            _lvFood = Ui.BigList(12f, 32);
            _lvFood.Columns.Add(L.T("name"), 260);
            _lvFood.Columns.Add(L.T("price"), 100, HorizontalAlignment.Center);
            _lvFood.Columns.Add(L.T("cost"), 100, HorizontalAlignment.Center);
            _lvFood.Columns.Add(L.T("margin"), 100, HorizontalAlignment.Center);
            _lvFood.Columns.Add(L.T("food_cost_pct"), 120, HorizontalAlignment.Center);
            _lvFood.Columns.Add(L.T("dish_can_make_col"), 110, HorizontalAlignment.Center);
            _lvFood.Columns.Add(L.T("dish_limit_col"), 160);
            p.Controls.Add(_lvFood, 0, 3);

            page.Controls.Add(p);
            _tabs.TabPages.Add(page);
            // The index is recorded so the change handler and the constructor can recognise this
            // tab wherever it lands.
            _ingTab = _tabs.TabPages.Count - 1;
        }

        /// <summary>
        /// The report covers day 1 of the current month through today, taken from the host clock.
        /// </summary>
        void FillIngredients() {
            DateTime today = Host.Clock.Today;
            DateTime from = new DateTime(today.Year, today.Month, 1);
            _useTitle.Text = L.T("usage_report") + "  —  " + L.T("this_month")
                + "  (" + Fmt.DateShown(from) + " → " + Fmt.DateShown(today) + ")";

            List<Movement> moves = new List<Movement>();
            // If reading the log fails, the error is only logged. The report still runs on
            // whatever movements were gathered before the failure.
            try {
                foreach (Movement m in StockLog.All())
                    if (RecipeReports.InRange(m, from, today)) moves.Add(m);
            } catch (Exception ex) { Store.Log(ex); }

            _lvUse.BeginUpdate(); _lvUse.Items.Clear();
            bool anyStockTake = false;
            // Each row describes one ingredient's month: sold, prepared, wasted and received.
            // Actual and variance appear only when a stock take falls within the period.
            foreach (UsageRow r in RecipeReports.Usage(moves, Store.Products, true)) {
                Product ing = r.Product;
                ListViewItem it = new ListViewItem(ing.Name);
                it.SubItems.Add(ing.Tracked ? Fmt.Qty(ing.Stock, ing.Unit) : "-");
                it.SubItems.Add(Fmt.Qty(r.Sold));
                it.SubItems.Add(Fmt.Qty(r.Prepared));
                it.SubItems.Add(Fmt.Qty(r.Waste));
                it.SubItems.Add(Fmt.Qty(r.Received));
                // Without a stock take there is nothing counted to compare with, so both columns
                // show a dash.
                it.SubItems.Add(r.HasStockTake ? Fmt.Qty(r.Actual) : "—");
                it.SubItems.Add(r.HasStockTake ? Fmt.Qty(r.Variance) : "—");
                it.SubItems.Add(Fmt.Money(r.UsedValue));
                if (r.HasStockTake && r.Variance < 0) it.ForeColor = Ui.OrangeText; // something is walking that isn't being booked
                anyStockTake |= r.HasStockTake;
                it.Tag = ing;
                _lvUse.Items.Add(it);
            }
            _lvUse.EndUpdate();
            // If no row has a stock take, the title says so, so the empty variance columns are
            // explained.
            if (!anyStockTake) _useTitle.Text += "  ·  " + L.T("no_stocktake_period");

            _lvFood.BeginUpdate(); _lvFood.Items.Clear();
            // One row per costed product, with price, cost, margin and food-cost percentage.
            foreach (FoodCostRow f in RecipeReports.FoodCost(Store.Products, Store.Settings)) {
                ListViewItem it = new ListViewItem(f.Product.Name);
                it.SubItems.Add(Fmt.Money(f.Price));
                it.SubItems.Add(Fmt.Money(f.Cost));
                it.SubItems.Add(Fmt.Money(f.Margin));
                // The percentage keeps at most one decimal. For example, 33.33 shows as "33.3 %"
                // and 40 shows as "40 %".
                it.SubItems.Add(f.Percent.ToString("0.#", Fmt.Inv) + " %");
                DishFigure df = DishDesk.Figure(f.Product);
                // The can-make and limit columns are blank for products that are not dishes. An
                // untracked dish shows "-" and an "untracked" label.
                it.SubItems.Add(df == null ? "" : df.Tracked ? Fmt.Qty(df.CanMake) : "-");
                it.SubItems.Add(df == null ? "" : (df.Limit != null ? df.Limit.Name : L.T("dish_untracked")));
                // A food cost above 40 % is shown in orange.
                if (f.Percent > 40) it.ForeColor = Ui.OrangeText;
                it.Tag = f.Product;
                _lvFood.Items.Add(it);
            }
            _lvFood.EndUpdate();
        }

        /// <summary>
        /// Cancelling the date picker leaves the expiry as it was. A new date is saved and the list
        /// is refilled at the same row.
        /// </summary>
        void SetExpirySelected() {
            Product p = Selected;
            if (p == null) return;
            DateTime? d = DatePickForm.Ask(this, L.T("set_expiry_for", p.Name), p.Expiry, true);
            if (d == null) return;
            p.Expiry = d.Value;
            Save(SelectedIndex);
        }

        /// <summary>
        /// Sets an absolute count, where the receive button adds to it. The number is truncated for
        /// non-fractional products and booked as an edit.
        /// </summary>
        void SetStockSelected() {
            Product p = Selected;
            if (p == null) return;
            if (DishDesk.Refuse(this, p)) return;
            decimal? amt = NumPad.Ask(this, L.T("new_stock_qty", p.Name), L.T("stock") + ": " + Fmt.Qty(p.Stock, p.Unit), p.Fractional, null, decimal.Zero);
            if (amt == null) return;
            Store.SetStock(p, p.Fractional ? amt.Value : Math.Truncate(amt.Value), "edit", "inventory: set stock");
            // An unset par takes the new stock, or 1 when the new stock is zero.
            if (p.Par <= 0) p.Par = p.Stock > 0 ? p.Stock : 1;
            Save(SelectedIndex);
        }

        void EditSelected() {
            Product p = Selected;
            if (p == null) return;
            // Saves and refills only when the edit form reports a change.
            if (ProductEditForm.Edit(this, p)) Save(SelectedIndex);
        }

        /// <summary>
        /// Selected may be null here. The list is refilled afterwards, at the same row, whether or
        /// not anything was printed.
        /// </summary>
        void PrintLabelSelected() {
            using (LabelForm f = new LabelForm(Selected)) f.ShowDialog(this);
            FillStock(SelectedIndex); // a count made while the label was open is shown now
        }

        // Saves the products and refills the list.
        void Save() { Save(SelectedIndex); }

        // Prints the list as it is on screen -- same filter, same order -- for a quick stock
        // check on the shop floor. Non-tracked lines (sold by weight) carry no count.
        void PrintStock() {
            // Collects the products from the list's row tags in display order, so the printout
            // follows the current filter.
            List<Product> keep = new List<Product>();
            foreach (ListViewItem it in _lv.Items) {
                Product p = it.Tag as Product;
                if (p != null) keep.Add(p);
            }
            // An empty list prints nothing and shows a red status instead.
            if (keep.Count == 0) { _status.ForeColor = Ui.Red; SetStatus(L.T("stock_print_empty")); return; }
            // The printed subtitle names the filter text as typed, or says the whole list was
            // printed.
            string filter = _search != null ? _search.Text.Trim() : "";
            Receipt.DocModel m = StockDoc(keep,
                filter.Length > 0 ? L.T("stock_print_filter", filter) : L.T("stock_print_all"),
                _threshold);
            try {
                // A print failure is logged and shown in red. The list and the stock are
                // unchanged.
                Receipt.PrintDoc("Stock", m);
                _status.ForeColor = Ui.GreenText;
                SetStatus(L.T("sent_to", Printers.Resolve()));
            } catch (Exception ex) { Store.Log(ex); _status.ForeColor = Ui.Red; SetStatus(L.T("print_error", ex.Message)); }
        }

        // Stock report for the printer: by category, low items flagged. Lines keep the
        // order of `list` within each category.
        public static Receipt.DocModel StockDoc(List<Product> list, string filterName, int lowThreshold) {
            // Dishes print the count the ingredients say they could make.
            Receipt.DocModel doc = new Receipt.DocModel {
                Title = L.T("stock_print_title"),
                Subtitle = DateTime.Now.ToString("yyyy-MM-dd HH:mm", Fmt.Inv) + "  ·  " + filterName,
                HeaderLeft = L.T("name"), HeaderRight = L.T("stock")
            };
            // Categories are ordered as Store lists them. Any category found only in the list is
            // appended in first-seen order, so no product is dropped.
            List<string> cats = new List<string>();
            foreach (string c in Store.Categories()) cats.Add(c);
            foreach (Product p in list) if (!cats.Contains(p.Category)) cats.Add(p.Category);
            // Running totals: lines printed, units summed over tracked non-dish products, and
            // whether any line was flagged.
            int lines = 0; decimal units = 0; bool flagged = false;
            // For each category the whole list is scanned, and a header is printed only before the
            // first matching product, so empty categories print nothing.
            foreach (string cat in cats) {
                bool head = false;
                foreach (Product p in list) {
                    if (p.Category != cat) continue;
                    if (!head) { doc.Rows.Add(new Receipt.DocRow { Left = "— " + L.Cat(cat) + " —", Bold = true }); head = true; }
                    DishFigure df = DishDesk.Figure(p);
                    // Dishes use the dish rule. A product is low only when tracked and either out
                    // of stock or at or below the threshold. For example, a stock of 3 against a
                    // par of 20 is 15 %, which is low at 20.
                    bool low = df != null ? DishStock.Low(df, lowThreshold)
                        : p.Tracked && (p.OutOfStock || p.StockRatio * 100.0 <= lowThreshold);
                    if (low) flagged = true;
                    doc.Rows.Add(new Receipt.DocRow {
                        Left = (low ? "! " : "") + p.Name,
                        Right = df != null ? (df.Tracked ? Fmt.Qty(df.CanMake, p.Unit) : "-")
                            : (p.Tracked ? Fmt.Qty(p.Stock, p.Unit) : "-")
                    });
                    lines++;
                    if (df == null && p.Tracked) units += p.Stock; // a dish isn't stock to be counted
                }
            }
            // The legend line for the "!" marks is added only when at least one line was flagged.
            if (flagged) doc.Rows.Add(new Receipt.DocRow { Left = L.T("stock_print_low") });
            doc.TotalLabel = L.T("stock_print_items", lines.ToString(Fmt.Inv));
            doc.TotalValue = L.T("stock_print_units", Fmt.Qty(units));
            return doc;
        }
        /// <summary>
        /// Even when saving fails the list is refilled, so the screen shows the values in memory
        /// while an error dialog reports the failure.
        /// </summary>
        void Save(int select) {
            try { Store.SaveProducts(); } catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            FillStock(select);
        }

        /// <summary>
        /// Builds the low-stock tab: a bar of threshold buttons, the list, and a hint line.
        /// </summary>
        void BuildLowTab() {
            TabPage page = new TabPage(L.T("tab_low"));
            page.BackColor = Ui.Panel;

            TableLayoutPanel p = Ui.Table(1, 3);
            Ui.Rows(p, new float[] { 60, -100, 40 });
            p.Padding = new Padding(8);

            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Fill; bar.WrapContents = false;
            Label lt = Ui.Lbl(L.T("low_threshold") + ":", 13f, true);
            lt.AutoSize = true;
            lt.Margin = new Padding(4, 10, 8, 0);
            bar.Controls.Add(lt);
            // Fixed choices of 10, 20, 25, 33 and 50 percent. The current threshold is drawn dark,
            // and a stored value not in this set leaves every button light.
            foreach (int pct in new int[] { 10, 20, 25, 33, 50 }) {
                int v = pct;
                Button bb = Ui.Btn(pct.ToString(Fmt.Inv) + "%", 12f, _threshold == pct ? Ui.Dark : Ui.LightGray,
                    _threshold == pct ? Color.White : Ui.Text, null);
                bb.Size = new Size(74, 44);
                bb.Margin = new Padding(3, 6, 3, 0);
                // v is a per-loop copy, so each button sets its own percentage.
                bb.Click += delegate { SetThreshold(v); };
                bar.Controls.Add(bb);
            }
            _thLabel = Ui.Lbl("", 12f);
            _thLabel.ForeColor = Ui.Gray;
            _thLabel.AutoSize = true;
            _thLabel.Margin = new Padding(12, 12, 0, 0);
            bar.Controls.Add(_thLabel);
            p.Controls.Add(bar, 0, 0);

            _lvLow = Ui.BigList(13f, 34);
            _lvLow.Columns.Add(L.T("name"), 240);
            _lvLow.Columns.Add(L.T("stock"), 90, HorizontalAlignment.Center);
            _lvLow.Columns.Add(L.T("par"), 100, HorizontalAlignment.Center);
            _lvLow.Columns.Add("%", 80, HorizontalAlignment.Center);
            _lvLow.Columns.Add(L.T("to_order"), 150, HorizontalAlignment.Center);
            _lvLow.Columns.Add(L.T("order_cost"), 130, HorizontalAlignment.Center);
            p.Controls.Add(_lvLow, 0, 1);

            Label hint = Ui.Lbl(L.T("full_stock_hint"), 10f, false);
            hint.ForeColor = Ui.Gray;
            hint.AutoEllipsis = true;
            p.Controls.Add(hint, 0, 2);

            page.Controls.Add(p);
            _tabs.TabPages.Add(page);
        }

        void SetThreshold(int pct) {
            _threshold = pct;
            // The value is stored in settings and saved. A failed save is only logged, and the new
            // threshold still applies to this form.
            Store.Settings.Set("low_stock_threshold", pct);
            try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
            // The threshold changes colours in all three lists, so the bar, the low list and the
            // stock list are all refreshed.
            BuildLowRebuildBar();
            FillLow();
            FillStock(-1);
        }

        // Recolour the threshold buttons.
        void BuildLowRebuildBar() {
            // Finds the bar by position: the first control on the low tab is its table, and cell
            // (0,0) holds the bar. This depends on the low tab sitting at TabLow and on the layout
            // in BuildLowTab.
            FlowLayoutPanel bar = (FlowLayoutPanel) ((TableLayoutPanel) _tabs.TabPages[TabLow].Controls[0]).GetControlFromPosition(0, 0);
            foreach (Control c in bar.Controls) {
                Button b = c as Button; int pct;
                // The percentage is read back from the text, so "25%" becomes 25. The label is not
                // a Button and is skipped.
                if (b != null && int.TryParse(b.Text.Replace("%", ""), out pct)) {
                    bool on = pct == _threshold;
                    b.BackColor = on ? Ui.Dark : Ui.LightGray;
                    b.ForeColor = on ? Color.White : Ui.Text;
                }
            }
        }

        /// <summary>
        /// Lists tracked products at or below the threshold, then dishes that are low. A
        /// placeholder row is added when neither exists.
        /// </summary>
        void FillLow() {
            _thLabel.Text = L.T("only_tracked");
            List<Product> low = Store.LowStock(_threshold);
            _lvLow.BeginUpdate();
            _lvLow.Items.Clear();
            foreach (Product p in low) {
                // The order quantity is par minus stock, clamped at 0. For example, a par of 20
                // and a stock of 4 gives 16 to order, 20 %, and an order cost of 16 times the
                // cost.
                decimal need = p.Par - p.Stock;
                if (need < 0) need = 0;
                ListViewItem it = new ListViewItem(p.Name);
                it.SubItems.Add(Fmt.Qty(p.Stock));
                it.SubItems.Add(Fmt.Qty(p.Par));
                // The ratio is rounded to a whole percent. For example, 0.333 shows as 33%.
                it.SubItems.Add(((int) Math.Round(p.StockRatio * 100.0)).ToString(Fmt.Inv) + "%");
                it.SubItems.Add(Fmt.Qty(need));
                it.SubItems.Add(p.Cost > 0 ? Fmt.Money(need * p.Cost) : "-");
                it.ForeColor = p.OutOfStock ? Ui.Red : Ui.OrangeText;
                _lvLow.Items.Add(it);
            }
            // A dish with a recipe is never short on its own count: it's the
            // ingredient that runs out, and that's the shelf to go back to.
            foreach (DishFigure d in DishStock.LowDishes(Store.Products, DishDesk.On, _threshold)) {
                ListViewItem it = new ListViewItem(d.Limit != null ? d.Dish.Name + "  ·  " + L.T("dish_limit", d.Limit.Name) : d.Dish.Name);
                it.SubItems.Add(Fmt.Qty(d.CanMake));
                it.SubItems.Add(d.Dish.Par > 0 ? Fmt.Qty(d.Dish.Par) : "-");
                it.SubItems.Add(((int) Math.Round(DishStock.Ratio(d) * 100.0)).ToString(Fmt.Inv) + "%");
                it.SubItems.Add("-");
                it.SubItems.Add("-");
                it.ForeColor = d.Out ? Ui.Red : Ui.OrangeText;
                it.Tag = d.Dish;
                _lvLow.Items.Add(it);
            }
            // The placeholder row has no Tag.
            if (_lvLow.Items.Count == 0) {
                ListViewItem none = new ListViewItem(L.T("no_low"));
                none.ForeColor = Ui.GreenText;
                _lvLow.Items.Add(none);
            }
            _lvLow.EndUpdate();
        }

        // Products whose expiry date falls inside the warning window (expired first), with a
        // threshold bar like the low-stock tab.
        void BuildExpiryTab() {
            // The tab has three rows: the window bar spanning both columns, then the list beside a
            // side column of buttons, then a hint.
            TabPage page = new TabPage(L.T("tab_expiring"));
            page.BackColor = Ui.Panel;

            TableLayoutPanel p = Ui.Table(2, 3);
            Ui.Cols(p, new float[] { -100, 240 });
            Ui.Rows(p, new float[] { 60, -100, 40 });
            p.Padding = new Padding(8);

            _expBar = new FlowLayoutPanel();
            _expBar.Dock = DockStyle.Fill; _expBar.WrapContents = false;
            Label lt = Ui.Lbl(L.T("expiry_within") + ":", 13f, true);
            lt.AutoSize = true;
            lt.Margin = new Padding(4, 10, 8, 0);
            _expBar.Controls.Add(lt);
            // Each button carries its day count in Tag. ColourExpiryBar matches on that, because
            // the text also contains the localized word for days.
            foreach (int d in new int[] { 3, 7, 14, 30, 60 }) {
                int v = d;
                Button bb = Ui.Btn(d.ToString(Fmt.Inv) + " " + L.T("days"), 12f, Ui.LightGray, Ui.Text, null);
                bb.Size = new Size(96, 44);
                bb.Margin = new Padding(3, 6, 3, 0);
                bb.Tag = v;
                bb.Click += delegate { SetExpiryDays(v); };
                _expBar.Controls.Add(bb);
            }
            p.Controls.Add(_expBar, 0, 0);
            p.SetColumnSpan(_expBar, 2);
            // This runs once the buttons exist, so the current window shows as selected from the
            // start.
            ColourExpiryBar();

            _lvExp = Ui.BigList(13f, 34);
            _lvExp.Columns.Add(L.T("name"), 260);
            _lvExp.Columns.Add(L.T("expiry_short"), 140, HorizontalAlignment.Center);
            _lvExp.Columns.Add(L.T("stock"), 90, HorizontalAlignment.Center);
            _lvExp.Columns.Add(L.T("stock_value"), 130, HorizontalAlignment.Center);
            _lvExp.Columns.Add("", 200);
            _lvExp.DoubleClick += delegate { SetExpiryFromList(); };
            p.Controls.Add(_lvExp, 0, 1);

            TableLayoutPanel side = Ui.Table(1, 4);
            Ui.Rows(side, new float[] { 70, 70, 70, -100 });
            side.Margin = new Padding(8, 0, 0, 0);
            side.Controls.Add(SideBtn(L.T("expiry"), Ui.Orange,
                delegate {
                    SetExpiryFromList();
                }), 0, 0);
            // Edits the selected expiring product. When the edit reports a change, it saves and
            // refills the expiring list as well as the stock list.
            side.Controls.Add(SideBtn(L.T("edit"), Ui.Gray, delegate { Product ep = _lvExp.SelectedItems.Count > 0 ? _lvExp.SelectedItems[0].Tag as Product : null;
                if (ep != null && ProductEditForm.Edit(this, ep)) { Save(-1); FillExpiring(); } }), 0, 1);
            // Opens the lots dialog for expiring lots, with no product preselected. Products are
            // then reloaded and the expiring list refilled.
            if (Store.LotsOn) side.Controls.Add(SideBtn(L.T("lot_expiring_btn"), Ui.Dark, delegate {
                using (LotsForm lf = new LotsForm(null, true)) lf.ShowDialog(this);
                Store.LoadProducts(); FillExpiring();
            }), 0, 2);
            p.Controls.Add(side, 1, 1);

            Label hint = Ui.Lbl(L.T("expiry_note"), 10f, false);
            hint.ForeColor = Ui.Gray;
            hint.AutoEllipsis = true;
            p.Controls.Add(hint, 0, 2);
            p.SetColumnSpan(hint, 2);

            page.Controls.Add(p);
            _tabs.TabPages.Add(page);
        }

        /// <summary>
        /// Changes the window the same way SetThreshold changes the threshold: store, save (a
        /// failure is only logged), recolour, and refill both lists that use it.
        /// </summary>
        void SetExpiryDays(int days) {
            _expDays = days;
            Store.Settings.Set("expiry_warn_days", days);
            try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
            ColourExpiryBar();
            FillExpiring();
            FillStock(-1);
        }

        void ColourExpiryBar() {
            foreach (Control c in _expBar.Controls) {
                Button b = c as Button;
                // Skips the label and any control without an int Tag.
                if (b == null || !(b.Tag is int)) continue;
                bool on = (int) b.Tag == _expDays;
                b.BackColor = on ? Ui.Dark : Ui.LightGray;
                b.ForeColor = on ? Color.White : Ui.Text;
            }
        }

        // How close a product is to expiry, in words.
        public static string ExpiryText(Product p) {
            // Products without an expiry date get empty text.
            if (!p.HasExpiry) return "";
            // A single day, today, and two days each have their own string on both sides of today.
            int d = p.DaysToExpiry;
            if (d == 0) return L.T("expires_today");
            if (d == -1) return L.T("expired_1");
            if (d == -2) return L.T("expired_2");
            // Other past dates give the number of days as a positive count. For example, -5
            // becomes "expired 5 days".
            if (d < 0) return L.T("expired_days", -d);
            if (d == 1) return L.T("days_left_1");
            if (d == 2) return L.T("days_left_2");
            return L.T("days_left", d);
        }

        /// <summary>
        /// Rows follow the order Store.Expiring returns. Expired products are red and the rest
        /// orange.
        /// </summary>
        void FillExpiring() {
            List<Product> items = Store.Expiring(_expDays);
            _lvExp.BeginUpdate();
            _lvExp.Items.Clear();
            foreach (Product p in items) {
                ListViewItem it = new ListViewItem(p.Name);
                it.SubItems.Add(Fmt.Date(p.Expiry));
                it.SubItems.Add(p.Tracked ? Fmt.Qty(p.Stock) : "-");
                it.SubItems.Add(p.Tracked && p.Cost > 0 ? Fmt.Money(p.Stock * p.Cost) : "-");
                it.SubItems.Add(ExpiryText(p));
                it.ForeColor = p.Expired ? Ui.Red : Ui.OrangeText;
                it.Tag = p;
                _lvExp.Items.Add(it);
            }
            // The placeholder row has no Tag, so SetExpiryFromList ignores it.
            if (_lvExp.Items.Count == 0) {
                ListViewItem none = new ListViewItem(L.T("no_expiring"));
                none.ForeColor = Ui.GreenText;
                _lvExp.Items.Add(none);
            }
            _lvExp.EndUpdate();
        }

        // Set the expiry of the product selected in the expiring list.
        void SetExpiryFromList() {
            // Tag is read with "as", so the placeholder row or no selection returns without asking
            // for a date.
            Product p = _lvExp.SelectedItems.Count > 0 ? _lvExp.SelectedItems[0].Tag as Product : null;
            if (p == null) return;
            DateTime? d = DatePickForm.Ask(this, L.T("set_expiry_for", p.Name), p.Expiry, true);
            if (d == null) return;
            p.Expiry = d.Value;
            Save(-1);
            FillExpiring();
        }

        /// <summary>
        /// Handles keys in order: F1 opens help, then the search box rules apply, Esc closes, the
        /// key map gets a turn, and finally the base class. For example, the first Esc in a filled
        /// search box clears it and a second one closes the window.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (keyData == Keys.F1) { Shortcuts.Show(this, L.T("inventory"), _km.Help); return true; }
            // Enter belongs to the search box; Esc clears it before it closes the window.
            if (_search != null && _search.Focused) {
                // Enter goes straight to the base class, so the search box's KeyDown receives it
                // and the key map's Enter never edits a row.
                if (keyData == Keys.Return) return base.ProcessCmdKey(ref msg, keyData);
                if (keyData == Keys.Escape && _search.Text.Length > 0) { _search.Clear(); return true; }
            }
            if (keyData == Keys.Escape) { Close(); return true; }
            // Handles the Ctrl shortcuts, Enter on the lists and the Ctrl+digit tab keys.
            // Unhandled keys fall through.
            if (_km.Handle(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
