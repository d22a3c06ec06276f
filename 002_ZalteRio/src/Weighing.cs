/*
 * Provides three modal weighing dialogs and a helper that grows table rows to fit wrapped text.
 * The batch dialog gathers an input product, its quantity, an extra cost and up to four outputs
 * into a YieldAsk. It either plans it as a preview or applies it to a stock batch, committing and
 * saving products only on success. The label dialog parses a net entry for a product sold by
 * weight, builds a label and prints the chosen number of copies. The settings dialog fills its
 * controls from WeighDesk.Cfg and writes edits back as setting keys. RowFitter hooks a table's
 * Layout event and runs its fitting after the layout pass through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Turns a weighed input into up to four outputs and spreads the batch cost over them.
    /// </summary>
    public sealed class WeighBatchForm : Form
    {
        /// <summary>
        /// Read once when the form is built and used for both the preview and the write path.
        /// </summary>
        readonly WeighConfig _cfg = WeighDesk.Cfg;
        readonly ComboBox _in = WeighDesk.Combo(12);
        readonly TextBox _inQty = WeighDesk.Text(12);
        readonly TextBox _extra = WeighDesk.Text(12);
        /// <summary>
        /// Four fixed output slots; _out[i] and _outQty[i] at the same index form one output line.
        /// </summary>
        readonly ComboBox[] _out = new ComboBox[4];
        readonly TextBox[] _outQty = new TextBox[4];
        readonly Label _msg;

        WeighBatchForm()
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 480);
            Text = L.T("wgt_d_batch");

            var t = Ui.Table(2, 10);
            Ui.Cols(t, new float[] { -65, -35 });
            Ui.Rows(t, new float[] { 40, 40, 40, 32, 40, 40, 40, 40, 70, -100 });
            t.Padding = new Padding(12);

            // The blank first entry has an empty id, which Run treats as no product chosen for
            // that slot.
            var all = new List<WeighDesk.Item> { new WeighDesk.Item("", "") };
            foreach (Product p in Store.Products)
            {
                // Only active products are offered; a blank unit falls back to a localized text
                // inside the parentheses.
                if (p.Active) all.Add(new WeighDesk.Item(p.Id, p.Name + " (" + (Fmt.IsBlank(p.Unit) ? L.T("") : p.Unit) + ")"));
            }
            WeighDesk.Fill(_in, all, "");
            t.Controls.Add(Ui.Lbl(L.T(""), 11, true, ContentAlignment.MiddleLeft), 0, 0);
            t.Controls.Add(Ui.Lbl(L.T("qty"), 11, true, ContentAlignment.MiddleLeft), 1, 0);
            t.Controls.Add(_in, 0, 1);
            t.Controls.Add(_inQty, 1, 1);
            t.Controls.Add(Ui.Lbl(L.T("wgt_d_extra"), 11, false, ContentAlignment.MiddleLeft), 0, 2);
            t.Controls.Add(_extra, 1, 2);
            t.Controls.Add(Ui.Lbl(L.T(""), 11, true, ContentAlignment.MiddleLeft), 0, 3);

            // Output lines go in table rows 4 to 7, the four 40 px rows after the 32 px header row
            // 3; row 8 holds the buttons and row 9 the message.
            for (int i = 0; i < 4; i++)
            {
                _out[i] = WeighDesk.Combo(12);
                _outQty[i] = WeighDesk.Text(12);
                WeighDesk.Fill(_out[i], all, "");
                t.Controls.Add(_out[i], 0, 4 + i);
                t.Controls.Add(_outQty[i], 1, 4 + i);
            }

            var row = new FlowLayoutPanel { Dock = DockStyle.Fill };
            // Both buttons go through Run; preview passes false so nothing reaches stock or the
            // product store.
            Button preview = Ui.Btn(L.T("wgt_d_preview"), 12, Ui.Blue, Color.White, delegate { Run(false); });
            preview.Size = new Size(170, 46);
            Button write = Ui.Btn(L.T(""), 12, Ui.Green, Color.White, delegate { Run(true); });
            write.Size = new Size(200, 46);
            row.Controls.Add(preview);
            row.Controls.Add(write);
            t.Controls.Add(row, 0, 8);
            t.SetColumnSpan(row, 2);

            _msg = Ui.Lbl(L.T(""), 10, false, ContentAlignment.TopLeft);
            _msg.ForeColor = Ui.Gray;
            t.Controls.Add(_msg, 0, 9);
            t.SetColumnSpan(_msg, 2);
            Controls.Add(t);
        }

        static public void Open(IWin32Window owner)
        {
            // The using block disposes the form once the modal dialog returns.
            using (var f = new WeighBatchForm()) f.ShowDialog(owner);
        }

        /// <summary>
        /// Builds the request straight from the controls; text that does not parse becomes 0
        /// through the default passed to ParseQty and ParseMoney, and all checking is left to Plan
        /// or Apply, whose result carries Ok and the error.
        /// </summary>
        void Run(bool write)
        {
            var ask = new YieldAsk();
            ask.InPid = WeighDesk.Picked(_in);
            ask.InQty = Fmt.ParseQty(_inQty.Text, 0);
            ask.ExtraCost = Fmt.ParseMoney(_extra.Text, 0);
            for (int i = 0; i < 4; i++)
            {
                string pid = WeighDesk.Picked(_out[i]);
                // A slot with a product but an empty quantity is still sent, with quantity 0.
                if (pid.Length > 0) ask.Outs.Add(new YieldOut { Pid = pid, Qty = Fmt.ParseQty(_outQty[i].Text, 0) });
            }

            YieldResult r;
            if (!write) r = WeighBatches.Plan(Store.Products, _cfg, ask);
            else
            {
                // The stock lock is held across Begin, Apply and Commit so other holders of
                // Host.Stock.Lock cannot interleave with this batch; when r.Ok is false the batch
                // is not committed.
                lock (Host.Stock.Lock)
                {
                    IStockBatch batch = Host.Stock.Begin();
                    r = WeighBatches.Apply(Store.Products, _cfg, ask, batch, WeighBatches.Reference(ask.InPid, ZalteRio.Events.Take()), Session.Name);
                    if (r.Ok) batch.Commit();
                }
                // Products are saved outside the lock and only after a successful apply.
                if (r.Ok) Store.SaveProducts();
            }

            // On error the message turns red and the method returns, so the share list appears
            // only for a successful result.
            if (!r.Ok) { _msg.Text = WeighDesk.Err(r.Error, r.ErrorArg); _msg.ForeColor = Ui.Red; return; }

            var sb = new StringBuilder(L.T(write ? "wgt_d_batch_done" : "wgt_d_preview"));
            sb.Append(": ").Append(L.T("wgt_d_batch_cost", Fmt.Money(r.BatchCost)));
            // The loss part is appended only when the result names a loss unit.
            if (r.LossUnit.Length > 0) sb.Append(" · ").Append(L.T("wgt_d_loss", Fmt.Qty(r.LossQty), WeighUnits.Label(r.LossUnit, null, _cfg.Units), Fmt.Qty(r.LossPercent)));
            foreach (YieldShare s in r.Shares)
            {
                sb.Append(Environment.NewLine).Append(s.Product.Name).Append(" × ").Append(Fmt.Qty(s.Qty)).Append(": ")
                    .Append(L.T("wgt_d_unit_cost", Fmt.Money(s.UnitCost), Fmt.Money(s.NewCost)));
            }
            _msg.Text = sb.ToString();
            // Green marks a completed write, the normal text colour a preview.
            _msg.ForeColor = write ? Ui.GreenText : Ui.Text;
        }
    }

    /// <summary>
    /// Prints packed-weight labels for a product sold by weight.
    /// </summary>
    public sealed class WeighLabelForm : Form
    {
        readonly WeighConfig _cfg = WeighDesk.Cfg;
        readonly ComboBox _p = WeighDesk.Combo(12);
        readonly TextBox _net = WeighDesk.Text(12);
        /// <summary>
        /// Limits the copy count to 1 to 999; the value is passed to Labels.Print as the number of
        /// labels.
        /// </summary>
        readonly NumericUpDown _count = new NumericUpDown();
        readonly DateTimePicker _day = new DateTimePicker();
        readonly Label _msg;

        WeighLabelForm()
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 330);
            Text = L.T("wgt_d_labels");

            var t = Ui.Table(2, 6);
            Ui.Cols(t, new float[] { -40, -60 });
            Ui.Rows(t, new float[] { 42, 42, 42, 42, 56, -100 });
            t.Padding = new Padding(12);

            var list = new List<WeighDesk.Item>();
            foreach (Product p in Store.Products)
            {
                // Only active products sold by weight are listed; the PLU suffix appears only when
                // a barcode is set.
                if (p.Active && p.ByWeight) list.Add(new WeighDesk.Item(p.Id, p.Name + (Fmt.IsBlank(p.Barcode) ? "" : " · PLU " + p.Barcode)));
            }
            WeighDesk.Fill(_p, list, "");
            _count.Minimum = 1;
            _count.Maximum = 999;
            _count.Value = 1;
            _count.Font = Ui.F(12, false);
            _count.Dock = DockStyle.Fill;
            _day.Format = DateTimePickerFormat.Short;
            _day.Value = DateTime.Today;
            _day.Font = Ui.F(12, false);
            _day.Dock = DockStyle.Fill;

            t.Controls.Add(Ui.Lbl(L.T("name"), 11, false, ContentAlignment.MiddleLeft), 0, 0);
            t.Controls.Add(_p, 1, 0);
            t.Controls.Add(Ui.Lbl(L.T(""), 11, false, ContentAlignment.MiddleLeft), 0, 1);
            t.Controls.Add(_net, 1, 1);
            t.Controls.Add(Ui.Lbl(L.T("wgt_d_count"), 11, false, ContentAlignment.MiddleLeft), 0, 2);
            t.Controls.Add(_count, 1, 2);
            t.Controls.Add(Ui.Lbl(L.T("wgt_d_packed"), 11, false, ContentAlignment.MiddleLeft), 0, 3);
            t.Controls.Add(_day, 1, 3);
            Button print = Ui.Btn(L.T("wgt_d_print_labels"), 12, Ui.Green, Color.White, delegate { Print(); });
            print.Dock = DockStyle.Fill;
            t.Controls.Add(print, 1, 4);
            _msg = Ui.Lbl("", 10, false, ContentAlignment.TopLeft);
            t.Controls.Add(_msg, 0, 5);
            t.SetColumnSpan(_msg, 2);
            Controls.Add(t);
        }

        static public void Open(IWin32Window owner)
        {
            using (var f = new WeighLabelForm()) f.ShowDialog(owner);
        }

        void Print()
        {
            // No selection, or an id that no longer matches a product, makes Print return without
            // a message.
            Product p = Store.FindById(WeighDesk.Picked(_p));
            if (p == null) return;
            // The entry text is parsed with the host country and the configured units, then
            // checked against the product; a failure is shown with the product name.
            WeighLine line = WeighEntry.ForProduct(WeighEntry.Parse(_net.Text, Host.Country, _cfg.Units), p, _cfg.Item(p.Id), p.SellPrice, _cfg.Units, null);
            if (!line.Ok) { _msg.Text = WeighDesk.Err(line.Error, p.Name); _msg.ForeColor = Ui.Red; return; }
            WeighLabel l = WeighLabels.Build(p, _cfg.Item(p.Id), line.Qty, p.SellPrice, _day.Value.Date, _cfg.LabelLayout, _cfg.Units, null);
            if (!l.Ok) { _msg.Text = WeighDesk.Err(l.Error, p.Name); _msg.ForeColor = Ui.Red; return; }
            try
            {
                // Printing may throw, so the exception is logged and its message shown; on success
                // the label's lines and code are shown as a record of what was printed.
                Labels.Print(WeighLabels.AsPrintable(l), LabelSize.Current(), (int)_count.Value);
                _msg.Text = string.Join(Environment.NewLine, l.Lines.ToArray()) + Environment.NewLine + l.Code;
                _msg.ForeColor = Ui.GreenText;
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                _msg.Text = ex.Message;
                _msg.ForeColor = Ui.Red;
            }
        }
    }

    /// <summary>
    /// Settings for weighed goods: templates, blend fee, scale layout, containers and per product weighing data.
    /// </summary>
    public sealed class WeighSettingsForm : Form
    {
        readonly WeighConfig _cfg = WeighDesk.Cfg;
        readonly ComboBox _tpl = WeighDesk.Combo(12);
        readonly ComboBox _fee = WeighDesk.Combo(12);
        readonly ComboBox _layout = WeighDesk.Combo(12);
        readonly TextBox _prefix = WeighDesk.Text(12);
        readonly CheckBox _recipe = new CheckBox();
        readonly DataGridView _boxes = new DataGridView();
        readonly DataGridView _items = new DataGridView();

        WeighSettingsForm()
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(980, 700);
            Text = L.T("wgt_d_settings");

            var t = Ui.Table(4, 6);
            Ui.Cols(t, new float[] { -20, -30, -20, -30 });
            Ui.Rows(t, new float[] { 44, 44, 44, -40, -60, 56 });
            t.Padding = new Padding(10);

            // Template display texts are localized by prefixing each key with wgt_d_tpl_; the
            // current template is preselected.
            var tpl = new List<WeighDesk.Item> { new WeighDesk.Item("", "") };
            foreach (string k in WeighTemplates.Keys) tpl.Add(new WeighDesk.Item(k, L.T("wgt_d_tpl_" + k)));
            WeighDesk.Fill(_tpl, tpl, _cfg.Template);
            t.Controls.Add(Ui.Lbl(L.T("wgt_d_template"), 11, false, ContentAlignment.MiddleLeft), 0, 0);
            t.Controls.Add(_tpl, 1, 0);
            Button apply = Ui.Btn(L.T("wgt_d_apply_template"), 11, Ui.Blue, Color.White, delegate { ApplyTemplate(); });
            apply.Dock = DockStyle.Fill;
            t.Controls.Add(apply, 2, 0);
            _recipe.Text = L.T("wgt_d_recipe");
            _recipe.Checked = _cfg.BlendRecipe;
            _recipe.Font = Ui.F(11, false);
            _recipe.Dock = DockStyle.Fill;
            t.Controls.Add(_recipe, 3, 0);

            // Both lists hold the same active products not sold by weight and differ only in the
            // blank entry: no fee for the blend fee, free for a container.
            var fee = new List<WeighDesk.Item> { new WeighDesk.Item("", L.T("wgt_d_no_fee")) };
            var paid = new List<WeighDesk.Item> { new WeighDesk.Item("", L.T("wgt_d_free")) };
            foreach (Product p in Store.Products) if (!p.ByWeight && p.Active)
            {
                fee.Add(new WeighDesk.Item(p.Id, p.Name));
                paid.Add(new WeighDesk.Item(p.Id, p.Name));
            }
            WeighDesk.Fill(_fee, fee, _cfg.BlendFeePid);
            t.Controls.Add(Ui.Lbl(L.T(""), 11, false, ContentAlignment.MiddleLeft), 0, 1);
            t.Controls.Add(_fee, 1, 1);

            var scales = new List<WeighDesk.Item> { new WeighDesk.Item("", L.T("")) };
            foreach (ScaleLayout l in ScaleLayouts.Presets()) scales.Add(new WeighDesk.Item(l.Id, l.Prefix + new string('I', l.Item) + (l.PriceCheck ? "K" : "") + new string('V', l.Value) + "C · " + L.T(l.Kind == "price" ? "wgt_d_price" : "wgt_d_weight")));
            // Only the first configured layout is considered, and one whose id is scale counts as
            // none, which leaves the preset and the prefix blank.
            ScaleLayout mine = _cfg.Layouts.Count > 0 && _cfg.Layouts[0].Id != "scale" ? _cfg.Layouts[0] : null;
            WeighDesk.Fill(_layout, scales, mine != null ? mine.Id : "");
            _prefix.Text = mine != null ? mine.Prefix : "";
            t.Controls.Add(Ui.Lbl(L.T("wgt_d_layout"), 11, false, ContentAlignment.MiddleLeft), 2, 1);
            t.Controls.Add(_layout, 3, 1);
            t.Controls.Add(Ui.Lbl(L.T("wgt_d_prefix"), 11, false, ContentAlignment.MiddleLeft), 2, 2);
            t.Controls.Add(_prefix, 3, 2);

            // Container grid columns are code, name and the tare in grams, then a combo column
            // whose Value is the product id the container is sold as.
            Grid(_boxes, new string[] { L.T("wgt_d_code"), L.T("name"), L.T("") });
            var sold = new DataGridViewComboBoxColumn();
            sold.HeaderText = L.T("wgt_d_sold_as");
            sold.DisplayMember = "Text";
            sold.ValueMember = "Value";
            foreach (WeighDesk.Item i in paid) sold.Items.Add(i);
            _boxes.Columns.Add(sold);
            foreach (Container c in _cfg.Containers) _boxes.Rows.Add(c.Id, c.Name, Fmt.Qty(c.TareGrams), c.Pid);
            t.Controls.Add(_boxes, 0, 3);
            t.SetColumnSpan(_boxes, 4);

            // Save reads these cells by index: 0 hidden id, 1 read-only name, 2 piece base, 3
            // shelf days, 4 container, 5 pack, 6 refills and 7 the blend check box, so any reorder
            // must change both places.
            Grid(_items, new string[] { "id", L.T("name"), L.T("wgt_d_piece"), L.T("wgt_d_shelf"), L.T("wgt_d_container"), L.T("wgt_d_pack"), L.T("wgt_d_refills") });
            _items.Columns[0].Visible = false;
            _items.Columns[1].ReadOnly = true;
            var bl = new DataGridViewCheckBoxColumn();
            bl.HeaderText = L.T("wgt_d_in_blends");
            _items.Columns.Add(bl);
            // Only weighed products whose unit WeighUnits.Measured accepts get a row.
            foreach (Product p in Store.Products) if (p.ByWeight && WeighUnits.Measured(WeighEntry.ProductUnit(p, _cfg.Units), _cfg.Units))
            {
                WeighItem w = _cfg.Item(p.Id);
                var refills = new List<string>();
                foreach (decimal r in w.Refills) refills.Add(Fmt.Qty(r));
                // A piece base or shelf days of zero is shown as an empty cell, and refills are
                // joined with spaces.
                _items.Rows.Add(p.Id, p.Name, w.PieceBase > 0 ? Fmt.Qty(w.PieceBase) : "", w.ShelfDays > 0 ? w.ShelfDays.ToString(Fmt.Inv) : "", w.Tare, w.Pack, string.Join(" ", refills.ToArray()), w.Blend);
            }
            t.Controls.Add(_items, 0, 4);
            t.SetColumnSpan(_items, 4);

            Button save = Ui.Btn(L.T("save"), 13, Ui.Green, Color.White, delegate { Save(); });
            save.Dock = DockStyle.Fill;
            t.Controls.Add(save, 3, 5);
            Controls.Add(t);
        }

        static public void Open(IWin32Window owner)
        {
            using (var f = new WeighSettingsForm()) f.ShowDialog(owner);
        }

        /// <summary>
        /// AllowUserToAddRows keeps a trailing new row, which Save skips through IsNewRow.
        /// </summary>
        static void Grid(DataGridView g, string[] heads)
        {
            g.Dock = DockStyle.Fill;
            g.Font = Ui.F(10, false);
            g.RowHeadersVisible = false;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.AllowUserToAddRows = true;
            foreach (string h in heads) g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = h });
        }

        /// <summary>
        /// An empty cell becomes an empty string; other values are converted with the invariant
        /// culture and trimmed.
        /// </summary>
        static string Cell(DataGridViewRow r, int i)
        {
            object v = r.Cells[i].Value;
            return v == null ? "" : Convert.ToString(v, Fmt.Inv).Trim();
        }

        /// <summary>
        /// Writes every key of the chosen template, switches on feat_weight, saves and closes;
        /// edits made elsewhere on this form are not saved by this path.
        /// </summary>
        void ApplyTemplate()
        {
            string id = WeighDesk.Picked(_tpl);
            if (id.Length == 0) return;
            foreach (KeyValuePair<string, string> kv in WeighTemplates.Settings(id, null)) Store.Settings.Set(kv.Key, kv.Value);
            Store.Settings.Set("feat_weight", true);
            Store.Settings.Save();
            BigMsg.Info(this, L.T("wgt_d_template_done"));
            Close();
        }

        /// <summary>
        /// When the chosen layout is invalid, the method shows the check text and returns after the
        /// recipe and fee keys are set but before containers, items and s.Save.
        /// </summary>
        void Save()
        {
            ISettings s = Store.Settings;
            s.Set("wgt_blend_recipe", _recipe.Checked ? "1" : "0");
            s.Set("wgt_blend_fee", WeighDesk.Picked(_fee));
            string preset = WeighDesk.Picked(_layout);
            // A blank preset clears both layout keys.
            if (preset.Length == 0)
            {
                s.Set("wgt_layouts", "");
                s.Set("wgt_label_layout", "");
            }
            else
            {
                ScaleLayout l = ScaleLayouts.Preset(preset).Copy();
                string prefix = _prefix.Text.Trim();
                // A typed prefix is used only when it has as many characters as the preset's own;
                // with a preset prefix 2, typing 21 keeps 2.
                if (prefix.Length == l.Prefix.Length) l.Prefix = prefix;
                if (!l.Valid) { BigMsg.Info(this, L.T(l.Check())); return; }
                s.Set("wgt_layouts", ScaleLayouts.Write(new List<ScaleLayout> { l }));
                s.Set("wgt_label_layout", l.Id);
            }

            var boxes = new List<Container>();
            foreach (DataGridViewRow r in _boxes.Rows)
            {
                if (r.IsNewRow) continue;
                string id = WeighUnits.CleanCode(Cell(r, 0));
                string name = Blends.CleanName(Cell(r, 1), 40);
                // Rows whose code or name is empty after cleaning are dropped.
                if (id.Length == 0 || name.Length == 0) continue;
                // A negative or unparsable tare becomes 0, and every row is stored with kind box.
                boxes.Add(new Container { Id = id, Name = name, TareGrams = Math.Max(0, Fmt.ParseQty(Cell(r, 2), 0)), Pid = Cell(r, 3), Kind = "box" });
            }
            s.Set("wgt_containers", WeighConfig.WriteContainers(boxes));

            // Keyed by product id with ordinal comparison, so a later row with the same id
            // replaces an earlier one.
            var items = new Dictionary<string, WeighItem>(StringComparer.Ordinal);
            foreach (DataGridViewRow r in _items.Rows)
            {
                if (r.IsNewRow) continue;
                var w = new WeighItem
                {
                    Pid = Cell(r, 0),
                    PieceBase = Math.Max(0, Fmt.ParseQty(Cell(r, 2), 0)),
                    Tare = Cell(r, 4),
                    Pack = Blends.CleanName(Cell(r, 5), 30),
                    Blend = r.Cells[7].Value is bool && (bool)r.Cells[7].Value
                };
                int days;
                // Shelf days are clamped to 0 to 3650; text that does not parse leaves the
                // WeighItem's own value.
                if (int.TryParse(Cell(r, 3), out days)) w.ShelfDays = Math.Max(0, Math.Min(3650, days));
                // Commas count as separators; 250, 500 250 yields 250 and 500, since duplicates,
                // zero and unparsable parts are skipped.
                foreach (string x in Cell(r, 6).Replace(',', ' ').Split(' '))
                {
                    decimal d = Fmt.ParseQty(x, 0);
                    if (d > 0 && !w.Refills.Contains(d)) w.Refills.Add(d);
                }
                // Items with nothing set are left out, so clearing a row's fields removes its
                // stored entry.
                if (!w.IsEmpty) items[w.Pid] = w;
            }
            s.Set("wgt_items", WeighConfig.WriteItems(items));
            s.Save();
            Close();
        }
    }

    /// <summary>
    /// Grows absolute-height table rows so that wrapped text in WrapLabels, check boxes and radio buttons fits.
    /// The fitting runs once after each layout pass.
    /// The height a row had before we last changed it is kept as its floor, so a row never shrinks below
    /// the size it was given elsewhere; any change made outside this class resets that floor.
    /// </summary>
    static public class RowFitter
    {
        /// <summary>
        /// Per-table state: Pending marks a queued fit, Floor is each row's base height, and Ours
        /// is the height Fit last set.
        /// </summary>
        sealed class State
        {
            public bool Pending;
            public readonly Dictionary<int, int> Floor = new Dictionary<int, int>();
            public readonly Dictionary<int, int> Ours = new Dictionary<int, int>();
        }

        /// <summary>
        /// Keyed by table; an entry is removed when its table is disposed.
        /// </summary>
        static readonly Dictionary<TableLayoutPanel, State> States = new Dictionary<TableLayoutPanel, State>();

        static public void Attach(TableLayoutPanel t)
        {
            // A null table, or one already attached, is ignored, so each table gets a single
            // handler.
            if (t == null || States.ContainsKey(t)) return;
            var st = new State();
            States[t] = st;
            t.Layout += delegate
            {
                // Layout events that arrive while a fit is queued are merged into that one fit;
                // tables without a handle are skipped because BeginInvoke needs one.
                if (st.Pending || !t.IsHandleCreated || t.IsDisposed) return;
                st.Pending = true;
                try
                {
                    // Queuing runs Fit after the current layout pass on the UI thread; if
                    // BeginInvoke throws, Pending is reset so a later layout can try again.
                    t.BeginInvoke((MethodInvoker)delegate
                    {
                        st.Pending = false;
                        if (!t.IsDisposed) Fit(t, st);
                    });
                }
                catch { st.Pending = false; }
            };
            t.Disposed += delegate { States.Remove(t); };
        }

        static void Fit(TableLayoutPanel t, State st)
        {
            // Actual pixel widths of the columns after layout.
            int[] cols = t.GetColumnWidths();
            var need = new Dictionary<int, int>();
            foreach (Control c in t.Controls)
            {
                bool pick = c is CheckBox || c is RadioButton;
                // Only WrapLabels, check boxes and radio buttons are measured, and hidden ones or
                // ones with blank text are skipped.
                Control lab = c as WrapLabel != null || pick ? c : null;
                if (lab == null || !lab.Visible || Fmt.IsBlank(lab.Text)) continue;
                int r = t.GetRow(lab);
                // Only rows with an Absolute style are changed; percent and auto-size rows are
                // left alone.
                if (r < 0 || r >= t.RowStyles.Count || t.RowStyles[r].SizeType != SizeType.Absolute) continue;

                int col = Math.Max(0, t.GetColumn(lab));
                int span = Math.Max(1, t.GetColumnSpan(lab));
                int avail = 0;
                // A control spanning columns gets the summed width of those columns, bounded by
                // the column count.
                for (int x = col; x < col + span && x < cols.Length; x++) avail += cols[x];
                // Margins and padding are removed, plus 24 px for the glyph of a check box or
                // radio button; under 20 px nothing is measured.
                avail -= lab.Margin.Horizontal + lab.Padding.Horizontal + (pick ? 24 : 0);
                if (avail < 20) continue;

                Size one = new Size(avail, int.MaxValue);
                // Wrapped height at that width, plus vertical margin and padding and 6 px slack;
                // text 34 px high with a 6 px margin needs 46.
                int wanted = TextRenderer.MeasureText(lab.Text, lab.Font, one,
                    TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height
                  + lab.Margin.Vertical + lab.Padding.Vertical + 6;
                int got;
                // The tallest control in a row sets that row's need.
                need[r] = need.TryGetValue(r, out got) ? Math.Max(got, wanted) : wanted;
            }

            bool moved = false;
            foreach (var kv in need)
            {
                int r = kv.Key;
                int now = (int)t.RowStyles[r].Height;
                int last;
                // If the row height no longer equals what Fit set, something else changed it and
                // it becomes the new floor; a 40 px row that needs 55 gets floor 40 and is set to
                // 55, and if its text later needs only 30 it returns to 40.
                if (!(st.Ours.TryGetValue(r, out last) && last == now)) st.Floor[r] = now;
                int h = Math.Max(st.Floor[r], kv.Value);
                st.Ours[r] = h;
                if (h != now)
                {
                    t.RowStyles[r].Height = h;
                    moved = true;
                }
            }
            // Relayout happens only after a change; the resulting Layout event queues one more
            // fit, which finds the same heights unless column widths moved.
            if (moved) t.PerformLayout();
        }
    }
}
