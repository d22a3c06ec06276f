namespace ZalteRio
{
    /// <summary>A provider's answer to a request, or to a question about one: the outcome, and
    /// for money that moved the provider's references and the card's scheme and last four
    /// digits (never more of the card).</summary>
    public sealed class PaymentResult
    {
        public PaymentOutcome Outcome = PaymentOutcome.Unknown;
        /// <summary>The driver (provider) that answered.</summary>
        public string Driver = "";
        /// <summary>The attempt's key.</summary>
        public string Key = "";
        public long AmountMinor;
        public string Currency = "";
        public string Ref = "";
        public string AuthCode = "";
        public string Scheme = "";
        public string Last4 = "";
        public string TerminalId = "";
        public string Rrn = "";
        /// <summary>When the provider approved it (ISO 8601).</summary>
        public string At = "";
        /// <summary>The provider itself confirmed the money (not a person reading a slip).</summary>
        public bool Verified;
        /// <summary>The provider's own words, for the log.</summary>
        public string RawStatus = "";
        /// <summary>The text key that tells the cashier what happened; "" for the usual one.</summary>
        public string MessageKey = "";

        public bool Paid { get { return Outcome == PaymentOutcome.Paid; } }

        public static PaymentResult Of(PaymentOutcome outcome, string driver, string key)
        {
            return new PaymentResult
            {
                Outcome = outcome,
                Driver = driver ?? "",
                Key = key ?? "",
                Verified = outcome == PaymentOutcome.Paid,
            };
        }

        /// <summary>The request never went out, for the reason the text key gives.</summary>
        public static PaymentResult NotSent(string driver, string key, string messageKey)
        {
            PaymentResult r = Of(PaymentOutcome.NotSent, driver, key);
            r.MessageKey = messageKey ?? "";
            r.RawStatus = "not sent";
            return r;
        }
    }
}
