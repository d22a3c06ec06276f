/*
 * Two WinForms dialogs for supplier invoices raised against a purchase order. ProcInvoiceForm
 * drafts an invoice from the order's received but unbilled quantities and lets the user change
 * lines, VAT mode, rate and typed total. After every change it builds a fresh draft and runs
 * DeskInvFlow.Match on it to preview exceptions, then records the invoice through ProcDesk.Record.
 * ProcMatchForm shows a stored invoice's match lines, history and totals, and offers buttons
 * chosen by its state and the user's rights; each ProcDesk action there ends by reloading the
 * invoice by Id. Both forms hold quantities and money as longs, and both use TotalsText for the
 * amounts line.
 */
using System;

using System.Collections.Generic;

using System.Drawing;


using System.Windows.Forms;



namespace ZalteRio

{
    /// <summary>
    /// Entry dialog for one new invoice on the given order; the caller reads Saved once
    /// DialogResult is OK.
    /// </summary>
    public class ProcInvoiceForm : Form

    {

        /// <summary>
        /// Set only after a successful record: the stored invoice reloaded by Id, or the draft
        /// itself if that lookup returns null.
        /// </summary>
        public DeskInv Saved;



        private readonly PurchaseOrder _po;

        /// <summary>
        /// Per product id, a long array whose first element is the received-but-unbilled quantity
        /// shown in the received column. When it is null, lines default to ordered quantities and
        /// Save asks for confirmation.
        /// </summary>
        private Dictionary<string, long[]> _unbilled;

        /// <summary>
        /// Working lines that EditSelected changes in place; Draft copies them, so matching a
        /// preview never alters them.
        /// </summary>
        private readonly List<InvLine> _lines = new List<InvLine>();



        private readonly TextBox _number;

        private readonly TextBox _date;

        private readonly ComboBox _vat;

        private readonly TextBox _rate;

        private readonly TextBox _typed;

        private readonly ListView _lv;

        private readonly Label _result;



        public ProcInvoiceForm(PurchaseOrder po)

