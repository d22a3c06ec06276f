namespace ZalteRio
{
    /// <summary>Where a QR payment stands at its provider.</summary>
    public enum QrStatus
    {
        Pending,
        Paid,
        Expired,
        Declined,
        /// <summary>Over at the provider without money: refused, cancelled, never sent, unmatched.</summary>
        Refused,
    }
}
