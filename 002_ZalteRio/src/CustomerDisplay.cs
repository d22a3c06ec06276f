using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// The customer's monitor: a window on the second screen that mirrors the cart as it is rung
    /// up (the lines, the line just touched, the discount, the VAT and the total), shows the amount
    /// and the QR code while a card or transfer payment runs, and "thank you" with the change once
    /// paid, then the shop's welcome again. It is on when the customer display is (setting
    /// feat_cust_display with the licence, type "monitor" or "monitor_..."), on the screen the
    /// setting cust_screen names (0: the first screen that is not the main one; none, no window).
    /// Every call is safe at any time: with the display off it does nothing, and a fault is logged,
    /// never thrown at the till.
    /// </summary>
    public static class CustomerDisplay
    {
        private static DisplayForm _form;
        /// <summary>Seconds the "thank you" stays before the welcome comes back.</summary>
        public const int PaidSeconds = 10;

        /// <summary>The window is up.</summary>
        public static bool Showing { get { return _form != null && !_form.IsDisposed && _form.Visible; } }

        /// <summary>What the screen now shows: "idle", "cart", "payment" or "paid" ("" when off).</summary>
        public static string Mode { get { return Showing ? _form.Mode : ""; } }

        /// <summary>The screen choices for the setting: "automatic" first, then each screen.</summary>
        public static string[] ScreenNames()
        {
            var names = new List<string> { L.T("cust_screen_auto") };
            try
            {
                Screen[] all = Screen.AllScreens;
                for (int i = 0; i < all.Length; i++)
                {
                    Rectangle b = all[i].Bounds;
                    names.Add(L.T("cust_screen_n", i + 1) + " (" + b.Width.ToString(CultureInfo.InvariantCulture) + "×"
                        + b.Height.ToString(CultureInfo.InvariantCulture) + (all[i].Primary ? ", " + L.T("cust_screen_main") : "") + ")");
                }
            }
            catch (Exception ex) { Store.Log(ex); }
            return names.ToArray();
        }

        /// <summary>The screen the window goes on; null when there is none to use (automatic with
        /// one screen only).</summary>
        public static Screen Target()
        {
            Screen[] all = Screen.AllScreens;
            int pick = Store.Settings == null ? 0 : Store.Settings.GetInt("cust_screen", 0);
            if (pick >= 1 && pick - 1 < all.Length) return all[pick - 1];
            foreach (Screen s in all) if (!s.Primary) return s;
            return null;
        }

        /// <summary>Opens, moves or closes the window as the settings now say.</summary>
        public static void Apply()
        {
            try
            {
                Screen target = CustomerScreens.MonitorOn ? Target() : null;
                if (target == null) { CloseDisplay(); return; }
                if (_form == null || _form.IsDisposed) _form = new DisplayForm();
                _form.PlaceOn(target);
                _form.Welcome();
                if (!_form.Visible) _form.Show();
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>Closes the window (the till is closing, or the display was switched off).</summary>
        public static void CloseDisplay()
        {
            DisplayForm f = _form;
            _form = null;
            if (f == null || f.IsDisposed) return;
            try
            {
                if (f.InvokeRequired) f.BeginInvoke((Action)(() => { f.Close(); f.Dispose(); }));
                else { f.Close(); f.Dispose(); }
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>The cart as it stands; <paramref name="highlight"/> is the line just touched
        /// (-1 or out of range: the last one). An empty cart brings the welcome back, unless the
        /// "thank you" of the last sale is still up.</summary>
        public static void ShowCart(Sale probe, int highlight)
        {
            Run(f =>
            {
                if (probe == null || probe.Lines.Count == 0) { if (f.Mode != "paid") f.Welcome(); return; }
                f.Cart(probe, highlight);
            });
        }

        /// <summary>A card or transfer payment: its title, the amount, the QR to scan (null for
        /// none) and a note.</summary>
        public static void ShowPayment(string title, decimal amount, Image qr, string note)
        {
            Run(f => f.Payment(title, amount, qr, note));
        }

        /// <summary>A new note under the payment (time left, "waiting for the card"...).</summary>
        public static void PaymentNote(string note) { Run(f => f.Note(note)); }

        /// <summary>The payment ended: back to the cart (or the welcome).</summary>
        public static void EndPayment() { Run(f => f.BackFromPayment()); }

        /// <summary>The sale is paid: the total, what was paid and the change, for a while.</summary>
        public static void ShowPaid(Sale s, decimal paid) { Run(f => f.Paid(s, paid)); }

        private static void Run(Action<DisplayForm> act)
        {
            DisplayForm f = _form;
            if (f == null || f.IsDisposed || !CustomerScreens.MonitorOn) return;
            try
            {
                if (f.InvokeRequired) f.BeginInvoke((Action)(() => { try { if (!f.IsDisposed) act(f); } catch (Exception ex) { Store.Log(ex); } }));
                else act(f);
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        // ---- the window ----------------------------------------------------------------

        private sealed class DisplayForm : Form
        {
            public string Mode = "idle";
            private readonly Label _shop, _welcome, _total, _totalValue, _sub, _payTitle, _payAmount, _payNote, _thanks, _paidLines;
            private readonly PictureBox _logo, _qr;
            private readonly ListView _lines;
            private readonly Font _bold;
            private readonly Panel _idle, _cart, _pay, _paid;
            private readonly Timer _back = new Timer();
            private Sale _last;
            private int _lastHighlight = -1;

            public DisplayForm()
            {
                Text = L.T("cust_display_type");
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                BackColor = Color.White;
                Font = new Font(Ui.FontFamily, 14f);
                KeyPreview = false;

                _idle = Fill(Color.White);
                _logo = new PictureBox { Dock = DockStyle.Top, Height = 220, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
                _shop = Big("", 40f, true, Ui.Text, ContentAlignment.MiddleCenter); _shop.Dock = DockStyle.Top; _shop.Height = 110;
                _welcome = Big("", 26f, false, Ui.Gray, ContentAlignment.TopCenter); _welcome.Dock = DockStyle.Fill;
                _idle.Controls.Add(_welcome); _idle.Controls.Add(_shop); _idle.Controls.Add(_logo);

                _cart = Fill(Color.White);
                _lines = new ListView { View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, Dock = DockStyle.Fill,
                                        Font = new Font(Ui.FontFamily, 18f), BorderStyle = BorderStyle.None, MultiSelect = false, HideSelection = false };
                _bold = new Font(_lines.Font, FontStyle.Bold);
                _lines.Columns.Add(L.T("cust_d_item"), 400);
                _lines.Columns.Add(L.T("cust_d_qty"), 110, HorizontalAlignment.Center);
                _lines.Columns.Add(L.T("cust_d_price"), 150, HorizontalAlignment.Right);
                _lines.Columns.Add(L.T("cust_d_total"), 170, HorizontalAlignment.Right);
                _lines.Resize += (s, e) => FitColumns();
                var foot = new Panel { Dock = DockStyle.Bottom, Height = 150, BackColor = Ui.Dark };
                _sub = Big("", 16f, false, Color.White, ContentAlignment.MiddleLeft); _sub.Dock = DockStyle.Fill; _sub.Padding = new Padding(20, 0, 0, 0);
                _totalValue = Big("", 48f, true, Color.White, ContentAlignment.MiddleRight); _totalValue.Dock = DockStyle.Right; _totalValue.Width = 520;
                _total = Big(L.T("cust_d_total"), 26f, true, Color.White, ContentAlignment.MiddleRight); _total.Dock = DockStyle.Right; _total.Width = 220;
                foot.Controls.Add(_sub); foot.Controls.Add(_total); foot.Controls.Add(_totalValue);
                _cart.Controls.Add(_lines); _cart.Controls.Add(foot);

                _pay = Fill(Color.White);
                _payTitle = Big("", 30f, true, Ui.Text, ContentAlignment.MiddleCenter); _payTitle.Dock = DockStyle.Top; _payTitle.Height = 90;
                _payAmount = Big("", 54f, true, Ui.Blue, ContentAlignment.MiddleCenter); _payAmount.Dock = DockStyle.Top; _payAmount.Height = 120;
                _payNote = Big("", 20f, false, Ui.Gray, ContentAlignment.MiddleCenter); _payNote.Dock = DockStyle.Bottom; _payNote.Height = 90;
                _qr = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
                _pay.Controls.Add(_qr); _pay.Controls.Add(_payNote); _pay.Controls.Add(_payAmount); _pay.Controls.Add(_payTitle);

                _paid = Fill(Color.White);
                _thanks = Big(L.T("cust_d_thanks"), 44f, true, Ui.GreenText, ContentAlignment.MiddleCenter); _thanks.Dock = DockStyle.Top; _thanks.Height = 200;
                _paidLines = Big("", 30f, true, Ui.Text, ContentAlignment.TopCenter); _paidLines.Dock = DockStyle.Fill;
                _paid.Controls.Add(_paidLines); _paid.Controls.Add(_thanks);

                Controls.Add(_idle); Controls.Add(_cart); Controls.Add(_pay); Controls.Add(_paid);
                _back.Interval = PaidSeconds * 1000;
                _back.Tick += (s, e) => { _back.Stop(); if (Mode == "paid") Welcome(); };
                RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
                RightToLeftLayout = L.IsRtl;
            }

            // The till keeps the keyboard: the customer's window never takes the focus.
            protected override bool ShowWithoutActivation { get { return true; } }

            protected override void Dispose(bool disposing)
            {
                if (disposing) { _back.Dispose(); _bold.Dispose(); }
                base.Dispose(disposing);
            }

            /// <summary>Full screen on a screen of its own; a movable window when it shares the
            /// till's main screen.</summary>
            public void PlaceOn(Screen s)
            {
                if (s.Primary)
                {
                    FormBorderStyle = FormBorderStyle.Sizable;
                    TopMost = false;
                    Rectangle w = s.WorkingArea;
                    int width = Math.Min(900, w.Width), height = Math.Min(640, w.Height);
                    Bounds = new Rectangle(w.Right - width, w.Top, width, height);
                }
                else
                {
                    FormBorderStyle = FormBorderStyle.None;
                    TopMost = true;
                    Bounds = s.Bounds;
                }
            }

            public void Welcome()
            {
                _back.Stop();
                Image logo = null;
                try { logo = Ui.Logo; } catch (Exception ex) { Store.Log(ex); }
                _logo.Image = logo;
                _logo.Visible = logo != null;
                string shop = Store.Settings == null ? "" : Store.Settings.Get("shop_name", "");
                string msg = Store.Settings == null ? "" : Store.Settings.Get("cust_msg", "").Trim();
                _shop.Text = shop;
                _welcome.Text = msg.Length > 0 ? msg : L.T("cust_d_welcome");
                _last = null;
                Show(_idle, "idle");
            }

            public void Cart(Sale s, int highlight)
            {
                _back.Stop();
                _last = s; _lastHighlight = highlight;
                // The cart panel is shown before the list is filled: a list that is still hidden has
                // no room to scroll, and Mono's ListView throws on EnsureVisible there.
                Show(_cart, "cart");
                if (highlight < 0 || highlight >= s.Lines.Count) highlight = s.Lines.Count - 1;
                _lines.BeginUpdate();
                _lines.Items.Clear();
                for (int i = 0; i < s.Lines.Count; i++)
                {
                    SaleLine l = s.Lines[i];
                    var it = new ListViewItem(l.DisplayFor(L.IsRtl));
                    it.SubItems.Add(Fmt.Qty(l.Qty, l.Unit));
                    it.SubItems.Add(Fmt.Money(l.Price));
                    it.SubItems.Add(Fmt.Money(l.Total));
                    if (i == highlight) { it.BackColor = Ui.Selection; it.Font = _bold; }
                    _lines.Items.Add(it);
                }
                _lines.EndUpdate();
                if (highlight >= 0 && highlight < _lines.Items.Count) _lines.EnsureVisible(highlight);
                var parts = new List<string> { L.T("cust_d_items") + ": " + Fmt.Qty(s.ItemCount) };
                if (s.TotalDiscount > 0) parts.Add(L.T("cust_d_discount") + ": " + Fmt.Money(s.TotalDiscount));
                if (s.Service > 0) parts.Add(L.T("cust_d_service") + ": " + Fmt.Money(s.Service));
                if (s.Vat > 0) parts.Add(L.T(s.VatAdded ? "cust_d_vat" : "cust_d_vat_in") + ": " + Fmt.Money(s.Vat));
                _sub.Text = string.Join("   ·   ", parts.ToArray());
                _totalValue.Text = Fmt.MoneyCur(s.Total);
            }

            public void Payment(string title, decimal amount, Image qr, string note)
            {
                _back.Stop();
                _payTitle.Text = title ?? "";
                _payAmount.Text = Fmt.MoneyCur(amount);
                _qr.Image = qr;
                _qr.Visible = qr != null;
                _payNote.Text = note ?? "";
                Show(_pay, "payment");
            }

            public void Note(string note) { if (Mode == "payment") _payNote.Text = note ?? ""; }

            public void BackFromPayment()
            {
                if (Mode != "payment") return;
                _qr.Image = null;
                if (_last != null && _last.Lines.Count > 0) Cart(_last, _lastHighlight);
                else Welcome();
            }

            public void Paid(Sale s, decimal paid)
            {
                if (s == null) { Welcome(); return; }
                var lines = new List<string> { L.T("cust_d_total") + ": " + Fmt.MoneyCur(s.Total) };
                if (s.Tender == "CREDIT") lines.Add(L.T("cust_d_on_account"));
                else if (s.Tender == "CARD") lines.Add(L.T("cust_d_card"));
                else
                {
                    lines.Add(L.T("cust_d_paid") + ": " + Fmt.MoneyCur(paid));
                    decimal change = paid - s.Total;
                    if (change > 0) lines.Add(L.T("cust_d_change") + ": " + Fmt.MoneyCur(change));
                }
                _paidLines.Text = string.Join("\n", lines.ToArray());
                _last = null;
                Show(_paid, "paid");
                _back.Stop();
                _back.Start();
            }

            private void Show(Panel p, string mode)
            {
                Mode = mode;
                foreach (Panel x in new[] { _idle, _cart, _pay, _paid }) x.Visible = x == p;
                p.BringToFront();
            }

            private void FitColumns()
            {
                int w = _lines.ClientSize.Width;
                if (w <= 0 || _lines.Columns.Count < 4) return;
                int rest = Math.Max(360, w * 45 / 100);
                _lines.Columns[1].Width = Math.Max(90, (w - rest) / 4);
                _lines.Columns[2].Width = Math.Max(120, (w - rest) * 3 / 8);
                _lines.Columns[3].Width = Math.Max(120, w - rest - _lines.Columns[1].Width - _lines.Columns[2].Width - 4);
                _lines.Columns[0].Width = Math.Max(160, w - _lines.Columns[1].Width - _lines.Columns[2].Width - _lines.Columns[3].Width - 4);
            }

            private static Panel Fill(Color back) { return new Panel { Dock = DockStyle.Fill, BackColor = back, Visible = false }; }

            private static Label Big(string text, float size, bool bold, Color fore, ContentAlignment align)
            {
                return new Label { Text = text, Font = new Font(Ui.FontFamily, size, bold ? FontStyle.Bold : FontStyle.Regular),
                                   ForeColor = fore, TextAlign = align, AutoSize = false, BackColor = Color.Transparent };
            }
        }
    }
}
