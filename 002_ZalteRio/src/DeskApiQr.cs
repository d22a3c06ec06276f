using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// A QR driver that asks the till API for the code (<c>/v1/pay/qr</c>), so the staff
    /// screen shows the payload the API hands back and the API holds the provider keys.
    /// The state of an attempt is read back with GET <c>/v1/pay/qr/{id}</c> by the same key,
    /// and a cancel is posted to <c>/v1/pay/qr/{id}/cancel</c>. Webhooks are not handled here.
    /// </summary>
    public sealed class DeskApiQr : IQrPayment
    {
        private readonly string _id;
        /// <summary>
        /// An empty or null provider falls back to "qr", so Id is never empty.
        /// </summary>
        public DeskApiQr(string provider) { _id = string.IsNullOrEmpty(provider) ? "qr" : provider; }
        public string Id { get { return _id; } }
        public QrCaps Caps { get { return _caps; } }
        /// <summary>
        /// Cancel is the only capability set; one shared instance serves every driver.
        /// </summary>
        private static readonly QrCaps _caps = new QrCaps { Cancel = true };
        private static CloudClient Api
        {
            // No API client means the till is not paired.
            get { CloudClient c = CloudLink.Api; if (c == null) throw new System.InvalidOperationException("not_paired"); return c; }
        }

        /// <summary>
        /// The path of one attempt: every byte of the key outside the unreserved and
        /// sub-delimiter characters (plus <c>:</c> and <c>@</c>) is percent-encoded, so any key
        /// stays a single path segment.
        /// </summary>
        public static string PathOf(string key)
        {
            StringBuilder sb = new StringBuilder("/v1/pay/qr/");
            foreach (byte b in Encoding.UTF8.GetBytes(key ?? ""))
            {
                // The cast is only used when b is below 128, where the byte and the char agree;
                // every byte of a multi-byte UTF-8 sequence is escaped.
                char ch = (char)b;
                // Example: a key "a/b é" becomes "a%2Fb%20%C3%A9", so a slash can never add a path
                // segment.
                bool ok = b < 128 && (ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9' || "-._~!$&'()*+,;=:@".IndexOf(ch) >= 0);
                if (ok) sb.Append(ch); else sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public QrRequest Create(PaymentRequest r)
        {
            JsonObj body = JsonText.Obj()
                .Set("amount", r.AmountMinor)
                .Set("currency", r.Currency)
                .Set("note", r.Note ?? "")
                .Set("key", r.Key)
                .Set("sale", PaymentKeys.SaleOf(r.Key))
                .Set("expires_sec", r.TimeoutSec);
            string keyL = r.Key;
            // The sale key goes out as the call key too, so the same Create repeated for one key
            // refers to the same attempt at the API.
            object view = CloudLink.Call(delegate() { return Api.CallWithKey("POST", "/v1/pay/qr", JsonText.Write(body), keyL); });
            object qrv = JsonText.Get(view, "qr");
            string state = JsonText.Str(view, "state");
            // No QR and not approved means the API refused to start an attempt; the state and
            // message key are put in the exception text.
            if (qrv == null && state != "approved") throw new System.InvalidOperationException("pay/qr: " + state + " " + JsonText.Str(view, "message_key"));
            // An attempt that is already approved comes back without a QR; it still gets a
            // non-empty payload so the caller can finish the sale.
            QrRequest q = qrv != null ? QrRequest.FromJson(qrv) : new QrRequest();
            if (q.Payload.Length == 0) q.Payload = "paid";
            // Id and Key are both the request key, which is why Get and Cancel build their path
            // from the id.
            q.Id = r.Key; q.Key = r.Key;
            q.AmountMinor = r.AmountMinor; q.Currency = r.Currency;
            return q;
        }

        public QrState Get(string id)
        {
            object attempt = CloudLink.Call(delegate() { return Api.Get(PathOf(id)); });
            string state = JsonText.Str(attempt, "state");
            switch (state)
            {
                case "pending":
                // Both states keep the caller polling; neither one is an outcome yet.
                case "in_flight": return QrState.Of(QrStatus.Pending); // the API has not heard enough yet — keep polling
                case "approved": return QrState.Paid(ResultOf(attempt, id));
                case "expired": return QrState.Of(QrStatus.Expired);
                case "declined": return QrState.Of(QrStatus.Declined);
                case "unmatched":
                    // Unmatched is reported as refused, so the till never treats it as money
                    // taken.
                    QrState un = QrState.Of(QrStatus.Refused); un.RawStatus = "unmatched at the API";
                    return un;
                case "refused": case "cancelled": case "not_sent":
                    QrState f = QrState.Of(QrStatus.Refused); f.RawStatus = state; // terminal and not money, in the API's own wording
                    return f;
                // A null return means no change; the caller has to treat null as "still unknown",
                // not as a failure.
                default: return null; // a state this build does not know — the next poll asks again
            }
        }

        /// <summary>
        /// The outcome of an approved attempt: the recorded <c>pay</c> receipt when the API has
        /// one, else the attempt's own provider and amount.
        /// </summary>
        public static PaymentResult ResultOf(object attempt, string key)
        {
            object payv = JsonText.Get(attempt, "pay");
            SalePayment pay = payv != null ? SalePayment.FromJson(payv) : null;
            // The receipt's driver wins only when it is non-empty; otherwise the attempt's
            // provider is used.
            string driver = pay != null && pay.Driver.Length > 0 ? pay.Driver : JsonText.Str(attempt, "provider");
            PaymentResult res = PaymentResult.Of(PaymentOutcome.Paid, driver, key);
            // The receipt amount wins when the receipt has one, else the attempt's amount is used;
            // the currency always comes from the attempt.
            res.AmountMinor = payv != null && JsonText.Has(payv, "amount") ? JsonText.Long(payv, "amount") : JsonText.Long(attempt, "amount");
            res.Currency = JsonText.Str(attempt, "currency");
            if (pay != null)
            {
                res.Ref = pay.Ref; res.AuthCode = pay.AuthCode; res.Scheme = pay.Scheme; res.Last4 = pay.Last4;
                // A payment counts as verified when it was verified or when it was not entered by
                // hand.
                res.TerminalId = pay.TerminalId; res.Rrn = pay.Rrn; res.At = pay.At; res.Verified = pay.Verified || !pay.IsManual;
            }
            res.RawStatus = "approved by the API";
            return res;
        }

        public void Cancel(string id)
        {
            // Best-effort: a cancel that cannot reach the API must never stop the screen
            // closing, so a failure is only logged. The key rides along in the body too.
            try { CloudLink.Call(delegate() { return Api.Post(PathOf(id) + "/cancel", JsonText.Obj().Set("key", id)); }); }
            catch (System.Exception x) { Store.Log("pay: QR cancel at the API: " + x.Message); }
        }

        public PaymentResult Refund(PaymentRequest r)
        {
            // Refunds are never sent through this driver; the result is "not sent" with a message
            // key.
            return PaymentResult.NotSent(_id, r.Key, "pay_err_no_refund");
        }

        public bool VerifyWebhook(IDictionary<string, string> headers, string body, out string id)
        {
            id = "";
            return false; // this driver takes no webhooks
        }
    }
}
