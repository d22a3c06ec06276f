using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The payment records a sale carries (card terminal, QR, by hand): which of them
    /// went through a medium that can be reversed, whether they fit the sale, and the record of
    /// a reversal.</summary>
    public static class SalePayments
    {
        /// <summary>The first payment the terminal or the QR provider confirmed, which a void
        /// or return can reverse through it; null when there is none.</summary>
        public static SalePayment Verified(Sale s)
        {
            if (s == null || s.Pay == null) return null;
            foreach (SalePayment p in s.Pay)
                if (p != null && p.Verified && (p.IsTerminal || p.IsQr) && p.Amount > 0m) return p;
            return null;
        }

        /// <summary>"" when the records fit the sale; "tender" when a cash sale carries
        /// terminal or QR records, "sign" when a record goes the wrong way (a sale takes money
        /// in, a void or return gives it back), "over" when the records add up to more than
        /// the part paid electronically.</summary>
        public static string Check(Sale s)
        {
            if (s == null || s.Pay == null || s.Pay.Count == 0) return "";
            bool back = s.Kind != "SALE";
            decimal sum = 0m;
            bool medium = false;
            foreach (SalePayment p in s.Pay)
            {
                if (p == null) continue;
                if (p.IsTerminal || p.IsQr) medium = true;
                if (p.Amount == 0m) continue;
                if (back ? p.Amount > 0m : p.Amount < 0m) return "sign";
                sum += Math.Abs(p.Amount);
            }
            if (s.Tender == "CASH" || s.Tender == "CREDIT") return medium || sum > 0m ? "tender" : "";
            if (sum > Math.Abs(s.CardPart) + 0.01m) return "over";
            return "";
        }

        /// <summary>The record of money sent back through the terminal or the QR provider
        /// (negative, as a void or return carries it).</summary>
        public static SalePayment Reversal(PaymentResult result, bool qr, decimal amount)
        {
            SalePayment p = new SalePayment();
            p.Kind = qr ? SalePayment.Qr : SalePayment.Terminal;
            p.Amount = -Math.Abs(amount);
            if (result != null)
            {
                p.Ref = result.Ref ?? "";
                p.AuthCode = result.AuthCode ?? "";
                p.Scheme = result.Scheme ?? "";
                p.Last4 = result.Last4 ?? "";
                p.TerminalId = result.TerminalId ?? "";
                p.Rrn = result.Rrn ?? "";
                p.At = string.IsNullOrEmpty(result.At) ? Stamps.Iso(Host.Clock.NowOffset) : result.At;
                p.Verified = result.Verified;
            }
            else p.At = Stamps.Iso(Host.Clock.NowOffset);
            p.Note = "reversal";
            return p;
        }
    }
}