        {

            _po = po;

            _unbilled = ProcDesk.Unbilled(po, "");

            Ui.Setup(this, true);

            Text = L.T("pcd_new_invoice") + " - " + po.Number + " - " + po.SupplierName;



            var root = Ui.Table(2, 4);

            Ui.Cols(root, -100f, 240f);

            Ui.Rows(root, 56f, 96f, -100f, 90f);

            root.Padding = new Padding(8);



            var head = Ui.Lbl(L.T("pcd_inv_head", po.Number, po.SupplierName, Fmt.Date(po.Time)), 14f, true, ContentAlignment.MiddleLeft);

            head.BackColor = Ui.Orange;

            head.ForeColor = Ui.Fresh ? Ui.On(Ui.Orange) : Color.White;

            head.Padding = new Padding(16, 0, 16, 0);

            head.AutoEllipsis = true;

            root.Controls.Add(head, 0, 0);

            root.SetColumnSpan(head, 2);



            // رأس الفاتورة: رقمها التي كتبها المورّد، وتاريخها، وكيف يحتسب الضريبة، وإجمالها إن طبعه.

            var fields = Ui.Table(6, 2);

            Ui.Cols(fields, 0f, -40f, 0f, -24f, 0f, -36f);

            Ui.Rows(fields, -50f, -50f);

            fields.Controls.Add(FieldLabel(L.T("pcd_inv_number")), 0, 0);

            _number = FieldBox();

            fields.Controls.Add(_number, 1, 0);

            fields.Controls.Add(FieldLabel(L.T("pcd_inv_date")), 2, 0);

            _date = FieldBox();

            _date.RightToLeft = RightToLeft.No;

            _date.Text = Fmt.Date(Host.Clock.Today);

            fields.Controls.Add(_date, 3, 0);

            fields.SetColumnSpan(_date, 3);



            fields.Controls.Add(FieldLabel("VAT"), 0, 1);

            _vat = new ComboBox

            {

                DropDownStyle = ComboBoxStyle.DropDownList,

                Font = Ui.F(12f, false),

                Anchor = AnchorStyles.Left | AnchorStyles.Right

            };

            _vat.Items.AddRange(new object[] { L.T("pcd_vat_none"), L.T("pcd_vat_exclusive"), L.T("pcd_vat_inclusive") });

            // The VAT mode starts from store settings. A rate of zero or less selects "none"
            // (index 0); otherwise VatAdded chooses exclusive (1) over inclusive (2). This index
            // order must match the mapping in Draft.
            decimal rate = Store.VatPercent();

            _vat.SelectedIndex = rate <= 0m ? 0 : (Store.VatAdded() ? 1 : 2);

            // Handlers are attached after the starting values are set, so setting SelectedIndex
            // here and _rate.Text below does not run a preview during construction.
            _vat.SelectedIndexChanged += (s, e) => Preview();

            fields.Controls.Add(_vat, 1, 1);



            fields.Controls.Add(FieldLabel("%"), 2, 1);

            _rate = FieldBox();

            _rate.RightToLeft = RightToLeft.No;

            // Invariant culture with "0.##" gives text such as "15" for 15 or "7.5" for 7.5. Draft
            // parses this text back.
            _rate.Text = rate > 0m ? rate.ToString("0.##", Fmt.Inv) : "0";

            _rate.TextChanged += (s, e) => Preview();

            fields.Controls.Add(_rate, 3, 1);



            fields.Controls.Add(FieldLabel(L.T("pcd_inv_total")), 4, 1);

            _typed = FieldBox();

            _typed.RightToLeft = RightToLeft.No;

            // An empty or non-positive typed total becomes 0 in Draft.
            _typed.TextChanged += (s, e) => Preview();

            fields.Controls.Add(_typed, 5, 1);

            root.Controls.Add(fields, 0, 1);

            root.SetColumnSpan(fields, 2);



            // خطوط الفاتورة، والكمّية المسواة لكلٍّ منها كما رأيناها.

            _lv = ProcUi.List(12f, 32);

            _lv.Columns.Add(L.T("name"), 240);

            _lv.Columns.Add(L.T("po_ordered"), 90, HorizontalAlignment.Center);

            _lv.Columns.Add(L.T("pcd_col_received"), 110, HorizontalAlignment.Center);

            _lv.Columns.Add(L.T("pcd_billed_qty"), 100, HorizontalAlignment.Center);

            _lv.Columns.Add(L.T("pcd_po_price"), 110, HorizontalAlignment.Center);

            _lv.Columns.Add(L.T("pcd_inv_price"), 110, HorizontalAlignment.Center);

            _lv.Columns.Add(L.T("total"), 110, HorizontalAlignment.Center);

            // Double-click and the first side button both open the same quantity-then-price
            // editor.
            _lv.DoubleClick += (s, e) => EditSelected();

            root.Controls.Add(_lv, 0, 2);



            var ops = Ui.Table(1, 6);

            Ui.Rows(ops, 62f, 62f, 62f, 62f, -100f, 62f);

            ops.Margin = new Padding(8, 0, 0, 0);

            ops.Controls.Add(Side(L.T("pcd_type_line"), Ui.Blue, (s, e) => EditSelected()), 0, 0);

            ops.Controls.Add(Side(L.T("pcd_add_charge"), Ui.Dark, (s, e) => AddCharge()), 0, 1);

            ops.Controls.Add(Side(L.T("remove"), Ui.Gray, (s, e) => RemoveSelected()), 0, 2);

            ops.Controls.Add(Side(L.T("pcd_match_save"), Ui.Green, (s, e) => Save()), 0, 3);

            ops.Controls.Add(Side(L.T("cancel"), Ui.Red, (s, e) => Close()), 0, 5);

            root.Controls.Add(ops, 1, 2);



            _result = Ui.WrapLbl("", 11f, true, ContentAlignment.TopLeft);

            root.Controls.Add(_result, 0, 3);

            root.SetColumnSpan(_result, 2);

            Controls.Add(root);



            // Lines are built last because Fill writes into _lv and Preview writes into _result,
            // and both are created above.
            FromDeliveries();

        }



        public static Label FieldLabel(string text)

        {

            var l = Ui.Lbl(text, 11f, false, ContentAlignment.MiddleLeft);

            l.AutoSize = true;

            l.Dock = DockStyle.None;

            l.Anchor = AnchorStyles.Left | AnchorStyles.Right;

            l.Margin = new Padding(4, 0, 6, 0);

            return l;

        }



