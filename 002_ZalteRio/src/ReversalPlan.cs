using System;

namespace ZalteRio
{
    /// <summary>How money of a sale paid through a terminal or a QR provider comes back: as a
    /// void (the whole payment, the same day, when the terminal can void), as a refund (when the
    /// medium can refund), or by hand (ThroughDriver false). Max is the most that can come back
    /// through the medium: the payment's own amount.</summary>
    public sealed class ReversalPlan
    {
        public PaymentKind Kind = PaymentKind.Refund;
        public bool Qr;
        public bool ThroughDriver;
        public decimal Max;
        /// <summary>The provider's reference of the payment and its attempt key.</summary>
        public string OriginalRef = "";
        public string OriginalKey = "";

        /// <param name="original">the sale the money was taken on</param>
        /// <param name="back">what is to come back</param>
        /// <param name="isVoid">the whole sale is being voided</param>
        /// <param name="canRefund">the medium can refund</param>
        /// <param name="canVoid">the terminal can void</param>
        public static ReversalPlan For(Sale original, decimal back, bool isVoid, bool canRefund, bool canVoid)
        {
            ReversalPlan plan = new ReversalPlan();
            SalePayment p = SalePayments.Verified(original);
            if (p == null || back <= 0m) return plan;
            decimal paid = Math.Abs(p.Amount);
            plan.Qr = p.IsQr;
            plan.Max = Math.Min(back, paid);
            plan.OriginalRef = !Fmt.IsBlank(p.Ref) ? p.Ref : (p.Rrn ?? "");
            plan.OriginalKey = p.Key ?? "";

            // A void cancels the payment as a whole, and terminals void only today's payments.
            bool sameDay = true;
            DateTimeOffset at;
            if (Stamps.TryParseIso(p.At, out at)) sameDay = at.LocalDateTime.Date == Host.Clock.Today;
            else if (original != null && original.Time != DateTime.MinValue) sameDay = original.Time.Date == Host.Clock.Today;
            if (isVoid && !plan.Qr && canVoid && sameDay && back >= paid)
            {
                plan.Kind = PaymentKind.Void;
                plan.ThroughDriver = true;
                plan.Max = paid;
                return plan;
            }
            plan.Kind = PaymentKind.Refund;
            plan.ThroughDriver = canRefund;
            return plan;
        }
    }
}
