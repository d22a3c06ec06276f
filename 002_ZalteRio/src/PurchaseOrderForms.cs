/*
 * Two WinForms dialogs for purchase orders: one builds or edits an order's supplier and lines, the
 * other records a delivery against an existing order. The edit form keeps its working lines in a
 * private list. It searches active products into a left-hand list, asks quantity and cost through
 * number pads, and redraws the right-hand list and total after every change. On save it hands
 * supplier, lines, note and expected date to Store.NewPurchaseOrder and exposes the result in
 * Saved. The receive form keeps pending delivery entries in a dictionary keyed by product id,
 * rebuilds its list from the order's lines after each change, and books the entries through
 * PurchaseOrders.Validate and then Store.ReceivePurchaseOrder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Build or edit a purchase order: a supplier and the lines.
    /// </summary>
    public class PurchaseOrderEditForm : Form
    {
        /// <summary>
        /// Stays null until Save succeeds; the caller should read it only after the dialog returns
        /// DialogResult.OK.
        /// </summary>
        public PurchaseOrder Saved;

        /// <summary>Opens an order with no supplier yet.</summary>
        public PurchaseOrderEditForm(List<PoLine> lines) : this(lines, null, "", DateTime.MinValue) { }

        /// <summary>
        /// The working order lines; AddProduct removes any line for the same product id before
        /// adding its replacement.
        /// </summary>
        private readonly List<PoLine> _po = new List<PoLine>();
        /// <summary>
        /// Null until a supplier is chosen, and Save refuses to finish while it is null.
        /// </summary>
        private Supplier _supplier;
        private readonly Button _supplierBtn;
        private readonly TextBox _search, _note, _expected;
        /// <summary>
        /// Rows in _found carry their Product in Tag and rows in _lines carry their PoLine, which
        /// later handlers cast back.
        /// </summary>
        private readonly ListView _found, _lines;
        private readonly Label _total;

        /// <summary>Opens a draft to carry on with: its supplier, note and expected date fill in.</summary>
        public PurchaseOrderEditForm(List<PoLine> lines, Supplier supplier, string note, DateTime expected)
        {
            // The lines are copied into the form's own list, so adding or removing lines here does
            // not change the list the caller passed; a null argument gives an empty order.
            if (lines != null) _po.AddRange(lines);
            _supplier = supplier;

            Ui.Setup(this, true);
            Text = L.T("po_new");
            var grid = Ui.Table(2, 4);
            Ui.Cols(grid, new float[] { -45, -55 });
            Ui.Rows(grid, new float[] { 56, -100, 56, 70 });
            grid.Padding = new Padding(8);

            _supplierBtn = Ui.Btn("", 12, Ui.Orange, Color.White, delegate { PickSupplier(); });
            _supplierBtn.Dock = DockStyle.Fill;
            _supplierBtn.AutoEllipsis = true;
            _supplierBtn.Margin = new Padding(0, 0, 8, 6);
            grid.Controls.Add(_supplierBtn, 1, 0);
            ShowSupplier();

            _search = new TextBox();
            _search.Font = Ui.F(14);
            _search.Dock = DockStyle.Fill;
            _search.Margin = new Padding(0, 0, 0, 6);
            MainForm.SetCue(_search, L.T("po_search_cue"));
            _search.TextChanged += delegate { FillFound(); };
            // Return is swallowed with SuppressKeyPress so the box gets no keystroke, and the
            // typed text is then treated as a scan or lookup.
            _search.KeyDown += delegate(object s, KeyEventArgs e)
            { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; AddFromSearch(); } };
            grid.Controls.Add(_search, 0, 0);

            _found = Ui.BigList(12, 32);
            _found.Columns.Add(L.T("name"), 240);
            _found.Columns.Add(L.T("stock"), 70, HorizontalAlignment.Center);
            _found.Columns.Add(L.T("cost"), 100, HorizontalAlignment.Center);
            _found.Columns.Add(L.T("units_per_pack_short"), 70, HorizontalAlignment.Center);
            _found.DoubleClick += delegate { AddSelectedFound(); };
            grid.Controls.Add(_found, 0, 1);

            _lines = Ui.BigList(12, 32);
            _lines.Columns.Add(L.T("name"), 220);
            _lines.Columns.Add(L.T("rcv_packs"), 90, HorizontalAlignment.Center);
            _lines.Columns.Add(L.T("rcv_pieces"), 90, HorizontalAlignment.Center);
            _lines.Columns.Add(L.T("cost"), 110, HorizontalAlignment.Center);
            _lines.Columns.Add(L.T("total"), 100, HorizontalAlignment.Center);
            _lines.DoubleClick += delegate { EditLine(); };
            _lines.Margin = new Padding(0, 0, 8, 0);
            grid.Controls.Add(_lines, 1, 1);

            var meta = Ui.Table(4, 1);
            // Each label column is at least 110 pixels wide, or wider when the translated label
            // text plus 12 pixels of padding needs more room.
            int noteW = TextRenderer.MeasureText(L.T("note"), Ui.F(12)).Width + 12;
            int expectW = TextRenderer.MeasureText(L.T("po_expected"), Ui.F(12)).Width + 12;
            Ui.Cols(meta, new float[] { Math.Max(110, noteW), -100, Math.Max(110, expectW), 150 });
            meta.Controls.Add(Ui.Lbl(L.T("note"), 12, false, ContentAlignment.MiddleLeft), 0, 0);
            _note = new TextBox(); _note.Font = Ui.F(13); _note.Dock = DockStyle.Fill;
            meta.Controls.Add(_note, 1, 0);
            meta.Controls.Add(Ui.Lbl(L.T("po_expected"), 12, false, ContentAlignment.MiddleLeft), 2, 0);
            _expected = new TextBox(); _expected.Font = Ui.F(13); _expected.Dock = DockStyle.Fill;
            _expected.RightToLeft = RightToLeft.No;                  // a typed date is LTR wherever UI is
            MainForm.SetCue(_expected, "yyyy-mm-dd");
            meta.Controls.Add(_expected, 3, 0);
            grid.Controls.Add(meta, 0, 2);
            grid.SetColumnSpan(meta, 2);

            var row = new FlowLayoutPanel();
            row.Dock = DockStyle.Fill;
            // In right-to-left languages the buttons and the total flow from the right edge.
            row.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            var save = Ui.Btn(L.T("po_save"), 13, Ui.Green, Color.White, delegate { Save(); });
            save.Size = new Size(200, 52);
            var remove = Ui.Btn(L.T("remove"), 13, Ui.Red, Color.White, delegate { RemoveLine(); });
            remove.Size = new Size(150, 52);
            // Setting DialogResult closes the modal dialog with nothing saved, so Saved stays
            // null.
            var cancel = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; });
            cancel.Size = new Size(150, 52);
            _total = Ui.Lbl("", 14, true, ContentAlignment.MiddleLeft);
            _total.AutoSize = true;
            _total.Padding = new Padding(16, 12, 16, 0);
            row.Controls.Add(save); row.Controls.Add(remove); row.Controls.Add(cancel); row.Controls.Add(_total);
            grid.Controls.Add(row, 0, 3);
            grid.SetColumnSpan(row, 2);
            Controls.Add(grid);

            CancelButton = cancel;
            _note.Text = note ?? "";
            // MinValue means no date, so the box stays empty and its cue text shows.
            if (expected > DateTime.MinValue) _expected.Text = Fmt.Date(expected);
            ShowSupplier();
            // With an empty search box this lists every eligible product, up to the row cap.
            FillFound();
            FillLines();
        }

        private void ShowSupplier()
        {
            _supplierBtn.Text = L.T("supplier") + ": "
                + (_supplier != null ? _supplier.Name : L.T("po_pick_supplier"));
        }

        /// <summary>
        /// A cancelled pick returns null and keeps the current supplier; the out flag is not used
        /// here.
        /// </summary>
        private void PickSupplier()
        {
            bool ignore;
            Supplier picked = SupplierPickForm.Pick(this, out ignore);
            if (picked != null) { _supplier = picked; ShowSupplier(); }
        }

        /// <summary>
        /// Rebuilds the product list on every keystroke: inactive products are skipped, and the
        /// text must match a product's names through AltNames or equal its pack barcode exactly.
        /// </summary>
        private void FillFound()
        {
            string f = _search.Text.Trim();
            _found.BeginUpdate();
            _found.Items.Clear();
            int n = 0;
            var index = new VariantIndex(Store.Products);       // one pass, not one per row
            bool grouped = Store.Feature("feat_variants");
            foreach (Product p in Store.Products)
            {
                if (!p.Active) continue;
                // A product that has variants is ordered through its variants.
                if (!p.IsVariant && grouped && index.HasVariants(p)) continue;
                if (f.Length > 0 && !AltNames.Matches(p, f)
                    && !(p.HasPack && p.PackBarcode == f)) continue;
                var row = new ListViewItem(p.Name);
                // A dash marks untracked stock, a cost of zero or less, or a product without a
                // pack size.
                row.SubItems.Add(p.Tracked ? Fmt.Qty(p.Stock) : "-");
                row.SubItems.Add(p.Cost > 0 ? Fmt.Money(p.Cost) : "-");
                row.SubItems.Add(p.HasPack ? p.UnitsPerPack.ToString(Fmt.Inv) : "-");
                row.Tag = p;
                _found.Items.Add(row);
                // n counts only rows actually added, so skipped products never use up the cap.
                if (++n >= 300) break;                          // a scan still works past 300 rows
            }
            _found.EndUpdate();
        }

        /// <summary>Return in the lookup: a barcode, a pack barcode or a single listed match adds
        /// that product; anything else stays in the list to double-click.</summary>
        private void AddFromSearch()
        {
            string s = _search.Text.Trim();
            if (s.Length == 0) return;
            Product hit = Store.FindByBarcode(s);
            if (hit == null)
                foreach (Product p in Store.Products)
                    if (p.HasPack && p.PackBarcode == s) { hit = p; break; }
            // The single-match fallback relies on _found mirroring the current text, which the
            // TextChanged handler keeps true.
            if (hit == null && _found.Items.Count == 1) hit = (Product)_found.Items[0].Tag;
            if (hit == null) { BigMsg.Info(this, L.T("scan_not_found", s)); return; }
            AddProduct(hit);
            // Clearing fires TextChanged, so the found list returns to its unfiltered view ready
            // for the next scan.
            _search.Clear();
            _search.Focus();
        }

        private void AddSelectedFound()
        {
            if (_found.SelectedItems.Count > 0)
                AddProduct((Product)_found.SelectedItems[0].Tag);
        }

        /// <summary>
        /// Asks for the line's figures and then replaces any existing line for the product.
        /// Cancelling a prompt leaves the old line untouched, because removal only happens after
        /// AskLine returns true. Entering zero pieces with no packs removes the line: an existing
        /// 5-piece line re-entered as 0 is dropped and not re-added.
        /// </summary>
        private void AddProduct(Product p)
        {
            if (DishDesk.Refuse(this, p)) return;
            PoLine existing = null;
            foreach (PoLine l in _po) if (l.ProductId == p.Id) existing = l;   // a second pass merges, never duplicates
            decimal qty, cost;
            int packs;
            if (!AskLine(p, existing, out qty, out packs, out cost)) return;
            // Removing before adding moves an edited line to the end of the list.
            if (existing != null) _po.Remove(existing);
            if (qty > 0 || packs > 0) _po.Add(PurchaseOrders.LineFor(p, qty, packs, cost));
            FillLines();
        }

        /// <summary>
        /// Returns false as soon as any prompt is cancelled. Packs are asked only when purchasing
        /// is on and the product has a pack size; pieces are asked otherwise or when packs come out
        /// at zero or less. The result is either packs above zero with qty 0, or packs 0 with a
        /// piece quantity.
        /// </summary>
        private bool AskLine(Product p, PoLine existing, out decimal qty, out int packs, out decimal cost)
        {
            qty = 0; packs = 0;
            cost = existing != null ? existing.UnitCost : p.Cost;        // editing a line keeps its cost
            if (Store.PurchasingOn && p.HasPack)
            {
                decimal? b = NumPad.Ask(this, L.T("po_ask_packs", p.Name, p.UnitsPerPack),
                    existing != null ? L.T("rcv_packs") + ": " + existing.Packs.ToString(Fmt.Inv) : "", false);
                if (b == null) return false;
                // Whole packs only: 2.9 becomes 2, and 0.5 becomes 0, which falls through to the
                // pieces prompt.
                packs = (int)Math.Truncate(b.Value);
                if (packs <= 0)
                {
                    decimal? q = NumPad.Ask(this, L.T("po_ask_pieces", p.Name),
                        "", p.Fractional);
                    if (q == null) return false;
                    // Products that are not fractional drop decimals, so 3.6 becomes 3; a result
                    // of zero or less leaves AddProduct with no line to add.
                    qty = p.Fractional ? q.Value : Math.Truncate(q.Value);
                }
            }
            else
            {
                decimal? q = NumPad.Ask(this, L.T("po_ask_pieces", p.Name),
                    existing != null ? L.T("rcv_pieces") + ": " + Fmt.Qty(existing.Qty) : "", p.Fractional);
                if (q == null) return false;
                qty = p.Fractional ? q.Value : Math.Truncate(q.Value);
            }
            // With the cost field off, the cost stays the existing line's unit cost or else the
            // product's cost.
            if (Store.FieldOn("feat_cost"))
            {
                // The current cost is shown in the prompt text and also passed as the last
                // argument.
                decimal? c = NumPad.Ask(this, L.T("po_ask_cost", p.Name), L.T("cost") + ": " + Fmt.Money(cost), true, null, cost);
                if (c == null) return false;
                cost = c.Value;
            }
            return true;
        }

        private void EditLine()
        {
            if (_lines.SelectedItems.Count == 0) return;
            // Re-entering goes through AddProduct, so the same prompts run and the line is
            // replaced; if the product is no longer in Store, nothing happens.
            Product p = Store.FindById(((PoLine)_lines.SelectedItems[0].Tag).ProductId);
            if (p != null) AddProduct(p);
        }

        private void RemoveLine()
        {
            if (_lines.SelectedItems.Count == 0) return;
            // Removes the exact PoLine object stored in the row's Tag.
            _po.Remove((PoLine)_lines.SelectedItems[0].Tag);
            FillLines();
        }

        /// <summary>
        /// Clears and redraws the lines list from _po and sums each line's Total into the footer
        /// together with the line count.
        /// </summary>
        private void FillLines()
        {
            decimal total = 0;
            _lines.BeginUpdate();
            _lines.Items.Clear();
            foreach (PoLine l in _po)
            {
                var row = new ListViewItem(l.ProductName);
                // The packs column reads as packs × units per pack, for example 3 × 12, or a dash
                // when the line was ordered in pieces.
                row.SubItems.Add(l.Packs > 0 ? l.Packs.ToString(Fmt.Inv) + " × " + l.UnitsPerPack.ToString(Fmt.Inv) : "-");
                row.SubItems.Add(Fmt.Qty(l.Qty));
                row.SubItems.Add(Fmt.Money(l.UnitCost));
                row.SubItems.Add(Fmt.Money(l.Total));
                row.Tag = l;
                _lines.Items.Add(row);
                total += l.Total;
            }
            _lines.EndUpdate();
            _total.Text = L.T("po_total_lines", _po.Count) + "   " + Fmt.MoneyCur(total);
        }

        /// <summary>
        /// Checks run in order: a supplier (the picker is offered once), at least one line, then a
        /// readable date. A blank date is allowed and goes through as MinValue. If the store call
        /// throws, the error is logged and shown, and the form stays open with its lines intact.
        /// </summary>
        private void Save()
        {
            if (_supplier == null)
            {
                BigMsg.Info(this, L.T("po_supplier_required"));
                PickSupplier();
                if (_supplier == null) return;
            }
            if (_po.Count == 0)
            {
                BigMsg.Info(this, L.T("po_no_lines"));
                return;
            }
            DateTime expected = Fmt.ParseDate(_expected.Text);
            // Fmt.ParseDate returns MinValue for text it cannot read, so MinValue from non-blank
            // text means a bad date.
            if (!Fmt.IsBlank(_expected.Text) && expected == DateTime.MinValue)
            {
                BigMsg.Info(this, L.T("bad_date"));
                return;
            }
            try
            {
                Saved = Store.NewPurchaseOrder(_supplier, _po, _note.Text.Trim(), expected, Session.Name);
            }
            catch (Exception e)
            {
                Store.Log(e);
                BigMsg.Error(this, e.Message, e);
                return;
            }
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Escape cancels unless the search box has focus and holds text; in that case the key is
        /// passed on to normal handling instead of closing the form.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape && (!_search.Focused || _search.Text.Length <= 0))
            { DialogResult = DialogResult.Cancel; return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>
    /// Receiving a purchase order. Every line starts empty; what actually came is typed against
    /// the line it is for.
    /// </summary>
    public class PoReceiveForm : Form
    {
        /// <summary>
        /// Builds the header, the line list, the side buttons and the delivery total, then fills
        /// the list with no entries typed yet.
        /// </summary>
        public PoReceiveForm(PurchaseOrder po)
        {
            _po = po;
            Ui.Setup(this, true);
            Text = L.T("po_receive") + " - " + po.Number + " - " + po.SupplierName;
            var grid = Ui.Table(2, 3);
            Ui.Cols(grid, new float[] { -100, 240 });
            Ui.Rows(grid, new float[] { 56, -100, 70 });
            grid.Padding = new Padding(8);

            var head = Ui.Lbl(L.T("po_receive_head", po.Number, po.SupplierName, Fmt.Date(po.Time)),
                14, true, ContentAlignment.MiddleLeft);
            head.BackColor = Ui.Orange;
            // When Ui.Fresh is set, the header text colour is chosen by Ui.On for the orange
            // background; otherwise it is white.
            head.ForeColor = Ui.Fresh ? Ui.On(Ui.Orange) : Color.White;
            head.Padding = new Padding(16, 0, 16, 0);
            grid.Controls.Add(head, 0, 0);
            grid.SetColumnSpan(head, 2);

            _lv = Ui.BigList(12, 34);
            _lv.Columns.Add(L.T("name"), 240);
            _lv.Columns.Add(L.T("po_ordered"), 140, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("po_received_col"), 90, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("po_outstanding"), 100, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("po_now"), 100, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("cost"), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("expiry_short"), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("lot_ref"), 180, HorizontalAlignment.Left);
            _lv.DoubleClick += delegate { TypeSelected(); };
            grid.Controls.Add(_lv, 0, 1);

            var side = Ui.Table(1, 6);
            Ui.Rows(side, new float[] { 66, 66, 66, 66, -100, 66 });
            side.Margin = new Padding(8, 0, 0, 0);
            side.Controls.Add(Side(L.T("po_type_line"), Ui.Blue, delegate { TypeSelected(); }), 0, 0);
            side.Controls.Add(Side(L.T("po_all_outstanding"), Ui.Dark, delegate { AllOutstanding(); }), 0, 1);
            side.Controls.Add(Side(L.T("po_clear_line"), Ui.Gray, delegate { ClearSelected(); }), 0, 2);
            side.Controls.Add(Side(L.T("po_book_delivery"), Ui.Green, delegate { Book(); }), 0, 3);
            side.Controls.Add(Side(L.T("cancel"), Ui.Red, delegate { Close(); }), 0, 5);
            grid.Controls.Add(side, 1, 1);

            _total = Ui.Lbl("", 12, true, ContentAlignment.MiddleLeft);
            _total.ForeColor = Ui.Text;
            grid.Controls.Add(_total, 0, 2);
            grid.SetColumnSpan(_total, 2);
            Controls.Add(grid);
            Fill();
        }

        /// <summary>
        /// The order being received; Fill reads its Lines on every redraw and Book passes it to the
        /// store.
        /// </summary>
        private readonly PurchaseOrder _po;
        private readonly ListView _lv;
        private readonly Label _total;
        /// <summary>
        /// Pending delivery entries, at most one per product id; typing a line again overwrites its
        /// entry.
        /// </summary>
        private readonly Dictionary<string, PoDelivery> _now = new Dictionary<string, PoDelivery>();

        private static Button Side(string text, Color c, EventHandler click)
        {
            Button b = Ui.Btn(text, 12, c, Color.White, click);
            b.Dock = DockStyle.Fill;
            return b;
        }

        /// <summary>
        /// Only rows with an entered quantity above zero are shown in bold, counted and added to
        /// the total as quantity times PurchaseOrders.CostOf. For example, 4 at 2.50 and 10 at 1.00
        /// give 2 lines and 20.00. Lines already done with nothing entered are shown in green.
        /// </summary>
        private void Fill()
        {
            decimal total = 0;
            int n = 0;
            _lv.BeginUpdate();
            _lv.Items.Clear();
            foreach (PoLine l in _po.Lines)
            {
                PoDelivery d;
                _now.TryGetValue(l.ProductId, out d);
                var row = new ListViewItem(l.ProductName);
                row.SubItems.Add(l.Packs > 0 ? l.Packs.ToString(Fmt.Inv) + " × " + l.UnitsPerPack.ToString(Fmt.Inv)
                    + " = " + Fmt.Qty(l.Qty) : Fmt.Qty(l.Qty));
                row.SubItems.Add(Fmt.Qty(l.Received));
                row.SubItems.Add(Fmt.Qty(l.Outstanding));
                row.SubItems.Add(d != null && d.Qty > 0 ? Fmt.Qty(d.Qty) : "");
                // With a quantity entered, the cost column shows what CostOf gives for this
                // delivery; otherwise it shows the line's ordered unit cost.
                row.SubItems.Add(d != null && d.Qty > 0 ? Fmt.Money(PurchaseOrders.CostOf(l, d)) : Fmt.Money(l.UnitCost));
                row.SubItems.Add(d != null && d.Expiry > DateTime.MinValue ? Fmt.Date(d.Expiry) : "");
                row.SubItems.Add(d != null ? d.LotRef : "");
                if (d != null && d.Qty > 0)
                {
                    row.Font = Ui.F(12, true);
                    total += d.Qty * PurchaseOrders.CostOf(l, d);
                    n++;
                }
                else if (l.Done) row.ForeColor = Ui.GreenText;
                row.Tag = l;
                _lv.Items.Add(row);
            }
            _lv.EndUpdate();
            _total.Text = L.T("po_delivery_total", n, Fmt.MoneyCur(total));
        }

        private PoLine Selected
        {
            // Null when nothing is selected or when the row's Tag is not a PoLine.
            get { return _lv.SelectedItems.Count > 0 ? _lv.SelectedItems[0].Tag as PoLine : null; }
        }

        /// <summary>
        /// Opens the receive dialog for the selected line with its outstanding quantity and unit
        /// cost passed in, and stores the answer as that product's entry. A product missing from
        /// Store is reported and nothing is entered.
        /// </summary>
        private void TypeSelected()
        {
            PoLine line = Selected;
            if (line == null) return;
            Product p = Store.FindById(line.ProductId);
            if (p == null) { BigMsg.Info(this, L.T("po_product_gone", line.ProductName)); return; }
            decimal qty, cost;
            DateTime expiry;
            string lot;
            if (!ReceiveDialog.Ask(this, p, line.Outstanding, line.UnitCost, out qty, out cost, out expiry, out lot)) return;
            var d = new PoDelivery();
            d.ProductId = line.ProductId;
            d.Qty = qty;
            d.UnitCost = cost;
            d.Expiry = expiry;
            d.LotRef = lot;
            _now[line.ProductId] = d;
            Fill();
        }

        /// <summary>
        /// Adds only lines that still have something outstanding and no entry yet, so quantities
        /// already typed are kept.
        /// </summary>
        private void AllOutstanding()
        {
            foreach (PoLine l in _po.Lines)
                if (l.Outstanding > 0 && !_now.ContainsKey(l.ProductId))
                {
                    var d = new PoDelivery();
                    d.ProductId = l.ProductId;
                    d.Qty = l.Outstanding;
                    _now[l.ProductId] = d;     // cost and expiry stay blank: a line is not typed in full
                }
            Fill();
        }

        /// <summary>
        /// Drops the selected line's entry so the line no longer counts towards this delivery.
        /// </summary>
        private void ClearSelected()
        {
            PoLine line = Selected;
            if (line != null) { _now.Remove(line.ProductId); Fill(); }
        }

        /// <summary>
        /// Validation runs first; a non-empty reason is turned into the message key po_err_ plus
        /// that reason and stops the booking.
        /// </summary>
        private void Book()
        {
            var list = new List<PoDelivery>(_now.Values);
            string bad;
            string why = PurchaseOrders.Validate(_po, list, out bad);
            if (why.Length > 0) { BigMsg.Info(this, L.T("po_err_" + why)); return; }
            // The expiry check runs only when lots and the expiry field are both on.
            if (Store.LotsOn && Store.FieldOn("feat_expiry"))
            {
                // The first line with a quantity and no expiry decides here. The user is asked
                // once, and declining stops the booking; later lines are not asked about.
                foreach (PoDelivery d in list)
                    if (d.Qty > 0 && d.Expiry == DateTime.MinValue)
                    {
                        if (!BigMsg.Confirm(this, L.T("po_no_expiry_confirm"))) return;
                        break;
                    }
            }
            try
            {
                // The amount returned by the store is shown with the order's new status, plus a
                // note when payables are on; the form then closes. If the call throws, the error
                // is logged and shown, and the form stays open with its entries.
                decimal took = Store.ReceivePurchaseOrder(_po, list, Session.Name);
                BigMsg.Info(this, L.T("po_received_done", Fmt.MoneyCur(took),
                    PurchaseOrdersForm.StatusText(_po.Status))
                    + (Store.Feature("feat_payables") ? "\n" + L.T("po_invoice_booked") : ""));
            }
            catch (Exception e)
            {
                Store.Log(e);
                BigMsg.Error(this, e.Message, e);
                return;
            }
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes without booking, and any typed entries are discarded.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
