/*
 * Two modal WinForms dialogs for the purchasing desk. The first edits a DeskReq in place. The left
 * list filters active products from Store, and a double-click or Enter adds a line through
 * number-pad prompts. The right list mirrors _r.Lines and is rebuilt by FillLines after every
 * change. Send copies the date, note and header supplier into the request and hands it to
 * ProcDesk.Send, setting Sent only when that succeeds. Because edits go straight into the request
 * passed in, the caller's object holds them even after Cancel. The second dialog lists billable
 * orders with what remains unbilled, computed from receivings and existing invoices, and returns
 * the chosen order or null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Editing a purchase request: add or remove lines, set the needed-by date, a note and the suggested
    /// supplier, then send it. A request that was returned shows why it came back.
    /// </summary>
    public class ProcRequestEditForm : Form
    {
        /// <summary>
        /// Set to the edited request only when ProcDesk.Send returns an empty result; it stays null
        /// after Cancel, Escape or a failed send.
        /// </summary>
        public DeskReq Sent;
        /// <summary>
        /// Either the request passed in or a fresh DeskReq, so every handler can use it without a
        /// null check.
        /// </summary>
        private readonly DeskReq _r;
        private readonly TextBox _search, _note, _needed;
        private readonly ListView _found, _lines;
        private readonly Button _supplierBtn;
        private readonly Label _total;

        public ProcRequestEditForm(DeskReq returned)
        {
            _r = returned ?? new DeskReq();
            Ui.Setup(this, true);
            // A null argument means a new request; otherwise the title carries the returned
            // request's number.
            Text = returned == null ? L.T("pcd_new_request") : L.T("pcd_edit_send") + " - " + returned.Number;
            TableLayoutPanel t = Ui.Table(2, 5);
            Ui.Cols(t, -45F, -55F);
            Ui.Rows(t, 56F, -100F, 56F, 48F, 70F);
            t.Padding = new Padding(8);

            _search = new TextBox { Font = Ui.F(14), Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 6) };
            MainForm.SetCue(_search, L.T("po_search_cue"));
            // Every keystroke rebuilds the product list, so the filter always matches the box.
            _search.TextChanged += delegate { FillFound(); };
            _search.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Suppressing the key press keeps Enter from reaching the text box after the
                // product is added.
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; AddFromSearch(); }
            };
            t.Controls.Add(_search, 0, 0);
            _supplierBtn = Ui.Btn("", 12, Ui.Orange, Color.White, delegate { PickSupplier(); });
            _supplierBtn.Dock = DockStyle.Fill;
            _supplierBtn.AutoEllipsis = true;
            _supplierBtn.Margin = new Padding(8, 0, 0, 6);
            t.Controls.Add(_supplierBtn, 1, 0);

            _found = ProcUi.List(12F, 32);
            _found.Columns.Add(L.T("name"), 240);
            _found.Columns.Add(L.T("stock"), 70, HorizontalAlignment.Center);
            _found.Columns.Add(L.T("cost"), 100, HorizontalAlignment.Center);
            // AddProduct itself looks for an existing line with the same product, so
            // double-clicking an item already requested edits that line rather than adding a
            // second one.
            _found.DoubleClick += delegate { if (_found.SelectedItems.Count > 0) AddProduct((Product)_found.SelectedItems[0].Tag, null); };
            t.Controls.Add(_found, 0, 1);

            _lines = ProcUi.List(12F, 32);
            _lines.Columns.Add(L.T("name"), 230);
            _lines.Columns.Add(L.T("rv_qty"), 80, HorizontalAlignment.Center);
            _lines.Columns.Add(L.T("pcd_est_cost"), 110, HorizontalAlignment.Center);
            _lines.Columns.Add(L.T("total"), 100, HorizontalAlignment.Center);
            _lines.Columns.Add(L.T("supplier"), 140);
            _lines.DoubleClick += delegate { EditLine(); };
            _lines.Margin = new Padding(8, 0, 0, 0);
            t.Controls.Add(_lines, 1, 1);

            TableLayoutPanel row = Ui.Table(4, 1);
            Ui.Cols(row, 0F, 150F, 0F, -100F);
            Ui.Rows(row, -100F);
            row.Controls.Add(ProcInvoiceForm.FieldLabel(L.T("pcd_needed_by")), 0, 0);
            _needed = ProcInvoiceForm.FieldBox();
            // Dates are typed as yyyy-mm-dd, so the box stays left-to-right even in right-to-left
            // languages.
            _needed.RightToLeft = RightToLeft.No;
            MainForm.SetCue(_needed, "yyyy-mm-dd");
            row.Controls.Add(_needed, 1, 0);
            row.Controls.Add(ProcInvoiceForm.FieldLabel(L.T("note")), 2, 0);
            _note = ProcInvoiceForm.FieldBox();
            _note.MaxLength = 300;
            row.Controls.Add(_note, 3, 0);
            t.Controls.Add(row, 0, 2);
            t.SetColumnSpan(row, 2);

            //  a request bounced back says why, and the manager fixes it before sending again
            string returnedBecause = "";
            // Scanning from the newest end means the latest "returned" entry wins; if a request
            // came back twice, only the second reason is shown.
            for (int i = _r.History.Count - 1; i >= 0; i--)
                if (_r.History[i].What == "returned") { returnedBecause = _r.History[i].Note; break; }
            Label hint = Ui.WrapLbl((returnedBecause.Length > 0 ? L.T("pcd_st_returned") + ": " + returnedBecause + "   ·   " : "")
                                    + L.T("pcd_rfq_online"), 10F, returnedBecause.Length > 0, ContentAlignment.MiddleLeft);
            // The hint is orange only when a return reason is present, and gray when it shows just
            // the online-RFQ text.
            hint.ForeColor = returnedBecause.Length > 0 ? Ui.OrangeText : Ui.Gray;
            t.Controls.Add(hint, 0, 3);
            t.SetColumnSpan(hint, 2);

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No };
            Button send = Ui.Btn(L.T("pcd_send"), 13F, Ui.Green, Color.White, delegate { Send(); });
            send.Size = new Size(190, 52);
            Button txt = Ui.Btn(L.T("pcd_text_line"), 12F, Ui.Blue, Color.White, delegate { AddText(); });
            txt.Size = new Size(170, 52);
            Button remove = Ui.Btn(L.T("remove"), 13F, Ui.Red, Color.White, delegate { RemoveLine(); });
            remove.Size = new Size(130, 52);
            Button cancel = Ui.Btn(L.T("cancel"), 13F, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; });
            cancel.Size = new Size(130, 52);
            _total = Ui.Lbl("", 13F, true, ContentAlignment.MiddleLeft);
            _total.AutoSize = true;
            _total.Padding = new Padding(12, 14, 12, 0);
            actions.Controls.Add(send);
            actions.Controls.Add(txt);
            actions.Controls.Add(remove);
            actions.Controls.Add(cancel);
            actions.Controls.Add(_total);
            t.Controls.Add(actions, 0, 4);
            t.SetColumnSpan(actions, 2);
            Controls.Add(t);
            CancelButton = cancel;

            // The fields are filled from the request before the lists are drawn; Send writes them
            // back.
            _needed.Text = _r.NeededBy;
            _note.Text = _r.Note;
            ShowSupplier();
            FillFound();
            FillLines();
        }

        /// <summary>The message shown after a request was sent, with any budget warnings.</summary>
        public static string SentText(DeskReq r)
        {
            // State "approved" gets the auto-approval message with the number; any other state
            // gets the sent message with the number of approval steps.
            string text = r.State == "approved" ? L.T("pcd_ok_auto", r.Number) : L.T("pcd_ok_sent", r.Number, r.Steps);
            // Each over-budget category adds one line, using the hard or soft wording. The amount
            // shown is committed plus this request: with a budget of 1000, 800 committed and 300
            // adding, it reads 1000 against 1100.
            foreach (BudgetCheck c in r.Budgets)
                if (c.Over)
                    text += "\n" + L.T(c.Hard ? "pcd_budget_hard" : "pcd_budget_soft",
                                       ProcDesk.CatName(c.Cat), ProcDesk.AmountCur(c.Budget), ProcDesk.AmountCur(c.Committed + c.Adding));
            return text;
        }

        private void ShowSupplier()
        {
            _supplierBtn.Text = L.T("pcd_supplier_suggested") + ": " + (_r.SupplierName.Length > 0 ? _r.SupplierName : L.T("pcd_none"));
        }

        private void PickSupplier()
        {
            bool touched;
            // touched separates a deliberate clear in the picker from a plain cancel. A null
            // result without touched leaves the current supplier as it was.
            Supplier s = SupplierPickForm.Pick(this, out touched);
            if (s != null)
            {
                _r.Supplier = s.Id;
                _r.SupplierName = s.Name;
            }
            else if (touched)
            {
                _r.Supplier = "";                    //  cleared on purpose, not by a cancelled pick
                _r.SupplierName = "";
            }
            ShowSupplier();
        }

        private void FillFound()
        {
            string key = _search.Text.Trim();
            _found.BeginUpdate();
            _found.Items.Clear();
            int n = 0;
            VariantIndex vi = new VariantIndex(Store.Products);
            // The variant index is rebuilt on every call, so it follows whatever Store.Products
            // holds at that moment.
            bool varOn = Store.Feature("feat_variants");
            foreach (Product p in Store.Products)
            {
                if (!p.Active) continue;
                // A product is listed if it is itself a variant, if variants are switched off, or
                // if it has no variants. With variants on, a parent that has variants is hidden
                // and its variants appear instead.
                if (p.IsVariant || !varOn || !vi.HasVariants(p))
                {
                    // An empty key lists everything. Otherwise a product must match by its names
                    // or by an exact pack barcode.
                    if (key.Length > 0 && !AltNames.Matches(p, key) && !(p.HasPack && p.PackBarcode == key)) continue;
                    ListViewItem li = new ListViewItem(p.Name);
                    // Untracked products show "-" because their stock figure has no meaning.
                    li.SubItems.Add(p.Tracked ? Fmt.Qty(p.Stock) : "-");
                    li.SubItems.Add(p.Cost > 0 ? Fmt.Money(p.Cost) : "-");
                    li.Tag = p;
                    _found.Items.Add(li);
                    // The list stops after 300 shown products, not after 300 scanned.
                    if (++n >= 300) break;
                }
            }
            _found.EndUpdate();
        }

        private void AddFromSearch()
        {
            string key = _search.Text.Trim();
            if (key.Length == 0) return;
            // Lookup order is the plain barcode, then an exact pack barcode, then the only product
            // left in the filtered list.
            Product p = Store.FindByBarcode(key);
            if (p == null)
                foreach (Product x in Store.Products)
                    if (x.HasPack && x.PackBarcode == key) { p = x; break; }
            if (p == null && _found.Items.Count == 1) p = (Product)_found.Items[0].Tag;
            if (p == null) { BigMsg.Info(this, L.T("scan_not_found", key)); return; }
            AddProduct(p, null);
            // Clearing the box raises TextChanged, which refills the full product list.
            _search.Clear();
            _search.Focus();
        }

        private void AddProduct(Product p, ReqLine existing)
        {
            if (existing == null)
                foreach (ReqLine l in _r.Lines)
                    if (l.Pid == p.Id) existing = l;
            // When editing, the prompt shows the current quantity as a hint.
            decimal? q = NumPad.Ask(this, L.T("po_ask_pieces", p.Name),
                                    existing != null ? L.T("rv_qty") + ": " + ProcDesk.Qty(existing.Qty) : "", p.Fractional, null, 0M);
            if (q == null) return;
            // Whole-unit products are truncated, so 2.7 becomes 2 and 0.5 becomes 0.
            decimal qty = p.Fractional ? q.Value : Math.Truncate(q.Value);
            // A quantity of zero or less removes an existing line, and for a new product it just
            // refreshes the list without adding anything.
            if (qty <= 0)
            {
                if (existing != null) _r.Lines.Remove(existing);
                FillLines();
                return;
            }
            // An existing line keeps its own cost; a new one starts from the product's cost.
            long costM = existing != null ? existing.Cost : ProcDesk.CostOf(p);
            // The cost prompt appears only when the cost field is on. Cancelling it abandons the
            // whole edit before the line is touched.
            if (Store.FieldOn("feat_cost"))
            {
                decimal? c = NumPad.Ask(this, L.T("pcd_ask_cost", p.Name), L.T("cost") + ": " + ProcDesk.Amount(costM), true, null, Money.FromMinor(costM));
                if (c == null) return;
                // A negative cost is clamped to zero before conversion to minor units.
                costM = Money.ToMinor(Math.Max(0M, c.Value));
            }
            // A new line is added only after every prompt is answered, so a cancelled prompt never
            // leaves a half-filled line behind.
            if (existing == null)
            {
                existing = new ReqLine { Pid = p.Id, Name = p.Name, Cat = p.Category ?? "" };
                _r.Lines.Add(existing);
            }
            existing.Qty = Money.ToThousandths(qty);
            existing.Cost = costM;
            FillLines();
        }

        /// <summary>A line with no product card, still with what it will cost.</summary>
        private void AddText()
        {
            // Cancelling any prompt adds nothing. An empty Pid marks the line as text only, and
            // FillLines and EditLine both check for it.
            string name = TextPrompt.Ask(this, L.T("pcd_text_line_name"), "");
            if (Fmt.IsBlank(name)) return;
            decimal? q = NumPad.Ask(this, L.T("po_ask_pieces", name), "", true, null, 0M);
            // A quantity of zero or less aborts here, whereas a zero cost is accepted as "-".
            if (q == null || q.Value <= 0) return;
            decimal? c = NumPad.Ask(this, L.T("pcd_ask_cost", name), "", true, null, 0M);
            if (c == null) return;
            _r.Lines.Add(new ReqLine { Pid = "", Name = name.Trim(), Qty = Money.ToThousandths(q.Value), Cost = Money.ToMinor(Math.Max(0M, c.Value)) });
            FillLines();
        }

        private void EditLine()
        {
            if (_lines.SelectedItems.Count == 0) return;
            ReqLine l = (ReqLine)_lines.SelectedItems[0].Tag;
            // If the line's product still exists, it gets the full product edit with its cost. A
            // text line, or one whose product is gone, only gets its quantity changed.
            Product p = string.IsNullOrEmpty(l.Pid) ? null : Store.FindById(l.Pid);
            if (p != null) { AddProduct(p, l); return; }
            decimal? q = NumPad.Ask(this, L.T("po_ask_pieces", l.Name), L.T("rv_qty") + ": " + ProcDesk.Qty(l.Qty), true, null, 0M);
            if (q == null) return;
            // A quantity of zero or less deletes the line, the same rule AddProduct follows.
            if (q.Value <= 0) _r.Lines.Remove(l);
            else l.Qty = Money.ToThousandths(q.Value);
            FillLines();
        }

        private void RemoveLine()
        {
            if (_lines.SelectedItems.Count == 0) return;
            _r.Lines.Remove((ReqLine)_lines.SelectedItems[0].Tag);
            FillLines();
        }

        private void FillLines()
        {
            _lines.BeginUpdate();
            _lines.Items.Clear();
            foreach (ReqLine l in _r.Lines)
            {
                // Text lines carry a visible marker after their name.
                ListViewItem li = new ListViewItem(l.Name + (string.IsNullOrEmpty(l.Pid) ? "  " + L.T("pcd_text_line_mark") : ""));
                li.SubItems.Add(ProcDesk.Qty(l.Qty));
                // A zero cost shows "-" in both the cost and total columns.
                li.SubItems.Add(l.Cost > 0 ? ProcDesk.Amount(l.Cost) : "-");
                li.SubItems.Add(l.Cost > 0 ? ProcDesk.Amount(l.Total) : "-");
                // Only a supplier set on the line itself is shown here; the header supplier is
                // copied onto lines at send time.
                Supplier s = l.Supplier.Length > 0 ? Store.FindSupplier(l.Supplier) : null;
                li.SubItems.Add(s != null ? s.Name : "");
                li.Tag = l;
                _lines.Items.Add(li);
            }
            _lines.EndUpdate();
            // The footer shows the line count and the request total in currency.
            _total.Text = L.T("po_total_lines", _r.Lines.Count) + "   " + ProcDesk.AmountCur(_r.Total);
        }

        private void Send()
        {
            DateTime need = Fmt.ParseDate(_needed.Text);
            // A blank date is allowed. A date that is not blank but fails to parse to a real date
            // stops the send and keeps the dialog open.
            if (!Fmt.IsBlank(_needed.Text) && need == DateTime.MinValue) { BigMsg.Info(this, L.T("bad_date")); return; }
            // A blank date is stored as empty; a parsed one is stored in normalized form.
            _r.NeededBy = Fmt.DateOrEmpty(need);
            _r.Note = _note.Text.Trim();
            foreach (ReqLine l in _r.Lines)
                if (!string.IsNullOrEmpty(l.Pid) && l.Supplier.Length == 0 && _r.Supplier.Length > 0) l.Supplier = _r.Supplier;
            string res;
            // An exception is logged and shown, and the dialog stays open for another try.
            try { res = ProcDesk.Send(_r); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
            // A non-empty result is a reason code that ProcDesk.Why turns into a message; the
            // request is not marked as sent.
            if (res.Length > 0) { BigMsg.Info(this, ProcDesk.Why(res)); return; }
            Sent = _r;
            DialogResult = DialogResult.OK;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the dialog unless the search box has focus and holds text. That case
            // goes on to normal key handling.
            if (keyData == Keys.Escape && (!_search.Focused || _search.Text.Length <= 0))
            {
                DialogResult = DialogResult.Cancel;
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>
    /// Choosing which order an invoice is for. Orders with something still unbilled are shown in bold with
    /// the amount left; open orders with nothing received yet are listed as such.
    /// </summary>
    public class ProcOrderPickForm : Form
    {
        private readonly ListView _lv;
        /// <summary>
        /// Stays null unless Choose runs on a real order.
        /// </summary>
        private PurchaseOrder _result;

        /// <summary>
        /// Returns null when the dialog is closed without choosing. The result is read before the
        /// using block disposes the form.
        /// </summary>
        public static PurchaseOrder Pick(IWin32Window owner)
        {
            using (ProcOrderPickForm f = new ProcOrderPickForm())
            { f.ShowDialog(owner); return f._result; }
        }

        public ProcOrderPickForm()
        {
            Ui.Setup(this, false);
            Text = L.T("pcd_pick_order");
            ClientSize = new Size(900, 600);
            TableLayoutPanel t = Ui.Table(1, 3);
            Ui.Rows(t, 44F, -100F, 66F);
            t.Padding = new Padding(10);
            t.Controls.Add(Ui.Lbl(L.T("pcd_pick_order_help"), 11F, false, ContentAlignment.MiddleLeft), 0, 0);
            _lv = ProcUi.List(12F, 32);
            _lv.Columns.Add(L.T("po_no"), 90);
            _lv.Columns.Add(L.T("rv_date"), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("supplier"), 260);
            _lv.Columns.Add(L.T("status"), 140, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("pcd_col_unbilled"), 200, HorizontalAlignment.Center);
            _lv.DoubleClick += delegate { Choose(); };
            t.Controls.Add(_lv, 0, 1);
            FlowLayoutPanel f2 = new FlowLayoutPanel { Dock = DockStyle.Fill, RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No };
            Button go = Ui.Btn(L.T("pcd_choose"), 13F, Ui.Green, Color.White, delegate { Choose(); });
            go.Size = new Size(180, 52);
            // Closing without setting _result makes Pick return null.
            Button cancel = Ui.Btn(L.T("cancel"), 13F, Ui.Gray, Color.White, delegate { Close(); });
            cancel.Size = new Size(150, 52);
            f2.Controls.Add(go);
            f2.Controls.Add(cancel);
            t.Controls.Add(f2, 0, 2);
            Controls.Add(t);
            CancelButton = cancel;
            Fill();
        }

        private void Fill()
        {
            _lv.BeginUpdate();
            _lv.Items.Clear();
            // Invoices and receivings are loaded once and shared by every order in the loop.
            List<DeskInv> invs = ProcDesk.Invoices();
            List<Receiving> recs = Store.LoadReceiving();
            foreach (PurchaseOrder po in ProcDesk.OrdersToBill())
            {
                List<Receiving> mine = recs.FindAll(delegate(Receiving r) { return r.PoId == po.Id; });
                // A null result is read as nothing received yet. Such an order is skipped unless
                // it is still open, and is then labelled as having nothing received.
                Dictionary<string, long[]> left = DeskInvFlow.Unbilled(po, mine, invs, "");
                if (left == null && !po.IsOpen) continue;
                long leftTotal = 0;
                if (left != null)
                    foreach (long[] v in left.Values) leftTotal += v[1];
                ListViewItem li = new ListViewItem(po.Number);
                li.SubItems.Add(Fmt.Date(po.Time));
                li.SubItems.Add(po.SupplierName);
                li.SubItems.Add(PurchaseOrdersForm.StatusText(po.Status));
                li.SubItems.Add(left == null ? L.T("pcd_nothing_received")
                    : ProcDesk.AmountCur(leftTotal));
                if (left != null) li.Font = Ui.F(12F, true);  //  the orders still waiting on an invoice stand out
                li.Tag = po;
                _lv.Items.Add(li);
            }
            _lv.EndUpdate();
            // The placeholder row has no Tag, so Choose ignores it.
            if (_lv.Items.Count == 0) _lv.Items.Add(new ListViewItem(L.T("pcd_no_orders")));
        }

        private void Choose()
        {
            // The Tag check keeps the placeholder row from being picked.
            if (_lv.SelectedItems.Count == 0 || !(_lv.SelectedItems[0].Tag is PurchaseOrder)) return;
            _result = (PurchaseOrder)_lv.SelectedItems[0].Tag;
            Close();
        }
    }
}
