using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A QR payment provider: it opens a QR for a request (Create), tells where one
    /// stands (Get, by the provider's id), cancels an open one and refunds a paid one (when its
    /// Caps say so). Id is the provider's code ("simulator", "fawry"...).</summary>
    public interface IQrPayment
    {
        string Id { get; }
        QrCaps Caps { get; }
        QrRequest Create(PaymentRequest r);
        /// <summary>Null when nothing new can be said (ask again later).</summary>
        QrState Get(string id);
        void Cancel(string id);
        PaymentResult Refund(PaymentRequest r);
        /// <summary>Whether a provider's call-back is genuine; id names the payment it is about.</summary>
        bool VerifyWebhook(IDictionary<string, string> headers, string body, out string id);
    }
}
