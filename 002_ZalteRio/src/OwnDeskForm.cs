/*
 * Shows the owner a summary of one period's trade. The header buttons set _from and _to and call
 * Fill, as do the Refresh button and F5. Fill asks OwnDesk for the figures and rebuilds
 * everything: the period label, ten tiles, the cashier list, the first 50 product lines and an
 * hourly bar chart. The form opens on today's figures and is shown modally through Open, which
 * first checks whether the owner's desk is allowed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>The owner's desk (OwnDesk): a period picked with a button, its figures in
    /// tiles, who sold what, the best sellers and the day's hours.</summary>
    public class OwnDeskForm : Form
    {
        readonly Label _period;
        readonly TableLayoutPanel _tiles;
        readonly ListView _cashiers;
        readonly ListView _products;
        readonly BarChart _hours;
        /// <summary>
        /// Both ends of the range start at today, so the first Fill shows the current day.
        /// </summary>
        DateTime _from = DateTime.Today, _to = DateTime.Today;

        public static void Open(IWin32Window owner)
        {
            // If the desk is not allowed, Open returns silently and no form is built.
            if (!OwnDesk.Allowed) return;
            using (OwnDeskForm f = new OwnDeskForm())
                f.ShowDialog(owner);
        }

        public OwnDeskForm()
        {
            Ui.Setup(this, true);
            Text = L.T("own_title");
            BackColor = Ui.Panel;
            ClientSize = new Size(1100, 720);
            Padding = new Padding(12);

            TableLayoutPanel root = Ui.Table(1, 4);
            Ui.Rows(root, 56f, 190f, -100f, 60f);

            TableLayoutPanel head = Ui.Table(6, 1);
            Ui.Cols(head, 150f, 150f, 150f, 150f, -100f, 0f);
            // Each button captures its dates when the form is built. If the form stays open past
            // midnight, "Today" still means the day it was opened.
            head.Controls.Add(PeriodBtn(L.T("today"), DateTime.Today, DateTime.Today), 0, 0);
            head.Controls.Add(PeriodBtn(L.T("yesterday"), DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1)), 1, 0);
            head.Controls.Add(PeriodBtn(L.T("this_week"), LocalDay.WeekStart(DateTime.Today), DateTime.Today), 2, 0);
            head.Controls.Add(PeriodBtn(L.T("this_month"), new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today), 3, 0);
            _period = Ui.Lbl("", 13f, true, ContentAlignment.MiddleCenter);
            head.Controls.Add(_period, 4, 0);
            root.Controls.Add(head, 0, 0);

            _tiles = Ui.Table(5, 2);
            Ui.Cols(_tiles, -20f, -20f, -20f, -20f, -20f);
            Ui.Rows(_tiles, -50f, -50f);
            root.Controls.Add(_tiles, 0, 1);

            TableLayoutPanel lists = Ui.Table(3, 1);
            Ui.Cols(lists, -30f, -35f, -35f);
            _cashiers = Ui.BigList(11f, 30);
            _cashiers.Columns.Add(L.T("cashier"), 150);
            _cashiers.Columns.Add(L.T("receipts"), 80, HorizontalAlignment.Center);
            _cashiers.Columns.Add(L.T("sales_total"), 110, HorizontalAlignment.Center);
            lists.Controls.Add(_cashiers, 0, 0);
            _products = Ui.BigList(11f, 30);
            _products.Columns.Add(L.T("product"), 180);
            _products.Columns.Add(L.T("qty"), 70, HorizontalAlignment.Center);
            _products.Columns.Add(L.T("sales_total"), 100, HorizontalAlignment.Center);
            _products.Columns.Add(L.T("profit"), 90, HorizontalAlignment.Center);
            lists.Controls.Add(_products, 1, 0);
            _hours = new BarChart();
            lists.Controls.Add(_hours, 2, 0);
            root.Controls.Add(lists, 0, 2);

            TableLayoutPanel foot = Ui.Table(3, 1);
            Ui.Cols(foot, -100f, 180f, 180f);
            // Refresh reruns Fill with the current range, so it can pick up sales made while the
            // form is open.
            Button refresh = Ui.Btn(L.T("refresh"), 13f, Ui.Blue, Color.White, delegate { Fill(); });
            refresh.Dock = DockStyle.Fill;
            Button close = Ui.Btn(L.T("close"), 13f, Ui.Gray, Color.White, delegate { Close(); });
            close.Dock = DockStyle.Fill;
            foot.Controls.Add(refresh, 1, 0);
            foot.Controls.Add(close, 2, 0);
            root.Controls.Add(foot, 0, 3);

            Controls.Add(root);
            CancelButton = close;
            // The first Fill runs in the constructor, so the form is already filled when
            // ShowDialog displays it.
            Fill();
        }

        Button PeriodBtn(string text, DateTime from, DateTime to)
        {
            Button b = Ui.Btn(text, 12f, Ui.LightGray, Ui.Text, delegate { _from = from; _to = to; Fill(); });
            b.Dock = DockStyle.Fill;
            return b;
        }

        void Tile(int col, int row, string title, string value, Color ink)
        {
            TableLayoutPanel t = Ui.Table(1, 2);
            Ui.Rows(t, 30f, -100f);
            t.BackColor = Ui.Bg;
            t.Margin = new Padding(4);
            Label a = Ui.Lbl(title, 10.5f, false, ContentAlignment.MiddleCenter);
            a.ForeColor = Ui.Gray;
            Label b = Ui.Lbl(value, 15f, true, ContentAlignment.MiddleCenter);
            b.ForeColor = ink;
            t.Controls.Add(a, 0, 0);
            t.Controls.Add(b, 0, 1);
            _tiles.Controls.Add(t, col, row);
        }

        void Fill()
        {
            OwnDesk.Figures f;
            // If fetching fails, the error is logged and shown, and the method returns before
            // touching any control. The previous figures then stay on screen.
            try { f = OwnDesk.Of(_from, _to); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
            // A single day shows one date, and a range shows "from → to". Fmt.Ltr wraps the text,
            // presumably to keep the arrow and dates in order inside a right-to-left layout.
            _period.Text = Fmt.Ltr(Fmt.Date(f.From) + (f.To != f.From ? " → " + Fmt.Date(f.To) : ""));

            // Old tiles are disposed and rebuilt on every Fill, because Tile always adds new
            // panels into fixed cells.
            Ui.DisposeChildren(_tiles);
            Tile(0, 0, L.T("sales_total"), Fmt.MoneyCur(f.Sales), Ui.Text);
            // The receipt count leaves out voided receipts. For example, 120 receipts with 3 voids
            // shows 117, followed by the average.
            Tile(1, 0, L.T("receipts"), (f.Receipts - f.Voids).ToString(CultureInfo.InvariantCulture) + "  ·  " + Fmt.Money(f.Average), Ui.Text);
            // Profit and net profit turn red when negative. The returns, amount owed, and
            // low-stock or expiring tiles switch colour only when their count or amount is above
            // zero.
            Tile(2, 0, L.T("profit"), Fmt.MoneyCur(f.Profit), f.Profit >= 0 ? Ui.GreenText : Ui.Red);
            Tile(3, 0, L.T("expenses"), Fmt.MoneyCur(f.Expenses), Ui.Text);
            Tile(4, 0, L.T("net_profit"), Fmt.MoneyCur(f.Net), f.Net >= 0 ? Ui.GreenText : Ui.Red);
            Tile(0, 1, L.T("cash_part") + " / " + L.T("card_part"), Fmt.Money(f.Cash) + " / " + Fmt.Money(f.Card), Ui.Text);
            Tile(1, 1, L.T("returns"), f.Returns.ToString(CultureInfo.InvariantCulture) + "  ·  " + Fmt.Money(f.Refunds), f.Returns > 0 ? Ui.OrangeText : Ui.Text);
            Tile(2, 1, L.T("total_owed"), Fmt.MoneyCur(f.CustomersOwe), f.CustomersOwe > 0 ? Ui.OrangeText : Ui.Text);
            Tile(3, 1, L.T("owed_suppliers"), Fmt.MoneyCur(f.OwedToSuppliers), Ui.Text);
            Tile(4, 1, L.T("tab_low") + " / " + L.T("tab_expiring"), f.LowStock.ToString(CultureInfo.InvariantCulture) + " / " + f.Expiring.ToString(CultureInfo.InvariantCulture),
                f.LowStock + f.Expiring > 0 ? Ui.Red : Ui.Text);

            _cashiers.BeginUpdate();
            _cashiers.Items.Clear();
            foreach (OwnDesk.Line c in f.Cashiers)
            {
                ListViewItem it = new ListViewItem(c.Name);
                it.SubItems.Add(c.Receipts.ToString(CultureInfo.InvariantCulture));
                it.SubItems.Add(Fmt.Money(c.Sales));
                _cashiers.Items.Add(it);
            }
            _cashiers.EndUpdate();

            _products.BeginUpdate();
            _products.Items.Clear();
            // Only the first 50 product lines are shown, in the order OwnDesk returns them.
            for (int i = 0; i < f.Products.Count && i < 50; i++)
            {
                OwnDesk.Line p = f.Products[i];
                ListViewItem it = new ListViewItem(p.Name);
                it.SubItems.Add(Fmt.Qty(p.Qty));
                it.SubItems.Add(Fmt.Money(p.Sales));
                it.SubItems.Add(Fmt.Money(p.Profit));
                // A product sold at a loss is shown in red.
                if (p.Profit < 0) it.ForeColor = Ui.Red;
                _products.Items.Add(it);
            }
            _products.EndUpdate();

            List<string> labels = new List<string>();
            List<decimal> values = new List<decimal>();
            // first starts past the last hour and last before the first, so a day with no sales
            // leaves both loops empty and the chart gets no bars.
            int first = 24, last = -1;
            // The chart runs from the first to the last hour that has any amount, keeping quiet
            // hours in between. For example, sales at 09 and 21 give the 13 labels 09 to 21.
            for (int h = 0; h < 24; h++) if (f.ByHour[h] != 0m) { if (h < first) first = h; last = h; }
            for (int h = first; h <= last; h++)
            {
                labels.Add(h.ToString("00", CultureInfo.InvariantCulture));
                values.Add(f.ByHour[h]);
            }
            _hours.SetData(labels, values);
        }

        /// <summary>
        /// Escape closes and F5 refreshes from anywhere in the form, before the focused control can
        /// take the key.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            if (keyData == Keys.F5) { Fill(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
