/*
 * A procurement home window with four count tiles across the top, a list below them and a column
 * of action buttons on the right. The tiles and some of the buttons set a filter, and ShowList
 * rebuilds the list's columns and rows for that filter. Reload fetches requests, invoices and
 * purchase orders, refreshes the tile counts and redraws the current filter. Open and Print act on
 * the object stored in the selected row's Tag. Dialogs that can change data are followed by
 * Reload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Number tiles on top filter the list below; the actions sit in a column on the right.</summary>
    public class ProcHomeForm : Form
    {
        /// <summary>
        /// Filter keys; only the first four get tiles, and every key also names its hint text
        /// through "pcd_hint_" + key.
        /// </summary>
        public const string FOpen = "open", FWaiting = "waiting", FOrders = "orders", FCheck = "check", FAllReq = "all_req", FAllInv = "all_inv";

        public static void Open(IWin32Window owner)
        {
            // The online mode goes to the web page first; when the desk is off, users who are
            // allowed see a notice and the others get the locked-feature screen.
            if (ProcDesk.Online) { CloudLink.OpenWeb(owner, "procurement"); return; }
            if (!ProcDesk.On) { if (ProcDesk.Allowed) BigMsg.Info(owner, L.T("pcd_off")); else License.ShowLocked(owner, "feat_proc"); return; }
            // A null filter lets the constructor choose the default list.
            using (var f = new ProcHomeForm(null)) f.ShowDialog(owner);
        }

        /// <summary>
        /// Holds only the four tile buttons, keyed by filter constant, so ShowList can highlight
        /// the active one.
        /// </summary>
        private readonly Dictionary<string, Button> _tiles = new Dictionary<string, Button>();
        private readonly ListView _lv;
        private readonly Label _hint;
        /// <summary>
        /// Remembered so that Reload redraws the same list after a dialog closes.
        /// </summary>
        private string _filter;
        /// <summary>
        /// The lists start empty so that counting and drawing still work if the first load throws.
        /// </summary>
        private List<DeskReq> _reqs = new List<DeskReq>();
        private List<DeskInv> _invs = new List<DeskInv>();
        private List<PurchaseOrder> _orders = new List<PurchaseOrder>();

        public ProcHomeForm(string filter)
        {
            Ui.Setup(this, true);
            Text = L.T("pcd_title");
            var split = Ui.Table(2, 3);
            Ui.Cols(split, -100, 240); Ui.Rows(split, 84, -100, 44);
            split.Padding = new Padding(8);

            var nums = Ui.Table(4, 1);
            Ui.Cols(nums, -25, -25, -25, -25);
            int i = 0;
            foreach (var f in new[] { FOpen, FWaiting, FOrders, FCheck })
            {
                // Each delegate gets its own filter value to pass to ShowList.
                string key = f;
                // The caption stays empty until Reload calls Tile.
                var t = Ui.Btn("", 12, Ui.LightGray, Ui.Text, delegate { ShowList(key); }); t.Dock = DockStyle.Fill;
                t.Margin = new Padding(0, 0, 8, 8);
                _tiles[f] = t;
                nums.Controls.Add(t, i++, 0);
            }
            split.Controls.Add(nums, 0, 0); split.SetColumnSpan(nums, 2);

            _lv = ProcUi.List(12, 34);
            _lv.DoubleClick += delegate { OpenSelected(); };
            split.Controls.Add(_lv, 0, 1);

            // Buttons are added according to the user's rights, so the number of buttons, and with
            // it the number of rows below, varies.
            var actions = new List<Button>();
            if (ProcDesk.CanRequest || ProcDesk.IsManager)
                actions.Add(Side(L.T("pcd_new_request"), Ui.Green, delegate { NewRequest(); }));
            if (ProcDesk.CanMatch)
                actions.Add(Side(L.T("pcd_new_invoice"), Ui.Orange, delegate { NewInvoice(); }));
            actions.Add(Side(L.T("pcd_open"), Ui.Blue, delegate { OpenSelected(); }));
            actions.Add(Side(L.T("pcd_f_all_req"), Ui.Dark, delegate { ShowList(FAllReq); }));
            if (ProcDesk.SeesAll) actions.Add(Side(L.T("pcd_f_all_inv"), Ui.Dark, delegate { ShowList(FAllInv); }));
            // Reload runs after the purchase orders dialog because it can change the orders behind
            // the tiles; the ageing view below does not reload.
            if (Perms.Can("inventory")) actions.Add(Side(L.T("purchase_orders"), Ui.Orange, delegate { using (var f = new PurchaseOrdersForm()) f.ShowDialog(this); Reload(); }));
            if (ProcDesk.SeesAll) actions.Add(Side(L.T("pcd_ageing"), Ui.Blue, delegate { using (var f = new ProcAgeingForm()) f.ShowDialog(this); }));
            actions.Add(Side(L.T("pcd_print"), Ui.Blue, delegate { PrintSelected(); }));
            if (ProcDesk.IsManager) actions.Add(Side(L.T("pcd_settings"), Ui.Gray, delegate { ProcSettingsForm.Open(this); Reload(); }));
            actions.Add(Side(L.T("close"), Ui.Red, delegate { Close(); }));

            var col = Ui.Table(1, actions.Count);
            // Each row gets an equal share, -100 divided by the button count; with 8 buttons every
            // row gets -12.5.
            var rs = new float[actions.Count]; for (int r = 0; r < rs.Length; r++) rs[r] = (float)-100 / rs.Length;
            Ui.Rows(col, rs);
            col.Margin = new Padding(8, 0, 0, 0);
            for (int r = 0; r < actions.Count; r++) col.Controls.Add(actions[r], 0, r);
            split.Controls.Add(col, 1, 1);

            _hint = Ui.Lbl("", 10, false, ContentAlignment.MiddleLeft); _hint.ForeColor = Ui.Gray; _hint.AutoEllipsis = true;
            split.Controls.Add(_hint, 0, 2); split.SetColumnSpan(_hint, 2);
            Controls.Add(split);
            // With no filter given, users who see everything start on their waiting items and the
            // others start on all requests.
            _filter = filter ?? (ProcDesk.SeesAll ? FWaiting : FAllReq);
            // Runs last because ShowList needs _lv, _hint and the tiles to exist.
            Reload();
        }

        private static Button Side(string text, Color c, EventHandler click)
        { var b = Ui.Btn(text, 12, c, Color.White, click); b.Dock = DockStyle.Fill; return b; }

        /// <summary>
        /// Loads the data, updates the four counts and redraws the list for the current filter.
        /// </summary>
        private void Reload()
        {
            try
            {
                // If a load throws, the lists already assigned keep their new data and the rest
                // keep their old data; the error is logged and the window still redraws.
                _reqs = ProcDesk.Visible();
                // Invoices are loaded only for users who see all records; for everyone else the
                // list stays empty.
                _invs = ProcDesk.SeesAll ? ProcDesk.Invoices() : new List<DeskInv>();
                _orders = Store.LoadPurchaseOrders();
            }
            catch (Exception ex) { Store.Log(ex); }
            var c = ProcDesk.Count(_reqs, _invs, _orders);
            Tile(FOpen, c.Open); Tile(FWaiting, c.Waiting); Tile(FOrders, c.NotReceived); Tile(FCheck, c.ToCheck);
            ShowList(_filter);
        }

        /// <summary>
        /// Writes the count and the label on two lines, e.g. 3 with the "pcd_f_open" text.
        /// </summary>
        private void Tile(string f, int n) { _tiles[f].Text = n.ToString(Fmt.Inv) + "\n" + L.T("pcd_f_" + f); }

        /// <summary>
        /// The all-requests and all-invoices filters have no tile, so for those all four tiles turn
        /// gray.
        /// </summary>
        public void ShowList(string filter)
        {
            _filter = filter;
            foreach (var kv in _tiles)
            {
                bool on = kv.Key == filter;
                kv.Value.BackColor = on ? Ui.Blue : Ui.LightGray;
                kv.Value.ForeColor = on ? (Ui.Fresh ? Ui.On(Ui.Blue) : Color.White) : Ui.Text;
            }
            // Columns are cleared as well as items because each kind of list has its own column
            // layout.
            _lv.BeginUpdate(); _lv.Items.Clear(); _lv.Columns.Clear();
            // The settings are used only by the request branch below.
            var set = ProcDesk.Settings();
            if (filter == FOrders)
            {
                FillOrders();
            }
            else if (filter == FCheck || filter == FAllInv)
            {
                FillInvoices(filter == FCheck);
            }
            else
            {
                _lv.Columns.Add(L.T("pcd_col_no"), 70);
                _lv.Columns.Add(L.T("rv_date"), 110, HorizontalAlignment.Center);
                _lv.Columns.Add(L.T("pcd_col_by"), 120);
                _lv.Columns.Add(L.T("status"), 230);
                _lv.Columns.Add(L.T("total"), 100, HorizontalAlignment.Center);
                _lv.Columns.Add(L.T("pcd_needed_by"), 110, HorizontalAlignment.Center);
                _lv.Columns.Add(L.T("note"), 160);
                foreach (var r in _reqs)
                {
                    // Marks requests that are waiting on this user; it drives both the waiting
                    // filter and the bold font.
                    bool mine = DeskReqFlow.WaitingFor(r, set, ProcDesk.UserId, ProcDesk.IsManager, ProcDesk.IsManager, ProcDesk.CanApprove);
                    // The open filter counts pending, returned and approved requests; the all
                    // filter shows every loaded request.
                    bool show = filter == FAllReq
                              || (filter == FWaiting && mine)
                              || (filter == FOpen && (r.State == "pending" || r.State == "returned" || r.State == "approved"));
                    if (!show) continue;
                    var it = new ListViewItem(r.Number);
                    // Keeps the first ten characters of At when it is that long; shorter values
                    // are shown whole.
                    it.SubItems.Add(r.At.Length >= 10 ? r.At.Substring(0, 10) : r.At);
                    it.SubItems.Add(r.ByName);
                    var po = new List<string>();
                    foreach (var o in r.Orders) po.Add(o.Number);
                    // Pending requests add their step, e.g. NextStep 2 of Steps 3 shows "2/3", and
                    // any linked order numbers follow, separated by commas.
                    it.SubItems.Add(ProcDesk.StateText(r.State)
                        + (r.State == "pending" ? "  " + r.NextStep.ToString(Fmt.Inv) + "/" + r.Steps.ToString(Fmt.Inv) : "")
                        + (po.Count > 0 ? "  " + string.Join(", ", po.ToArray()) : ""));
                    it.SubItems.Add(ProcDesk.Amount(r.Total));
                    it.SubItems.Add(r.NeededBy.Length > 0 ? r.NeededBy : "-");
                    it.SubItems.Add(r.Note);
                    if (mine) it.Font = Ui.F(12, true);
                    if (r.State == "returned") it.ForeColor = Ui.OrangeText;
                    else if (r.State == "rejected" || r.State == "cancelled") it.ForeColor = Ui.Gray;
                    else if (r.State == "approved" || r.State == "ordered") it.ForeColor = Ui.GreenText;
                    // The Tag carries the request so that open and print can tell the row type.
                    it.Tag = r;
                    _lv.Items.Add(it);
                }
            }
            _lv.EndUpdate();
            // The placeholder row is added after EndUpdate and has no Tag, so open and print
            // ignore it.
            if (_lv.Items.Count == 0) _lv.Items.Add(new ListViewItem(L.T("pcd_empty")));
            ProcUi.FitNow(_lv);
            _hint.Text = L.T("pcd_hint_" + filter);
        }

        private void FillOrders()
        {
            // Maps an order Id to the request it came from.
            var fromReq = ProcDesk.RequestOfOrders();
            // The late threshold is at least one day, so a setting of zero or below acts as 1.
            int late = Math.Max(1, ProcDesk.Settings().LateDays);
            _lv.Columns.Add(L.T("po_no"), 80, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("rv_date"), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("supplier"), 200);
            _lv.Columns.Add(L.T("status"), 130, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("po_expected"), 170, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("po_outstanding"), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("pcd_col_request"), 80, HorizontalAlignment.Center);
            foreach (var o in _orders)
            {
                // Only orders that are still open are listed.
                if (!o.IsOpen) continue;
                var it = new ListViewItem(o.Number);
                it.SubItems.Add(Fmt.Date(o.Time));
                it.SubItems.Add(o.SupplierName);
                it.SubItems.Add(PurchaseOrdersForm.StatusText(o.Status));
                int late2 = Scorecards.DaysLate(o.Expected, Host.Clock.Today);
                // With a threshold of 3 and DaysLate returning 5, the date gets a days-late note;
                // orders with no expected date show "-" and are never marked late.
                it.SubItems.Add(o.Expected > DateTime.MinValue ? Fmt.Date(o.Expected) + (late2 >= late ? "  " + L.T("pcd_days_late", late2) : "") : "-");
                it.SubItems.Add(Fmt.Money(o.OutstandingTotal));
                // Orders with no linked request leave r null and get a blank cell.
                DeskReq r; fromReq.TryGetValue(o.Id, out r);
                it.SubItems.Add(r != null ? r.Number : "");
                if (o.Expected > DateTime.MinValue && late2 >= late) it.ForeColor = Ui.Red;
                else if (o.Status == "PARTIAL") it.ForeColor = Ui.OrangeText;
                it.Tag = o;
                _lv.Items.Add(it);
            }
        }

        /// <summary>
        /// Invoice list: toCheck narrows it to the work queue in No order; otherwise every loaded
        /// invoice appears in load order.
        /// </summary>
        private void FillInvoices(bool toCheck)
        {
            _lv.Columns.Add(L.T("pcd_col_no"), 60, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("pcd_inv_number"), 110);
            _lv.Columns.Add(L.T("rv_date"), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("supplier"), 180);
            _lv.Columns.Add(L.T("po_no"), 70, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("status"), 140, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("total"), 100, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("pcd_col_issues"), 240);
            // Works on a copy so that filtering and sorting leave _invs untouched for the counts.
            var rows = new List<DeskInv>(_invs);
            if (toCheck)
            {
                // The check list keeps queue states plus matched and accepted invoices.
                rows = rows.FindAll(delegate (DeskInv i) { return InvStates.InQueue(i.State) || i.State == "matched" || i.State == "accepted"; });
                rows.Sort(delegate (DeskInv a, DeskInv b) { return a.No.CompareTo(b.No); });
            }
            foreach (var i in rows)
            {
                var it = new ListViewItem(i.Ref);
                it.SubItems.Add(i.Number);
                it.SubItems.Add(i.Date);
                it.SubItems.Add(i.SupplierName);
                it.SubItems.Add(i.PoNumber);
                it.SubItems.Add(ProcDesk.InvStateText(i.State));
                it.SubItems.Add(ProcDesk.Amount(i.Gross));
                // Joins the issue kinds with commas and turns them into text for the current
                // locale.
                it.SubItems.Add(ProcText.Kinds(string.Join(",", i.Kinds.ToArray()), L.Locale));
                if (i.State == "exception" || i.State == "disputed") it.ForeColor = Ui.Red;
                else if (i.State == "posted") it.ForeColor = Ui.GreenText;
                else if (i.State == "returned") it.ForeColor = Ui.Gray;
                it.Tag = i;
                _lv.Items.Add(it);
            }
        }

        /// <summary>
        /// The Tag of the first selected row, or null when nothing is selected or the row is the
        /// placeholder.
        /// </summary>
        private object Selected { get { return _lv.SelectedItems.Count > 0 ? _lv.SelectedItems[0].Tag : null; } }

        /// <summary>
        /// Opens the form that fits the row type; purchase orders also need the inventory right.
        /// </summary>
        private void OpenSelected()
        {
            var t = Selected;
            if (t is DeskReq)
            {
                using (var f = new ProcRequestForm((DeskReq)t)) f.ShowDialog(this);
            }
            else if (t is DeskInv)
            {
                using (var f = new ProcMatchForm((DeskInv)t)) f.ShowDialog(this);
            }
            else if (t is PurchaseOrder)
            {
                var order = (PurchaseOrder)t;
                if (!Ui.Require(this, "inventory")) return;
                using (var f = new PoReceiveForm(order)) f.ShowDialog(this);
            }
            else return;
            Reload();
        }

        private void NewRequest()
        {
            // Without the request right the method stops before any dialog opens.
            if (!Ui.Require(this, "proc_request")) return;
            using (var f = new ProcRequestEditForm(null))
                if (f.ShowDialog(this) == DialogResult.OK && f.Sent != null) BigMsg.Info(this, ProcRequestEditForm.SentText(f.Sent));
            Reload();
        }

        private void NewInvoice()
        {
            // Cancelling the order pick returns without reloading.
            var order = ProcOrderPickForm.Pick(this);
            if (order == null) return;
            DeskInv saved = null;
            using (var f = new ProcInvoiceForm(order))
                if (f.ShowDialog(this) == DialogResult.OK) saved = f.Saved;
            // A saved invoice goes straight into matching.
            if (saved != null) using (var f = new ProcMatchForm(saved)) f.ShowDialog(this);
            Reload();
        }

        /// <summary>
        /// Prints the selected request, invoice or order; with nothing selected it does nothing.
        /// </summary>
        private void PrintSelected()
        {
            var t = Selected;
            try
            {
                if (t is DeskReq) Receipt.PrintDoc(((DeskReq)t).Number, ProcPrint.RequestDoc((DeskReq)t));
                else if (t is DeskInv) Receipt.PrintDoc(((DeskInv)t).Ref, ProcPrint.MatchDoc((DeskInv)t));
                else if (t is PurchaseOrder) PurchaseOrdersForm.PrintOrder((PurchaseOrder)t);
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the window from any control.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
