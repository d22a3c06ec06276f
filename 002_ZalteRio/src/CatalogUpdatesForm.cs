/*
 * Shows catalogue update suggestions as one card per suggestion, each with a master tick over
 * per-field ticks, and applies or dismisses whatever is ticked. When opened through Run, the
 * suggestions are loaded in OnShown: Reload asks CatalogUpdateDesk.ComputeAsync for the list and
 * passes it back to the UI thread, where Fill rebuilds the cards. AcceptSelected and
 * IgnoreSelected turn the ticks into picks with Picks, hand them to CatalogUpdateDesk.Apply or
 * Dismiss, and then reload. Each card's Quiet flag stops the master tick and the field ticks from
 * setting each other off in a loop. Updated adds up what was applied, and Run reports whether that
 * total is above zero.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // The owner's desk: the list of suggested catalogue updates. Each card is one product with
    // every suggestion as a ticked line. The product itself carries a master tick so all of it can
    // be switched off or back on at once, and each line can be untouched on its own.
    public class CatalogUpdatesForm : Form
    {
        /// <summary>
        /// Only the first PageSize suggestions get cards. With 95 suggestions, 40 cards are built
        /// and the footer says 40 of 95.
        /// </summary>
        public const int PageSize = 40;

        private readonly Label _sub;
        private readonly Label _status;
        private readonly Label _more;
        private readonly FlowLayoutPanel _list;
        /// <summary>
        /// Holds the cards in the same order as in _list. It is cleared and rebuilt by Fill, and
        /// read by Tick, Picks and the test hooks.
        /// </summary>
        private readonly List<Card> _cards = new List<Card>();
        private readonly Button _all;
        private readonly Button _none;
        private readonly Button _accept;
        private readonly Button _ignore;
        /// <summary>
        /// Null means nothing has been loaded yet. A list passed to the constructor is shown at
        /// once; otherwise OnShown loads one.
        /// </summary>
        private List<CatalogUpdates.Suggestion> _items;
        /// <summary>
        /// Set by Reload and cleared only inside the UI-thread callback, so a second Reload cannot
        /// start while a computation is running.
        /// </summary>
        private bool _loading;

        internal static bool NoConfirm; // tests answer the "apply all" question themselves

        /// <summary>
        /// State for one card: its suggestion, the master tick, one tick per changed field keyed by
        /// field name, and the Quiet flag.
        /// </summary>
        private sealed class Card
        {
            public CatalogUpdates.Suggestion S;
            public CheckBox Product;
            public readonly Dictionary<string, CheckBox> Fields = new Dictionary<string, CheckBox>();
            public bool Quiet;
        }

        // Opens the list for those allowed to edit products; true when anything was updated.
        public static bool Run(IWin32Window owner)
        {
            // Returns false without opening anything when the user lacks the products permission
            // or CatalogAccess.Gate refuses.
            if (!Ui.Require(owner, "products")) return false;
            if (!CatalogAccess.Gate(owner)) return false;
            // Passing null makes OnShown load the suggestions, so the BeginInvoke in Reload has a
            // window handle to post to.
            using (var f = new CatalogUpdatesForm(null))
            {
                f.ShowDialog(owner);
                // Updated adds up across every accept in the dialog. Accepting 3 changes and then
                // 2 gives 5, so Run returns true.
                return f.Updated > 0;
            }
        }

        public int Updated { get; private set; }

        public CatalogUpdatesForm(List<CatalogUpdates.Suggestion> items)
        {
            _items = items;
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimumSize = new Size(820, 560);
            Text = L.T("catupd_title");
            ClientSize = new Size(1060, 700);
            Padding = new Padding(12);

            var t = Ui.Table(1, 5);
            Ui.Rows(t, 44, 56, -100, 30, 64);

            var title = Ui.Lbl(L.T("catupd_title"), 17f, true, ContentAlignment.MiddleLeft);
            t.Controls.Add(title, 0, 0);

            _sub = Ui.WrapLbl(L.T("catupd_loading"), 11.5f, false, ContentAlignment.TopLeft);
            _sub.ForeColor = Ui.Gray;
            t.Controls.Add(_sub, 0, 1);

            _list = new FlowLayoutPanel();
            _list.Dock = DockStyle.Fill;
            _list.FlowDirection = FlowDirection.TopDown;
            _list.WrapContents = false;
            _list.AutoScroll = true;
            _list.BackColor = Ui.Bg;
            _list.Padding = new Padding(4);
            // Card widths follow the list width whenever it is resized.
            _list.Resize += delegate { FitCards(); };
            t.Controls.Add(_list, 0, 2);

            var footer = Ui.Table(2, 1);
            Ui.Cols(footer, -60, -40);
            _more = Ui.Lbl("", 10f, false, ContentAlignment.MiddleLeft);
            _more.ForeColor = Ui.Gray;
            footer.Controls.Add(_more, 0, 0);
            _status = Ui.Lbl("", 11f, true, ContentAlignment.MiddleRight);
            _status.ForeColor = Ui.GreenText;
            footer.Controls.Add(_status, 1, 0);
            t.Controls.Add(footer, 0, 3);

            var bar = Ui.Table(5, 1);
            Ui.Cols(bar, -18, -18, -26, -18, -20);
            _all = Bar(L.T("catupd_select_all"), Ui.Blue, delegate { Tick(true); });
            _none = Bar(L.T("catupd_select_none"), Ui.LightGray, delegate { Tick(false); });
            _none.ForeColor = Ui.Text;
            _accept = Bar(L.T("catupd_accept"), Ui.Green, delegate { AcceptSelected(); });
            _ignore = Bar(L.T("catupd_ignore"), Ui.Orange, delegate { IgnoreSelected(); });
            new ToolTip().SetToolTip(_ignore, L.T("catupd_ignore_tip"));
            var close = Bar(L.T("close"), Ui.Gray, delegate { Close(); });
            bar.Controls.Add(_all, 0, 0);
            bar.Controls.Add(_none, 1, 0);
            bar.Controls.Add(_accept, 2, 0);
            bar.Controls.Add(_ignore, 3, 0);
            bar.Controls.Add(close, 4, 0);
            t.Controls.Add(bar, 0, 4);
            Controls.Add(t);
            // Escape presses Close.
            CancelButton = close;

            if (_items != null) Fill();
        }

        private static Button Bar(string text, Color back, EventHandler click)
        {
            var b = Ui.Btn(text, 13f, back, Color.White, click);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(4, 8, 4, 0);
            return b;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Loads only when no list was supplied. By this point the handle exists, which
            // Reload's BeginInvoke needs.
            if (_items == null) Reload();
        }

        // The suggestions are worked out on a worker thread and shown back on the UI thread.
        public void Reload()
        {
            if (_loading) return;
            _loading = true;
            _sub.Text = L.T("catupd_loading");
            SetBusy(true);
            CatalogUpdateDesk.ComputeAsync(delegate(List<CatalogUpdates.Suggestion> list)
            {
                try
                {
                    // The result can arrive after the dialog has closed. BeginInvoke needs a live
                    // handle, so the callback stops here in that case.
                    if (IsDisposed || !IsHandleCreated) return;
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        _loading = false;
                        // A null result is treated as an empty list.
                        _items = list ?? new List<CatalogUpdates.Suggestion>();
                        // The lookup error replaces the loading text. Fill then leaves it in
                        // place, because it only rewrites the subtitle when there are items or the
                        // loading text is still showing.
                        if (list == null && !CatalogIndex.Loaded && CatalogIndex.LastError.Length > 0)
                            _sub.Text = L.T("cat_lookup_failed", CatalogIndex.LastError);
                        Fill();
                    }));
                }
                catch (Exception ex) { Store.Log(ex); }
            });
        }

        public bool Loading { get { return _loading; } }

        private void SetBusy(bool busy)
        {
            // Disables the four action buttons while busy; Close stays usable.
            _all.Enabled = _none.Enabled = _accept.Enabled = _ignore.Enabled = !busy;
        }

        private void Fill()
        {
            _list.SuspendLayout();
            while (_list.Controls.Count > 0) _list.Controls[0].Dispose();
            _cards.Clear();
            int total = _items == null ? 0 : _items.Count;
            // With no items and the loading text still showing, the subtitle becomes the "none"
            // message. With items, it shows the total.
            if (total > 0 || _sub.Text == L.T("catupd_loading"))
                _sub.Text = total == 0 ? L.T("catupd_none") : L.T("catupd_sub", total);
            for (int i = 0; i < total && i < PageSize; i++)
                _list.Controls.Add(BuildCard(_items[i]));
            // The footer shows the page count when there are more than PageSize items, the ask
            // note when there are any items, and nothing otherwise.
            _more.Text = total > PageSize ? L.T("catupd_more", PageSize, total) : total > 0 ? L.T("catupd_ask_note") : "";
            if (total == 0)
            {
                var empty = Ui.WrapLbl(L.T("catupd_none"), 14f, false, ContentAlignment.MiddleCenter);
                // The empty-state label is at least 300 wide.
                empty.Size = new Size(Math.Max(300, _list.ClientSize.Width - 30), 120);
                _list.Controls.Add(empty);
            }
            _list.ResumeLayout(true);
            // Runs after layout so the newly built cards get the current width.
            FitCards();
            // Ends the busy state that Reload started, but keeps the buttons disabled when nothing
            // is listed.
            SetBusy(total == 0);
        }

        // One product: its suggestions as ticked lines under the product's own tick.
        private Control BuildCard(CatalogUpdates.Suggestion s)
        {
            var card = new Card { S = s };
            // Can be null when no product has that id. The title then falls back to the
            // suggestion's ProductName, and the old picture shows the "none" text.
            Product p = Store.FindById(s.ProductId);

            var box = new TableLayoutPanel();
            box.ColumnCount = 5;
            // The five columns are: tick, field name, old value, arrow, new value.
            Ui.Cols(box, 38, 150, -50, 34, -50);
            box.BackColor = Color.White;
            box.Margin = new Padding(4, 4, 4, 8);
            box.Padding = new Padding(8, 6, 8, 6);
            // Rows are added one at a time by AddRow, so RowCount - 1 is always the row just
            // added.
            box.RowCount = 0;
            box.Tag = card;
            card.Product = new CheckBox { Dock = DockStyle.Fill, Margin = new Padding(6, 6, 0, 0) };
            AddRow(box, 40);
            box.Controls.Add(card.Product, 0, box.RowCount - 1);
            var title = Ui.Lbl(p != null ? p.Name : s.ProductName, 13.5f, true, ContentAlignment.MiddleLeft);
            title.AutoEllipsis = true;
            box.Controls.Add(title, 1, box.RowCount - 1);
            box.SetColumnSpan(title, 2);
            var by = Ui.Lbl(s.MatchedBy == "barcode"
                ? L.T("catupd_by_barcode", s.Item.Barcode) : L.T("catupd_by_name"), 10.5f, false, ContentAlignment.MiddleLeft);
            by.ForeColor = Ui.Gray;
            by.AutoEllipsis = true;
            box.Controls.Add(by, 3, box.RowCount - 1);
            box.SetColumnSpan(by, 2);

            // The fields in this set start out ticked.
            var recommended = CatalogUpdates.Recommended(s);
            // Goes through fields in CatalogUpdates.Fields order and skips those without a change,
            // so the card only has lines for changed fields.
            foreach (string f in CatalogUpdates.Fields)
            {
                CatalogUpdates.Change c = s.Get(f);
                if (c == null) continue;
                bool picture = f == "picture";
                // Picture rows are 80 high and text rows 34. The checkbox top margin of 26 or 4
                // keeps it level with the row's content.
                AddRow(box, picture ? 80 : 34);
                int row = box.RowCount - 1;
                var check = new CheckBox
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(6, picture ? 26 : 4, 0, 0),
                    Checked = recommended.Contains(f),
                };
                check.Tag = c;
                // Any change to a field tick recomputes the master tick.
                check.CheckedChanged += delegate { SyncProduct(card); };
                card.Fields[f] = check;
                box.Controls.Add(check, 0, row);
                // Fields marked Ask are shown in bold and orange.
                var name = Ui.Lbl(L.T("catupd_field_" + f), 11.5f, c.Ask, ContentAlignment.MiddleLeft);
                if (c.Ask) name.ForeColor = Ui.OrangeText;
                box.Controls.Add(name, 1, row);
                // pictures want a larger preview than the two-line text a name or a price needs
                if (picture)
                {
                    box.Controls.Add(OldPicture(p, c), 2, row);
                    box.Controls.Add(Arrow(), 3, row);
                    box.Controls.Add(NewPicture(s.Item), 4, row);
                }
                else
                {
                    // an empty previous value is said plainly, not shown as a gap
                    // a length you don't carry yet still reads as a change (an added size)
                    string oldText = f == "size" ? "" : c.Old;
                    string newText = f == "size" ? L.T("catupd_size_add", c.New) : c.New;
                    // Category values are passed through L.Cat on both sides.
                    if (f == "category") { oldText = L.Cat(c.Old); newText = L.Cat(c.New); }
                    var old = Value(oldText.Length == 0 ? L.T("catupd_empty_value") : oldText, false);
                    box.Controls.Add(old, 2, row);
                    box.Controls.Add(Arrow(), 3, row);
                    box.Controls.Add(Value(newText, true), 4, row);
                }
                // An "inhouse" note adds a 24-high warning row under the field, spanning columns 1
                // to 4.
                if (c.Note == "inhouse")
                {
                    AddRow(box, 24);
                    var warn = Ui.Lbl("⚠ " + L.T("catupd_inhouse"), 9.5f, false, ContentAlignment.MiddleLeft);
                    warn.ForeColor = Ui.OrangeText;
                    warn.AutoEllipsis = true;
                    box.Controls.Add(warn, 1, box.RowCount - 1);
                    box.SetColumnSpan(warn, 4);
                }
            }
            // Quiet makes SyncProduct return at once while the field ticks are changed in the
            // loop. SyncProduct runs once at the end, so the master tick matches the fields. If
            // every field is Ask, ticking the master changes nothing, and the master turns itself
            // back off.
            card.Product.CheckedChanged += delegate(object sender, EventArgs e)
            {
                if (card.Quiet) return;
                card.Quiet = true;
                bool on = card.Product.Checked;
                foreach (var kv in card.Fields)
                {
                    var c = (CatalogUpdates.Change)kv.Value.Tag;
                    if (!on) kv.Value.Checked = false;                 // master off — everything off
                    else if (!c.Ask) kv.Value.Checked = true;          // master back on — safe lines on, the rest left to the owner
                }
                card.Quiet = false;
                SyncProduct(card);
            };
            // The master tick starts out on when any recommended field was ticked.
            SyncProduct(card);
            int h = 0;
            // The card height is the sum of the fixed row heights plus the vertical padding. A
            // header of 40 and two text rows of 34 each, plus 12 padding, gives 120.
            foreach (RowStyle rs in box.RowStyles) h += (int)rs.Height;
            box.Height = h + box.Padding.Vertical;
            _cards.Add(card);
            return box;
        }

        private static void AddRow(TableLayoutPanel t, int height)
        {
            t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        }

        private Label Arrow()
        {
            // The arrow points left in right-to-left languages.
            var l = Ui.Lbl(L.IsRtl ? "←" : "→", 14f, true, ContentAlignment.MiddleCenter);
            l.ForeColor = Ui.Gray;
            return l;
        }

        private static Label Value(string text, bool isNew)
        {
            var l = Ui.Lbl(text, isNew ? 12f : 11.5f, isNew, ContentAlignment.MiddleLeft);
            l.AutoEllipsis = true;
            l.ForeColor = isNew ? Color.FromArgb(27, 94, 32) : Ui.Gray;
            // The tooltip shows the full text when the ellipsis cuts it short.
            new ToolTip().SetToolTip(l, text);
            return l;
        }

        // What the owner has today, so a swap can be judged before it is accepted.
        private static Control OldPicture(Product p, CatalogUpdates.Change c)
        {
            Image img = p == null ? null : Ui.ProductImage(p.Image);
            if (img == null) return Value(L.T("catupd_pic_none"), false);
            // The "old" caption appears only when the change note is "newer".
            return Thumb(img, c.Note == "newer" ? L.T("catupd_pic_old") : "");
        }

        // The catalogue's own picture, shown before it is agreed to.
        private static Control NewPicture(CatalogItem it)
        {
            Image img = CatalogNet.FromBytes(CatalogIndex.Picture(it));
            // When the bytes give no image, the field's name is shown in the new-value style
            // instead.
            return img == null ? Value(L.T("catupd_field_picture"), true) : Thumb(img, "");
        }

        private static Control Thumb(Image img, string caption)
        {
            var t = Ui.Table(2, 1);
            Ui.Cols(t, 76, -100);
            var box = new PictureBox { Image = img, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, Margin = new Padding(2), BackColor = Color.White };
            t.Controls.Add(box, 0, 0);
            if (caption.Length > 0)
            {
                var l = Value(caption, false);
                t.Controls.Add(l, 1, 0);
            }
            return t;
        }

        /// <summary>
        /// The master tick is on exactly when any field is ticked. Quiet stops the master's handler
        /// from reapplying its rules to the fields, and also makes this method do nothing while a
        /// caller already holds Quiet.
        /// </summary>
        private static void SyncProduct(Card card)
        {
            if (card.Quiet) return;
            card.Quiet = true;
            bool any = false;
            foreach (var c in card.Fields.Values) if (c.Checked) { any = true; break; }
            card.Product.Checked = any;
            card.Quiet = false;
        }

        // Cards fill the list's width, leaving room for the scroll bar.
        private void FitCards()
        {
            // Keeps a margin for the scroll bar and padding, with a minimum of 400. A 1000-wide
            // client with 8 padding and a 17-pixel scroll bar gives 1000 - 8 - 17 - 12 = 963.
            int w = Math.Max(400, _list.ClientSize.Width - _list.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 12);
            foreach (Control c in _list.Controls) c.Width = w;
        }

        public void Tick(bool on)
        {
            foreach (var card in _cards)
            {
                card.Quiet = true;
                // && binds tighter than ||. With on false, every field is cleared. With on true,
                // non-Ask fields are ticked and Ask fields keep their current state.
                foreach (var c in card.Fields.Values) c.Checked = on && !((CatalogUpdates.Change)c.Tag).Ask || (on && c.Checked);
                card.Quiet = false;
                SyncProduct(card);
            }
        }

        /// <summary>
        /// Builds one pick per card that has at least one ticked field, listing the fields in the
        /// card's field order.
        /// </summary>
        private List<CatalogUpdateDesk.Pick> Picks()
        {
            var list = new List<CatalogUpdateDesk.Pick>();
            foreach (var card in _cards)
            {
                var p = new CatalogUpdateDesk.Pick { Suggestion = card.S };
                foreach (var kv in card.Fields) if (kv.Value.Checked) p.Fields.Add(kv.Key);
                if (p.Fields.Count > 0) list.Add(p);
            }
            return list;
        }

        public void AcceptSelected()
        {
            var picks = Picks();
            if (picks.Count == 0) { Say(L.T("catupd_nothing_selected"), Ui.Orange); return; }
            int pictures = 0;
            // pictures counts every ticked field across all picks. Two products with 3 and 1 ticks
            // give 2 and 4 in the confirm message.
            foreach (var p in picks) pictures += p.Fields.Count;
            if (!NoConfirm && !BigMsg.Confirm(this, L.T("catupd_confirm", picks.Count, pictures))) return;
            int done;
            // If Apply throws, nothing is added to Updated and the list is not reloaded.
            try { done = CatalogUpdateDesk.Apply(picks); }
            catch (Exception ex)
            {
                // The change is not taken when its backup could not be made — say so.
                Store.Log(ex);
                BigMsg.Error(this, L.T("catupd_backup_failed", ex.Message), ex);
                return;
            }
            Updated += done;
            // the owner has just caught up with the catalogue — refresh the pictures to go with it
            if (done > 0) CatalogAccess.OfferPictures(this);
            Say(L.T("catupd_done", done), Ui.Green);
            // Recomputes the suggestions so the cards reflect the store after the change.
            Reload();
        }

        public void IgnoreSelected()
        {
            var picks = Picks();
            if (picks.Count == 0) { Say(L.T("catupd_nothing_selected"), Ui.Orange); return; }
            // The count returned by Dismiss is what the status line reports.
            int done = CatalogUpdateDesk.Dismiss(picks);
            Say(L.T("catupd_ignored", done), Ui.Gray);
            Reload();
        }

        private void Say(string text, Color color)
        {
            _status.ForeColor = color;
            _status.Text = text;
        }

        // ── test hooks ──
        public int CardCount { get { return _cards.Count; } }
        public string StatusText { get { return _status.Text; } }
        /// <summary>
        /// Ticks the first card matching the product and field. Setting Checked fires the field
        /// handler, so the master tick resyncs. Returns false when no card matches.
        /// </summary>
        public bool TickField(string productId, string field, bool on)
        {
            foreach (var card in _cards)
                if (card.S.ProductId == productId && card.Fields.ContainsKey(field))
                {
                    card.Fields[field].Checked = on;
                    return true;
                }
            return false;
        }
        /// <summary>
        /// Lists the ticked field names for the product, in card order.
        /// </summary>
        public List<string> Ticked(string productId)
        {
            var list = new List<string>();
            foreach (var card in _cards)
                if (card.S.ProductId == productId)
                    foreach (var kv in card.Fields) if (kv.Value.Checked) list.Add(kv.Key);
            return list;
        }
    }
}
