/*
 * Runs a stock take over one StockTake loaded for the session user. Fill is the only place the
 * list and the status line are redrawn. It rebuilds them from _take.Compare against Store.Products
 * and is called after every change, with the product that should stay selected. Each scan, count
 * or clear changes _take and is written at once through Keep. Apply moves the counts into stock
 * and DiscardTake drops them; both then close the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// The stock take: scan or pick products and type what is on the shelf, compare the counts
    /// with the books, then apply them (every counted product is set to its count) or discard
    /// the take. Counts are saved as they are made, so the take can be closed and finished later.
    /// </summary>
    public sealed class StockTakeForm : Form
    {
        /// <summary>
        /// The take lives as long as the form. Its Counts map, keyed by product id, is what Apply,
        /// DiscardTake and the close handler test.
        /// </summary>
        private readonly StockTake _take;
        private readonly TextBox _scan;
        private readonly ListView _lv;
        private readonly Label _status;
        private readonly Button _only;
        /// <summary>
        /// Toggled by _only and passed to Compare, so it limits both the list and the printed
        /// sheet.
        /// </summary>
        private bool _countedOnly;

        public StockTakeForm()
        {
            Ui.Setup(this, true);
            Text = L.T("stocktake_title");
            _take = StockTake.Load(Session.Name);

            TableLayoutPanel root = Ui.Table(2, 3);
            Ui.Cols(root, -100, 240);
            Ui.Rows(root, 56, -100, 40);
            root.Padding = new Padding(8);

            _scan = new TextBox { Font = Ui.F(15f), Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 6) };
            MainForm.SetCue(_scan, L.T("stocktake_scan"));
            // SuppressKeyPress keeps Enter and Escape from also reaching the text box as typed
            // keys.
            _scan.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Scan(); }
                else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; _scan.Clear(); }
            };
            // Every keystroke redraws the list, so the box doubles as a live name or barcode
            // search.
            _scan.TextChanged += delegate { Fill(null); };
            root.Controls.Add(_scan, 0, 0);

            // The button starts without text because Fill sets it from _countedOnly.
            _only = Ui.Btn("", 11f, Ui.Gray, Color.White, delegate { _countedOnly = !_countedOnly; Fill(null); });
            _only.Dock = DockStyle.Fill;
            _only.Margin = new Padding(8, 0, 0, 6);
            root.Controls.Add(_only, 1, 0);

            _lv = Ui.BigList(12f, 32);
            _lv.Columns.Add(L.T("name"), 260);
            _lv.Columns.Add(L.T("barcode"), 130);
            _lv.Columns.Add(L.T("stock"), 100, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("col_actual"), 100, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("col_variance"), 100, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("stocktake_col_value"), 120, HorizontalAlignment.Center);
            _lv.DoubleClick += delegate { CountSelected(); };
            _lv.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; CountSelected(); } };
            root.Controls.Add(_lv, 0, 1);

            TableLayoutPanel side = Ui.Table(1, 7);
            Ui.Rows(side, 62, 62, 62, -100, 62, 62, 62);
            side.Margin = new Padding(8, 0, 0, 0);
            side.Controls.Add(Side(L.T("stocktake_count"), Ui.Blue, delegate { CountSelected(); }), 0, 0);
            side.Controls.Add(Side(L.T("stocktake_clear"), Ui.Gray, delegate { ClearSelected(); }), 0, 1);
            side.Controls.Add(Side(L.T("print_stock"), Ui.Dark, delegate { PrintSheet(); }), 0, 2);
            side.Controls.Add(Side(L.T("stocktake_apply"), Ui.Green, delegate { Apply(); }), 0, 4);
            side.Controls.Add(Side(L.T("stocktake_discard"), Ui.Red, delegate { DiscardTake(); }), 0, 5);
            Button close = Side(L.T("close"), Ui.Gray, delegate { Close(); });
            side.Controls.Add(close, 0, 6);
            root.Controls.Add(side, 1, 1);

            _status = Ui.Lbl("", 11f, true);
            _status.AutoEllipsis = true;
            root.Controls.Add(_status, 0, 2);
            root.SetColumnSpan(_status, 2);
            Controls.Add(root);
            CancelButton = close;

            // This first Fill sets the toggle text and the status line before the form is shown.
            Fill(null);
            Shown += delegate { _scan.Focus(); };
            FormClosed += delegate
            {
                // A take with no count left is not kept open.
                try { if (_take.Counts.Count == 0) StockTake.Discard(); } catch (Exception ex) { Store.Log(ex); }
            };
        }

        private static Button Side(string text, Color color, EventHandler click)
        {
            Button b = Ui.Btn(text, 12f, color, Color.White, click);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(0, 3, 0, 3);
            return b;
        }

        private Product Selected
        {
            // Each row's Tag holds its Product, set in Fill; with no selection the result is null.
            get { return _lv.SelectedItems.Count > 0 ? _lv.SelectedItems[0].Tag as Product : null; }
        }

        private void Fill(Product select)
        {
            // When no product is given, the current selection is carried across the rebuild.
            if (select == null) select = Selected;
            string filter = _scan.Text.Trim().ToLowerInvariant();
            _only.Text = _countedOnly ? L.T("stocktake_show_all") : L.T("stocktake_counted_only");
            _lv.BeginUpdate();
            _lv.Items.Clear();
            // counted and value add up every line Compare returns, before the search filter is
            // applied, so the status totals stay the same while a search is typed.
            int counted = 0;
            decimal value = 0m;
            foreach (StockTake.Line l in _take.Compare(Store.Products, _countedOnly))
            {
                if (l.Counted) { counted++; value += l.DiffValue; }
                Product p = l.Product;
                // A line is kept when the filter is empty or appears in the lower-cased name or
                // barcode.
                if (filter.Length > 0 && (p.Name ?? "").ToLowerInvariant().IndexOf(filter) < 0
                    && (Fmt.IsBlank(p.Barcode) || p.Barcode.ToLowerInvariant().IndexOf(filter) < 0)) continue;
                ListViewItem it = new ListViewItem(p.Name);
                it.SubItems.Add(p.Barcode);
                it.SubItems.Add(Fmt.Qty(l.Book, p.Unit));
                it.SubItems.Add(l.Counted ? Fmt.Qty(l.Count, p.Unit) : "—");
                // Positive differences get an explicit plus sign; negative ones already carry
                // their minus.
                it.SubItems.Add(l.Counted ? (l.Diff > 0 ? "+" : "") + Fmt.Qty(l.Diff) : "");
                it.SubItems.Add(l.Counted && l.DiffValue != 0m ? Fmt.Money(l.DiffValue) : "");
                // Rows below the book figure are red, rows above it orange and exact matches
                // green; uncounted rows keep the default colour.
                if (l.Counted) it.ForeColor = l.Diff < 0 ? Ui.Red : l.Diff > 0 ? Ui.OrangeText : Ui.GreenText;
                it.Tag = p;
                _lv.Items.Add(it);
                // Products are compared by reference, so a row is reselected only when it holds
                // the same Product object as select.
                if (p == select) { it.Selected = true; it.EnsureVisible(); }
            }
            _lv.EndUpdate();
            _status.ForeColor = Ui.Text;
            _status.Text = L.T("stocktake_status", counted, Fmt.MoneyCur(value))
                + (StockTake.IsOpen ? "  ·  " + L.T("stocktake_started", Fmt.DateTimeShown(Stamps.Local(_take.Started)), _take.By) : "");
        }

        private void Keep()
        {
            // A failed save is logged and shown, but the count already made in _take stays on
            // screen.
            try { _take.Save(); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
        }

        // A scan adds one (a pack's barcode its units) to the product's count.
        private void Scan()
        {
            string code = _scan.Text.Trim();
            // An empty box makes Enter open the count pad for the selected row instead.
            if (code.Length == 0) { CountSelected(); return; }
            Product p = Store.FindByBarcode(code);
            decimal add = 1m;
            // When no product has the code, Packs.Scan may match a pack barcode, giving the parent
            // product and the number of units to add.
            if (p == null) { Product parent; decimal units; if (Packs.Scan(Store.Products, code, out parent, out units)) { p = parent; add = units; } }
            if (p == null)
            {
                // Not a barcode: the text is a search, and Enter counts the only match.
                if (_lv.Items.Count == 1) { _lv.Items[0].Selected = true; CountSelected(); return; }
                _status.ForeColor = Ui.Red;
                _status.Text = L.T("scan_not_found", code);
                // Selecting the text lets the next scan or keystroke replace it.
                _scan.SelectAll();
                return;
            }
            if (!StockTake.Countable(p)) { _status.ForeColor = Ui.Red; _status.Text = p.Name + ": " + DishStock.Refusal(); _scan.Clear(); return; }
            // Add returns the running count: scanning a pack of 6 when 2 are already counted gives
            // 8.
            decimal now = _take.Add(p, add);
            Keep();
            _scan.Clear();
            Fill(p);
            _status.ForeColor = Ui.GreenText;
            _status.Text = L.T("stocktake_scanned", p.Name, Fmt.Qty(now, p.Unit));
        }

        private void CountSelected()
        {
            Product p = Selected;
            if (p == null) return;
            decimal have;
            // For a product that is already counted, the prompt shows that count before the book
            // stock.
            string was = _take.Counts.TryGetValue(p.Id, out have) ? L.T("col_actual") + ": " + Fmt.Qty(have, p.Unit) + "  ·  " : "";
            decimal? v = NumPad.Ask(this, L.T("stocktake_count_title", p.Name), was + L.T("stock") + ": " + Fmt.Qty(p.Stock, p.Unit), p.Fractional, null, decimal.Zero);
            if (v == null) return;
            // A cancelled pad gives null and a negative number is ignored; zero is accepted as a
            // count.
            if (v.Value < 0m) return;
            // Count sets the figure outright, unlike a scan, which adds to it.
            _take.Count(p, v.Value);
            Keep();
            Fill(p);
            _scan.Focus();
        }

        private void ClearSelected()
        {
            Product p = Selected;
            // A product without a count is left alone.
            if (p == null || !_take.Has(p)) return;
            _take.Clear(p);
            Keep();
            Fill(p);
        }

        private void Apply()
        {
            if (_take.Counts.Count == 0) { BigMsg.Info(this, L.T("stocktake_nothing")); return; }
            // The question shows how many products were counted and the money value of their
            // differences.
            if (!BigMsg.Confirm(this, L.T("stocktake_apply_q", _take.Counts.Count, Fmt.MoneyCur(_take.DiffValue(Store.Products))))) return;
            try
            {
                int n = _take.Apply(Store.Products, Host.Stock, Session.Name);
                // Products are saved once Apply has returned how many changed, and only then is
                // the result logged and shown.
                Store.SaveProducts();
                Store.Log("stock take applied by " + Session.Name + ": " + n + " product(s) changed");
                BigMsg.Info(this, L.T("stocktake_applied", n));
                // The form closes only on success; after an error it stays open with the take
                // intact.
                Close();
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
        }

        private void DiscardTake()
        {
            // An empty take is discarded without asking.
            if (_take.Counts.Count > 0 && !BigMsg.Confirm(this, L.T("stocktake_discard_q", _take.Counts.Count))) return;
            // The in-memory counts are emptied too. If Discard throws, the form stays open.
            try { StockTake.Discard(); _take.Counts.Clear(); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
            Close();
        }

        // The counting sheet: every countable product with its book figure and a blank to write in.
        private void PrintSheet()
        {
            Receipt.DocModel doc = new Receipt.DocModel
            {
                Title = L.T("stocktake_title"),
                Subtitle = Fmt.DateTimeShown(Host.Clock.Now),
                HeaderLeft = L.T("name"),
                HeaderRight = L.T("stock") + " / " + L.T("col_actual")
            };
            int n = 0;
            // Uses the same Compare call and counted-only switch as the list, but not the search
            // text, so the sheet can hold rows the list is hiding.
            foreach (StockTake.Line l in _take.Compare(Store.Products, _countedOnly))
            {
                // Uncounted products get a line to write on; counted ones print their count
                // without a unit.
                doc.Rows.Add(new Receipt.DocRow { Left = l.Product.Name, Right = Fmt.Qty(l.Book, l.Product.Unit) + "  " + (l.Counted ? Fmt.Qty(l.Count) : "______") });
                n++;
            }
            doc.TotalLabel = L.T("stock_print_items", n.ToString(Fmt.Inv));
            // The item count goes in the total's label and the value is left empty.
            doc.TotalValue = "";
            try { Receipt.PrintDoc("Stock take", doc); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                // A first Escape in a non-empty scan box only clears it; any other Escape closes
                // the form.
                if (_scan.Focused && _scan.Text.Length > 0) { _scan.Clear(); return true; }
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
