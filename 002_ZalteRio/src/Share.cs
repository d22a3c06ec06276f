/*
 * Builds a plain-text receipt for a sale and opens a WhatsApp chat link prefilled with it. The
 * phone number is one the operator confirms or types, starting from the customer's stored number
 * when the sale has one. ReceiptText can also be used on its own.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace ZalteRio
{
    public static class Share
    {
        public static void WhatsApp(IWin32Window owner, Sale s)
        {
            string phone = "";
            if (!Fmt.IsBlank(s.CustomerId))
            {
                Customer c = Store.FindCustomer(s.CustomerId);
                if (c != null) phone = c.Phone;
            }
            // The prompt starts with the customer's phone, or empty; a null answer means the
            // operator cancelled.
            phone = TextPrompt.Ask(owner, L.T("wa_phone"), phone);
            if (phone == null) return;
            string num = NormalizePhone(phone);
            // Normalized numbers shorter than 10 characters are rejected before anything is
            // opened.
            if (num.Length < 10) { BigMsg.Info(owner, L.T("wa_bad_phone")); return; }
            try
            {
                // The receipt text is percent-encoded with Uri.EscapeDataString so line breaks and
                // symbols survive in the query. Process.Start hands the URL to the system's
                // default handler.
                Process.Start("https://wa.me/" + num + "?text=" + Uri.EscapeDataString(ReceiptText(s)));
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(owner, ex.Message, ex);
            }
        }

        public static string NormalizePhone(string raw)
        {
            return PhoneRules.International(raw);
        }

        /// <summary>
        /// The receipt is built in this order: shop name, optional header, receipt number and time,
        /// optional customer, line items, then totals, payment, an optional share link, the footer
        /// and an optional review line.
        /// </summary>
        public static string ReceiptText(Sale s)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Store.Settings.Get("shop_name", "")).Append('\n');
            string h = Store.Settings.Get("receipt_header", "");
            if (!Fmt.IsBlank(h)) sb.Append(h).Append('\n');
            sb.Append(L.T("r_receipt")).Append(' ').Append(s.ReceiptNo.ToString(Fmt.Inv)).Append("  ·  ").Append(Fmt.DateTimeShown(s.Time)).Append('\n');
            if (!Fmt.IsBlank(s.CustomerName)) sb.Append(L.T("client")).Append(": ").Append(s.CustomerName).Append('\n');
            sb.Append("------------------\n");
            foreach (SaleLine l in s.Lines)
            {
                sb.Append(Fmt.Qty(l.Qty, l.Unit)).Append(" × ").Append(l.Display).Append(" = ").Append(Fmt.Money(l.Total));
                if (l.Discount > 0) sb.Append(" (").Append(L.T("discount")).Append(' ').Append(Fmt.Money(l.Discount)).Append(')');
                sb.Append('\n');
            }
            sb.Append("------------------\n");
            if (s.Discount > 0) sb.Append(L.T("discount")).Append(": -").Append(Fmt.Money(s.Discount)).Append('\n');
            // The service line appears for any nonzero amount, negative included.
            if (s.Service != 0) sb.Append(L.T("cd_service", Fmt.Qty(s.ServicePercent))).Append(": ").Append(Fmt.Money(s.Service)).Append('\n');
            // When VAT was not added on top, a short "included" note follows the amount.
            if (s.VatPercent > 0) sb.Append(L.T("cd_vat", Fmt.Qty(s.VatPercent))).Append(": ").Append(Fmt.Money(s.Vat)).Append(s.VatAdded ? "" : " (" + L.T("vat_included_short") + ")").Append('\n');
            sb.Append(L.T("total")).Append(": ").Append(Fmt.MoneyCur(s.Total)).Append('\n');
            // Credit and card sales get a fixed line. Otherwise change is shown only when the
            // amount paid exceeds the total, for example 100 paid on 85 shows 15.
            if (s.Tender == "CREDIT") sb.Append(L.T("cd_credit")).Append('\n');
            else if (s.Tender == "CARD") sb.Append(L.T("cd_card")).Append('\n');
            else if (s.Paid > s.Total) sb.Append(L.T("cd_paid")).Append(": ").Append(Fmt.MoneyCur(s.Paid)).Append("  ·  ").Append(L.T("cd_change")).Append(": ").Append(Fmt.MoneyCur(s.Paid - s.Total)).Append('\n');

            if (Eta.Enabled)
            {
                string l = Eta.ShareLink(s);
                if (l != null) sb.Append(L.T("r_eta")).Append(":\n").Append(l).Append('\n');
            }

            string foot = Store.Settings.Get("receipt_footer", "");
            // An empty footer falls back to the localized thanks line.
            sb.Append(Fmt.IsBlank(foot) ? L.T("cd_thanks") : foot);
            string rv = ReviewLink.Normalize(Store.Settings.Get("review_link", ""));
            // The review link is added only to sales whose Kind is "SALE" and only when
            // ReviewLink.Normalize returns a non-empty link.
            if (!string.IsNullOrEmpty(rv) && s.Kind == "SALE") sb.Append('\n').Append(L.T("rvw_wa", rv));
            return sb.ToString();
        }
    }
}
