/*
 * Collects goods receipts, lets the owner pick which lot a sale draws from, and lists, counts and
 * prints lots. ReceiveDialog builds its rows from the store's feature switches (packs, cost,
 * expiry, lot tracking), checks the entries and hands them back through out parameters.
 * LotPickForm returns an empty string for the FEFO default, a lot Id for a chosen lot, or null
 * when closed without a choice. LotsForm filters Store.Lots through Shown, which feeds the
 * on-screen list and the printed document built by LotsDoc. StoreLots passes the ILotStore calls
 * straight to Store.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Receipt for goods coming in. Without lot tracking, it takes the quantity, cost and expiry.
    /// With tracking, it also takes the lot's reference.
    /// </summary>
    public class ReceiveDialog : Form
    {
        /// <summary>
        /// Stays 0 until Accept has passed every check, so a cancelled dialog reports 0.
        /// </summary>
        public decimal Qty;
        /// <summary>The lot's supplier cost, when it has one — Decimal.MinusOne when it hasn't.</summary>
        public decimal UnitCost = decimal.MinusOne;
        /// <summary>
        /// DateTime.MinValue means no expiry, either because the expiry row is hidden or because
        /// the box was left blank.
        /// </summary>
        public DateTime Expiry = DateTime.MinValue;
        public string LotRef = "";

        private readonly Product _p;
        /// <summary>
        /// Each box is null when its feature is off (packs, cost, expiry or lot tracking), so
        /// Accept and WithPad test for null before reading one.
        /// </summary>
        private readonly TextBox _qty, _packs, _cost, _packCost, _expiry, _ref;
        private readonly bool _packs_on, _lots_on;
        /// <summary>
        /// Set while one box's handler writes into a derived box; both handlers return at once
        /// while it is set, so a write cannot feed back into another handler.
        /// </summary>
        private bool _sync;

        /// <summary>
        /// The out values are copied whether or not the dialog was accepted, so callers must check
        /// the returned bool. On cancel they hold the field defaults: 0, -1, MinValue and an empty
        /// string.
        /// </summary>
        public static bool Ask(IWin32Window owner, Product p, decimal suggestQty, decimal suggestCost,
                               out decimal qty, out decimal unitCost, out DateTime expiry, out string lotRef)
        {
            using (ReceiveDialog d = new ReceiveDialog(p, suggestQty, suggestCost))
            {
                bool ok = d.ShowDialog(owner) == DialogResult.OK;
                qty = d.Qty;
                unitCost = d.UnitCost;
                expiry = d.Expiry;
                lotRef = d.LotRef;
                return ok;
            }
        }

        /// <summary>
        /// Rows are added top to bottom in this order: heading, stock note, optional tracking note,
        /// packs, pieces, pack cost, piece cost, expiry, lot reference, and buttons. The form
        /// height is derived from how many of these rows were actually added.
        /// </summary>
        private ReceiveDialog(Product p, decimal suggestQty, decimal suggestCost)
        {
            _p = p;
            // The pack row appears only when purchasing is on and the product has a pack size; the
            // lot rows depend only on Store.LotsOn.
            _packs_on = Store.PurchasingOn && p.HasPack;
            _lots_on = Store.LotsOn;
            bool expiry = Store.FieldOn("feat_expiry");

            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            Padding = new Padding(16);

            TableLayoutPanel t = Ui.Table(2, 1);
            Ui.Cols(t, 220, -100);
            // RowCount starts at zero because Head, Note and Row each append one row and take its
            // index from the post-increment.
            t.RowCount = 0;

            Head(t, L.T("receive_qty", p.Name));
            Note(t, L.T("stock") + ": " + Fmt.Qty(p.Stock, p.Unit)
                    + (p.Cost > 0 ? "   ·   " + L.T("cost") + ": " + Fmt.Money(p.Cost) : ""));

            // Warns that receiving this product will switch lot tracking on for it, as
            // LotBook.TurnsTrackingOn decides.
            if (_lots_on && LotBook.TurnsTrackingOn(p))
                Note(t, L.T("lot_tracking_on"));

            if (_packs_on)
            {
                _packs = Num("");
                MainForm.SetCue(_packs, L.T("rcv_packs_cue", p.UnitsPerPack));
                // This handler reads _qty only when it fires. By then the constructor has assigned
                // _qty, because the packs box starts with an empty Text before the handler is
                // attached.
                _packs.TextChanged += (s, e) =>
                {
                    if (_sync) return;
                    _sync = true;
                    decimal n = Fmt.ParseQty(_packs.Text, 0);
                    // Only a positive pack count rewrites the pieces box; clearing the packs box
                    // or typing 0 leaves whatever pieces were already entered.
                    if (n > 0) _qty.Text = Fmt.Qty(Packs.Pieces(p, n));
                    _sync = false;
                };
                Row(t, L.T("rcv_packs"), WithPad(_packs, false, L.T("rcv_packs")));
            }

            // A suggested quantity of 0 or less leaves the box blank instead of showing 0.
            _qty = Num(suggestQty > 0 ? Fmt.Qty(suggestQty) : "");
            Row(t, L.T("rcv_pieces"), WithPad(_qty, p.Fractional, L.T("rcv_pieces")));

            if (Store.FieldOn("feat_cost"))
            {
                if (_packs_on)
                {
                    _packCost = Num("");
                    MainForm.SetCue(_packCost, L.T("rcv_pack_cost_cue"));
                    _packCost.TextChanged += (s, e) =>
                    {
                        if (_sync) return;
                        _sync = true;
                        // The -1 default marks an unreadable entry and leaves the piece cost
                        // unchanged, while a pack cost of 0 still writes a piece cost.
                        decimal n = Fmt.ParseMoney(_packCost.Text, -1);
                        if (n >= 0) _cost.Text = Fmt.Money(Packs.PieceCost(n, p.UnitsPerPack));
                        _sync = false;
                    };
                    Row(t, L.T("rcv_pack_cost"), WithPad(_packCost, true, L.T("rcv_pack_cost")));
                }
                // A suggested cost of 0 is shown, but a negative one leaves the box blank, because
                // -1 means no known cost.
                _cost = Num(suggestCost >= 0 ? Fmt.Money(suggestCost) : "");
                MainForm.SetCue(_cost, L.T("rcv_cost_cue"));
                Row(t, L.T("rcv_piece_cost"), WithPad(_cost, true, L.T("rcv_piece_cost")));
            }

            if (expiry)
            {
                TableLayoutPanel row = Ui.Table(2, 1);
                Ui.Cols(row, -100, 70);
                _expiry = Num("");
                MainForm.SetCue(_expiry, L.T("no_expiry"));
                row.Controls.Add(_expiry, 0, 0);
                Button b = Ui.Btn("📅", 12, Ui.LightGray, Ui.Text, (s, e) =>
                {
                    // The picker opens on whatever date the box currently parses to; on cancel (no
                    // value) the box keeps its text.
                    DateTime? d2 = DatePickForm.Ask(this, L.T("expiry"), Fmt.ParseDate(_expiry.Text), true);
                    if (d2.HasValue) _expiry.Text = Fmt.DateOrEmpty(d2.Value);
                });
                b.Dock = DockStyle.Fill;
                row.Controls.Add(b, 1, 0);
                // The same row is labelled as the lot's expiry when lot tracking is on, since the
                // date is then stored on the lot.
                Row(t, _lots_on ? L.T("lot_expiry") : L.T("expiry"), row);
            }

            if (_lots_on)
            {
                _ref = Num("");
                MainForm.SetCue(_ref, L.T("lot_ref_cue"));
                TableLayoutPanel row = Ui.Table(2, 1);
                Ui.Cols(row, -100, 70);
                row.Controls.Add(_ref, 0, 0);
                Row(t, L.T("lot_ref"), row);
            }

            TableLayoutPanel ok = Ui.Table(2, 1);
            Ui.Cols(ok, -55, -45);
            Button a = Ui.Btn(L.T("receive"), 14, Ui.Green, Color.White, (s, e) => Accept());
            a.Dock = DockStyle.Fill;
            Button c = Ui.Btn(L.T("cancel"), 14, Ui.Gray, Color.White,
                (s, e) => { DialogResult = DialogResult.Cancel; });
            c.Dock = DockStyle.Fill;
            ok.Controls.Add(a, 0, 0);
            ok.Controls.Add(c, 1, 0);
            // The button row is 64 high while every other row is 48, and it spans both columns.
            int lr = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            t.Controls.Add(ok, 0, lr);
            t.SetColumnSpan(ok, 2);

            t.Dock = DockStyle.Fill;
            Controls.Add(t);
            // Height counts 48 per row plus margins. With a heading, the stock note, pieces, piece
            // cost and the button row, RowCount is 5, so the height is 32 + 240 + 24 = 296.
            ClientSize = new Size(640, 32 + 48 * t.RowCount + 24);
            AcceptButton = a;
            CancelButton = c;
        }

        /// <summary>
        /// Each check shows a message and returns without closing the dialog, so the public fields
        /// are written only once every entry is valid.
        /// </summary>
        private void Accept()
        {
            decimal q = Fmt.ParseQty(_qty.Text, 0);
            // Whole-unit products drop the fraction before the positivity check. An entry of 2.7
            // becomes 2, and 0.4 becomes 0, which is rejected.
            if (!_p.Fractional) q = Math.Truncate(q);
            if (q <= 0) { BigMsg.Info(this, L.T("rcv_qty_required")); return; }

            // A blank cost box is allowed and means no cost. Only non-blank text that ParseMoney
            // cannot read is refused.
            if (_cost != null && !Fmt.IsBlank(_cost.Text)
                              && Fmt.ParseMoney(_cost.Text, decimal.MinValue) == decimal.MinValue)
            { BigMsg.Info(this, L.T("bad_number", _cost.Text.Trim())); return; }

            // A blank box parses to a value that is accepted as no expiry; non-blank text that
            // comes back as MinValue is treated as an unreadable date.
            DateTime exp = _expiry == null ? DateTime.MinValue : Fmt.ParseDate(_expiry.Text);
            if (_expiry != null && !Fmt.IsBlank(_expiry.Text) && exp == DateTime.MinValue)
            { BigMsg.Info(this, L.T("bad_date")); return; }

            Qty = q;
            // A blank or missing cost box gives -1, and the ceiling check below runs only for a
            // cost of 0 or more.
            UnitCost = _cost != null && !Fmt.IsBlank(_cost.Text) ? Fmt.ParseMoney(_cost.Text, -1) : -1;
            Expiry = exp;
            LotRef = _ref != null ? _ref.Text.Trim() : "";

            /*
             * A receipt that prices the product above its ceiling is something the
             * owner told the till not to do — so the till says so, before the stock is in.
             */
            if (UnitCost >= 0)
            {
                // The confirmation is shown here, and the dialog then closes with OK in every
                // case, so the receipt goes ahead after the warning.
                CostRise rise = StockAlertsDesk.Check(_p, UnitCost);
                if (rise != null) StockAlertsDesk.Confirm(this, _p, rise);
            }

            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Head, Note and Row all append a fixed 48-high row; Head and Note span both columns,
        /// while Row puts its label in column 0 and fills column 1 with the control.
        /// </summary>
        private static void Head(TableLayoutPanel t, string text)
        {
            int r = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            Label l = Ui.Lbl(text, 16, true, ContentAlignment.MiddleCenter);
            l.AutoEllipsis = true;
            t.Controls.Add(l, 0, r);
            t.SetColumnSpan(l, 2);
        }

        private static void Note(TableLayoutPanel t, string text)
        {
            int r = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            Label l = Ui.Lbl(text, 11, false, ContentAlignment.MiddleCenter);
            l.ForeColor = Ui.Gray;
            t.Controls.Add(l, 0, r);
            t.SetColumnSpan(l, 2);
        }

        private static void Row(TableLayoutPanel t, string label, Control c)
        {
            int r = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            t.Controls.Add(Ui.Lbl(label, 13, false, ContentAlignment.MiddleLeft), 0, r);
            c.Dock = DockStyle.Fill;
            t.Controls.Add(c, 1, r);
        }

        /// <summary>
        /// Every entry box, including the lot reference, uses this large-font box with
        /// right-to-left forced off so that numbers read left to right.
        /// </summary>
        private static TextBox Num(string value)
        {
            return new TextBox { Font = Ui.F(14), Dock = DockStyle.Fill, Text = value,
                                 RightToLeft = RightToLeft.No, Margin = new Padding(0, 4, 0, 4) };
        }

        /// <summary>
        /// The number, and the numpad for it. Cost boxes take money, the rest quantities;
        /// whole-number boxes drop the fraction.
        /// </summary>
        private Control WithPad(TextBox box, bool decimals, string title)
        {
            TableLayoutPanel row = Ui.Table(2, 1);
            Ui.Cols(row, -100, 70);
            row.Controls.Add(box, 0, 0);
            Button pad = Ui.Btn("123", 11, Ui.LightGray, Ui.Text, (s, e) =>
            {
                // The pad opens empty and does not prefill from the box; closing it without a
                // value leaves the box untouched.
                decimal? v = NumPad.Ask(this, title, "", decimals, null, 0);
                if (v == null) return;
                // Money formatting goes only to the two cost boxes, recognised by reference. Other
                // decimal boxes get quantity format, and whole-number boxes truncate first, so 3.9
                // becomes 3.
                box.Text = decimals
                    ? (box == _cost || box == _packCost ? Fmt.Money(v.Value) : Fmt.Qty(v.Value))
                    : Fmt.Qty(Math.Truncate(v.Value));
            });
            pad.Dock = DockStyle.Fill;
            row.Controls.Add(pad, 1, 0);
            return row;
        }

        /// <summary>
        /// Escape cancels even while focus sits in a text box, before the box can consume the key.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>
    /// Which open lot a sale takes from — entered by the owner when the open lot isn't the one
    /// that was sold. The default is FEFO, which is nearly always what just happened.
    /// </summary>
    public class LotPickForm : Form
    {
        /// <summary>
        /// Stays null unless Take runs, which is how Pick tells a cancel apart from the FEFO row's
        /// empty Tag.
        /// </summary>
        private string _result;

        /// <summary>
        /// Returns null on cancel or Escape, an empty string for the automatic FEFO choice, and
        /// otherwise the chosen lot's Id.
        /// </summary>
        public static string Pick(IWin32Window owner, Product p, string current)
        {
            using (LotPickForm f = new LotPickForm(p, current))
            {
                f.ShowDialog(owner);
                return f._result;
            }
        }

        private LotPickForm(Product p, string current)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            Padding = new Padding(16);
            ClientSize = new Size(640, 460);

            TableLayoutPanel t = Ui.Table(1, 3);
            Ui.Rows(t, 50, -100, 60);

            Label head = Ui.Lbl(L.T("lot_pick_title", p.Name), 16, true, ContentAlignment.MiddleCenter);
            head.AutoEllipsis = true;
            t.Controls.Add(head, 0, 0);

            ListView lv = Ui.BigList(13, 40);
            lv.Columns.Add(L.T("lot_ref"), 230);
            lv.Columns.Add(L.T("expiry_short"), 130, HorizontalAlignment.Center);
            lv.Columns.Add(L.T("stock"), 90, HorizontalAlignment.Center);
            lv.Columns.Add(L.T("supplier"), 140);

            DateTime today = Host.Clock.Today;
            // The first row is the automatic FEFO choice; its empty Tag is what Take returns for
            // it.
            ListViewItem auto = new ListViewItem(L.T("lot_fefo"));
            auto.SubItems.Add(""); auto.SubItems.Add(""); auto.SubItems.Add("");
            auto.Tag = "";
            auto.Font = Ui.F(13, true);
            lv.Items.Add(auto);

            foreach (Lot l in Store.LotsOf(p))
            {
                ListViewItem it = new ListViewItem(Fmt.IsBlank(l.Ref) ? "—" : l.Ref);
                it.SubItems.Add(l.HasExpiry ? Fmt.Date(l.Expiry) : "-");
                it.SubItems.Add(Fmt.Qty(l.Qty, p.Unit));
                it.SubItems.Add(l.SupplierName);
                // Expired lots are red; lots expiring within the store's warning days are orange.
                // The expired test comes first, so an expired lot is never orange.
                if (l.Expired(today)) it.ForeColor = Ui.Red;
                else if (l.ExpiringWithin(Store.ExpiryWarnDays(), today)) it.ForeColor = Ui.OrangeText;
                it.Tag = l.Id;
                if (l.Id == current) it.Selected = true;
                lv.Items.Add(it);
            }
            if (lv.SelectedItems.Count == 0) auto.Selected = true;
            lv.DoubleClick += (s, e) => Take(lv);
            t.Controls.Add(lv, 0, 1);

            TableLayoutPanel ok = Ui.Table(2, 1);
            Ui.Cols(ok, -55, -45);
            Button a = Ui.Btn(L.T("ok"), 14, Ui.Green, Color.White, (s, e) => Take(lv));
            a.Dock = DockStyle.Fill;
            Button b = Ui.Btn(L.T("cancel"), 14, Ui.Gray, Color.White, (s, e) => Close());
            b.Dock = DockStyle.Fill;
            ok.Controls.Add(a, 0, 0);
            ok.Controls.Add(b, 1, 0);
            t.Controls.Add(ok, 0, 2);

            Controls.Add(t);
            CancelButton = b;
            AcceptButton = a;
        }

        /// <summary>
        /// OK with nothing selected does nothing and keeps the form open; otherwise the selected
        /// row's Tag becomes the result.
        /// </summary>
        private void Take(ListView lv)
        {
            if (lv.SelectedItems.Count == 0) return;
            _result = (string)lv.SelectedItems[0].Tag;
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>
    /// The lots themselves. Search by name or reference, which lots are expiring, one lot's
    /// history, a count of the lot on the shelf, and printed lists of them.
    /// </summary>
    public class LotsForm : Form
    {
        private readonly ListView _lv;
        private readonly Product _only;
        private readonly TextBox _search;
        private readonly Label _head;
        /// <summary>
        /// Read once when the form is built, so a changed warning period shows up only in a newly
        /// opened form.
        /// </summary>
        private readonly int _days = Store.ExpiryWarnDays();
        private bool _expiringOnly;

        public LotsForm() : this(null, false) { }

        /// <summary>
        /// A non-null product limits every list, count and print to that product's lots, and
        /// expiringOnly sets the starting state of the expiring toggle.
        /// </summary>
        public LotsForm(Product only, bool expiringOnly)
        {
            _only = only;
            _expiringOnly = expiringOnly;

            Ui.Setup(this, true);
            Text = L.T("lots") + (only != null ? " - " + only.Name : "");

            TableLayoutPanel t = Ui.Table(2, 3);
            Ui.Cols(t, -100, 240);
            Ui.Rows(t, 56, -100, 70);
            t.Padding = new Padding(8);

            _search = new TextBox();
            _search.Font = Ui.F(14);
            _search.Dock = DockStyle.Fill;
            _search.Margin = new Padding(0, 0, 0, 6);
            MainForm.SetCue(_search, L.T("lot_search_cue"));
            // Every keystroke refills the list through Shown.
            _search.TextChanged += (s, e) => Fill();
            t.Controls.Add(_search, 0, 0);

            _head = Ui.Lbl("", 11, true, ContentAlignment.MiddleLeft);
            _head.ForeColor = Ui.Gray;
            _head.AutoEllipsis = true;
            t.Controls.Add(_head, 1, 0);

            _lv = Ui.BigList(12, 34);
            _lv.Columns.Add(L.T("name"), 220);
            _lv.Columns.Add(L.T("lot_ref"), 190);
            _lv.Columns.Add(L.T("expiry_short"), 120, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("stock"), 90, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("lot_received"), 90, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("cost"), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("stock_value"), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("supplier"), 150);
            _lv.Columns.Add(L.T("rv_date"), 110, HorizontalAlignment.Center);
            _lv.DoubleClick += (s, e) => ShowMoves();
            t.Controls.Add(_lv, 0, 1);

            TableLayoutPanel side = Ui.Table(1, 8);
            Ui.Rows(side, 66, 66, 66, 66, 66, 66, -100, 66);
            side.Margin = new Padding(8, 0, 0, 0);

            Button exp = Side(L.T("lot_expiring_btn"), _expiringOnly ? Ui.Orange : Ui.Dark,
                              null);
            // The button colour tracks the toggle, orange while only expiring lots are listed.
            exp.Click += (s, e) =>
            {
                _expiringOnly = !_expiringOnly;
                exp.BackColor = _expiringOnly ? Ui.Orange : Ui.Dark;
                Fill();
            };
            side.Controls.Add(exp, 0, 0);
            side.Controls.Add(Side(L.T("lot_count"), Ui.Blue, (s, e) => CountSelected()), 0, 1);
            side.Controls.Add(Side(L.T("lot_moves"), Ui.Gray, (s, e) => ShowMoves()), 0, 2);
            side.Controls.Add(Side(L.T("lot_print_stock"), Ui.Blue, (s, e) => Print(false)), 0, 3);
            side.Controls.Add(Side(L.T("lot_print_expiring"), Ui.Orange, (s, e) => Print(true)), 0, 4);
            side.Controls.Add(Side(L.T("close"), Ui.Red, (s, e) => Close()), 0, 7);
            t.Controls.Add(side, 1, 1);

            Label note = Ui.Lbl(L.T("lots_note"), 10, false, ContentAlignment.MiddleLeft);
            note.ForeColor = Ui.Gray;
            note.AutoEllipsis = true;
            t.Controls.Add(note, 0, 2);
            t.SetColumnSpan(note, 2);

            Controls.Add(t);
            Fill();
        }

        private static Button Side(string text, Color c, EventHandler click)
        {
            Button b = Ui.Btn(text, 12, c, Color.White, click);
            b.Dock = DockStyle.Fill;
            return b;
        }

        /// <summary>
        /// Starts from either the expiring lots or the open lots, then drops lots of other products
        /// when one is fixed, then applies the search. List and print both use this, so they always
        /// agree.
        /// </summary>
        private List<Lot> Shown()
        {
            DateTime today = Host.Clock.Today;
            List<Lot> all = _expiringOnly
                ? Lots.Expiring(Store.Lots, _days, today) : Lots.OpenLots(Store.Lots);
            string q = _search.Text.Trim();
            List<Lot> outl = new List<Lot>();
            foreach (Lot l in all)
            {
                if (_only != null && l.ProductId != _only.Id) continue;
                Product p = Store.FindById(l.ProductId);
                // An empty query keeps everything. Otherwise a lot stays if its reference contains
                // the query, ignoring case, or if its product matches through AltNames; a lot
                // whose product is missing can only match by reference.
                if (q.Length > 0 && l.Ref.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0
                    && !(p != null && AltNames.Matches(p, q))) continue;
                outl.Add(l);
            }
            return outl;
        }

        /// <summary>
        /// Rebuilds every row inside BeginUpdate/EndUpdate and sums quantity and value over the
        /// rows shown, so the heading totals follow the current filter.
        /// </summary>
        private void Fill()
        {
            DateTime today = Host.Clock.Today;
            _lv.BeginUpdate();
            _lv.Items.Clear();
            decimal qty = 0, value = 0;
            foreach (Lot l in Shown())
            {
                Product p = Store.FindById(l.ProductId);
                ListViewItem it = new ListViewItem(p != null ? p.Name : l.ProductId);
                it.SubItems.Add(Fmt.IsBlank(l.Ref) ? "-" : l.Ref);
                it.SubItems.Add(l.HasExpiry ? Fmt.Date(l.Expiry) : "-");
                it.SubItems.Add(Fmt.Qty(l.Qty, p != null ? p.Unit : ""));
                it.SubItems.Add(Fmt.Qty(l.Received));
                // Cost and value show a dash when the unit cost is 0 or less, but the heading
                // total still adds l.Value for those lots.
                it.SubItems.Add(l.UnitCost > 0 ? Fmt.Money(l.UnitCost) : "-");
                it.SubItems.Add(l.UnitCost > 0 ? Fmt.Money(l.Value) : "-");
                it.SubItems.Add(l.SupplierName);
                it.SubItems.Add(l.Time > DateTime.MinValue ? Fmt.Date(l.Time) : "-");
                if (l.Expired(today)) it.ForeColor = Ui.Red;
                else if (l.ExpiringWithin(_days, today)) it.ForeColor = Ui.OrangeText;
                it.Tag = l;
                _lv.Items.Add(it);
                qty += l.Qty;
                value += l.Value;
            }
            _lv.EndUpdate();

            // Only a single-product view reports stock that sits in no lot, and only when that
            // amount is non-zero.
            string unlotted = "";
            if (_only != null)
            {
                decimal u = Lots.Unlotted(_only, Store.LotsOf(_only));
                if (u != 0) unlotted = "   ·   " + L.T("lot_unlotted", Fmt.Qty(u));
            }
            _head.Text = L.T("lots_head", _lv.Items.Count, Fmt.Qty(qty), Fmt.MoneyCur(value)) + unlotted;
        }

        private Lot Selected
        {
            // Rows carry their Lot in Tag, so the first selected row gives the lot directly, and
            // no selection gives null.
            get { return _lv.SelectedItems.Count > 0 ? _lv.SelectedItems[0].Tag as Lot : null; }
        }

        /// <summary>
        /// Does nothing when no lot is selected, when its product is gone, when the pad is
        /// cancelled, or when the count is negative; a count of 0 is accepted.
        /// </summary>
        private void CountSelected()
        {
            Lot l = Selected;
            if (l == null) return;
            Product p = Store.FindById(l.ProductId);
            if (p == null) return;
            decimal? v = NumPad.Ask(this, L.T("lot_count_title", p.Name, l.Label),
                                    L.T("stock") + ": " + Fmt.Qty(l.Qty, p.Unit), p.Fractional);
            if (v == null) return;
            // Whole-unit products drop the fraction, so a count of 4.6 is recorded as 4.
            decimal counted = p.Fractional ? v.Value : Math.Truncate(v.Value);
            if (counted < 0) return;
            try
            {
                /*
                 * The lot is counted on its own — with its reference on it — under one stamp.
                 */
                DateTimeOffset now;
                // One stamp both orders the event and numbers the reference, giving text like
                // stocktake:lot L1#42 for sequence 42.
                Stamp stamp = ZalteRio.Events.Take(out now);
                decimal done = LotBook.Count(p, l, counted,
                    "stocktake:lot " + l.Label + "#" + stamp.Seq.ToString(Fmt.Inv),
                    Session.Name, stamp);
                Store.SaveProducts();
                // A count that matches the lot's stock returns 0 and writes no log line, though
                // products are still saved.
                if (done != 0) Store.Log("lot counted: " + p.Name + " " + l.Label + " " + Fmt.Qty(done));
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
            }
            // Refreshes after both success and failure, so the list shows whatever LotBook left in
            // place.
            Fill();
        }

        /// <summary>
        /// Shows a text summary rather than a form: the product and lot, received against current
        /// quantity, then at most 14 matching moves.
        /// </summary>
        private void ShowMoves()
        {
            Lot l = Selected;
            if (l == null) return;
            Product p = Store.FindById(l.ProductId);
            StringBuilder b = new StringBuilder();
            b.Append(p != null ? p.Name : l.ProductId).Append(" — ").Append(l.Label).Append('\n');
            b.Append(L.T("lot_moves_head", Fmt.Qty(l.Received), Fmt.Qty(l.Qty))).Append("\n\n");

            List<LotMove> all = Store.LoadLotMoves();
            int n = 0;
            DateTimeOffset when;
            // Walks the loaded moves from the end backwards and stops after 14 moves for this lot,
            // so the lines come out in reverse list order.
            for (int i = all.Count - 1; i >= 0 && n < 14; i--)
            {
                LotMove m = all[i];
                if (m.LotId != l.Id) continue;
                // A stamp that cannot give a time prints an empty time column instead of failing.
                string at = m.Stamp.TryAt(out when) ? Fmt.DateTime(Stamps.Local(when)) : "";
                b.Append(at).Append("  ")
                 .Append(m.Delta > 0 ? "+" : "").Append(Fmt.Qty(m.Delta)).Append("  ")
                 .Append(L.Has("mv_" + m.Kind) ? L.T("mv_" + m.Kind) : m.Kind).Append("  ")
                 .Append(m.Ref).Append('\n');
                n++;
            }
            if (n == 0) b.Append(L.T("lot_no_moves"));
            BigMsg.Info(this, b.ToString().TrimEnd());
        }

        /// <summary>
        /// Swaps the expiring flag only around the Shown call, so the printout can differ from the
        /// on-screen mode while the search and product filters still apply. The flag is restored
        /// before printing starts.
        /// </summary>
        private void Print(bool expiring)
        {
            bool was = _expiringOnly;
            _expiringOnly = expiring;
            List<Lot> all = Shown();
            _expiringOnly = was;
            Receipt.DocModel m = LotsDoc(all, expiring, _days);
            try { Receipt.PrintDoc(expiring ? "Expiring lots" : "Stock by lot", m); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
        }

        /// <summary>
        /// Builds the printable list: a bold product line whenever the product name differs from
        /// the previous lot, then one indented row per lot, with the quantity and value totals at
        /// the end.
        /// </summary>
        public static Receipt.DocModel LotsDoc(List<Lot> list, bool expiring, int days)
        {
            Receipt.DocModel m = new Receipt.DocModel();
            m.Title = expiring ? L.T("lot_report_expiring", days) : L.T("lot_report_stock");
            m.Subtitle = Fmt.DateTime(Host.Clock.Now);
            m.HeaderLeft = L.T("name") + " / " + L.T("lot_ref");
            m.HeaderRight = L.T("expiry_short") + " · " + L.T("stock");
            string last = null;
            decimal qty = 0, value = 0;
            DateTime today = Host.Clock.Today;
            foreach (Lot l in list)
            {
                Product p = Store.FindById(l.ProductId);
                string name = p != null ? p.Name : l.ProductId;
                // Grouping compares with the previous row only, so lots of one product that are
                // not next to each other in the list get a second heading.
                if (name != last)
                {
                    m.Rows.Add(new Receipt.DocRow { Left = name, Bold = true });
                    last = name;
                }
                Receipt.DocRow r = new Receipt.DocRow();
                // A lot without a reference is named by its receipt date, and the supplier is
                // appended only when it is non-empty.
                r.Left = "   " + (Fmt.IsBlank(l.Ref) ? Fmt.Date(l.Time) : l.Ref)
                         + (l.SupplierName.Length > 0 ? "  " + l.SupplierName : "");
                // An expired lot's date gets a trailing " !", since print has no colour to mark
                // it.
                r.Right = (l.HasExpiry ? Fmt.Date(l.Expiry) + (l.Expired(today) ? " !" : "") : "-")
                         + "  " + Fmt.Qty(l.Qty, p != null ? p.Unit : "");
                m.Rows.Add(r);
                qty += l.Qty;
                value += l.Value;
            }
            // An empty list still prints one explanatory row, and the totals below it are zero.
            if (list.Count == 0)
                m.Rows.Add(new Receipt.DocRow { Left = L.T("no_expiring") });
            m.TotalLabel = L.T("lots_total", Fmt.Qty(qty));
            m.TotalValue = Fmt.MoneyCur(value);
            return m;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>The lots as Store keeps them.</summary>
    public sealed class StoreLots : ILotStore
    {
        /// <summary>
        /// Each member delegates to the matching Store member and keeps no state of its own.
        /// </summary>
        public List<Lot> Lots { get { return Store.Lots; } }
        public void SaveLots() { Store.SaveLots(); }
        public void AppendLotMove(LotMove m) { Store.AppendLotMove(m); }
    }
}
