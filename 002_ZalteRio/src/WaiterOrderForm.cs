/*
 * Builds a touch ordering screen for one table spot: a top bar with the spot and a guest counter,
 * a left area with search, category buttons and product tiles, and a right basket with per-line
 * controls, an order note, the total and a review button. Typing restarts a 180 ms timer, and its
 * tick rebuilds the tiles from WaiterDesk.Products for the current category and search text. A
 * tile tap runs Tap, which may ask for a variant, options and a weighed quantity, then merges into
 * or appends to _lines. Every basket change ends in RefreshBasket, which rebuilds the rows from
 * _lines and recomputes the total and count. Review passes the lines, guests and note to a review
 * dialog and closes this form once it reports sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // Tablet ordering screen: one tap per item, pictures when the store
    // allows them, categories + search for big menus, and a basket that
    // stays reachable while you scroll.
    public class WaiterOrderForm : Form
    {
        readonly WaiterSpot _spot;
        /// <summary>
        /// Basket contents; the basket rows are always rebuilt from this list, so it is the single
        /// source of truth for totals and counts.
        /// </summary>
        readonly List<WaiterLine> _lines = new List<WaiterLine>();
        /// <summary>
        /// Pool of product tile buttons reused across searches; it only grows, and tiles beyond the
        /// current result count are hidden with a null Tag.
        /// </summary>
        readonly List<Button> _tiles = new List<Button>();
        readonly TextBox _search, _note;
        readonly FlowLayoutPanel _cats, _grid, _basket;
        readonly Label _guestsShown, _total, _count, _empty, _hint;
        readonly Button _review;
        readonly System.Windows.Forms.Timer _typing;
        /// <summary>
        /// Selected category; null means the "all" button, which is also the starting state.
        /// </summary>
        string _category;
        int _guests;
        /// <summary>
        /// Set to true only after the review dialog reports the order was sent, just before this
        /// form closes.
        /// </summary>
        public bool Sent;
        const int TileGap = 10;

        internal WaiterOrderForm(WaiterSpot spot)
        {
            _spot = spot;
            // A busy spot whose held bill already records guests starts from that count and is
            // locked; anything else starts at 1 guest and stays editable.
            _guests = spot.Busy && spot.Held.Guests > 0 ? spot.Held.Guests : 1;
            bool locked = spot.Busy && spot.Held.Guests > 0;
            Ui.Setup(this, true);
            Text = L.T("wo_title");

            var root = Ui.Table(1, 2);
            Ui.Rows(root, 70, -100);

            // ---- top bar: the spot; guest counter unless a sent bill set it
            var top = Ui.Table(6, 1);
            // Six columns: a stretching title, an auto-sized label (0f), the minus button, the
            // count, the plus button and the change-table button.
            Ui.Cols(top, -100f, 0f, 66f, 90f, 66f, 170f);
            top.BackColor = Ui.Panel;
            top.Padding = new Padding(TileGap, 6, TileGap, 6);
            top.Controls.Add(Ui.Lbl(L.T("wo_title") + "  ·  " + spot.Label, 18, true, ContentAlignment.MiddleLeft), 0, 0);
            var ll = Ui.Lbl(L.T("wo_guests"), 14, false, ContentAlignment.MiddleCenter);
            ll.AutoSize = true;
            ll.Margin = new Padding(8, 14, 8, 0);
            top.Controls.Add(ll, 1, 0);
            var dn = Ui.Btn("−", 22, Ui.LightGray, Ui.Text, delegate { SetGuests(_guests - 1); });
            dn.Dock = DockStyle.Fill;
            dn.Enabled = !locked;
            top.Controls.Add(dn, 2, 0);
            _guestsShown = Ui.Lbl("", 20, true, ContentAlignment.MiddleCenter);
            if (!locked) _guestsShown.Click += delegate { AskGuests(); };
            top.Controls.Add(_guestsShown, 3, 0);
            var up = Ui.Btn("+", 22, Ui.LightGray, Ui.Text, delegate { SetGuests(_guests + 1); });
            up.Dock = DockStyle.Fill;
            up.Enabled = !locked;
            top.Controls.Add(up, 4, 0);
            var back = Ui.Btn(L.T("wo_change_table"), 13, Ui.Gray, Ui.On(Ui.Gray), delegate { Leave(); });
            back.Dock = DockStyle.Fill;
            top.Controls.Add(back, 5, 0);
            // Escape triggers the same Leave path as the button, so a non-empty basket still asks
            // before closing.
            CancelButton = back;
            root.Controls.Add(top, 0, 0);

            // ---- left: search, categories, tiles; right: basket
            var body = Ui.Table(2, 1);
            // The basket column is a fixed 430 px; the product area takes the rest, so tile
            // columns follow the window width.
            Ui.Cols(body, -100f, 430f);
            var left = Ui.Table(1, 3);
            Ui.Rows(left, 60, 70, -100);
            left.Padding = new Padding(8);

            _search = new TextBox { Font = Ui.F(18, false), Dock = DockStyle.Fill };
            MainForm.SetCue(_search, L.T("wo_search"));
            // Debounced: one pass per pause, big catalog or not.
            _typing = new System.Windows.Forms.Timer { Interval = 180 };
            // Stopping first makes the tick fire once per pause instead of repeating every 180 ms.
            _typing.Tick += delegate { _typing.Stop(); ShowTiles(); };
            // Each keystroke restarts the countdown, so ShowTiles runs only after 180 ms without
            // typing.
            _search.TextChanged += delegate { _typing.Stop(); _typing.Start(); };
            var sr = Ui.Table(2, 1);
            Ui.Cols(sr, -100f, 64f);
            sr.Controls.Add(_search, 0, 0);
            var sk = Ui.Btn("⌨", 16, Ui.LightGray, Ui.Text, delegate { Keyboard(_search); });
            sk.Dock = DockStyle.Fill;
            sr.Controls.Add(sk, 1, 0);
            left.Controls.Add(sr, 0, 0);

            _cats = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false,
                RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No };
            left.Controls.Add(_cats, 0, 1);

            _grid = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true,
                RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No };
            left.Controls.Add(_grid, 0, 2);
            body.Controls.Add(left, 0, 0);

            var right = Ui.Table(1, 6);
            // Rows: header, basket list (stretching), notes label, note box, total and hint,
            // review button.
            Ui.Rows(right, 46, -100, 28, 86, 46, 74);
            right.BackColor = Ui.Panel;
            right.Padding = new Padding(TileGap);
            var bh = Ui.Table(2, 1);
            Ui.Cols(bh, -100f, 0f);
            bh.Controls.Add(Ui.Lbl(L.T("wo_basket"), 15, true, ContentAlignment.MiddleLeft), 0, 0);
            _count = Ui.Lbl("0", 15, true, ContentAlignment.MiddleRight);
            _count.AutoSize = true;
            _count.Margin = new Padding(0, TileGap, 4, 0);
            bh.Controls.Add(_count, 1, 0);
            right.Controls.Add(bh, 0, 0);
            var bw = new Panel { Dock = DockStyle.Fill };
            _basket = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No };
            _empty = Ui.Lbl(L.T("wo_empty"), 14, false, ContentAlignment.MiddleCenter);
            _empty.Dock = DockStyle.Fill;
            _empty.ForeColor = Ui.Gray;
            bw.Controls.Add(_basket);
            // The empty label and the basket list share one panel; RefreshBasket shows exactly one
            // of them.
            bw.Controls.Add(_empty);
            right.Controls.Add(bw, 0, 1);
            var nr = Ui.Table(2, 1);
            Ui.Cols(nr, -100f, 60f);
            nr.Controls.Add(Ui.Lbl(L.T("wo_notes"), 12, true, ContentAlignment.MiddleLeft), 0, 0);
            right.Controls.Add(nr, 0, 2);
            _note = new TextBox { Font = Ui.F(14, false), Dock = DockStyle.Fill, Multiline = true,
                MaxLength = 500 };
            _note.ScrollBars = ScrollBars.Vertical;
            right.Controls.Add(_note, 0, 3);
            var nk = Ui.Btn("⌨", 12, Ui.LightGray, Ui.Text, delegate { Keyboard(_note); });
            nk.Dock = DockStyle.Fill;
            nk.Margin = new Padding(0);
            nr.Controls.Add(nk, 1, 0);
            var sum = Ui.Table(2, 1);
            Ui.Cols(sum, -100f, 0f);
            _hint = Ui.Lbl("", 11);
            _hint.ForeColor = Ui.Red;
            sum.Controls.Add(_hint, 0, 0);
            _total = Ui.Lbl("", 18, true, ContentAlignment.MiddleRight);
            _total.AutoSize = true;
            _total.Margin = new Padding(0, 6, 4, 0);
            sum.Controls.Add(_total, 1, 0);
            right.Controls.Add(sum, 0, 4);
            _review = Ui.Btn(L.T("wo_review"), 18, Ui.Green, Ui.On(Ui.Green), delegate { Review(); });
            _review.Dock = DockStyle.Fill;
            right.Controls.Add(_review, 0, 5);
            body.Controls.Add(right, 1, 0);
            root.Controls.Add(body, 0, 1);

            Controls.Add(root);
            ShowGuests();
            FillCats();
            RefreshBasket();
            // Tiles are built on Load rather than here, so TileSize reads the grid's laid-out
            // width instead of its initial size.
            Load += delegate { ShowTiles(); };
            // Resizing only resizes existing tiles; it does not re-query products.
            _grid.Resize += delegate { SizeTiles(); };
        }

        static void Keyboard(TextBox box)
        {
            // Opening the on-screen keyboard can fail on a machine without it; the error is logged
            // and the box is still focused so typing works.
            try { Process.Start("osk.exe"); } catch (Exception ex) { Store.Log(ex); }
            box.Focus();
        }

        void ShowGuests() { _guestsShown.Text = _guests.ToString(Fmt.Inv); }
        /// <summary>
        /// Clamps to 1..500; for example 0 becomes 1 and 750 becomes 500.
        /// </summary>
        void SetGuests(int n) { _guests = Math.Max(1, Math.Min(500, n)); ShowGuests(); }
        void AskGuests()
        {
            decimal? v = NumPad.Ask(this, L.T("wo_guests"), _spot.Label, false, null, 0);
            // The cast drops any fraction, so 3.9 becomes 3 before clamping.
            if (v != null) SetGuests((int)v.Value);
        }

        void FillCats()
        {
            _cats.SuspendLayout();
            // Old category buttons are disposed and recreated so the highlight follows the newly
            // selected category.
            Ui.DisposeChildren(_cats);
            _cats.Controls.Add(CatBtn(L.T("all"), null));
            foreach (string c in WaiterDesk.Categories()) _cats.Controls.Add(CatBtn(c, c));
            _cats.ResumeLayout();
        }

        Button CatBtn(string text, string cat)
        {
            bool on = cat == _category;
            var b = Ui.Btn(text, 14, on ? Ui.Blue : Ui.LightGray, on ? Ui.On(Ui.Blue) : Ui.Text, null);
            b.AutoSize = true;
            b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.MinimumSize = new Size(100, 54);
            b.Padding = new Padding(TileGap, 0, TileGap, 0);
            b.Margin = new Padding(3);
            b.UseMnemonic = false;
            // Selecting a category rebuilds the category row to move the highlight and refreshes
            // the tiles with the new filter.
            b.Click += delegate { _category = cat; FillCats(); ShowTiles(); };
            return b;
        }

        Size TileSize()
        {
            int usable = _grid.ClientSize.Width - 24;
            // At least two columns, each aiming at about 170 px; a 1000 px grid gives usable 976,
            // 976 / 170 = 5 columns.
            int cols = Math.Max(2, usable / 170);
            // Continuing the example, 976 / 5 − 10 = 185 px wide, never under 120, with a fixed
            // 164 px height.
            return new Size(Math.Max(120, usable / cols - TileGap), 164);
        }

        // Slider/rotation changes must resize in place; rebuilding the
        // grid would drop the scroll position and whatever was open.
        void SizeTiles()
        {
            Size s = TileSize();
            _grid.SuspendLayout();
            foreach (Button b in _tiles)
                if (b.Size != s) { b.Size = s; Picture(b); }
            _grid.ResumeLayout();
        }

        void Picture(Button b)
        {
            Product p = b.Tag as Product;
            if (p == null) return;
            // The thumbnail leaves 16 px of width and 74 px of height for the text; a 185×164 tile
            // gets a 169×90 image.
            b.Image = Store.Feature("feat_images") ? Ui.ProductThumb(p.Image, b.Width - 16, b.Height - 74) : null;
            // Without an image the text sits over the whole tile; with one it goes below the
            // picture.
            b.TextImageRelation = b.Image == null ? TextImageRelation.Overlay : TextImageRelation.ImageAboveText;
        }

        void ShowTiles()
        {
            List<Product> items = WaiterDesk.Products(_category, _search.Text);
            // At most 200 tiles are shown; the rest are dropped and the hint says more exist.
            bool more = items.Count > 200;
            if (more) items = items.GetRange(0, 200);
            Size size = TileSize();
            _grid.SuspendLayout();
            while (_tiles.Count < items.Count)
            {
                // One shared handler reads the product from the tile's Tag, so a reused tile
                // orders whatever it currently shows.
                var b = Ui.Btn("", 12, Ui.Panel, Ui.Text, delegate(object s, EventArgs e)
                {
                    Product p = ((Control)s).Tag as Product;
                    if (p != null) Tap(p);
                });
                b.Margin = new Padding(5);
                b.UseMnemonic = false;
                b.AutoEllipsis = true;
                // New tiles start hidden; the loop below shows only those that receive a product.
                b.Visible = false;
                Ui.Round(b);
                Ui.CardTile(b);
                _tiles.Add(b);
                _grid.Controls.Add(b);
            }
            var vi = new VariantIndex(Store.Products);
            bool variants = Store.Feature("feat_variants");
            for (int i = 0; i < _tiles.Count; i++)
            {
                Button b = _tiles[i];
                // Surplus pooled tiles are hidden and their Tag cleared, so a stray click on one
                // does nothing.
                if (i >= items.Count) { b.Visible = false; b.Tag = null; continue; }
                Product p = items[i];
                b.Tag = p;
                // A product with variants shows its variant count instead of a price, and is not
                // greyed out by the dish-out check.
                bool parent = variants && vi.HasVariants(p);
                b.Text = p.Name + "\n" + (parent ? "▾ " + L.T("variants_n", vi.Variants(p.Id).Count) : Fmt.Money(p.SellPrice));
                Color back = Ui.TileBack(Ui.CatColor(p.Category), !parent && DishDesk.Out(p));
                // Colours are reassigned only on change, avoiding repaints of tiles that keep
                // their category colour.
                if (b.BackColor != back)
                {
                    b.BackColor = back;
                    b.FlatAppearance.MouseOverBackColor = Ui.Shade(back, 0.92f);
                    b.FlatAppearance.MouseDownBackColor = Ui.Shade(back, 0.8f);
                }
                if (b.Size != size) b.Size = size;
                Picture(b);
                b.Visible = true;
            }
            _grid.ResumeLayout();
            // A new result list starts scrolled to the top.
            _grid.AutoScrollPosition = new Point(0, 0);
            // The hint shows "no results", "more" when capped at 200, or is cleared otherwise.
            _hint.Text = items.Count == 0 ? L.T("wo_no_results") : (more ? L.T("tiles_more", "…") : "");
        }

        // A tap IS the order: no detail screen. Options and quantity ask
        // only when the item actually has a choice or is weighed out.
        void Tap(Product p)
        {
            // A variant parent is swapped for the picked variant; cancelling the picker orders
            // nothing.
            if (Store.Feature("feat_variants") && !p.IsVariant && Store.HasVariants(p))
            {
                Product picked = VariantPickForm.Pick(this, p);
                if (picked == null) return;
                p = picked;
            }
            string options = "";
            decimal add = 0;
            if (Store.Feature("feat_modifiers") && !Fmt.IsBlank(p.Modifiers))
                if (!Modifiers.Pick(this, p, out options, out add)) return;
            decimal qty = 1;
            if (p.Fractional)
            {
                decimal? v = NumPad.Ask(this, L.T("qty_of", p.Name), p.Unit, true);
                if (v == null || v.Value <= 0) return;
                // Weighed items need a positive amount and are capped at 100; for example 250
                // becomes 100.
                qty = Math.Min(100m, v.Value);
            }
            // Same item + same options + nothing extra: one line, qty++.
            WaiterLine same = p.Fractional ? null : _lines.Find(delegate(WaiterLine l)
            { return l.P.Id == p.Id && l.Options == options && Fmt.IsBlank(l.Note); });
            if (same != null)
            {
                // Merging stops at 100 per line; the tap then only shows the limit hint.
                if (same.Qty >= 100m) { Limit(); return; }
                same.Qty += 1;
            }
            else
            {
                // The basket holds at most 80 separate lines.
                if (_lines.Count >= 80) { Limit(); return; }
                _lines.Add(new WaiterLine { P = p, Options = options, Delta = add, Qty = qty });
            }
            RefreshBasket();
            // Scrolling happens after the rebuild because RefreshBasket replaces every row
            // control.
            ScrollBasketTo(same == null ? _lines[_lines.Count - 1] : same);
            // The expired warning is written after RefreshBasket, so the refresh does not clear
            // it.
            if (p.Expired) _hint.Text = L.T("expired_item_warn", p.Name);
        }

        void Limit() { _hint.Text = L.T("wo_limit"); }

        void RefreshBasket()
        {
            // AutoScrollPosition reads back as negative offsets but must be set with positive
            // ones, hence the sign flip below.
            Point pos = _basket.AutoScrollPosition;
            int y = pos.Y;
            _basket.SuspendLayout();
            Ui.DisposeChildren(_basket);
            // Rows are rebuilt from scratch on every change; row controls are never updated in
            // place.
            foreach (WaiterLine l in _lines) _basket.Controls.Add(Row(l));
            _basket.ResumeLayout();
            _basket.AutoScrollPosition = new Point(0, -y); // adding a row keeps the view
            bool any = _lines.Count > 0;
            _empty.Visible = !any;
            _basket.Visible = any;
            _review.Enabled = any;
            decimal total = 0, qtys = 0;
            // Each line total comes from WaiterDesk.ToLine, so the basket sum matches the per-row
            // totals.
            foreach (WaiterLine l in _lines) { total += WaiterDesk.ToLine(l).Total; qtys += l.Qty; }
            _total.Text = L.T("total") + ": " + Fmt.MoneyCur(total);
            // The count sums quantities, not lines; two lines of 3 and 0.5 show 3.5.
            _count.Text = Fmt.Qty(qtys);
            if (any && _hint.Text == L.T("wo_empty")) _hint.Text = ""; // a tap clears the "add items" hint
        }

        // Adding an item (wrap or quantity-up) must show the line that
        // changed, or the basket looks frozen at the top.
        void ScrollBasketTo(WaiterLine l)
        {
            foreach (Control c in _basket.Controls)
                if (c.Tag == l) { _basket.ScrollControlIntoView(c); return; }
        }

        // One card per line: name + total on top, big touch controls
        // below. More lines just scroll the basket.
        Control Row(WaiterLine l)
        {
            // The local copy is what the button handlers capture, so each row acts on its own
            // line.
            WaiterLine line = l;
            // Cards take the basket width minus 8 px for the scrollbar, but never less than 300
            // px.
            int w = Math.Max(300, _basket.ClientSize.Width - 8);
            var card = new Panel { Size = new Size(w, 110), Margin = new Padding(0, 0, 0, 6), BackColor = Ui.Bg, Tag = l };
            var st = Ui.Table(1, 2);
            Ui.Rows(st, 50, -100);
            st.Padding = new Padding(6, 4, 6, 4);
            var name = Ui.Lbl(l.P.Name + (Fmt.IsBlank(l.ModifiersText) ? "" : "\n" + l.ModifiersText), 12, true, ContentAlignment.MiddleLeft);
            name.UseMnemonic = false;
            name.AutoEllipsis = true;
            var head = Ui.Table(2, 1);
            Ui.Cols(head, -100f, 90f);
            head.Controls.Add(name, 0, 0);
            head.Controls.Add(Ui.Lbl(Fmt.Money(WaiterDesk.ToLine(l).Total), 12, true, ContentAlignment.MiddleRight), 1, 0);
            st.Controls.Add(head, 0, 0);

            bool modable = Store.Feature("feat_modifiers") && !Fmt.IsBlank(l.P.Modifiers);
            var ctl = Ui.Table(6, 1);
            // With options the remaining width splits 50/50 between the note and options buttons;
            // otherwise the note takes it all and the options column collapses to 0.
            if (modable) Ui.Cols(ctl, 52f, 62f, 52f, -50f, -50f, 52f);
            else Ui.Cols(ctl, 52f, 62f, 52f, -100f, 0f, 52f);
            ctl.Controls.Add(Small("−", Ui.LightGray, delegate { Step(line, -1); }), 0, 0);
            var qb = Small(Fmt.Qty(l.Qty, WaiterLineExtras.Unit(l)), Ui.Panel, delegate { AskQty(line); });
            ctl.Controls.Add(qb, 1, 0);
            ctl.Controls.Add(Small("+", Ui.LightGray, delegate { Step(line, 1); }), 2, 0);
            // Extras ride inside the stepper: notes always, options when
            // the item has any, so a plain line stops at the ✕.
            ctl.Controls.Add(Small(L.T("wo_line_note"), Ui.LightGray, delegate { LineNote(line); }), 3, 0);
            if (modable) ctl.Controls.Add(Small(L.T("wo_line_options"), Ui.LightGray, delegate { Options(line); }), 4, 0);
            // Removing drops the line from _lines and rebuilds; there is no confirmation.
            ctl.Controls.Add(Small("✕", Ui.Red, delegate { _lines.Remove(line); RefreshBasket(); }), 5, 0);
            st.Controls.Add(ctl, 0, 1);

            card.Controls.Add(st);
            return card;
        }

        static Button Small(string text, Color back, EventHandler click)
        {
            // Light grey and panel backgrounds use the normal text colour; any other background
            // gets its matching contrast colour.
            var b = Ui.Btn(text, 11, back, back == Ui.LightGray || back == Ui.Panel ? Ui.Text : Ui.On(back), click);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(2);
            b.UseMnemonic = false;
            return b;
        }

        void Step(WaiterLine l, int d)
        {
            // Only increases check the 100 cap; stepping down is always allowed and a quantity at
            // or below zero removes the line.
            if (d > 0 && l.Qty + d > 100m) { Limit(); return; }
            l.Qty += d;
            if (l.Qty <= 0) _lines.Remove(l);
            RefreshBasket();
        }

        void AskQty(WaiterLine l)
        {
            decimal? v = NumPad.Ask(this, L.T("qty_of", l.P.Name), "", l.P.Fractional);
            if (v == null) return;
            // Counted items drop the fraction, so 2.7 becomes 2; weighed items keep the exact
            // amount.
            decimal q = l.P.Fractional ? v.Value : Math.Truncate(v.Value);
            if (q > 100m) { Limit(); return; }
            l.Qty = q;
            // Entering 0 or less removes the line instead of keeping an empty one.
            if (q <= 0) _lines.Remove(l);
            RefreshBasket();
        }

        void Options(WaiterLine l)
        {
            string opts;
            decimal add;
            if (!Modifiers.Pick(this, l.P, out opts, out add)) return;
            // The line's options and price add-on are replaced together, so its total follows the
            // new choice on refresh.
            l.Options = opts;
            l.Delta = add;
            RefreshBasket();
        }

        void LineNote(WaiterLine l)
        {
            string n = TextPrompt.Ask(this, L.T("wo_line_note_title", l.P.Name), l.Note);
            if (n == null) return; // Cancel keeps what was there
            l.Note = Tsv.Clean(n);
            // The cleaned note is cut to 100 characters.
            if (l.Note.Length > 100) l.Note = l.Note.Substring(0, 100);
            RefreshBasket();
        }

        void Leave()
        {
            // An empty basket closes at once; otherwise the user must confirm losing the items.
            if (_lines.Count > 0 && !BigMsg.Confirm(this, L.T("wo_leave_q"))) return;
            Close();
        }

        void Review()
        {
            if (_lines.Count == 0) return;
            // The review dialog gets the live line list and note text; this form closes only if
            // that dialog reports the order sent.
            using (var rv = new WaiterReviewForm(_spot, _guests, _lines, _note.Text))
            {
                rv.ShowDialog(this);
                if (rv.Sent) { Sent = true; Close(); }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The debounce timer is owned here and released with the form.
            if (disposing && _typing != null) _typing.Dispose();
            base.Dispose(disposing);
        }
    }

    static class WaiterLineExtras
    {
        /// <summary>
        /// Line units appear only when decimal quantities are enabled; otherwise the quantity shows
        /// without a unit.
        /// </summary>
        public static string Unit(this WaiterLine l) { return Store.Feature("feat_decimal_qty") ? l.P.Unit : ""; }
    }
}
