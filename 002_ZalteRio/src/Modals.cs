/*
 * Two modal dialogs: one asks for a discount on an amount and one splits a bill between cash and
 * card. Each has a static Ask that builds the form, shows it modally, reads its public result
 * fields and disposes it. In each form two text boxes are linked, so an edit in one rewrites the
 * other. A per-form _sync flag stops the rewrite from echoing back. Validation happens only in
 * Accept, which keeps the dialog open on bad input and sets DialogResult only when the values
 * pass.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // The little popups: custom discount and split payment.

    public class DiscountForm : Form
    {
        /// <summary>Asks for an amount to take off. null on cancel.</summary>
        public static decimal? Ask(IWin32Window owner, string title, decimal baseAmount, decimal current)
        {
            // The form is disposed when the using block ends, after Result has been read. Escape,
            // Cancel or any other non-OK close gives null. The no-discount button returns OK with
            // Result 0, so callers can tell "remove the discount" apart from "cancelled".
            using (var f = new DiscountForm(title, baseAmount, current))
                return f.ShowDialog(owner) == DialogResult.OK ? f.Result : (decimal?)null;
        }

        private readonly TextBox _amount;
        private readonly TextBox _percent;
        private readonly decimal _base;
        /// <summary>
        /// Set while one handler writes into the other box, so that box's TextChanged returns at
        /// once instead of writing back and looping.
        /// </summary>
        private bool _sync;            // guards the two-way link
        /// <summary>
        /// Set only by Accept or by the no-discount button.
        /// </summary>
        public decimal Result;

        private DiscountForm(string title, decimal baseAmount, decimal current)
        {
            _base = baseAmount;

            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(520, 400);
            Padding = new Padding(16);

            var root = Ui.Table(2, 6);
            Ui.Cols(root, 150f, -100f);
            Ui.Rows(root, 50f, 34f, 56f, 56f, 64f, -100f);

            var title1 = Ui.Lbl(title, 16f, true, ContentAlignment.MiddleCenter);
            root.Controls.Add(title1, 0, 0);
            root.SetColumnSpan(title1, 2);

            var on = Ui.Lbl(L.T("discount_on", Fmt.MoneyCur(baseAmount)),
                            11f, false, ContentAlignment.MiddleCenter);
            on.ForeColor = Ui.Gray;
            root.Controls.Add(on, 0, 1);
            root.SetColumnSpan(on, 2);

            // Direction is handled per-box: each new text fills the OTHER one.
            root.Controls.Add(Ui.Lbl(L.T("discount_amount"), 13f, false, ContentAlignment.MiddleLeft), 0, 2);
            // The text is set before the handler is attached, so an existing discount does not
            // fill the percent box at start.
            _amount = Num(current > 0 ? Fmt.Money(current) : "");
            _amount.TextChanged += delegate
            {
                if (_sync) return;
                _sync = true;
                decimal a = Fmt.ParseMoney(_amount.Text, 0);
                // Example: base 300 and amount 10 give 10/300*100 = 3.333…, which shows as "3.33".
                // A blank, zero or negative amount, or a zero base, empties the percent box.
                _percent.Text = _base > 0 && a > 0 ? (a / _base * 100).ToString("0.##", Fmt.Inv) : "";
                _sync = false;
            };
            root.Controls.Add(WithPad(_amount, true), 1, 2);

            root.Controls.Add(Ui.Lbl(L.T("discount_percent"), 13f, false, ContentAlignment.MiddleLeft), 0, 3);
            _percent = Num("");
            _percent.TextChanged += delegate
            {
                if (_sync) return;
                _sync = true;
                decimal p = Fmt.ParseMoney(_percent.Text, 0);
                // Example: base 80 and 15 percent give 12, passed through Money.Round. The percent
                // is not capped here, so 150 percent fills an amount above the base, and Accept
                // rejects that amount.
                _amount.Text = p > 0 ? Fmt.Money(Money.Round(_base * p / 100)) : "";
                _sync = false;
            };
            root.Controls.Add(WithPad(_percent, false), 1, 3);

            // Quick percentages.
            var qrow = new FlowLayoutPanel { Dock = DockStyle.Fill, RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No };
            // Each quick button only writes the percent box, and that box's handler then fills the
            // amount.
            foreach (int pct in new[] { 5, 10, 15, 20, 25, 50 })
            {
                int p = pct;
                var b = Ui.Btn(pct.ToString(Fmt.Inv) + "%", 12f, Ui.LightGray, Ui.Text,
                               delegate { _percent.Text = p.ToString(Fmt.Inv); });
                b.Size = new Size(70, 48);
                qrow.Controls.Add(b);
            }
            root.Controls.Add(qrow, 0, 4);
            root.SetColumnSpan(qrow, 2);

            var btns = Ui.Table(3, 1);
            Ui.Cols(btns, -40f, -30f, -30f);
            var ok = Ui.Btn(L.T("ok"), 15f, Ui.Green, Color.White, delegate { Accept(); });
            ok.Dock = DockStyle.Fill;
            var none = Ui.Btn(L.T("no_discount"), 12f, Ui.Orange, Color.White,
                              delegate { Result = 0; DialogResult = DialogResult.OK; });
            none.Dock = DockStyle.Fill;
            var cancel = Ui.Btn(L.T("cancel"), 15f, Ui.Gray, Color.White,
                                delegate { DialogResult = DialogResult.Cancel; });
            cancel.Dock = DockStyle.Fill;
            btns.Controls.Add(ok, 0, 0); btns.Controls.Add(none, 1, 0); btns.Controls.Add(cancel, 2, 0);
            root.Controls.Add(btns, 0, 5);
            root.SetColumnSpan(btns, 2);

            Controls.Add(root);
            // The form has no border, so Escape (CancelButton) and Enter (AcceptButton, which runs
            // Accept) are the keyboard ways to close it.
            CancelButton = cancel;
            AcceptButton = ok;
        }

        private static TextBox Num(string v)
        {
            return new TextBox { Font = Ui.F(16f, false), Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.No, Text = v };
        }

        /// <summary>
        /// Puts the box next to a "123" button that opens NumPad. The money flag chooses the pad
        /// title and whether the value is written as money or as a plain percent.
        /// </summary>
        private Control WithPad(TextBox box, bool money)
        {
            var t = Ui.Table(2, 1);
            Ui.Cols(t, -100f, 70f);
            t.Controls.Add(box, 0, 0);
            var open = Ui.Btn("123", 11f, Ui.LightGray, Ui.Text, delegate
            {
                decimal? v = NumPad.Ask(this, money ? L.T("discount_amount") : L.T("discount_percent"),
                                        "", true, null, 0);
                // Writing box.Text fires that box's TextChanged, so a value from the pad also
                // updates the linked box.
                if (v != null) box.Text = money ? Fmt.Money(v.Value) : v.Value.ToString("0.##", Fmt.Inv);
            });
            open.Dock = DockStyle.Fill;
            t.Controls.Add(open, 1, 0);
            return t;
        }

        private void Accept()
        {
            // A negative parsed amount becomes 0. An amount above the base shows a message and
            // leaves the dialog open.
            decimal a = Money.Round(Fmt.ParseMoney(_amount.Text, 0));
            if (a < 0) a = 0;
            if (a > _base)
            {
                BigMsg.Info(this, L.T("discount_too_big"));
                return;
            }
            // A discount over the limit needs a manager.
            int limit = Store.Settings.GetInt("discount_max_percent", 10);
            if (_base > 0 && a / _base * 100 > limit && !Perms.Can("discount_over")
                && !LoginForm.Elevate(this, L.T("approve_discount", Fmt.Money(a))))
                return;
            Result = a;
            DialogResult = DialogResult.OK;
        }
    }

    // ---------------------------------------------- split payment

    public class SplitPayForm : Form
    {
        /// <summary>Asks how a bill is split across tenders. false on cancel.</summary>
        public static bool Ask(IWin32Window owner, decimal total, out decimal cash, out decimal card)
        {
            // The out values are set first, so a cancelled dialog hands back zeros.
            cash = 0;
            card = 0;
            using (var f = new SplitPayForm(total))
            {
                if (f.ShowDialog(owner) != DialogResult.OK) return false;
                cash = f.Cash;
                card = f.Card;
                return true;
            }
        }

        private readonly TextBox _cash;
        private readonly TextBox _card;
        private readonly decimal _total;
        private readonly Label _left;
        /// <summary>
        /// Same echo guard as in DiscountForm.
        /// </summary>
        private bool _sync;
        public decimal Cash;
        public decimal Card;

        private SplitPayForm(decimal total)
        {
            _total = total;

            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(520, 360);
            Padding = new Padding(16);

            var root = Ui.Table(2, 6);
            Ui.Cols(root, 150f, -100f);
            Ui.Rows(root, 50f, 40f, 58f, 58f, 40f, -100f);

            var title = Ui.Lbl(L.T("split_title"), 16f, true, ContentAlignment.MiddleCenter);
            root.Controls.Add(title, 0, 0);
            root.SetColumnSpan(title, 2);

            var tot = Ui.Lbl(L.T("total") + ": " + Fmt.MoneyCur(total), 13f, true, ContentAlignment.MiddleCenter);
            root.Controls.Add(tot, 0, 1);
            root.SetColumnSpan(tot, 2);

            // The two boxes link: changing one fills the other with the rest.
            root.Controls.Add(Ui.Lbl(L.T("cash_part"), 13f, false, ContentAlignment.MiddleLeft), 0, 2);
            _cash = Num("");
            // Card becomes total minus cash, floored at 0. Example: total 50 and cash 20 give card
            // 30; cash 70 gives card 0, and the label then shows 20 change. Update_ runs after
            // _sync is cleared, once per user edit, because the partner's handler returned early.
            _cash.TextChanged += delegate
            {
                if (_sync) return;
                _sync = true;
                decimal c = Fmt.ParseMoney(_cash.Text, 0);
                _card.Text = Fmt.Money(Math.Max(0, _total - c));
                _sync = false;
                Update_();
            };
            root.Controls.Add(WithPad(_cash, L.T("cash_part")), 1, 2);

            root.Controls.Add(Ui.Lbl(L.T("card_part"), 13f, false, ContentAlignment.MiddleLeft), 0, 3);
            // Card starts at the full total and cash starts empty. This handler is not attached
            // yet, so cash is not filled. The Update_ call at the end of the constructor sees 0 +
            // total and shows the check mark.
            _card = Num(Fmt.Money(total));        // default everything on the card
            _card.TextChanged += delegate
            {
                if (_sync) return;
                _sync = true;
                decimal cd = Fmt.ParseMoney(_card.Text, 0);
                _cash.Text = Fmt.Money(Math.Max(0, _total - cd));
                _sync = false;
                Update_();
            };
            root.Controls.Add(WithPad(_card, L.T("card_part")), 1, 3);

            _left = Ui.Lbl("", 11f, false, ContentAlignment.MiddleCenter);
            _left.ForeColor = Ui.Gray;
            root.Controls.Add(_left, 0, 4);
            root.SetColumnSpan(_left, 2);

            var btns = Ui.Table(2, 1);
            Ui.Cols(btns, -55f, -45f);
            var ok = Ui.Btn(L.T("ok"), 15f, Ui.Green, Color.White, delegate { Accept(); });
            ok.Dock = DockStyle.Fill;
            var cancel = Ui.Btn(L.T("cancel"), 15f, Ui.Gray, Color.White,
                                delegate { DialogResult = DialogResult.Cancel; });
            cancel.Dock = DockStyle.Fill;
            btns.Controls.Add(ok, 0, 0); btns.Controls.Add(cancel, 1, 0);
            root.Controls.Add(btns, 0, 5);
            root.SetColumnSpan(btns, 2);

            Controls.Add(root);
            CancelButton = cancel;
            AcceptButton = ok;
            Update_();
        }

        private static TextBox Num(string v)
        {
            return new TextBox { Font = Ui.F(16f, false), Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.No, Text = v };
        }

        private Control WithPad(TextBox box, string title)
        {
            var t = Ui.Table(2, 1);
            Ui.Cols(t, -100f, 70f);
            t.Controls.Add(box, 0, 0);
            var open = Ui.Btn("123", 11f, Ui.LightGray, Ui.Text, delegate
            {
                // The pad shows the bill total as a hint and offers 10, 20, 50, 100 and 200 as
                // quick values.
                decimal? v = NumPad.Ask(this, title, L.T("total") + ": " + Fmt.MoneyCur(_total), true,
                    new decimal[] { 10, 20, 50, 100, 200 }, 0);
                if (v != null) box.Text = Fmt.Money(v.Value);
            });
            open.Dock = DockStyle.Fill;
            t.Controls.Add(open, 1, 0);
            return t;
        }

        /// <summary>
        /// diff is cash + card − total. Example: total 50, cash 30 and card 10 give −10, so
        /// split_short shows 10. A positive diff shows as change, and exactly 0 shows a check mark.
        /// </summary>
        private void Update_()
        {
            decimal c = Fmt.ParseMoney(_cash.Text, 0), d = Fmt.ParseMoney(_card.Text, 0);
            decimal diff = c + d - _total;
            _left.Text = diff == 0 ? "✓"
                       : diff < 0 ? L.T("split_short", Fmt.MoneyCur(-diff))
                       : L.T("split_change", Fmt.MoneyCur(diff));
        }

        private void Accept()
        {
            // Refuses negative parts and a sum below the total. Cash may go over its share,
            // because the excess is change, but card may not. Example with total 50: cash 60 and
            // card 0 is accepted, while cash 0 and card 60 is refused.
            decimal c = Fmt.ParseMoney(_cash.Text, 0), d = Fmt.ParseMoney(_card.Text, 0);
            if (c < 0 || d < 0 || c + d < _total)
            {
                BigMsg.Info(this, L.T("not_enough"));
                return;
            }
            // Only as much goes on the card as the customer owes - the rest
            // is change.
            if (d > _total)
            {
                BigMsg.Info(this, L.T("split_card_too_big"));
                return;
            }
            Cash = c;
            Card = d;
            DialogResult = DialogResult.OK;
        }
    }
}
