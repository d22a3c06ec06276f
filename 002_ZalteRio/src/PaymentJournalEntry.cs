using System;

namespace ZalteRio
{
    /// <summary>One payment attempt as the journal keeps it, written before the request goes out
    /// and again at every answer, so that an attempt the till lost track of (a crash, a power cut)
    /// is found again at the next start: what was asked (key, sale, kind, provider, amount, the
    /// frozen cart), where it stands, what the provider answered, and how it was closed (committed
    /// to a sale, or abandoned with a reason).</summary>
    public sealed class PaymentJournalEntry
    {
        public string Key = "";
        /// <summary>The sale key the attempt belongs to (PaymentKeys.SaleOf(Key) for the usual keys).</summary>
        public string SaleKey = "";
        public PaymentKind Kind = PaymentKind.Sale;
        /// <summary>The driver (provider) the request went to.</summary>
        public string Provider = "";
        public bool IsQr;
        public long AmountMinor;
        public string Currency = "";
        /// <summary>The cart frozen when the money was asked for (DeskPay.CartOf), to rebuild the sale.</summary>
        public string Cart = "";
        public string Note = "";
        /// <summary>When the attempt was made and last changed (ISO 8601).</summary>
        public string Created = "";
        public string Updated = "";

        public AttemptState State = AttemptState.NotStarted;
        public string MessageKey = "";

        // What the provider answered.
        public string Ref = "";
        public string AuthCode = "";
        public string Scheme = "";
        public string Last4 = "";
        public string TerminalId = "";
        public string Rrn = "";
        public string At = "";
        public bool Verified;
        public string RawStatus = "";
        /// <summary>Who confirmed the payment from the terminal's slip; "" when the terminal did.</summary>
        public string ConfirmedBy = "";

        // A QR payment.
        public string QrId = "";
        public string QrPayload = "";
        /// <summary>When the QR stops working (ISO 8601); "" when the provider did not say.</summary>
        public string ExpiresAt = "";

        // A refund or a void.
        public string OriginalRef = "";
        public string OriginalKey = "";
        public string SaleRef = "";

        /// <summary>Nothing more will happen to the attempt.</summary>
        public bool Closed;
        /// <summary>The sale the money went onto (its receipt number or reference); "" when it went
        /// onto none.</summary>
        public string Committed = "";
        public string Reason = "";
        public string ClosedAt = "";

        /// <summary>Money moved and no sale holds it yet.</summary>
        public bool AwaitsCommit { get { return State == AttemptState.Approved && !Closed; } }

        /// <summary>Money moved and the attempt was closed without a sale.</summary>
        public bool Unmatched { get { return State == AttemptState.Approved && Closed && Committed.Length == 0; } }

        public DateTimeOffset ExpiresAtOr(DateTimeOffset fallback)
        {
            DateTimeOffset at;
            return Stamps.TryParseIso(ExpiresAt, out at) ? at : fallback;
        }

        public PaymentJournalEntry Copy()
        {
            return (PaymentJournalEntry)MemberwiseClone();
        }

        /// <summary>Takes a provider's answer: the outcome decides the state (and the message key
        /// when the provider named none); a payment's references are kept.</summary>
        internal void Take(PaymentResult r)
        {
            if (r == null) return;
            RawStatus = r.RawStatus ?? "";
            switch (r.Outcome)
            {
                case PaymentOutcome.Paid:
                    State = AttemptState.Approved;
                    MessageKey = "";
                    Ref = r.Ref ?? ""; AuthCode = r.AuthCode ?? ""; Scheme = r.Scheme ?? "";
                    Last4 = CardMask.Last4(r.Last4 ?? ""); TerminalId = r.TerminalId ?? ""; Rrn = r.Rrn ?? "";
                    At = Fmt.IsBlank(r.At) ? Stamps.Iso(Host.Clock.NowOffset) : r.At;
                    Verified = r.Verified;
                    break;
                case PaymentOutcome.Declined:
                    State = AttemptState.Declined; MessageKey = Key_(r, "pay_msg_declined"); break;
                case PaymentOutcome.Cancelled:
                    State = AttemptState.Cancelled; MessageKey = Key_(r, "pay_msg_cancelled"); break;
                case PaymentOutcome.Expired:
                    State = AttemptState.Expired; MessageKey = Key_(r, "pay_msg_expired"); break;
                case PaymentOutcome.NotSent:
                    State = AttemptState.NotStarted; MessageKey = Key_(r, "pay_msg_unreachable"); break;
                case PaymentOutcome.Busy:
                    State = AttemptState.NotStarted; MessageKey = Key_(r, "pay_msg_busy"); break;
                default:
                    State = IsQr ? AttemptState.Running : AttemptState.Need_Resolve; MessageKey = r.MessageKey ?? ""; break;
            }
        }

