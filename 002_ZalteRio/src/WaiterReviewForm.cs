using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>The waiter's last look before it becomes real: the ticket as it will be prepared.
    /// Each line is shown translated; below it the totals and the note. Send prints it and
    /// the cashier gets it.</summary>
    public class WaiterReviewForm : Form
    {
        private readonly WaiterSpot _spot;
        private readonly int _guests;
        private readonly IList<WaiterLine> _lines;
        private readonly string _note;

        public bool Sent;

        internal WaiterReviewForm(WaiterSpot spot, int guests, IList<WaiterLine> lines, string note)
        {
            _spot = spot;
            _guests = guests;
            _lines = lines;
            // A null note is treated as empty, so the note row is only added when there is real
            // text.
            _note = (note ?? "").Trim();
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(760, 680);
            Padding = new Padding(16);

            TableLayoutPanel root = Ui.Table(1, 5);
            Ui.Rows(root, 54, -100, 0, 0, 76);
            // A busy table shows the guest count already held, unless that is zero; a free table
            // shows the count chosen for this order.
            string who = spot.Label + "  ·  " + L.T("wo_guests_n", spot.Busy && spot.Held.Guests > 0 ? spot.Held.Guests : guests);
            root.Controls.Add(Ui.Lbl(L.T("wo_review") + "  ·  " + who, 17, true, ContentAlignment.MiddleCenter), 0, 0);

            // The order read as it will be prepared: translated names, sizes, the notes that belong to them.
            HeldOrder preview = WaiterDesk.Preview(spot.Label, lines);
            Sale fig = TableOps.Figures(preview);
            ListView rows = Ui.BigList(13, 40);
            rows.Columns.Add(L.T("product"), 440);
            rows.Columns.Add(L.T("qty"), 90, HorizontalAlignment.Center);
            rows.Columns.Add(L.T("total"), 150, HorizontalAlignment.Center);
            foreach (SaleLine sl in preview.Lines)
            {
                ListViewItem it = new ListViewItem(sl.DisplayFor(L.IsRtl));
                it.SubItems.Add(Fmt.Qty(sl.Qty, sl.Unit));
                it.SubItems.Add(Fmt.Money(sl.Total));
                rows.Items.Add(it);
            }
            root.Controls.Add(rows, 0, 1);

            // Totals: what this order adds, and what the whole table's bill would be now.
            // Auto-sized, so a row written in another language can never be cut in the middle.
            FlowLayoutPanel totals = new FlowLayoutPanel();
            totals.AutoSize = true;
            totals.FlowDirection = FlowDirection.TopDown;
            totals.WrapContents = false;
            totals.Dock = DockStyle.Top;
            totals.Margin = new Padding(0, 8, 0, 4);
            totals.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            // A row appears only when it has a value, so a plain order shows just its total and
            // the payment hint.
            if (fig.TotalDiscount > 0)
                totals.Controls.Add(Sum(L.T("discount") + ": " + Fmt.Money(fig.TotalDiscount), 13, false));
            if (fig.Service != 0)
                totals.Controls.Add(Sum(L.T("service_total") + ": " + Fmt.Money(fig.Service), 13, false));
            if (fig.Vat != 0)
                totals.Controls.Add(Sum(L.T("vat_total") + " (" + L.T(fig.VatAdded ? "wo_tax_added" : "wo_tax_included")
                    + "): " + Fmt.Money(fig.Vat), 13, false));
            totals.Controls.Add(Sum(L.T("wo_this_order") + ": " + Fmt.MoneyCur(fig.Total), 18, true));
            if (spot.Busy)
            {
                // What the table's bill would read if this were everything there is.
                HeldOrder all = WaiterDesk.Preview(spot.Label, lines);
                // The table's held lines go in front of a fresh preview of this order, so the
                // figure is the held bill plus these lines; the held discount and customer are
                // copied over because Figures applies them to the whole bill.
                all.Lines.InsertRange(0, BillSplit.Snapshot(spot.Held.Lines));
                all.Discount = spot.Held.Discount;
                all.CustomerId = spot.Held.CustomerId;
                totals.Controls.Add(Sum(L.T("wo_table_total") + ": " + Fmt.MoneyCur(TableOps.Figures(all).Total), 13, false));
            }
            if (_note.Length > 0)
                totals.Controls.Add(Sum(L.T("wo_note_on_ticket", _note), 13, true));
            totals.Controls.Add(Sum(L.T("wo_pay_cashier"), 11, false));
            root.Controls.Add(totals, 0, 2);
            // The totals row sizes to its labels, and the list above takes what height is left.
            root.RowStyles[2] = new RowStyle(SizeType.AutoSize);

            // An empty spacer row, four pixels high, between the totals and the buttons.
            root.Controls.Add(new Panel { Height = 0, Margin = new Padding(0) }, 0, 3);
            root.RowStyles[3] = new RowStyle(SizeType.Absolute, 4);

            TableLayoutPanel bottom = Ui.Table(2, 1);
            Ui.Cols(bottom, -62, -38);
            Button ok = Ui.Btn(L.T("wo_send"), 18, Ui.Green, Ui.On(Ui.Green), delegate { Send(); });
            ok.Dock = DockStyle.Fill;
            Button back = Ui.Btn(L.T("wo_back"), 14, Ui.Gray, Ui.On(Ui.Gray), delegate { Close(); });
            back.Dock = DockStyle.Fill;
            bottom.Controls.Add(ok, 0, 0);
            bottom.Controls.Add(back, 1, 0);
            root.Controls.Add(bottom, 0, 4);
            Controls.Add(root);
            // Escape acts as Back: the form closes without sending.
            CancelButton = back;
        }

        /// <summary>One auto-sized row of the totals column.</summary>
        private static Label Sum(string text, float pt, bool bold)
        {
            Label l = Ui.Lbl(text, pt, bold, ContentAlignment.MiddleLeft);
            l.AutoSize = true;
            // Notes and names may contain an ampersand; without this it would become an underline
            // instead of being shown.
            l.UseMnemonic = false;
            // Width capped and height left free, so a long translated line wraps instead of
            // widening the form.
            l.MaximumSize = new Size(720, 0);
            l.Margin = new Padding(2);
            return l;
        }

        private void Send()
        {
            try
            {
                WaiterDesk.Send(_spot.Label, _guests, _lines, _note);
                Sent = true;
                // Sent tells the caller the order left; it stays false when the form is closed
                // with Back or Escape.
                Close();
            }
            catch (WaiterPrintException ex)
            {
                // The order reached the desk — only the printing of a line didn't come out.
                Sent = true;
                BigMsg.Info(this, ex.Message);
                Close();
            }
            catch (InvalidOperationException ex)
            {
                // A refusal from the desk leaves the form open and Sent false, so the waiter can
                // go back and change the order.
                BigMsg.Info(this, ex.Message);
            }
            catch (Exception ex)
            {
                // Anything else unexpected is logged before it is shown; the form stays open and
                // nothing counts as sent.
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
            }
        }
    }
}
