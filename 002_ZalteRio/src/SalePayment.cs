using System;

namespace ZalteRio
{
    /// <summary>The record of one electronic payment on a sale: a card terminal's approval, a
    /// live QR payment, or a card or static QR taken by hand. A void or a return carries the
    /// same records with negative amounts.</summary>
    public class SalePayment
    {
        /// <summary>How the money was taken.</summary>
        public const string Terminal = "terminal", Qr = "qr", Hand = "hand";

        /// <summary><see cref="Terminal"/>, <see cref="Qr"/> or <see cref="Hand"/>.</summary>
        public string Kind = Hand;
        /// <summary>The payment driver (provider) that took it; blank when taken by hand.</summary>
        public string Driver = "";
        /// <summary>The amount, in money (negative for a refund).</summary>
        public decimal Amount;
        /// <summary>The provider's reference, authorisation code, card scheme and the card's last
        /// four digits, as far as the provider reports them.</summary>
        public string Ref = "";
        public string AuthCode = "";
        public string Scheme = "";
        public string Last4 = "";
        public string TerminalId = "";
        public string Rrn = "";
        /// <summary>When the provider approved it (ISO 8601).</summary>
        public string At = "";
        /// <summary>The provider confirmed the money; false for anything typed by hand.</summary>
        public bool Verified;
        public string Note = "";
        /// <summary>The payment journal's key for the attempt, so a stored sale can be found
        /// from its payment.</summary>
        public string Key = "";

        public bool IsTerminal { get { return Kind == Terminal; } }
        public bool IsQr { get { return Kind == Qr; } }
        /// <summary>Taken by hand: nothing but the cashier vouches for it.</summary>
        public bool IsManual { get { return Kind == Hand || (Kind != Terminal && Kind != Qr); } }

        /// <summary>A card (or static QR) payment the cashier confirmed by hand, with the last
        /// four digits and the approval code when they were typed.</summary>
        public static SalePayment ByHand(decimal amount, string last4, string authCode)
        {
            SalePayment p = new SalePayment();
            p.Kind = Hand;
            p.Amount = amount;
            p.Last4 = CardMask.Last4(last4 ?? "");
            p.AuthCode = CardMask.Code(authCode ?? "", 12);
            p.Verified = false;
            p.At = Stamps.Iso(Host.Clock.NowOffset);
            return p;
        }

        public SalePayment Copy()
        {
            return (SalePayment)MemberwiseClone();
        }

        /// <summary>The record as a JSON object, in the form <see cref="FromJson"/> reads (the
        /// amount in minor units); empty texts are left out.</summary>
        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj().Set("kind", Kind ?? Hand).Set("amount", Money.ToMinor(Amount)).Set("verified", Verified);
            Opt(o, "driver", Driver); Opt(o, "ref", Ref); Opt(o, "auth_code", AuthCode); Opt(o, "scheme", Scheme);
            Opt(o, "last4", Last4); Opt(o, "terminal_id", TerminalId); Opt(o, "rrn", Rrn); Opt(o, "at", At);
            Opt(o, "note", Note); Opt(o, "key", Key);
            return o;
        }

        static void Opt(JsonObj o, string key, string value)
        {
            if (!string.IsNullOrEmpty(value)) o.Set(key, value);
        }

        /// <summary>A payment record from its JSON object ("pay" in the payment API's answers):
        /// the amount in minor units under "amount"; null when the value is not an object.</summary>
        public static SalePayment FromJson(object o)
        {
            if (o == null || !JsonText.Has(o, "amount") && !JsonText.Has(o, "driver") && !JsonText.Has(o, "kind")) return null;
            SalePayment p = new SalePayment();
            string kind = JsonText.Str(o, "kind");
            p.Kind = kind == Terminal || kind == Qr ? kind : Hand;
            p.Driver = JsonText.Str(o, "driver");
            p.Amount = Money.FromMinor(JsonText.Long(o, "amount"));
            p.Ref = JsonText.Str(o, "ref");
            p.AuthCode = JsonText.Has(o, "auth_code") ? JsonText.Str(o, "auth_code") : JsonText.Str(o, "auth");
            p.Scheme = JsonText.Str(o, "scheme");
            p.Last4 = JsonText.Str(o, "last4");
            p.TerminalId = JsonText.Str(o, "terminal_id");
            p.Rrn = JsonText.Str(o, "rrn");
            p.At = JsonText.Str(o, "at");
            p.Verified = JsonText.Bool(o, "verified");
            p.Note = JsonText.Str(o, "note");
            p.Key = JsonText.Str(o, "key");
            return p;
        }
    }
}
