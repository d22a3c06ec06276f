using System;

namespace ZalteRio
{
    /// <summary>An open QR payment at its provider: the provider's id for it, the attempt's key,
    /// what the code carries (a payment URL or EMV text, a data:image URL, or a "fawry-r2p:"
    /// request-to-pay reference with no picture), the amount, and when it stops working.</summary>
    public sealed class QrRequest
    {
        public string Id = "";
        public string Key = "";
        public string Payload = "";
        public long AmountMinor;
        public string Currency = "";
        /// <summary>When the code stops working; null when the provider did not say.</summary>
        public DateTimeOffset? ExpiresAt;

        /// <summary>The "qr" object of the payment API: payload, id, amount (minor units),
        /// currency, expires_at (ISO 8601) or expires_sec (seconds from now).</summary>
        public static QrRequest FromJson(object o)
        {
            QrRequest q = new QrRequest();
            if (o == null) return q;
            q.Payload = JsonText.Str(o, "payload");
            q.Id = JsonText.Str(o, "id");
            q.Key = JsonText.Str(o, "key");
            q.AmountMinor = JsonText.Long(o, "amount");
            q.Currency = JsonText.Str(o, "currency");
            DateTimeOffset at;
            if (Stamps.TryParseIso(JsonText.Str(o, "expires_at"), out at)) q.ExpiresAt = at;
            else
            {
                long sec = JsonText.Long(o, "expires_sec");
                if (sec > 0) q.ExpiresAt = Host.Clock.NowOffset.AddSeconds(sec);
            }
            return q;
        }
    }
}
