/*
 * Two modal Windows Forms dialogs: one builds per-supplier re-order proposals, the other manages
 * near-expiry stock lots. RstReorderForm loads an RstPlan from RstDesk into a ListView, lets the
 * user edit it in memory, and then turns each supplier group into a saved purchase order or sends
 * it by print, Excel or a WhatsApp link. RstExpiryForm loads board rows from RstDesk.Board. From
 * those rows it applies ticked markdowns, prints price labels, writes off expired lots, posts
 * supplier returns and reports waste. Both forms refill their list after any settings change or
 * stock posting, so the view always reflects the latest reload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using BytesGlue.POS.Core;

namespace ZalteRio
{
    /// <summary>Re-order builder: one order per supplier, sent on WhatsApp.</summary>
    public sealed class RstReorderForm : Form
    {
        /// <summary>
        /// Turns the re-order feature on or off; each change is saved to RstDesk settings straight
        /// away.
        /// </summary>
        readonly CheckBox _on;
        readonly ListView _list;
        readonly Label _note;
        /// <summary>
        /// The loaded plan, or null when purchasing or re-order is off or loading failed; edits
        /// change this in-memory copy until orders are made.
        /// </summary>
        RstPlan _plan;
        /// <summary>
        /// When true, the list shows dead stock instead of re-order lines; the flag is flipped by a
        /// toolbar button.
        /// </summary>
        bool _dead;
        /// <summary>
        /// Purchase orders saved in this dialog session, keyed by supplier id with ordinal
        /// comparison; it blocks a second order for the same supplier and lets Send reuse the saved
        /// order.
        /// </summary>
        readonly Dictionary<string, PurchaseOrder> _made = new Dictionary<string, PurchaseOrder>(StringComparer.Ordinal);

        RstReorderForm()
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1180, 760);
            Text = L.T("rst_d_reorder");

            TableLayoutPanel root = Ui.Table(1, 6);
            Ui.Cols(root, -100);
            Ui.Rows(root, 40, 56, 40, -100, 56, 40);
            root.Padding = new Padding(12);
            root.Controls.Add(Ui.Lbl(L.T("rst_title_reorder"), 15, true, ContentAlignment.MiddleLeft), 0, 0);
            root.Controls.Add(Ui.Lbl(L.T("rst_d_reorder_intro"), 10, false, ContentAlignment.TopLeft), 0, 1);

            _on = new CheckBox { Text = L.T("rst_d_switch_reorder"), Checked = RstDesk.Settings().Reorder, Dock = DockStyle.Fill, Font = Ui.F(12, true) };
            // Saves the new flag before calling Fill, because Fill reads RstDesk.ReorderOn to
            // decide whether to load a plan.
            _on.CheckedChanged += delegate { RstSettings s = RstDesk.Settings(); s.Reorder = _on.Checked; RstDesk.Save(s); Fill(); };
            root.Controls.Add(_on, 0, 2);

            _list = InsUi.List(L.T("rst_col_supplier"), L.T("rst_col_product"), L.T("rst_col_abc"), L.T("rst_col_stock"),
                L.T("rst_col_onorder"), L.T("rst_col_rate"), L.T("rst_col_qty"), L.T("rst_col_why"));
            root.Controls.Add(_list, 0, 3);

            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Fill };
            // Local helper that appends an auto-sized, 40-pixel-high button to the toolbar and
            // routes its click to the given action.
            Action<string, Color, Action> add = delegate(string text, Color color, Action act)
            {
                Button b = Ui.Btn(text, 10, color, Color.White, delegate { act(); });
                b.AutoSize = true; b.Height = 40;
                bar.Controls.Add(b);
            };
            add(L.T("rst_d_edit_qty"), Ui.Blue, EditQty);
            add(L.T("rst_d_drop"), Ui.Dark, Drop);
            add(L.T("add"), Ui.Dark, AddItem);
            add(L.T("rst_d_make_pos"), Ui.Green, MakeOrders);
            add(L.T("rst_d_print"), Ui.Blue, delegate { Send("print"); });
            add(L.T("rst_d_excel"), Ui.Blue, delegate { Send("excel"); });
            add(L.T("rst_d_whatsapp"), Ui.Green, delegate { Send("wa"); });
            // Switching between the re-order and dead-stock views only redraws the already loaded
            // plan; it does not reload it.
            add(L.T("rst_d_dead"), Ui.Dark, delegate { _dead = !_dead; Show(); });
            // The settings dialog can change re-order rules, so the plan is rebuilt afterwards and
            // any unsaved line edits are lost.
            add(L.T("rst_d_settings"), Ui.Dark, delegate { RstSettingsForm.Open(this); Fill(); });
            root.Controls.Add(bar, 0, 4);

            _note = Ui.Lbl("", 10, true, ContentAlignment.MiddleLeft);
            _note.Dock = DockStyle.Fill;
            root.Controls.Add(_note, 0, 5);
            Controls.Add(root);

            Fill();
        }

        /// <summary>
        /// Reloads the plan from scratch: purchasing must be enabled, then re-order must be
        /// switched on, and only then is RstDesk.Plan called. If either check fails or the plan
        /// throws, _plan stays null, the note explains why, and the list keeps its previous rows.
        /// </summary>
        void Fill()
        {
            _plan = null;
            if (!Packs.Enabled)
            {
                _list.Items.Clear();
                _note.Text = L.T("rst_d_needs_purchasing");
                return;
            }
            if (!RstDesk.ReorderOn)
            {
                _list.Items.Clear();
                _note.Text = L.T("rst_d_switch_reorder");
                return;
            }
            try { _plan = RstDesk.Plan(); }
            catch (Exception e)
            {
                Store.Log(e);
                _note.Text = e.Message;
                return;
            }
            Show();
        }

        /// <summary>
        /// Redraws the list from _plan without reloading. Dead-stock rows carry no Tag, so Picked
        /// returns null for them, and the edit, drop, add and send actions do nothing in that view.
        /// </summary>
        void Show()
        {
            _list.Items.Clear();
            if (_plan == null) return;

            if (_dead)
            {
                foreach (RstDead d in _plan.Dead)
                {
                    ListViewItem item = new ListViewItem(L.T("rst_title_dead"));
                    item.SubItems.Add(d.Name);
                    item.SubItems.Add("");
                    item.SubItems.Add(Fmt.Qty(d.Stock));
                    item.SubItems.Add("");
                    item.SubItems.Add("");
                    item.SubItems.Add(Fmt.MoneyCur(d.Value));
                    // DateTime.MinValue marks an item with no recorded sale, which is shown as a
                    // dash.
                    item.SubItems.Add(d.LastSale > DateTime.MinValue ? Fmt.Date(d.LastSale) : "—");
                    _list.Items.Add(item);
                }
                _note.Text = L.T("rst_d_dead_sum", _plan.Dead.Count, Fmt.MoneyCur(_plan.DeadValue));
                return;
            }

            foreach (RstGroup g in _plan.Groups)
                foreach (RstLine l in g.Lines)
                {
                    // A group with an empty supplier id is labelled with the localized no-supplier
                    // text instead of its name.
                    ListViewItem item = new ListViewItem(g.SupplierId.Length > 0 ? g.SupplierName : L.T("rst_no_supplier"));
                    item.SubItems.Add(l.Name);
                    item.SubItems.Add(l.Abc.ToString());
                    item.SubItems.Add(Fmt.Qty(l.Stock));
                    item.SubItems.Add(Fmt.Qty(l.OnOrder));
                    item.SubItems.Add(RstText.Num(Math.Round(l.Rate, 1)));
                    // Appends the case count only when Packs is positive; for example, a quantity
                    // of 24 with Packs 2 shows the quantity text followed by the two-case text in
                    // brackets.
                    item.SubItems.Add(RstText.QtyText(l.Qty, l.Weighed, l.Unit) + (l.Packs > 0 ? " (" + RstText.Cases(L.Locale, l.Packs) + ")" : ""));
                    item.SubItems.Add(RstText.Why(l, L.Locale));
                    // Stores the group and the line together so that actions can find both the
                    // owning supplier group and the line from one selected row.
                    item.Tag = new object[] { g, l };
                    _list.Items.Add(item);
                }
            // A placeholder row has no Tag, so selecting it behaves like having nothing selected.
            if (_list.Items.Count == 0) _list.Items.Add(new ListViewItem(L.T("rst_d_none")));
            _note.Text = L.T("rst_d_need_n", _plan.Needed) + "   ·   " + L.T("rst_d_dead_sum", _plan.Dead.Count, Fmt.MoneyCur(_plan.DeadValue));
        }

        /// <summary>
        /// Returns the Tag of the first selected row, or null when nothing is selected or the row
        /// is a placeholder or dead-stock row.
        /// </summary>
        object[] Picked()
        {
            return _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as object[] : null;
        }

        void EditQty()
        {
            object[] p = Picked();
            if (p == null) return;
            RstLine l = (RstLine)p[1];
            // The fourth argument passes whether the item is sold by weight, so the number pad can
            // accept fractional quantities for weighed goods.
            decimal? qty = NumPad.Ask(this, L.T("rst_d_qty_ask", l.Name), "", l.Weighed, null);
            if (qty == null) return;
            // Setting the quantity goes through ReorderMath.SetQty, not a direct assignment, so
            // any values derived from the quantity are updated along with it.
            ReorderMath.SetQty(l, qty.Value);
            Show();
        }

        void Drop()
        {
            object[] p = Picked();
            if (p == null) return;
            RstGroup g = (RstGroup)p[0];
            // Removes the line only from the in-memory plan; a later Fill or settings change
            // brings it back.
            g.Lines.Remove((RstLine)p[1]);
            Show();
        }

        /// <summary>
        /// Adds a product to the supplier group of the selected row. The entered text is tried as a
        /// barcode first, then as a product id, then matched by normalized name against active
        /// products only.
        /// </summary>
        void AddItem()
        {
            object[] p = Picked();
            if (p == null) { BigMsg.Info(this, L.T("pick_supplier")); return; }
            RstGroup g = (RstGroup)p[0];
            string text = TextPrompt.Ask(this, L.T("rst_d_add_ask"), "");
            if (string.IsNullOrEmpty(text)) return;
            Product pr = ProductRules.FindByBarcode(Store.Products, text) ?? Store.FindById(text);
            if (pr == null) foreach (Product q in Store.Products) if (q.Active && ProductRules.NormName(q.Name) == ProductRules.NormName(text)) { pr = q; break; }
            if (pr == null) { BigMsg.Info(this, L.T("rst_d_unknown", text)); return; }
            decimal? qty = NumPad.Ask(this, L.T("rst_d_qty_ask", pr.Name), "", pr.ByWeight, null);
            // Cancelling or entering zero or a negative quantity adds nothing.
            if (qty == null || qty.Value <= 0) return;
            // Position is set to current stock and Need to true, with no on-order amount, because
            // this line was added by hand and did not come from the plan's calculation.
            RstLine l = new RstLine { Pid = pr.Id, Name = pr.Name, Category = pr.Category, Unit = pr.Unit, Cost = pr.Cost,
                Stock = pr.Stock, Position = pr.Stock, Need = true, Weighed = pr.ByWeight, SupplierId = g.SupplierId, SupplierName = g.SupplierName };
            ReorderMath.SetQty(l, qty.Value);
            g.Lines.Add(l);
            Show();
        }

        /// <summary>
        /// Saves one purchase order per supplier group, after checking the inventory permission.
        /// Groups are skipped when no supplier record matches their id (including the no-supplier
        /// group), when an order was already made in this session, or when ReorderMath yields no
        /// lines. A failure on one supplier is logged and shown, and the loop moves on to the next.
        /// </summary>
        void MakeOrders()
        {
            if (_plan == null) return;
            if (!Ui.Require(this, "inventory")) return;
            int made = 0;
            foreach (RstGroup g in _plan.Groups)
            {
                Supplier s = Store.FindSupplier(g.SupplierId);
                if (s == null || _made.ContainsKey(g.SupplierId)) continue;
                List<PoLine> lines = ReorderMath.PoLines(g, Store.Products);
                if (lines.Count == 0) continue;
                try
                {
                    _made[g.SupplierId] = Store.NewPurchaseOrder(s, lines, L.T("rst_d_reorder") + " " + Fmt.Date(Host.Clock.Today), DateTime.MinValue, Session.Name);
                    made++;
                }
                catch (Exception e) { Store.Log(e); BigMsg.Error(this, e.Message, e); }
            }
            // The count reports only the orders created in this run, not any made by earlier
            // clicks.
            _note.Text = L.T("rst_d_pos_made", made);
        }

        /// <summary>
        /// Returns the order already saved for this supplier in this session. Otherwise it builds
        /// an unsaved draft from the group's current lines, with the time set to now and no number
        /// assigned.
        /// </summary>
        PurchaseOrder OrderOf(RstGroup g)
        {
            PurchaseOrder po;
            if (_made.TryGetValue(g.SupplierId, out po)) return po;
            po = new PurchaseOrder { SupplierId = g.SupplierId, SupplierName = g.SupplierName, Time = Host.Clock.Now };
            po.Lines.AddRange(ReorderMath.PoLines(g, Store.Products));
            return po;
        }

        /// <summary>
        /// Sends the selected row's supplier order in one of three ways: "print", "excel", or
        /// WhatsApp for any other value. The document language comes from the supplier's configured
        /// Lang and falls back to the interface locale when that is blank.
        /// </summary>
        void Send(string how)
        {
            object[] p = Picked();
            if (p == null) { BigMsg.Info(this, L.T("pick_supplier")); return; }
            RstGroup g = (RstGroup)p[0];
            PurchaseOrder po = OrderOf(g);
            RstSupplier s = RstDesk.Settings().Supplier(g.SupplierId);
            string lang = Fmt.IsBlank(s.Lang) ? L.Locale : s.Lang;
            string shop = Store.Settings.Get("shop_name", Brand.Name);
            try
            {
                if (how == "print") { Receipt.PrintDoc("Order " + po.Number, RstDesk.OrderDoc(po, lang)); return; }
                // An unsaved draft has No equal to zero, so its file name uses "draft" instead of
                // an order number.
                if (how == "excel") { RstDesk.SaveFile(this, RstText.T(lang, "rst_doc_title") + " " + g.SupplierName, "order-" + (po.No > 0 ? po.Number : "draft"), new List<TaxSection> { RstText.OrderSection(po, lang) }); return; }
                Supplier sup = Store.FindSupplier(g.SupplierId);
                // The phone number is chosen in order: the WhatsApp number in settings first, then
                // the supplier record's phone, then an empty string. An empty result is expected
                // to produce an empty link, which the next check catches.
                string link = RstText.WhatsAppLink(!Fmt.IsBlank(s.Wa) ? s.Wa : sup != null ? sup.Phone : "", RstText.OrderText(po, shop, lang), Host.Country);
                if (link.Length == 0) { BigMsg.Info(this, L.T("rst_d_no_phone")); return; }
                // The link is opened only when HarnessGuard.Active is false, but the send is
                // logged either way.
                if (!HarnessGuard.Active) Process.Start(link);
                Store.Log("purchase order " + po.Number + " sent on WhatsApp to " + g.SupplierName);
            }
            catch (Exception e) { Store.Log(e); BigMsg.Error(this, e.Message, e); }
        }

        /// <summary>
        /// Shows the dialog modally; the using block disposes the form once the dialog closes.
        /// </summary>
        public static void Open(IWin32Window owner)
        {
            using (RstReorderForm f = new RstReorderForm()) f.ShowDialog(owner);
        }
    }

    /// <summary>Near-expiry board: what is running out, and the discount that is overdue.</summary>
    public sealed class RstExpiryForm : Form
    {
        readonly CheckBox _on;
        readonly ListView _list;
        readonly Label _note;
        /// <summary>
        /// Board rows currently on screen; Fill replaces them, and the Excel export and the label
        /// fallback read them.
        /// </summary>
        List<XpRow> _rows = new List<XpRow>();

        RstExpiryForm()
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1180, 760);
            Text = L.T("rst_d_expiry");

            TableLayoutPanel root = Ui.Table(1, 6);
            Ui.Cols(root, -100);
            Ui.Rows(root, 40, 56, 40, -100, 56, 40);
            root.Padding = new Padding(12);
            root.Controls.Add(Ui.Lbl(L.T("rst_d_expiry"), 15, true, ContentAlignment.MiddleLeft), 0, 0);
            root.Controls.Add(Ui.Lbl(L.T("rst_d_expiry_intro"), 10, false, ContentAlignment.TopLeft), 0, 1);

            _on = new CheckBox { Text = L.T("rst_d_switch_expiry"), Checked = RstDesk.Settings().Expiry, Dock = DockStyle.Fill, Font = Ui.F(12, true) };
            // Also calls RstDesk.AutoSync(true) after saving the flag, so markdown syncing follows
            // the new setting before the board reloads.
            _on.CheckedChanged += delegate { RstSettings s = RstDesk.Settings(); s.Expiry = _on.Checked; RstDesk.Save(s); RstDesk.AutoSync(true); Fill(); };
            root.Controls.Add(_on, 0, 2);

            _list = InsUi.List(L.T("rst_col_product"), L.T("rst_col_batch"), L.T("rst_col_supplier"), L.T("rst_col_expiry"),
                L.T("rst_col_daysleft"), L.T("rst_col_qty"), L.T("rst_col_value"), L.T("rst_col_leftover"), L.T("rst_col_markdown"));
            // Checkboxes mark which lots a markdown should apply to; Fill pre-ticks the rows whose
            // markdown is due.
            _list.CheckBoxes = true;
            root.Controls.Add(_list, 0, 3);

            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Action<string, Color, Action> add = delegate(string text, Color color, Action act)
            {
                Button b = Ui.Btn(text, 10, color, Color.White, delegate { act(); });
                b.AutoSize = true; b.Height = 40;
                bar.Controls.Add(b);
            };
            add(L.T("rst_d_markdowns"), Ui.Green, ApplyMarkdowns);
            add(L.T("rst_d_labels"), Ui.Blue, PrintLabels);
            add(L.T("rst_d_writeoff"), Ui.Red, WriteOff);
            add(L.T("rst_d_return"), Ui.Blue, Return);
            add(L.T("rst_d_waste"), Ui.Dark, WasteReport);
            // Exports the rows as they are loaded now, not a fresh reload.
            add(L.T("rst_d_excel"), Ui.Dark, delegate { RstDesk.SaveFile(this, L.T("rst_title_expiry"), "near-expiry", new List<TaxSection> { RstText.BoardSection(_rows, L.Locale, null) }); });
            add(L.T("rst_d_settings"), Ui.Dark, delegate { RstSettingsForm.Open(this); Fill(); });
            root.Controls.Add(bar, 0, 4);

            _note = Ui.Lbl("", 10, true, ContentAlignment.MiddleLeft);
            _note.Dock = DockStyle.Fill;
            root.Controls.Add(_note, 0, 5);
            Controls.Add(root);

            // Syncs before the first Fill so the board opens with markdowns already reconciled.
            RstDesk.AutoSync(true);
            Fill();
        }

        /// <summary>
        /// Clears the list and reloads the board. Lot tracking must be on and expiry control
        /// switched on; otherwise, or if loading fails, the note explains why and the list stays
        /// empty. It then sums the total value and the leftover value and counts the pre-ticked
        /// rows.
        /// </summary>
        void Fill()
        {
            _list.Items.Clear();
            _rows.Clear();
            if (!Store.LotsOn) { _note.Text = L.T("rst_d_needs_batches"); return; }
            if (!RstDesk.ExpiryOn) { _note.Text = L.T("rst_d_switch_expiry"); return; }
            try { _rows = RstDesk.Board(false); }
            catch (Exception e) { Store.Log(e); _note.Text = e.Message; return; }

            decimal value = 0, left = 0;
            int due = 0;
            foreach (XpRow r in _rows)
            {
                // Shows the active markdown when there is one, otherwise the due one; for example,
                // OnPct 0 and DuePct 30 shows "−30% →" followed by the marked-down price with no
                // tick mark.
                decimal pct = r.OnPct > 0 ? r.OnPct : r.DuePct;
                ListViewItem item = new ListViewItem(r.Name);
                item.SubItems.Add(r.Ref);
                item.SubItems.Add(r.SupplierName);
                item.SubItems.Add(Fmt.Date(r.Expiry));
                item.SubItems.Add(RstText.DaysLeft(r, L.Locale));
                item.SubItems.Add(Fmt.Qty(r.Qty, r.Unit));
                item.SubItems.Add(Fmt.MoneyCur(r.Value));
                item.SubItems.Add(RstText.SellThrough(r, L.Locale));
                item.SubItems.Add(pct > 0 ? "−" + pct.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "% → " + Fmt.Money(ExpiryMath.Marked(r.Price, pct)) + (r.OnPct > 0 ? " " + "✓" : "") : "");
                item.Tag = r;
                // Pre-ticks a row only when a markdown is due, differs from the one already
                // applied, and the lot has not expired; for example, OnPct 30 with DuePct 30 stays
                // unticked and shows ✓.
                item.Checked = r.DuePct > 0 && r.OnPct != r.DuePct && !r.Expired;
                // Expired lots are shown in red and take precedence; lots with leftover quantity
                // that are not expired are shown in orange.
                if (r.Expired) item.ForeColor = Color.Firebrick;
                else if (r.LeftOver > 0) item.ForeColor = Color.DarkOrange;
                if (item.Checked) due++;
                _list.Items.Add(item);
                value += r.Value;
                left += r.LeftValue;
            }
            if (_rows.Count == 0) _list.Items.Add(new ListViewItem(L.T("rst_d_none")));
            _note.Text = L.T("rst_title_expiry") + ": " + _rows.Count + " · " + Fmt.MoneyCur(value) + "   ·   " + L.T("rst_col_leftover") + ": " + Fmt.MoneyCur(left) + "   ·   " + L.T("rst_d_due_n", due);
        }

        /// <summary>
        /// Requires both the promotions licence and admin rights. It collects the lot ids of ticked
        /// rows, reloads the board with Board(true), keeps only the wanted markdowns for those
        /// lots, and syncs them. The number Sync returns is what gets reported.
        /// </summary>
        void ApplyMarkdowns()
        {
            if (!License.Allows("promotions")) { License.ShowLocked(this, "promotions"); return; }
            if (!Ui.RequireAdmin(this)) return;

            HashSet<string> tick = new HashSet<string>(StringComparer.Ordinal);
            foreach (ListViewItem item in _list.Items)
                if (item.Checked && item.Tag is XpRow r) tick.Add(r.LotId);
            List<XpMarkdown> wanted = new List<XpMarkdown>();
            foreach (XpMarkdown m in ExpiryMath.Wanted(RstDesk.Board(true)))
                if (tick.Contains(m.LotId)) wanted.Add(m);
            int n = RstDesk.Sync(wanted);
            BigMsg.Info(this, L.T("rst_d_md_done", n));
            Fill();
        }

        /// <summary>
        /// Prints labels for rows that are selected or ticked, or for every loaded row when neither
        /// applies. Each XpLabel becomes Count copies of a throwaway Product carrying the label
        /// text, the new price and the barcode.
        /// </summary>
        void PrintLabels()
        {
            List<XpRow> asked = new List<XpRow>();
            foreach (ListViewItem item in _list.Items)
                if (item.Tag is XpRow r && (item.Selected || item.Checked)) asked.Add(r);
            if (asked.Count == 0) asked = _rows;
            List<Product> labels = new List<Product>();
            foreach (XpLabel x in ExpiryMath.Labels(asked, false))
                for (int i = 0; i < x.Count; i++)
                    labels.Add(new Product { Id = "label", Name = RstText.LabelName(x, L.Locale, Fmt.Money, Fmt.Date), Price = x.New, Barcode = x.Barcode });
            if (labels.Count == 0) { BigMsg.Info(this, L.T("rst_d_none")); return; }
            try { Labels.PrintAll(labels, LabelSize.Current(), 1); }
            catch (Exception e) { Store.Log(e); BigMsg.Error(this, L.T("print_error", e.Message), e); }
        }

        void WriteOff()
        {
            // Works from a fresh Board(true) rather than the on-screen rows, so it takes every
            // expired lot regardless of which rows are ticked. The empty check comes before the
            // permission prompt.
            List<XpRow> rows = ExpiryMath.ExpiredRows(RstDesk.Board(true));
            decimal value = 0;
            foreach (XpRow r in rows) value += r.Value;
            if (rows.Count == 0) { BigMsg.Info(this, L.T("rst_d_none")); return; }
            if (!Ui.Require(this, "inventory")) return;
            if (!BigMsg.Confirm(this, L.T("rst_d_writeoff_ask", rows.Count, Fmt.MoneyCur(value)))) return;

            decimal done = 0;
            int lots = 0;
            bool ok = true;
            foreach (XpRow r in rows)
            {
                Product p = Store.FindById(r.Pid);
                Lot l = Lots.Find(Store.Lots, r.LotId);
                decimal was = ExpiryMath.Post(p, l, r.Qty, ExpiryMath.WriteOffRef(""), Session.Name);
                // A lot counts as written off if the post returned a cost, or if the lot now has
                // zero quantity even at zero cost.
                if (was > 0 || (l != null && l.Qty == 0)) { done += was; lots++; }
            }
            // Products are saved once, after all posts. If the save fails, the log line is still
            // written but the success message is suppressed.
            try { Store.SaveProducts(); }
            catch (Exception e) { Store.Log(e); BigMsg.Error(this, e.Message, e); ok = false; }
            Store.Log("expiry control: " + lots + " expired lot(s) written off, " + Fmt.Money(done) + " at cost");
            if (ok) BigMsg.Info(this, L.T("rst_d_writeoff_done", lots, Fmt.MoneyCur(done)));
            Fill();
        }

        /// <summary>
        /// Groups returnable lots into one sheet per supplier id, and the user picks a supplier
        /// from a list. It optionally exports the sheet to Excel, then asks again before posting
        /// the stock out. A credit is recorded unless the supplier's RMode is "replace".
        /// </summary>
        void Return()
        {
            RstSettings cfg = RstDesk.Settings();
            Dictionary<string, List<XpRow>> sheets = ExpiryMath.ReturnSheets(RstDesk.Board(true), cfg);
            if (sheets.Count == 0) { BigMsg.Info(this, L.T("rst_d_return_none")); return; }

            List<string> labels = new List<string>();
            List<string> ids = new List<string>();
            // ids and labels are built in step with each other, so the index of the picked label
            // gives the supplier id; a label reads like "Name (3)" for three lots.
            foreach (KeyValuePair<string, List<XpRow>> kv in sheets)
            {
                Supplier s = Store.FindSupplier(kv.Key);
                ids.Add(kv.Key);
                labels.Add((s != null ? s.Name : kv.Key) + " (" + kv.Value.Count + ")");
            }
            string picked = ListPick.Ask(this, L.T("rst_d_return"), labels.ToArray());
            int at = picked == null ? -1 : labels.IndexOf(picked);
            if (at < 0) return;

            string sid = ids[at];
            Supplier sup = Store.FindSupplier(sid);
            List<XpRow> lines = sheets[sid];
            RstSupplier config = cfg.Supplier(sid);
            string lang = Fmt.IsBlank(config.Lang) ? L.Locale : config.Lang;
            TaxSection one = RstText.ReturnSection(sup != null ? sup.Name : sid, config, lines, lang);

            if (BigMsg.Confirm(this, one.Title + "\n" + L.T("rst_d_excel") + "?"))
                RstDesk.SaveFile(this, one.Title, "return-" + Fmt.Date(Host.Clock.Today), new List<TaxSection> { one });

            decimal value = 0;
            foreach (XpRow r in lines) value += r.Value;
            bool credit = config.RMode != "replace";
            // The extra credit line is shown only when a payable credit will follow the posting.
            if (!BigMsg.Confirm(this, L.T("rst_d_return_post") + ": " + lines.Count + " · " + Fmt.MoneyCur(value) + (credit ? "\n" + L.T("rst_d_return_credit") : ""))) return;
            if (!Ui.Require(this, "inventory")) return;

            decimal done = 0;
            bool ok = true;
            foreach (XpRow r in lines)
                done += ExpiryMath.Post(Store.FindById(r.Pid), Lots.Find(Store.Lots, r.LotId), r.Qty, ExpiryMath.ReturnRef(sid, config.RMode, ""), Session.Name);
            try { Store.SaveProducts(); }
            catch (Exception e) { Store.Log(e); BigMsg.Error(this, e.Message, e); ok = false; }
            // A credit is added to payables only when there is a credit mode, a positive posted
            // cost and a matching supplier record; a failure here also suppresses the success
            // message.
            if (credit && done > 0 && sup != null)
                try { Store.AppendPayable("CREDIT", sup, done, RstDesk.ReturnNote(lines)); }
                catch (Exception e) { Store.Log(e); BigMsg.Error(this, e.Message, e); ok = false; }
            Store.Log("expiry control: " + lines.Count + " lot(s) returned to " + (sup != null ? sup.Name : sid) + ", " + Fmt.Money(done) + " at cost (" + config.RMode + ")");
            if (ok) BigMsg.Info(this, L.T("rst_d_return_done", lines.Count, sup != null ? sup.Name : sid, Fmt.MoneyCur(done)));
            Fill();
        }

        void WasteReport()
        {
            DateTime today = Host.Clock.Today;
            // Starts at the first day of the month five months back, so the report covers six
            // calendar months including the current one; a day in month 7 gives the first of month
            // 2.
            DateTime from = new DateTime(today.Year, today.Month, 1).AddMonths(-5);
            XpWaste w = RstDesk.Waste(from, today);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(L.T("rst_col_written") + ": " + Fmt.MoneyCur(w.WrittenOff) + "   ·   " + L.T("rst_col_returned") + ": " + Fmt.MoneyCur(w.Returned));
            foreach (XpWasteSum b in w.ByMonth)
                sb.AppendLine(b.Key + "   " + Fmt.MoneyCur(b.WrittenOff) + " / " + Fmt.MoneyCur(b.Returned));
            // Shows the totals first, then offers the same data as an Excel file.
            if (BigMsg.Confirm(this, sb.ToString().TrimEnd() + "\n\n" + L.T("rst_d_excel") + "?"))
                RstDesk.SaveFile(this, L.T("rst_d_waste"), "waste-" + Fmt.Date(from) + "-" + Fmt.Date(today), RstText.WasteSections(w, L.Locale, null));
        }

        public static void Open(IWin32Window owner)
        {
            using (RstExpiryForm f = new RstExpiryForm()) f.ShowDialog(owner);
        }
    }
}
