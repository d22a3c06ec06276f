using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio {
    // The small modal the cashier gets when a scanned code is found in the catalogue but not among the
    // shop's products. Returns Cancelled, AddedOnly or AddedSell, and hands back the product that was saved.
    public class ScanAddForm : Form {
        public const int Cancelled = 0, AddedOnly = 1, AddedSell = 2;

        // F2 adds the product without selling it.
        public const Keys AddOnlyKey = Keys.F2;

        // When set, drives the dialog in place of ShowDialog.
        internal delegate void DriveFn(ScanAddForm f);
        internal static DriveFn Hook;

        private readonly CatalogItem _item;
        private readonly TextBox _name;
        private readonly TextBox _price;
        private readonly PictureBox _pic;
        private readonly Label _cat;
        private Image _img;

        public int Result = Cancelled;
        public Product Added;

        public static int Ask(IWin32Window owner, CatalogItem it, out Product added) {
            using (var f = new ScanAddForm(it)) {
                // Through the hook when one is installed, else as a modal dialog.
                if (Hook != null) Hook(f); else f.ShowDialog(owner);
                added = f.Added;
                return f.Added == null ? Cancelled : f.Result;
            }
        }

        public ScanAddForm(CatalogItem it) {
            _item = it;
            Ui.Setup(this, false);
            // A borderless modal.
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(680, 420);
            Padding = new Padding(18, 14, 18, 16);

            TableLayoutPanel root = Ui.Table(1, 3);
            Ui.Rows(root, new float[] { 42, -100, 66 });
            Label title = Ui.Lbl(L.T("pack_scan_title"), 15, true, ContentAlignment.MiddleLeft);
            root.Controls.Add(title, 0, 0);

            TableLayoutPanel body = Ui.Table(2, 1);
            Ui.Cols(body, new float[] { 196, -100 });

            _pic = new PictureBox();
            _pic.SizeMode = PictureBoxSizeMode.Zoom;
            _pic.BackColor = Color.White;
            _pic.BorderStyle = BorderStyle.FixedSingle;
            _pic.Dock = DockStyle.Top;
            _pic.Height = 180;
            _pic.Margin = new Padding(0, 6, 14, 0);
            _img = CatalogNet.FromBytes(CatalogIndex.Picture(it));
            _pic.Image = _img;
            if (_img == null) {
                Label noPic = Ui.Lbl(L.T("pack_scan_no_pic"), 11, false, ContentAlignment.MiddleCenter);
                noPic.ForeColor = Ui.Gray;
                noPic.Dock = DockStyle.Fill;
                _pic.Controls.Add(noPic);
            }
            body.Controls.Add(_pic, 0, 0);

            // Name, category, English line, barcode, price and note; the English row collapses when empty.
            TableLayoutPanel info = Ui.Table(1, 6);
            Ui.Rows(info, new float[] { 50, 30, 28, 30, 58, -100 });
            if (it.EnglishLine.Length == 0) info.RowStyles[2] = new RowStyle(SizeType.Absolute, 0);

            // The product title is an editable field, so it can be changed before the product is added.
            _name = new TextBox();
            _name.Font = Ui.F(15, true);
            _name.Dock = DockStyle.Fill; _name.Margin = new Padding(0, 6, 0, 6);
            _name.Text = it.Name;
            info.Controls.Add(_name, 0, 0);

            string key = ProductIO.CategoryKey(it.Category.Length > 0 ? it.Category : "General");
            _cat = Line(L.T("category") + ": " + L.Cat(key), Ui.Text, 12);
            info.Controls.Add(_cat, 0, 1);
            if (it.EnglishLine.Length > 0) info.Controls.Add(Line(it.EnglishLine, Ui.Gray, 11), 0, 2);
            Label code = Line(L.T("barcode") + ": " + it.Barcode, Ui.Gray, 11);
            info.Controls.Add(code, 0, 3);

            TableLayoutPanel priceRow = Ui.Table(3, 1);
            Ui.Cols(priceRow, new float[] { 110, -100, 70 });
            priceRow.Margin = new Padding(0, 6, 0, 6);
            Label cap = Ui.Lbl(L.T("price"), 13, true, ContentAlignment.MiddleLeft);
            priceRow.Controls.Add(cap, 0, 0);
            _price = new TextBox();
            _price.Font = Ui.F(16);
            _price.Dock = DockStyle.Fill;
            // A number never mirrors in Arabic, it types LTR.
            _price.RightToLeft = RightToLeft.No;
            _price.Margin = new Padding(0, 2, 6, 2);
            MainForm.SetCue(_price, L.T("pack_scan_price_cue"));
            priceRow.Controls.Add(_price, 1, 0);
            Button keypad = Ui.Btn("123", 11, Ui.LightGray, Ui.Text,
                (a, b) => { var v = NumPad.Ask(this, L.T("price"), it.Name, true, null, 0M);
                            if (v.HasValue) _price.Text = Fmt.Money(v.Value); _price.Focus(); });
            keypad.Dock = DockStyle.Fill; keypad.Margin = new Padding(0, 2, 0, 2);
            priceRow.Controls.Add(keypad, 2, 0);
            info.Controls.Add(priceRow, 0, 4);

            Label note = Ui.WrapLbl(L.T(CatalogIndex.HasPictures ? "pack_scan_note" : "pack_scan_note_nopic"), 10.5F, false, ContentAlignment.TopLeft);
            note.ForeColor = Ui.Gray;
            info.Controls.Add(note, 0, 5);

            body.Controls.Add(info, 1, 0);
            root.Controls.Add(body, 0, 1);

            TableLayoutPanel actions = Ui.Table(3, 1);
            Ui.Cols(actions, new float[] { -40, -32, -28 });
            actions.Margin = new Padding(0, 10, 0, 0);
            Button both = Ui.Btn(L.T("pack_scan_add_sell"), 14, Ui.Green, Color.White,
                (a, b) => Press(true));
            Button only = Ui.Btn(L.T("pack_scan_add_only"), 13, Ui.Blue, Color.White,
                (a, b) => Press(false));
            Button cancel = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White,
                (a, b) => DialogResult = DialogResult.Cancel);
            foreach (Button b in new Button[] { both, only, cancel }) {
                b.Dock = DockStyle.Fill; b.Margin = new Padding(3, 0, 3, 0);
            }
            Shortcuts.Hint(both, Shortcuts.Name(Keys.Return));
            Shortcuts.Hint(only, Shortcuts.Name(Keys.F2));
            Shortcuts.Hint(cancel, Shortcuts.Name(Keys.Escape));
            actions.Controls.Add(both, 0, 0);
            actions.Controls.Add(only, 1, 0);
            actions.Controls.Add(cancel, 2, 0);
            root.Controls.Add(actions, 0, 2);
            Controls.Add(root);

            // Default to the action a scan arrives to do, and land the cursor where the price is typed.
            AcceptButton = both; CancelButton = cancel;
            ActiveControl = _price;
        }

        // One caption line, cut with an ellipsis when it does not fit.
        private static Label Line(string text, Color color, float pt) {
            Label l = Ui.Lbl(text, pt, false, ContentAlignment.MiddleLeft);
            l.ForeColor = color;
            l.AutoEllipsis = true;
            return l;
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            _price.Focus();
        }

        // The editable values, for tests and for a caller that pre-fills from its own knowledge.
        public string NameText { get { return _name.Text; } set { _name.Text = value; } }
        public string PriceText { get { return _price.Text; } set { _price.Text = value; } }
        public string CategoryText { get { return _cat.Text; } }
        public bool HasPicture { get { return _img != null; } }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (keyData == AddOnlyKey) { Press(false); return true; }
            if (keyData == Keys.F1) {
                var keys = new KeyMap();
                keys.Note(Keys.Return, Shortcuts.Name(Keys.Return), L.T("pack_scan_add_sell"));
                keys.Note(AddOnlyKey, Shortcuts.Name(AddOnlyKey), L.T("pack_scan_add_only"));
                keys.Note(Keys.Escape, Shortcuts.Name(Keys.Escape), L.T("cancel"));
                Shortcuts.Show(this, L.T("pack_scan_title"), keys.Help);
                return true;
            }
            // AcceptButton handles Enter, CancelButton handles Escape.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // Parse the price, check the user may add products, then register.
        // Public so a test can press the buttons without rendering the dialog.
        public void Press(bool sell) {
            string ptxt = _price.Text.Trim();
            decimal dp = ptxt.Length == 0 ? 0M : Fmt.ParseMoney(ptxt, -1M);
            if (dp < 0M) {
                BigMsg.Info(this, L.T("pack_scan_price_bad"));
                _price.Focus(); _price.SelectAll();
                return;
            }
            if (sell && dp <= 0M) {
                BigMsg.Info(this, L.T("pack_scan_price_needed"));
                _price.Focus();
                return;
            }
            if (!Ui.Require(this, "products")) return;

            string why;
            Product p;
            try { p = CatalogAdd.Add(_item, _name.Text, dp, out why); }
            catch (Exception e) { Store.Log(e); why = e.Message; p = null; }
            if (p == null) {
                // Stay open on the form the cashier is in, so the fix is one edit away.
                BigMsg.Info(this, why);
                _name.Focus();
                return;
            }
            Added = p;
            Result = sell ? AddedSell : AddedOnly;
            DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && _img != null) { _pic.Image = null; try { _img.Dispose(); } catch { } _img = null; }
            base.Dispose(disposing);
        }
    }
}