        static string Key_(PaymentResult r, string def)
        {
            return Fmt.IsBlank(r.MessageKey) ? def : r.MessageKey;
        }

        /// <summary>The answer as a result (for a paid attempt, the payment).</summary>
        internal PaymentResult Result()
        {
            PaymentOutcome o;
            switch (State)
            {
                case AttemptState.Approved: o = PaymentOutcome.Paid; break;
                case AttemptState.Declined: o = PaymentOutcome.Declined; break;
                case AttemptState.Cancelled: o = PaymentOutcome.Cancelled; break;
                case AttemptState.Expired: o = PaymentOutcome.Expired; break;
                case AttemptState.NotStarted: o = PaymentOutcome.NotSent; break;
                default: o = PaymentOutcome.Unknown; break;
            }
            PaymentResult r = PaymentResult.Of(o, Provider, Key);
            r.AmountMinor = AmountMinor; r.Currency = Currency;
            r.Ref = Ref; r.AuthCode = AuthCode; r.Scheme = Scheme; r.Last4 = Last4;
            r.TerminalId = TerminalId; r.Rrn = Rrn; r.At = At; r.Verified = State == AttemptState.Approved && Verified;
            r.RawStatus = RawStatus; r.MessageKey = MessageKey;
            return r;
        }

        // ------------------------------------------------------------------ the file form

        public JsonObj ToJson()
        {
            return JsonText.Obj()
                .Set("key", Key).Set("sale", SaleKey).Set("kind", PayWire.KindName(Kind))
                .Set("provider", Provider).Set("qr", IsQr).Set("amount", AmountMinor).Set("currency", Currency)
                .Set("cart", Cart).Set("note", Note).Set("created", Created).Set("updated", Updated)
                .Set("state", PayWire.StateName(State)).Set("message", MessageKey)
                .Set("ref", Ref).Set("auth_code", AuthCode).Set("scheme", Scheme).Set("last4", Last4)
                .Set("terminal_id", TerminalId).Set("rrn", Rrn).Set("at", At).Set("verified", Verified)
                .Set("raw", RawStatus).Set("confirmed_by", ConfirmedBy)
                .Set("qr_id", QrId).Set("qr_payload", QrPayload).Set("expires_at", ExpiresAt)
                .Set("original_ref", OriginalRef).Set("original_key", OriginalKey).Set("sale_ref", SaleRef)
                .Set("closed", Closed).Set("committed", Committed).Set("reason", Reason).Set("closed_at", ClosedAt);
        }

        public static PaymentJournalEntry FromJson(object o)
        {
            PaymentJournalEntry e = new PaymentJournalEntry();
            e.Key = JsonText.Str(o, "key");
            e.SaleKey = JsonText.Str(o, "sale");
            e.Kind = PayWire.KindOf(JsonText.Str(o, "kind"));
            e.Provider = JsonText.Str(o, "provider");
            e.IsQr = JsonText.Bool(o, "qr");
            e.AmountMinor = JsonText.Long(o, "amount");
            e.Currency = JsonText.Str(o, "currency");
            e.Cart = JsonText.Str(o, "cart");
            e.Note = JsonText.Str(o, "note");
            e.Created = JsonText.Str(o, "created");
            e.Updated = JsonText.Str(o, "updated");
            e.State = PayWire.StateOf(JsonText.Str(o, "state"));
            e.MessageKey = JsonText.Str(o, "message");
            e.Ref = JsonText.Str(o, "ref");
            e.AuthCode = JsonText.Str(o, "auth_code");
            e.Scheme = JsonText.Str(o, "scheme");
            e.Last4 = JsonText.Str(o, "last4");
            e.TerminalId = JsonText.Str(o, "terminal_id");
            e.Rrn = JsonText.Str(o, "rrn");
            e.At = JsonText.Str(o, "at");
            e.Verified = JsonText.Bool(o, "verified");
            e.RawStatus = JsonText.Str(o, "raw");
            e.ConfirmedBy = JsonText.Str(o, "confirmed_by");
            e.QrId = JsonText.Str(o, "qr_id");
            e.QrPayload = JsonText.Str(o, "qr_payload");
            e.ExpiresAt = JsonText.Str(o, "expires_at");
            e.OriginalRef = JsonText.Str(o, "original_ref");
            e.OriginalKey = JsonText.Str(o, "original_key");
            e.SaleRef = JsonText.Str(o, "sale_ref");
            e.Closed = JsonText.Bool(o, "closed");
            e.Committed = JsonText.Str(o, "committed");
            e.Reason = JsonText.Str(o, "reason");
            e.ClosedAt = JsonText.Str(o, "closed_at");
            return e;
        }
    }
}
