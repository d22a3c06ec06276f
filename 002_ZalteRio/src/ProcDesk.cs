using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ZalteRio
{
    // ── the Purchases page · the manager's desk ───────────────────────────────
    //
    //  one page for the manager, three buttons, each with its queue:
    //
    //      REQUEST   what stock can I raise? what needs my say-so?
    //                Approvals, then Purchase Orders. Request issues a PO
    //                (or several).
    //      RECEIVE   are supplier orders in?
    //      INVOICE   do the book-bills match the buys? the three-way match,
    //                and a supplier credit when goods went back.
    //
    //  A matched invoice credits the SUPPLIER's account in Payables through
    //  Store.AppendPayable; the manager keys the invoice.
    //
    //  A goods return is RECORDED on the invoice itself and on the supplier's
    //  ledger (a CREDIT line), while stock moves through Host.Stock as a
    //  `waste` movement carrying the credit note's reference. The records
    //  are this desk's own files.
    public static class ProcDesk
    {
        // ── the files this desk keeps ──

        public const string FSettings = "proc.json";
        public const string FRequests = "proc-requests.txt";
        public const string FInvoices = "proc-invoices.txt";

        // ── where it happens ──
        //
        //  Merchant-local files: off in cloud mode, off in Kitchen mode and
        //  off on a secondary till.

        public static bool Here { get {
            // Every condition has to hold: the desk's files are local to this till, so cloud mode,
            // Kitchen mode or a secondary till all turn it off.
            return !Store.CloudMode && !Store.KitchenMode && !TillLink.IsSecondary;
        } }

        public static bool Allowed { get {
            // Both licence flags are required; either one missing keeps the desk unavailable.
            return License.Allows("feat_proc") && License.Allows("feat_purchasing");
        } }

        /// <summary>Whether the desk is switched on here: local files, purchasing on
        /// and the feature enabled.</summary>
        public static bool On { get {
            // Being here is not enough: store purchasing has to be on and the feature enabled as
            // well.
            return Here && Store.PurchasingOn && Store.Feature("feat_proc");
        } }

        /// <summary>Whether the desk is available through the cloud link.</summary>
        public static bool Online { get {
            // Needs a live cloud API object; while it is null the desk is offline even in cloud
            // mode.
            return Store.CloudMode && !Store.KitchenMode && CloudLink.Api != null && Store.Feature("feat_proc");
        } }

        /// <summary>Who is asking: the signed-in login's id, blank when no one is
        /// signed in.</summary>
        public static string UserId { get {
            // Blank when signed out, so requests raised with no session all carry an empty By and
            // are grouped together in Visible.
            return Session.Current == null ? ""
                : Session.Current.Id;
        } }

        public static string UserName { get { return Session.Name; } }

        /// <summary>Whether this person counts as a manager: an admin, or anyone
        /// when there are no users at all.</summary>
        public static bool IsManager {
            // A store with no users treats everyone as a manager, so the desk still works before
            // any logins exist.
            get { return Session.IsAdmin || Store.Users.Count == 0; }
        }

        /// <summary>May raise a request.</summary>
        public static bool CanRequest { get { return Perms.Can("proc_request"); } }
        /// <summary>May sign a request off.</summary>
        public static bool CanApprove { get { return Perms.Can("proc_approve"); } }
        /// <summary>May match and post invoices and record supplier returns.</summary>
        public static bool CanMatch { get { return Perms.Can("proc_match"); } }

        /// <summary>A person with none of these permissions sees only their own
        /// requests.</summary>
        public static bool SeesAll { get {
            // The inventory permission alone is enough to see every request.
            return IsManager || CanApprove || CanMatch || Perms.Can("inventory");
        } }

        public static string NowIso { get { return Stamps.Iso(Host.Clock.NowOffset); } }

        public static string PathOf(string name) { return Path.Combine(Store.DataDir, name); }

        private static readonly object _lock = new object();

        private static string[] Read(string name) {
            string p = PathOf(name);
            // A missing file reads as no records, so the first request or invoice needs no file to
            // be set up beforehand.
            return File.Exists(p) ? DurableFiles.ReadAllLinesShared(p) : new string[0];
        }

        /// <summary>Appends ONE event as a line, never rewrites the file.</summary>
        private static void Append(string name, string json) {
            // The data folder may not exist on first use; it is created before the append.
            Directory.CreateDirectory(Store.DataDir);
            // Requests and invoices are logs of whole-record lines; each later line for an Id
            // replaces the earlier one when read back through Latest.
            lock (_lock) DurableFiles.Append(PathOf(name), json + "\r\n");
        }

        // ── settings ──

        public static ProcSettings Settings() {
            var p = PathOf(FSettings);
            // A missing settings file gives the defaults.
            if (!File.Exists(p)) return new ProcSettings();
            try { return ProcSettings.FromJson(string.Join("\n", DurableFiles.ReadAllLinesShared(p))); }
            catch (Exception e) { Store.Log("procurement: proc.json: " + e.Message); return new ProcSettings(); }
        }

        public static string SaveSettings(ProcSettings s) {
            // The settings are checked before anything is written; a non-empty reason is returned
            // and the file stays as it was.
            string why = s.Check();
            if (why.Length > 0) return why;
            Directory.CreateDirectory(Store.DataDir);
            // The whole file is replaced atomically, unlike the request and invoice logs, which
            // only ever grow.
            lock (_lock) Store.WriteAtomic(PathOf(FSettings), s.ToJson());
            Store.Log("procurement: settings saved");
            return "";
        }

        // ══════════════════ requests ══════════════════

        public static List<DeskReq> Requests() {
            return DeskReqFlow.Latest(Read(FRequests));
        }

        public static DeskReq Request(string id) {
            foreach (var r in Requests()) if (r.Id == id) return r;
            return null;
        }

        /// <summary>A user without an approval or stock permission sees their own
        /// requests and no one else's.</summary>
        public static List<DeskReq> Visible() {
            var all = Requests();
            if (SeesAll) return all;
            // People without a wider permission only get requests whose By equals their own id.
            return all.FindAll(delegate(DeskReq r) { return r.By == UserId; });
        }

        public static void Save(DeskReq r) { Append(FRequests, r.ToJson()); }

        /// <summary>Numbers a fresh request and submits it; on refusal a fresh request
        /// is left unnumbered.</summary>
        public static string Send(DeskReq r) {
            lock (_lock) {
                var all = Requests();
                // No == 0 marks a request that has never been numbered; a resubmitted one keeps
                // its Id and number.
                bool fresh = r.No == 0;
                if (fresh) {
                    r.Id = Ids.New();
                    // Numbering happens inside the lock, over the current log, so two people
                    // sending at once cannot take the same number.
                    r.No = DeskReqFlow.NextNo(all);
                }
                string why = DeskReqFlow.Submit(r, Settings(), all,
                    UserId, UserName, IsManager, NowIso);
                if (why.Length > 0) {
                    // On refusal the number is given back, so the next request can take it and no
                    // gap is left.
                    if (fresh) { r.Id = ""; r.No = 0; }
                    return why;
                }
                Save(r);
            }
            Store.Log("procurement: " + r.Number + " sent by " + UserName + ", " + r.Lines.Count
                + " line(s), " + Fmt.Money(Money.FromMinor(r.Total)) + " -> " + r.State);
            return "";
        }

        public static string Decide(DeskReq r, string action, string note) {
            string why;
            lock (_lock) {
                DeskReq cur = Request(r.Id);
                // Optimistic check: if the saved record has moved on since the caller loaded r,
                // the caller gets "stale" and nothing is saved.
                if (cur == null || cur.Version != r.Version) return "stale";
                // IsManager goes to two separate parameters of Decide.
                why = DeskReqFlow.Decide(r, Settings(), action, UserId, UserName, IsManager, IsManager, CanApprove, note, NowIso);
                if (why.Length == 0) Save(r);
            }
            if (why.Length == 0) Store.Log("procurement: " + r.Number + " " + action
                + " by " + UserName + " -> " + r.State);
            return why;
        }

        public static string Withdraw(DeskReq r) {
            lock (_lock) {
                DeskReq cur = Request(r.Id);
                if (cur == null || cur.Version != r.Version) return "stale";
                // Withdraw is given an empty note.
                string why = DeskReqFlow.Withdraw(r, UserId, UserName, IsManager, "", NowIso);
                if (why.Length > 0) return why;
                Save(r);
            }
            Store.Log("procurement: " + r.Number + " withdrawn by " + UserName);
            return "";
        }

        // ── issuing the one or more purchase orders ──

        /// <summary>Records an issue against its request; the purchase orders
        /// themselves are already saved.</summary>
        public static string Ordered(DeskReq r, List<PurchaseOrder> made) {
            var orders = new List<DeskReqOrder>();
            // Only the id and number of each order are kept on the request.
            foreach (var p in made) orders.Add(new DeskReqOrder { Id = p.Id, Number = p.Number });
            lock (_lock) {
                string why = DeskReqFlow.Ordered(r, orders, UserId, UserName, NowIso);
                if (why.Length > 0) return why;
                Save(r);
            }
            Store.Log("procurement: " + r.Number + " ordered: " + orders.Count + " purchase order(s)");
            return "";
        }

        /// <summary>Which issued purchase order raised which request. Built from the
        /// desk's own file, never from the purchase-order files.</summary>
        public static Dictionary<string, DeskReq> RequestOfOrders() {
            var map = new Dictionary<string, DeskReq>(StringComparer.Ordinal);
            if (!File.Exists(PathOf(FRequests))) return map;
            foreach (var r in Requests())
                foreach (var o in r.Orders) map[o.Id] = r;
            return map;
        }

        /// <summary>The lines of a request, as purchase-order lines built by
        /// PurchaseOrders.LineFor. A line carries the request's cost when it has
        /// one, otherwise -1; lines whose product is gone are skipped.</summary>
        public static List<PoLine> OrderLines(IEnumerable<ReqLine> lines) {
            var made = new List<PoLine>();
            foreach (var ln in lines) {
                var p = Store.FindById(ln.Pid);
                if (p == null) continue;
                // Qty is stored in thousandths; a cost of 0 or less goes through as -1, so LineFor
                // is left to pick the price.
                made.Add(PurchaseOrders.LineFor(p, Money.FromThousandths(ln.Qty), 0,
                    ln.Cost > 0 ? Money.FromMinor(ln.Cost) : decimal.MinusOne));
            }
            return made;
        }

        /// <summary>A PRODUCT'S cost on the minor scale; ZERO when there is no
        /// product.</summary>
        public static long CostOf(Product p) {
            // Cost is kept in minor units, for example 12.50 becomes 1250.
            return p == null ? 0 : Money.ToMinor(p.Cost);
        }

        // ══════════════════ invoices ══════════════════

        public static List<DeskInv> Invoices() {
            return DeskInvFlow.Latest(Read(FInvoices));
        }

        public static DeskInv Invoice(string id) {
            foreach (var i in Invoices()) if (i.Id == id) return i;
            return null;
        }

        public static void Save(DeskInv i) { Append(FInvoices, i.ToJson()); }

        /// <summary>Whether VAT is charged at all — the switch of the comparison.</summary>
        public static bool CostsWithoutVat { get { return Store.VatPercent() > 0; } }

        /// <summary>What a purchase order has delivered and no invoice has yet
        /// billed, per line.</summary>
        public static Dictionary<string, long[]> Unbilled(PurchaseOrder po, string exceptId) {
            // Only receipts for this order are passed on, and exceptId leaves the invoice under
            // work out of what counts as billed already.
            var rcv = new List<Receiving>();
            foreach (var x in Store.LoadReceiving())
                if (x.PoId == po.Id) rcv.Add(x);
            return DeskInvFlow.Unbilled(po, rcv, Invoices(), exceptId);
        }

        /// <summary>Purchase orders an invoice can be keyed against: every order
        /// except a cancelled one.</summary>
        public static List<PurchaseOrder> OrdersToBill() {
            var all = new List<PurchaseOrder>();
            foreach (var po in Store.LoadPurchaseOrders())
                if (po.Status != "CANCELLED") all.Add(po);
            return all;
        }

        /// <summary>Records a supplier's invoice and matches it, numbered under the
        /// desk's own lock. A matched invoice is ALSO POSTED when its
        /// author holds the permission to do it, and the posting's
        /// ledger note is surfaced to the recorder.</summary>
        public static string Record(DeskInv inv, PurchaseOrder po, out bool posted, out string postNote) {
            posted = false; postNote = "";
            lock (_lock) {
                var all = Invoices();
                // The new Id is given before the match, so that Unbilled can leave this same
                // invoice out.
                inv.Id = Ids.New();
                inv.No = DeskInvFlow.NextNo(all);
                string why = DeskInvFlow.Record(inv, po, Unbilled(po, inv.Id),
                    Settings(), CostsWithoutVat, all, UserId, UserName, NowIso);
                // On refusal the Id and number are cleared, so the invoice is unrecorded and can
                // be keyed again.
                if (why.Length > 0) { inv.Id = ""; inv.No = 0; return why; }
                Save(inv);
            }
            Store.Log("procurement: " + inv.Ref + " (" + inv.Number + ", " + inv.PoNumber + ") recorded -> "
                + inv.State + (inv.Kinds.Count > 0 ? " " + string.Join(",", inv.Kinds.ToArray()) : ""));
            // Posting happens after the lock is released, because Post takes the lock itself and
            // checks freshness against the invoice saved just before.
            if (inv.State == "matched" && CanMatch) posted = Post(inv, out postNote) == "";
            return "";
        }

        /// <summary>Recomputes an invoice against its purchase order's CURRENT state —
        /// someone may have receipted goods, or corrected a price, since.</summary>
        public static string Rematch(DeskInv inv) {
            var po = Store.LoadPurchaseOrder(inv.PoId);
            if (po == null) return "po";
            lock (_lock) {
                // Another user may have saved this invoice since it was loaded.
                if (!Fresh(inv)) return "stale";
                string why = DeskInvFlow.Rematch(inv, po, Unbilled(po, inv.Id),
                    Settings(), CostsWithoutVat, UserId, UserName, NowIso);
                if (why.Length > 0) return why;
                Save(inv);
            }
            return "";
        }

        public static string Accept(DeskInv inv, string note) {
            lock (_lock) {
                if (!Fresh(inv)) return "stale";
                string why = DeskInvFlow.Accept(inv, CanApprove, UserId, UserName, note, NowIso);
                if (why.Length > 0) return why;
                Save(inv);
            }
            return "";
        }

        public static string AskCredit(DeskInv inv, string note) {
            lock (_lock) {
                if (!Fresh(inv)) return "stale";
                string why = DeskInvFlow.AskCredit(inv, CanMatch, UserId, UserName, note, NowIso);
                if (why.Length > 0) return why;
                Save(inv);
            }
            return "";
        }

        /// <summary>Credits the supplier's ACCOUNT with the posted amount. The
        /// money and the books, never the stock.</summary>
        public static string Post(DeskInv inv, out string note) {
            note = "";
            lock (_lock) {
                if (!Fresh(inv)) return "stale";
                string why = DeskInvFlow.Post(inv, CanMatch, UserId, UserName, NowIso);
                if (why.Length > 0) return why;
                var sup = Store.FindSupplier(inv.Supplier);
                long amt = inv.PostedAmount;
                // With payables switched off, or no known supplier, the invoice is still posted
                // and saved, but no ledger line is written.
                if (Store.Feature("feat_payables") && sup != null) {
                    // A net posting of zero writes no ledger line, though the note still reports
                    // it.
                    if (amt != 0) {
                        try {
                            // A negative amount is written as a CREDIT of its absolute value, for
                            // example -500 minor units gives a CREDIT of 5.00.
                            Store.AppendPayable(amt > 0 ? "INVOICE" : "CREDIT", sup,
                                Money.FromMinor(Math.Abs(amt)),
                                inv.Number + " · " + inv.PoNumber + " · " + inv.Ref, UserName);
                        } catch (Exception e) { Store.Log(e); return "ledger"; }
                    }
                    note = L.T("pcd_posted_ledger", (amt > 0 ? "+" : amt < 0 ? "−" : "")
                        + Fmt.MoneyCur(Money.FromMinor(Math.Abs(amt))));
                }
                else note = L.T("pcd_posted_none");
                Save(inv);
            }
            Store.Log("procurement: " + inv.Ref + " posted, the supplier's account "
                + Fmt.Money(Money.FromMinor(inv.PostedAmount)));
            return "";
        }

        /// <summary>Takes goods back the money was keyed for: the return is recorded
        /// on the invoice, a CREDIT line is added to the supplier's ledger, and the
        /// stock moves as waste.</summary>
        public static string ReturnGoods(DeskInv inv, Dictionary<string, decimal> pieces, string note) {
            var po = Store.LoadPurchaseOrder(inv.PoId);
            var take = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, decimal> kv in pieces)
                if (kv.Value > 0) take[kv.Key] = Money.ToThousandths(kv.Value);
            long amount = 0;
            var unbilled = po == null ? null : Unbilled(po, inv.Id);
            foreach (KeyValuePair<string, long> kv in take) {
                long[] q;
                if (unbilled != null && unbilled.TryGetValue(kv.Key, out q) && q[0] > 0)
                    amount += (long)Math.Round((decimal)q[1] * (decimal)kv.Value / q[0],
                        0, MidpointRounding.AwayFromZero);
            }
            lock (_lock) {
                // The amount above was worked out before the lock was taken, and only the
                // invoice's version is checked here.
                if (!Fresh(inv)) return "stale";
                string why = DeskInvFlow.ReturnGoods(inv, take, amount, CanMatch,
                    UserId, UserName, note, NowIso);
                if (why.Length > 0) return why;
                var sup = Store.FindSupplier(inv.Supplier);
                // The credit is written only when there is a positive amount, a known supplier and
                // payables switched on.
                if (amount > 0 && sup != null && Store.Feature("feat_payables"))
                    try { Store.AppendPayable("CREDIT", sup, Money.FromMinor(amount), L.T("pcd_return_note", inv.Ref, inv.Number)); }
                    catch (Exception e) { Store.Log(e); return "ledger"; }
                Save(inv);
            }
            // The stock moves out of the desk's own lock, under Host.Stock.Lock.
            string supplierRef = DeskInvFlow.ReturnRef(inv.Supplier, inv.Ref);
            foreach (KeyValuePair<string, long> kv in take) {
                var p = Store.FindById(kv.Key);
                // Products that have been deleted are skipped without a stock movement, but their
                // amount is already in the credit.
                if (p == null) continue;
                Lot lot = null;
                if (Store.LotsOn)
                    foreach (var l in Store.Lots)
                        if (l.ProductId == kv.Key && l.PoId == inv.PoId && l.Open)
                            if (lot == null || l.Qty > lot.Qty) lot = l;
                lock (Host.Stock.Lock) {
                    var batch = Host.Stock.Begin();
                    // A negative quantity takes the goods out of stock; the waste movement carries
                    // the supplier reference so it can be traced back to the return.
                    batch.Move(p, -Money.FromThousandths(kv.Value), "waste", supplierRef, UserName, lot == null ? "" : lot.Id);
                    batch.Commit();
                }
            }
            try { Store.SaveProducts(); } catch (Exception e) { Store.Log(e); }
            Store.Log("procurement: " + inv.Ref + " returned to " + inv.SupplierName + ", "
                + take.Count + " product(s), " + Fmt.Money(Money.FromMinor(amount)));
            return "";
        }

        private static bool Fresh(DeskInv inv) {
            var now = Invoice(inv.Id);
            // An invoice that has since gone from the file counts as stale as well.
            return now != null && now.Version == inv.Version;
        }

        // ── the counts the menu shows ──

        public sealed class Counts {
            /// <summary>Requests still being worked: pending, returned or approved.</summary>
            public int Open;
            /// <summary>Requests waiting for this user to act on them.</summary>
            public int Waiting;
            /// <summary>Purchase orders yet to be received.</summary>
            public int NotReceived;
            /// <summary>Invoices with a decision to make: one in the exception queue,
            /// or one matched or accepted.</summary>
            public int ToCheck;
        }

        public static Counts Count(List<DeskReq> reqs, List<DeskInv> invs, List<PurchaseOrder> orders) {
            var c = new Counts();
            // Settings are read once for the whole count, not once per request.
            var p = Settings();
            foreach (var r in reqs) {
                if (r.State == "pending" || r.State == "returned" || r.State == "approved") c.Open++;
                if (DeskReqFlow.WaitingFor(r, p, UserId, IsManager, IsManager, CanApprove)) c.Waiting++;
            }
            foreach (var po in orders)
                if (po.IsOpen) c.NotReceived++;
            foreach (var i in invs)
                if (InvStates.InQueue(i.State) || i.State == "matched" || i.State == "accepted") c.ToCheck++;
            return c;
        }

        public static List<SupplierAgeing> Ageing() {
            return DeskAgeing.Of(Store.LoadPayables(), Settings(), Host.Clock.Today);
        }

        // ── display ──

        public static string StateText(string state) { return L.T("pcd_st_" + state); }
        public static string InvStateText(string state) { return L.T("pcd_is_" + state); }
        public static string EventText(string what) { return L.T("pcd_ev_" + what); }
        public static string Why(string code) { return L.T("pcd_err_" + code); }

        public static string Qty(long thousandths) { return Fmt.Qty(Money.FromThousandths(thousandths)); }
        public static string Amount(long minor) { return Fmt.Money(Money.FromMinor(minor)); }
        public static string AmountCur(long minor) { return Fmt.MoneyCur(Money.FromMinor(minor)); }

        /// <summary>yyyy-mm-dd hh:mm for a stamp shown to the manager.</summary>
        public static string When(string iso) {
            // Strings shorter than "yyyy-mm-ddThh:mm" are returned unchanged, and null becomes
            // empty.
            if (string.IsNullOrEmpty(iso) || iso.Length < 16) return iso ?? "";
            // Takes the date and the hh:mm and drops the T separator.
            return iso.Substring(0, 10) + " " + iso.Substring(11, 5);
        }
        /// <summary>
        /// "*" stands for every category, and an empty category gets its own label.
        /// </summary>
        public static string CatName(string cat) { return cat == "*" ? L.T("pcd_cat_all") : (string.IsNullOrEmpty(cat) ? L.T("pcd_cat_none") : cat); }

        /// <summary>The files this desk keeps.</summary>
        public static readonly string[] Files = new string[] { FSettings, FRequests, FInvoices };
    }

    // ── shared widgets ────────────────────────────────────────────────────────

    public static class ProcUi
    {
        /// <summary>The list every Purchases screen owns, refitted whenever it is
        /// resized or its handle is created.</summary>
        public static ListView List(float pt, int rowHeight) {
            ListView lv = Ui.BigList(pt, rowHeight);
            // Both events refit: creating the handle gives the first real width, and later fits
            // follow resizes.
            EventHandler refit = delegate(object o, EventArgs e) { FitNow(lv); };
            lv.Resize += refit;
            lv.HandleCreated += refit;
            return lv;
        }

        /// <summary>Distributes the visible width over the FITTING columns so the
        /// list fills its pane WITHOUT a horizontal scroll bar. Bails out before
        /// the list has a usable width (an un-rendered window can report a
        /// transient ClientSize of zero).</summary>
        public static void FitNow(ListView lv) {
            // Under 50 px the width is treated as a passing value, not a real layout.
            if (lv == null || lv.Columns.Count == 0 || !lv.IsHandleCreated || lv.ClientSize.Width < 50) return;
            // Room is always left for a vertical scroll bar, plus 4 px, so adding rows never
            // brings up a horizontal bar.
            int avail = lv.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
            int sum = 0, fitting = 0;
            foreach (ColumnHeader c in lv.Columns) {
                // The designed width is stored in Tag the first time, so every later fit starts
                // again from it and does not shrink step by step.
                if (!(c.Tag is int)) c.Tag = c.Width;
                sum += (int)c.Tag;
                if (c.TextAlign != HorizontalAlignment.Center) fitting += (int)c.Tag;
            }
            int excess = sum - avail;
            // Proportional shrinking only happens while each text column can still keep about 60
            // px on average; otherwise every column is scaled.
            bool shrink = excess > 0 && fitting - excess >= 60 * System.Math.Max(1, CountText(lv));
            lv.BeginUpdate();
            try {
                foreach (ColumnHeader c in lv.Columns) {
                    int def = (int)c.Tag;
                    int fit = def;
                    if (excess > 0 && shrink)
                        fit = c.TextAlign == HorizontalAlignment.Center ? def : def - (int)System.Math.Ceiling((double)excess * def / fitting);
                    else if (excess > 0)
                        fit = System.Math.Max(36, def * avail / sum);
                    // Width is only set when it changes, so unchanged columns are not redrawn.
                    if (c.Width != fit) c.Width = fit;
                }
            } finally { lv.EndUpdate(); }
        }

        private static int CountText(ListView lv) {
            int n = 0;
            foreach (object h in lv.Columns)
                if (((ColumnHeader)h).TextAlign != HorizontalAlignment.Center) n++;
            return n;
        }
    }
}
