using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The payment records of a sale as printed rows (receipt, thermal and A4
    /// invoice): per payment, how it was paid and the amount, then the card and the
    /// provider's codes in small print. Never a full card number: only the last four digits
    /// are ever kept.</summary>
    public static class PaymentLines
    {
        /// <summary>A payment driver's name as the words' language shows it; "" for none.</summary>
        public static string ProviderName(string driver, ReceiptWords words)
        {
            string code = (driver ?? "").Trim();
            if (code.Length == 0) return "";
            PaymentProvider p = PaymentProviders.Get(code);
            if (p == null) return code;
            return p.Name(words == null ? L.Locale : words.Lang);
        }

        public static List<ReceiptRow> Rows(Sale sale, ReceiptWords words, bool printRef)
        {
            List<ReceiptRow> rows = new List<ReceiptRow>();
            if (sale == null || sale.Pay == null) return rows;
            ReceiptWords w = words ?? ReceiptWords.Locale(L.Locale);
            foreach (SalePayment p in sale.Pay)
            {
                if (p == null) continue;
                string how = p.IsQr ? w.T("pay_ln_qr") : p.IsTerminal ? w.T("pay_ln_card") : w.T("pay_ln_hand");
                string through = ProviderName(p.Driver, w);
                string label = through.Length > 0 ? how + " · " + through : how;
                if (p.Amount < 0m) label = w.T("pay_ln_refund") + " · " + label;
                rows.Add(ReceiptRow.Pair("pay", label, Fmt.Money(Math.Abs(p.Amount))).Small().LeftToRight());

                List<string> card = new List<string>();
                if (!Fmt.IsBlank(p.Scheme)) card.Add(p.Scheme.Trim().ToUpperInvariant());
                if (!Fmt.IsBlank(p.Last4)) card.Add("•••• " + CardMask.Last4(p.Last4));
                if (card.Count > 0) rows.Add(Detail("pay_card", w.T("pay_ln_card_no"), string.Join(" ", card.ToArray())));
                if (!Fmt.IsBlank(p.AuthCode)) rows.Add(Detail("pay_auth", w.T("pay_ln_auth"), p.AuthCode.Trim()));
                if (printRef && !Fmt.IsBlank(p.Ref)) rows.Add(Detail("pay_ref", w.T("pay_ln_ref"), p.Ref.Trim()));
                if (printRef && !Fmt.IsBlank(p.Rrn)) rows.Add(Detail("pay_rrn", w.T("pay_ln_rrn"), p.Rrn.Trim()));
                if (!Fmt.IsBlank(p.TerminalId)) rows.Add(Detail("pay_terminal", w.T("pay_ln_terminal"), p.TerminalId.Trim()));
                if (p.IsManual && !p.Verified)
                    rows.Add(ReceiptRow.Text("pay_unverified", w.T("pay_ln_unverified")).Small());
            }
            return rows;
        }

        static ReceiptRow Detail(string key, string label, string value)
        {
            ReceiptRow r = ReceiptRow.Pair(key, label, value).Small().LeftToRight();
            return r;
        }
    }
}
