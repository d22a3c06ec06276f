using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio {
    // "Add items from the catalog" — the owner can pick any number of products out of a browsable store
    // catalogue instead of typing each one.
    //
    // A big catalogue must not stall a keypress: the search runs over a prebuilt normalised haystack,
    // only a bounded number of rows is drawn, and the search box is debounced. A picked item lands the
    // way a hand-typed one does, through CatalogAdd.

    public class CatalogPickForm : Form {
        private readonly List<CatalogItem> _all;
        private readonly TextBox _search;
        private readonly ComboBox _cat;
        private readonly ListView _lv;
        private readonly Label _count;
        private readonly Label _picked;
        private readonly Dictionary<string, CatalogItem> _ticked = new Dictionary<string, CatalogItem>();
        private readonly List<string> _catKeys = new List<string>();
        private readonly Timer _debounce;
        private bool _filling;
        private string[] _norm;  // haystack matching _all one for one; made on the first non-empty search
        public int Added;

        // What is drawn is the first ShowMax matches of an already narrowed set; the search box narrows
        // beyond that.
        public const int ShowMax = 500;

        public CatalogPickForm(List<CatalogItem> items) {
            _all = items ?? new List<CatalogItem>();
            Ui.Setup(this, false);
            Text = L.T("catalog_title");
            BackColor = Ui.Panel;
            Ui.Resizable(this, 620, 400);
            ClientSize = new Size(1040, 700);
            Padding = new Padding(16);
            Ui.RememberBounds(this, "catalog");

            TableLayoutPanel root = Ui.Table(1, 5);
            Ui.Rows(root, new float[] { 44, 44, 52, -100, 76 });
            root.Controls.Add(Ui.Lbl(L.T("catalog_title"), 16, true, ContentAlignment.MiddleCenter), 0, 0);

            Label sub = Ui.Lbl(L.T("catalog_prices_note"), 10.5F, false, ContentAlignment.MiddleCenter);
            sub.ForeColor = Ui.Gray;
            // Credit the data's publishers when the catalogue carries an attribution; a click opens its
            // link when one is given.
            var info = Catalog.Info;
            if (info.HasAttribution) {
                sub.Text = L.T("catalog_prices_note") + "   ·   " + info.Line(L.Locale);
                if (info.Link.Length > 0) {
                    sub.Cursor = Cursors.Hand;
                    sub.Click += (a, b) => { try { Process.Start(info.Link); } catch (Exception x) { Store.Log(x); } };
                }
            }
            root.Controls.Add(sub, 0, 1);

            TableLayoutPanel bar = Ui.Table(4, 1);
            Ui.Cols(bar, new float[] { -100, 230, 160, 52 });
            _search = new TextBox();
            _search.Font = Ui.F(14); _search.Dock = DockStyle.Fill;
            _search.Margin = new Padding(0, 4, 6, 4);
            MainForm.SetCue(_search, L.T("catalog_search_cue"));
            _search.TextChanged += (a, b) => { _debounce.Stop(); _debounce.Start(); };
            bar.Controls.Add(_search, 0, 0);
            _cat = new ComboBox();
            _cat.DropDownStyle = ComboBoxStyle.DropDownList;
            _cat.Font = Ui.F(12); _cat.Dock = DockStyle.Fill; _cat.Margin = new Padding(0, 4, 6, 4);
            _cat.Items.Add(L.T("filter_all_cats"));
            foreach (string key in Catalog.Categories(_all)) { _catKeys.Add(key); _cat.Items.Add(L.Cat(key)); }
            _cat.SelectedIndex = 0;
            _cat.SelectedIndexChanged += (a, b) => Fill();
            bar.Controls.Add(_cat, 1, 0);
            _count = Ui.Lbl("", 11, true, ContentAlignment.MiddleCenter);
            _count.ForeColor = Ui.Gray;
            bar.Controls.Add(_count, 2, 0);
            Button help = Ui.Btn("?", 13, Ui.LightGray, Ui.Text, (a, b) => ShowKeys());
            help.Dock = DockStyle.Fill; help.Margin = new Padding(0, 4, 0, 4);
            Shortcuts.Hint(help, "F1");
            bar.Controls.Add(help, 3, 0);
            root.Controls.Add(bar, 0, 2);

            _lv = Ui.BigList(13, 40);
            _lv.CheckBoxes = true;
            _lv.MultiSelect = true;
            ProductsPanel.DoubleBuffer(_lv);   // a full screen is up to ShowMax rows; don't let it flicker while painting
            _lv.Columns.Add(L.T("name"), 330);
            _lv.Columns.Add(L.T("cat_col_en"), 230);
            _lv.Columns.Add(L.T("category"), 200);
            _lv.Columns.Add(L.T("barcode"), 180);
            Ui.FillColumns(_lv);
            _lv.ItemChecked += (s, e) => Tick(e.Item);
            root.Controls.Add(_lv, 0, 3);

            TableLayoutPanel actions = Ui.Table(3, 1);
            Ui.Cols(actions, new float[] { -100, 260, 200 });
            actions.Margin = new Padding(0, 10, 0, 0);
            _picked = Ui.Lbl("", 14, true, ContentAlignment.MiddleCenter);
            actions.Controls.Add(_picked, 0, 0);
            Button add = Ui.Btn(L.T("catalog_add"), 15, Ui.Green, Color.White, (a, b) => AddTicked());
            add.Dock = DockStyle.Fill;
            actions.Controls.Add(add, 1, 0);
            Button cancel = Ui.Btn(L.T("cancel"), 15, Ui.Gray, Color.White, (a, b) => Close());
            cancel.Dock = DockStyle.Fill;
            actions.Controls.Add(cancel, 2, 0);
            root.Controls.Add(actions, 0, 4);

            Controls.Add(root);
            CancelButton = cancel;

            _debounce = new Timer(); _debounce.Interval = 150;
            _debounce.Tick += (a, b) => { _debounce.Stop(); Fill(); };
            Fill();
        }

        private string SelectedCategory {
            get {
                int i = _cat.SelectedIndex - 1;
                return i < 0 || i >= _catKeys.Count ? null : _catKeys[i];
            }
        }

        private List<CatalogItem> Visible() {
            var r = new List<CatalogItem>();
            string q = ProductIO.Norm(_search.Text);
            string cat = SelectedCategory;
            // The haystack holds the name, barcode, English name and brand, so a search for any of them
            // reaches the row.
            if (q.Length > 0 && _norm == null) {
                _norm = new string[_all.Count];
                for (int i = 0; i < _all.Count; i++) {
                    var c = _all[i];
                    _norm[i] = ProductIO.Norm(c.Name) + "\n" + ProductIO.Norm(c.Barcode) + "\n" + ProductIO.Norm(c.NameEn) + "\n" + ProductIO.Norm(c.Brand);
                }
            }
            for (int i = 0; i < _all.Count; i++) {
                var it = _all[i];
                if (cat != null && it.Category != cat) continue;
                if (q.Length > 0 && _norm[i].IndexOf(q, StringComparison.Ordinal) < 0) continue;
                r.Add(it);
            }
            return r;
        }

        private void Fill() {
            var vis = Visible();
            _filling = true;
            _lv.BeginUpdate();
            _lv.Items.Clear();
            int drawn = 0;
            foreach (var it in vis) {
                if (++drawn > ShowMax) break;
                var row = new ListViewItem(it.Name);
                row.SubItems.Add(it.EnglishLine);
                row.SubItems.Add(it.Category.Length > 0 ? L.Cat(it.Category) : "");
                row.SubItems.Add(it.Barcode);
                row.Tag = it;
                row.Checked = _ticked.ContainsKey(it.Key);
                _lv.Items.Add(row);
            }
            _lv.EndUpdate();
            _filling = false;
            _count.Text = vis.Count > ShowMax ? L.T("catalog_of", new object[] { ShowMax, vis.Count })
                                              : L.T("catalog_of", new object[] { vis.Count, _all.Count });
            ShowPicked();
            if (_lv.Items.Count > 0 && _lv.SelectedIndices.Count == 0) _lv.Items[0].Selected = true;
        }

        // Remember picks across filters: a search picks one thing, changes it, picks the next.
        private void Tick(ListViewItem row) {
            if (_filling || row == null || !(row.Tag is CatalogItem)) return;
            var it = (CatalogItem)row.Tag;
            if (row.Checked) _ticked[it.Key] = it; else _ticked.Remove(it.Key);
            ShowPicked();
        }

        private void ShowPicked() {
            _picked.Text = L.T("catalog_picked", new object[] { _ticked.Count });
        }

        // ---- keys: Up/Down move the highlight; Space (or Enter off the search box) ticks it;
        // Ctrl+A ticks every row on screen.

        private void ToggleSelected() {
            if (_lv.SelectedItems.Count == 0) return;
            bool on = !_lv.SelectedItems[0].Checked;
            foreach (ListViewItem it in _lv.SelectedItems) it.Checked = on;
        }

        private void TickAllShown() {
            // Only what is on screen: a filtered set can number in the thousands, and ticking blind would
            // add products that nobody can see.
            _lv.BeginUpdate();
            foreach (ListViewItem it in _lv.Items) it.Checked = true;
            _lv.EndUpdate();
            ShowPicked();
        }

        private void AddTicked() {
            if (_ticked.Count == 0) { BigMsg.Info(this, L.T("catalog_none_ticked")); return; }
            // Keep the catalogue's own order rather than the order boxes were ticked in.
            var picked = new List<CatalogItem>();
            foreach (var it in _all) if (_ticked.ContainsKey(it.Key)) picked.Add(it);
            int added = 0, skipped = 0;
            var pics = new List<Product>();      // what is still owed a picture
            var codes = new List<string>();
            try {
                foreach (var it in picked) {
                    string why;
                    Product p = CatalogAdd.Build(it, it.Name, 0M, out why);
                    if (p == null) { skipped++; continue; }
                    Store.AddInCategory(p);
                    added++;
                    // The picture goes in after the save below.
                    if (it.HasImage && it.Barcode.Length > 0) { pics.Add(p); codes.Add(it.Barcode); }
                }
                if (added > 0) Store.SaveProducts();
            } catch (Exception e) {
                Store.Log(e);
                BigMsg.Error(this, e.Message, e);
            }
            Added += added;
            Store.Log("catalog: added " + added.ToString(Fmt.Inv) + " products, skipped " + skipped.ToString(Fmt.Inv));
            string msg = L.T("catalog_added", new object[] { added, skipped });

            // Pictures second: the products are already saved, so a failed picture puts none of them
            // at risk.
            int pictures = 0;
            if (pics.Count > 0) {
                using (var pf = new CatalogPicturesForm(pics, codes)) {
                    pf.ShowDialog(this);
                    if (pf.Saved > 0) { try { Store.SaveProducts(); } catch (Exception e) { Store.Log(e); } }
                    msg += "\n" + L.T("cat_pics_done", new object[] { pf.Saved, pics.Count - pf.Saved });
                    pictures = pf.Saved;
                }
            }
            BigMsg.Info(this, msg);
            // Once a batch has saved pictures, offer what can be done with them.
            if (pictures > 0) CatalogAccess.OfferPictures(this);
            DialogResult = DialogResult.OK;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (keyData == (Keys.Control | Keys.F)) { _search.Focus(); _search.SelectAll(); return true; }
            if (keyData == Keys.F1) { ShowKeys(); return true; }
            if (keyData == (Keys.Control | Keys.A)) { TickAllShown(); return true; }
            if (_search.Focused && keyData == Keys.Return) { _debounce.Stop(); Fill(); if (_lv.Items.Count > 0) { _lv.Items[0].Selected = true; _lv.Focus(); } return true; }
            if (_lv.Focused && (keyData == Keys.Return || keyData == Keys.Space)) { ToggleSelected(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void ShowKeys() {
            var keys = new KeyMap();
            keys.Note(Keys.F1, Shortcuts.Name(Keys.F1), L.T("shortcuts_title"));
            keys.Note(Keys.F | Keys.Control, Shortcuts.Name(Keys.F | Keys.Control), L.T(""));
            keys.Note(Keys.Up, "↑ ↓", L.T("catalog_key_move"));
            keys.Note(Keys.Space, Shortcuts.Name(Keys.Space), L.T("catalog_key_tick"));
            keys.Note(Keys.Return, Shortcuts.Name(Keys.Return), L.T("catalog_key_tick"));
            keys.Note(Keys.A | Keys.Control, Shortcuts.Name(Keys.A | Keys.Control), L.T("catalog_key_all"));
            keys.Note(Keys.Escape, Shortcuts.Name(Keys.Escape), L.T("catalog_key_close"));
            Shortcuts.Show(this, L.T("catalog_title"), keys.Help);
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            base.OnFormClosed(e);
            if (_debounce != null) { _debounce.Stop(); _debounce.Dispose(); }
        }
    }

    // One catalogue entry in exactly the shape a hand-typed product takes. Its own class so the
    // batch pick and the scan dialog share one definition.
    public static class CatalogAdd {
        // Validate and build without saving, so a batch can save once at the end.
        public static Product Build(CatalogItem it, string name, decimal price, out string why) {
            why = "";
            name = (name ?? "").Trim();
            if (it == null || name.Length == 0) { why = L.T("name_required"); return null; }
            string bc = (it.Barcode ?? "").Trim();
            var clash = ProductIO.BarcodeOwner(bc, Store.Products);
            if (clash != null) { why = L.T("pack_dup_barcode", new object[] { bc, clash.Name }); return null; }
            var same = ProductIO.NameOwner(name);
            if (same != null) { why = L.T("pack_dup_name", new object[] { same.Name, L.Cat(same.Category) }); return null; }

            var p = new Product();
            p.Id = Store.NewProductId();
            p.Name = name;
            // Category goes through ProductIO's own normaliser so it is always a key the Products grid's
            // filter dropdown holds.
            p.Category = ProductIO.CategoryKey(it.Category.Length > 0 ? it.Category : "General");
            p.Description = it.EnglishLine;
            p.Price = price < 0M ? 0M : price;
            p.Cost = 0M;
            p.Barcode = bc;
            p.Active = true;
            p.Cook = Store.InferCook(p.Category);
            return p;
        }

        // Register the product and its picture. The picture is decoded out of the bundled bytes only
        // when the product is added, never while the list is being filled. A failed picture still leaves
        // the product, with no picture, rather than refusing the whole add.
        public static Product Add(CatalogItem it, string name, decimal price, out string why) {
            Product p = Build(it, name, price, out why);
            if (p == null) return null;

            Store.AddInCategory(p);

            byte[] pic = CatalogIndex.Picture(it);
            if (pic != null) {
                try { p.Image = CatalogNet.Keep(pic, p.Id); }
                catch (Exception e) { Store.Log(e); }
            }
            Store.SaveProducts();
            Store.Log("catalog: scan-to-add " + p.Barcode + " -> product " + p.Id
                + (p.Image.Length > 0 ? " (with picture)" : ""));
            return p;
        }
    }
}
