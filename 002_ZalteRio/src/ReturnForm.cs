/*
 * Lets the user choose how much of each line of an earlier sale to return, previews the refund and
 * records the return. The constructor loads what earlier returns already took, then builds the
 * list. Every change to the quantities (edit, return all, clear) updates _qty and calls Fill,
 * which redraws the rows and the total through Refund. Accept turns _qty into positive return
 * lines and asks for confirmation. For a verified card payment it reverses on the terminal first,
 * then stores the return through Store.ReturnSale and reports it with DeskPay.Committed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SolsaTec.Devices;

namespace ZalteRio
{
    // Returns from a receipt.

    public class ReturnForm : Form
    {
        /// <summary>
        /// Opens the return screen for a sale. Returns the refund record when
        /// something was actually returned, null otherwise.
        /// </summary>
        public static Sale Run(IWin32Window owner, Sale sale)
        {
            // Result is set only after Store.ReturnSale succeeds in Accept, so any other way of
            // closing gives null.
            using (var f = new ReturnForm(sale))
                return f.ShowDialog(owner) == DialogResult.OK ? f.Result : null;
        }

        /// <summary>Amount of each item already returned against this sale.</summary>
        private Dictionary<string, decimal> _before;
        /// <summary>Service charge and tax already returned against this sale.
        /// null when they could not be worked out.</summary>
        private decimal? _refunded;

        private readonly Sale _sale;
        /// <summary>
        /// Maps a line's index in _sale.Lines to the quantity being returned. Every reader skips
        /// missing entries and entries of zero or less.
        /// </summary>
        private readonly Dictionary<int, decimal> _qty = new Dictionary<int, decimal>();
        private readonly ListView _lv;
        private readonly Label _total;
        private readonly ComboBox _tender;
        public Sale Result;

        private ReturnForm(Sale sale)
        {
            _sale = sale;
            // If loading the history throws, the error is logged and both fields stay null. The
            // form still opens, and the nulls are passed on to ShareDiscounts and ShareCharges.
            try
            {
                var later = Store.RecordsSince(sale);
                _before = SaleChecks.ReturnedSoFar(sale, later);
                _refunded = SaleChecks.RefundedSoFar(sale, later);
            }
            catch (Exception ex)
            {
                // No history -> assume nothing was returned before.
                Store.Log(ex);
                _before = null;
                _refunded = null;
            }

            Ui.Setup(this, false);
            Text = L.T("return_title", sale.DisplayNo);
            BackColor = Ui.Panel;
            ClientSize = new Size(860, 560);
            Padding = new Padding(12);

            var root = Ui.Table(2, 4);
            Ui.Cols(root, -100f, 200f);
            Ui.Rows(root, 40f, -100f, 56f, 64f);

            var hint = Ui.Lbl(L.T("return_hint"), 11f, false, ContentAlignment.MiddleLeft);
            hint.ForeColor = Ui.Gray;
            root.Controls.Add(hint, 0, 0);
            root.SetColumnSpan(hint, 2);

            _lv = Ui.BigList(13f, 40);
            _lv.Columns.Add(L.T("product"), 230);
            _lv.Columns.Add(L.T("qty"), 80, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("price"), 90, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("return_qty"), 120, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("refund"), 100, HorizontalAlignment.Center);
            _lv.DoubleClick += delegate { EditQty(); };
            root.Controls.Add(_lv, 0, 1);

            var side = Ui.Table(1, 4);
            Ui.Rows(side, 66f, 66f, 66f, -100f);
            side.Margin = new Padding(8, 0, 0, 0);
            var setQty = Ui.Btn(L.T("return_qty"), 12f, Ui.Blue, Color.White, delegate { EditQty(); });
            setQty.Dock = DockStyle.Fill;
            var whole = Ui.Btn(L.T("return_all"), 12f, Ui.Orange, Color.White,
                delegate
                {
                    // Sets each line to the absolute value of its sold quantity.
                    for (int i = 0; i < _sale.Lines.Count; i++) _qty[i] = Math.Abs(_sale.Lines[i].Qty);
                    Fill();
                });
            whole.Dock = DockStyle.Fill;
            var clear = Ui.Btn(L.T("clear"), 12f, Ui.Gray, Color.White, delegate { _qty.Clear(); Fill(); });
            clear.Dock = DockStyle.Fill;
            side.Controls.Add(setQty, 0, 0);
            side.Controls.Add(whole, 0, 1);
            side.Controls.Add(clear, 0, 2);
            root.Controls.Add(side, 1, 1);

            // Totals and how the refund is paid.
            var foot = Ui.Table(3, 1);
            Ui.Cols(foot, 0f, -100f, 260f);
            var lbl = Ui.Lbl(L.T("refund_total") + ":", 13f, true, ContentAlignment.MiddleLeft);
            lbl.AutoSize = true;
            foot.Controls.Add(lbl, 0, 0);
            _total = Ui.Lbl("", 16f, true, ContentAlignment.MiddleLeft);
            _total.ForeColor = Ui.Red;
            foot.Controls.Add(_total, 1, 0);
            _tender = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
                Font = Ui.F(12f, false), Dock = DockStyle.Fill };
            _tender.Items.Add(L.T("refund_cash"));
            _tender.Items.Add(L.T("refund_card"));
            // The credit entry exists only for credit sales, so index 2 is chosen only when it
            // exists. The default matches the sale's own tender.
            if (sale.Tender == "CREDIT") _tender.Items.Add(L.T("refund_credit"));
            _tender.SelectedIndex = sale.Tender == "CARD" ? 1 : sale.Tender == "CREDIT" ? 2 : 0;
            foot.Controls.Add(_tender, 2, 0);
            root.Controls.Add(foot, 0, 2);
            root.SetColumnSpan(foot, 2);

            var btns = Ui.Table(2, 1);
            Ui.Cols(btns, -50f, -50f);
            var ok = Ui.Btn(L.T("return_confirm"), 14f, Ui.Red, Color.White, delegate { Accept(); });
            ok.Dock = DockStyle.Fill;
            var cancel = Ui.Btn(L.T("cancel"), 14f, Ui.Gray, Color.White,
                delegate { DialogResult = DialogResult.Cancel; });
            cancel.Dock = DockStyle.Fill;
            btns.Controls.Add(ok, 0, 0);
            btns.Controls.Add(cancel, 1, 0);
            root.Controls.Add(btns, 0, 3);
            root.SetColumnSpan(btns, 2);

            Controls.Add(root);
            CancelButton = cancel;
            Fill();
        }

        /// <summary>What the current return would refund, given how the receipt
        /// was paid and any charge that return already cleared.</summary>
        private decimal Refund()
        {
            // Build the refund record as if confirmed: same rates, same shares.
            var probe = new Sale();
            // A throwaway sale that is never stored. Its quantities and discounts are negative, so
            // probe.Total is negative, and negating it gives a positive refund.
            probe.Kind = "RETURN";
            probe.VatPercent = _sale.VatPercent;
            probe.VatAdded = _sale.VatAdded;
            probe.ServicePercent = _sale.ServicePercent;
            for (int i = 0; i < _sale.Lines.Count; i++)
            {
                decimal q;
                if (!_qty.TryGetValue(i, out q) || q <= 0) continue;
                SaleLine l = _sale.Lines[i];
                // Abs accepts a sold quantity of either sign. A zero quantity gives a zero
                // discount share instead of dividing by zero.
                decimal total = Math.Abs(l.Qty);
                SaleLine nl = new SaleLine();
                nl.ProductId = l.ProductId;
                nl.Price = l.Price;
                nl.Cost = l.Cost;
                nl.Unit = l.Unit;
                nl.Qty = -q;
                // The line discount is taken in proportion to the returned quantity. Example:
                // quantity 4 with discount 2.00, returning 1, gives 0.50 before rounding.
                nl.Discount = -(total > 0 ? Money.Round(l.Discount * q / total) : 0);
                probe.Lines.Add(nl);
            }
            // Return any part of the receipt's discount that this return's
            // items carry, so the refund can take it back too.
            Returns.ShareDiscounts(_sale, probe, _before);
            // Likewise the charge: its share of this return, but never more of
            // the charge than is still left once earlier returns are counted.
            Returns.ShareCharges(_sale, probe, _before, _refunded);
            return -probe.Total;
        }

        private void Fill()
        {
            // Remembers the selected row across the rebuild and restores it only if the index
            // still exists.
            int keep = _lv.SelectedIndices.Count > 0 ? _lv.SelectedIndices[0] : -1;
            _lv.BeginUpdate();
            _lv.Items.Clear();
            for (int i = 0; i < _sale.Lines.Count; i++)
            {
                SaleLine l = _sale.Lines[i];
                decimal q;
                _qty.TryGetValue(i, out q);
                var it = new ListViewItem(l.Display);
                it.SubItems.Add(Fmt.Qty(l.Qty, l.Unit));
                it.SubItems.Add(Fmt.Money(l.Price));
                it.SubItems.Add(q > 0 ? Fmt.Qty(q, l.Unit) : "-");
                // This column is quantity × price, before discount and charges, so the rows need
                // not add up to the total label, which comes from Refund.
                it.SubItems.Add(q > 0 ? Fmt.Money(q * l.Price) : "-");
                if (q > 0) it.ForeColor = Ui.Red;
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
            if (keep >= 0 && keep < _lv.Items.Count) _lv.Items[keep].Selected = true;
            _total.Text = Fmt.MoneyCur(Refund());
        }

        private void EditQty()
        {
            if (_lv.SelectedIndices.Count == 0) return;
            int i = _lv.SelectedIndices[0];
            SaleLine l = _sale.Lines[i];
            decimal max = Math.Abs(l.Qty);
            // whole is true when the sold quantity has a fraction or the line has a unit. It is
            // passed to NumPad, and when it is false the entry is truncated. Example: max 3 with
            // no unit turns 2.7 into 2, while max 1.5 kg keeps 0.75. The value is then capped at
            // max, and zero or less removes the line.
            bool whole = max != Math.Truncate(max) || !Fmt.IsBlank(l.Unit);
            decimal? v = NumPad.Ask(this, L.T("return_qty_of", l.Name), L.T("qty") + ": " + Fmt.Qty(max, l.Unit),
                                    whole, null, max);
            if (v == null) return;
            decimal q = whole ? v.Value : Math.Truncate(v.Value);
            if (q > max) q = max;
            if (q <= 0) _qty.Remove(i); else _qty[i] = q;
            Fill();
        }

        private void Accept()
        {
            // Builds the stored return lines with positive quantity and discount, using the same
            // share rule as Refund, plus the name, category and modifiers for the record.
            var lines = new List<SaleLine>();
            for (int i = 0; i < _sale.Lines.Count; i++)
            {
                decimal q;
                if (!_qty.TryGetValue(i, out q) || q <= 0) continue;
                SaleLine l = _sale.Lines[i];
                var nl = new SaleLine();
                nl.ProductId = l.ProductId;
                nl.Name = l.Name;
                nl.Category = l.Category;
                nl.Price = l.Price;
                nl.Cost = l.Cost;
                nl.Modifiers = l.Modifiers;
                nl.Unit = l.Unit;
                nl.Qty = q;
                decimal total = Math.Abs(l.Qty);
                nl.Discount = total > 0 ? Money.Round(l.Discount * q / total) : 0;
                lines.Add(nl);
            }
            if (lines.Count == 0)
            {
                BigMsg.Info(this, L.T("return_nothing"));
                return;
            }
            // The confirmation shows Refund() for the same _qty these lines came from, together
            // with the receipt number.
            if (!BigMsg.Confirm(this, L.T("return_confirm_msg", Fmt.MoneyCur(Refund()), _sale.ReceiptNo)))
                return;
            // Maps the combo index back to the tender code: 1 is CARD, 2 is CREDIT and anything
            // else is CASH.
            string tender = _tender.SelectedIndex == 1 ? "CARD"
                          : _tender.SelectedIndex == 2 ? "CREDIT" : "CASH";

            // Taken out of the till only goes back the way it came in: a card
            // sale is refunded on the terminal, never in drawer cash.
            List<SalePayment> taken = null;
            PayTake leg = null;
            // A terminal step happens only for a card refund on a sale with a verified payment.
            // Otherwise taken and leg stay null and the return is only recorded.
            if (tender == "CARD" && SalePayments.Verified(_sale) != null)
            {
                // Refuse up front when the terminal has already settled, rather
                // than letting the reversal fail halfway.
                try
                {
                    // Skipped in cloud mode. A thrown check shows its message and stops before
                    // anything is reversed.
                    if (!Store.CloudMode) Store.CheckReturn(_sale, lines);
                }
                catch (Exception ex) { BigMsg.Error(this, ex.Message, ex); return; }

                // If the reversal is declined or fails, the method returns without recording a
                // return. On success, taken and leg carry what the terminal did.
                if (!DeskPay.Reverse(this, _sale, Refund(), false, out taken, out leg)) return;
            }

            try
            {
                // The terminal payments are stored with the return, and then the terminal leg
                // (null when there was none) is reported as committed. If either call throws, the
                // error is logged and shown, and the dialog stays open with no OK result.
                Result = Store.ReturnSale(_sale, lines, tender, taken);
                DeskPay.Committed(leg, Result);
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
            DialogResult = DialogResult.OK;
        }
    }
}
