/*
 * Shows one customer's stamp card. Fill reads the stamp rules and history from Store and works out
 * the card state with StampCard.State at the host clock's time. It then redraws the list, the
 * header and the sub line from that state. Redeem and Adjust each change the stamps through Store
 * and then call Fill, so the view is rebuilt from a fresh read. Open ignores a null customer, and
 * it logs and shows any exception from building or showing the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // one customer's stamp card and its history
    public class StampCardForm : Form
    {
        /// <summary>
        /// _root is kept so Fill can resize the sub line's row.
        /// </summary>
        Customer _c; ListView _lv; Label _head, _sub; Button _redeem; TableLayoutPanel _root;

        public static void Open(IWin32Window owner, Customer c)
        {
            if (c == null) return;
            try { using (var f = new StampCardForm(c)) f.ShowDialog(owner); }
            catch (Exception e) { Store.Log(e); BigMsg.Error(owner, e.Message, e); }
        }

        public StampCardForm(Customer c)
        {
            _c = c;
            Ui.Setup(this, false); ClientSize = new Size(940, 600);
            Text = L.T("stp_card_title") + " - " + c.Name;
            Padding = new Padding(12);

            var root = Ui.Table(1, 4);
            // Row 1 starts 34 high, and Fill resizes it to fit the wrapped sub line.
            Ui.Rows(root, 56, 34, -100, 70);
            _root = root;
            _head = Ui.Lbl("", 18f, true, ContentAlignment.MiddleCenter);
            // Under the Fresh look the header text colour comes from Ui.On for the blue
            // background; otherwise it is white.
            _head.BackColor = Ui.Blue; _head.ForeColor = Ui.Fresh ? Ui.On(Ui.Blue) : Color.White;
            root.Controls.Add(_head, 0, 0);
            _sub = Ui.Lbl("", 11f, false, ContentAlignment.MiddleCenter);
            _sub.ForeColor = Ui.Gray;
            root.Controls.Add(_sub, 0, 1);

            _lv = Ui.BigList(12.5f, 34);
            _lv.Columns.Add(L.T("stp_h_when"), 150);
            _lv.Columns.Add(L.T("stp_h_what"), 460);
            _lv.Columns.Add(L.T("stp_h_count"), 100, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("stf_h_note"), 150, HorizontalAlignment.Center);
            root.Controls.Add(_lv, 0, 2);

            var line = Ui.Table(4, 1);
            Ui.Cols(line, 260, 240, -100, 200);
            _redeem = Ui.Btn(L.T("stp_till_redeem"), 14f, Ui.Green, Color.White, (s, a) => Redeem());
            _redeem.Dock = DockStyle.Fill; _redeem.Margin = new Padding(0, 10, 10, 0);
            line.Controls.Add(_redeem, 0, 0);
            var adj = Ui.Btn(L.T("stp_adjust"), 14f, Ui.Orange, Color.White, (s, a) => Adjust());
            adj.Dock = DockStyle.Fill; adj.Margin = new Padding(0, 10, 10, 0);
            line.Controls.Add(adj, 1, 0);
            var close = Ui.Btn(L.T("close"), 14f, Ui.Gray, Color.White, (s, a) => Close());
            close.Dock = DockStyle.Fill; close.Margin = new Padding(10, 10, 0, 0);
            line.Controls.Add(close, 3, 0);
            root.Controls.Add(line, 0, 3);

            Controls.Add(root);
            CancelButton = close;
            Fill();
            // The scroll to the newest entry runs again once the window is on screen.
            Shown += (s, a) => { if (_lv.Items.Count > 0) _lv.Items[_lv.Items.Count - 1].EnsureVisible(); };
        }

        // a blank reward falls back to the localised default, so the line
        // always says something
        static string Reward(StampRules r)
        {
            return Fmt.IsBlank(r.Reward) ? L.T("stp_reward_default") : r.Reward;
        }

        void Fill()
        {
            var rules = Store.StampRulesOf();
            var all = Store.StampHistory(_c.Id);
            // The state gives progress, how many rewards are ready, redeemed counts and the next
            // expiry. Everything below is drawn from it.
            var st = StampCard.State(all, rules.Needed, rules.ExpiryDays, Host.Clock.Now);
            _lv.BeginUpdate(); _lv.Items.Clear();
            var lvc = L.For(L.Locale);
            foreach (var e in StampCard.Sorted(all))
            {
                var it = new ListViewItem(e.Time.ToString("yyyy-MM-dd HH:mm", Fmt.Inv));
                it.SubItems.Add(StampCard.Describe(e, lvc));
                // Positive counts get a plus, as in +3. Negative counts keep their minus, and zero
                // shows as 0.
                it.SubItems.Add((e.Count > 0 ? "+" : "") + e.Count.ToString(Fmt.Inv));
                it.SubItems.Add(e.By ?? "");
                // A redemption shows orange, any other removal shows red, and zero or added stamps
                // show green.
                it.ForeColor = e.Count < 0 ? (e.Kind == "REDEEM" ? Ui.OrangeText : Ui.Red) : Ui.GreenText;
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
            if (_lv.Items.Count > 0) _lv.Items[_lv.Items.Count - 1].EnsureVisible();
            // The header shows progress against the number needed. The ready text is added only
            // when at least one reward is ready.
            string head = Loyalty.Iso(_c.Name) + "  —  " + L.T("stp_till_have", st.Progress, st.Needed);
            if (st.Ready > 0) head += "  ·  " + L.T("stp_till_ready", Reward(rules));
            _head.Text = head;
            string who = (Fmt.IsBlank(_c.Phone) ? "" : _c.Phone + "  ·  ")
                + L.T("stp_set_example", rules.Needed, Reward(rules));
            if (st.Redeemed > 0) who += "  ·  " + L.T("stp_card_redeemed", st.Redeemed);
            // The expiry note is added only when some stamps are due to expire.
            if (st.NextExpiryCount > 0) who += "  ·  " + L.T("stp_card_expire", st.NextExpiryCount, st.NextExpiry.ToString("yyyy-MM-dd", Fmt.Inv));
            // the line wraps long text, so size the strip to whatever it took
            _sub.Text = who;
            // The width is never below 100. The row is at least 34 high, so a measured height of
            // 40 gives a row of 46.
            var sz = TextRenderer.MeasureText(who, _sub.Font,
                new Size(Math.Max(100, ClientSize.Width - Padding.Horizontal - 8), int.MaxValue), TextFormatFlags.WordBreak);
            _root.RowStyles[1] = new RowStyle(SizeType.Absolute, Math.Max(34, sz.Height + 6));
            // Redeem can be clicked only while a reward is ready.
            _redeem.Enabled = st.Ready > 0;
        }

        void Redeem()
        {
            // Redeeming needs the discount_over permission.
            if (!Ui.Require(this, "discount_over")) return;
            try
            {
                string why;
                int gone = Store.RedeemStamps(_c, out why);
                // When nothing was redeemed, the reason key or stp_err_not_full is shown and the
                // card is still refreshed.
                if (gone <= 0)
                {
                    BigMsg.Info(this, L.T(why.Length > 0 ? why : "stp_err_not_full"));
                    Fill(); return;
                }
                // The card is refreshed before the message, so the card behind it already shows
                // the new count.
                Fill();
                BigMsg.Info(this, L.T("stp_desk_redeem_ok", gone, Reward(Store.StampRulesOf())));
            }
            catch (Exception e) { Store.Log(e); BigMsg.Error(this, e.Message, e); }
        }

        void Adjust()
        {
            // Only an admin may adjust. Cancelling the ask dialog leaves the stamps untouched.
            if (!Ui.RequireAdmin(this)) return;
            int count; string note;
            if (!StampAdjustForm.Ask(this, _c, out count, out note)) return;
            try { Store.AdjustStamps(_c, count, note); Fill(); }
            catch (Exception e) { Store.Log(e); BigMsg.Error(this, e.Message, e); }
        }
    }
}
