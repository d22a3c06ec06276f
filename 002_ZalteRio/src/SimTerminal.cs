using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ZalteRio
{
    /// <summary>
    /// The practice card terminal ("simulator"): it behaves like a terminal, moves no money and
    /// keeps what it did in sim-terminal.json, so an attempt open when the till stopped is
    /// answered at the next start as a real terminal would answer it.
    ///
    /// What a request does is, in this order: the next entry of the file's "next" list (one
    /// word per request, used up as it is taken), else the amount's last two digits (…51
    /// declined, …52 approved but the answer lost, …53 lost without trace, …54 terminal not
    /// reachable, …55 terminal busy, …56 cancelled by the customer), else approved. The words:
    /// approve, decline, timeout (approved, answer lost), lost (the terminal cannot say either),
    /// unreachable, busy, cancel, crash (approved, then the connection drops). "health" ("ready",
    /// "busy", "offline") is what a probe finds.
    /// </summary>
    public sealed class SimTerminal : ICardTerminal
    {
        readonly FileSimStore _store;
        readonly object _gate = new object();
        readonly HashSet<string> _cancel = new HashSet<string>(StringComparer.Ordinal);
        static readonly TerminalCaps _caps = new TerminalCaps { Cancel = true, Refund = true, Void = true };

        /// <summary>How long it pretends to wait for the card; 0 = no wait.</summary>
        public int DelayMs;
        /// <summary>How it waits (DeskPay paces it; null = no wait at all).</summary>
        public Action<int> Wait;

        public SimTerminal(FileSimStore store)
        {
            if (store == null) throw new ArgumentNullException("store");
            _store = store;
        }

        public string Id { get { return "simulator"; } }
        public TerminalCaps Caps { get { return _caps; } }

        public PaymentResult Send(PaymentRequest r)
        {
            if (r == null || Fmt.IsBlank(r.Key)) throw new ArgumentException("a request needs a key");
            string health = JsonText.Str(_store.Load(), "health", "ready");
            if (health == "offline") return PaymentResult.NotSent(Id, r.Key, "pay_msg_unreachable");
            if (health == "busy") { PaymentResult b = PaymentResult.Of(PaymentOutcome.Busy, Id, r.Key); b.MessageKey = "pay_msg_busy"; return b; }

            // A key the terminal has seen is answered as it was: the same request twice is the same money.
            string will = _store.Change(delegate (JsonObj o)
            {
                JsonObj tx = FileSimStore.Obj(o, "tx");
                if (tx.ContainsKey(r.Key)) return "";
                string w = Next(o, r);
                if (w == "unreachable" || w == "busy") return w;
                JsonObj t = JsonText.Obj()
                    .Set("state", "pending").Set("will", w).Set("kind", PayWire.KindName(r.Kind))
                    .Set("amount", r.AmountMinor).Set("currency", r.Currency ?? "")
                    .Set("original", r.OriginalKey ?? "").Set("at", Stamps.Iso(Host.Clock.NowOffset));
                tx[r.Key] = t;
                return w;
            });
            if (will.Length == 0) return Status(r.Key);
            if (will == "unreachable") return PaymentResult.NotSent(Id, r.Key, "pay_msg_unreachable");
            if (will == "busy") { PaymentResult b = PaymentResult.Of(PaymentOutcome.Busy, Id, r.Key); b.MessageKey = "pay_msg_busy"; return b; }

            // The customer at the terminal.
            if (DelayMs > 0 && Wait != null) Wait(DelayMs);
            bool cancelled;
            lock (_gate) { cancelled = _cancel.Remove(r.Key); }
            if (cancelled || will == "cancel") { Settle(r.Key, "cancelled"); return Status(r.Key); }

            if (will == "decline") { Settle(r.Key, "declined"); return Status(r.Key); }
            if (r.Kind != PaymentKind.Sale && !RefundFits(r)) { Settle(r.Key, "declined"); return Status(r.Key); }
            if (will == "lost") { Settle(r.Key, "unknown"); return Unknown(r.Key); }

            Settle(r.Key, "approved");
            if (will == "timeout") return Unknown(r.Key);
            if (will == "crash") throw new IOException("the connection to the terminal dropped");
            return Status(r.Key);
        }

        /// <summary>What became of a request: as the terminal recorded it; a request it never saw
        /// was not sent; one it was busy with when the till stopped is finished now as it would
        /// have been.</summary>
        public PaymentResult Status(string key)
        {
            JsonObj t = _store.Change(delegate (JsonObj o)
            {
                JsonObj tx = FileSimStore.Obj(o, "tx");
                object v;
                if (!tx.TryGetValue(key ?? "", out v)) return null;
                JsonObj one = v as JsonObj ?? new JsonObj((Dictionary<string, object>)v);
                tx[key] = one;
                if (JsonText.Str(one, "state") == "pending")
                {
                    string w = JsonText.Str(one, "will");
                    Finish(one, w == "decline" ? "declined" : w == "cancel" ? "cancelled" : w == "lost" ? "unknown" : "approved");
                }
                return new JsonObj(one);
            });
            if (t == null) return PaymentResult.NotSent(Id, key, "pay_msg_unreachable");
            string state = JsonText.Str(t, "state");
            PaymentResult r;
            switch (state)
            {
                case "approved":
                    r = PaymentResult.Of(PaymentOutcome.Paid, Id, key);
                    r.Ref = JsonText.Str(t, "ref"); r.AuthCode = JsonText.Str(t, "auth"); r.Rrn = JsonText.Str(t, "rrn");
                    r.Scheme = "VISA"; r.Last4 = "4242"; r.TerminalId = "SIM-01";
                    r.At = JsonText.Str(t, "done_at");
                    r.Verified = true;
                    break;
                case "declined": r = PaymentResult.Of(PaymentOutcome.Declined, Id, key); r.MessageKey = "pay_msg_declined"; break;
                case "cancelled": r = PaymentResult.Of(PaymentOutcome.Cancelled, Id, key); r.MessageKey = "pay_msg_cancelled"; break;
                default: return Unknown(key);
            }
            r.AmountMinor = JsonText.Long(t, "amount");
            r.Currency = JsonText.Str(t, "currency");
            r.RawStatus = "simulator: " + state;
            return r;
        }

        public void Cancel(string key)
        {
            if (Fmt.IsBlank(key)) return;
            lock (_gate) { _cancel.Add(key); }
        }

        public TerminalHealth Probe()
        {
            string h = JsonText.Str(_store.Load(), "health", "ready");
            if (h == "busy") return TerminalHealth.Of(TerminalState.Busy, "simulator: busy");
            if (h == "offline") return TerminalHealth.Of(TerminalState.Unreachable, "simulator: offline");
            return TerminalHealth.Of(TerminalState.Ready, "simulator: ready");
        }

        // ------------------------------------------------------------------ inside

        static string Next(JsonObj o, PaymentRequest r)
        {
            object v;
            if (o.TryGetValue("next", out v))
            {
                List<object> list = v as List<object>;
                if (list != null && list.Count > 0)
                {
                    string w = (Convert.ToString(list[0], CultureInfo.InvariantCulture) ?? "").Trim().ToLowerInvariant();
                    list.RemoveAt(0);
                    if (w.Length > 0) return w;
                }
            }
            switch ((int)(Math.Abs(r.AmountMinor) % 100))
            {
                case 51: return "decline";
                case 52: return "timeout";
                case 53: return "lost";
                case 54: return "unreachable";
                case 55: return "busy";
                case 56: return "cancel";
                default: return "approve";
            }
        }

        void Settle(string key, string state)
        {
            _store.Change(delegate (JsonObj o)
            {
                JsonObj tx = FileSimStore.Obj(o, "tx");
                object v;
                if (!tx.TryGetValue(key, out v)) return false;
                JsonObj one = v as JsonObj ?? new JsonObj((Dictionary<string, object>)v);
                tx[key] = one;
                Finish(one, state);
                return true;
            });
        }

        static void Finish(JsonObj t, string state)
        {
            t["state"] = state;
            t["done_at"] = Stamps.Iso(Host.Clock.NowOffset);
            if (state == "approved" && !t.ContainsKey("ref"))
            {
                byte[] b = TillSigning.RandomBytes(8);
                ulong n = BitConverter.ToUInt64(b, 0);
                t["ref"] = "SIM" + (n % 100000000UL).ToString("D8", CultureInfo.InvariantCulture);
                t["auth"] = ((n / 100000000UL) % 1000000UL).ToString("D6", CultureInfo.InvariantCulture);
                t["rrn"] = ((n / 7UL) % 1000000000000UL).ToString("D12", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>A refund or void may give back no more than the payment it names still holds.</summary>
        bool RefundFits(PaymentRequest r)
        {
            if (Fmt.IsBlank(r.OriginalKey)) return true;
            JsonObj o = _store.Load();
            JsonObj tx = FileSimStore.Obj(o, "tx");
            object v;
            if (!tx.TryGetValue(r.OriginalKey, out v)) return true;
            if (JsonText.Str(v, "state") != "approved") return false;
            long paid = JsonText.Long(v, "amount"), back = 0;
            foreach (KeyValuePair<string, object> kv in tx)
                if (kv.Key != r.Key && JsonText.Str(kv.Value, "original") == r.OriginalKey && JsonText.Str(kv.Value, "state") == "approved"
                    && JsonText.Str(kv.Value, "kind") != "sale")
                    back += JsonText.Long(kv.Value, "amount");
            return back + r.AmountMinor <= paid;
        }

        PaymentResult Unknown(string key)
        {
            PaymentResult r = PaymentResult.Of(PaymentOutcome.Unknown, Id, key);
            r.RawStatus = "simulator: no answer";
            return r;
        }
    }
}