        public static TextBox FieldBox()

        {

            return new TextBox

            {

                Font = Ui.F(13f, false),

                Anchor = AnchorStyles.Left | AnchorStyles.Right,

                Margin = new Padding(2, 2, 10, 2)

            };

        }



        private static Button Side(string text, Color c, EventHandler click)

        {

            var b = Ui.Btn(text, 12f, c, Color.White, click);

            b.Dock = DockStyle.Fill;

            return b;

        }



        // ـــــــــــــــ بناء الخطوط ـــــــــــــــ



        // الافتراضيّ: ما استُلم ولم يُفوتر بعدُ لكلّ بند. وإن لم يُسجَّل أيّ استلام

        // فكمّية الأمر نفسها هي الافتراضيّ، وتكشف المطابقة الفرق.

        private void FromDeliveries()

        {

            _lines.Clear();

            foreach (PoLine l in _po.Lines)

            {

                long[] u = null;

                // When a delivery map exists, order lines with no entry in it are left off the
                // invoice. Only when the map is null does every order line appear, each at its
                // ordered quantity converted to thousandths.
                if (_unbilled != null) _unbilled.TryGetValue(l.ProductId, out u);

                if (u == null && _unbilled != null) continue;

                // Price starts at the order's unit cost in minor units, so an untouched line
                // matches the order price.
                _lines.Add(new InvLine

                {

                    Pid = l.ProductId,

                    Name = l.ProductName,

                    Qty = u != null ? u[0] : Money.ToThousandths(l.Qty),

                    Price = Money.ToMinor(l.UnitCost)

                });

            }

            Fill();

        }



        private void Fill()

        {

            _lv.BeginUpdate();

            _lv.Items.Clear();

            foreach (InvLine x in _lines)

            {

                // Free charges have an empty Pid, so their ordered, received and order-price cells
                // show "-".
                PoLine l = string.IsNullOrEmpty(x.Pid) ? null : _po.Line(x.Pid);

                long[] u = null;

                if (_unbilled != null && !string.IsNullOrEmpty(x.Pid)) _unbilled.TryGetValue(x.Pid, out u);

                var it = new ListViewItem(x.Name);

                it.SubItems.Add(l != null ? Fmt.Qty(l.Qty) : "-");

                it.SubItems.Add(u != null ? ProcDesk.Qty(u[0]) : "-");

                it.SubItems.Add(ProcDesk.Qty(x.Qty));

                it.SubItems.Add(l != null ? Fmt.Money(l.UnitCost) : "-");

                it.SubItems.Add(ProcDesk.Amount(x.Price));

                // The total cell comes from ReqLine.LineTotal on the thousandths quantity and the
                // minor-unit price, the same scales Draft passes to matching.
                it.SubItems.Add(ProcDesk.Amount(ReqLine.LineTotal(x.Qty, x.Price)));

                // The Tag links each row to its InvLine object. Selected and AddCharge find lines
                // by this reference, not by row index.
                it.Tag = x;

                _lv.Items.Add(it);

            }

            _lv.EndUpdate();

            // Every rebuild of the list ends with a fresh match preview.
            Preview();

        }



        private InvLine Selected

        {

            // Only the first selected row counts. The result is null when nothing is selected.
            get { return _lv.SelectedItems.Count > 0 ? _lv.SelectedItems[0].Tag as InvLine : null; }

        }



        private void EditSelected()

        {

            InvLine l = Selected;

            if (l == null) return;

            // The quantity prompt comes first, then the price prompt. Cancelling either one
            // returns and leaves the line unchanged.
            decimal? q = NumPad.Ask(this, L.T("pcd_ask_billed", l.Name), L.T("pcd_billed_qty") + ": " + ProcDesk.Qty(l.Qty), true, null, Money.FromThousandths(l.Qty));

            if (q == null) return;

            decimal? p = NumPad.Ask(this, L.T("pcd_ask_price", l.Name), L.T("pcd_inv_price") + ": " + ProcDesk.Amount(l.Price), true, null, Money.FromMinor(l.Price));

            // Removing a line still needs the price prompt answered, because cancelling it returns
            // before the quantity is checked. A negative quantity removes the line just as zero
            // does, and a negative price is stored as 0.
            if (p == null) return;

            // الكمّية صفر تحذف السطر من الفاتورة.

            if (q.Value <= 0m) _lines.Remove(l);

            else { l.Qty = Money.ToThousandths(q.Value); l.Price = Money.ToMinor(Math.Max(0m, p.Value)); }

            Fill();

        }



