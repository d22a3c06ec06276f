using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace ZalteRio
{
    // The gate of the instalments and deposits feature. Plans, deposits, their VAT documents, the
    // receipt notes and the shift totals all go through here. It reads and writes the shop's own
    // files and works in minor units.
    public static class InsDesk
    {
        // The files of the feature.
        public static readonly string[] Files = { "instalments.tsv", "deposits.tsv" };

        // Off in cloud mode and on a secondary till.
        public static bool On
        {
            get { return !Store.CloudMode && !TillLink.IsSecondary && Store.Feature("feat_instal"); }
        }

        // Whether the shop marks its plans up.
        public static bool Markup
        {
            get { return Store.Settings.GetBool("ins_markup", false); }
        }

        // The most instalments one plan may have.
        public static int Max
        {
            get { return InsKeys.Max(Store.Settings.Get("ins_max", "")); }
        }

        // --- the files ---

        // A sale's token: "#" and its receipt number.
        public static string TokenOf(int receiptNo)
        {
            // Receipt 1042 gives "#1042", always in invariant digits.
            return "#" + receiptNo.ToString(CultureInfo.InvariantCulture);
        }

        public static string PlansPath(string dir) { return Path.Combine(dir, "instalments.tsv"); }
        public static string DepositsPath(string dir) { return Path.Combine(dir, "deposits.tsv"); }

        public static List<InsPlan> Plans() { return Plans(Store.DataDir); }
        public static List<InsPlan> Plans(string dir)
        {
            var path = PlansPath(dir);
            // A missing file reads as no plans.
            return File.Exists(path) ? InsPlan.ParseLines(DurableFiles.ReadAllLinesShared(path)) : new List<InsPlan>();
        }
        public static void AppendPlan(InsPlan p) { AppendPlan(Store.DataDir, p); }
        public static void AppendPlan(string dir, InsPlan p)
        {
            Directory.CreateDirectory(dir);
            DurableFiles.Append(PlansPath(dir), p.Line());
        }

        public static List<InsDeposit> DepositEvents() { return DepositEvents(Store.DataDir, Store.LoadCredit()); }
        // The deposits of the shop's own events file, plus those the credit ledger holds.
        public static List<InsDeposit> DepositEvents(string dir, List<CreditEntry> ledger)
        {
            var path = DepositsPath(dir);
            // A missing file gives only the deposits held in the ledger.
            var events = File.Exists(path) ? InsDeposit.ParseLines(DurableFiles.ReadAllLinesShared(path)) : new List<InsDeposit>();
            events.AddRange(Deposits.FromLedger(ledger));
            return events;
        }
        public static void AppendDeposit(InsDeposit d) { AppendDeposit(Store.DataDir, d); }
        public static void AppendDeposit(string dir, InsDeposit d)
        {
            Directory.CreateDirectory(dir);
            DurableFiles.Append(DepositsPath(dir), d.Line());
        }

        public static InsCustomerState StateOf(string cid)
        {
            return InsBook.Of(cid, Store.CreditFor(cid), Plans(), Host.Clock.Today);
        }

        public static List<InsCustomerState> All()
        {
            return InsBook.All(Store.LoadCredit(), Plans(), Host.Clock.Today);
        }

        // --- strings and files ---

        // The receipt and the VAT documents speak the shop's own language.
        public static Func<string, string> Words { get { return k => L.T(k); } }
        public static string D(DateTime d) { return Fmt.Date(d); }

        public static DvtPolicy Dvt
        {
            get
            {
                return DvtPolicy.Read(
                    k => Store.Settings.Get(k, ""),
                    Host.Country,
                    On,
                    File.Exists(DepositsPath(Store.DataDir)));
            }
        }

        // The series' next number, above any the deposits file already holds; six digits and a
        // folder of its own.
        public static string NextDoc(string letters)
        {
            long top = 0;
            var path = DepositsPath(Store.DataDir);
            if (File.Exists(path))
                foreach (var e in InsDeposit.ParseLines(DurableFiles.ReadAllLinesShared(path)))
                {
                    string l; long n;
                    // Numbers of other series are ignored, so each series counts on its own.
                    if (DvtNumbers.TryParse(e.Doc, out l, out n) && l == letters && n > top) top = n;
                }
            var dir = Path.Combine(Store.DataDir, "dvt", letters.ToLowerInvariant());
            Directory.CreateDirectory(dir);
            long number;
            // The series starts above the highest number already in the deposits file, so a number
            // found there is not issued again.
            return TillSeries.Load(dir, letters, 6, top, msg => { Store.Log(msg); }).Next(out number);
        }

        // The shop block of every VAT document.
        public static DvtShop DvtShopNow
        {
            get
            {
                var s = Store.Settings;
                return new DvtShop
                {
                    Name = s.Get("shop_name", ""),
                    Address = s.Get("shop_address", ""),
                    TaxNo = s.Get("vat_number", "").Trim(),
                    TaxLabel = Host.Country.TaxIdLabel(L.IsArabic)
                };
            }
        }

        // The document of a deposit event: a VAT document where VAT applies, the plain deposit
        // slip otherwise or when there is none.
        public static InsSlip Document(InsDeposit d)
        {
            // A take event has no Dep, and its own id is the deposit's id.
            var whole = Deposits.Find(Deposits.States(DepositEvents()), d.Dep.Length > 0 ? d.Dep : d.Id);
            // A VAT document is built only for an event with VAT data or for a forfeit. A null
            // result falls back to the plain slip.
            var slip = (d.VatMode.Length > 0 || d.VatSet || d.Kind == "forfeit")
                ? DvtText.Document(d, whole, DvtShopNow, Words, D, false)
                : null;
            return slip ?? InsText.DepositSlip(d, whole, Words, D);
        }

        // --- the sale ---

        // What the sale screen asks of the engine: the plan and the deposits, and the sale's total.
        public sealed class SaleAsk
        {
            public InsAsk Ask;
            public long Total;
        }

        // The notes of receipts printed in this session, so that printing the same sale again
        // shows them again.
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Sale, List<string[]>> _notes
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Sale, List<string[]>>();

        public static void NoteReceipt(Sale s, SaleAsk a)
        {
            if (s == null || a == null || a.Ask == null) return;
            var uses = a.Ask.Deposits.Count > 0
                ? DvtUse.Of(a.Ask.Deposits, Deposits.States(DepositEvents()))
                : new List<DvtUse>();
            var plan = a.Ask.Count > 0
                ? InsMath.Make(a.Ask, a.Total, s.CustomerId, s.CustomerName, "", "",
                               0, Host.Clock.NowOffset, "", "", Host.Country.MinorDigits)
                : null;
            // The same markup step as in AfterSale, so the printed notes show the same figures the
            // recorded plan will have.
            DvtMarkup.Apply(plan, Dvt);
            var rows = DvtText.ReceiptRows(uses, plan, Money.ToMinor(s.Vat), Words);
            // A sale with no rows keeps whatever was noted for it before.
            if (rows.Count > 0)
            {
                // ConditionalWeakTable.Add throws on a key already present, so a sale noted twice
                // first loses its old rows. The table does not keep the sale alive.
                _notes.Remove(s);
                _notes.Add(s, rows);
            }
        }

        // The notes a sale's receipt carries, from memory or else from the shop's files.
        // Null when there are none.
        public static List<string[]> TaxNotesOf(Sale s)
        {
            if (s == null) return null;
            List<string[]> rows;
            // Notes made in this session come first; the files are read only for a sale printed
            // before.
            if (_notes.TryGetValue(s, out rows)) return rows;
            // Only a credit sale with a real receipt number can carry notes on file.
            if (s.Kind != "SALE" || s.Tender != "CREDIT" || s.ReceiptNo <= 0 || Store.CloudMode)
                return null;
            try
            {
                // With neither file present the shop never used the feature, and nothing is read.
                if (!File.Exists(DepositsPath(Store.DataDir)) && !File.Exists(PlansPath(Store.DataDir)))
                    return null;
                var r = ReprintNotes(s, DepositEvents(), Plans());
                if (r == null) return null;
                rows = r.Rows(Money.ToMinor(s.Vat), Words);
                return rows.Count == 0 ? null : rows;
            }
            catch (Exception ex) { Store.Log(ex); return null; }
        }

        // The notes a sale carries, over files the caller already read: its own plan and the
        // deposit events of its receipt.
        public static DvtReceipt ReprintNotes(Sale s, List<InsDeposit> events, List<InsPlan> plans)
        {
            var receipt = s.ReceiptNo.ToString(Fmt.Inv);
            InsPlan plan = null;
            if (plans != null)
                foreach (var p in plans)
                    if (p.ReceiptNo == s.ReceiptNo && p.Customer == s.CustomerId) { plan = p; break; }
            return DvtReceipt.FromEvents(Deposits.States(events),
                e => e.Receipt == receipt
                     && (string.IsNullOrEmpty(s.CustomerId) || string.IsNullOrEmpty(e.Customer) || e.Customer == s.CustomerId),
                plan);
        }

        // The tax declaration's entries from the deposit and instalment files; none in cloud mode,
        // when neither file exists or when they cannot be read.
        public static List<TaxAdvance> TaxAdvances()
        {
            if (Store.CloudMode) return new List<TaxAdvance>();
            try
            {
                if (!File.Exists(DepositsPath(Store.DataDir)) && !File.Exists(PlansPath(Store.DataDir)))
                    return new List<TaxAdvance>();
                return DvtReport.Entries(Deposits.States(DepositEvents()), Plans(), null);
            }
            catch (Exception ex) { Store.Log(ex); return new List<TaxAdvance>(); }
        }

        // After the sale went through: post the down payment and each deposit's use to the
        // customer's account, report the uses, then record the plan with its markup.
        public static InsPlan AfterSale(Sale s, SaleAsk a)
        {
            if (a == null || a.Ask == null || s == null || s.ReceiptNo <= 0) return null;
            var c = Store.FindCustomer(s.CustomerId);
            if (c == null) { c = new Customer { Id = s.CustomerId, Name = s.CustomerName }; }
            var tok = TokenOf(s.ReceiptNo);
            // Every ledger entry of this sale carries this link, including each deposit use (its
            // own "d" part added). GiveBackUses later finds the uses by the sale's token.
            var corr = InsLink.Part("s", tok); // the whole act: every entry of this sale
            var ask = a.Ask;
            ask.Token = tok;

            // The deposit states are read before any entry of this sale is appended. That way the
            // uses below are measured against the deposits as they stood before the sale. Null
            // when no deposit is used or the advance reporting is off, which skips the loop below.
            var states = ask.Deposits.Count > 0 && Eta.Enabled ? Deposits.States(DepositEvents()) : null;

            // A zero or negative down payment posts nothing.
            if (ask.Down > 0)
            {
                Store.AppendCredit("PAYMENT", c, Money.FromMinor(ask.Down), 0, "", null,
                                   ask.DownTender, corr);
            }
            foreach (var d in ask.Deposits)
            {
                Store.AppendCredit("PAYMENT", c, Money.FromMinor(d.Value), 0, "", null,
                                   "DEP", InsLink.Make(corr, InsLink.Part("d", d.Key)));
            }
            if (states != null)
            {
                var n = 0;
                foreach (var u in DvtUse.Of(ask.Deposits, states))
                {
                    var adv = Deposits.Find(states, u.Deposit);
                    // Each use gets its own reference from the receipt number and a running index,
                    // e.g. receipt 1042 with two uses gives "D1042-0" and "D1042-1".
                    Eta.EnqueueAdvance(EtaAdvance.ForUse(adv, "D" + s.ReceiptNo.ToString(Fmt.Inv) + "-" + (n++).ToString(Fmt.Inv), u.Amount, u.Vat,
                                                         Stamps.Iso(Host.Clock.NowOffset)));
                }
            }
            // The down payment and the deposit uses are already posted when there is no plan; only
            // the plan record and its markup depend on a count above zero.
            if (ask.Count <= 0) return null;
            var plan = InsMath.Make(ask, a.Total, c.Id, c.Name, c.Phone, s.DisplayNo,
                                    s.ReceiptNo, Host.Clock.NowOffset,
                                    Session.Name, "", Host.Country.MinorDigits);
            // The markup is applied before the fee is read, so Fee and FeeVat below are the
            // marked-up figures.
            DvtMarkup.Apply(plan, Dvt);
            if (plan.Fee > 0) // the plan's markup is charged to the customer
                Store.AppendCredit("CHARGE", c, Money.FromMinor(plan.Fee), 0, "", null,
                                   "", InsLink.Part("f", plan.Id));
            // The plan line is written after its fee charge and before the markup's advance is
            // queued.
            AppendPlan(plan);
            if (plan.FeeVat > 0)
                Eta.EnqueueAdvance(EtaAdvance.ForMarkup(plan));
            Store.Log("instalments: plan " + plan.Id + " for receipt " + s.ReceiptNo.ToString(Fmt.Inv) + " (" + plan.Count.ToString(Fmt.Inv) + " × " + plan.Every + ") by " + Session.Name);
            return plan;
        }

        // A void of a credit sale that opened a plan cancels the plan and its markup. Returns what
        // the customer had given towards the plan. Nothing in cloud mode.
        public static long OnVoid(Sale original)
        {
            // Only a credit sale can have opened a plan.
            if (original == null || original.Tender != "CREDIT" || Store.CloudMode) return 0;
            InsPlan plan = null;
            foreach (var p in Plans())
                if (p.ReceiptNo == original.ReceiptNo && p.Customer == original.CustomerId && !p.IsVoid) plan = p;
            if (plan == null) return 0;
            var state = StateOf(plan.Customer);
            var given = 0L;
            // The customer's plan payments so far; if the customer state holds no plan with this
            // id, this stays zero and only the advances below count.
            foreach (var ps in state.Plans) if (ps.Plan.Id == plan.Id) given = ps.Paid;
            // The down payment and the deposits used at the sale count as given too, so the caller
            // gets back the whole amount the customer put towards this plan.
            given += plan.Down + plan.Deposits; // the advances go back with the plan
            var cancelled = InsMath.Cancel(plan, Host.Clock.NowOffset, Session.Name, "void");
            // The cancellation is appended as a new line; the plan's earlier lines stay as they
            // were.
            AppendPlan(cancelled);
            if (cancelled.FeeVat > 0)
                Eta.EnqueueAdvance(EtaAdvance.ForMarkupVoid(cancelled)); // the plan-fee invoice is undone too
            if (plan.Fee > 0) // the markup leaves the customer's account
            {
                var c = Store.FindCustomer(plan.Customer);
                if (c == null) { c = new Customer { Id = plan.Customer, Name = plan.Name }; }
                Store.AppendCredit("VOID", c, Money.FromMinor(plan.Fee), 0, "", null, "",
                                   InsLink.Part("f", plan.Id));
            }
            Store.Log("instalments: plan " + plan.Id + " of receipt " + original.ReceiptNo.ToString(Fmt.Inv) + " cancelled by the void (" + Session.Name + ")");
            return given;
        }

        // A void of a credit sale gives back every deposit use the sale made, as new ledger
        // entries; no original entry is edited.
        public static long GiveBackUses(Sale original)
        {
            // A sale needs a receipt number and a customer, since the uses are found by the
            // receipt's token in that customer's ledger.
            if (original == null || original.ReceiptNo <= 0 || original.Tender != "CREDIT" ||
                Fmt.IsBlank(original.CustomerId) || Store.CloudMode) return 0;
            var ledger = Store.CreditFor(original.CustomerId);
            long back = 0;
            var uses = Deposits.UsesOf(ledger, TokenOf(original.ReceiptNo));
            foreach (var u in uses)
            {
                var rev = Deposits.UseReversal(ledger, u, Host.Clock.Now);
                // A use that yields no reversal is skipped and adds nothing to the sum.
                if (rev == null) continue;
                var who = Store.FindCustomer(rev.CustomerId);
                if (who == null) { who = new Customer { Id = rev.CustomerId, Name = rev.CustomerName }; }
                Store.AppendCredit(rev.Type, who, rev.Amount, rev.ReceiptNo, rev.Note, null, rev.Tender, rev.Link);
                // The reversal is added to the ledger in memory too, so a later use in this loop
                // sees it.
                ledger.Add(rev);
                // The sum is in minor units, while the ledger amounts are money values.
                back += Money.ToMinor(rev.Amount);
                Store.Log("instalments: deposit " + InsLink.Get(u.Link, "d") + " use of receipt " + original.ReceiptNo.ToString(Fmt.Inv) + " given back " + rev.Amount.ToString("0.00", Fmt.Inv) + " (the receipt was voided) by " + Session.Name);
            }
            return back;
        }

        // --- the customer screen, by the shop's hands ---

        public static InsCustomerState Pay(Customer c, long amount, string tender, string note)
        {
            Store.AppendCredit("PAYMENT", c, Money.FromMinor(amount), 0,
                               note ?? "", null, tender == "CARD" ? "CARD" : "CASH", "i");
            var st = StateOf(c.Id);
            Store.Log("instalments: payment " + Money.FromMinor(amount).ToString("0.00", Fmt.Inv) + " (" + tender + ") from " + c.Name + " by " + Session.Name);
            return st;
        }

        // A deposit the shop takes from a customer.
        public static InsDeposit TakeDeposit(Customer c, long amount, string tender, string held, string note)
        {
            return TakeDeposit(c, amount, tender, held, note, false);
        }

        // A security deposit carries no VAT and needs the right to edit instalments; any other
        // deposit is an advance with VAT where the shop charges it.
        public static InsDeposit TakeDeposit(Customer c, long amount, string tender, string held, string note, bool security)
        {
            var d = new InsDeposit
            {
                Id = Ids.New(),
                Kind = "take",
                Customer = c.Id,
                Name = c.Name,
                Phone = c.Phone ?? "",
                Held = InsPlan.Cut(held, 30),
                Amount = amount,
                Tender = tender == "CARD" ? "CARD" : "CASH",
                At = Stamps.Iso(Host.Clock.NowOffset),
                By = Session.Name,
                Note = InsPlan.Cut(note, 200)
            };
            // The deposit's own id links every later event of it.
            d.Dep = d.Id;
            // A take is checked on its own, with no events, since there is no earlier state to
            // check against.
            var why = Deposits.Check(d, null);
            // The check runs before a document number is drawn, so a rejected deposit uses up no
            // number.
            if (why.Length > 0) throw new InvalidOperationException(L.T(why));
            var pol = Dvt;
            if (pol.Charges)
            {
                if (security)
                {
                    if (!Perms.Can("ins_edit")) throw new InvalidOperationException(L.T("dvt_err_sec_right"));
                    d.VatMode = "sec";
                    Store.Log("deposits and VAT: deposit " + d.Id + " taken as a refundable security deposit (no VAT) by " + Session.Name);
                }
                else
                {
                    var v = DvtMath.TakeVat(amount, pol.VatPctH, 0, 0);
                    // When the VAT rounds to zero the deposit stays a plain one, with no VAT mode
                    // and no document number.
                    if (v > 0)
                    {
                        d.VatMode = "adv";
                        d.VatPctH = pol.VatPctH;
                        d.Vat = v;
                        d.VatSet = true;
                        d.Doc = NextDoc("AV");
                    }
                }
            }
            AppendDeposit(d);
            // Only an advance is reported; a security deposit or a plain one is not.
            if (d.VatMode == "adv")
                Eta.EnqueueAdvance(EtaAdvance.ForTake(Deposits.States(new[] { d })[0]));
            // A cash deposit goes into the drawer; a card deposit does not.
            if (d.Tender == "CASH")
                Shifts.CashMoveIns(true, Money.FromMinor(amount), L.T("ins_z_dep_in_cash") + ": " + c.Name, "d" + d.Id);
            Store.Log("instalments: deposit " + d.Id + " " + Money.FromMinor(amount).ToString("0.00", Fmt.Inv) + " (" + d.Tender + ") from " + c.Name + " by " + Session.Name);
            return d;
        }

        // A deposit paid back to the customer.
        public static InsDeposit RefundDeposit(string depId, long amount, string tender, string note)
        {
            var all = Deposits.States(DepositEvents());
            var st = Deposits.Find(all, depId);
            if (st == null) throw new InvalidOperationException(L.T("ins_err_dep"));
            var d = new InsDeposit
            {
                Id = Ids.New(),
                Kind = "refund",
                Dep = depId,
                Customer = st.Customer,
                Name = st.Name,
                Phone = st.Phone,
                Amount = amount,
                Tender = tender == "CARD" ? "CARD" : "CASH",
                At = Stamps.Iso(Host.Clock.NowOffset),
                By = Session.Name,
                Note = InsPlan.Cut(note, 200)
            };
            var why = Deposits.Check(d, all);
            if (why.Length > 0) throw new InvalidOperationException(L.T(why));
            // An advance gets a credit note, its VAT in proportion to what is left of the advance.
            if (st.Advance)
            {
                // Example: an advance with 1000 left, 140 of it VAT, refunded by 500, gives VAT of
                // about 70.
                d.Vat = DvtMath.Part(st.Left, st.VatLeft, amount);
                d.VatSet = true;
                d.Doc = NextDoc("CN");
            }
            AppendDeposit(d);
            // The states are read again after the append, so the report sees the deposit with this
            // refund in it.
            if (d.VatSet && Eta.Enabled)
                Eta.EnqueueAdvance(EtaAdvance.ForEvent(Deposits.Find(Deposits.States(DepositEvents()), depId), d, 0));
            // Only a cash refund takes money out of the drawer.
            if (d.Tender == "CASH")
                Shifts.CashMoveIns(false, Money.FromMinor(amount), L.T("ins_z_dep_out_cash") + ": " + st.Name, "r" + d.Id);
            Store.Log("instalments: deposit " + depId + " paid back " + Money.FromMinor(amount).ToString("0.00", Fmt.Inv) + " (" + d.Tender + ") by " + Session.Name);
            return d;
        }

        // The shop keeps a deposit; all that is left of it when no amount is given.
        public static InsDeposit ForfeitDeposit(string depId, long amount, string note)
        {
            if (!Perms.Can("ins_refund")) throw new InvalidOperationException(L.T("fx2_forfeit_right"));
            var all = Deposits.States(DepositEvents());
            var st = Deposits.Find(all, depId);
            if (st == null) throw new InvalidOperationException(L.T("ins_err_dep"));
            var d = new InsDeposit
            {
                Id = Ids.New(),
                Kind = "forfeit",
                Dep = depId,
                Customer = st.Customer,
                Name = st.Name,
                Phone = st.Phone,
                Amount = amount <= 0 ? st.Left : amount,
                At = Stamps.Iso(Host.Clock.NowOffset),
                By = Session.Name,
                Note = InsPlan.Cut(note, 200)
            };
            var why = Deposits.Check(d, all);
            if (why.Length > 0) throw new InvalidOperationException(L.T(why));
            // A kept advance keeps its share of the VAT; no credit note follows.
            if (st.Advance)
            {
                d.Vat = DvtMath.Part(st.Left, st.VatLeft, d.Amount);
                d.VatSet = true;
            }
            AppendDeposit(d);
            Store.Log("instalments: deposit " + depId + " kept by the shop (forfeit) " + Money.FromMinor(d.Amount).ToString("0.00", Fmt.Inv) + (d.VatSet ? ", VAT kept " + Money.FromMinor(d.Vat).ToString("0.00", Fmt.Inv) : "") + " by " + Session.Name);
            return d;
        }

        // Pay back credit the customer has on account, never more than that.
        public static void PayBack(Customer c, long amount, string tender)
        {
            var st = StateOf(c.Id);
            // Checked after the state is read; the amount must be above zero.
            if (amount <= 0) throw new InvalidOperationException(L.T("ins_err_amount"));
            // A negative balance is credit the customer holds. Example: a balance of -5000 allows
            // up to 5000, so 6000 is refused.
            if (-st.Balance < amount) throw new InvalidOperationException(L.T("ins_err_too_much"));
            var t = tender == "CARD" ? "CARD" : "CASH";
            // The payback is booked as a charge, which uses up the customer's credit.
            Store.AppendCredit("CHARGE", c, Money.FromMinor(amount), 0,
                               "", null, t, "r");
            // Cash leaves the drawer.
            if (t == "CASH")
                Shifts.CashMoveIns(false, Money.FromMinor(amount), L.T("ins_z_back_cash") + ": " + c.Name, "b" + Ids.New());
            Store.Log("instalments: credit " + Money.FromMinor(amount).ToString("0.00", Fmt.Inv) + " (" + t + ") paid back to " + c.Name + " by " + Session.Name);
        }

        // The same plan with a new schedule; null, with the reason, when it cannot be done.
        public static InsPlan Reschedule(InsPlan p, int n, string every, string first, out string why)
        {
            var state = StateOf(p.Customer);
            InsPlanState st = null;
            foreach (var s in state.Plans) if (s.Plan.Id == p.Id) st = s;
            var np = InsMath.Reschedule(p, st, n, every, first, Host.Clock.Today, Max,
                                        Host.Country.MinorDigits, out why);
            // On failure nothing is written, and why holds the reason.
            if (np == null) return null;
            AppendPlan(np);
            Store.Log("instalments: plan " + p.Id + " rescheduled (" + n.ToString(Fmt.Inv) + " × " + every + " from " + first + ") by " + Session.Name);
            return np;
        }

        // --- the shift close ---

        // The feature's totals between two times. Empty in cloud mode, when the shop never used
        // the feature and on any read failure.
        public static InsShiftTotals ShiftTotals(DateTime from, DateTime to)
        {
            if (Store.CloudMode) return new InsShiftTotals();
            try
            {
                var ledger = Store.LoadCredit();
                var dep = DepositsPath(Store.DataDir);
                // Entries with a tender or a link are the ones this feature writes. With none of
                // them and no deposits file, nothing is summed.
                if (!File.Exists(dep) && !ledger.Exists(e => !string.IsNullOrEmpty(e.Tender) || !string.IsNullOrEmpty(e.Link)))
                    return new InsShiftTotals();
                var events = File.Exists(dep) ? InsDeposit.ParseLines(DurableFiles.ReadAllLinesShared(dep))
                                              : new List<InsDeposit>();
                return InsShiftTotals.Of(ledger, events, from, to, null);
            }
            catch (Exception ex) { Store.Log(ex); return new InsShiftTotals(); }
        }

        // --- the on-screen slip ---

        public static Receipt.DocModel Doc(InsSlip s)
        {
            var d = new Receipt.DocModel();
            d.Title = s.Title;
            d.Subtitle = s.Subtitle;
            foreach (var r in s.Rows)
                d.Rows.Add(new Receipt.DocRow { Left = r[0], Right = r[1], Bold = r[2] == "b" });
            if (s.Notes.Count > 0)
                d.Rows.Add(new Receipt.DocRow { Left = string.Join(" ", s.Notes.ToArray()), Right = "" });
            d.TotalLabel = s.TotalLabel;
            d.TotalValue = s.TotalValue;
            return d;
        }

        public static void Print(IWin32Window owner, InsSlip s)
        {
            try { Receipt.PrintDoc(s.Title, Doc(s)); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(owner, L.T("print_error", ex.Message), ex); }
        }

        // Tax sections as a document: a bold title per section, the last cell of a row on the
        // right and the others on the left, and a bold total row.
        public static Receipt.DocModel Doc(string title, List<TaxSection> sections)
        {
            var d = new Receipt.DocModel();
            d.Title = title;
            foreach (var s in sections)
            {
                d.Rows.Add(new Receipt.DocRow { Left = s.Title, Right = "", Bold = true });
                foreach (var row in s.Rows)
                {
                    if (s.Pairs)
                    {
                        // A pair row has a label and a value; a one-cell row shows an empty right
                        // side.
                        d.Rows.Add(new Receipt.DocRow { Left = Cell(row[0]), Right = row.Length > 1 ? Cell(row[1]) : "" });
                        continue;
                    }
                    var left = new System.Collections.Generic.List<string>();
                    // All cells but the last go on the left; empty cells are dropped so that no
                    // double gaps appear.
                    for (var i = 0; i < row.Length - 1; i++)
                    {
                        var part = Cell(row[i]);
                        if (part.Length > 0) left.Add(part);
                    }
                    // An empty row gives an empty line.
                    d.Rows.Add(new Receipt.DocRow { Left = string.Join("  ", left.ToArray()), Right = row.Length == 0 ? "" : Cell(row[row.Length - 1]) });
                }
                if (s.TotalRow != null)
                    d.Rows.Add(new Receipt.DocRow { Left = Cell(s.TotalRow[0]), Right = Cell(s.TotalRow[s.TotalRow.Length - 1]), Bold = true });
            }
            return d;
        }

        public static string Cell(object o)
        {
            if (o == null) return "";
            // Decimals print as money. Anything else prints with invariant culture, so the output
            // does not depend on the till's locale.
            if (o is decimal) return Fmt.Money((decimal)o);
            return Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        // Saves tax sections as Excel, or as CSV or JSON as the chosen filter says.
        public static void Save(IWin32Window owner, string title, string name, List<TaxSection> sections, bool excel)
        {
            using (var sfd = new SaveFileDialog())
            {
                sfd.FileName = name + (excel ? ".xlsx" : ".csv");
                sfd.Filter = excel ? "Excel|*.xlsx" : "CSV|*.csv|JSON|*.json";
                if (sfd.ShowDialog(owner) != DialogResult.OK) return;
                try
                {
                    // FilterIndex is 1-based, so 2 is the JSON entry of the CSV/JSON filter.
                    if (!excel && sfd.FilterIndex == 2)
                    {
                        // The extension is set to .json because the default file name ends in
                        // .csv.
                        sfd.FileName = Path.ChangeExtension(sfd.FileName, ".json");
                        File.WriteAllBytes(sfd.FileName, CsvFormatExport.Convert(TaxExport.Csv(sections, title), sfd.FileName, "json", L.IsRtl));
                    }
                    else
                        File.WriteAllBytes(sfd.FileName, excel ? TaxExport.Excel(sections, title, L.IsRtl) : TaxExport.Csv(sections, title));
                }
                catch (Exception ex) { Store.Log(ex); BigMsg.Error(owner, ex.Message, ex); }
            }
        }
    }
}
