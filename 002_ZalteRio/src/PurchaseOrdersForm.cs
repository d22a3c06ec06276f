/*
 * Lists purchase orders and acts on them. Reload fills _all, either from the server (when the
 * store is in cloud mode with an API) or from the local store. Fill renders _all into the list
 * view through the open/closed/all filter and writes the header totals. The side buttons act on
 * the selected row's order. In cloud mode, creating, receiving, closing and cancelling go through
 * OnTheWeb, which opens the web page instead. Locally the same actions use the edit or receive
 * dialogs, or PurchaseOrders.Close/Cancel followed by Store.SavePurchaseOrder. Every action that
 * changes data ends in Reload. OrderDoc and PrintOutstanding build Receipt documents for printing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Register of purchase orders: draft / partial / received / cancelled, with outstanding
    /// quantities. In cloud mode the list comes from the server and changes are made on the web.
    /// </summary>
    public class PurchaseOrdersForm : Form
    {
        /// <summary>
        /// Each row's Tag holds the PurchaseOrder it shows, and Selected reads the order back from
        /// there.
        /// </summary>
        private readonly ListView _lv;
        private readonly Label _head;
        /// <summary>
        /// Fill compares this against the exact strings "open", "closed" and "all". The filter
        /// buttons set it from that same list.
        /// </summary>
        private string _filter = "open";
        /// <summary>
        /// The unfiltered result of the last Reload. Only display rows are filtered; the header
        /// totals and the outstanding report use every order in it.
        /// </summary>
        private List<PurchaseOrder> _all = new List<PurchaseOrder>();

        public PurchaseOrdersForm()
        {
            Ui.Setup(this, true);
            Text = L.T("purchase_orders");

            TableLayoutPanel root = Ui.Table(2, 3);
            Ui.Cols(root, -100, 240);
            Ui.Rows(root, 56, -100, 70);
            root.Padding = new Padding(8);

            FlowLayoutPanel filters = new FlowLayoutPanel();
            filters.Dock = DockStyle.Fill;
            filters.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            foreach (string f in new string[] { "open", "closed", "all" })
            {
                // Each delegate captures its own copy of the key, so each button sets its own
                // filter.
                string key = f;
                Button b = Ui.Btn(L.T("po_filter_" + f), 11, Ui.LightGray, Ui.Text, delegate { _filter = key; Fill(); });
                b.Size = new Size(150, 44);
                b.Tag = key;
                filters.Controls.Add(b);
            }
            root.Controls.Add(filters, 0, 0);

            _head = Ui.Lbl("", 11, true, ContentAlignment.MiddleLeft);
            _head.ForeColor = Ui.Gray;
            _head.AutoEllipsis = true;
            root.Controls.Add(_head, 1, 0);

            _lv = Ui.BigList(12, 34);
            _lv.Columns.Add(L.T("po_no"), 90, HorizontalAlignment.Left);
            _lv.Columns.Add(L.T("rv_date"), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("supplier"), 220, HorizontalAlignment.Left);
            _lv.Columns.Add(L.T("status"), 120, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("po_lines"), 70, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("total"), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("po_received_col"), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("po_outstanding"), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("po_expected"), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("note"), 200, HorizontalAlignment.Left);
            // The request column is added only when ProcDesk.On is set. Fill adds the matching
            // sub-item under the same condition, so columns and cells stay aligned.
            if (ProcDesk.On) _lv.Columns.Add(L.T("pcd_col_request"), 100, HorizontalAlignment.Left);
            // Double-clicking a row does the same as the receive button.
            _lv.DoubleClick += delegate { ReceiveSelected(); };
            root.Controls.Add(_lv, 0, 1);

            bool cloud = Cloud;
            // Cloud mode adds the send button, giving ten rows instead of nine. The stretchy row
            // (-100) then sits at index 8 and close at 9; locally the stretchy row is 7 and close
            // is 8.
            TableLayoutPanel side = Ui.Table(1, cloud ? 10 : 9);
            if (cloud) Ui.Rows(side, 66, 66, 66, 66, 66, 66, 66, 66, -100, 66);
            else Ui.Rows(side, 66, 66, 66, 66, 66, 66, 66, -100, 66);
            side.Margin = new Padding(8, 0, 0, 0);
            side.Controls.Add(Side(L.T("po_new"), Ui.Green, delegate { NewOrder(null); }), 0, 0);
            side.Controls.Add(Side(L.T("po_import_csv"), Ui.Dark, delegate { ImportCsv(); }), 0, 1);
            side.Controls.Add(Side(L.T("po_receive"), Ui.Orange, delegate { ReceiveSelected(); }), 0, 2);
            side.Controls.Add(Side(L.T("po_print"), Ui.Blue, delegate { PrintSelected(); }), 0, 3);
            side.Controls.Add(Side(L.T("po_close"), Ui.Gray, delegate { CloseSelected(); }), 0, 4);
            side.Controls.Add(Side(L.T("po_cancel"), Ui.Red, delegate { CancelSelected(); }), 0, 5);
            side.Controls.Add(Side(L.T("po_print_outstanding"), Ui.Blue, delegate { PrintOutstanding(); }), 0, 6);
            if (cloud) side.Controls.Add(Side(L.T("pol_d_send"), Ui.Green, delegate { SendSelected(); }), 0, 7);
            side.Controls.Add(Side(L.T("close"), Ui.Red, delegate { Close(); }), 0, cloud ? 9 : 8);
            root.Controls.Add(side, 1, 1);

            Label note = Ui.Lbl(L.T(cloud ? "pol_d_online" : "po_note"), 10, false, ContentAlignment.MiddleLeft);
            note.ForeColor = Ui.Gray;
            note.AutoEllipsis = true;
            root.Controls.Add(note, 0, 2);
            root.SetColumnSpan(note, 2);

            Controls.Add(root);
            // Loading runs last, after the list view and header label exist, because Fill writes
            // to both.
            Reload();
        }

        /// <summary>
        /// Makes a white-text button that fills its whole table cell.
        /// </summary>
        private static Button Side(string text, Color c, EventHandler click)
        {
            Button b = Ui.Btn(text, 12, c, Color.White, click);
            b.Dock = DockStyle.Fill;
            return b;
        }

        /// <summary>Cloud mode with a connected API: orders are read from the server and
        /// creating or changing them opens the web.</summary>
        private static bool Cloud { get { return Store.CloudMode && CloudLink.Api != null; } }

        private void Reload()
        {
            // Cloud is checked on every reload, so the data source follows the current mode and
            // API state.
            _all = Cloud ? CloudOrders() : Store.LoadPurchaseOrders();
            Fill();
        }

        /// <summary>All orders from the server. A failed read is logged and gives an empty list.</summary>
        private static List<PurchaseOrder> CloudOrders()
        {
            List<PurchaseOrder> list = new List<PurchaseOrder>();
            try
            {
                // All statuses are requested, so the open/closed filtering happens locally in
                // Fill. Each element of the "items" array is turned into an order by
                // PoLinkRules.OrderFromJson.
                foreach (object o in (List<object>)JsonText.Arr(CloudLink.Api.Get("/v1/purchase-orders?status=all"), "items"))
                    list.Add(PoLinkRules.OrderFromJson(o));
            }
            catch (CloudException ex) { Store.Log("purchase orders online: " + ex.Code); }
            catch (Exception ex) { Store.Log(ex); }
            return list;
        }

        /// <summary>Sends the selected order's link to the supplier by WhatsApp. A supplier with no
        /// contact still gets the link, copied to the clipboard and shown.</summary>
        private void SendSelected()
        {
            PurchaseOrder po = Selected;
            // Only an open, selected order can be sent. Anything else shows the pick message.
            if (po == null || !po.IsOpen)
            {
                BigMsg.Info(this, L.T("pol_d_pick"));
                return;
            }
            // When offline, the request is refused before any call to the server.
            if (!CloudLink.Online)
            {
                BigMsg.Info(this, CT.T("offline_refused_web"));
                return;
            }
            try
            {
                object result;
                try
                {
                    // The first attempt asks the server to send the order by WhatsApp. Its reply
                    // must carry a "wa" value, which is opened below.
                    result = CloudLink.Api.Post(PoLinkRules.SendPath(po.No),
                        JsonText.Obj().Set("channel", "whatsapp"));
                }
                catch (CloudException ex) when (ex.Code == "po_link_no_contact")
                {
                    // When the server answers with the code po_link_no_contact, a second post asks
                    // for a plain link. The returned "url" is copied and shown instead. Errors
                    // from this second post reach the outer catch handlers.
                    string url = JsonText.Str(CloudLink.Api.Post(PoLinkRules.SendPath(po.No),
                        JsonText.Obj().Set("channel", "link")), "url");
                    // A clipboard failure is ignored, and the URL is still shown in the message.
                    try { Clipboard.SetText(url); } catch { }
                    BigMsg.Info(this, L.T("pol_d_no_wa", url));
                    return;
                }
                Process.Start(JsonText.Str(result, "wa"));
            }
            catch (CloudException ex) { BigMsg.Error(this, CloudLink.Explain(ex), ex); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
        }

        /// <summary>
        /// Returns true after opening the web page in cloud mode, and callers then stop. The path
        /// is "purchase-orders" for the whole list, or "purchase-orders/42" for order No 42,
        /// formatted with the invariant culture.
        /// </summary>
        private bool OnTheWeb(PurchaseOrder po)
        {
            if (!Cloud) return false;
            CloudLink.OpenWeb(this, "purchase-orders" + (po == null ? "" : "/" + po.No.ToString(Fmt.Inv)));
            return true;
        }

        private void Fill()
        {
            _lv.BeginUpdate();
            _lv.Items.Clear();
            int open = 0;
            decimal owed = 0m;
            // Maps an order Id to its desk request. It is null when ProcDesk is off, which also
            // skips the extra cell.
            Dictionary<string, DeskReq> userd = ProcDesk.On ? ProcDesk.RequestOfOrders() : null;
            foreach (PurchaseOrder po in _all)
            {
                // Open orders are counted and summed before the filter, so the header shows all
                // open orders even when only closed ones are listed.
                if (po.IsOpen) { open++; owed += po.OutstandingTotal; }
                bool show = _filter == "all" || (_filter == "open" && po.IsOpen) || (_filter == "closed" && !po.IsOpen);
                if (!show) continue;
                ListViewItem it = new ListViewItem(po.Number);
                it.SubItems.Add(Fmt.Date(po.Time));
                it.SubItems.Add(po.SupplierName);
                it.SubItems.Add(StatusText(po.Status));
                it.SubItems.Add(po.Lines.Count.ToString(Fmt.Inv));
                it.SubItems.Add(Fmt.Money(po.Total));
                it.SubItems.Add(Fmt.Money(po.ReceivedTotal));
                it.SubItems.Add(po.IsOpen ? Fmt.Money(po.OutstandingTotal) : "-");
                // DateTime.MinValue means no expected date, and it shows as "-".
                it.SubItems.Add(po.Expected > DateTime.MinValue ? Fmt.Date(po.Expected) : "-");
                it.SubItems.Add(po.Note);
                if (userd != null) { DeskReq rq; it.SubItems.Add(userd.TryGetValue(po.Id, out rq) ? rq.Number : ""); }
                // Only PARTIAL, CANCELLED and CLOSED get a colour. Every other status keeps the
                // default text colour.
                if (po.Status == "PARTIAL") it.ForeColor = Ui.OrangeText;
                else if (po.Status == "CANCELLED") it.ForeColor = Ui.Gray;
                else if (po.Status == "CLOSED") it.ForeColor = Ui.GreenText;
                it.Tag = po;
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
            _head.Text = L.T("po_head", open, Fmt.MoneyCur(owed));
        }

        public static string StatusText(string status)
        {
            // Builds a translation key from the lower-cased status. For example, "PARTIAL" becomes
            // "po_status_partial".
            return L.T("po_status_" + status.ToLowerInvariant());
        }

        private PurchaseOrder Selected
        {
            // Reads the first selected row, or null when nothing is selected. Every action checks
            // for null before using it.
            get { return _lv.SelectedItems.Count == 0 ? null : _lv.SelectedItems[0].Tag as PurchaseOrder; }
        }

        /// <summary>
        /// The lines argument is null for a blank order, or holds lines imported from CSV. Reload
        /// runs whether the dialog was saved or cancelled; printing is offered only when the dialog
        /// returns OK with a saved order.
        /// </summary>
        private void NewOrder(List<PoLine> lines)
        {
            if (OnTheWeb(null)) return;
            using (PurchaseOrderEditForm f = new PurchaseOrderEditForm(lines))
                if (f.ShowDialog(this) == DialogResult.OK && f.Saved != null
                    && BigMsg.Confirm(this, L.T("po_print_now", f.Saved.Number)))
                    PrintOrder(f.Saved);
            Reload();
        }

        private void ImportCsv()
        {
            if (OnTheWeb(null)) return;
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Filter = "CSV / TSV (*.csv;*.tsv;*.txt)|*.csv;*.tsv;*.txt|*.*|*.*";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string text;
                // The file is read as UTF-8. A read failure is logged and shown, and the import
                // stops.
                try { text = File.ReadAllText(d.FileName, Encoding.UTF8); }
                catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
                List<string> unknown;
                // FromCsv returns the lines it matched to products and puts the unmatched entries
                // in unknown.
                List<PoLine> lines = PurchaseOrders.FromCsv(text, Store.Products, out unknown);
                if (lines.Count == 0) { BigMsg.Info(this, L.T("po_csv_nothing")); return; }
                // Unmatched entries need confirmation, and at most the first six are listed. For
                // example, with 10 unknown entries the message gives the count of 10 but shows 6
                // of them. Declining cancels the import.
                if (unknown.Count > 0
                    && !BigMsg.Confirm(this, L.T("po_csv_unknown", lines.Count, unknown.Count) + "\n\n"
                        + string.Join("\n", unknown.GetRange(0, Math.Min(6, unknown.Count)).ToArray())))
                    return;
                // Imported lines open in the edit form like a new order. They are not saved until
                // the user saves there.
                NewOrder(lines);
            }
        }

        private void ReceiveSelected()
        {
            PurchaseOrder po = Selected;
            if (po == null) return;
            // The web check comes before the open check, so in cloud mode even a closed order
            // opens its web page.
            if (OnTheWeb(po)) return;
            if (!po.IsOpen) { BigMsg.Info(this, L.T("po_err_po_closed")); return; }
            // Reload runs after the receive dialog however it closes, to pick up anything it
            // stored.
            using (PoReceiveForm f = new PoReceiveForm(po)) f.ShowDialog(this);
            Reload();
        }

        private void CloseSelected()
        {
            PurchaseOrder po = Selected;
            // Unlike receiving, a closed or missing selection here is ignored without a message.
            if (po == null || !po.IsOpen) return;
            if (OnTheWeb(po)) return;
            if (!BigMsg.Confirm(this, L.T("po_close_confirm", po.Number, Fmt.Qty(po.OutstandingQty)))) return;
            // The order is changed in memory and then saved. If saving fails, the error is shown
            // and Reload still runs, so locally the list shows what the store holds.
            PurchaseOrders.Close(po, Host.Clock.Now, Session.Name);
            try { Store.SavePurchaseOrder(po); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            Reload();
        }

        private void CancelSelected()
        {
            PurchaseOrder po = Selected;
            if (po == null || !po.IsOpen) return;
            if (OnTheWeb(po)) return;
            // An order with any received value, or with status PARTIAL, cannot be cancelled.
            // Closing is the route for those.
            if (po.ReceivedTotal > 0m || po.Status == "PARTIAL")
            { BigMsg.Info(this, L.T("po_cancel_received")); return; }
            if (!BigMsg.Confirm(this, L.T("po_cancel_confirm", po.Number))) return;
            PurchaseOrders.Cancel(po, Host.Clock.Now, Session.Name);
            try { Store.SavePurchaseOrder(po); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            Reload();
        }

        private void PrintSelected()
        {
            PurchaseOrder po = Selected;
            if (po != null) PrintOrder(po);
        }

        /// <summary>
        /// The method is static so it can be called without this form, which is also why the error
        /// message has no owner window.
        /// </summary>
        public static void PrintOrder(PurchaseOrder po)
        {
            try { Receipt.PrintDoc(po.Number, OrderDoc(po)); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(null, L.T("print_error", ex.Message), ex); }
        }

        public static Receipt.DocModel OrderDoc(PurchaseOrder po)
        {
            Receipt.DocModel m = new Receipt.DocModel();
            m.Title = L.T("po_doc_title", po.Number);
            // The subtitle is supplier · order date · expected date (only when one is set) ·
            // status text.
            m.Subtitle = po.SupplierName + "  ·  " + Fmt.Ltr(Fmt.DateShown(po.Time))
                + (po.Expected > DateTime.MinValue ? "  ·  " + L.T("po_expected") + " " + Fmt.Ltr(Fmt.DateShown(po.Expected)) : "")
                + "  ·  " + StatusText(po.Status);
            m.HeaderLeft = L.T("name");
            m.HeaderRight = L.T("rv_qty") + " × " + L.T("cost");
            foreach (PoLine l in po.Lines)
            {
                Receipt.DocRow r = new Receipt.DocRow();
                // The barcode is appended only when it is not empty.
                r.Left = l.ProductName + (l.Barcode.Length > 0 ? "  " + l.Barcode : "");
                // A line bought in packs shows, for example, "3 × 12 = " followed by the line's
                // stored Qty. Without packs, only the quantity is shown.
                string qty = l.Packs > 0
                    ? l.Packs.ToString(Fmt.Inv) + " × " + l.UnitsPerPack.ToString(Fmt.Inv) + " = " + Fmt.Qty(l.Qty)
                    : Fmt.Qty(l.Qty);
                r.Right = qty + " × " + Fmt.Money(l.UnitCost) + " = " + Fmt.Money(l.Total);
                m.Rows.Add(r);
                // A line that is partly received gets an extra indented row with its received and
                // outstanding quantities. Lines that are fully received or not yet received get
                // none.
                if (l.Received > 0m && l.Outstanding > 0m)
                {
                    Receipt.DocRow p = new Receipt.DocRow();
                    p.Left = "   " + L.T("po_received_col") + " " + Fmt.Qty(l.Received);
                    p.Right = L.T("po_outstanding") + " " + Fmt.Qty(l.Outstanding);
                    m.Rows.Add(p);
                }
            }
            // A note row is added only when the order has a note.
            if (po.Note.Length > 0)
            {
                Receipt.DocRow r = new Receipt.DocRow();
                r.Left = L.T("note") + ": " + po.Note;
                m.Rows.Add(r);
            }
            m.TotalLabel = L.T("total");
            m.TotalValue = Fmt.MoneyCur(po.Total);
            m.Signature = true;
            return m;
        }

        /// <summary>Everything still owed, grouped by order, for the supplier chasing report.</summary>
        private void PrintOutstanding()
        {
            Receipt.DocModel m = new Receipt.DocModel();
            m.Title = L.T("po_report_outstanding");
            m.Subtitle = Fmt.DateTime(Host.Clock.Now);
            m.HeaderLeft = L.T("po_no") + " / " + L.T("name");
            m.HeaderRight = L.T("po_outstanding");
            decimal owed = 0m;
            string last = null;
            // Outstanding yields order/line pairs. A bold order heading is written whenever the
            // heading text differs from the previous one, so consecutive lines of one order share
            // a heading.
            foreach (KeyValuePair<PurchaseOrder, PoLine> r in PurchaseOrders.Outstanding((IEnumerable<PurchaseOrder>)_all))
            {
                string head = r.Key.Number + "  " + r.Key.SupplierName + "  " + Fmt.Date(r.Key.Time);
                if (head != last)
                {
                    m.Rows.Add(new Receipt.DocRow { Left = head, Bold = true });
                    last = head;
                }
                m.Rows.Add(new Receipt.DocRow
                {
                    Left = "   " + r.Value.ProductName,
                    Right = Fmt.Qty(r.Value.Outstanding) + " × " + Fmt.Money(r.Value.UnitCost)
                });
                // The total adds outstanding quantity times unit cost for each line. For example,
                // 4 outstanding at 2.50 adds 10.00.
                owed += r.Value.Outstanding * r.Value.UnitCost;
            }
            // When nothing is outstanding, a placeholder row is printed and the total is zero.
            if (m.Rows.Count == 0) m.Rows.Add(new Receipt.DocRow { Left = L.T("po_none_outstanding") });
            m.TotalLabel = L.T("po_outstanding");
            m.TotalValue = Fmt.MoneyCur(owed);
            try { Receipt.PrintDoc("PO outstanding", m); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the form before the base key handling sees it.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
