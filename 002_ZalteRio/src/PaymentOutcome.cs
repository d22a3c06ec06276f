namespace ZalteRio
{
    /// <summary>What a provider said about a payment.</summary>
    public enum PaymentOutcome
    {
        /// <summary>The money moved (taken, or given back for a refund).</summary>
        Paid,
        Declined,
        Cancelled,
        Expired,
        /// <summary>Sent, and no answer came: the money may or may not have moved.</summary>
        Unknown,
        /// <summary>The request never reached the provider.</summary>
        NotSent,
        /// <summary>The terminal was busy with something else; nothing was sent.</summary>
        Busy,
    }
}
