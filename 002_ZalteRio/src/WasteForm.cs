/*
 * Collects a stock write-off for one product as a quantity, one reason chosen from a row of toggle
 * buttons, and a short note. Ask builds the form, shows it modally and returns whatever Accept
 * stored in _answer, so every other way of closing yields null. Pick keeps _reason and the button
 * colours in step, and the constructor calls it once so the first reason starts out selected.
 * Accept checks the quantity against the product's rules before storing anything, so _answer is
 * either null or a complete triple.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Asks how much of a product is written off, why, and an optional note. The
    /// quantity is typed as a plain amount; the caller takes it off the shelf.</summary>
    public sealed class WasteForm : Form
    {
        /// <summary>
        /// Read by Accept for the fractional, tracked and stock rules; the constructor uses it only
        /// for the title and header.
        /// </summary>
        private readonly Product _p;
        private readonly TextBox _qty;
        private readonly TextBox _note;
        private readonly Label _msg;
        /// <summary>
        /// The reason buttons, each carrying its reason code in Tag, so Pick can repaint them by
        /// comparing codes.
        /// </summary>
        private readonly List<Button> _why = new List<Button>();
        /// <summary>
        /// Starts on the first code in Waste.Reasons, so the answer always has a reason even when
        /// the person never taps one.
        /// </summary>
        private string _reason = Waste.Reasons[0];
        /// <summary>
        /// Stays null unless Accept succeeds, and Ask hands it back unchanged.
        /// </summary>
        private object[] _answer;

        private WasteForm(Product p)
        {
            _p = p;
            Ui.Setup(this, false);
            ClientSize = new Size(600, 420);
            Text = L.T("waste_title", p.Name);

            TableLayoutPanel t = Ui.Table(2, 6);
            Ui.Cols(t, 170, -100);
            Ui.Rows(t, 44, 50, 120, 50, 40, -100);
            t.Padding = new Padding(12);

            Label head = Ui.Lbl(p.Name + "  ·  " + L.T("stock") + ": " + (p.Tracked ? Fmt.Qty(p.Stock, p.Unit) : "-"), 13f, true);
            t.Controls.Add(head, 0, 0); t.SetColumnSpan(head, 2);

            t.Controls.Add(Ui.Lbl(L.T("qty") + (Fmt.IsBlank(p.Unit) ? "" : " (" + p.Unit + ")"), 12f), 0, 1);
            _qty = new TextBox { Font = Ui.F(15f), Dock = DockStyle.Fill, RightToLeft = RightToLeft.No };
            t.Controls.Add(_qty, 1, 1);

            t.Controls.Add(Ui.Lbl(L.T("waste_reason"), 12f), 0, 2);
            FlowLayoutPanel reasons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            foreach (string r in Waste.Reasons)
            {
                // Copied into a local so each button's handler keeps its own code rather than
                // sharing the loop variable.
                string code = r;
                Button b = Ui.Btn(Waste.Label(r), 11f, Ui.LightGray, Ui.Text, delegate { Pick(code); });
                b.Size = new Size(126, 48);
                b.Margin = new Padding(3);
                b.Tag = code;
                _why.Add(b);
                reasons.Controls.Add(b);
            }
            t.Controls.Add(reasons, 1, 2);

            t.Controls.Add(Ui.Lbl(L.T("note"), 12f), 0, 3);
            _note = new TextBox { Font = Ui.F(13f), Dock = DockStyle.Fill, MaxLength = 120 };
            t.Controls.Add(_note, 1, 3);

            _msg = Ui.Lbl("", 11f);
            _msg.ForeColor = Ui.Red;
            t.Controls.Add(_msg, 0, 4); t.SetColumnSpan(_msg, 2);

            FlowLayoutPanel btns = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Button ok = Ui.Btn(L.T("waste"), 13f, Ui.Red, Color.White, delegate { Accept(); });
            ok.Size = new Size(180, 50);
            Button cancel = Ui.Btn(L.T("cancel"), 12f, Ui.Gray, Color.White, delegate { Close(); });
            cancel.Size = new Size(150, 50);
            btns.Controls.Add(ok); btns.Controls.Add(cancel);
            t.Controls.Add(btns, 1, 5);
            Controls.Add(t);
            AcceptButton = ok;
            CancelButton = cancel;
            // Paints the default reason as selected before the form is first shown.
            Pick(_reason);
            // Focus is set once the form is visible, so typing goes straight into the quantity
            // box.
            Shown += delegate { _qty.Focus(); };
        }

        private void Pick(string code)
        {
            _reason = code;
            foreach (Button b in _why)
            {
                // Exactly one button matches, because every Tag holds a distinct code from
                // Waste.Reasons.
                bool on = (string)b.Tag == code;
                b.BackColor = on ? Ui.Dark : Ui.LightGray;
                b.ForeColor = on ? Color.White : Ui.Text;
            }
        }

        private void Accept()
        {
            decimal q;
            // Refuses text that does not parse as a number, and refuses zero or a negative amount.
            if (!Fmt.TryNumber(_qty.Text, out q) || q <= 0m) { _msg.Text = L.T("waste_bad_qty"); _qty.Focus(); return; }
            // For products sold in whole units the amount is cut to its integer part, so 2.9
            // becomes 2 and 0.6 becomes 0, which the next check then refuses.
            if (!_p.Fractional) q = Math.Truncate(q);
            if (q <= 0m) { _msg.Text = L.T("waste_bad_qty"); _qty.Focus(); return; }
            // On a tracked product, writing off more than the stock (a negative stock counts as 0)
            // needs a confirmation. With stock -3 and quantity 1, Max gives 0 and 1 > 0 asks.
            // Declining leaves the dialog open.
            if (_p.Tracked && q > Math.Max(0m, _p.Stock) && !BigMsg.Confirm(this, L.T("waste_over_stock", Fmt.Qty(q, _p.Unit), Fmt.Qty(_p.Stock, _p.Unit)))) return;
            // The order matches Ask's summary, and the note is trimmed.
            _answer = new object[] { q, _reason, _note.Text.Trim() };
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>The quantity (decimal, above zero), the reason code (string) and the note
        /// (string); null when the person cancelled.</summary>
        public static object[] Ask(IWin32Window owner, Product p)
        {
            // A missing product gives the same null as a cancel.
            if (p == null) return null;
            using (WasteForm f = new WasteForm(p))
            {
                f.ShowDialog(owner);
                return f._answer;
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes without touching _answer, so Ask returns null.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
