/*
 * Simulates a sale basket so promotions can be tried without selling. The add row offers active
 * products that have no variants, and Add merges each pick into the in-memory _basket list. Each
 * change calls Price. Price builds a throwaway Sale over the basket, runs it through the promotion
 * rules with the current clock and product list, and redraws three things from the result: the
 * per-line list, the list of promotions that fired, and the total label.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Touch sandbox: tap items and quantities and see which promotions fired, what they
    /// took, and what the basket costs. Nothing is sold and nothing is printed.
    /// </summary>
    public class PromoPreviewForm : Form
    {
        private readonly ComboBox _pick;
        private readonly TextBox _qty;
        private readonly ListView _lines;
        private readonly ListView _hits;
        private readonly Label _total;
        /// <summary>
        /// The only state the form keeps: one SaleLine per product id, filled by Add and emptied by
        /// the clear button. Every other view is rebuilt from this list by Price.
        /// </summary>
        private readonly List<SaleLine> _basket = new List<SaleLine>();

        public PromoPreviewForm()
        {
            Ui.Setup(this, false);
            Text = L.T("promo_preview_title");
            Size = new Size(980, 680);
            StartPosition = FormStartPosition.CenterParent;

            var root = Ui.Table(1, 5);
            Ui.Rows(root, 40, 56, -58, -42, 64);
            root.Padding = new Padding(10);
            root.Controls.Add(Ui.WrapLbl(L.T("promo_preview_hint"), 11.5f, false, ContentAlignment.MiddleLeft), 0, 0);

            var add = Ui.Table(4, 1);
            Ui.Cols(add, -100, 110, 170, 170);
            _pick = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = Ui.F(12),
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 8, 4, 4)
            };
            // Products for which the VariantIndex reports variants are left out of the picker.
            // Variant products themselves can still be listed, and the formatter below shows them
            // as "name — variant".
            var vi = new VariantIndex(Store.Products);
            foreach (Product p in Store.Products)
                if (p.Active && !vi.HasVariants(p)) _pick.Items.Add(p);
            _pick.FormattingEnabled = true;
            _pick.Format += delegate(object o, ListControlConvertEventArgs e)
            {
                Product p = e.ListItem as Product;
                if (p != null) e.Value = p.IsVariant ? p.Name + " — " + p.Variant : p.Name;
            };
            // Selecting the first product, when there is one, means the add button works without
            // the user choosing first. With an empty catalogue nothing is selected and the add
            // button does nothing.
            if (_pick.Items.Count > 0) _pick.SelectedIndex = 0;
            _qty = new TextBox
            {
                Font = Ui.F(12.5f),
                Text = "1",
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 8, 4, 4),
                RightToLeft = RightToLeft.No
            };
            Button add2 = Ui.Btn(L.T("promo_basket_pick"), 12, Ui.Green, Color.White, delegate
            {
                Product p = _pick.SelectedItem as Product;
                // The typed quantity goes through Fmt.ParseQty with 1 as the second argument, and
                // the result is passed to Add.
                if (p != null) Add(p, Fmt.ParseQty(_qty.Text, 1m));
            });
            Button clear = Ui.Btn(L.T("promo_basket_clear"), 12, Ui.Gray, Color.White,
                delegate { _basket.Clear(); Price(); });
            add2.Dock = DockStyle.Fill;
            clear.Dock = DockStyle.Fill;
            add2.Margin = new Padding(4, 4, 4, 4);
            clear.Margin = new Padding(4, 4, 4, 4);
            add.Controls.Add(_pick, 0, 0);
            add.Controls.Add(_qty, 1, 0);
            add.Controls.Add(add2, 2, 0);
            add.Controls.Add(clear, 3, 0);
            root.Controls.Add(add, 0, 1);

            _lines = Ui.BigList(12, 32);
            _lines.Columns.Add(L.T("cart_name"), 300);
            _lines.Columns.Add(L.T("cart_qty"), 80, HorizontalAlignment.Center);
            _lines.Columns.Add(L.T("cart_price"), 110, HorizontalAlignment.Center);
            _lines.Columns.Add(L.T("promo_saving"), 240);
            _lines.Columns.Add(L.T("cart_total"), 120, HorizontalAlignment.Center);
            root.Controls.Add(_lines, 0, 2);

            _hits = Ui.BigList(12, 32);
            _hits.Columns.Add(L.T("promo_title"), 420);
            _hits.Columns.Add(L.T("promo_saving"), 160, HorizontalAlignment.Center);
            root.Controls.Add(_hits, 0, 3);

            TableLayoutPanel foot = Ui.Table(2, 1);
            Ui.Cols(foot, -100, 180);
            _total = Ui.Lbl("", 14, true, ContentAlignment.MiddleLeft);
            Button close = Ui.Btn(L.T("close"), 13, Ui.Gray, Color.White, delegate { Close(); });
            close.Dock = DockStyle.Fill;
            close.Margin = new Padding(4, 10, 4, 0);
            foot.Controls.Add(_total, 0, 0);
            foot.Controls.Add(close, 1, 0);
            root.Controls.Add(foot, 0, 4);
            Controls.Add(root);
            CancelButton = close;

            // Pricing the empty basket once sets the starting state: both lists are empty and the
            // total label is blank.
            Price();
        }

        public void Add(Product p, decimal qty)
        {
            // A missing product or a zero or negative quantity changes nothing and does not
            // re-price.
            if (p == null || qty <= 0) return;
            // Lines are matched by product id, so picking a product again adds to its quantity
            // instead of adding a row. For example, adding 2 and then 3 of one item gives a single
            // line with quantity 5.
            SaleLine l = _basket.Find(delegate(SaleLine x) { return x.ProductId == p.Id; });
            if (l != null)
                l.Qty += qty;
            else
                _basket.Add(new SaleLine
                {
                    ProductId = p.Id, Name = p.Name, Category = p.Category, Price = p.SellPrice,
                    Cost = p.Cost, Qty = qty, Unit = p.Unit
                });
            Price();
        }

        /// <summary>Runs the till's pipeline (Promotions.Apply over Store.PromotionRules()) against
        /// the basket and shows the result. Nothing is stored.</summary>
        private void Price()
        {
            Sale s = new Sale();
            // The sale is given the basket as its lines, so the promotion run and the display both
            // work from the same SaleLine objects.
            s.Lines = _basket;
            PromoContext ctx = new PromoContext();
            ctx.Now = Host.Clock.Now;
            ctx.Products = Store.Products;
            Promotions.Apply(Store.PromotionRules(), s, ctx);

            decimal lists = 0m;
            _lines.BeginUpdate();
            _lines.Items.Clear();
            foreach (SaleLine l in s.Lines)
            {
                // This sums each line's Gross. The sum becomes the first amount in the total
                // label, shown next to the sale's Subtotal and PromoSaving.
                lists += l.Gross;
                ListViewItem it = new ListViewItem(l.Name);
                it.SubItems.Add(Fmt.Qty(l.Qty, l.Unit));
                it.SubItems.Add(Fmt.Money(l.Price));
                // The savings cell is filled only when the line has a PromoOff. It lists the names
                // of the promotions on that line and the amount taken off.
                it.SubItems.Add(l.PromoOff > 0m ? Promotions.NamesOf(s, l) + " -" + Fmt.Money(l.PromoOff) : "");
                it.SubItems.Add(Fmt.Money(l.Total));
                if (l.PromoOff > 0m) it.ForeColor = Ui.GreenText;
                _lines.Items.Add(it);
            }
            _lines.EndUpdate();

            _hits.BeginUpdate();
            _hits.Items.Clear();
            // The "none" row appears only when the basket has items and no promotion fired. An
            // empty basket leaves this list empty.
            if (s.Promos.Count == 0 && _basket.Count > 0)
                _hits.Items.Add(new ListViewItem(L.T("promo_preview_none")));
            foreach (PromoHit h in s.Promos)
            {
                ListViewItem it = new ListViewItem(h.Name);
                it.SubItems.Add("-" + Fmt.Money(h.Saving));
                _hits.Items.Add(it);
            }
            _hits.EndUpdate();
            // An empty basket blanks the label instead of showing three zero amounts.
            _total.Text = _basket.Count == 0 ? "" :
                L.T("promo_basket_total", Fmt.Money(lists), Fmt.Money(s.Subtotal), Fmt.Money(s.PromoSaving));
        }
    }
}
