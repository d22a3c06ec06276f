namespace ZalteRio
{
    /// <summary>Where one payment attempt stands.</summary>
    public enum AttemptState
    {
        /// <summary>Nothing reached the provider: no money moved.</summary>
        NotStarted,
        /// <summary>Sent (or being sent) and not answered yet; a QR that is open at the provider.</summary>
        Running,
        /// <summary>Sent, and the answer was lost: the terminal must be asked what happened.</summary>
        Need_Resolve,
        /// <summary>The terminal could not say: the cashier must read the slip.</summary>
        NeedsHumanConfirmation,
        /// <summary>A QR request-to-pay waiting for the customer to key its reference in their app.</summary>
        NeedsKeying,
        /// <summary>A QR shown to the customer, waiting for the payment.</summary>
        QrPending,
        Approved,
        Declined,
        Cancelled,
        Expired,
    }
}