        // إضافة سطر: بند من الأمر ليس على الفاتورة بعدُ، أو كلفة باسمٍ يُكتب إن لم يبقَ بند.

        private void AddCharge()

        {

            var names = new List<string>();

            var pids = new List<PoLine>();

            // Candidates are order lines whose product id is not yet on the invoice. Free charges
            // have an empty Pid and so never hide an order line.
            foreach (PoLine l in _po.Lines)

                if (_lines.Find(delegate(InvLine x) { return x.Pid == l.ProductId; }) == null)

                {

                    names.Add(l.ProductName);

                    pids.Add(l);

                }

            // When candidates remain, the user picks one from a list; when none remain, a
            // free-text charge name is asked instead.
            string pick = names.Count > 0 ? ListPick.Ask(this, L.T("pcd_add_charge"), names.ToArray()) : TextPrompt.Ask(this, L.T("pcd_charge_name"), "");

            if (Fmt.IsBlank(pick)) return;

            // The pick is mapped back by its name's position. Position -1 makes a free charge with
            // an empty Pid and price 0. Both kinds start at Qty 1000 on the thousandths scale,
            // which is one unit.
            int i = names.IndexOf(pick);

            InvLine l2 = i >= 0

                ? new InvLine { Pid = pids[i].ProductId, Name = pids[i].ProductName, Qty = 1000, Price = Money.ToMinor(pids[i].UnitCost) }

                : new InvLine { Pid = "", Name = pick.Trim(), Qty = 1000, Price = 0 };

            _lines.Add(l2);

            Fill();

            // Fill has rebuilt the rows, so the new line's row is found again by its Tag and
            // selected before the editor opens. Cancelling that editor keeps the starting quantity
            // and price.
            foreach (ListViewItem it in _lv.Items)

                if (it.Tag == l2)

                {

                    it.Selected = true;

                    break;

                }

            EditSelected();

        }



        private void RemoveSelected()

        {

            InvLine l = Selected;

            if (l != null) { _lines.Remove(l); Fill(); }

        }



        // ـــــــــــــــ الحفظ ـــــــــــــــ



        private DeskInv Draft()

        {

            // Preview and Save both build the invoice here, from the same controls and lines.
            var i = new DeskInv();

            i.Number = _number.Text.Trim();

            i.Date = Fmt.DateOrEmpty(Fmt.ParseDate(_date.Text));

            // This index order must match the items added to _vat and the starting choice set in
            // the constructor.
            i.VatMode = _vat.SelectedIndex == 1 ? "exclusive" : (_vat.SelectedIndex == 2 ? "inclusive" : "none");

            // The rate is parsed with 0 as the default and converted by ToPctHundredths. In mode
            // "none" it is forced to 0, whatever the box says.
            decimal rate = Fmt.ParseQty(_rate.Text, 0m);

            i.VatRate = i.VatMode == "none" ? 0 : Money.ToPctHundredths(rate);

            decimal t = Fmt.ParseMoney(_typed.Text, 0m);

            // A zero, negative or unparseable typed total is stored as 0.
            i.TypedTotal = t > 0m ? Money.ToMinor(t) : 0;

            i.Supplier = _po.SupplierId;

            i.SupplierName = _po.SupplierName;

            foreach (InvLine l in _lines)

                i.Lines.Add(new InvLine { Pid = l.Pid, Name = l.Name, Qty = l.Qty, Price = l.Price });

            return i;

        }



        private void Preview()

