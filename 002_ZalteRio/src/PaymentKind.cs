namespace ZalteRio
{
    /// <summary>What a payment request does with the money: a sale charges it (a journal
    /// entry calls that a charge), a refund or a void gives it back.</summary>
    public enum PaymentKind
    {
        Sale = 0,
        /// <summary>The journal's name for a sale: money taken in.</summary>
        Charge = 0,
        Refund = 1,
        Void = 2,
    }
}
