using System;

namespace ZalteRio
{
    /// <summary>Where one payment attempt stands after an engine step: its journal entry, its
    /// state, the text key that tells the cashier why (when not approved) and, for an approved
    /// one, the payment.</summary>
    public sealed class PaymentAttempt
    {
        public PaymentJournalEntry Entry;
        public AttemptState State = AttemptState.NotStarted;
        public string MessageKey = "";
        public PaymentResult Result;

        public bool Approved { get { return State == AttemptState.Approved; } }

        /// <summary>Whether someone has to settle what happened (the terminal could not say).</summary>
        public bool MustResolve
        {
            get { return State == AttemptState.NeedsHumanConfirmation || State == AttemptState.Need_Resolve; }
        }

        internal static PaymentAttempt Of(PaymentJournalEntry e)
        {
            PaymentAttempt a = new PaymentAttempt();
            a.Entry = e;
            if (e == null) return a;
            a.State = e.State;
            a.MessageKey = e.MessageKey ?? "";
            a.Result = e.Result();
            return a;
        }

        /// <summary>The payment record a sale keeps for an approved attempt (a charge takes money
        /// in, a refund or void gives it back, so its amount is negative); null when nothing was
        /// approved.</summary>
        public SalePayment Record()
        {
            if (!Approved || Entry == null) return null;
            PaymentJournalEntry e = Entry;
            SalePayment p = new SalePayment();
            p.Kind = e.IsQr ? SalePayment.Qr : SalePayment.Terminal;
            p.Driver = e.Provider ?? "";
            decimal amount = PayMoney.FromMinor(e.AmountMinor, e.Currency);
            p.Amount = e.Kind == PaymentKind.Sale ? amount : -amount;
            p.Ref = e.Ref ?? ""; p.AuthCode = e.AuthCode ?? ""; p.Scheme = e.Scheme ?? ""; p.Last4 = e.Last4 ?? "";
            p.TerminalId = e.TerminalId ?? ""; p.Rrn = e.Rrn ?? "";
            p.At = Fmt.IsBlank(e.At) ? Stamps.Iso(Host.Clock.NowOffset) : e.At;
            p.Verified = e.Verified && Fmt.IsBlank(e.ConfirmedBy);
            p.Key = e.Key ?? "";
            if (!Fmt.IsBlank(e.ConfirmedBy)) p.Note = "confirmed from the slip by " + e.ConfirmedBy;
            return p;
        }
    }
}