        {

            // Returns early until the result label exists, so a change event raised before that
            // point cannot touch a null label.
            if (_result == null) return;

            DeskInv i = Draft();

            // A draft with no lines skips matching and shows a fixed message instead of totals.
            if (i.Lines.Count == 0) { _result.Text = L.T("pcd_inv_no_lines"); return; }

            // Match fills the draft's amounts and its Kinds list; an empty Kinds means a clean
            // match.
            DeskInvFlow.Match(i, _po, _unbilled, ProcDesk.Settings(), ProcDesk.CostsWithoutVat);

            _result.Text = ProcMatchForm.TotalsText(i) + "\n" + (i.Kinds.Count == 0

                ? L.T("pcd_preview_matched")

                : L.T("pcd_preview_exceptions", ProcText.Kinds(string.Join(",", i.Kinds.ToArray()), L.Locale)));

            // Green marks a clean match and red marks any exception kind, using the same test as
            // the message above.
            _result.ForeColor = i.Kinds.Count == 0 ? Ui.GreenText : Ui.Red;

        }



        private void Save()

        {

            // Needs the "proc_match" right; if Ui.Require returns false, nothing is drafted or
            // recorded.
            if (!Ui.Require(this, "proc_match")) return;

            DeskInv i = Draft();

            // بلا أيّ استلام مسجَّل: تحذيرٌ لا منعٌ.

            if (_unbilled == null && !BigMsg.Confirm(this, L.T("pcd_inv_no_delivery"))) return;

            bool posted;

            string entry;

            string err;

            // Record returns an error code that is empty on success, and reports whether the
            // invoice posted and the entry text. An exception is logged and shown, and the form
            // stays open with its lines intact.
            try { err = ProcDesk.Record(i, _po, out posted, out entry); }

            catch (Exception ex)

            {

                Store.Log(ex);

                BigMsg.Error(this, ex.Message, ex);

                return;

            }

            // A non-empty code is turned into a message by ProcDesk.Why, and the form stays open
            // for correction.
            if (err.Length > 0) { BigMsg.Info(this, ProcDesk.Why(err)); return; }

            // A posted invoice shows its entry text. Otherwise the message depends on whether the
            // state is "matched" or still carries exception kinds.
            BigMsg.Info(this, posted ? L.T("pcd_ok_posted") + "\n" + entry

                : (i.State == "matched" ? L.T("pcd_ok_matched") : L.T("pcd_ok_exception", ProcText.Kinds(string.Join(",", i.Kinds.ToArray()), L.Locale))));

            Saved = ProcDesk.Invoice(i.Id) ?? i;

            // Setting DialogResult closes a form shown with ShowDialog, and the caller then reads
            // Saved.
            DialogResult = DialogResult.OK;

        }



        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)

