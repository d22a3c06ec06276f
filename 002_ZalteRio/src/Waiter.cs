/*
 * Lets staff manage the child variants of a product group and lets a cashier pick one at sale
 * time, beside a small order-line type that joins a line's options and note. The variants window
 * lists Store.Variants of the master and opens the edit dialog for Add and Edit, or the generate
 * dialog, whose value lists are crossed into labels by Combine. Every change passes through Save:
 * it rewrites the master's Variant string from the axes box, persists with Store.SaveProducts and
 * redraws the list. The edit dialog changes the passed Product in place only after all its checks
 * pass. The picker shows active children as buttons and returns the one tapped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // One line of an order being placed. Delta is the price change
    // the modifiers make.
    public class WaiterLine
    {
        public Product P;

        // The modifiers as the cashier chose them; Note is the free note.
        public string Options = "";
        public string Note = "";
        public decimal Delta;
        /// <summary>
        /// A new line starts at quantity one.
        /// </summary>
        public decimal Qty = 1m;

        // Options and note joined into one line, with the separator of
        // the current locale.
        public string ModifiersText
        {
            get
            {
                // With a blank note the options come back alone, and a null Options gives "". With
                // options "Large" and note "no ice", the result is "Large", the locale separator,
                // then "no ice". With blank options only the note is returned.
                if (Fmt.IsBlank(Note)) return Options ?? "";
                if (!Fmt.IsBlank(Options))
                    return Options + ModifierChoice.SeparatorFor(L.Locale) + Note;
                return Note;
            }
        }
    }

    // Lists the variants of a product group and lets them be added,
    // edited, generated, toggled and deleted.
    public class VariantsForm : Form
    {
        // Translation keys of the common axes offered as suggestions.
        public static readonly string[] Suggestions = { "variant_color", "variant_size",
            "variant_flavor", "variant_weight", "variant_model", "variant_material" };

        /// <summary>
        /// The group parent. Every variant made here gets Parent set to its Id, and Save rewrites
        /// its Variant string from the axes box on every action.
        /// </summary>
        private readonly Product _master;
        private readonly TextBox _axes;
        private readonly ListView _lv;

        public VariantsForm(Product master)
        {
            _master = master;
            Ui.Setup(this);
            Text = L.T("variants");
            BackColor = Ui.Panel;
            ClientSize = new Size(980, 600);
            Padding = new Padding(16);

            TableLayoutPanel root = Ui.Table(1, 4);
            Ui.Rows(root, 44, 52, 40, -100);

            root.Controls.Add(Ui.Lbl(L.T("variants_of", master.Name), 16, true,
                ContentAlignment.MiddleCenter), 0, 0);

            // The axes, joined into the master's variant string.
            TableLayoutPanel form = Ui.Table(2, 1);
            Ui.Cols(form, 150, -100);
            form.Controls.Add(Ui.Lbl(L.T("variant_axes"), 12, false, ContentAlignment.MiddleLeft),
                0, 0);
            _axes = new TextBox();
            _axes.Font = Ui.F(14);
            _axes.Dock = DockStyle.Fill;
            // The master's Variant string holds the axes, and ParseAxes reads them back from this
            // box.
            _axes.Text = master.Variant;
            MainForm.SetCue(_axes, L.T("variant_axes_cue"));
            form.Controls.Add(_axes, 1, 0);
            root.Controls.Add(form, 0, 1);

            // The common axes, as suggestions rather than a requirement.
            FlowLayoutPanel sugg = new FlowLayoutPanel();
            sugg.Dock = DockStyle.Fill;
            sugg.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            sugg.Margin = new Padding(150, 0, 0, 0);
            foreach (string key in Suggestions)
            {
                // The name is declared inside the loop, so each button's delegate keeps its own
                // axis. AddAxis receives the display text, not the key.
                string name = L.T(key);
                Button b = Ui.Btn("+ " + name, 10, Ui.LightGray, Ui.Text,
                    delegate { AddAxis(name); });
                b.AutoSize = true;
                b.Margin = new Padding(2);
                sugg.Controls.Add(b);
            }
            root.Controls.Add(sugg, 0, 2);

            TableLayoutPanel mid = Ui.Table(2, 1);
            Ui.Cols(mid, -100, 220);

            _lv = Ui.BigList(13, 38);
            _lv.Columns.Add(L.T("variant"), 180);
            _lv.Columns.Add(L.T("barcode"), 125);
            _lv.Columns.Add(L.T("price"), 80, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("cost"), 80, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("stock"), 80, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("par"), 80, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("active"), 80, HorizontalAlignment.Center);
            // A double-click does the same as the Edit button.
            _lv.DoubleClick += delegate { Edit(); };
            mid.Controls.Add(_lv, 0, 0);

            TableLayoutPanel side = Ui.Table(1, 7);
            Ui.Rows(side, 62, 62, 62, 62, 62, -100, 62);
            side.Margin = new Padding(8, 0, 0, 0);
            side.Controls.Add(Side(L.T("add"), Ui.Green, delegate { Add(); }), 0, 0);
            side.Controls.Add(Side(L.T("edit"), Ui.Blue, delegate { Edit(); }), 0, 1);
            side.Controls.Add(Side(L.T("variant_generate"), Ui.Orange, delegate { Generate(); }), 0, 2);
            side.Controls.Add(Side(L.T("active") + " / " + L.T("inactive"), Ui.Gray,
                delegate { ToggleActive(); }), 0, 3);
            side.Controls.Add(Side(L.T("delete"), Ui.Red, delegate { Delete(); }), 0, 4);
            side.Controls.Add(Side(L.T("close"), Ui.Dark, delegate { Close(); }), 0, 6);
            mid.Controls.Add(side, 1, 0);
            root.Controls.Add(mid, 0, 3);

            Controls.Add(root);
            // -1 draws the rows with nothing selected.
            Fill(-1);
        }

        private static Button Side(string text, Color c, EventHandler click)
        {
            Button b = Ui.Btn(text, 12, c, Color.White, click);
            b.Dock = DockStyle.Fill;
            return b;
        }

        // The variant string being edited, as an axis list. Empty entries
        // and duplicates drop out. Accepts "/", ",", ";" and "،" between axes.
        public string[] Axes
        {
            get { return ParseAxes(_axes.Text); }
        }

        /// <summary>
        /// Every separator is turned into "/" before splitting, and each piece is trimmed. For
        /// example, "Color, Size ; Color /" gives ["Color", "Size"]. Duplicates are found with
        /// case-sensitive string equality, so "color" and "Color" are both kept. A null gives an
        /// empty array. The generate dialog uses the same parse for its value lists.
        /// </summary>
        public static string[] ParseAxes(string s)
        {
            List<string> outList = new List<string>();
            if (s == null) return outList.ToArray();
            foreach (string part in s.Replace('،', '/').Replace(',', '/').Replace(';', '/')
                .Split('/'))
            {
                string v = part.Trim();
                if (v.Length > 0 && !outList.Contains(v)) outList.Add(v);
            }
            return outList.ToArray();
        }

        // Adds an axis the box does not already have.
        private void AddAxis(string name)
        {
            // The box is re-parsed, so adding an axis also normalises it. "Color, Size" plus
            // Weight becomes "Color / Size / Weight".
            List<string> axes = new List<string>(Axes);
            if (axes.Contains(name)) return;
            axes.Add(name);
            _axes.Text = string.Join(" / ", axes.ToArray());
        }

        /// <summary>
        /// select is a row index to highlight after the redraw. Values outside the list, such as
        /// -1, leave nothing selected.
        /// </summary>
        private void Fill(int select)
        {
            _lv.BeginUpdate();
            _lv.Items.Clear();
            foreach (Product v in Store.Variants(_master.Id))
            {
                ListViewItem it = new ListViewItem(v.Variant);
                it.SubItems.Add(v.Barcode);
                it.SubItems.Add(Fmt.Money(v.Price));
                it.SubItems.Add(Fmt.Money(v.Cost));
                it.SubItems.Add(Fmt.Qty(v.Stock, v.Unit));
                it.SubItems.Add(Fmt.Qty(v.Par));
                it.SubItems.Add(v.Active ? L.T("active") : L.T("inactive"));
                // An inactive row turns gray even when it is also out of stock. The red colour
                // only marks active rows.
                if (!v.Active) it.ForeColor = Ui.Gray;
                else if (v.OutOfStock) it.ForeColor = Ui.Red;
                // The Tag holds the Product itself, so Selected hands back that object and the
                // dialogs edit it in place.
                it.Tag = v;
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
            if (select >= 0 && select < _lv.Items.Count)
            {
                _lv.Items[select].Selected = true;
                _lv.Items[select].EnsureVisible();
            }
        }

        private Product Selected
        {
            // Only the first selected row counts.
            get { return _lv.SelectedItems.Count > 0 ? (Product)_lv.SelectedItems[0].Tag : null; }
        }

        private int SelectedIndex
        {
            get { return _lv.SelectedIndices.Count > 0 ? _lv.SelectedIndices[0] : -1; }
        }

        /// <summary>
        /// Delete and toggle call this too, so any pending change in the axes box is also saved
        /// then. A failed SaveProducts is logged and shown. The in-memory changes stay, and the
        /// list is still redrawn.
        /// </summary>
        private void Save(int select)
        {
            // The master's variant string follows the axes box.
            _master.Variant = string.Join(" / ", Axes);
            try { Store.SaveProducts(); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            Fill(select);
        }

        // A new child of the master, copying its category, prices and details.
        private Product NewVariant()
        {
            // Variant, Name, Barcode and stock are not copied here. The edit dialog or Generate
            // fills the label and name.
            return new Product
            {
                Id = Store.NewProductId(),
                Parent = _master.Id,
                Category = _master.Category,
                Cook = _master.Cook,
                Price = _master.Price,
                Cost = _master.Cost,
                SalePrice = _master.SalePrice,
                Unit = _master.Unit,
                ByWeight = _master.ByWeight,
                Description = _master.Description,
                Modifiers = _master.Modifiers,
                Image = _master.Image,
                EtaCode = _master.EtaCode,
            };
        }

        private void Add()
        {
            Product v = NewVariant();
            // If the dialog is cancelled, the new product is dropped before it is ever inserted.
            if (!VariantEditForm.Edit(this, _master, v, Axes)) return;
            ProductIO.InsertAfterGroup(_master, v);
            // Highlights the last row of the group.
            Save(Store.Variants(_master.Id).Count - 1);
        }

        private void Edit()
        {
            Product v = Selected;
            // The index is read before the dialog opens, so Save can select the same row again
            // afterwards.
            int i = SelectedIndex;
            if (v == null) return;
            if (VariantEditForm.Edit(this, _master, v, Axes)) Save(i);
        }

        // Catalog only - the variant stays in the store. Inactive rows are
        // shown in gray.
        private void ToggleActive()
        {
            Product v = Selected;
            int i = SelectedIndex;
            if (v == null) return;
            // Flips the flag with no confirmation and saves straight away.
            v.Active = !v.Active;
            Save(i);
        }

        private void Delete()
        {
            Product v = Selected;
            if (v == null) return;
            if (!BigMsg.Confirm(this, L.T("confirm_delete", v.Name))) return;
            // The text passed with the deleted product is the reason given to
            // Store.DeleteProducts. Save(-1) then clears the selection.
            Store.DeleteProducts(new[] { v }, "variants: deleted");
            Save(-1);
        }

        // The cross product of one value list per axis. Combinations that
        // already exist are skipped.
        private void Generate()
        {
            string[] axes = Axes;
            // Generating needs at least one axis, because the dialog shows one box per axis.
            if (axes.Length == 0) { BigMsg.Info(this, L.T("variant_axes_first")); return; }

            List<string[]> values = VariantGenForm.Ask(this, axes);
            // Null means the generate dialog was closed without OK.
            if (values == null) return;

            List<string> labels = new List<string>();
            // Value lists [["Red","Blue"],["S","M"]] give "Red / S", "Red / M", "Blue / S" and
            // "Blue / M", in that order.
            Combine(values, 0, "", labels);

            int made = 0;
            foreach (string label in labels)
            {
                bool exists = false;
                // The match is exact string equality, so an existing "red / s" does not stop "Red
                // / S" from being created.
                foreach (Product v in Store.Variants(_master.Id))
                    if (v.Variant == label) { exists = true; break; }
                if (exists) continue;

                Product nv = NewVariant();
                nv.Variant = label;
                // Generated children get a label and a name, but no barcode. Prices and the other
                // details come from NewVariant.
                nv.Name = Store.VariantName(_master, label);
                ProductIO.InsertAfterGroup(_master, nv);
                made++;
            }
            // One save covers every insert. The count is reported even when it is zero.
            Save(-1);
            BigMsg.Info(this, L.T("variant_generated", made));
        }

        // An empty value list contributes nothing to the label.
        private static void Combine(List<string[]> values, int depth, string prefix,
            List<string> outList)
        {
            // If every list was empty, the prefix is still "" and no label is added.
            if (depth == values.Count)
            {
                if (prefix.Length > 0) outList.Add(prefix);
                return;
            }
            // An empty list is skipped instead of cutting the product short. [["Red"],[],["S"]]
            // gives only "Red / S".
            if (values[depth].Length == 0)
            {
                Combine(values, depth + 1, prefix, outList);
                return;
            }
            foreach (string val in values[depth])
                Combine(values, depth + 1, prefix.Length == 0
                    ? val : prefix + " / " + val, outList);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the window without saving.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    // One child: its own values per axis, barcode, price, stock. The
    // number of boxes follows the axes, so a single axis shows one box.
    public class VariantEditForm : Form
    {
        /// <summary>
        /// One box per axis, in axis order. SaveClicked joins the boxes that are not blank.
        /// </summary>
        private readonly List<TextBox> _values = new List<TextBox>();
        private readonly TextBox _barcode;
        private readonly TextBox _price;
        private readonly TextBox _cost;
        private readonly TextBox _stock;
        private readonly TextBox _par;
        private readonly TextBox _expiry;
        private readonly CheckBox _active;
        private readonly Product _v;
        private readonly Product _master;

        // The row exactly as it was drawn, for KeepUntouched.
        private readonly Product _shown;

        // The stock box as this editor drew it; stock is set only when
        // its text has changed.
        private readonly string _stockShown;

        /// <summary>
        /// Returns true only when SaveClicked set OK, and by then v has already been changed. On
        /// cancel, v is left as it was.
        /// </summary>
        public static bool Edit(IWin32Window owner, Product master, Product v, string[] axes)
        {
            using (VariantEditForm f = new VariantEditForm(master, v, axes))
                return f.ShowDialog(owner) == DialogResult.OK;
        }

        private VariantEditForm(Product master, Product v, string[] axes)
        {
            _master = master;
            _v = v;
            // Copied before any control is built, so it holds v exactly as passed in.
            _shown = CloudMap.CopyProduct(v);
            Ui.Setup(this);
            Text = L.T("variant");
            BackColor = Ui.Panel;
            Padding = new Padding(16);

            TableLayoutPanel p = Ui.Table(2, 1);
            Ui.Cols(p, 160, -100);

            // One label per axis, so a two-axis variant reads like a
            // two-axis catalog instead of one run-together string.
            p.RowCount = 0;
            // Labels are stored joined with " / ", so splitting on "/" and trimming recovers the
            // values. "Red / S" with the axes [Color, Size] fills the boxes "Red" and "S". Parts
            // beyond the number of axes are not shown, and missing parts leave a box blank.
            string[] parts = v.Variant.Split('/');
            // With no axes, a single box holds the whole variant string.
            if (axes.Length == 0)
            {
                TextBox only = Box(v.Variant);
                _values.Add(only);
                Row(p, L.T("variant"), only);
            }
            else
            {
                for (int i = 0; i < axes.Length; i++)
                {
                    TextBox b = Box(i < parts.Length ? parts[i].Trim() : "");
                    _values.Add(b);
                    Row(p, axes[i], b);
                }
            }
            _barcode = Box(v.Barcode); _barcode.RightToLeft = RightToLeft.No;
            Row(p, L.T("barcode"), _barcode);
            _price = Num(Fmt.Money(v.Price)); Row(p, L.T("price"), _price);
            _cost = Num(Fmt.Money(v.Cost)); Row(p, L.T("cost"), _cost);
            _stock = Num(Fmt.Qty(v.Stock)); Row(p, L.T("stock"), _stock);
            // The formatted text is recorded, so the check in SaveClicked compares against what
            // the user actually saw.
            _stockShown = _stock.Text.Trim();
            _par = Num(Fmt.Qty(v.Par)); Row(p, L.T("par"), _par);
            // The variant's own expiry date; blank means none.
            _expiry = Num(Fmt.DateOrEmpty(v.Expiry));
            MainForm.SetCue(_expiry, L.T("no_expiry"));
            Row(p, L.T("expiry"), _expiry);
            _active = new CheckBox();
            _active.Text = L.T("show_on_screen");
            _active.Font = Ui.F(12);
            _active.Checked = v.Active;
            _active.Dock = DockStyle.Fill;
            Row(p, "", _active);

            TableLayoutPanel r = Ui.Table(2, 1);
            Ui.Cols(r, -50, -50);
            Button bOk = Ui.Btn(L.T("save"), 14, Ui.Green, Color.White,
                delegate { SaveClicked(); });
            bOk.Dock = DockStyle.Fill;
            Button bCancel = Ui.Btn(L.T("cancel"), 14, Ui.Gray, Color.White,
                delegate { DialogResult = DialogResult.Cancel; });
            bCancel.Dock = DockStyle.Fill;
            r.Controls.Add(bOk, 0, 0);
            r.Controls.Add(bCancel, 1, 0);
            // The button row is added after every Row call, as a 64-pixel row spanning both
            // columns.
            int row = p.RowCount++;
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            p.Controls.Add(r, 0, row);
            p.SetColumnSpan(r, 2);
            int body = 0;
            // The dialog's height comes from the sum of the absolute row heights. With two axes
            // there are nine 48-pixel rows plus the 64-pixel button row, which is 496. Adding 40
            // gives 536, under the 700 cap. A taller body scrolls.
            foreach (RowStyle rs in p.RowStyles) body += (int)rs.Height;
            ClientSize = new Size(560, Math.Min(700, body + 40));
            p.AutoScroll = true;
            Controls.Add(p);
            CancelButton = bCancel;
        }

        /// <summary>
        /// Each call adds a new 48-pixel row, with the label in column 0 and the control in column
        /// 1.
        /// </summary>
        private static void Row(TableLayoutPanel t, string label, Control c)
        {
            int i = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            t.Controls.Add(Ui.Lbl(label, 13, false, ContentAlignment.MiddleLeft), 0, i);
            c.Dock = DockStyle.Fill;
            t.Controls.Add(c, 1, i);
        }

        private static TextBox Box(string value)
        {
            return new TextBox { Font = Ui.F(14), Dock = DockStyle.Fill, Text = value };
        }

        /// <summary>
        /// Numbers and dates are laid out left to right, even in a right-to-left locale.
        /// </summary>
        private static TextBox Num(string value)
        {
            TextBox b = Box(value);
            b.RightToLeft = RightToLeft.No;
            return b;
        }

        private void SaveClicked()
        {
            List<string> parts = new List<string>();
            foreach (TextBox b in _values)
            {
                string s = b.Text.Trim();
                if (s.Length > 0) parts.Add(s);
            }
            if (parts.Count == 0) { BigMsg.Info(this, L.T("variant_label_needed")); return; }
            // Blank boxes are skipped, so the label keeps only the values given, in axis order.
            string label = string.Join(" / ", parts.ToArray());

            // Two children with one combination could not be told apart,
            // so refuse it the same way two products with one name are refused.
            foreach (Product other in Store.Variants(_master.Id))
            {
                // Compared by reference, so the variant being edited does not count as its own
                // duplicate.
                if (other != _v && ProductIO.Same(other.Variant, label))
                {
                    BigMsg.Info(this, L.T("variant_exists", label));
                    return;
                }
            }

            // Barcodes are unique across products and variants alike.
            // Blank is allowed, and shared with nothing.
            Product clash = ProductIO.BarcodeOwner(_barcode.Text, Store.Products, _v);
            if (clash != null)
            { BigMsg.Info(this, L.T("dup_barcode_info", _barcode.Text.Trim(), clash.Name)); return; }

            // A typed date either reads in full or it is refused. Blank is no date.
            // Checked before the variant is touched, like the rest of this.
            DateTime exp = Fmt.ParseDate(_expiry.Text);
            // A failed parse shows up as DateTime.MinValue, so typed text that gives MinValue is
            // refused.
            if (!Fmt.IsBlank(_expiry.Text) && exp == DateTime.MinValue)
            { BigMsg.Info(this, L.T("bad_date")); return; }

            // The row before this save writes it, for KeepUntouched below.
            Product before = CloudMap.CopyProduct(_v);
            _v.Variant = label;
            _v.Name = Store.VariantName(_master, label);
            _v.Barcode = _barcode.Text.Trim();
            _v.Price = Fmt.ParseMoney(_price.Text, 0m);
            _v.Cost = Fmt.ParseMoney(_cost.Text, 0m);
            // For a product that is not fractional, par is truncated, so 2.7 is saved as 2. Text
            // that cannot be read becomes 0.
            _v.Par = _v.Fractional ? Fmt.ParseQty(_par.Text, 0m)
                : Math.Truncate(Fmt.ParseQty(_par.Text, 0m));
            _v.Expiry = exp;
            _v.Active = _active.Checked;
            CloudMap.KeepUntouched(_v, _shown, before);
            // Stock goes through Store.SetStock only when the box text differs from what was
            // drawn. An unchanged box leaves stock alone, and the "edit" and "variant editor"
            // texts go along with the change.
            if (_stock.Text.Trim() != _stockShown)
                Store.SetStock(_v, _v.Fractional ? Fmt.ParseQty(_stock.Text, 0m)
                    : Math.Truncate(Fmt.ParseQty(_stock.Text, 0m)), "edit", "variant editor");
            // Setting DialogResult closes the modal dialog, and Edit then returns true.
            DialogResult = DialogResult.OK;
        }
    }

    // One line per axis, each with its own values.
    public class VariantGenForm : Form
    {
        private readonly List<TextBox> _boxes = new List<TextBox>();
        /// <summary>
        /// Stays null unless OK runs Finish. That is how Ask tells a cancel apart from an empty
        /// answer.
        /// </summary>
        private List<string[]> _result;

        public static List<string[]> Ask(IWin32Window owner, string[] axes)
        {
            using (VariantGenForm f = new VariantGenForm(axes))
            { f.ShowDialog(owner); return f._result; }
        }

        private VariantGenForm(string[] axes)
        {
            Ui.Setup(this);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            Padding = new Padding(16);

            // The rows are the title, the hint, one row per axis and the buttons.
            TableLayoutPanel p = Ui.Table(2, axes.Length + 3);
            Ui.Cols(p, 150, -100);
            // The hint row is sized to its text, between 40 and 120 pixels,
            // so the buttons below it stay on the card.
            float[] hrs = new float[axes.Length + 3];
            int hintH;
            // The measured height plus 8 is clamped to between 40 and 120. A 50-pixel text gives
            // 58, a 200-pixel text gives 120, and a 20-pixel text gives 40.
            using (Font f = Ui.F(10.5f)) hintH = Math.Max(40, Math.Min(120,
                TextRenderer.MeasureText(L.T("variant_generate_hint"), f,
                    new Size(520, int.MaxValue), TextFormatFlags.WordBreak).Height + 8));
            hrs[0] = 46; hrs[1] = hintH;
            for (int i = 0; i < axes.Length; i++) hrs[i + 2] = 52;
            hrs[hrs.Length - 1] = 64; Ui.Rows(p, hrs);
            Label title = Ui.Lbl(L.T("variant_generate"), 16, true, ContentAlignment.MiddleCenter);
            p.Controls.Add(title, 0, 0);
            p.SetColumnSpan(title, 2);

            Label hint = Ui.Lbl(L.T("variant_generate_hint"), 10.5f, false,
                ContentAlignment.MiddleLeft);
            hint.ForeColor = Ui.Gray;
            p.Controls.Add(hint, 0, 1);
            p.SetColumnSpan(hint, 2);

            for (int i = 0; i < axes.Length; i++)
            {
                p.Controls.Add(Ui.Lbl(axes[i], 13, false, ContentAlignment.MiddleLeft), 0, i + 2);
                TextBox b = new TextBox();
                b.Font = Ui.F(14);
                b.Dock = DockStyle.Fill;
                _boxes.Add(b);
                p.Controls.Add(b, 1, i + 2);
            }

            TableLayoutPanel r = Ui.Table(2, 1);
            Ui.Cols(r, -50, -50);
            Button bOk = Ui.Btn(L.T("ok"), 14, Ui.Green, Color.White, delegate { Finish(); });
            bOk.Dock = DockStyle.Fill;
            Button bCancel = Ui.Btn(L.T("cancel"), 14, Ui.Gray, Color.White, delegate { Close(); });
            bCancel.Dock = DockStyle.Fill;
            r.Controls.Add(bOk, 0, 0);
            r.Controls.Add(bCancel, 1, 0);
            p.Controls.Add(r, 0, axes.Length + 2);
            p.SetColumnSpan(r, 2);

            // The height repeats the row sizes plus 32. Two axes with a 58-pixel hint give 46 + 58
            // + 104 + 64 + 32 = 304.
            ClientSize = new Size(560, 46 + hintH + 52 * axes.Length + 64 + 32);
            Controls.Add(p);
            CancelButton = bCancel;
        }

        private void Finish()
        {
            _result = new List<string[]>();
            foreach (TextBox b in _boxes)
                _result.Add(VariantsForm.ParseAxes(b.Text));
            Close();
        }
    }

    // The variant picker. Shows the group's active children as buttons with
    // each one's price and stock, honouring the "hide out of stock" setting.
    public class VariantPickForm : Form
    {
        /// <summary>
        /// Stays null unless a variant button is tapped. Pick returns it as it is.
        /// </summary>
        private Product _result;

        // The picked variant, or null when the picker was dismissed.
        public static Product Pick(IWin32Window owner, Product master)
        {
            using (VariantPickForm f = new VariantPickForm(master))
            { f.ShowDialog(owner); return f._result; }
        }

        public VariantPickForm(Product master)
        {
            Ui.Setup(this);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            Padding = new Padding(16);

            // Off unless the setting says otherwise.
            bool hide = Store.Settings.GetBool("hide_out_of_stock", false);

            TableLayoutPanel p = Ui.Table(1, 3);
            Ui.Rows(p, 50, -100, 60);
            p.Controls.Add(Ui.Lbl(master.Name +
                    (Fmt.IsBlank(master.Variant) ? "" : "  -  " + master.Variant),
                17, true, ContentAlignment.MiddleCenter), 0, 0);

            FlowLayoutPanel grid = new FlowLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.AutoScroll = true;
            grid.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;

            int shown = 0;
            foreach (Product v in Store.Variants(master.Id))
            {
                // Inactive children are never offered. Out-of-stock ones are dropped only when
                // hiding is on.
                if (!v.Active) continue;
                if (hide && v.OutOfStock) continue;
                // The copy gives each button's delegate its own variant.
                Product pick = v;
                // The button shows SellPrice rather than Price.
                string label = v.Variant + "\n" + Fmt.Money(v.SellPrice);
                // Stock is shown only for tracked products.
                if (v.Tracked) label += "   (" + Fmt.Qty(v.Stock, v.Unit) + ")";
                // Out-of-stock variants are shaded.
                Color c = v.OutOfStock ? Ui.Shade(Ui.CatColor(v.Category), 0.6f)
                    : Ui.CatColor(v.Category);
                Button b = Ui.Btn(label, 12, c, Ui.Text, delegate
                {
                    _result = pick;
                    Close();
                });
                b.Size = new Size(190, 76);
                b.Margin = new Padding(5);
                grid.Controls.Add(b);
                shown++;
            }
            // With no buttons at all, a message is shown so the grid is not left blank.
            if (shown == 0)
            {
                Label none = Ui.Lbl(L.T("variant_none_available"), 13, false,
                    ContentAlignment.MiddleCenter);
                none.ForeColor = Ui.Gray;
                none.Dock = DockStyle.Fill;
                grid.Controls.Add(none);
            }
            p.Controls.Add(grid, 0, 1);

            Button bCancel = Ui.Btn(L.T("cancel"), 14, Ui.Gray, Color.White, delegate { Close(); });
            bCancel.Dock = DockStyle.Fill;
            p.Controls.Add(bCancel, 0, 2);

            // Two to four columns. One variant gives 2 columns and 1 row, so 460 by 246. Seven
            // variants give 4 columns and 2 rows, so 860 by 332. Zero variants is sized like one
            // row of two.
            int cols = Math.Min(4, Math.Max(2, shown));
            int rows = Math.Max(1, (shown + cols - 1) / cols);
            ClientSize = new Size(Math.Min(860, cols * 200 + 60),
                Math.Min(640, 50 + rows * 86 + 60 + 50));
            Controls.Add(p);
            CancelButton = bCancel;
        }
    }
}
