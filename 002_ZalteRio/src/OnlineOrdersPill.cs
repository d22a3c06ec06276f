using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;

namespace ZalteRio
{
    // The till's at-a-glance count of web orders and table calls that nobody
    // has opened yet. Notify is fed by the cloud event dispatcher; the pill
    // only counts new arrivals and tells which kind came last.
    //
    // One pill because waiter calls and web orders are the same job (either
    // may leave a table waiting); the wording says which. Clicking it opens
    // the store's own web back office at the matching page.
    public class OnlineOrdersPill : Label
    {
        /// <summary>
        /// Shared by every pill in the process; a click resets it to zero and Notify adds one per
        /// new arrival, so all pills show the same number.
        /// </summary>
        static int _count;
        static event EventHandler Changed;

        public OnlineOrdersPill()
        {
            Font = Ui.F(10.5f, true);
            ForeColor = Color.FromArgb(13, 38, 71);
            BackColor = Color.FromArgb(224, 168, 59);     // accent
            AutoSize = true;
            UseMnemonic = false;           // "&" in a message is not a hotkey
            TextAlign = ContentAlignment.MiddleCenter;
            Padding = new Padding(10, 5, 10, 5);
            Margin = new Padding(6, 0, 6, 0);
            // Anchor None: don't let the parent's RTL mirror widen it.
            Anchor = AnchorStyles.None;
            Cursor = Cursors.Hand;
            Visible = false;
            // Changed is a process-wide static event; the pill unsubscribes
            // when it is disposed or its handle is destroyed for good.
            Changed += OnChanged;
            Click += (a, b) =>
            {
                string p = _page;
                // Reset before opening the page so the count drops even if opening the browser
                // fails.
                _count = 0;
                Visible = false;   // a click looks right now, not after the next tick
                CloudLink.OpenWeb(FindForm(), p);
            };
        }

        void OnChanged(object s, EventArgs e)
        {
            try
            {
                // A Changed raise can still reach a pill that is already disposed, and touching
                // one would throw.
                if (IsDisposed) return;
                Text = L.T("orders_online_count") + _count.ToString(Fmt.Inv);
                _tip.SetToolTip(this, _last);
                // The pill hides itself whenever nothing is waiting, so a zero count never shows
                // as text.
                Visible = _count > 0;
            }
            catch (Exception) { }
        }

        // Adds the pill as a new auto-sized column of the given header row.
        // Only in cloud mode.
        public static void Attach(TableLayoutPanel who)
        {
            try
            {
                if (!Store.CloudMode) return;   // cloud-only feature
                var p = new OnlineOrdersPill();
                who.ColumnCount = who.ColumnCount + 1;
                who.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                who.Controls.Add(p, who.ColumnCount - 1, 0);
            }
            catch (Exception e) { Store.Log(e); }
        }

        // Changed is a process-wide static event; without this the handler's
        // capture of this pill and its whole till form stays alive.
        protected override void OnHandleDestroyed(EventArgs e)
        {
            if (!RecreatingHandle) Changed -= OnChanged;
            base.OnHandleDestroyed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Changed -= OnChanged;
            base.Dispose(disposing);
        }

        // Rounds the label's corners into a pill shape.
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            try
            {
                var path = new System.Drawing.Drawing2D.GraphicsPath();
                // The diameter is never below 8 pixels, so a very short label still gets a rounded
                // corner and not a zero-sized arc.
                int d = Math.Max(4, Height / 2);          // half-pill corners
                path.AddArc(0, 0, d * 2, d * 2, 180, 90);
                path.AddArc(Width - d * 2 - 1, 0, d * 2, d * 2, 270, 90);
                path.AddArc(Width - d * 2 - 1, Height - d * 2 - 1, d * 2, d * 2, 0, 90);
                path.AddArc(0, Height - d * 2 - 1, d * 2, d * 2, 90, 90);
                path.CloseFigure();
                Region = new Region(path);
            }
            catch { /* a pill with square corners is not an error */ }
        }

        // Where the badge should send the cashier ("orders" / "waiter").
        // Static for the same reason Changed is static: Notify is called
        // from the process-wide dispatcher, not from any one pill.
        static string _page = "orders";
        static string _last = "";
        readonly ToolTip _tip = new ToolTip();

        public static void Notify(Dictionary<string, object> m)
        {
            string t = JsonText.Str(m, "t"), op = JsonText.Str(m, "op");
            // Only these three events count as news; updates, cancels and other kinds leave the
            // count and the last text untouched.
            bool news = (t == "order" && op == "new")
                     || (t == "call" && op == "new")
                     || (t == "bill" && op == "stale");
            if (!news) return;

            _count++;
            // Only a new order whose source is "shop" opens the orders page; calls, stale bills
            // and other orders open the waiter page.
            _page = (t == "order" && JsonText.Str(m, "source") == "shop") ? "orders" : "waiter";
            string label = JsonText.Str(m, "label");
            if (t == "call")
                _last = label + L.T(JsonText.Str(m, "kind") == "bill" ? "orders_call_bill" : "orders_call_waiter");
            else if (t == "bill")
                _last = label + L.T("orders_bill_open_long");
            else
                _last = L.T("orders_order_prefix")
                    + JsonText.Long(m, "no").ToString(Fmt.Inv)
                    + (label.Length > 0 ? " · " + label : "");

            object sd;
            // Plays unless the event carries "sound" as a boolean false; a missing or non-boolean
            // value still plays.
            if (!m.TryGetValue("sound", out sd) || !(sd is bool) || (bool)sd)
                try { System.Media.SystemSounds.Exclamation.Play(); } catch (Exception) { }

            // Copied to a local first so an unsubscribe between the null check and the call can't
            // leave a null to invoke.
            var h = Changed;
            if (h != null) h(null, EventArgs.Empty);
        }
    }
}