        {

            // Escape closes without saving. Returning true stops any further handling of the key.
            if (keyData == Keys.Escape) { Close(); return true; }

            return base.ProcessCmdKey(ref msg, keyData);

        }

    }



    // رتل المطابقة والتدقيق: ملف الفاتورة — التسوية بالسطور، والتاريخ، والقرار المسؤول.

    public class ProcMatchForm : Form

    {

        /// <summary>
        /// Not readonly, because Reload replaces it with the stored copy after each action.
        /// </summary>
        private DeskInv _i;

        private readonly Label _head;

        private readonly Label _totals;

        private readonly ListView _lv;

        private readonly ListView _history;

        /// <summary>
        /// A single-column panel whose buttons BuildSide rebuilds on every Fill.
        /// </summary>
        private readonly TableLayoutPanel _side;



        /// <summary>
        /// Lays out the header, match list, history, side panel and totals, then calls Fill, which
        /// also builds the side buttons.
        /// </summary>
        public ProcMatchForm(DeskInv inv)

        {

            _i = inv;

            Ui.Setup(this, true);

            Text = L.T("pcd_match_title", inv.Ref);



            var root = Ui.Table(2, 4);

            Ui.Cols(root, -100f, 240f);

            Ui.Rows(root, 56f, -62f, -38f, 96f);

            root.Padding = new Padding(8);



            _head = Ui.Lbl("", 14f, true, ContentAlignment.MiddleLeft);

            _head.Padding = new Padding(16, 0, 16, 0);

            _head.AutoEllipsis = true;

            root.Controls.Add(_head, 0, 0);

            root.SetColumnSpan(_head, 2);



            _lv = ProcUi.List(12f, 32);

            _lv.Columns.Add(L.T("name"), 220);

            _lv.Columns.Add(L.T("po_ordered"), 80, HorizontalAlignment.Center);

            _lv.Columns.Add(L.T("pcd_col_received"), 90, HorizontalAlignment.Center);

            _lv.Columns.Add(L.T("pcd_billed_qty"), 90, HorizontalAlignment.Center);

            _lv.Columns.Add(L.T("pcd_po_price"), 100, HorizontalAlignment.Center);

            _lv.Columns.Add(L.T("pcd_inv_price"), 100, HorizontalAlignment.Center);

            _lv.Columns.Add(L.T("pcd_col_issues"), 230);

            root.Controls.Add(_lv, 0, 1);



            _history = ProcUi.List(11f, 28);

            _history.Columns.Add(L.T("rv_date"), 150);

            _history.Columns.Add(L.T("pcd_col_who"), 150);

            _history.Columns.Add(L.T("pcd_col_what"), 220);

            _history.Columns.Add(L.T("note"), 340);

            _history.Margin = new Padding(0, 8, 0, 0);

            root.Controls.Add(_history, 0, 2);



            _side = Ui.Table(1, 1);

            _side.Margin = new Padding(8, 0, 0, 0);

            root.Controls.Add(_side, 1, 1);

            root.SetRowSpan(_side, 2);



            _totals = Ui.WrapLbl("", 11f, false, ContentAlignment.TopLeft);

            root.Controls.Add(_totals, 0, 3);

            root.SetColumnSpan(_totals, 2);



            Controls.Add(root);

            Fill();

        }



        // سطر المبالغ: الصافي، والضريبة، والإجمالي، وما سُلِّم، والفرق.

        public static string TotalsText(DeskInv i)

        {

            // ProcInvoiceForm.Preview uses this too, so the draft preview and the stored invoice
            // show the same amounts line.
            string s = L.T("pcd_net") + " " + ProcDesk.Amount(i.Net) + "   ·   " +

                "VAT " + ProcDesk.Amount(i.Vat) + "   ·   " +

                L.T("pcd_gross") + " " + ProcDesk.AmountCur(i.Gross) + "   ·   " +

                L.T("pcd_received_value") + " " + ProcDesk.Amount(i.ReceivedValue) + "   ·   " +

                L.T("pcd_difference") + " " + ProcDesk.Amount(i.Difference);

            // A second line about the typed total is added only when TotalDiffers is set.
            if (i.TotalDiffers) s += "\n" + L.T("pcd_typed_total_differs", ProcDesk.AmountCur(i.TypedTotal), ProcDesk.AmountCur(i.Gross));

            return s;

        }



        private void Fill()

        {

            bool q = i_InQueue;

            _head.Text = _i.Ref + "  ·  " + _i.Number + "  ·  " + _i.SupplierName + "  ·  " + _i.PoNumber + "  ·  " + ProcDesk.InvStateText(_i.State);

            // The header is red while the invoice is in the queue, gray once it is returned, and
            // green otherwise.
            _head.BackColor = q ? Ui.Red : (_i.State == "returned" ? Ui.Gray : Ui.Green);

            _head.ForeColor = Ui.Fresh ? Ui.On(_head.BackColor) : Color.White;



            _lv.BeginUpdate();

            _lv.Items.Clear();

            foreach (MatchLine m in _i.Match)

            {

                var it = new ListViewItem(m.Name);

                // Lines not on the order (OnPo false) show "-" in every order-side column.
                it.SubItems.Add(m.OnPo ? ProcDesk.Qty(m.Ordered) : "-");

                it.SubItems.Add(m.OnPo ? ProcDesk.Qty(m.Received) : "-");

                it.SubItems.Add(ProcDesk.Qty(m.Invoiced));

                it.SubItems.Add(m.OnPo ? ProcDesk.Amount(m.PoCost) : "-");

                // A price change is shown only for invoiced lines on the order whose positive
                // order cost differs from the invoice price. PricePct divided by 100 with "0.##"
                // turns 1250 into "+12.5%" and -300 into "-3%": the plus sign is added only for
                // positive values, and negatives keep their own minus.
                it.SubItems.Add(m.Invoiced > 0

                    ? ProcDesk.Amount(m.Price) + (m.OnPo && m.PoCost > 0 && m.Price != m.PoCost

                        ? "  (" + (m.PricePct > 0 ? "+" : "") + (m.PricePct / 100m).ToString("0.##", Fmt.Inv) + "%)" : "")

                    : "-");

                it.SubItems.Add(ProcText.Kinds(string.Join(",", m.Issues.ToArray()), L.Locale));

                // Any row with an issue is drawn in red.
                if (m.Issues.Count > 0) it.ForeColor = Ui.Red;

                _lv.Items.Add(it);

            }

            _lv.EndUpdate();



            _history.BeginUpdate();

            _history.Items.Clear();

            foreach (ProcEvent e in _i.History)

            {

                var it = new ListViewItem(ProcDesk.When(e.At));

                it.SubItems.Add(e.Name);

                it.SubItems.Add(ProcDesk.EventText(e.What));

                // For "recorded" and "rematched" events, Note holds a comma list of exception
                // kinds, and an empty note means the invoice matched. Other events show the note
                // as it is.
                it.SubItems.Add(e.What == "recorded" || e.What == "rematched"

                    ? (e.Note.Length > 0 ? ProcText.Kinds(e.Note, L.Locale) : L.T("pcd_is_matched")) : e.Note);

                _history.Items.Add(it);

            }

            _history.EndUpdate();



            string kinds = _i.Kinds.Count == 0 ? L.T("pcd_preview_matched")

                : L.T("pcd_preview_exceptions", ProcText.Kinds(string.Join(",", _i.Kinds.ToArray()), L.Locale));

            // The suffix shows the posted amount for posted invoices, or the returned value for
            // returned ones when that value is positive.
            string posted = _i.State == "posted" ? "   ·   " + L.T("pcd_posted_amount", ProcDesk.Amount(_i.PostedAmount))

                : (_i.State == "returned" && _i.ReturnedValue > 0 ? "   ·   " + L.T("pcd_returned_value", ProcDesk.AmountCur(_i.ReturnedValue)) : "");

            _totals.Text = TotalsText(_i) + "\n" + kinds + posted

                + (_i.Due.Length > 0 ? "   ·   " + L.T("pcd_due", _i.Due) : "");



            BuildSide();

        }



        private bool i_InQueue { get { return InvStates.InQueue(_i.State); } }



        private void BuildSide()

        {

            _side.SuspendLayout();

            // Old buttons are disposed as well as removed, because Fill runs again after every
            // action.
            Ui.DisposeChildren(_side);

            _side.Controls.Clear();

            var l = new List<Button>();

            // Queue actions: accept needs CanApprove, and the other actions need CanMatch. The
            // credit button is hidden once a credit has been asked for.
            if (i_InQueue)

            {

                if (ProcDesk.CanApprove) l.Add(Side(L.T("pcd_accept"), Ui.Green, (s, e) => Act("accept")));

                if (ProcDesk.CanMatch)

                {

                    if (!_i.CreditAsked) l.Add(Side(L.T("pcd_ask_credit"), Ui.Orange, (s, e) => Act("credit")));

                    l.Add(Side(L.T("pcd_return_goods"), Ui.Red, (s, e) => ReturnGoods()));

                    l.Add(Side(L.T("pcd_rematch"), Ui.Blue, (s, e) => Act("rematch")));

                }

            }

            // Posting depends only on the state being postable and CanMatch, whether or not the
            // invoice is in the queue.
            if (InvStates.Postable(_i.State) && ProcDesk.CanMatch)

                l.Add(Side(L.T("pcd_post"), Ui.Green, (s, e) => Act("post")));

            l.Add(Side(L.T("pcd_print"), Ui.Blue, (s, e) => Print()));

            l.Add(Side(L.T("close"), Ui.Red, (s, e) => Close()));

            // Example: an invoice in the queue, with both rights, no credit asked and a state that
            // cannot post, gets accept, credit, return, rematch, print and close. That makes six
            // rows of 62, then a final -100 filler row, so RowCount is 7.
            _side.RowCount = l.Count + 1;

            float[] rows = new float[l.Count + 1];

            for (int k = 0; k < l.Count; k++) rows[k] = 62f;

            rows[l.Count] = -100f;

            Ui.Rows(_side, rows);

            for (int k = 0; k < l.Count; k++) _side.Controls.Add(l[k], 0, k);

            _side.ResumeLayout();

        }



        private static Button Side(string text, Color c, EventHandler click)

        {

            var b = Ui.Btn(text, 12f, c, Color.White, click);

            b.Dock = DockStyle.Fill;

            return b;

        }



        private void Reload()

        {

            DeskInv i = ProcDesk.Invoice(_i.Id);

            // If the lookup returns null, the in-memory invoice stays on screen.
            if (i != null) _i = i;

            Fill();

        }



        // عمليّة على الفاتورة: عليها ملاحظة للتاريخ أحياناً وتُعاد مطابقتها بعضها.

        private void Act(string what)

        {

            string err;

            string ok;

            // Accept and credit first ask for a note. Null means the prompt was cancelled and
            // nothing is done; an empty note is accepted.
            if (what == "accept" || what == "credit")

            {

                // A credit request is prefilled with the difference amount when that amount is
                // positive.
                string note = TextPrompt.Ask(this, L.T(what == "accept" ? "pcd_accept_note" : "pcd_credit_note"),

                    what == "credit" && _i.Difference > 0 ? L.T("pcd_credit_default", ProcDesk.AmountCur(_i.Difference)) : "");

                if (note == null) return;

                err = what == "accept" ? ProcDesk.Accept(_i, note) : ProcDesk.AskCredit(_i, note);

                ok = L.T(what == "accept" ? "pcd_ok_accepted" : "pcd_ok_credit");

            }

            else if (what == "rematch")

            {

                err = ProcDesk.Rematch(_i);

                // The message is read from _i.Kinds after Rematch returns, so it shows whatever
                // Rematch left on this object, not the reloaded copy.
                ok = _i.Kinds.Count == 0 ? L.T("pcd_preview_matched") : L.T("pcd_preview_exceptions", ProcText.Kinds(string.Join(",", _i.Kinds.ToArray()), L.Locale));

            }

            else

            {

                string entry;

                // Any other action value, here "post", posts the invoice and shows its entry text.
                err = ProcDesk.Post(_i, out entry);

                ok = L.T("pcd_ok_posted") + "\n" + entry;

            }

            if (err.Length > 0) BigMsg.Info(this, ProcDesk.Why(err));

            else BigMsg.Info(this, ok);

            // Reload runs after both success and error, so the header, buttons and history always
            // follow the stored state.
            Reload();

        }



        // ـــــــــــــــ ردّ البضاعة من الفاتورة ـــــــــــــــ



        private void ReturnGoods()

        {

            Dictionary<string, decimal> qtys;

            string note;

            // ProcReturnForm collects quantities per key and a note; if it returns false, nothing
            // is returned.
            if (!ProcReturnForm.Ask(this, _i, out qtys, out note)) return;

            string err;

            try { err = ProcDesk.ReturnGoods(_i, qtys, note); }

            catch (Exception ex)

            {

                Store.Log(ex);

                BigMsg.Error(this, ex.Message, ex);

                // The form reloads even after an exception, so it shows whatever was stored before
                // the failure.
                Reload();

                return;

            }

            // The success message reads ReturnedValue from _i as ReturnGoods left it, before
            // Reload replaces the object.
            if (err.Length > 0) BigMsg.Info(this, ProcDesk.Why(err));

            else BigMsg.Info(this, L.T("pcd_ok_goods_returned", _i.SupplierName, ProcDesk.AmountCur(_i.ReturnedValue)));

            Reload();

        }



        private void Print()

        {

            // Print failures are logged and reported. The form stays open and does not reload.
            try { Receipt.PrintDoc(_i.Ref, ProcPrint.MatchDoc(_i)); }

            catch (Exception ex)

            {

                Store.Log(ex);

                BigMsg.Error(this, L.T("print_error", ex.Message), ex);

            }

        }



        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)

        {

            // Escape closes the form; returning true marks the key as handled.
            if (keyData == Keys.Escape) { Close(); return true; }

            return base.ProcessCmdKey(ref msg, keyData);

        }

    }

}
