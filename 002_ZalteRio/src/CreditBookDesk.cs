using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>The desk's wiring for the credit book and for reminders. The pure rules the users see — which account stands where, the reminder states, building Today's list, what a
    /// message says, the report — live in SolsaTec.Rules (RemBook / RemText / RemFile / RemRules / RemReport). This is the small part that must touch Store, the clock,
    /// the receipt printer and the screen.
    ///
    /// The credit book and its reminders sit behind a plan feature, and they are DESK work: they
    /// are off in cloud mode and on a secondary till.</summary>
    public static class CreditBookDesk
    {
        /// <summary>Is the book ON here, and is this till the desk that may use it? A plan-level
        /// feature (`Store.Feature("feat_remind")`). Cloud mode never has it. A secondary till does not
        /// have it either: the book is the DESK's, and it is shared.</summary>
        public static bool On
        {
            get { return !Store.CloudMode && !TillLink.IsSecondary && Store.Feature("feat_remind"); }
        }

        /// <summary>credit-book.tsv wherever the book lives. The ledger (credit.tsv) is NOT here —
        /// Store owns that.</summary>
        public static string FilePath(string dir) { return System.IO.Path.Combine(dir, "credit-book.tsv"); }

        /// <summary>The rules' inputs and outputs in this build. The words are read live (the catalogue reloads): the wrappers are built
        /// once and must not capture the words they say.</summary>
        public static RemSettings Setup { get { return RemSettings.Read(k => Store.Settings.Get(k, "")); } }
        /// <summary>
        /// Each call goes through L.T, so reloaded words show up without rebuilding the wrapper.
        /// </summary>
        public static Func<string, string> Words { get { return k => L.T(k); } }
        public static Func<DateTime, string> DateText { get { return d => Fmt.Date(d); } }

        public static string M(long minor) { return Fmt.Money(Money.FromMinor(minor)); }
        public static string MC(long minor) { return Fmt.MoneyCur(Money.FromMinor(minor)); }
        /// <summary>
        /// DateTime.MinValue stands for no date and shows as an empty string.
        /// </summary>
        public static string D(DateTime d) { return d == DateTime.MinValue ? "" : Fmt.Date(d); }

        /// <summary>The book on disk (an empty book when there is no file).</summary>
        public static RemDeskBook Load() { return Load(Store.DataDir); }
        public static RemDeskBook Load(string dir)
        {
            var path = FilePath(dir);
            // A missing file reads as an empty book, so a new shop needs no setup before the first
            // load.
            return System.IO.File.Exists(path) ? RemFile.Parse(DurableFiles.ReadAllLinesShared(path)) : new RemDeskBook();
        }

        /// <summary>Append, creating the folder. Never the whole file.</summary>
        static void Append(string text)
        {
            // The data folder may not exist on a new install; creating it first keeps the append
            // from failing.
            System.IO.Directory.CreateDirectory(Store.DataDir);
            DurableFiles.Append(FilePath(Store.DataDir), text);
        }

        public static void Save(RemProfile p) { Append(RemFile.ProfileLine(p)); }
        public static void Save(RemQueueEntry e) { Append(RemFile.QueueLine(e)); }
        public static void Note(string cid, string kind, string text, string day, long amount)
        {
            Append(RemFile.NoteLine(new RemNote { Customer = cid ?? "", At = Stamps.Iso(Host.Clock.NowOffset), Kind = kind,
                                                  Text = Job.Cut(text, 300), By = Session.Name, Day = day ?? "", Amount = amount }));
        }
        static void Notes(IEnumerable<RemNote> notes)
        {
            var b = new StringBuilder();
            foreach (var n in notes) b.Append(RemFile.NoteLine(n));
            // Nothing is written when there are no notes, so an empty pass leaves the file
            // untouched.
            if (b.Length > 0) Append(b.ToString());
        }

        /// <summary>The book as customers: what each account stands at and when it is due, most
        /// overdue first, then most owed.</summary>
        public static List<RemText.Row> Rows(RemDeskBook book, RemSettings s)
        {
            var rows = new List<RemText.Row>();
            var today = Host.Clock.Today;
            // One pass over the ledger, grouped per account in first-seen order; inside an account
            // the entries keep the ledger's order.
            var byAcc = new Dictionary<string, List<CreditEntry>>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var e in Store.LoadCredit())
            {
                var id = e.CustomerId ?? "";
                // Entries with no customer id belong to no account and are left out of the book.
                if (id.Length == 0) continue;
                List<CreditEntry> mine;
                // First time an account is seen it gets its list and its place in the order, so
                // the rows come out in ledger order before the sort.
                if (!byAcc.TryGetValue(id, out mine)) { byAcc[id] = mine = new List<CreditEntry>(); order.Add(id); }
                mine.Add(e);
            }
            var plans = InsDesk.Plans();
            foreach (var id in order)
            {
                var p = book.Profile(id);
                var acc = RemBook.Of(id, byAcc[id], plans, today, p.DaysOf(s));
                var c = Store.FindCustomer(id);
                if (c != null) { acc.Name = c.Name; acc.Phone = c.Phone ?? ""; }
                rows.Add(new RemText.Row { A = acc, P = p, Limit = p.LimitOf(s) });
            }
            // Ties on overdue fall back to owed, both descending; the comparison swaps x and y so
            // the larger amount sorts first.
            rows.Sort((x, y) => y.A.Overdue != x.A.Overdue ? y.A.Overdue.CompareTo(x.A.Overdue) : y.A.Owed.CompareTo(x.A.Owed));
            return rows;
        }

        /// <summary>One customer's account as the reminders see it (what the credit-book page shows
        /// it), with the customer's name and phone when the customer is known.</summary>
        public static RemAccount AccountOf(string cid, RemProfile p, RemSettings s)
        {
            var a = RemBook.Of(cid, Store.CreditFor(cid), InsDesk.Plans(), Host.Clock.Today, p.DaysOf(s));
            var c = Store.FindCustomer(cid);
            if (c != null) { a.Name = c.Name; a.Phone = c.Phone ?? ""; }
            return a;
        }

        /// <summary>The credit limit gate at the till. If a credit sale would take the
        /// account past the limit, either refuse it or ask the cashier, as the check says, and log it.
        /// No check (the book is off, no customer) means go on.</summary>
        public static bool LimitOk(IWin32Window owner, Customer c, decimal adds)
        {
            var check = LimitCheck(c, adds);
            // No check (book off, no customer, blank id) and an "ok" verdict both let the sale go
            // on without a log line.
            if (check == null || check.Verdict == "ok") return true;
            var msg = RemText.F(Words, check.Refused ? "rem_limit_block" : "rem_limit_warn", c.Name ?? "", Fmt.Money(Money.FromMinor(check.After)), Fmt.Money(Money.FromMinor(check.Limit)));
            Store.Log("credit book: " + (check.Refused ? "credit sale refused" : "credit limit warning") + " for " + c.Name + " (after " + Money.FromMinor(check.After).ToString("0.00", Fmt.Inv) + ", limit " + Money.FromMinor(check.Limit).ToString("0.00", Fmt.Inv) + ") by " + Session.Name);
            // A refusal only tells the cashier; a warning lets the cashier choose, and the choice
            // is the return value.
            if (check.Refused)
            {
                BigMsg.Info(owner, msg);
                return false;
            }
            return BigMsg.Confirm(owner, msg + "\n\n" + L.T("rem_dk_limit_go_on"));
        }

        /// <summary>What the limit says about a credit sale of this size; null when the book is off or there is no customer.</summary>
        public static RemLimitCheck LimitCheck(Customer c, decimal adds)
        {
            if (!On || c == null || Fmt.IsBlank(c.Id)) return null;
            var s = Setup;
            var p = Load().Profile(c.Id);
            var owed = Money.ToMinor(Store.CustomerBalance(c.Id));
            // A negative sale amount counts as zero, so a refund never lowers what the check sees
            // as added.
            return RemLimitCheck.Of(s, p.Limit, owed, Math.Max(0L, Money.ToMinor(adds)));
        }

        /// <summary>Choose the customer's own credit limit and terms; the words say what "the shop's" means.</summary>
        public static void SaveLimits(RemProfile p, long limit, int days)
        {
            p.Limit = limit;
            p.Days = days;
            Save(p);
            // A negative limit or negative days stand for the shop's own setting; the note writes
            // those as "-", the log as "the shop's". With limit 2500 and days 30 the note reads
            // "25.00 / 30".
            Note(p.Customer, "limit", (limit < 0L ? "-" : Money.FromMinor(limit).ToString("0.00", Fmt.Inv))
                                     + " / " + (days < 0 ? "-" : days.ToString(Fmt.Inv)), "", limit);
            Store.Log("credit book: limit / terms of " + p.Customer + " set to " + (limit < 0L ? "the shop's" : Money.FromMinor(limit).ToString("0.00", Fmt.Inv)) + " / " + (days < 0 ? "the shop's" : days.ToString(Fmt.Inv)) + " by " + Session.Name);
        }

        /// <summary>Record a customer's promise to pay on a day.
        /// Returns null (it was saved) or what went wrong (QueueReason vocabulary).</summary>
        public static string Promise(string cid, string day, long amount)
        {
            var s = Setup;
            var p = Load().Profile(cid);
            var acc = AccountOf(cid, p, s);
            var why = RemRules.Promise(p, acc, Host.Clock.Today, day, amount);
            if (why != null) return why;
            // Promise fills in the profile; nothing is written unless it returned null.
            Save(p);
            Note(cid, "promise", "", p.PromiseDay, amount);
            Store.Log("credit book: promise to pay on " + p.PromiseDay + " from " + cid + " by " + Session.Name);
            return null;
        }

        /// <summary>A reminder's words, from the shop profile and the customer's (their language, their line).</summary>
        public static string Message(RemAccount a, RemProfile p, RemSettings s, RemQueueEntry e)
        {
            // The language is the entry's, then the customer's, then the shop setting, then the
            // till's locale, taking the first that is not empty.
            var lang = L.Canonical(e != null && e.Lang.Length > 0 ? e.Lang : p.Lang.Length > 0 ? p.Lang : s.Lang.Length > 0 ? s.Lang : L.Locale);
            // Without an entry the words follow the account: overdue money gives the overdue stage
            // with the overdue amount and oldest due day, otherwise the before stage with
            // everything owed and the next due day.
            var stage = e != null ? e.Stage : a.Overdue > 0 ? "overdue" : "before";
            var tone = e != null ? e.Tone : "friendly";
            var amt = e != null ? e.Amount : (a.Overdue > 0 ? a.Overdue : a.Owed);
            var due = e != null ? Fmt.ParseDate(e.Due) : a.Overdue > 0 ? a.OldestDue : a.NextDue;
            return RemText.Message(s, lang, stage, tone, a.Name, amt, due, null, Store.Settings.Get("shop_name", ""),
                                   m => Fmt.MoneyCur(Money.FromMinor(m)), d => Fmt.Date(d));
        }

        /// <summary>wa.me with the customer's own number; null for nothing a WhatsApp link can use
        /// (a landline, a card number, nothing).</summary>
        public static string WhatsAppLink(string phone, string text) { return PhoneRules.WhatsAppLink(phone, text); }

        /// <summary>Take a payment on account from the book's own screen.</summary>
        public static void TakePayment(Customer c, long amount, string tender, string note)
        {
            // A card payment is still one payment off the account; the tender is recorded as card or cash.
            Store.AppendCredit("PAYMENT", c, Money.FromMinor(amount), 0, note ?? "", null, tender == "CARD" ? "CARD" : "CASH", "");
            Store.Log("credit book: payment " + Money.FromMinor(amount).ToString("0.00", Fmt.Inv) + " (" + tender + ") from " + c.Name + " by " + Session.Name);
        }

        /// <summary>Load, build Today's list once, and if the list changed, save it. Returns the pass.</summary>
        public static RemDeskPass Build(bool force)
        {
            var s = Setup;
            var book = Load();
            var accounts = new List<RemAccount>();
            foreach (var r in Rows(book, s)) accounts.Add(r.A);
            var pass = RemFile.Pass(book, accounts, s, Host.Country, Host.Clock.Today, L.Locale, force, Stamps.Iso(Host.Clock.NowOffset));
            var sb = new StringBuilder();
            foreach (var p in pass.Changed) sb.Append(RemFile.ProfileLine(p));
            foreach (var e in pass.Added) sb.Append(RemFile.QueueLine(e));
            // The changed profiles and the new queue entries go out in one append, profiles first,
            // so they land together in the file.
            if (sb.Length > 0) Append(sb.ToString());
            Notes(pass.Notes);
            // The non-short-circuit | is used, so the line is logged when something was added or
            // when the pass was forced, even with nothing added.
            if (pass.Added.Count > 0 | force) Store.Log("credit book: today's list built (" + pass.Added.Count.ToString(Fmt.Inv) + " to send" + (force ? ", by " + Session.Name : "") + ")");
            return pass;
        }

        /// <summary>Answer one entry (sent, a snooze, a date the customer gave, "do not send this one").
        /// Returns null or a QueueReason.</summary>
        public static string Answer(string entryId, string outcome, string until, long amount)
        {
            var s = Setup;
            var book = Load();
            var e = book.Entry(entryId);
            if (e == null) return "rem_not_found";
            var p = book.Profile(e.Customer);
            var acc = AccountOf(e.Customer, p, s);
            // Read before Apply, which may change the entry, so the log line still says whether
            // this answer was to a missed promise.
            var wasBroken = e.Broken;
            var why = RemRules.Apply(e, p, acc, outcome, Host.Clock.Today, until, amount, Session.Name, Stamps.Iso(Host.Clock.NowOffset));
            if (why != null) return why;
            // Entry and profile are saved only after Apply accepted the outcome; a refusal returns
            // its reason and writes nothing.
            Save(e);
            Save(p);
            // Only the four known outcomes leave a note; any other outcome Apply accepts is saved
            // and logged without one.
            if (outcome == "sent") Note(e.Customer, "reminder", e.Tone, e.Day, e.Amount);
            else if (outcome == "snooze") Note(e.Customer, "snooze", "", p.SnoozeUntil, 0);
            else if (outcome == "promise") Note(e.Customer, "promise", "", p.PromiseDay, amount);
            else if (outcome == "skip") Note(e.Customer, "skip", "", e.Day, 0);
            Store.Log("credit book: reminder " + entryId + " " + outcome + (wasBroken ? " (a missed promise)" : "") + " by " + Session.Name);
            return null;
        }

        /// <summary>Quiet hours now?</summary>
        public static bool QuietNow { get { return Setup.QuietAt(Host.Clock.Now.Hour * 60 + Host.Clock.Now.Minute); } }

        /// <summary>The report over the chosen period. Payments on account from the ledger become
        /// RemReport.Payments here, by tender.</summary>
        public static RemReport Report(DateTime from, DateTime to, int days)
        {
            var pays = new List<RemReport.Payment>();
            foreach (var e in Store.LoadCredit())
            {
                if (e.Type != "PAYMENT") continue;
                // Any tender other than CARD or DEP is reported as cash.
                pays.Add(new RemReport.Payment { Customer = e.CustomerId ?? "", Tender = e.Tender == "CARD" ? "CARD" : e.Tender == "DEP" ? "DEP" : "CASH",
                                                 Cashier = "", Day = e.Time.Date, Amount = InsBook.Minor(e.Amount) });
            }
            return RemFile.Report(from, to, days, pays, Load());
        }

        public static readonly string[] Files = new[] { "credit-book.tsv" };
    }
}
