/*
 * Shows one card per table, each with a QR code of that table's menu address, and lets an
 * administrator publish the menu or print the cards. The constructor builds the layout and then
 * calls Fill, which rebuilds every card from MenuPublish's current address and table list. Publish
 * runs the upload in the background and calls Fill again after success or failure, so the status
 * line and cards show the latest state. Print draws its own cards page by page instead of reusing
 * the on-screen bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>The digital menu's table cards: one QR code per table (the menu's address with the table), to print
    /// and stand on the tables. Before the shop's menu has an address it offers to publish it now (which claims
    /// the menu code; that needs an activated licence).</summary>
    public class TableQrForm : Form
    {
        readonly FlowLayoutPanel _cards;
        readonly Label _state;
        readonly Button _publish, _print;
        /// <summary>
        /// Holds the bitmaps shown by the card PictureBoxes, so that Fill and Dispose can free
        /// them.
        /// </summary>
        readonly List<Bitmap> _images = new List<Bitmap>();

        public static void Open(IWin32Window owner)
        {
            // In cloud mode the form never opens, and this check comes before the admin check.
            if (Store.CloudMode) { BigMsg.Info(owner, L.T("web_only_next")); return; }
            if (!Ui.RequireAdmin(owner)) return;
            // The using block disposes the modal form once it closes, and that frees the QR
            // bitmaps through Dispose.
            using (TableQrForm f = new TableQrForm()) f.ShowDialog(owner);
        }

        TableQrForm()
        {
            Ui.Setup(this, true);
            Text = L.T("dqr_open");
            BackColor = Ui.Panel;
            ClientSize = new Size(900, 640);
            Padding = new Padding(12);

            TableLayoutPanel root = Ui.Table(1, 3);
            Ui.Rows(root, 44, -100, 60);
            _state = Ui.Lbl("", 11f, false, ContentAlignment.MiddleLeft);
            _state.AutoEllipsis = true;
            root.Controls.Add(_state, 0, 0);

            _cards = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
            root.Controls.Add(_cards, 0, 1);

            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Fill };
            _publish = Ui.Btn(L.T("dqr_publish"), 12f, Ui.Green, Color.White, delegate { Publish(); });
            _publish.Size = new Size(220, 48);
            bar.Controls.Add(_publish);
            _print = Ui.Btn(L.T("print"), 12f, Ui.Blue, Color.White, delegate { Print(); });
            _print.Size = new Size(160, 48);
            bar.Controls.Add(_print);
            Button close = Ui.Btn(L.T("close"), 12f, Ui.Gray, Color.White, delegate { Close(); });
            close.Size = new Size(140, 48);
            bar.Controls.Add(close);
            CancelButton = close;
            root.Controls.Add(bar, 0, 2);
            Controls.Add(root);
            // Fill runs last because it sets _print and _state, which must already exist.
            Fill();
        }

        void Fill()
        {
            _cards.SuspendLayout();
            Ui.DisposeChildren(_cards);
            // The old bitmaps are freed only after the cards that show them have been cleared
            // away.
            foreach (Bitmap b in _images) b.Dispose();
            _images.Clear();
            string url = MenuPublish.Url;
            // A blank address means the menu is not published yet, so printing stays disabled and
            // no cards are built.
            bool ready = !Fmt.IsBlank(url);
            _print.Enabled = ready;
            _state.Text = ready
                ? L.T("dqr_state", MenuPublish.Code, Fmt.IsBlank(MenuPublish.LastPublished) ? "-" : MenuPublish.LastPublished)
                : L.T("dqr_not_yet");
            // The latest MenuAuto message is appended to either status text.
            if (!Fmt.IsBlank(MenuAuto.LastMessage)) _state.Text += "  ·  " + MenuAuto.LastMessage;
            if (ready)
            {
                foreach (MenuPublish.Table t in MenuPublish.Tables())
                {
                    Bitmap qr = QrCode.ToBitmap(QrCode.Encode(MenuPublish.TableUrl(t)), 4);
                    _images.Add(qr);
                    Panel card = new Panel { Size = new Size(200, 240), Margin = new Padding(8), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
                    Label name = new Label { Text = t.Label, Dock = DockStyle.Top, Height = 30, Font = Ui.F(13f, true), TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };
                    PictureBox pic = new PictureBox { Image = qr, Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
                    card.Controls.Add(pic);
                    // The Fill-docked picture is added before the Top-docked label so the label
                    // keeps its 30-pixel strip. In the other order, the picture would take the
                    // whole card.
                    card.Controls.Add(name);
                    _cards.Controls.Add(card);
                }
            }
            _cards.ResumeLayout();
        }

        void Publish()
        {
            // The button stays disabled during the upload so that a second click cannot start
            // another publish. The callback re-enables it whatever the outcome.
            _publish.Enabled = false;
            _state.Text = L.T("dqr_publishing");
            Ui.Background<int>(this, delegate { return MenuPublish.Publish(); }, delegate(int n, Exception ex)
            {
                _publish.Enabled = true;
                if (ex != null)
                {
                    Store.Log(ex);
                    // The claim's own refusals ("license_required", "claim") are codes, said in words here.
                    bool coded = ex is InvalidOperationException && (ex.Message == "license_required" || ex.Message == "claim");
                    // A server refusal is shown as its own text. The two coded refusals map to a
                    // "dqr_err_" text, and any other error is wrapped in the general failure text.
                    BigMsg.Error(this, ex is MenuPublish.MenuServerRefusal ? ex.Message
                        : coded ? L.T("dqr_err_" + ex.Message) : L.T("dqr_failed", ex.Message), ex);
                }
                else Store.Log("menu: published from the table QR cards (" + n + " products)");
                // Fill runs after both success and failure, so it always replaces the "publishing"
                // status text.
                Fill();
            });
        }

        /// <summary>The cards on A4, three across and four down a page: the table, its code, the shop's name.</summary>
        void Print()
        {
            List<MenuPublish.Table> tables = MenuPublish.Tables();
            // Nothing prints when there are no tables or no address, since every card's QR needs
            // the address.
            if (tables.Count == 0 || Fmt.IsBlank(MenuPublish.Url)) return;
            string shop = Store.Settings.Get("shop_name", "");
            // Every PrintPage call shares next, so each page starts with the first table the
            // previous page did not place.
            int next = 0;
            using (PrintDocument doc = new PrintDocument())
            {
                doc.DocumentName = "Table QR";
                doc.PrintPage += delegate(object s, PrintPageEventArgs e)
                {
                    Rectangle m = e.MarginBounds;
                    const int across = 3, down = 4;
                    // Each page is a 3-by-4 grid over the margin area. For example, a 650 by 900
                    // margin gives cells of about 216.7 by 225.
                    float w = m.Width / (float)across, h = m.Height / (float)down;
                    using (Font big = new Font(FontFamily.GenericSansSerif, 16f, FontStyle.Bold))
                    using (Font small = new Font(FontFamily.GenericSansSerif, 9f))
                    using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center })
                    {
                        // The loop ends after 12 cells or when the tables run out, and it advances
                        // both the cell i and the table index next.
                        for (int i = 0; i < across * down && next < tables.Count; i++, next++)
                        {
                            // For example, cell i = 7 sits in column 7 % 3 = 1 and row 7 / 3 = 2.
                            float x = m.Left + (i % across) * w, y = m.Top + (i / across) * h;
                            e.Graphics.DrawRectangle(Pens.LightGray, x + 4, y + 4, w - 8, h - 8);
                            e.Graphics.DrawString(tables[next].Label, big, Brushes.Black, new RectangleF(x, y + 10, w, 30), center);
                            // The QR side is the cell's smaller dimension minus 90, which leaves
                            // room for the name above it (drawn from y + 44) and the shop line
                            // below it (at y + 50 + q). With the example cells, q is about 126.7.
                            float q = Math.Min(w, h) - 90;
                            QrCode.Draw(e.Graphics, QrCode.Encode(MenuPublish.TableUrl(tables[next])), x + (w - q) / 2f, y + 44, q);
                            e.Graphics.DrawString(shop, small, Brushes.Black, new RectangleF(x, y + 50 + q, w, 20), center);
                        }
                    }
                    // Another page is requested while tables remain. For example, 14 tables print
                    // 12 cards on the first page and 2 on the second.
                    e.HasMorePages = next < tables.Count;
                };
                // A print failure is logged and shown to the user instead of propagating out of
                // the button click.
                try { doc.Print(); }
                catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The bitmaps are freed only on an explicit dispose, because the finalizer path must
            // not touch other managed objects.
            if (disposing) foreach (Bitmap b in _images) b.Dispose();
            base.Dispose(disposing);
        }
    }
}
