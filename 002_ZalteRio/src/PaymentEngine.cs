using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The payment state machine over the journal. Every attempt is written down before its
    /// request goes out and again at every answer, so money is never taken twice and never lost:
    /// <list type="bullet">
    /// <item>a card charge goes Running → Approved / Declined / Cancelled / NotStarted (nothing
    /// sent), or Need_Resolve when the answer was lost; then the terminal is asked (ResolveWait)
    /// and, when it cannot say, NeedsHumanConfirmation: the cashier reads the slip (Confirm);</item>
    /// <item>a QR goes QrPending (the code is shown) → Approved / Expired / Declined, or
    /// Cancelled when the cashier stops it and it was not paid meanwhile;</item>
    /// <item>an approved attempt waits (AwaitsCommit) until its sale is stored (Commit) or the
    /// till puts it aside (Abandon; it then shows as unmatched money).</item>
    /// </list>
    /// Attempts that ended without money are closed at once. Recover picks up, at the next
    /// start, every attempt still open.
    /// </summary>
    public sealed class PaymentEngine
    {
        /// <summary>How often ResolveWait asks the terminal again.</summary>
        public const int ResolveEveryMs = 2000;

        readonly PaymentJournal _journal;
        readonly object _gate = new object();
        readonly HashSet<string> _issued = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Told of every stage ("begin", "answer", "resolve", "confirm", "qr_open",
        /// "qr_poll", "qr_cancel", "refund", "commit", "abandon", "recover") with the entry as it
        /// then stands.</summary>
        public Action<string, PaymentJournalEntry> Probe;

        public PaymentEngine(PaymentJournal journal)
        {
            if (journal == null) throw new ArgumentNullException("journal");
            _journal = journal;
        }

        public PaymentJournal Journal { get { return _journal; } }

        /// <summary>The attempt of a journal entry as it stands.</summary>
        public static PaymentAttempt FromJournal(PaymentJournalEntry e)
        {
            return PaymentAttempt.Of(e);
        }

        /// <summary>A key for the next attempt of this kind on the sale, never one the journal
        /// (or this engine) has given before. A blank sale key gets a fresh one.</summary>
        public string NextKey(string saleKey, PaymentKind kind)
        {
            string sale = Fmt.IsBlank(saleKey) ? "D" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant() : saleKey.Trim();
            lock (_gate)
            {
                int max = 0;
                foreach (PaymentJournalEntry e in _journal.All())
                    if (e.SaleKey == sale || PaymentKeys.SaleOf(e.Key) == sale)
                        max = Math.Max(max, PaymentKeys.NumberOf(e.Key, kind));
                foreach (string k in _issued)
                    if (PaymentKeys.SaleOf(k) == sale) max = Math.Max(max, PaymentKeys.NumberOf(k, kind));
                string key = PaymentKeys.Make(sale, kind, max + 1);
                _issued.Add(key);
                return key;
            }
        }

        // ------------------------------------------------------------------ card

        /// <summary>Sends the request to the terminal and waits for its answer.</summary>
        public PaymentAttempt Card(ICardTerminal t, PaymentRequest r, string saleKey, string cart)
        {
            if (t == null) throw new ArgumentNullException("t");
            if (r == null || Fmt.IsBlank(r.Key)) throw new ArgumentException("a payment request needs a key");

            PaymentJournalEntry e = _journal.Find(r.Key);
            if (e != null)
            {
                // The same key again is the same money: an answer already had is the answer.
                if (e.State == AttemptState.Approved || e.Closed) return PaymentAttempt.Of(e);
                if (e.State == AttemptState.Running || e.State == AttemptState.Need_Resolve)
                {
                    e.State = AttemptState.Need_Resolve;
                    Save("resolve", e);
                    return PaymentAttempt.Of(e);
                }
            }
            e = NewEntry(r, saleKey, cart, t.Id, false);
            e.State = AttemptState.Running;
            Save("begin", e);

            PaymentResult res;
            try { res = t.Send(r); }
            catch (Exception ex)
            {
                // Thrown after the request may have gone out: what happened is asked, never guessed.
                res = PaymentResult.Of(PaymentOutcome.Unknown, t.Id, r.Key);
                res.RawStatus = ex.GetType().Name + ": " + ex.Message;
            }
            if (res == null) res = PaymentResult.Of(PaymentOutcome.Unknown, t.Id, r.Key);
            Answer(e, res);
            return PaymentAttempt.Of(e);
        }

        /// <summary>Asks the terminal what became of a request whose answer was lost, every two
        /// seconds for up to seconds; when it still cannot say, the cashier must read the slip.</summary>
        public PaymentAttempt ResolveWait(ICardTerminal t, string key, int seconds, Action<int> wait)
        {
            PaymentJournalEntry e = _journal.Find(key);
            if (e == null) return new PaymentAttempt { MessageKey = "pay_msg_unknown_key" };
            if (e.State != AttemptState.Need_Resolve && e.State != AttemptState.Running) return PaymentAttempt.Of(e);
            int rounds = Math.Max(1, seconds * 1000 / ResolveEveryMs);
            for (int i = 0; i < rounds; i++)
            {
                PaymentResult res = Ask(t, key);
                if (res != null && res.Outcome != PaymentOutcome.Unknown && res.Outcome != PaymentOutcome.Busy)
                {
                    Answer(e, res);
                    if (e.State != AttemptState.Need_Resolve) return PaymentAttempt.Of(e);
                }
                if (i + 1 < rounds) Pause(wait, ResolveEveryMs);
            }
            e.State = AttemptState.NeedsHumanConfirmation;
            e.MessageKey = "pay_msg_no_answer";
            Save("resolve", e);
            return PaymentAttempt.Of(e);
        }

        /// <summary>The cashier's reading of the terminal's slip: approved or not. Only an attempt
        /// whose outcome is not known can be settled this way.</summary>
        public PaymentAttempt Confirm(string key, bool approved, string who)
        {
            PaymentJournalEntry e = _journal.Find(key);
            if (e == null) return new PaymentAttempt { MessageKey = "pay_msg_unknown_key" };
            if (e.State != AttemptState.NeedsHumanConfirmation && e.State != AttemptState.Need_Resolve && e.State != AttemptState.Running)
                return PaymentAttempt.Of(e);
            e.ConfirmedBy = Fmt.IsBlank(who) ? "?" : who.Trim();
            if (approved)
            {
                e.State = AttemptState.Approved;
                e.MessageKey = "";
                e.Verified = false;
                if (e.At.Length == 0) e.At = Stamps.Iso(Host.Clock.NowOffset);
                e.RawStatus = "approved on the slip, by " + e.ConfirmedBy;
            }
            else
            {
                e.State = AttemptState.Declined;
                e.MessageKey = "pay_msg_declined";
                e.RawStatus = "not approved on the slip, by " + e.ConfirmedBy;
                Close(e, "", "not approved on the slip");
            }
            Save("confirm", e);
            return PaymentAttempt.Of(e);
        }

        // ------------------------------------------------------------------ QR

        /// <summary>Opens a QR for the request at the provider; the attempt is then QrPending with
        /// the code in Entry.QrPayload. When the provider cannot be reached the attempt has not
        /// started (and the till falls back to the static QR).</summary>
        public PaymentAttempt QrStart(IQrPayment q, PaymentRequest r, string saleKey, string cart)
        {
            if (q == null) throw new ArgumentNullException("q");
            if (r == null || Fmt.IsBlank(r.Key)) throw new ArgumentException("a payment request needs a key");
            PaymentJournalEntry e = _journal.Find(r.Key);
            if (e != null && (e.Closed || e.State == AttemptState.Approved || e.State == AttemptState.QrPending)) return PaymentAttempt.Of(e);
            e = NewEntry(r, saleKey, cart, q.Id, true);
            e.State = AttemptState.Running;
            Save("begin", e);

            QrRequest qr;
            try { qr = q.Create(r); }
            catch (Exception ex)
            {
                // It may have been opened all the same: it is cancelled, best effort, so nobody
                // can pay a code the till never showed.
                try { q.Cancel(r.Key); } catch (Exception) { }
                e.State = AttemptState.NotStarted;
                e.MessageKey = "pay_msg_unreachable";
                e.RawStatus = ex.Message;
                Close(e, "", "the QR could not be opened");
                Save("qr_open", e);
                return PaymentAttempt.Of(e);
            }
            e.QrId = Fmt.IsBlank(qr.Id) ? r.Key : qr.Id;
            e.QrPayload = qr.Payload ?? "";
            DateTimeOffset? until = qr.ExpiresAt;
            if (!until.HasValue && r.TimeoutSec > 0) until = Host.Clock.NowOffset.AddSeconds(r.TimeoutSec);
            e.ExpiresAt = until.HasValue ? Stamps.Iso(until.Value) : "";
            e.State = AttemptState.QrPending;
            e.MessageKey = "";
            Save("qr_open", e);
            return PaymentAttempt.Of(e);
        }

        /// <summary>Asks the provider where an open QR stands. A request-to-pay that waits for the
        /// customer's app reads as NeedsKeying; both it and QrPending mean "ask again".</summary>
        public PaymentAttempt QrPoll(IQrPayment q, string key)
        {
            PaymentJournalEntry e = _journal.Find(key);
            if (e == null) return new PaymentAttempt { MessageKey = "pay_msg_unknown_key" };
            if (e.Closed || !IsOpenQr(e)) return PaymentAttempt.Of(e);
            QrState st = q.Get(e.QrId);
            if (st == null) return Waiting(e);
            if (!QrAnswer(e, st)) return Waiting(e);
            Save("qr_poll", e);
            return PaymentAttempt.Of(e);
        }

        /// <summary>Stops an open QR: cancelled at the provider, then asked once more, because a
        /// customer may have paid in the last second. Only an unpaid one ends Cancelled; when the
        /// provider cannot be asked the attempt stays open (the next start settles it).</summary>
        public PaymentAttempt QrCancel(IQrPayment q, string key)
        {
            PaymentJournalEntry e = _journal.Find(key);
            if (e == null) return new PaymentAttempt { MessageKey = "pay_msg_unknown_key" };
            if (e.Closed || !IsOpenQr(e)) return PaymentAttempt.Of(e);
            string id = Fmt.IsBlank(e.QrId) ? e.Key : e.QrId;
            try { q.Cancel(id); }
            catch (Exception ex) { Log("pay: QR cancel " + key + ": " + ex.Message); }
            QrState st;
            try { st = q.Get(id); }
            catch (Exception ex)
            {
                Log("pay: QR " + key + " after cancel: " + ex.Message);
                PaymentAttempt open = PaymentAttempt.Of(e);
                open.MessageKey = "pay_msg_unreachable";
                return open;
            }
            if (st != null && st.Status == QrStatus.Paid) QrAnswer(e, st);
            else
            {
                e.State = AttemptState.Cancelled;
                e.MessageKey = "pay_msg_cancelled";
                e.RawStatus = st == null ? "cancelled" : st.RawStatus;
                Close(e, "", "cancelled at the till");
            }
            Save("qr_cancel", e);
            return PaymentAttempt.Of(e);
        }

        /// <summary>Gives QR money back through the provider.</summary>
        public PaymentAttempt QrRefund(IQrPayment q, PaymentRequest r, string saleKey)
        {
            if (q == null) throw new ArgumentNullException("q");
            if (r == null || Fmt.IsBlank(r.Key)) throw new ArgumentException("a payment request needs a key");
            PaymentJournalEntry e = _journal.Find(r.Key);
            if (e != null && (e.Closed || e.State == AttemptState.Approved)) return PaymentAttempt.Of(e);
            e = NewEntry(r, saleKey, "", q.Id, true);
            e.State = AttemptState.Running;
            Save("begin", e);
            PaymentResult res;
            if (!q.Caps.Refund) res = PaymentResult.NotSent(q.Id, r.Key, "pay_err_no_refund");
            else
            {
                try { res = q.Refund(r); }
                catch (Exception ex)
                {
                    res = PaymentResult.Of(PaymentOutcome.Unknown, q.Id, r.Key);
                    res.RawStatus = ex.Message;
                }
            }
            if (res == null) res = PaymentResult.Of(PaymentOutcome.Unknown, q.Id, r.Key);
            e.Take(res);
            // A refund whose answer was lost stays open for the next start to show.
            if (e.State == AttemptState.Running) { e.State = AttemptState.NeedsHumanConfirmation; e.MessageKey = "pay_msg_no_answer"; }
            if (Ended(e.State)) Close(e, "", e.MessageKey);
            Save("refund", e);
            return PaymentAttempt.Of(e);
        }

        // ------------------------------------------------------------------ closing

        /// <summary>The attempt's money went onto the sale saleRef: nothing is left open.</summary>
        public void Commit(string key, string saleRef)
        {
            PaymentJournalEntry e = _journal.Find(key);
            if (e == null) { Log("pay: commit of an unknown attempt " + key); return; }
            if (e.Closed && e.Committed.Length > 0) return;
            Close(e, Fmt.IsBlank(saleRef) ? "committed" : saleRef.Trim(), "");
            Save("commit", e);
        }

        /// <summary>The till gives up on the attempt; an approved one then shows as money with no
        /// receipt (Unmatched).</summary>
        public void Abandon(string key, string reason)
        {
            PaymentJournalEntry e = _journal.Find(key);
            if (e == null) { Log("pay: abandon of an unknown attempt " + key); return; }
            if (e.Closed) return;
            Close(e, "", reason ?? "");
            Save("abandon", e);
            if (e.State == AttemptState.Approved)
                Log("pay: " + key + " was approved and put aside (" + (reason ?? "") + "): money with no receipt");
        }

        /// <summary>Every attempt still open: approved and waiting for its sale, or not settled yet.</summary>
        public List<PaymentJournalEntry> Pending()
        {
            List<PaymentJournalEntry> list = new List<PaymentJournalEntry>();
            foreach (PaymentJournalEntry e in _journal.All()) if (!e.Closed) list.Add(e);
            return list;
        }

        /// <summary>Approved money that went onto no sale.</summary>
        public List<PaymentJournalEntry> Unmatched()
        {
            List<PaymentJournalEntry> list = new List<PaymentJournalEntry>();
            foreach (PaymentJournalEntry e in _journal.All()) if (e.Unmatched) list.Add(e);
            return list;
        }

        // ------------------------------------------------------------------ recovery

        /// <summary>At start: every open attempt, each asked about once where it can be. Approved
        /// ones come back approved (their sale is to be stored); an open QR comes back Running
        /// (to be cancelled); a card attempt the terminal cannot settle comes back needing the
        /// cashier (MustResolve). Attempts that turn out to have ended without money are closed.</summary>
        public List<PaymentAttempt> Recover(Func<string, ICardTerminal> terminals, Func<string, IQrPayment> qrs)
        {
            List<PaymentAttempt> list = new List<PaymentAttempt>();
            foreach (PaymentJournalEntry found in Pending())
            {
                PaymentJournalEntry e = found;
                try
                {
                    if (e.State == AttemptState.Approved) { list.Add(PaymentAttempt.Of(e)); continue; }
                    if (e.IsQr && e.Kind == PaymentKind.Sale)
                    {
                        IQrPayment q = qrs == null ? null : qrs(e.Provider);
                        QrState st = null;
                        if (q != null && !Fmt.IsBlank(e.QrId))
                        {
                            try { st = q.Get(e.QrId); }
                            catch (Exception ex) { Log("pay: recovery of " + e.Key + ": " + ex.Message); }
                        }
                        if (st != null && st.Status != QrStatus.Pending && QrAnswer(e, st)) { Save("recover", e); list.Add(PaymentAttempt.Of(e)); continue; }
                        e.State = AttemptState.Running;
                        Save("recover", e);
                        list.Add(PaymentAttempt.Of(e));
                        continue;
                    }
                    if (e.State == AttemptState.Running || e.State == AttemptState.Need_Resolve)
                    {
                        ICardTerminal t = e.IsQr || terminals == null ? null : terminals(e.Provider);
                        PaymentResult res = t == null ? null : Ask(t, e.Key);
                        if (res != null && res.Outcome != PaymentOutcome.Unknown && res.Outcome != PaymentOutcome.Busy) e.Take(res);
                        else { e.State = AttemptState.NeedsHumanConfirmation; e.MessageKey = "pay_msg_no_answer"; }
                        if (Ended(e.State)) Close(e, "", "settled at start: " + PayWire.StateName(e.State));
                        Save("recover", e);
                    }
                    list.Add(PaymentAttempt.Of(e));
                }
                catch (Exception ex)
                {
                    Log("pay: recovery of " + e.Key + ": " + ex.Message);
                    list.Add(PaymentAttempt.Of(e));
                }
            }
            return list;
        }

        // ------------------------------------------------------------------ inside

        PaymentJournalEntry NewEntry(PaymentRequest r, string saleKey, string cart, string provider, bool qr)
        {
            PaymentJournalEntry e = new PaymentJournalEntry();
            e.Key = r.Key;
            e.SaleKey = Fmt.IsBlank(saleKey) ? PaymentKeys.SaleOf(r.Key) : saleKey.Trim();
            e.Kind = r.Kind;
            e.Provider = provider ?? "";
            e.IsQr = qr;
            e.AmountMinor = r.AmountMinor;
            e.Currency = r.Currency ?? "";
            e.Cart = cart ?? "";
            e.Note = r.Note ?? "";
            e.OriginalRef = r.OriginalRef ?? "";
            e.OriginalKey = r.OriginalKey ?? "";
            e.SaleRef = r.SaleRef ?? "";
            e.Created = Stamps.Iso(Host.Clock.NowOffset);
            return e;
        }

        /// <summary>Takes a card terminal's answer to a request or an inquiry.</summary>
        void Answer(PaymentJournalEntry e, PaymentResult res)
        {
            e.Take(res);
            if (e.State == AttemptState.Approved && res.AmountMinor > 0 && res.AmountMinor != e.AmountMinor)
            {
                // The terminal took another amount than was asked: the cashier must look.
                e.State = AttemptState.NeedsHumanConfirmation;
                e.MessageKey = "pay_msg_amount_differs";
                e.RawStatus = "the terminal reports " + res.AmountMinor.ToString(Fmt.Inv) + " for " + e.AmountMinor.ToString(Fmt.Inv);
            }
            if (Ended(e.State)) Close(e, "", e.MessageKey);
            Save("answer", e);
        }

        /// <summary>Takes a QR provider's final word; false when it says nothing final.</summary>
        bool QrAnswer(PaymentJournalEntry e, QrState st)
        {
            switch (st.Status)
            {
                case QrStatus.Paid:
                    PaymentResult res = st.Result ?? PaymentResult.Of(PaymentOutcome.Paid, e.Provider, e.Key);
                    e.Take(res);
                    e.State = AttemptState.Approved;
                    return true;
                case QrStatus.Expired:
                    e.State = AttemptState.Expired; e.MessageKey = "pay_msg_expired"; break;
                case QrStatus.Declined:
                    e.State = AttemptState.Declined; e.MessageKey = "pay_msg_declined"; break;
                case QrStatus.Refused:
                    e.State = AttemptState.Declined; e.MessageKey = "pay_msg_refused"; break;
                default:
                    return false;
            }
            e.RawStatus = st.RawStatus ?? "";
            Close(e, "", e.MessageKey);
            return true;
        }

        static bool IsOpenQr(PaymentJournalEntry e)
        {
            return e.IsQr && (e.State == AttemptState.QrPending || e.State == AttemptState.NeedsKeying || e.State == AttemptState.Running);
        }

        PaymentAttempt Waiting(PaymentJournalEntry e)
        {
            AttemptState s = (e.QrPayload ?? "").StartsWith("fawry-r2p:", StringComparison.Ordinal)
                ? AttemptState.NeedsKeying : AttemptState.QrPending;
            if (e.State != s && e.State != AttemptState.Running) { e.State = s; Save("qr_poll", e); }
            PaymentAttempt a = PaymentAttempt.Of(e);
            a.State = s;
            return a;
        }

        static bool Ended(AttemptState s)
        {
            return s == AttemptState.Declined || s == AttemptState.Cancelled || s == AttemptState.Expired || s == AttemptState.NotStarted;
        }

        static void Close(PaymentJournalEntry e, string committed, string reason)
        {
            e.Closed = true;
            e.Committed = committed ?? "";
            if (!Fmt.IsBlank(reason)) e.Reason = reason;
            e.ClosedAt = Stamps.Iso(Host.Clock.NowOffset);
        }

        PaymentResult Ask(ICardTerminal t, string key)
        {
            try { return t.Status(key); }
            catch (Exception ex) { Log("pay: inquiry " + key + ": " + ex.Message); return null; }
        }

        static void Pause(Action<int> wait, int ms)
        {
            if (wait != null) wait(ms); else System.Threading.Thread.Sleep(ms);
        }

        void Save(string stage, PaymentJournalEntry e)
        {
            _journal.Put(e);
            Action<string, PaymentJournalEntry> p = Probe;
            if (p != null)
            {
                try { p(stage, e.Copy()); }
                catch (Exception ex) { Log("pay: probe: " + ex.Message); }
            }
        }

        static void Log(string m)
        {
            try { Store.Log(m); } catch (Exception) { }
        }
    }
}
