/*
 * Two modal dialogs for the weighing desk. BlendDeskForm reads either a saved formula and a size,
 * or a grid of parts, into a BlendAsk and hands it to Blends.Build. A failed build leaves its
 * error in red in the message label, while a successful one is kept in _result and the form
 * closes. A build made from the grid is first saved as a formula when a name is typed. The static
 * Ask shows that form and returns the kept blend or null. WeighToolsForm is a button hub that
 * opens the blend action, batch, shrink, labels, stock report and settings, with shrink and the
 * stock report written out here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// The mixing form at the counter: build a blend from measured parts, or sell a saved formula as it is.
    /// The engine is <see cref="Blends"/>.
    /// </summary>
    public sealed class BlendDeskForm : Form
    {
        /// <summary>
        /// Read once when the form is built; the unit lists, the fee product check and the
        /// container list all come from this snapshot.
        /// </summary>
        readonly WeighConfig _cfg = WeighDesk.Cfg;

        readonly Customer _client;
        /// <summary>
        /// The number put into every BlendAsk this form makes; Ask works it out from the cart's
        /// mods through Blends.NextNo before the form exists.
        /// </summary>
        readonly int _no;
        /// <summary>
        /// Used only by Preview to price the built blend.
        /// </summary>
        readonly Func<Product, decimal> _price;

        readonly DataGridView _parts = new DataGridView();
        readonly CheckBox _pct = new CheckBox();             // "percentages" (else amounts)
        readonly TextBox _size = WeighDesk.Text(12), _name = WeighDesk.Text(12);  // the size, the formula's name
        readonly ComboBox _sizeUnit = WeighDesk.Combo(12), _box = WeighDesk.Combo(12);
        readonly CheckBox _own = new CheckBox(), _fee = new CheckBox();           // own bottle · stir-in fee
        readonly ListBox _formulas = new ListBox();                                // a formula to make as is
        readonly TextBox _formulaSize = WeighDesk.Text(12);                        // how much (its own unit)
        readonly Label _msg;

        /// <summary>
        /// Stays null unless Done or UseFormula builds successfully, so Ask returns null when the
        /// form is cancelled or closed.
        /// </summary>
        BlendBuilt _result;

        private BlendDeskForm(Customer client, int no, Func<Product, decimal> price)
        {
            _client = client; _no = no; _price = price;
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.Sizable;   // the recipe is taller than a small window
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(860, 640);
            Text = L.T("wgt_d_blend");

            TableLayoutPanel g = Ui.Table(4, 7);
            Ui.Cols(g, -25, -25, -25, -25);
            Ui.Rows(g, 120, 40, -100f, 40, 40, 34, 56);
            g.Padding = new Padding(10);

            // Sell a saved formula: pick it, how much, sell.
            _formulas.Font = Ui.F(11); _formulas.Dock = DockStyle.Fill;
            // The list is filtered by BlendFormula.Of with the customer's id, or an empty id when
            // there is no customer; house formulas get a prefix, and every line shows name, size
            // and unit label.
            foreach (BlendFormula f in BlendFormula.Of(WeighDesk.Formulas(), client == null ? "" : client.Id, true))
                _formulas.Items.Add(new FormulaItem(f, (f.House ? L.T("wgt_d_house") + ": " : "") + f.Name
                    + " · " + Fmt.Qty(f.Size) + " " + WeighUnits.Label(f.Unit, null, _cfg.Units)));
            g.Controls.Add(_formulas, 0, 0); g.SetColumnSpan(_formulas, 3);
            FlowLayoutPanel fp = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            fp.Controls.Add(Ui.Lbl(L.T("wgt_d_size"), 10, false, ContentAlignment.MiddleLeft));
            // Undocked so the fixed width of 120 applies inside the top-down flow panel.
            _formulaSize.Width = 120; _formulaSize.Dock = DockStyle.None;
            fp.Controls.Add(_formulaSize);
            Button usef = Ui.Btn(L.T("wgt_d_sell_formula"), 11, Ui.Blue, Color.White, delegate { UseFormula(); });
            usef.Size = new Size(170, 40);
            fp.Controls.Add(usef);
            g.Controls.Add(fp, 3, 0);

            _pct.Text = L.T("wgt_d_percent");
            _pct.Font = Ui.F(11); _pct.Dock = DockStyle.Fill;
            g.Controls.Add(_pct, 0, 1);
            g.Controls.Add(Ui.Lbl(L.T("wgt_d_size"), 11, false, ContentAlignment.MiddleRight), 1, 1);
            g.Controls.Add(_size, 2, 1);
            g.Controls.Add(_sizeUnit, 3, 1);

            // Starts with a blank item so no unit can be chosen, then every built-in code except
            // "pc", then the configured custom units; the same list feeds the size combo and the
            // grid's unit column.
            List<WeighDesk.Item> units = new List<WeighDesk.Item> { new WeighDesk.Item("", "") };
            foreach (string k in WeighUnits.Codes) if (k != "pc")
                    units.Add(new WeighDesk.Item(k, WeighUnits.Label(k, null, _cfg.Units)));
            foreach (WeighUnit u in _cfg.Units)
                units.Add(new WeighDesk.Item(u.Code, WeighUnits.Label(u.Code, null, _cfg.Units)));
            // The size unit starts on "ml".
            WeighDesk.Fill(_sizeUnit, units, "ml");

            _parts.Dock = DockStyle.Fill; _parts.Font = Ui.F(11);
            _parts.AllowUserToAddRows = true;
            _parts.RowHeadersVisible = false;
            _parts.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            DataGridViewComboBoxColumn pcol = new DataGridViewComboBoxColumn();
            pcol.HeaderText = L.T("wgt_d_part"); pcol.DisplayMember = "Text"; pcol.ValueMember = "Value"; pcol.FillWeight = 60;
            // Each product item's value is its id, which AskOf reads back from cell 0; the text
            // adds the product's unit label.
            foreach (Product p in WeighDesk.Blendables(_cfg)) pcol.Items.Add(new WeighDesk.Item(p.Id, p.Name + " (" + WeighUnits.Label(WeighEntry.ProductUnit(p, _cfg.Units), null, _cfg.Units) + ")"));
            DataGridViewTextBoxColumn acol = new DataGridViewTextBoxColumn();
            acol.HeaderText = L.T("wgt_d_amount"); acol.FillWeight = 20;
            DataGridViewComboBoxColumn ucol = new DataGridViewComboBoxColumn();
            ucol.HeaderText = L.T("unit"); ucol.DisplayMember = "Text"; ucol.ValueMember = "Value"; ucol.FillWeight = 20;
            foreach (WeighDesk.Item u in units) ucol.Items.Add(u);
            _parts.Columns.Add(pcol); _parts.Columns.Add(acol); _parts.Columns.Add(ucol);
            g.Controls.Add(_parts, 0, 2); g.SetColumnSpan(_parts, 4);
            g.Controls.Add(Ui.Lbl(L.T("wgt_d_container"), 11, false, ContentAlignment.MiddleLeft), 0, 3);
            g.Controls.Add(_box, 1, 3);
            WeighDesk.Fill(_box, WeighDesk.ContainerItems(_cfg), "");
            _own.Text = L.T("wgt_d_own_bottle"); _own.Font = Ui.F(11); _own.Dock = DockStyle.Fill;
            g.Controls.Add(_own, 2, 3);
            _fee.Text = L.T("wgt_d_stir_fee"); _fee.Font = Ui.F(11); _fee.Dock = DockStyle.Fill; _fee.Checked = true;
            // Checked by default but greyed out when no blend-fee product id is configured; AskOf
            // still reads its Checked state.
            _fee.Enabled = !Fmt.IsBlank(_cfg.BlendFeePid);
            g.Controls.Add(_fee, 3, 3);

            // The save label names the customer when there is one, since the formula is then saved
            // under that customer's id.
            g.Controls.Add(Ui.Lbl(client == null ? L.T("wgt_d_save") : L.T("wgt_d_save_for", client.Name), 11, false, ContentAlignment.MiddleLeft), 0, 4);
            g.Controls.Add(_name, 1, 4); g.SetColumnSpan(_name, 2);
            _msg = Ui.Lbl("", 10, false, ContentAlignment.MiddleLeft);
            g.Controls.Add(_msg, 0, 5); g.SetColumnSpan(_msg, 4);

            FlowLayoutPanel btns = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Button ok = Ui.Btn(L.T("ok"), 13, Ui.Green, Color.White, delegate { Done(); });
            ok.Size = new Size(180, 46);
            Button pre = Ui.Btn(L.T("wgt_d_preview"), 12, Ui.Blue, Color.White, delegate { Preview(); });
            pre.Size = new Size(160, 46);
            Button cancel = Ui.Btn(L.T("cancel"), 12, Ui.Gray, Color.White, delegate { Close(); });
            cancel.Size = new Size(140, 46);
            btns.Controls.Add(ok); btns.Controls.Add(pre); btns.Controls.Add(cancel);
            g.Controls.Add(btns, 0, 6); g.SetColumnSpan(btns, 4);

            Controls.Add(g);
        }

        /// <summary>
        /// Collects the form into one BlendAsk; the name goes through Blends.CleanName with 40.
        /// Size and SizeUnit are set only in percentage mode, because in amount mode each part
        /// carries its own amount and unit.
        /// </summary>
        private BlendAsk AskOf()
        {
            BlendAsk a = new BlendAsk { No = _no, Container = WeighDesk.Picked(_box), OwnBottle = _own.Checked, Fee = _fee.Checked,
                Name = Blends.CleanName(_name.Text, 40) };
            bool pct = _pct.Checked;
            if (pct) { a.Size = Fmt.ParseQty(_size.Text, 0); a.SizeUnit = WeighDesk.Picked(_sizeUnit); }
            foreach (DataGridViewRow row in _parts.Rows)
            {
                // Skips the grid's empty new-row placeholder and any row where no product was
                // picked.
                if (row.IsNewRow) continue;
                string pid = row.Cells[0].Value as string ?? "";
                if (pid.Length == 0) continue;
                // The cell is converted with the invariant culture and parsed with a default of 0,
                // so a blank or unreadable amount still adds a part with 0 and is left to
                // Blends.Build to judge. For example, in percentage mode, rows of 60 and 40 with
                // size 500 ml give two parts with Percent 60 and 40, and the ask has Size 500 and
                // SizeUnit "ml".
                decimal amt = Fmt.ParseQty(Convert.ToString(row.Cells[1].Value, Fmt.Inv), 0);
                a.Parts.Add(pct ? new BlendPart { Pid = pid, Percent = amt }
                    : new BlendPart { Pid = pid, Amount = amt, Unit = row.Cells[2].Value as string ?? "" });
            }
            return a;
        }

        /// <summary>Check the recipe makes - show what that would be in money, or why it can't.</summary>
        private void Preview()
        {
            // On failure Build has already put the error in red, so only success needs handling
            // here: the priced total and the recipe text in green.
            BlendBuilt b = Build(AskOf());
            if (b != null) { _msg.Text = Fmt.Money(Blends.Total(Store.Products, b, _price)) + " · "
                    + Blends.RecipeText(Store.Products, b, _cfg.Units); _msg.ForeColor = Ui.GreenText; }
        }

        private BlendBuilt Build(BlendAsk a)
        {
            // Wraps Blends.Build so every caller gets the same error display; a null return means
            // the message is already shown and the caller just stops.
            BlendBuilt b = Blends.Build(Store.Products, _cfg, a);
            if (!b.Ok) { _msg.Text = WeighDesk.Err(b.Error, b.ErrorArg); _msg.ForeColor = Ui.Red; return null; }
            return b;
        }

        private void Done()
        {
            BlendAsk a = AskOf();
            // AskOf is kept in a so the same cleaned name is used for both the check and the save.
            BlendBuilt b = Build(a);
            if (b == null) return;
            // Keep a name = the recipe is saved for next time.
            if (!Fmt.IsBlank(a.Name))
            {
                // Saved with the customer's id, or an empty id without a customer; a save error is
                // shown with the name and returns before _result is set, so the form stays open.
                string err = WeighDesk.Save(BlendFormula.FromAsk(a, a.Name, _client == null ? "" : _client.Id, Store.Products, _cfg.Units));
                if (err.Length > 0) { _msg.Text = WeighDesk.Err(err, a.Name); _msg.ForeColor = Ui.Red; return; }
            }
            _result = b;
            Close();
        }

        /// <summary>Make a saved formula as it is, in the size entered.</summary>
        private void UseFormula()
        {
            FormulaItem fi = _formulas.SelectedItem as FormulaItem;
            if (fi == null) return;
            string err;
            // The formula is made at the typed size in its own unit; a blank size parses to 0, and
            // when For returns null its err is shown with the formula's name.
            BlendAsk ask = fi.F.For(Fmt.ParseQty(_formulaSize.Text, 0), fi.F.Unit, _no, _cfg.Units, out err);
            if (ask == null) { _msg.Text = WeighDesk.Err(err, fi.F.Name); _msg.ForeColor = Ui.Red; return; }
            ask.OwnBottle = _own.Checked;  // the desk still decides whether the customer's bottle will do
            // UseFormula never saves, because the formula already exists.
            BlendBuilt b = Build(ask);
            if (b == null) return;
            _result = b;
            Close();
        }

        /// <summary>A formula in the list; the text is the line people pick by.</summary>
        private sealed class FormulaItem
        {
            public readonly BlendFormula F;
            private readonly string _t;
            public FormulaItem(BlendFormula f, string t) { F = f; _t = t; }
            public override string ToString() { return _t; }
        }

        /// <summary>Show the mixing form; the blend it made, or null when it was closed without one.</summary>
        public static BlendBuilt Ask(IWin32Window owner, Customer client, IEnumerable<string> cartMods, Func<Product, decimal> price)
        {
            // The form is disposed when the using block ends; _result is a plain field read before
            // that, so the caller still gets the blend.
            using (BlendDeskForm f = new BlendDeskForm(client, Blends.NextNo(cartMods), price))
            {
                f.ShowDialog(owner);
                return f._result;
            }
        }
    }

    // ========== the weighing-desk hub =======================================================

    /// <summary>
    /// The desk in a dialog: blend, batch, shrink, labels, stock and settings, with a status line below.
    /// </summary>
    public sealed class WeighToolsForm : Form
    {
        /// <summary>
        /// Shows the result or error of the last shrink.
        /// </summary>
        readonly Label _status;
        readonly WeighConfig _cfg = WeighDesk.Cfg;
        private WeighToolsForm(Action blend)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 470);
            Text = L.T("wgt_d_title");

            TableLayoutPanel root = Ui.Table(1, 8);
            Ui.Rows(root, 56f, 56f, 56f, 56f, 56f, 56f, 56f, -100f);
            root.Padding = new Padding(14);
            // Closes the hub first so the blend action does not open over it; a null blend only
            // closes.
            Button b = Ui.Btn(L.T("wgt_d_blend"), 13, Ui.Green, Color.White, delegate { Close(); if (blend != null) blend(); });
            b.Dock = DockStyle.Fill; root.Controls.Add(b, 0, 0);
            // Worked out once when the hub is built; when it is false, the batch and shrink
            // buttons both go to CloudOrInfo with the same page.
            bool local = !Store.CloudMode && !TillLink.IsSecondary;       // the till serves these sheets
            Button bo = Ui.Btn(L.T("wgt_d_batch"), 12, Ui.Blue, Color.White, delegate
                { if (local) WeighBatchForm.Open(this); else CloudOrInfo("weigh/batch"); });
            bo.Dock = DockStyle.Fill; root.Controls.Add(bo, 0, 1);
            Button sh = Ui.Btn(L.T("wgt_d_shrink"), 12, Ui.Blue, Color.White, delegate { if (local) Shrink(); else CloudOrInfo("weigh/batch"); });
            sh.Dock = DockStyle.Fill; root.Controls.Add(sh, 0, 2);
            Button l = Ui.Btn(L.T("wgt_d_labels"), 12, Ui.Blue, Color.White, delegate { WeighLabelForm.Open(this); });
            l.Dock = DockStyle.Fill; root.Controls.Add(l, 0, 3);
            Button st = Ui.Btn(L.T("wgt_d_stock"), 12, Ui.Blue, Color.White, delegate { StockReport(); });
            st.Dock = DockStyle.Fill; root.Controls.Add(st, 0, 4);
            Button set = Ui.Btn(L.T("wgt_d_settings"), 12, Ui.Gray, Color.White, delegate
                { if (Session.IsAdmin) WeighSettingsForm.Open(this); else BigMsg.Info(this, L.T("error")); });
            set.Dock = DockStyle.Fill; root.Controls.Add(set, 0, 5);
            Button x = Ui.Btn(L.T("close"), 12, Ui.Gray, Color.White, delegate { Close(); });
            x.Dock = DockStyle.Fill; root.Controls.Add(x, 0, 6);
            _status = Ui.Lbl("", 10, false, ContentAlignment.TopLeft); root.Controls.Add(_status, 0, 7);
            Controls.Add(root);
        }

        /// <summary>
        /// In cloud mode the page opens on the web; otherwise, for a secondary till, it only says
        /// the link is read-only.
        /// </summary>
        private void CloudOrInfo(string page) { if (Store.CloudMode) CloudLink.OpenWeb(this, page); else BigMsg.Info(this, L.T("link_readonly")); }

        /// <summary>Make a product smaller: take the quantity off stock with the reason on it - spoiled, spilled,
        /// gone cloudy - so the count stays true.</summary>
        private void Shrink()
        {
            List<WeighDesk.Item> prods = new List<WeighDesk.Item>();
            // Only products sold by weight and tracked in stock can be shrunk; with none, the
            // dialog is not shown.
            foreach (Product p in Store.Products) if (p.ByWeight && p.Tracked) prods.Add(new WeighDesk.Item(p.Id, p.Name));
            if (prods.Count == 0) { BigMsg.Info(this, L.T("wgt_d_no_measured")); return; }
            using (Form f = new Form())
            {
                Ui.Setup(f, false); f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(520, 260); f.Text = L.T("wgt_d_shrink");
                TableLayoutPanel g = Ui.Table(2, 5);
                Ui.Cols(g, -40, -60);
                Ui.Rows(g, 44f, 44f, 44f, 44f, -100f);
                g.Padding = new Padding(12);
                ComboBox prod = WeighDesk.Combo(12), reason = WeighDesk.Combo(12);
                TextBox qty = WeighDesk.Text(12), note = WeighDesk.Text(12);
                WeighDesk.Fill(prod, prods, "");
                List<WeighDesk.Item> why = new List<WeighDesk.Item>();
                foreach (string r in WeighWaste.Reasons) why.Add(new WeighDesk.Item(r, L.T("wgt_waste_" + r)));
                // The reason starts on "shrinkage"; each reason's text comes from a "wgt_waste_"
                // key.
                WeighDesk.Fill(reason, why, "shrinkage");
                g.Controls.Add(Ui.Lbl(L.T("name"), 11, false, ContentAlignment.MiddleLeft), 0, 0); g.Controls.Add(prod, 1, 0);
                g.Controls.Add(Ui.Lbl(L.T("qty"), 11, false, ContentAlignment.MiddleLeft), 0, 1); g.Controls.Add(qty, 1, 1);
                g.Controls.Add(Ui.Lbl(L.T("wgt_d_reason"), 11, false, ContentAlignment.MiddleLeft), 0, 2); g.Controls.Add(reason, 1, 2);
                g.Controls.Add(Ui.Lbl(L.T("wgt_d_note"), 11, false, ContentAlignment.MiddleLeft), 0, 3); g.Controls.Add(note, 1, 3);
                // Setting DialogResult closes the modal form; closing it any other way leaves a
                // result other than OK and nothing is recorded.
                Button ok = Ui.Btn(L.T("wgt_d_shrink_save"), 12, Ui.Green, Color.White, delegate { f.DialogResult = DialogResult.OK; });
                ok.Dock = DockStyle.Fill; g.Controls.Add(ok, 1, 4);
                f.Controls.Add(g);
                if (f.ShowDialog(this) != DialogResult.OK) return;
                Product p = Store.FindById(WeighDesk.Picked(prod));
                decimal n = Fmt.ParseQty(qty.Text, 0);
                // A missing product or a quantity of zero or less is reported in the status line,
                // and stock is not touched.
                if (p == null || n <= decimal.Zero) { _status.Text = L.T("wgt_err_batch_qty"); return; }
                // The quantity is passed negated, so for example 0.5 takes half a unit off stock,
                // filed as "waste" with the reason and note as reference and the session's name;
                // SaveProducts then writes the change.
                Store.MoveStock(p, -n, "waste", Waste.Reference(WeighDesk.Picked(reason), note.Text), Session.Name);
                Store.SaveProducts();
                _status.Text = L.T("wgt_d_shrink_done", Fmt.Qty(n, p.Unit), p.Name);
                _status.ForeColor = Ui.GreenText;
            }
        }

        private void StockReport()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The low-stock threshold comes from settings, with 25 when it is not set; rows marked
            // Low get a warning sign below.
            List<WeighStockRow> rows = WeighStock.Report(Store.Products, _cfg, Store.Settings.GetInt("low_stock_threshold", 25));
            foreach (WeighStockRow r in rows)
            {
                sb.Append(r.Product.Name).Append(": ").Append(Fmt.Qty(r.BaseQty)).Append(' ')
                    .Append(WeighUnits.Label(r.BaseUnit, null, _cfg.Units)).Append(" · ").Append(Fmt.Money(r.Value));
                // The pack breakdown appears only for products with a positive UnitsPerPack, using
                // the item's configured pack word or a default word when that is blank.
                if (r.Product.UnitsPerPack > decimal.Zero)
                    sb.Append(" · ").Append(Fmt.Qty(r.Packs)).Append(" × ").Append(Fmt.IsBlank(_cfg.Item(r.Product.Id).Pack) ? L.T("wgt_d_pack_word") : _cfg.Item(r.Product.Id).Pack)
                      .Append(" + ").Append(Fmt.Qty(r.Loose));
                if (r.Low) sb.Append("  ⚠");
                sb.AppendLine();
            }
            // Sums over the same rows that were listed above.
            decimal qty, value, fill; WeighStock.Totals(rows, out qty, out value, out fill);
            sb.AppendLine().Append(L.T("wgt_d_stock_total", Fmt.Qty(qty), Fmt.Qty(value), Fmt.Money(fill)));
            // The refill list is called with null as its last argument and is appended only when
            // it has rows.
            List<RefillRow> refill = WeighStock.Refills(Store.Products, _cfg, null);
            if (refill.Count > 0)
            {
                sb.AppendLine().AppendLine().AppendLine(L.T("wgt_d_refill_list"));
                foreach (RefillRow r in refill)
                {
                    sb.Append(r.Product.Name).Append(' ').Append(Fmt.Qty(r.Size)).Append(' ')
                        .Append(WeighUnits.Label(r.Unit, null, _cfg.Units)).Append(": ").Append(Fmt.Money(r.Fill));
                    foreach (KeyValuePair<Container, decimal> c in r.WithContainer)
                        sb.Append(" · ").Append(c.Key.Name).Append(' ').Append(Fmt.Money(c.Value));
                    sb.AppendLine();
                }
            }
            // With no stock rows the box shows only the no-measured message, even if a refill list
            // was built.
            BigMsg.Info(this, rows.Count == 0 ? L.T("wgt_d_no_measured") : sb.ToString());
        }

        /// <summary>Open the desk. <paramref name="blend"/> is what its first button does - the counter opens the
        /// mixing form on the current person, the back office has none, so it does nothing.</summary>
        public static void Open(IWin32Window owner, Action blend)
        {
            // Modal and disposed when closed; every tool opens from this dialog as its owner.
            using (WeighToolsForm f = new WeighToolsForm(blend))
                f.ShowDialog(owner);
        }
    }
}
