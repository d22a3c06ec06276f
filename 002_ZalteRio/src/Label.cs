/*
 * Builds a Windows Forms dialog where the user picks a product, a label size (a preset or custom
 * values), layout options and a copy count, sees a rendered preview, and prints labels for one
 * product or a whole list. LabelForm keeps its choices in Store.Settings: the constructor restores
 * the saved size key, and every preview refresh saves the current size, with custom dimensions
 * stored under their own keys. LabelSize is the editable size model that converts to and from
 * LabelSpec, builds the preset list and rebuilds the custom size from settings. LabelProfiles
 * keeps per-size calibration strings and the printer resolution in the same settings store. The
 * _busy flag stops the change handlers from switching to the custom size or re-rendering while
 * controls are filled in code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    public class LabelForm : Form
    {
        /// <summary>
        /// Entries of this combo match _products one-to-one by index, which SelectedProduct relies
        /// on.
        /// </summary>
        private readonly ComboBox _product;
        private readonly ComboBox _template;
        private readonly TextBox _w, _h, _cols, _gap, _count;
        private readonly CheckBox _rotate, _split;
        private readonly ComboBox _rows, _style;
        private readonly PictureBox _preview;
        private readonly Label _codeLabel;
        private readonly List<Product> _products = new List<Product>();
        /// <summary>
        /// The template combo lists these presets in the same order and then one extra custom
        /// entry, so any index at or past _templates.Count means custom.
        /// </summary>
        private readonly List<LabelSize> _templates = LabelSize.Presets();
        /// <summary>
        /// When set, this list replaces the store's products both in the product combo and in
        /// print-all, and its inactive products are included too.
        /// </summary>
        private readonly List<Product> _only;
        /// <summary>
        /// True while controls are filled in code, so OnEdit and Refresh2 return at once instead of
        /// reacting to each field change.
        /// </summary>
        private bool _busy;
        public const int MaxCount = 999;
        /// <summary>
        /// Copy count above which printing a single product asks for confirmation first.
        /// </summary>
        public const int AskAbove = 100;

        /// <summary>
        /// Passes no restricted list, so the combo offers the store's active products.
        /// </summary>
        public LabelForm(Product preselect) : this(preselect, null) { }

        public LabelForm(Product preselect, List<Product> only)
        {
            _only = only;
            Ui.Setup(this, true);
            Text = L.T("labels_title");
            var root = Ui.Table(2, 1);
            Ui.Cols(root, 470, -100);
            root.Padding = new Padding(12);

            var left = Ui.Table(2, 15);
            Ui.Cols(left, 150, -100);
            Ui.Rows(left, 52, 52, 42, 42, 42, 42, 46, 34, 34, 46, 48, 62, 30, 56, -100);
            left.Controls.Add(Ui.Lbl(L.T("product")), 0, 0);
            _product = DropDown();
            int pick = 0;
            // Store products are filtered by Active, but products from a restricted list are all
            // kept.
            foreach (Product p in only ?? Store.Products)
                if (p.Active || only != null) { _products.Add(p); _product.Items.Add(p.Name); }
            // A preselected product missing from the list, for example an inactive one, leaves the
            // selection on the first entry.
            if (preselect != null) { int i = _products.IndexOf(preselect); if (i >= 0) pick = i; }
            // Selecting before the handler below is attached avoids rendering a preview before the
            // other controls exist.
            if (_product.Items.Count > 0) _product.SelectedIndex = pick;
            _product.SelectedIndexChanged += delegate { Refresh2(); };
            left.Controls.Add(_product, 1, 0);

            left.Controls.Add(Ui.Lbl(L.T("label_size")), 0, 1);
            _template = DropDown();
            foreach (LabelSize t in _templates) _template.Items.Add(t.DisplayName());
            _template.Items.Add(L.T("label_custom"));
            // Attached before the saved size is restored below, so selecting the saved preset
            // fills the fields and renders the preview through ApplyTemplate.
            _template.SelectedIndexChanged += delegate { ApplyTemplate(); };
            left.Controls.Add(_template, 1, 1);

            left.Controls.Add(Ui.Lbl(L.T("label_width"), 12), 0, 2); _w = NumField(); left.Controls.Add(_w, 1, 2);
            left.Controls.Add(Ui.Lbl(L.T("label_height"), 12), 0, 3); _h = NumField(); left.Controls.Add(_h, 1, 3);
            left.Controls.Add(Ui.Lbl(L.T("label_columns"), 12), 0, 4); _cols = NumField(); left.Controls.Add(_cols, 1, 4);
            left.Controls.Add(Ui.Lbl(L.T("label_gap"), 12), 0, 5); _gap = NumField(); left.Controls.Add(_gap, 1, 5);
            left.Controls.Add(Ui.Lbl(L.T("label_rows"), 12), 0, 6);
            _rows = SmallDropDown(L.T("label_rows_1"), L.T("label_rows_2")); left.Controls.Add(_rows, 1, 6);
            _rotate = Check(L.T("label_rotate")); left.Controls.Add(_rotate, 1, 7);
            _split = Check(L.T("label_split_rows")); left.Controls.Add(_split, 1, 8);
            left.Controls.Add(Ui.Lbl(L.T("label_style"), 12), 0, 9);
            _style = SmallDropDown(L.T("label_style_barcode"), L.T("label_style_text")); left.Controls.Add(_style, 1, 9);
            left.Controls.Add(Ui.Lbl(L.T("label_count"), 12), 0, 10);
            var addRow = Ui.Table(3, 1);
            Ui.Cols(addRow, 56, -100, 56);
            addRow.Controls.Add(NumBtn("−", delegate { AddCount(-1); }), 0, 0);
            _count = new TextBox();
            _count.Font = Ui.F(16, true); _count.Dock = DockStyle.Fill;
            _count.TextAlign = HorizontalAlignment.Center; _count.Text = "1";
            _count.RightToLeft = System.Windows.Forms.RightToLeft.No;
            addRow.Controls.Add(_count, 1, 0);
            addRow.Controls.Add(NumBtn("+", delegate { AddCount(1); }), 2, 0);
            left.Controls.Add(addRow, 1, 10);

            var buttons = Ui.Table(2, 1);
            Ui.Cols(buttons, -58, -42);
            var print = Ui.Btn(L.T("print_labels"), 16, Ui.Blue, Color.White, delegate { DoPrint(); });
            print.Dock = DockStyle.Fill;
            print.Margin = new Padding(4, 6, 4, 6);
            buttons.Controls.Add(print, 0, 0);
            var printAll = Ui.Btn(L.T("print_all_labels"), 11, Ui.Dark, Color.White, delegate { DoPrintAll(); });
            printAll.Dock = DockStyle.Fill;
            printAll.Margin = new Padding(0, 6, 4, 6);
            buttons.Controls.Add(printAll, 1, 0);
            left.Controls.Add(buttons, 1, 11);

            _codeLabel = Ui.Lbl("", 11);
            _codeLabel.ForeColor = Ui.Gray;
            _codeLabel.RightToLeft = System.Windows.Forms.RightToLeft.No;
            left.Controls.Add(_codeLabel, 1, 12);

            var footer = Ui.Table(2, 1);
            Ui.Cols(footer, -55, -45);
            var cal = Ui.Btn(L.T("label_cal_btn"), 12, Ui.Orange, Color.White, delegate { Calibrate(); });
            cal.Dock = DockStyle.Fill;
            cal.Margin = new Padding(4, 4, 4, 4);
            footer.Controls.Add(cal, 0, 0);
            var close = Ui.Btn(L.T("close"), 13, Ui.Gray, Color.White, delegate { Close(); });
            close.Dock = DockStyle.Fill; close.Margin = new Padding(0, 4, 4, 4);
            footer.Controls.Add(close, 1, 0);
            left.Controls.Add(footer, 1, 13);

            root.Controls.Add(left, 0, 0);

            var right = Ui.Table(1, 2);
            Ui.Rows(right, 30, -100);
            right.Controls.Add(Ui.Lbl(L.T("label_preview"), 12, true), 0, 0);
            var scroll = new Panel(); scroll.Dock = DockStyle.Fill; scroll.AutoScroll = true;
            scroll.BackColor = Ui.LightGray;
            _preview = new PictureBox(); _preview.SizeMode = PictureBoxSizeMode.AutoSize;
            _preview.Location = new Point(16, 16); _preview.BackColor = Color.White;
            scroll.Controls.Add(_preview);
            right.Controls.Add(scroll, 0, 1);
            root.Controls.Add(right, 1, 0);
            Controls.Add(root);

            // A saved key that matches a preset selects that preset, "custom" rebuilds the custom
            // values from settings, and anything else falls back to the first preset.
            string saved = Store.Settings.Get("label_size", "");
            int ti = _templates.FindIndex(delegate(LabelSize z) { return z.Key == saved; });
            if (ti >= 0) _template.SelectedIndex = ti;
            else if (saved == "custom")
            {
                ShowSize(LabelSize.Custom());
                // ApplyTemplate returns without rendering for the custom index, so the preview is
                // rendered explicitly on the next line.
                _busy = true; _template.SelectedIndex = _template.Items.Count - 1; _busy = false;
                Refresh2();
            }
            else _template.SelectedIndex = 0;

            // Attached only after the initial size is shown; from then on any user change to these
            // options switches the template to custom and re-renders.
            _rows.SelectedIndexChanged += delegate { OnEdit(); };
            _style.SelectedIndexChanged += delegate { OnEdit(); };
            _split.CheckedChanged += delegate { OnEdit(); };
            _rotate.CheckedChanged += delegate { OnEdit(); };
        }

        private CheckBox Check(string text)
        {
            return new CheckBox { Text = text, Font = Ui.F(11.5f), Dock = DockStyle.Fill };
        }

        private ComboBox SmallDropDown(params string[] items)
        {
            ComboBox box = DropDown();
            box.Font = Ui.F(12);
            box.Margin = new Padding(4, 8, 4, 8);
            foreach (string s in items) box.Items.Add(s);
            // Preselects the first item so the index is never -1; ShowSize and CurrentSize treat
            // index 1 as the second option.
            box.SelectedIndex = 0;
            return box;
        }

        private void Calibrate()
        {
            // The calibration dialog is opened for the current size, and the preview is
            // re-rendered after it closes.
            using (LabelCalibrationForm f = new LabelCalibrationForm(CurrentSize())) { f.ShowDialog(this); }
            Refresh2();
        }

        private ComboBox DropDown()
        {
            return new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = Ui.F(14),
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 7, 4, 7)
            };
        }

        private TextBox NumField()
        {
            TextBox t = new TextBox();
            t.Font = Ui.F(13);
            t.Dock = DockStyle.Fill;
            t.RightToLeft = System.Windows.Forms.RightToLeft.No;
            t.Margin = new Padding(4, 6, 4, 6);
            // Any edit in a numeric field turns the size into a custom one through OnEdit.
            t.TextChanged += delegate { OnEdit(); };
            return t;
        }

        private Button NumBtn(string t, EventHandler click)
        {
            Button b = Ui.Btn(t, 18, Ui.LightGray, Ui.Text, click);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(2, 4, 2, 4);
            return b;
        }

        private void ApplyTemplate()
        {
            int i = _template.SelectedIndex;
            // For the custom entry or no selection the fields keep their values, so switching to
            // custom keeps the numbers being edited.
            if (i < 0 || i >= _templates.Count) return;
            ShowSize(_templates[i]);
            Refresh2();
        }

        /// <summary>
        /// Fills every size control from s under _busy, so their change events neither switch to
        /// custom nor render once per field; callers render afterwards with Refresh2.
        /// </summary>
        private void ShowSize(LabelSize s)
        {
            _busy = true;
            _w.Text = Num(s.WidthMm);
            _h.Text = Num(s.HeightMm);
            _cols.Text = s.Columns.ToString(Fmt.Inv);
            _gap.Text = Num(s.GapMm);
            _rotate.Checked = s.Rotate;
            // Only one or two rows can be shown, so any Rows value above 1 selects the second
            // option.
            _rows.SelectedIndex = s.Rows > 1 ? 1 : 0;
            _split.Checked = s.SplitRows;
            _style.SelectedIndex = (s.Style == "text") ? 1 : 0;
            _busy = false;
        }

        /// <summary>
        /// Whole numbers are written without decimals and others with up to two, in invariant
        /// culture: 38 gives "38" and 2.25 gives "2.25".
        /// </summary>
        private static string Num(float v) { return v == Math.Floor(v) ? ((int)v).ToString(Fmt.Inv) : v.ToString("0.##", Fmt.Inv); }

        private void OnEdit()
        {
            if (_busy) return;
            // Moving to the last combo entry makes CurrentSize read the fields instead of a
            // preset; the resulting ApplyTemplate call returns early, so the render happens here.
            _template.SelectedIndex = _template.Items.Count - 1;
            Refresh2();
        }

        private void AddCount(int d)
        {
            // Count() normalizes the text first, then the result is clamped: 999 + 1 stays 999 and
            // 1 − 1 stays 1.
            int n = Count() + d;
            if (n < 1) n = 1;
            if (n > MaxCount) n = MaxCount;
            _count.Text = n.ToString(Fmt.Inv);
        }

        private int Count()
        {
            decimal d = Fmt.ParseMoney(_count.Text, 1);
            // Clamps to 1..MaxCount and drops any fraction: a parsed 2.7 becomes 2, 0 becomes 1
            // and 5000 becomes 999.
            int n = d < 1 ? 1 : (d > MaxCount ? MaxCount : (int)Math.Truncate(d));
            // Writes the value back only when the text differs, so the field shows the count that
            // will actually be used.
            if (_count.Text.Trim() != n.ToString(Fmt.Inv)) _count.Text = n.ToString(Fmt.Inv);
            return n;
        }

        /// <summary>
        /// Returns 0 to mean the user cancelled; the confirmation appears only for one product with
        /// more than AskAbove copies, for example 150, because print-all asks its own question.
        /// </summary>
        private int CountToPrint(int products)
        {
            int each = Count();
            if (each * Math.Max(1, products) > AskAbove && products == 1
                && !BigMsg.Confirm(this, L.T("label_count_confirm", each))) return 0;
            return each;
        }

        /// <summary>
        /// For the barcode style, collects products with a blank barcode and no variants and offers
        /// to generate codes. It returns the list unchanged when nothing is missing or the style is
        /// text, null when a single product is declined, the list minus those products when several
        /// are declined, and otherwise the result of BarcodeTools.MakeFor.
        /// </summary>
        private List<Product> WithCodes(List<Product> list)
        {
            if (CurrentSize().Style == "text") return list;
            List<Product> missing = new List<Product>();
            VariantIndex index = new VariantIndex(Store.Products);
            foreach (Product p in list)
                if (Fmt.IsBlank(p.Barcode) && !index.HasVariants(p)) missing.Add(p);
            if (missing.Count == 0) return list;
            bool go = list.Count == 1
                ? BigMsg.Confirm(this, L.T("label_make_code_q", list[0].Name))
                : BigMsg.Confirm(this, L.T("label_make_codes_q", missing.Count));
            if (!go)
            {
                if (list.Count == 1) return null;
                List<Product> keep = new List<Product>();
                foreach (Product p in list) if (!missing.Contains(p)) keep.Add(p);
                return keep;
            }
            List<Product> made = BarcodeTools.MakeFor(this, list);
            // Re-renders so the caption and preview show any newly made code for the selected
            // product.
            Refresh2();
            return made;
        }

        private Product SelectedProduct
        {
            // Null when nothing is selected or the combo is empty.
            get { int i = _product.SelectedIndex; return (i >= 0 && i < _products.Count) ? _products[i] : null; }
        }

        private LabelSize CurrentSize()
        {
            int i = _template.SelectedIndex;
            // A preset is returned as the shared instance held in _templates, not as a copy.
            if (i >= 0 && i < _templates.Count) return _templates[i];
            // Custom values are clamped: width and height at least 5 mm, so "3" becomes 5; columns
            // 1..6, with non-numeric text giving 1 and "9" giving 6; and the gap is never
            // negative.
            float w = (float)Fmt.ParseMoney(_w.Text, 38);
            if (w < 5f) w = 5f;
            float height = (float)Fmt.ParseMoney(_h.Text, 25);
            if (height < 5f) height = 5f;
            int cols; if (!int.TryParse(_cols.Text.Trim(), out cols) || cols < 1) cols = 1;
            if (cols > 6) cols = 6;
            float gap = (float)Fmt.ParseMoney(_gap.Text, 0);
            if (gap < 0f) gap = 0f;
            LabelSize s = new LabelSize("custom", "label_custom", w, height, cols, gap, _rotate.Checked);
            // Rows, split and style are set after construction because the constructor does not
            // take them.
            s.Rows = (_rows.SelectedIndex == 1) ? 2 : 1;
            s.SplitRows = _split.Checked;
            s.Style = (_style.SelectedIndex == 1) ? "text" : "barcode";
            return s;
        }

        /// <summary>
        /// Updates the barcode caption, renders the preview, swaps in the new image and saves the
        /// size; any error is logged and shown in the caption instead of being thrown.
        /// </summary>
        private void Refresh2()
        {
            if (_busy) return;
            Product p = SelectedProduct;
            if (p == null) { _codeLabel.Text = L.T("no_products"); return; }
            try
            {
                _codeLabel.Text = Fmt.IsBlank(p.Barcode) ? L.T("label_no_code") : L.T("barcode") + ": " + p.Barcode.Trim();
                float px;
                // Screen pixels per millimetre times a 2.4 zoom: at 96 DPI that is about 3.78 ×
                // 2.4 ≈ 9.07 px/mm, so a 38 mm label is about 345 px wide.
                using (Graphics g = CreateGraphics()) px = (g.DpiX / 25.4f) * 2.4f;
                Image old = _preview.Image;
                _preview.Image = Labels.RenderImage(CurrentSize(), px, p, false, true, LabelProfiles.Dpi, null);
                // The old image is disposed only after the new one is assigned, so the PictureBox
                // never holds a disposed image.
                if (old != null) old.Dispose();
                Persist();
            }
            catch (Exception ex) { Store.Log(ex); _codeLabel.Text = ex.Message; }
        }

        private void Persist()
        {
            SettingsStore st = Store.Settings;
            LabelSize s = CurrentSize();
            st.Set("label_size", s.Key);
            // Custom values are written only for the custom size, so picking a preset keeps the
            // last custom dimensions for later.
            if (s.Key == "custom")
            {
                st.Set("label_w", Num(s.WidthMm)); st.Set("label_h", Num(s.HeightMm));
                st.Set("label_cols", s.Columns); st.Set("label_gap", Num(s.GapMm));
                st.Set("label_rotate", s.Rotate);
                st.Set("label_rows", s.Rows); st.Set("label_split", s.SplitRows); st.Set("label_style", s.Style);
            }
            // A failed save is ignored, and the values stay set in memory.
            try { st.Save(); } catch { }
        }

        private void DoPrint()
        {
            Product p = SelectedProduct;
            if (p == null) return;
            // The order is count confirmation first, then the missing-barcode check, then
            // printing; a cancel at either step prints nothing.
            int count = CountToPrint(1);
            if (count == 0) return;
            List<Product> pick = WithCodes(new List<Product> { p });
            if (pick == null || pick.Count == 0) return;
            // Prints the selected product p with the count from CountToPrint.
            try { Labels.Print(p, CurrentSize(), count); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
        }

        private void DoPrintAll()
        {
            int each = Count();
            List<Product> list = new List<Product>();
            // A restricted list is printed in full, including inactive products; otherwise only
            // active store products are printed.
            if (_only != null) list.AddRange(_only);
            else
                foreach (Product p in Store.Products)
                    if (p.Active) list.Add(p);
            if (list.Count == 0) return;
            // The prompt shows the total number of labels, for example 40 products × 3 copies =
            // 120.
            if (!BigMsg.Confirm(this, L.T("confirm_print_all", list.Count * each))) return;
            // The barcode step may drop products or cancel, so the list is checked again before
            // printing.
            list = WithCodes(list);
            if (list == null || list.Count == 0) return;
            try { Labels.PrintAll(list, CurrentSize(), each); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the dialog instead of passing the key on.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>
    /// Mutable label size: Key names a preset or "custom", and Name is a localization key that may
    /// be null.
    /// </summary>
    public class LabelSize
    {
        public string Key;
        public string Name;
        public float WidthMm, HeightMm;
        public int Columns;
        public int Rows = 1;
        public float GapMm;
        public bool Rotate, SplitRows;
        public string Style = "barcode";

        public LabelSize(string key, string name, float w, float h, int cols, float gap, bool rotate)
        { Key = key; Name = name; WidthMm = w; HeightMm = h; Columns = cols; GapMm = gap; Rotate = rotate; }

        /// <summary>
        /// Columns and the gaps between them: 3 columns of 38 mm with a 2 mm gap give 114 + 4 = 118
        /// mm.
        /// </summary>
        public float TotalWidth { get { return Columns * WidthMm + (Columns - 1) * GapMm; } }

        public LabelSpec Spec()
        {
            // A null Key becomes "custom"; SplitRows is kept only when the new spec's Pair is
            // true.
            LabelSpec s = new LabelSpec(Key ?? "custom", WidthMm, HeightMm, Columns, GapMm, Rows, Rotate, Style);
            s.SplitRows = SplitRows && s.Pair;
            return s;
        }

        public static LabelSize FromSpec(LabelSpec s, string nameKey)
        {
            // A blank nameKey is stored as null, so DisplayName builds the text from the
            // dimensions instead.
            LabelSize r = new LabelSize(s.Key, Fmt.IsBlank(nameKey) ? null : nameKey, (float)s.WidthMm, (float)s.HeightMm,
                s.Columns, (float)s.ColumnGapMm, s.Rotate);
            r.Rows = s.Rows;
            r.SplitRows = s.SplitRows;
            r.Style = s.Style;
            return r;
        }

        public string DisplayName()
        {
            // Without a name the text is width×height plus the localized unit, then the column
            // count when above 1 and a pair marker when there are two rows.
            if (!Fmt.IsBlank(Name)) return L.T(Name);
            string d = Num(WidthMm) + "×" + Num(HeightMm) + " " + L.T("unit_mm");
            if (Columns > 1) d += "  (" + Columns.ToString(Fmt.Inv) + "×)";
            if (Rows > 1) d += "  " + L.T("label_pair_short");
            return d;
        }

        /// <summary>
        /// Unlike the form's Num, this keeps at most one decimal: 40 gives "40" and 2.5 gives
        /// "2.5".
        /// </summary>
        private static string Num(float v) { return v == Math.Floor(v) ? ((int)v).ToString(Fmt.Inv) : v.ToString("0.#", Fmt.Inv); }

        /// <summary>
        /// Builds new instances on each call, in LabelPresets.All order, which the form's combo
        /// indexes depend on.
        /// </summary>
        public static List<LabelSize> Presets()
        {
            List<LabelSize> list = new List<LabelSize>();
            foreach (LabelPresets.Preset p in LabelPresets.All())
                list.Add(FromSpec(p.Spec, p.NameKey));
            return list;
        }

        /// <summary>
        /// Rebuilds the custom size from settings with defaults of 38×25 mm, 1 column and a 2 mm
        /// gap; a non-positive size or a negative gap falls back to its default, rows are clamped
        /// to 1..2, and any style other than "text" becomes "barcode".
        /// </summary>
        public static LabelSize Custom()
        {
            SettingsStore st = Store.Settings;
            float w = Mm(st.Get("label_w", "38"), 38f);
            float h = Mm(st.Get("label_h", "25"), 25f);
            int cols = Math.Max(1, st.GetInt("label_cols", 1));
            decimal gd = Fmt.ParseMoney(st.Get("label_gap", "2"), 2m); float g = gd >= 0 ? (float)gd : 2f;
            LabelSize s = new LabelSize("custom", "label_custom", w, h, cols, g, st.GetBool("label_rotate", false));
            s.Rows = Math.Max(1, Math.Min(2, st.GetInt("label_rows", 1)));
            s.SplitRows = st.GetBool("label_split", false);
            string style = st.Get("label_style", "barcode");
            s.Style = (style == "text") ? "text" : "barcode";
            return s;
        }

        /// <summary>
        /// Resolves the saved size like the form's constructor, except that an unknown or empty key
        /// gives the custom size instead of the first preset.
        /// </summary>
        public static LabelSize Current()
        {
            string key = Store.Settings.Get("label_size", "");
            foreach (LabelSize p in Presets()) if (p.Key == key) return p;
            return Custom();
        }

        internal static float Mm(string text, float def)
        { decimal d = Fmt.ParseMoney(text, (decimal)def); return d > 0 ? (float)d : def; }
    }

    public static class LabelProfiles
    {
        public static string SettingKey(LabelSpec spec)
        {
            // Each size key gets its own calibration entry; a null spec or a blank key shares the
            // custom entry.
            return "label_cal_" + (spec == null || Fmt.IsBlank(spec.Key) ? "custom" : spec.Key);
        }

        public static LabelCalibration Get(LabelSpec spec)
        {
            // The defaults for this spec are used when nothing is stored or the stored text cannot
            // be used.
            LabelCalibration fallback = LabelCalibration.DefaultsFor(spec);
            return LabelCalibration.Parse(Store.Settings.Get(SettingKey(spec), ""), fallback);
        }

        public static void Save(LabelSpec spec, LabelCalibration c)
        {
            Store.Settings.Set(SettingKey(spec), c.Serialize());
            // Save errors are logged rather than thrown, and the value stays set in memory.
            try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
        }

        public static int Dpi
        {
            // Only 203 and 300 are possible: any stored value of 300 or more reads as 300 and
            // anything lower, such as 250, reads as 203; the setter normalizes values the same
            // way.
            get { return Store.Settings.GetInt("label_dpi", 203) >= 300 ? 300 : 203; }
            set { Store.Settings.Set("label_dpi", value >= 300 ? 300 : 203); }
        }
    }
}
