/*
 * Modal dialog for filing a new tax period or editing an existing filing. Ask shows the form and
 * returns the accepted settlement, or null when the dialog is not closed with OK. Its Result
 * reports the refresh checkbox, which exists only in edit mode. On OK, the amount is parsed first.
 * The fields are then written into _s.Copy(), checked with TaxSettlements.Validate against the
 * stored filings, and only on success is _s replaced and the dialog closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // Files a tax period, or corrects a past filing. A period that clashes with
    // another filing is refused.
    public class TaxSettleForm : Form
    {
        private DateTimePicker _from, _to, _paid;
        private TextBox _amount, _ref, _note;
        private CheckBox _refresh;
        /// <summary>
        /// Starts as the settlement passed in and is replaced by the validated version in Ok; Ask
        /// returns whichever it holds.
        /// </summary>
        private TaxSettlement _s;

        public static TaxSettlement Ask(IWin32Window owner, TaxSettlement s, bool edit)
        {
            // Overload for callers that do not need the refresh flag.
            Result ignored;
            return Ask(owner, s, edit, out ignored);
        }

        public static TaxSettlement Ask(IWin32Window owner, TaxSettlement s, bool edit, out Result result)
        {
            result = new Result();
            using (TaxSettleForm f = new TaxSettleForm(s, edit))
            {
                // Cancel or closing the window returns null and leaves Refresh false.
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                // _refresh is null for a new filing, so Refresh can only be true after an edit.
                result.Refresh = f._refresh != null && f._refresh.Checked;
                return f._s;
            }
        }

        public TaxSettleForm(TaxSettlement s, bool edit)
        {
            _s = s;
            Ui.Setup(this, false);
            Text = L.T(edit ? "tax_edit" : "tax_settle");
            // The edit dialog is 40 px taller to make room for the refresh checkbox.
            ClientSize = new Size(640, edit ? 560 : 520);
            Padding = new Padding(16);

            TableLayoutPanel t = Ui.Table(2, 9);
            Ui.Cols(t, 190, -100);
            Ui.Rows(t, 44, 0, 48, 48, 48, 48, 48, 48, -100);

            Label title = Ui.Lbl(Text, 15, true, ContentAlignment.MiddleCenter);
            t.Controls.Add(title, 0, 0);
            t.SetColumnSpan(title, 2);

            Label help = Ui.WrapLbl(L.T("tax_settle_help"), 10.5f, false, L.IsRtl ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft);
            help.ForeColor = Ui.Gray;
            help.AutoSize = false;
            help.Height = 48;
            t.Controls.Add(help, 0, 1);
            t.SetColumnSpan(help, 2);

            _from = Picker(s.From);
            _to = Picker(s.To);
            // A settlement with no paid date yet defaults the picker to today.
            _paid = Picker(s.PaidOn == DateTime.MinValue ? Host.Clock.Today : s.PaidOn);
            Field(t, 2, "tax_from", _from);
            Field(t, 3, "tax_to", _to);
            Field(t, 4, "tax_paid_on", _paid);
            // The amount is stored in piastres and shown as money; the box is kept left-to-right
            // so figures read the same in either language.
            _amount = Box(Fmt.Money(Money.FromPiastres(s.Amount)));
            _amount.RightToLeft = RightToLeft.No;
            _ref = Box(s.Reference);
            _note = Box(s.Note);
            Field(t, 5, "tax_amount", _amount);
            Field(t, 6, "tax_reference", _ref);
            Field(t, 7, "tax_note", _note);

            FlowLayoutPanel tail = new FlowLayoutPanel();
            tail.Dock = DockStyle.Fill;
            tail.FlowDirection = FlowDirection.TopDown;
            if (edit)
            {
                _refresh = new CheckBox();
                _refresh.Text = L.T("tax_refresh");
                _refresh.AutoSize = true;
                _refresh.Font = Ui.F(11, false);
                _refresh.Margin = new Padding(4, 8, 4, 8);
                tail.Controls.Add(_refresh);
            }
            FlowLayoutPanel row = new FlowLayoutPanel();
            row.AutoSize = true;
            Button ok = Ui.Btn(L.T(edit ? "tax_save" : "tax_settle_btn"), 13, Ui.Green, Color.White, delegate { Ok(); });
            ok.Size = new Size(200, 52);
            Button cancel = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; Close(); });
            cancel.Size = new Size(160, 52);
            row.Controls.Add(ok);
            row.Controls.Add(cancel);
            tail.Controls.Add(row);
            t.Controls.Add(tail, 0, 8);
            t.SetColumnSpan(tail, 2);

            Controls.Add(t);
            CancelButton = cancel;
        }

        private static DateTimePicker Picker(DateTime d)
        {
            DateTimePicker dp = new DateTimePicker();
            dp.Format = DateTimePickerFormat.Custom;
            dp.CustomFormat = "yyyy-MM-dd";
            dp.Font = Ui.F(13, false);
            dp.Dock = DockStyle.Fill;
            dp.RightToLeftLayout = L.IsRtl;
            // DateTime.MinValue means no date, so the picker keeps its own default value.
            if (d != DateTime.MinValue) dp.Value = d;
            return dp;
        }

        private static TextBox Box(string text)
        {
            // A null value shows as empty text, and input is capped at 200 characters.
            return new TextBox { Font = Ui.F(13, false), Dock = DockStyle.Fill, Text = text == null ? "" : text, MaxLength = 200 };
        }

        private static void Field(TableLayoutPanel t, int row, string key, Control c)
        {
            t.Controls.Add(Ui.Lbl(L.T(key), 12, true, L.IsRtl ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft), 0, row);
            c.Margin = new Padding(4, 6, 4, 6);
            t.Controls.Add(c, 1, row);
        }

        private void Ok()
        {
            // -1 is the result for unparseable text, so both bad input and negative amounts are
            // refused; zero is accepted.
            decimal amount = Fmt.ParseMoney(_amount.Text, -1);
            if (amount < 0)
            {
                BigMsg.Info(this, L.T("tax_bad_amount"));
                return;
            }
            TaxSettlement s = _s.Copy();
            // Dates are cut to whole days before validation.
            s.From = _from.Value.Date;
            s.To = _to.Value.Date;
            s.PaidOn = _paid.Value.Date;
            s.Amount = Money.ToPiastres(amount);
            s.Reference = _ref.Text;
            s.Note = _note.Text;

            TaxSettlement clash;
            // A new filing (no Id) passes null; an edit passes its own Id along with the stored
            // list.
            string err = TaxSettlements.Validate(TaxStore.Load(), s, Host.Clock.Today, string.IsNullOrEmpty(_s.Id) ? null : _s.Id, out clash);
            if (err.Length > 0)
            {
                // Explain adds the clashing period's dates when the error is an overlap.
                BigMsg.Info(this, TaxStore.Explain(err, clash));
                return;
            }
            _s = s;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Carries the refresh choice out of Ask alongside the returned settlement.
        /// </summary>
        public sealed class Result { public bool Refresh; }
    }
}
