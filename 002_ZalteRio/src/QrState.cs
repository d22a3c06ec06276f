namespace ZalteRio
{
    /// <summary>What a QR provider says about one QR payment now; for a paid one, the payment.</summary>
    public sealed class QrState
    {
        public QrStatus Status = QrStatus.Pending;
        /// <summary>The provider's own word for it, for the log.</summary>
        public string RawStatus = "";
        /// <summary>The payment, when Status is Paid.</summary>
        public PaymentResult Result;

        public static QrState Of(QrStatus status)
        {
            return new QrState { Status = status, RawStatus = status.ToString().ToLowerInvariant() };
        }

        public static QrState Paid(PaymentResult result)
        {
            return new QrState { Status = QrStatus.Paid, RawStatus = "paid", Result = result };
        }
    }
}
