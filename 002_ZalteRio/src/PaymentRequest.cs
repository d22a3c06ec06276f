namespace ZalteRio
{
    /// <summary>One request to a payment provider: a charge, a refund or a void, for an amount in
    /// minor units of a currency, under a key that names this one attempt (the provider keeps it,
    /// so the same key asked twice is the same money, never twice the money).</summary>
    public sealed class PaymentRequest
    {
        /// <summary>The attempt's key, "&lt;sale key&gt;:p1" (PaymentKeys).</summary>
        public string Key = "";
        public PaymentKind Kind = PaymentKind.Sale;
        public long AmountMinor;
        /// <summary>ISO 4217 code ("EGP").</summary>
        public string Currency = "";
        /// <summary>A note the provider may show on its statement.</summary>
        public string Note = "";
        /// <summary>How long the request may stay open (a QR's life), in seconds; 0 = the provider's own.</summary>
        public int TimeoutSec;
        /// <summary>The sale the money belongs to (its receipt number or reference).</summary>
        public string SaleRef = "";
        /// <summary>For a refund or void: the provider's reference of the original payment and
        /// the original attempt's key.</summary>
        public string OriginalRef = "";
        public string OriginalKey = "";
    }
}
