using System;
using System.Drawing;

namespace ZalteRio
{
    ///<summary>Both customer-facing screens behind one switch: a mirror monitor and a pole display, either or both,
    ///as the licence and the setting allow.</summary>
    public static class CustomerScreens
    {
        ///<summary>The display type setting; "monitor" when nothing is set.</summary>
        public static string Type
        {
            // A till without settings loaded still gets the mirror monitor rather than no customer
            // screen at all.
            get { return Store.Settings == null ? "monitor" : Store.Settings.Get("cust_display_type", "monitor"); }
        }
        ///<summary>The licence feature that switches the customer display on at all.</summary>
        private static bool Feature { get { return Store.Feature("feat_cust_display"); } }

        /// <summary>
        /// The monitor is on for "monitor" and any "monitor_" type, so a combined type such as one
        /// ending in "pole" can drive both screens.
        /// </summary>
        public static bool MonitorOn { get { var t = Type; return Feature && (t == "monitor" || t.StartsWith("monitor_")); } }
        /// <summary>
        /// Both switches also need the licence feature, so a type setting alone never turns a
        /// screen on.
        /// </summary>
        public static bool PoleOn { get { var t = Type; return Feature && (t.EndsWith("pole") || t.EndsWith("led")); } }
        public static bool LedType { get { return Type.EndsWith("led"); } }

        /// <summary>
        /// Re-reads the setting on both screens; call after the display type or licence changes.
        /// </summary>
        public static void Apply()
        {
            CustomerDisplay.Apply();
            PoleDisplay.Apply();
        }

        ///<summary>Called when the till itself closes.</summary>
        public static void Close()
        {
            CustomerDisplay.CloseDisplay();
            // A pole fault is logged and swallowed so closing the till is never blocked by the
            // display.
            try { PoleDisplay.Shutdown(); } catch (Exception ex) { Store.Log(ex); }
        }

        ///<summary>Where the cart changes, both screens change. The pole shows the highlighted line (or the last one)
        ///and the running total.</summary>
        public static void ShowCart(Sale probe, int highlight)
        {
            CustomerDisplay.ShowCart(probe, highlight);
            try
            {
                // The mirror is updated first and on its own, so a pole failure below never stops
                // the monitor from showing the cart.
                if (!PoleDisplay.Enabled) return;
                if (probe == null || probe.Lines.Count == 0) { PoleDisplay.CartCleared(); return; }
                // An out-of-range highlight, including -1 for none, falls back to the last line:
                // with 3 lines, highlight 7 shows line 2.
                if (highlight < 0 || highlight >= probe.Lines.Count) highlight = probe.Lines.Count - 1;
                var line = probe.Lines[highlight];
                PoleDisplay.ShowItem(PoleDisplay.AsciiName(line.Display, line.ProductId), line.Qty, line.Price, probe.Total);
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        ///<summary>Card / transfer payment on the mirror — total, QR and a note; the pole shows the total.</summary>
        public static void ShowPayment(string title, decimal amount, Image qr, string note)
        {
            CustomerDisplay.ShowPayment(title, amount, qr, note);
            try { if (PoleDisplay.Enabled) PoleDisplay.ShowTotal(amount); }
            catch (Exception ex) { Store.Log(ex); }
        }

        ///<summary>Progress note on the mirror during a payment.</summary>
        public static void PaymentNote(string note) { CustomerDisplay.PaymentNote(note); }
        ///<summary>Back to the cart once the payment has ended.</summary>
        public static void EndPayment() { CustomerDisplay.EndPayment(); }

        ///<summary>Change on both customer screens together.</summary>
        public static void ShowPaid(Sale s, decimal paid)
        {
            CustomerDisplay.ShowPaid(s, paid);
            try
            {
                if (!PoleDisplay.Enabled || s == null) return;
                // Change is derived here, not taken from the sale: total 17.50 paid 20.00 shows
                // 2.50; an underpayment shows a negative amount.
                PoleDisplay.ShowPaid(s.Total, paid, paid - s.Total, s.Tender);
            }
            catch (Exception ex) { Store.Log(ex); }
        }
    }
}
