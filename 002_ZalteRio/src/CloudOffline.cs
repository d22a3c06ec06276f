using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZalteRio
{
    // The till keeps selling when the line drops.  Sales, offline returns, offline voids, shift
    // opens / cash moves / closes, and the odd customer someone had to add on the spot - all
    // worked with the API unreachable - queue here, each with a permanent idempotency key,
    // and go up in order when the line comes back.  A sale's number is handed out by the
    // server, so the till writes a provisional number and swaps it for the real one on the replay.
    public static class CloudOffline
    {
        public static OfflineQueue Queue;
        /// <summary>
        /// Volatile because it is set on a pool thread and read from other threads.
        /// </summary>
        public static volatile bool Replaying;
        public static bool FromCache;
        public static event EventHandler QueueChanged, SyncFailed;

        /// <summary>
        /// Empty means no error to show.
        /// </summary>
        public static string LastError = "";
        /// <summary>
        /// MinValue means nothing has been synced in this run.
        /// </summary>
        public static DateTime LastSync = DateTime.MinValue;
        // When the cache that was loaded was written.
        public static string CachedAt = "";

        // One replay at a time within this process.
        private static readonly object _replayLock = new object();

        // ---- setup ----

        // Opens the queue under Data\ with the till key, and logs whatever was left waiting
        // from an earlier run.
        public static void Init()
        {
            Queue = new OfflineQueue(Store.DataDir, Protector, Store.Log);
            Queue.Load();
            if (Queue.Count > 0) Store.Log("offline queue: " + Queue.Count + " command(s) waiting from an earlier run");
            // Cleared so the letter is worked out again from the identity this run now has.
            _letter = null;
        }

        // The letter on provisional numbers mustn't change between calls in one run, so it's
        // worked out once and reset by Init.
        private static string _letter;
        public static string Letter
        {
            get
            {
                // The device name comes first, then the identity's name, then empty.
                if (_letter == null)
                    _letter = OfflineNumbers.Letter(CloudLink.DeviceName.Length > 0 ? CloudLink.DeviceName
                        : (CloudLink.Identity != null ? CloudLink.Identity.Name : ""),
                        CloudLink.Identity != null ? CloudLink.Identity.Device : "");
                return _letter;
            }
        }

        // The number of unsent commands.
        public static int Pending { get { return Queue == null ? 0 : Queue.Count; } }
        public static int ReceiptsWaiting { get { return Queue == null ? 0 : Queue.ReceiptsWaiting; } }
        public static bool HasPending { get { return Pending > 0; } }

        // Offline, or something already waiting: a new document goes behind the queue or it
        // lands before the documents this till should have logged ahead of it.
        public static bool MustQueue { get { return !CloudLink.Online || HasPending; } }

        // The refusal for things that can't be done while offline.
        public static CloudException Refuse(string key)
        {
            // Code 0 with "offline". Each text falls back to the key itself when L has none.
            return new CloudException(0, "offline", L.Get(key, true) ?? key, L.Get(key, false) ?? key, null);
        }

        // ---- producing ----

        // Takes a queued sale back before it has gone up and undoes its local effects (stock,
        // credit, points, shift).  Done / not done.
        public static bool CancelUnsynced(Sale original)
        {
            // false: nothing provisional to take back, or no queue.
            if (original == null || Fmt.IsBlank(original.Provisional) || Queue == null) return false;
            OfflineCommand sale = Queue.FindByProvisional(original.Provisional);
            // Only a queued sale can be taken back here.
            if (sale == null || sale.Kind != "sale") return false;
            // MaybeSent means an earlier send got no answer. Only a queued void can settle that,
            // so the local effects stay as they are and the caller goes on to queue one.
            if (sale.MaybeSent)
            {
                // History can't say whether a POST that never answered left - undoing and
                // resending would book one sale twice; the void goes up and settles it.
                Store.Log("offline: " + original.Provisional + " may already be stored - the void goes to the API");
                return false;
            }
            // A queued return of this sale blocks the cancel.
            foreach (OfflineCommand c in Queue.Pending)
                if (c.Kind == "return" && c.Note == original.Provisional)
                    throw new InvalidOperationException(CT.T("offline_has_return", original.Provisional));
            // The copy stored with the command is what was actually queued, so its totals and
            // lines drive the undo. The caller's copy is used only when none was stored.
            Sale was = sale.LocalReceipt() ?? original;
            Queue.Cancel(sale.Seq, Stamps.Iso(Host.Clock.NowOffset));
            // Undoes the -1 walk that QueueSale made.
            MoveLocalStock(was, +1);
            Customer customer = was.Tender == "CREDIT" && was.CustomerId.Length > 0
                ? Store.FindCustomer(was.CustomerId) : null;
            // Undoes the += of the queued credit sale.
            if (customer != null) customer.Balance -= was.Total;
            // Points are reversed for any tender when the sale had a customer.
            Loyalty.EstimateCancel(was, was.CustomerId.Length > 0 ? Store.FindCustomer(was.CustomerId) : null);
            if (CloudLink.Shift != null) CloudLink.Shift.RemoveLocal(was);
            Store.Log("offline: " + original.Provisional + " cancelled before it was sent");
            AfterQueued();
            return true;
        }

        public static CloudSaleResult QueueSale(Sale s, CloudRequest failedAttempt)
        {
            return QueueSale(s, failedAttempt, null);
        }

        // reservedKey: a key already handed out for this sale, reused so the retry keeps the
        // same number.
        public static CloudSaleResult QueueSale(Sale s, CloudRequest failedAttempt, string reservedKey)
        {
            DateTimeOffset now = Host.Clock.NowOffset;
            long seq; string key, node;
            // Keep the failed attempt's key and numbers (the line dropped around that same
            // send, so the replay makes the server answer already_done, never books it twice).
            // Same idempotency key AND same payload - a retry never changes the claim form.
            bool fresh;
            // A failed online attempt is replayed with its own key and its exact body bytes, and
            // its "at" becomes the moment used here. That way the sale's time, stamp and local
            // receipt match what the server may already hold, and the replay can only come back as
            // already done.
            if (failedAttempt != null && failedAttempt.Headers.TryGetValue("Idempotency-Key", out key)
                && Idempotency.TryParse(key, out node, out seq))
            { node = Encoding.UTF8.GetString(failedAttempt.Body); fresh = false; now = MomentOf(node, now); }
            else if (!string.IsNullOrEmpty(reservedKey) && Idempotency.TryParse(reservedKey, out node, out seq))
                { key = reservedKey; fresh = true; node = null; }
            else
            {
                seq = Events.NextSeq();
                key = Idempotency.KeyFor(CloudLink.Identity.Device, seq);
                fresh = true; node = null;
            }
            // The provisional number is made from the letter and the seq alone. The same key
            // therefore always gives the same provisional number across retries.
            string provisional = OfflineNumbers.Provisional(Letter, seq);

            // Dress the sale first so the body carries the provisional number and the moment
            // it was taken.
            s.ReceiptNo = 0; s.Provisional = provisional; s.Offline = true;
            s.Time = Stamps.Local(now);
            s.Stamp = Stamps.Make(CloudLink.Identity.Device, seq, now);
            if (Fmt.IsBlank(s.Cashier)) s.Cashier = Session.Name;

            // Only a new key gets a body built from the sale. A carried-over attempt keeps the
            // body it was first sent with, even if the sale object has changed since.
            if (node == null) node = JsonText.Write(OfflineReceipts.SaleBody(s, ShiftId, now, CashierId, Session.Name, provisional));

            // Local credit moves now; the server's balance and points come back with the number.
            Customer c = s.Tender == "CREDIT" && s.CustomerId.Length > 0
                ? Store.FindCustomer(s.CustomerId) : null;
            // A credit sale adds its total to what the customer owes. CancelUnsynced takes it back
            // off.
            if (c != null) { c.Balance += s.Total; c.LastActivity = s.Time; s.CreditBalance = c.Balance; }
            // Estimated points until the server's figures come back.
            if (s.CustomerId.Length > 0 && Store.LoyaltyOn)
                Loyalty.Estimate(Store.PointsRules(), s, Store.FindCustomer(s.CustomerId));

            // Offline is false only for a command carried over from a failed online request.
            var cmd = new OfflineCommand
            {
                Seq = seq, Key = key, Kind = "sale", Path = "/v1/sales", Body = node,
                At = Stamps.Iso(now), Provisional = provisional, Offline = fresh,
                Receipt = JsonText.Write(OfflineReceipts.ToJson(s, CloudLink.Identity.Device, seq, now, provisional))
            };
            // Stock and shift totals move only after the command is queued.
            Queue.Enqueue(cmd);
            MoveLocalStock(s, -1);
            if (CloudLink.Shift != null) CloudLink.Shift.AddLocal(s);
            Store.Log("offline: sale " + provisional + " queued (" + Fmt.Money(s.Total) + ", " + s.Tender + ")");
            AfterQueued();

            var r = new CloudSaleResult();
            // No 0 tells the caller the receipt has only a provisional number.
            r.No = 0; r.Kind = "SALE";
            r.Total = s.Total; r.Net = s.Net; r.Vat = s.Vat; r.Service = s.Service;
            r.Receipt = s;
            r.Change = (s.Tender == "CASH" || s.Tender == "SPLIT")
                ? Math.Max(0, s.Paid - s.Total) : 0;
            if (c != null) { r.HasCreditAfter = true; r.CreditAfter = c.Balance; }
            return r;
        }

        public static List<Sale>LocalReceipts(DateTime from, DateTime to)
        {
            // An empty zone name is passed when there is no subscription.
            return Queue == null ? new List<Sale>()
                : Queue.LocalReceipts(from, to, ShopClock.Zone(CloudLink.Subscription != null ? CloudLink.Subscription.Tz : ""));
        }

        // ---- returns, voids, shifts, customers ----

        // A return taken while offline, queued with its own provisional number.
        public static Sale QueueReturn(Sale original, List<SaleLine> returned, string tender, CloudRequest failedAttempt)
        {
            return QueueReturn(original, returned, tender, failedAttempt, null);
        }

        public static Sale QueueReturn(Sale original, List<SaleLine> returned, string tender, CloudRequest failedAttempt,
            List<SalePayment> pay)
        {
            DateTimeOffset now = Host.Clock.NowOffset;
            var lines = new List<ReturnLine>();
            foreach (SaleLine l in returned)
            {
                // Quantities are sent as positive whatever sign the returned lines carry. A line
                // of -2 becomes a return of 2.
                var rl = new ReturnLine(); rl.ProductId = l.ProductId; rl.Qty = Math.Abs(l.Qty); lines.Add(rl);
            }
            Sale r = Returns.Build(original, lines, tender, Session.Name);
            long seq; string key, node;
            // Keep the failed attempt's key and numbers (see QueueSale).
            // Same idempotency key AND same payload - a retry never changes the claim form.
            bool fresh;
            if (failedAttempt != null && failedAttempt.Headers.TryGetValue("Idempotency-Key", out key)
                && Idempotency.TryParse(key, out node, out seq))
            { node = Encoding.UTF8.GetString(failedAttempt.Body); fresh = false; now = MomentOf(node, now); }
            else
            {
                seq = Events.NextSeq();
                key = Idempotency.KeyFor(CloudLink.Identity.Device, seq);
                fresh = true; node = null;
            }
            string provisional = OfflineNumbers.Provisional(Letter, seq);

            // RefNo is 0 when the original had no final number yet. Note then carries its
            // provisional number instead.
            r.ReceiptNo = 0; r.Provisional = provisional; r.Offline = true; r.RefNo = original.ReceiptNo;
            r.Time = Stamps.Local(now);
            r.Stamp = Stamps.Make(CloudLink.Identity.Device, seq, now);
            if (pay != null && pay.Count > 0) r.Pay.AddRange(pay);

            if (node == null)
                node = JsonText.Write(CloudMap.WithPay(OfflineReceipts.ReturnBody(original, returned, tender, ShiftId, now, CashierId,
                    Session.Name, provisional), pay));

            Customer c = r.Tender == "CREDIT" && r.CustomerId.Length > 0
                ? Store.FindCustomer(r.CustomerId) : null;
            // A credit refund reduces what the customer owes, the reverse of the += in QueueSale.
            if (c != null) { c.Balance -= Returns.Refund(r); c.LastActivity = r.Time; r.CreditBalance = c.Balance; }
            Loyalty.EstimateReversal(original, r, r.CustomerId.Length > 0 ? Store.FindCustomer(r.CustomerId) : null);

            var cmd = new OfflineCommand
            {
                Seq = seq, Key = key, Kind = "return", Path = "/v1/sales", Body = node,
                At = Stamps.Iso(now), Provisional = provisional, Offline = fresh,
                Note = original.ReceiptNo > 0 ? original.ReceiptNo.ToString(Fmt.Inv) : original.Provisional,
                Receipt = JsonText.Write(OfflineReceipts.ToJson(r, CloudLink.Identity.Device, seq, now, provisional))
            };
            Queue.Enqueue(cmd);
            MoveLocalStock(r, -1);
            if (CloudLink.Shift != null) CloudLink.Shift.AddLocal(r);
            Store.Log("offline: return " + provisional + " of " + cmd.Note + " queued (" + Fmt.Money(Returns.Refund(r)) + ")");
            AfterQueued();
            return r;
        }

        // A void taken while offline: by the final number, or by the provisional number while
        // the sale itself is still waiting in the queue.
        public static CloudSaleResult QueueVoid(Sale original, CloudRequest failedAttempt)
        {
            // A void can target a sale still in the queue. Replay goes in order, so the sale is
            // sent before its void.
            bool waiting = original.ReceiptNo <= 0 && !Fmt.IsBlank(original.Provisional) && Queue != null
                && Queue.FindByProvisional(original.Provisional) != null;
            // Neither a final number nor a queued provisional: there is nothing the server could
            // match.
            if (original.ReceiptNo <= 0 && !waiting)
                throw new InvalidOperationException("offline void needs a final number");
            // Provisional numbers go into the path escaped. Final numbers use the invariant format
            // so the digits never pick up culture formatting.
            string target = waiting ? Uri.EscapeDataString(original.Provisional) : original.ReceiptNo.ToString(Fmt.Inv);
            DateTimeOffset now = Host.Clock.NowOffset;
            long seq; string key, node;
            // Keep the failed attempt's key and numbers (see QueueSale).
            bool fresh;
            if (failedAttempt != null && failedAttempt.Headers.TryGetValue("Idempotency-Key", out key)
                && Idempotency.TryParse(key, out node, out seq))
            { node = Encoding.UTF8.GetString(failedAttempt.Body); fresh = false; now = MomentOf(node, now); }
            else
            {
                seq = Events.NextSeq();
                key = Idempotency.KeyFor(CloudLink.Identity.Device, seq);
                fresh = true; node = null;
            }

            if (node == null)
                node = JsonText.Write(OfflineReceipts.Attest(JsonText.Obj()
                    .Set("at", Stamps.Iso(now)).Set("reason", ""), now, CashierId, Session.Name, ""));

            Sale v = Voids.NegativeCopy(original, Session.Name, Stamps.Local(now));
            v.Offline = true;
            v.Stamp = Stamps.Make(CloudLink.Identity.Device, seq, now);

            Customer c = original.Tender == "CREDIT" && original.CustomerId.Length > 0
                ? Store.FindCustomer(original.CustomerId) : null;
            // Voiding a credit sale takes its whole total back off the customer's balance.
            if (c != null) { c.Balance -= original.Total; v.CreditBalance = c.Balance; }
            Loyalty.EstimateReversal(original, v, original.CustomerId.Length > 0 ? Store.FindCustomer(original.CustomerId) : null);

            var cmd = new OfflineCommand
            {
                Seq = seq, Key = key, Kind = "void", Path = "/v1/sales/" + target + "/void", Body = node,
                At = Stamps.Iso(now), Offline = fresh,
                Note = waiting ? original.Provisional : original.ReceiptNo.ToString(Fmt.Inv),
                Receipt = JsonText.Write(OfflineReceipts.ToJson(v, CloudLink.Identity.Device, seq, now, ""))
            };
            Queue.Enqueue(cmd);
            MoveLocalStock(v, -1);
            if (CloudLink.Shift != null) CloudLink.Shift.AddLocal(v);
            Store.Log("offline: void of #" + (waiting ? original.Provisional : original.ReceiptNo.ToString(Fmt.Inv)) + " queued");
            AfterQueued();

            var r = new CloudSaleResult();
            // No is 0 when the voided sale is still waiting for its number.
            r.No = original.ReceiptNo; r.Kind = "VOID";
            r.Total = v.Total;
            r.Receipt = v;
            if (c != null) { r.HasCreditAfter = true; r.CreditAfter = c.Balance; }
            return r;
        }

        // A shift opened while offline: the open is queued and the till works on a local shift.
        public static void QueueShiftOpen(decimal floatAmount, CloudRequest failedAttempt)
        {
            DateTimeOffset now = Host.Clock.NowOffset;
            long seq; string key, node;
            bool fresh;
            if (failedAttempt != null && failedAttempt.Headers.TryGetValue("Idempotency-Key", out key)
                && Idempotency.TryParse(key, out node, out seq))
            { node = Encoding.UTF8.GetString(failedAttempt.Body); fresh = false; now = MomentOf(node, now); }
            else
            {
                seq = Events.NextSeq();
                key = Idempotency.KeyFor(CloudLink.Identity.Device, seq);
                fresh = true; node = null;
            }

            if (node == null)
                node = JsonText.Write(OfflineReceipts.Attest(JsonText.Obj()
                    .Set("float", Money.ToPiastres(floatAmount)).Set("at", Stamps.Iso(now)), now, CashierId, Session.Name, ""));

            var cmd = new OfflineCommand
            {
                Seq = seq, Key = key, Kind = "shift_open", Path = "/v1/shifts/open", Body = node,
                At = Stamps.Iso(now), Offline = fresh
            };
            Queue.Enqueue(cmd);

            var shift = new CloudShift();
            // The local shift id is made from the moment and the device. A retried open gets its
            // moment back from its body, so it rebuilds the same id.
            shift.Id = OfflineReceipts.ShiftId(now, CloudLink.Identity.Device);
            shift.Device = CloudLink.Identity.Device;
            shift.CashierId = CashierId;
            shift.CashierName = Session.Name;
            shift.Opened = Stamps.Iso(now);
            shift.Float = floatAmount;
            // A new shift expects exactly its float until moves and sales are added.
            shift.Expected = floatAmount;
            CloudLink.Shift = shift;
            Store.Log("offline: shift opened locally as " + shift.Id);
            AfterQueued();
        }

        // Cash in / out of the open shift while offline.
        public static void QueueCash(bool cashIn, decimal amount, string note, CloudRequest failedAttempt)
        {
            CloudShift shift = CloudLink.Shift;
            if (shift == null) throw new InvalidOperationException(L.T("shift_none"));
            DateTimeOffset now = Host.Clock.NowOffset;
            long seq; string key, node;
            bool fresh;
            if (failedAttempt != null && failedAttempt.Headers.TryGetValue("Idempotency-Key", out key)
                && Idempotency.TryParse(key, out node, out seq))
            { node = Encoding.UTF8.GetString(failedAttempt.Body); fresh = false; now = MomentOf(node, now); }
            else
            {
                seq = Events.NextSeq();
                key = Idempotency.KeyFor(CloudLink.Identity.Device, seq);
                fresh = true; node = null;
            }

            if (node == null)
                node = JsonText.Write(OfflineReceipts.Attest(JsonText.Obj()
                    .Set("kind", cashIn ? "IN" : "OUT")
                    .Set("amount", Money.ToPiastres(amount))
                    .Set("note", note ?? "")
                    .Set("at", Stamps.Iso(now)), now, CashierId, Session.Name, ""));

            var cmd = new OfflineCommand
            {
                Seq = seq, Key = key, Kind = "shift_cash", Path = "/v1/shifts/" + CloudClient.ShiftPath(shift.Id) + "/cash",
                Body = node, At = Stamps.Iso(now), Offline = fresh,
                Note = (cashIn ? "IN " : "OUT ") + note
            };
            Queue.Enqueue(cmd);
            shift.AddLocalMove(cashIn, amount, note, now);
            AfterQueued();
        }

        // Closing the open shift while offline.
        public static void QueueShiftClose(decimal counted, CloudRequest failedAttempt)
        {
            CloudShift shift = CloudLink.Shift;
            if (shift == null) throw new InvalidOperationException(L.T("shift_none"));
            DateTimeOffset now = Host.Clock.NowOffset;
            long seq; string key, node;
            bool fresh;
            if (failedAttempt != null && failedAttempt.Headers.TryGetValue("Idempotency-Key", out key)
                && Idempotency.TryParse(key, out node, out seq))
            { node = Encoding.UTF8.GetString(failedAttempt.Body); fresh = false; now = MomentOf(node, now); }
            else
            {
                seq = Events.NextSeq();
                key = Idempotency.KeyFor(CloudLink.Identity.Device, seq);
                fresh = true; node = null;
            }

            if (node == null)
                node = JsonText.Write(OfflineReceipts.Attest(JsonText.Obj()
                    .Set("counted", Money.ToPiastres(counted)).Set("at", Stamps.Iso(now)), now, CashierId, Session.Name, ""));

            var cmd = new OfflineCommand
            {
                Seq = seq, Key = key, Kind = "shift_close", Path = "/v1/shifts/" + CloudClient.ShiftPath(shift.Id) + "/close",
                Body = node, At = Stamps.Iso(now), Offline = fresh
            };
            Queue.Enqueue(cmd);
            // With no open shift, a later cash move or close throws shift_none until a shift is
            // opened again.
            CloudLink.Shift = null;
            Store.Log("offline: shift " + shift.Id + " closed locally (counted " + Fmt.Money(counted) + ")");
            AfterQueued();
        }

        public static Customer QueueCustomer(string name, string phone)
        {
            DateTimeOffset now = Host.Clock.NowOffset;
            // Customers never carry a failed attempt over, so each call takes a new seq and key.
            long seq = Events.NextSeq();
            string key = Idempotency.KeyFor(CloudLink.Identity.Device, seq);
            var c = new Customer();
            // The id is made on the till and sent as "id" in the body. Provisional holds it so the
            // queued command can be found by the customer's id.
            c.Id = Ids.New(); c.Name = (name ?? "").Trim(); c.Phone = (phone ?? "").Trim();
            // Welcome points are given only when loyalty is on and the rule gives more than zero.
            if (Store.LoyaltyOn) { LoyaltyRules r = Store.PointsRules(); if (r.WelcomePoints > 0) c.Points = r.WelcomePoints; }
            string node = JsonText.Write(OfflineReceipts.Attest(JsonText.Obj()
                .Set("id", c.Id)
                .Set("name", c.Name).Set("phone", c.Phone)
                .Set("note", "").Set("tax_no", "")
                .Set("wholesale", false), now, CashierId, Session.Name, ""));
            var cmd = new OfflineCommand
            {
                Seq = seq, Key = key, Kind = "customer", Path = "/v1/customers", Body = node,
                At = Stamps.Iso(now), Provisional = c.Id, Note = c.Name
            };
            Queue.Enqueue(cmd);
            Store.Customers.Add(c);
            CloudLink.NoteCustomer(c);
            Store.Log("offline: customer " + c.Name + " made locally as " + c.Id);
            AfterQueued();
            return c;
        }

        // The till's own stock walk, signed - a recipe's raw materials move too, so the register
        // stays close to the books when the line is back.
        private static void MoveLocalStock(Sale s, int sign)
        {
            // Without the recipes feature, the effect is worked out with restaurant off.
            bool restaurant = Store.Feature("feat_recipes");
            foreach (SaleLine l in s.Lines)
            {
                Product p = Store.FindById(l.ProductId);
                if (p == null) continue;
                foreach (RecipeNeed n in Recipes.Effect(Store.Products, p, l.Qty, l.Modifiers, restaurant))
                    if (n.Product.Tracked) n.Product.Stock += sign * n.Qty;
            }
        }

        /// <summary>
        /// Saves the cache within about 3 s, tells listeners, and tries a replay when the line
        /// allows one.
        /// </summary>
        private static void AfterQueued()
        {
            SaveCacheSoon();
            RaiseQueue();
            KickReplay();
        }

        // Swaps a provisional number for the final one once the queue knows it.
        public static void Resolve(Sale s)
        {
            if (s == null || Queue == null || s.ReceiptNo > 0 || Fmt.IsBlank(s.Provisional)) return;
            long n;
            // Clearing Provisional makes IsWaiting and later Resolve calls treat the sale as
            // final.
            if (Queue.TryFinal(s.Provisional, out n)) { s.ReceiptNo = (int)n; s.Provisional = ""; }
        }
        public static bool IsWaiting(Sale s)
        {
            return s != null && Queue != null && !Fmt.IsBlank(s.Provisional) && s.ReceiptNo <= 0
                && Queue.FindByProvisional(s.Provisional) != null;
        }

        // ---- the pass ----

        // Starts a background replay when something is waiting and the API is up and writable.
        public static void KickReplay()
        {
            // Replaying is read without the lock. Replay's own TryEnter is what actually keeps
            // passes to one.
            if (Queue == null || !HasPending || Replaying || !CloudLink.Online || CloudLink.ReadOnly) return;
            ThreadPool.QueueUserWorkItem(a => Replay());
        }

        // Starts a background replay without the checks KickReplay makes.
        public static void SyncNow()
        {
            // Replay still returns at once when a pass holds the lock, the queue is empty, or
            // writes are stopped.
            ThreadPool.QueueUserWorkItem(a => Replay());
        }

        // Puts failed commands back in the queue - all of them for seq 0, otherwise the one
        // with that seq - and starts a sync.  Returns how many went back.
        public static int Retry(long seq)
        {
            if (Queue == null) return 0;
            int n = 0;
            foreach (OfflineFailed f in Queue.Failed)
                if (f.Command != null && (seq == 0 || f.Command.Seq == seq)
                    && Queue.Retry(f.Command.Seq, Stamps.Iso(Host.Clock.NowOffset)))
                    n++;
            if (n > 0)
            {
                Store.Log("offline queue: " + n + " failed command(s) back in the queue (retry)");
                // Cleared so the old failure isn't shown while the retried commands go up.
                LastError = "";
                RaiseQueue();
                SyncNow();
            }
            return n;
        }

        /// <summary>One pass over the queue.  It returns quietly when it's already running, when
        /// there's nothing to send, when the till has no API, or when the subscription has
        /// stopped writes - and reports, rather than retries, a link that goes down again
        /// midway.</summary>
        public static ReplayResult Replay()
        {
            if (Queue == null || CloudLink.Api == null) return null;
            // This never waits. A second caller gets null while a pass is running, rather than
            // queuing behind it.
            if (!Monitor.TryEnter(_replayLock)) return null;
            Replaying = true;
            try
            {
                // Checked inside the lock because the pass that held it may have emptied the
                // queue.
                if (Queue.Count == 0) return null;
                if (CloudLink.ReadOnly) { Store.Log("offline queue: " + Queue.Count + " waiting for the subscription"); return null; }
                Store.Log("offline queue: replaying " + Queue.Count + " command(s)");
                RaiseQueue();
                ReplayResult result = OfflineReplay.Run(Queue, CloudLink.Api, Host.Clock.NowOffset,
                    delegate(OfflineCommand cmd, object answer)
                    {
                        if (cmd.Kind == "sale" || cmd.Kind == "return" || cmd.Kind == "void")
                            Store.Log("offline queue: " + cmd.Kind + " " + (cmd.Provisional.Length > 0 ? cmd.Provisional : cmd.Note)
                                + " → #" + JsonText.Long(answer, "no") + (JsonText.Bool(answer, "_replay") ? " (was already stored)" : ""));
                        long id = JsonText.Long(answer, "change_id");
                        // ChangeId only moves forward, whatever order the answers arrive in.
                        if (id > CloudLink.ChangeId) CloudLink.ChangeId = id;
                    });
                // LastSync moves only when at least one command went up.
                if (result.Done > 0) LastSync = DateTime.Now;
                // Set aside: commands the server kept failing, moved to queue-failed.tsv so
                // the rest can go on.
                foreach (OfflineCommand f in result.SetAside)
                    Store.Log("offline queue: " + f.Kind + " " + (f.Provisional.Length > 0 ? f.Provisional : f.Note)
                        + " failed on the server 5 times - set aside in queue-failed.tsv, the rest goes on");
                if (result.SetAside.Count > 0)
                {
                    LastError = L.T("offline_set_aside", result.SetAside.Count);
                    // Posted so the handlers don't run on the replay's pool thread.
                    CloudLink.Post(delegate { if (SyncFailed != null) SyncFailed(null, EventArgs.Empty); });
                }
                switch (result.Stop)
                {
                    case ReplayStop.Done:
                        // A set-aside message from this pass is kept even when the pass otherwise
                        // finished.
                        if (result.SetAside.Count == 0) LastError = "";
                        Store.Log("offline queue: synced " + result.Done + ", nothing waiting");
                        break;
                    case ReplayStop.Network:
                        CloudLink.NoteNetworkFailure(result.Error);
                        Store.Log("offline queue: the line dropped after " + result.Done + " (" + result.Error.Code + ")");
                        break;
                    case ReplayStop.ReadOnly:
                        CloudLink.NoteReadOnly(result.Error);
                        Store.Log("offline queue: the subscription is paused, " + Queue.Count + " waiting");
                        break;
                    case ReplayStop.Authentication:
                        LastError = result.Error.Text;
                        Store.Log("offline queue: the API refused this till (" + result.Error.Code + "), " + Queue.Count + " waiting");
                        break;
                    case ReplayStop.Pause:
                        LastError = result.Error.Text;
                        Store.Log("offline queue: " + result.Error.Code + " (HTTP " + result.Error.Status + "), the queue waits: " + Queue.Count + " waiting");
                        break;
                    case ReplayStop.Rejected:
                        LastError = (result.Failed.Provisional.Length > 0 ? result.Failed.Provisional + ": " : "") + result.Error.Text;
                        Store.Log("offline queue: " + result.Failed.Kind + " " + result.Failed.Provisional
                            + " refused (" + result.Error.Code + " " + result.Error.Text + ") → queue-failed.tsv");
                        CloudLink.Post(delegate { if (SyncFailed != null) SyncFailed(null, EventArgs.Empty); });
                        break;
                }
                // Pick up the documents' own figures (number, balance, points) and anything else
                // that changed while the queue waited.
                if (result.Done > 0)
                {
                    // A failed refresh is logged and never turns a finished sync into a failure.
                    try { CloudLink.RefreshBundle(); }
                    catch (Exception e) { Store.Log("offline queue: bundle refresh after the sync: " + e.Message); }
                }
                RaiseQueue();
                // One rejection doesn't strand the rest: the refused command was moved aside, so
                // the pass goes again shortly while the line's up.
                if (result.Stop == ReplayStop.Rejected && Queue.Count > 0 && CloudLink.Online)
                    ThreadPool.QueueUserWorkItem(a => { Thread.Sleep(500); Replay(); });
                return result;
            }
            catch (Exception e) { Store.Log("offline queue: " + e.Message); return null; }
            finally { Replaying = false; Monitor.Exit(_replayLock); }
        }

        // ---- whole-data cache ----

        private static Timer _cacheTimer;
        public static void SaveCacheSoon()
        {
            if (CloudLink.Identity == null) return;
            Timer t = _cacheTimer;
            // A one-shot timer with no period. Each call pushes it back to 3 s, so a burst of
            // queued commands writes the cache once.
            if (t == null) _cacheTimer = new Timer(delegate { SaveCacheNow(); }, null, 3000, System.Threading.Timeout.Infinite);
            else t.Change(3000, System.Threading.Timeout.Infinite);
        }

        public static void SaveCacheNow()
        {
            try
            {
                if (CloudLink.Identity == null || Store.Settings == null) return;
                // The cache is built on the link's own thread, then written encrypted.
                string json = null;
                CloudLink.Run(delegate { json = BuildCacheJson(); });
                // Nothing is written when the build on the link's thread produced no text.
                if (json == null) return;
                OfflineCache.Save(Store.DataDir, Protector, json);
            }
            catch (Exception e) { Store.Log("offline cache: " + e.Message); }
        }

        // The no-print categories fold into the cached category list, alongside every
        // category that holds items.
        private static string BuildCacheJson()
        {
            CloudSettings cs = Store.Settings as CloudSettings;
            var extras = cs != null ? cs.CloudCopy : new Dictionary<string, string>();
            var noprint = new List<string>();
            string joined;
            if (extras.TryGetValue("cat_noprint", out joined))
                foreach (string s in joined.Split(';')) if (s.Trim().Length > 0) noprint.Add(s.Trim());
            extras.Remove("cat_noprint");
            var categories = new List<string>();
            // Categories keep first-seen order with no duplicates. A no-print category with no
            // products is still added.
            foreach (Product p in Store.Products) if (!categories.Contains(p.Category)) categories.Add(p.Category);
            foreach (string c in noprint) if (!categories.Contains(c)) categories.Add(c);
            JsonObj data = OfflineCache.ToJson(CloudLink.ChangeId, new List<Product>(Store.Products),
                CloudLink.VersionsSnapshot(), new List<Customer>(Store.Customers), new List<User>(Store.Users),
                categories, noprint, extras, CloudLink.Subscription, CloudLink.Shift,
                CloudLink.Identity.Device, CloudLink.Identity.Branch, CloudLink.Identity.Role,
                CloudLink.DeviceName.Length > 0 ? CloudLink.DeviceName : CloudLink.Identity.Name,
                CloudLink.Api != null ? CloudLink.Api.Session : "", Host.Clock.NowOffset);
            OfflineCache.WithPromotions(data, Store.Promotions);
            return JsonText.Write(data);
        }

        // The cache as a whole bundle, so a till that can't reach the API still opens on what
        // the shop had.
        public static CloudBundle LoadCache(out string session)
        {
            session = "";
            string json = OfflineCache.Load(Store.DataDir, Protector, Store.Log);
            if (json == null) return null;
            try
            {
                object data = JsonText.Parse(json);
                session = JsonText.Str(data, "session");
                // Set before the bundle is parsed, so a bundle that fails to parse can still leave
                // CachedAt changed.
                CachedAt = JsonText.Str(data, "cached_at");
                return CloudBundle.Parse(data);
            }
            catch (Exception e) { Store.Log("offline cache: " + e.Message); return null; }
        }

        // Is there even a cache to open on.
        public static bool HasCache
        {
            // Existence only: a file that won't decrypt still counts, and LoadCache then returns
            // null.
            get { return System.IO.File.Exists(System.IO.Path.Combine(Store.DataDir, "bundle.bin")); }
        }

        // Deletes the cached bundle.
        public static void ClearCache()
        {
            try
            {
                string path = System.IO.Path.Combine(Store.DataDir, "bundle.bin");
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            }
            catch (Exception e) { Store.Log(e); }
        }

        /// <summary>
        /// Who a till that can't reach the API may let in, from the last good bundle's users and
        /// their credentials.  A card of six or more characters opens on its own when it matches
        /// an active user; otherwise the picked user's password is checked.
        /// <paramref name="u"/> is the name the till already picked (null when signing in by card
        /// alone).  Returns the matching user, or null - the caller then shows its wrong-password line.
        /// </summary>
        public static User VerifyLocal(User u, string password, string card)
        {
            string cardHash = Cards.Normalize(card ?? "");
            // A normalized card of 6 or more characters decides sign-in alone; the password is
            // never looked at. A shorter card falls through to the password check.
            if (cardHash.Length >= 6)
            {
                string tenant = CloudLink.Identity != null ? CloudLink.Identity.Tenant : "";
                // The card is hashed with the tenant in front, so the same card gives a different
                // hash under another tenant. With no identity the tenant is empty.
                string want = TillSigning.Sha256Hex(Encoding.UTF8.GetBytes(tenant + "|" + cardHash));
                foreach (User cu in Store.Users)
                    if (cu.Active && cu.CardHash.Length > 0 && TillSigning.SameHex(cu.CardHash, want)) return cu;
                return null;
            }
            // Inactive users and users with no stored password hash can't sign in offline.
            if (u == null || !u.Active || u.Hash.Length == 0) return null;
            // An empty algorithm name means pbkdf2. A null password is checked as empty.
            if (!PasswordHash.Verify(u.PwAlgo.Length > 0 ? u.PwAlgo : "pbkdf2", u.Salt, u.Hash, password ?? "")) return null;
            return u;
        }

        // ---- helpers ----

        // The moment a retried claim was taken, out of its payload; the fallback when the
        // payload doesn't say.
        private static DateTimeOffset MomentOf(string body, DateTimeOffset fallback)
        {
            try
            {
                DateTimeOffset t;
                // The body's own "at" is the moment the claim was first taken.
                if (Stamps.TryParseIso(JsonText.Str(JsonText.Parse(body), "at"), out t)) return t;
            }
            catch (Exception) { /* a claim that won't say its moment keeps the fallback */ }
            return fallback;
        }

        private static string CashierId
        {
            get { return Session.Current == null ? "" : Session.Current.Id; }
        }

        // The open shift's cloud id; empty when there is no shift.
        private static string ShiftId
        {
            get { return CloudLink.Shift == null ? "" : CloudLink.Shift.Id; }
        }

        private static void RaiseQueue()
        {
            CloudLink.Post(delegate { if (QueueChanged != null) QueueChanged(null, EventArgs.Empty); });
        }

        // The till key: DPAPI LocalMachine, or plain files when the link says so.
        private static IQueueProtector Protector
        {
            get
            {
                // The device id is the DPAPI entropy. Files written under one device id won't
                // unprotect under another.
                string entropy = CloudLink.Identity != null ? CloudLink.Identity.Device : "";
                return CloudLink.PlainFiles ? (IQueueProtector)new PlainProtector() : new DpapiProtector(entropy);
            }
        }

        private sealed class DpapiProtector : IQueueProtector
        {
            private readonly byte[] _entropy;
            public DpapiProtector(string device)
            {
                // Changing this prefix leaves every queue and cache already on disk unreadable.
                _entropy = Encoding.UTF8.GetBytes("solsatec-offline|" + device);
            }
            public byte[] Protect(byte[] plain)
            {
                // LocalMachine scope: any account on this machine with the same entropy can
                // unprotect the data, not just the one that wrote it.
                return ProtectedData.Protect(plain, _entropy, DataProtectionScope.LocalMachine);
            }
            public byte[] Unprotect(byte[] data)
            {
                return ProtectedData.Unprotect(data, _entropy, DataProtectionScope.LocalMachine);
            }
        }
    }
}
