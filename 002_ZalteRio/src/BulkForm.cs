/*
 * Two modal dialogs for acting on ticked products. BulkForm shows a grid of buttons, and each
 * button stores its action code before closing the form; Ask returns that code after ShowDialog.
 * PriceChangeForm collects three choices: percent or amount, increase or decrease, and a rounding
 * step. Every radio change and text edit reruns Preview, which passes one sample price through the
 * same static Adjust that callers use to apply the change. Its Ask reads the controls back after
 * the dialog closes but before the form is disposed, and returns whether Apply was accepted.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Picks what a bulk action does to the ticked products.</summary>
    public class BulkForm : Form
    {
        /// <summary>
        /// Action codes that Ask can return; -1 means the dialog closed without a choice. The grid
        /// places them in its own order, so the numbers say nothing about position.
        /// </summary>
        public const int Move = 0, Show = 1, Hide = 2, CookOn = 3, CookOff = 4,
            Price = 5, Price2 = 6, Delete = 7, EditSel = 8, GenBarcodes = 9;
        /// <summary>
        /// Passes missingBarcodes as 0, so this overload never offers the barcode generator.
        /// </summary>
        public static int Ask(IWin32Window owner, int count, bool priceTiers)
        {
            return Ask(owner, count, priceTiers, 0);
        }
        /// <summary>missingBarcodes offers the bulk barcode generator when any
        /// of the ticked items has none; 0 hides it.</summary>
        public static int Ask(IWin32Window owner, int count, bool priceTiers,
            int missingBarcodes)
        {
            // ShowDialog blocks until some button calls Close; _result is read before the using
            // block disposes the form.
            using (BulkForm f = new BulkForm(count, priceTiers, missingBarcodes))
            {
                f.ShowDialog(owner);
                return f._result;
            }
        }
        /// <summary>Builds the form without showing it.</summary>
        public static BulkForm ForShot(int count, bool priceTiers, int missingBarcodes)
        {
            return new BulkForm(count, priceTiers, missingBarcodes);
        }

        /// <summary>
        /// Stays -1 unless an Item button overwrites it; Cancel and Escape close without touching
        /// it.
        /// </summary>
        private int _result = -1;
        private BulkForm(int count, bool priceTiers, int missingBarcodes)
        {
            Ui.Setup(this);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            Padding = new Padding(16);
            TableLayoutPanel all = Ui.Table(1, 3);
            Ui.Rows(all, 50, -100, 56);
            all.Controls.Add(Ui.Lbl(L.T("bulk_title", count), 16f, true,
                ContentAlignment.MiddleCenter), 0, 0);

            // A fixed 2×5 grid, so when priceTiers is false or no barcodes are missing, cells
            // (1,1) and (0,4) stay empty and the other buttons keep their places.
            TableLayoutPanel grid = Ui.Table(2, 5);
            Ui.Cols(grid, -50, -50);
            Ui.Rows(grid, -20, -20, -20, -20, -20);
            grid.Controls.Add(Item(L.T("bulk_edit"), Ui.Green, EditSel), 0, 0);
            grid.Controls.Add(Item(L.T("bulk_move"), Ui.Blue, Move), 1, 0);
            grid.Controls.Add(Item(L.T("bulk_price"), Ui.Blue, Price), 0, 1);
            if (priceTiers)
                grid.Controls.Add(Item(L.T("bulk_price2"), Ui.Dark, Price2), 1, 1);
            grid.Controls.Add(Item(L.T("bulk_show"), Ui.Green, Show), 0, 2);
            grid.Controls.Add(Item(L.T("bulk_hide"), Ui.Gray, Hide), 1, 2);
            grid.Controls.Add(Item(L.T("bulk_cook_on"), Ui.Orange, CookOn), 0, 3);
            grid.Controls.Add(Item(L.T("bulk_cook_off"), Ui.Orange, CookOff), 1, 3);
            // For example, missingBarcodes 3 shows the generator with 3 in its label; 0 or a
            // negative count leaves the cell empty.
            if (missingBarcodes > 0)
                grid.Controls.Add(Item(L.T("bcgen_bulk_n", missingBarcodes),
                    Ui.Dark, GenBarcodes), 0, 4);
            grid.Controls.Add(Item(L.T("bulk_delete"), Ui.Red, Delete), 1, 4);
            all.Controls.Add(grid, 0, 1);

            Button cancel = Ui.Btn(L.T("cancel"), 13f, Ui.Gray, Color.White,
                delegate { Close(); });
            cancel.Dock = DockStyle.Fill;
            all.Controls.Add(cancel, 0, 2);
            Controls.Add(all);
            ClientSize = new Size(600, 480);
            // Escape clicks cancel, which closes with _result still -1.
            CancelButton = cancel;
        }

        /// <summary>
        /// Each delegate captures its own code, so a click records that code and then closes, which
        /// ends ShowDialog inside Ask.
        /// </summary>
        private Button Item(string text, Color color, int code)
        {
            Button b = Ui.Btn(text, 12f, color, Color.White, delegate {
                _result = code;
                Close();
            });
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(4);
            return b;
        }
    }

    /// <summary>Adjusts selected prices: ±percent or ±amount, optional
    /// rounding.</summary>
    public class PriceChangeForm : Form
    {
        /// <summary>
        /// Radio buttons exclude each other only within their container, so each pair gets its own
        /// panel and the four rounding options share one row.
        /// </summary>
        private readonly RadioButton _pct, _amt, _inc, _dec;
        private readonly RadioButton _r0, _r25, _r50, _r1;
        private readonly TextBox _value;
        private readonly Label _preview;
        private readonly decimal _sample;
        /// <summary>
        /// Set only by Apply after a positive value, so any other way of closing leaves it false.
        /// </summary>
        private bool _ok;

        /// <summary>
        /// The out values are filled even after a cancel, so callers must check the returned bool
        /// first. delta is signed, with decrease negating it.
        /// </summary>
        public static bool Ask(IWin32Window owner, string title, decimal sample,
            bool percentOnly, out bool percent, out decimal delta, out decimal step)
        {
            using (PriceChangeForm f = new PriceChangeForm(title, sample, percentOnly))
            {
                f.ShowDialog(owner);
                percent = f._pct.Checked;
                // The text is parsed again here instead of being kept from Apply, which has
                // already required it to parse above zero.
                decimal v = Fmt.ParseMoney(f._value.Text);
                delta = f._dec.Checked ? -v : v;
                step = f.Step;
                return f._ok;
            }
        }

        /// <summary>Applies one adjustment, rounding and never going negative.</summary>
        public static decimal Adjust(decimal price, bool percent, decimal delta,
            decimal step)
        {
            // Example: price 7.30 at +10 percent gives 8.03; with step 0.5 that is 16.06 steps,
            // which rounds to 16 and gives 8.00.
            decimal v = percent
                ? price * (1 + delta / 100m)
                : price + delta;
            // A step of 0 skips this. Halves round away from zero: 8.25 with step 0.5 is 16.5
            // steps, which becomes 17 and gives 8.50.
            if (step > 0) v = Math.Round(v / step, 0, MidpointRounding.AwayFromZero) * step;
            v = Math.Round(v, 2, MidpointRounding.AwayFromZero);
            // An amount cut larger than the price, such as 2.00 minus 5.00, is clamped to 0
            // instead of −3.00.
            return v < 0 ? 0 : v;
        }

        /// <summary>
        /// The first checked option wins. "None" (_r0) maps to 0, which Adjust treats as no
        /// rounding. At start 0.25 is checked.
        /// </summary>
        private decimal Step
        {
            get { return _r25.Checked ? 0.25m : _r50.Checked ? 0.5m
                         : _r1.Checked ? 1m : 0; }
        }

        private PriceChangeForm(string title, decimal sample, bool percentOnly)
        {
            _sample = sample;
            Ui.Setup(this);
            Text = title;
            BackColor = Ui.Panel;
            Padding = new Padding(16);
            TableLayoutPanel all = Ui.Table(2, 6);
            Ui.Cols(all, 150, -100);
            Ui.Rows(all, 48, 48, 48, 48, 44, 64);

            // One handler is shared by every radio and by the text box, so the preview follows
            // each input.
            EventHandler recalc = delegate { Preview(); };
            _pct = Radio(L.T("price_by_percent"), true, recalc);
            _amt = Radio(L.T("price_by_amount"), false, recalc);
            // Reuses the bulk-button label minus its trailing ellipsis.
            all.Controls.Add(Ui.Lbl(L.T("bulk_price").TrimEnd('…'), 13f,
                false, ContentAlignment.MiddleLeft), 0, 0);
            // With percentOnly, _amt is never placed, so _pct stays checked and Ask always reports
            // percent.
            all.Controls.Add(Pair(_pct, percentOnly ? null : _amt), 1, 0);

            _inc = Radio(L.T("price_increase"), true, recalc);
            _dec = Radio(L.T("price_decrease"), false, recalc);
            all.Controls.Add(Ui.Lbl("±", 13f, false, ContentAlignment.MiddleLeft), 0, 1);
            all.Controls.Add(Pair(_inc, _dec), 1, 1);

            _value = new TextBox();
            _value.Font = Ui.F(14f);
            // Keeps digits left-to-right whatever the form's RightToLeft setting is.
            _value.RightToLeft = RightToLeft.No;
            _value.Dock = DockStyle.Fill;
            _value.TextChanged += recalc;
            TableLayoutPanel vrow = Ui.Table(2, 1);
            Ui.Cols(vrow, -100, 70);
            vrow.Controls.Add(_value, 0, 0);
            Button keypad = Ui.Btn("123", 11f, Ui.LightGray, Ui.Text, delegate {
                // A null result means the keypad was cancelled. Writing through Fmt.Money gives
                // text that ParseMoney reads back, and setting Text fires TextChanged, which
                // refreshes the preview.
                decimal? v = NumPad.Ask(this, title, "", true, null);
                if (v.HasValue) _value.Text = Fmt.Money(v.Value);
            });
            keypad.Dock = DockStyle.Fill;
            vrow.Controls.Add(keypad, 1, 0);
            all.Controls.Add(Ui.Lbl(L.T("price_value"), 13f, false, ContentAlignment.MiddleLeft), 0, 2);
            all.Controls.Add(vrow, 1, 2);

            _r0 = Radio(L.T("price_round_none"), false, recalc);
            _r25 = Radio("0.25", true, recalc);
            _r50 = Radio("0.5", false, recalc);
            _r1 = Radio("1", false, recalc);
            TableLayoutPanel rrow = Ui.Table(4, 1);
            Ui.Cols(rrow, -25, -25, -25, -25);
            rrow.Controls.Add(_r0, 0, 0);
            rrow.Controls.Add(_r25, 1, 0);
            rrow.Controls.Add(_r50, 2, 0);
            rrow.Controls.Add(_r1, 3, 0);
            all.Controls.Add(Ui.Lbl(L.T("price_round"), 13f, false, ContentAlignment.MiddleLeft), 0, 3);
            all.Controls.Add(rrow, 1, 3);

            _preview = Ui.Lbl("", 12f, false, ContentAlignment.MiddleLeft);
            _preview.ForeColor = Ui.Gray;
            all.Controls.Add(_preview, 0, 4);
            all.SetColumnSpan(_preview, 2);

            TableLayoutPanel bar = Ui.Table(2, 1);
            Ui.Cols(bar, -50, -50);
            bar.Margin = new Padding(0, 8, 0, 0);
            Button ok = Ui.Btn(L.T("apply"), 14f, Ui.Green, Color.White, delegate {
                // The direction comes from the radios, so the magnitude must parse to more than
                // zero.
                if (Fmt.ParseMoney(_value.Text) <= 0)
                {
                    BigMsg.Info(this, L.T("price_value_needed"));
                    return;
                }
                _ok = true;
                Close();
            });
            ok.Dock = DockStyle.Fill;
            Button cancel = Ui.Btn(L.T("cancel"), 14f, Ui.Gray, Color.White,
                delegate { Close(); });
            cancel.Dock = DockStyle.Fill;
            bar.Controls.Add(ok, 0, 0);
            bar.Controls.Add(cancel, 1, 0);
            all.Controls.Add(bar, 0, 5);
            all.SetColumnSpan(bar, 2);

            Controls.Add(all);
            ClientSize = new Size(560, 340);
            CancelButton = cancel;
            AcceptButton = ok;
            // Earlier handler calls did nothing (see Preview), so this fills the preview for the
            // first time.
            Preview();
        }

        /// <summary>
        /// The handler is attached after Checked is set, so the initial state fires nothing.
        /// </summary>
        private static RadioButton Radio(string text, bool on, EventHandler changed)
        {
            RadioButton r = new RadioButton {
                Text = text, Font = Ui.F(12f),
                Checked = on, Dock = DockStyle.Fill
            };
            r.CheckedChanged += changed;
            return r;
        }

        /// <summary>
        /// Gives the two controls their own panel, which also makes two radios an exclusive group.
        /// A null b leaves the second cell empty.
        /// </summary>
        private static Control Pair(Control a, Control b)
        {
            TableLayoutPanel p = Ui.Table(2, 1);
            Ui.Cols(p, -50, -50);
            p.Controls.Add(a, 0, 0);
            if (b != null) p.Controls.Add(b, 1, 0);
            return p;
        }

        private void Preview()
        {
            // Handlers can fire while the constructor is still adding controls; until both fields
            // exist this does nothing.
            if (_preview == null || _r1 == null) return;
            decimal v = Fmt.ParseMoney(_value.Text);
            // Signs the value the same way Ask does, so the previewed price matches what gets
            // applied.
            decimal delta = _dec.Checked ? -v : v;
            _preview.Text = L.T("price_preview", Fmt.Money(_sample),
                Fmt.Money(Adjust(_sample, _pct.Checked, delta, Step)));
        }
    }
}
