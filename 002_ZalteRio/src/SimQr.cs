/*
 * Plays the part of a QR payment provider using a JSON document held by the store. Each operation
 * reads and changes that document in a single _store.Change call, whose delegate's return value
 * becomes the call's result. Create adds a pending QR under "qr" with a running sequence number.
 * Get reads a QR back and marks it expired once its time has passed, and Pay, Decline, Expire and
 * Cancel move a pending QR to an end state. Refund records money back under "refunds", keyed by
 * the refund request's own key. Repeating a create or a refund with a key already used returns the
 * stored result instead of making a new one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ZalteRio
{
    /// <summary>
    /// The practice QR provider ("simulator"): it opens QR codes that nobody can pay with a real
    /// wallet; the QR window's own buttons pay, decline or let them run out (Pay, Decline,
    /// Expire), and an open one runs out by itself at its time. Its codes and refunds are kept in
    /// sim-qr.json, so an open QR is still there after a restart. "health": "offline" in the
    /// file makes it unreachable (the till then falls back to the static QR).
    /// </summary>
    public sealed class SimQr : IQrPayment
    {
        /// <summary>
        /// This is how many seconds a QR lives when the request gives no positive timeout.
        /// </summary>
        public const int DefaultLifeSec = 300;
        readonly FileSimStore _store;
        /// <summary>
        /// The capabilities are one shared instance saying that cancel and refund are both
        /// supported.
        /// </summary>
        static readonly QrCaps _caps = new QrCaps { Cancel = true, Refund = true };

        public SimQr(FileSimStore store)
        {
            if (store == null) throw new ArgumentNullException("store");
            _store = store;
        }

        public string Id { get { return "simulator"; } }
        public QrCaps Caps { get { return _caps; } }

        public QrRequest Create(PaymentRequest r)
        {
            if (r == null || Fmt.IsBlank(r.Key)) throw new ArgumentException("a request needs a key");
            // The health flag is read in a separate load before the change, so an offline store
            // refuses the request without altering anything.
            if (JsonText.Str(_store.Load(), "health", "ready") == "offline")
                throw new IOException("the QR provider cannot be reached");
            DateTimeOffset now = Host.Clock.NowOffset;
            // For example, a TimeoutSec of 0 gives an expiry of now plus 300 seconds.
            DateTimeOffset until = now.AddSeconds(r.TimeoutSec > 0 ? r.TimeoutSec : DefaultLifeSec);
            return _store.Change(delegate (JsonObj o)
            {
                JsonObj qrs = FileSimStore.Obj(o, "qr");
                // The same key again is the same QR.
                foreach (KeyValuePair<string, object> kv in qrs)
                    if (JsonText.Str(kv.Value, "key") == r.Key) return Request(kv.Key, kv.Value);
                // The sequence is kept in the document, so ids keep rising after a restart: the
                // first is SQ000001, and past 999999 the number simply grows longer.
                long seq = JsonText.Long(o, "seq") + 1;
                o["seq"] = seq;
                string id = "SQ" + seq.ToString("D6", CultureInfo.InvariantCulture);
                JsonObj q = JsonText.Obj()
                    .Set("key", r.Key).Set("amount", r.AmountMinor).Set("currency", r.Currency ?? "")
                    .Set("state", "pending").Set("created", Stamps.Iso(now)).Set("expires", Stamps.Iso(until))
                    .Set("payload", "SIMQR:" + id + ":" + PayMoney.FromMinor(r.AmountMinor, r.Currency).ToString(CultureInfo.InvariantCulture) + ":" + (r.Currency ?? ""));
                qrs[id] = q;
                return Request(id, q);
            });
        }

        public QrState Get(string id)
        {
            JsonObj q = _store.Change(delegate (JsonObj o)
            {
                JsonObj qrs = FileSimStore.Obj(o, "qr");
                string k = IdOf(qrs, id);
                object v;
                if (!qrs.TryGetValue(k, out v)) return null;
                // The stored value may be a plain dictionary. It is wrapped and put back under its
                // key so that the state change below is the one kept.
                JsonObj one = v as JsonObj ?? new JsonObj((Dictionary<string, object>)v);
                qrs[k] = one;
                DateTimeOffset until;
                // Expiry is only noticed when Get is called, and at that point it is written into
                // the store.
                if (JsonText.Str(one, "state") == "pending" && Stamps.TryParseIso(JsonText.Str(one, "expires"), out until) && Host.Clock.NowOffset >= until)
                    one["state"] = "expired";
                return new JsonObj(one);
            });
            // An unknown id or key reports Refused.
            if (q == null) { QrState gone = QrState.Of(QrStatus.Refused); gone.RawStatus = "simulator: unknown QR"; return gone; }
            string state = JsonText.Str(q, "state");
            QrState s;
            switch (state)
            {
                case "paid":
                    // A paid QR reports the stored amount, currency, ref and paid time, marked as
                    // verified.
                    PaymentResult r = PaymentResult.Of(PaymentOutcome.Paid, Id, JsonText.Str(q, "key"));
                    r.AmountMinor = JsonText.Long(q, "amount");
                    r.Currency = JsonText.Str(q, "currency");
                    r.Ref = JsonText.Str(q, "ref");
                    r.At = JsonText.Str(q, "paid_at");
                    r.Verified = true;
                    r.RawStatus = "simulator: paid";
                    return QrState.Paid(r);
                case "expired": s = QrState.Of(QrStatus.Expired); break;
                case "declined": s = QrState.Of(QrStatus.Declined); break;
                // A cancelled QR reads as Refused, the same as an unknown one.
                case "cancelled": s = QrState.Of(QrStatus.Refused); break;
                // Pending and any unrecognised state both read as Pending.
                default: s = QrState.Of(QrStatus.Pending); break;
            }
            s.RawStatus = "simulator: " + state;
            return s;
        }

        /// <summary>
        /// Cancel ignores whether the move took place, so cancelling a QR that has already ended
        /// does nothing and reports nothing.
        /// </summary>
        public void Cancel(string id) { Move(id, "cancelled"); }

        /// <summary>The customer pays the open QR (the window's "Pay" button).</summary>
        public bool Pay(string id) { return Move(id, "paid"); }

        /// <summary>The customer's bank refuses it.</summary>
        public bool Decline(string id) { return Move(id, "declined"); }

        /// <summary>Its time runs out now.</summary>
        public bool Expire(string id) { return Move(id, "expired"); }

        /// <summary>Money back on a paid QR (named by its attempt key), up to what it holds.</summary>
        public PaymentResult Refund(PaymentRequest r)
        {
            if (r == null || Fmt.IsBlank(r.Key)) throw new ArgumentException("a request needs a key");
            return _store.Change(delegate (JsonObj o)
            {
                JsonObj qrs = FileSimStore.Obj(o, "qr");
                JsonObj refunds = FileSimStore.Obj(o, "refunds");
                object done;
                // A refund key seen before returns the earlier refund, so a retried request never
                // pays out twice.
                if (refunds.TryGetValue(r.Key, out done)) return RefundResult(r.Key, done);
                string id = "";
                // The QR is matched by the original attempt key or by the original ref, and the
                // first match is used.
                foreach (KeyValuePair<string, object> kv in qrs)
                    if ((r.OriginalKey.Length > 0 && JsonText.Str(kv.Value, "key") == r.OriginalKey)
                        || (r.OriginalRef.Length > 0 && JsonText.Str(kv.Value, "ref") == r.OriginalRef)) { id = kv.Key; break; }
                PaymentResult res;
                // There is no refund when no QR matched or the QR was never paid.
                if (id.Length == 0 || JsonText.Str(qrs[id], "state") != "paid")
                {
                    res = PaymentResult.Of(PaymentOutcome.Declined, Id, r.Key);
                    res.MessageKey = "pay_msg_declined";
                    res.RawStatus = "simulator: no paid QR to refund";
                    return res;
                }
                long back = 0;
                // For example, if 1000 was paid and 600 has already gone back, a request for 500
                // (1100 in total) is declined while 400 would pass.
                foreach (KeyValuePair<string, object> kv in refunds)
                    if (JsonText.Str(kv.Value, "qr") == id) back += JsonText.Long(kv.Value, "amount");
                if (back + r.AmountMinor > JsonText.Long(qrs[id], "amount"))
                {
                    res = PaymentResult.Of(PaymentOutcome.Declined, Id, r.Key);
                    res.MessageKey = "pay_msg_declined";
                    res.RawStatus = "simulator: more than the payment holds";
                    return res;
                }
                JsonObj rf = JsonText.Obj().Set("qr", id).Set("amount", r.AmountMinor).Set("currency", r.Currency ?? "")
                    .Set("ref", "SQR" + (refunds.Count + 1).ToString("D6", CultureInfo.InvariantCulture)).Set("at", Stamps.Iso(Host.Clock.NowOffset));
                refunds[r.Key] = rf;
                return RefundResult(r.Key, rf);
            });
        }

        /// <summary>The simulator is asked (polled); it sends no call-backs, so none is genuine.</summary>
        public bool VerifyWebhook(IDictionary<string, string> headers, string body, out string id)
        {
            // The id is always empty and the result always false.
            id = "";
            return false;
        }

        // ------------------------------------------------------------------ inside

        PaymentResult RefundResult(string key, object rf)
        {
            // A refund is reported with the outcome Paid. The same builder serves both a new
            // refund and a repeated one.
            PaymentResult res = PaymentResult.Of(PaymentOutcome.Paid, Id, key);
            res.AmountMinor = JsonText.Long(rf, "amount");
            res.Currency = JsonText.Str(rf, "currency");
            res.Ref = JsonText.Str(rf, "ref");
            res.At = JsonText.Str(rf, "at");
            res.Verified = true;
            res.RawStatus = "simulator: refunded";
            return res;
        }

        static QrRequest Request(string id, object q)
        {
            QrRequest r = new QrRequest();
            r.Id = id;
            r.Key = JsonText.Str(q, "key");
            r.Payload = JsonText.Str(q, "payload");
            r.AmountMinor = JsonText.Long(q, "amount");
            r.Currency = JsonText.Str(q, "currency");
            DateTimeOffset until;
            // ExpiresAt stays unset when the stored expiry cannot be read.
            if (Stamps.TryParseIso(JsonText.Str(q, "expires"), out until)) r.ExpiresAt = until;
            return r;
        }

        /// <summary>The QR's id, also when it is named by its attempt key.</summary>
        static string IdOf(JsonObj qrs, string idOrKey)
        {
            // An exact id is tried first, then the first QR whose key matches. Otherwise the input
            // comes back unchanged and so misses any later lookup.
            string k = idOrKey ?? "";
            if (qrs.ContainsKey(k)) return k;
            foreach (KeyValuePair<string, object> kv in qrs) if (JsonText.Str(kv.Value, "key") == k) return kv.Key;
            return k;
        }

        /// <summary>Moves an open QR to its end; false when it is not open (already ended).</summary>
        bool Move(string id, string state)
        {
            return _store.Change(delegate (JsonObj o)
            {
                JsonObj qrs = FileSimStore.Obj(o, "qr");
                string k = IdOf(qrs, id);
                object v;
                if (!qrs.TryGetValue(k, out v)) return false;
                JsonObj one = v as JsonObj ?? new JsonObj((Dictionary<string, object>)v);
                qrs[k] = one;
                // Only a pending QR moves. Move does not look at the expiry time, so a pending QR
                // past its time can still move until Get has marked it expired.
                if (JsonText.Str(one, "state") != "pending") return false;
                one["state"] = state;
                if (state == "paid")
                {
                    one["paid_at"] = Stamps.Iso(Host.Clock.NowOffset);
                    // The payment ref is SQP followed by the id after its first two characters, so
                    // SQ000007 becomes SQP000007.
                    one["ref"] = "SQP" + k.Substring(Math.Min(2, k.Length));
                }
                return true;
            });
        }
    }
}
