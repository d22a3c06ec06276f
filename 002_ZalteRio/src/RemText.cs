/*
 * Renders the credit book's text. F fills a text from a word lookup, Message composes a payment
 * reminder, and BookSections, StatementSections and ReportSections turn accounts, ledgers and a
 * report into TaxSection lists for printing and export. The word lookup and the date format are
 * passed in as functions, so one body of code serves every language. Money mostly arrives in minor
 * units and is converted with Money.FromMinor. Null arguments are replaced by empty objects or
 * lists, so an empty book still gives its sections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The credit book's words: a text with its arguments (<see cref="F"/>), the reminder a
    /// customer gets (by stage and tone, in their language), and the sections the desk prints
    /// and exports: the book, a customer's statement and the report.
    /// </summary>
    public static class RemText
    {
        /// <summary>One account on the desk: the account, the customer's profile and the limit in
        /// force (-1 for none).</summary>
        public class Row
        {
            public RemAccount A;
            public RemProfile P;
            /// <summary>
            /// -1 means no limit; the book leaves that cell blank.
            /// </summary>
            public long Limit = -1;
        }

        /// <summary>The text of <paramref name="key"/> with {0}, {1}... filled (invariant digits);
        /// the bare text when its placeholders do not fit the arguments.</summary>
        public static string F(Func<string, string> words, string key, params object[] args)
        {
            // With no lookup the key itself is the text; a lookup that returns null falls back to
            // the key.
            string t = words != null ? words(key) : key;
            if (t == null) return key ?? "";
            if (args == null || args.Length == 0) return t;
            // A text with more placeholders than arguments, such as "{0} owes {2}" given two
            // arguments, throws FormatException and is returned unfilled.
            try { return string.Format(CultureInfo.InvariantCulture, t, args); }
            catch (FormatException) { return t; }
        }

        /// <summary>
        /// The reminder in <paramref name="lang"/>: a greeting with the name, the amount and the
        /// day it was (or is) due, worded by <paramref name="stage"/> ("before", "due",
        /// "overdue") and <paramref name="tone"/> ("friendly", "firm", "final"); then how to pay
        /// (the shop's line), a link when given, and the shop's name. Polite, and it names only the
        /// amount and the day.
        /// </summary>
        public static string Message(RemSettings s, string lang, string stage, string tone, string name, long amount, DateTime due,
                                     string link, string shop, Func<long, string> money, Func<DateTime, string> date)
        {
            // An empty language uses the current L.Locale.
            Func<string, string> w = L.For(string.IsNullOrEmpty(lang) ? L.Locale : lang);
            // A blank name becomes the language's generic word for customer.
            string who = Fmt.IsBlank(name) ? w("rem_msg_customer") : name.Trim();
            string shopName = Fmt.IsBlank(shop) ? "" : shop.Trim();
            string amt = money != null ? money(amount) : Fmt.Money(Money.FromMinor(amount));
            // A due day of DateTime.MinValue gives an empty day, which then decides the wording.
            string day = due == DateTime.MinValue ? "" : (date != null ? date(due) : Fmt.Date(due));
            string key;
            // With no day the text is the plain amount owed, whatever the stage. Otherwise
            // "before" and "due" pick their own text and any other stage counts as overdue, with
            // tone "firm" or "final" used as given and anything else treated as friendly; stage
            // "overdue" with tone "stern" gives rem_msg_overdue_friendly.
            if (day.Length == 0) key = "rem_msg_owed";
            else if (stage == "before") key = "rem_msg_before";
            else if (stage == "due") key = "rem_msg_due";
            else key = "rem_msg_overdue_" + (tone == "firm" || tone == "final" ? tone : "friendly");
            var sb = new StringBuilder();
            // All four values are always passed; each text uses the placeholders it needs.
            sb.Append(F(w, key, who, amt, day, shopName));
            if (s != null && !Fmt.IsBlank(s.Pay)) sb.Append("\n").Append(F(w, "rem_msg_pay", s.Pay.Trim()));
            if (!Fmt.IsBlank(link)) sb.Append("\n").Append(link.Trim());
            // Added only for the exact stage "overdue" with any tone other than "friendly".
            if (stage == "overdue" && tone != "friendly") sb.Append("\n").Append(w("rem_msg_paid_already"));
            sb.Append("\n").Append(shopName.Length > 0 ? F(w, "rem_msg_thanks", shopName) : w("rem_msg_thanks_plain"));
            return sb.ToString();
        }

        // ---- the desk's paper ----------------------------------------------------------

        /// <summary>The book: the totals with the ageing, then one line per account.</summary>
        public static List<TaxSection> BookSections(List<Row> rows, RemBook.Total t, DateTime today, Func<string, string> words, Func<DateTime, string> date)
        {
            var list = new List<TaxSection>();
            // A null total prints as zeros.
            t = t ?? new RemBook.Total();
            var sum = new TaxSection { Key = "book_summary", Title = words("rem_book_title") + " · " + date(today.Date), Pairs = true, Columns = new string[0] };
            sum.Rows.Add(new object[] { words("rem_dk_owed"), Fmt.Money(Money.FromMinor(t.Owed)) + " · " + t.Customers.ToString(CultureInfo.InvariantCulture) + " " + words("rem_dk_customers") });
            sum.Rows.Add(new object[] { words("rem_dk_overdue"), Fmt.Money(Money.FromMinor(t.Overdue)) + " · " + t.OverdueCustomers.ToString(CultureInfo.InvariantCulture) + " " + words("rem_dk_customers") });
            // Four ageing rows, with RemKeys.AgeKeys and t.Ageing read at the same index 0 to 3.
            for (int i = 0; i < 4; i++) sum.Rows.Add(new object[] { words(RemKeys.AgeKeys[i]), Money.FromMinor(t.Ageing[i]) });
            list.Add(sum);

            var sec = new TaxSection
            {
                Key = "book", Title = words("rem_dk_tab_owes"),
                Columns = new[] { words("rem_col_name"), words("rem_col_phone"), words("rem_col_owed"), words("rem_col_overdue"),
                    words("rem_col_oldest"), words("rem_col_days"), words("rem_col_last_pay"), words("rem_col_promise"), words("rem_col_limit") }
            };
            // The total row is summed from the listed rows, separately from t, and skips rows with
            // no account.
            long owed = 0, overdue = 0;
            foreach (Row r in rows ?? new List<Row>())
            {
                RemAccount a = r.A;
                if (a == null) continue;
                // Zero overdue, no days late, no promise and no limit give blank cells; D blanks a
                // MinValue date, and the promise day is parsed from text first.
                sec.Rows.Add(new object[] { a.Name, a.Phone, Money.FromMinor(a.Owed), a.Overdue > 0 ? (object)Money.FromMinor(a.Overdue) : "",
                    D(date, a.OldestUnpaid), a.DaysOverdue > 0 ? a.DaysOverdue.ToString(CultureInfo.InvariantCulture) : "",
                    D(date, a.LastPayment), r.P != null && r.P.HasPromise ? D(date, Fmt.ParseDate(r.P.PromiseDay)) : "",
                    r.Limit < 0 ? "" : (object)Money.FromMinor(r.Limit) });
                owed += a.Owed; overdue += a.Overdue;
            }
            // Nine cells, matching the nine columns, with the sums under owed and overdue.
            sec.TotalRow = new object[] { words("rem_total"), "", Money.FromMinor(owed), Money.FromMinor(overdue), "", "", "", "", "" };
            list.Add(sec);
            return list;
        }

        /// <summary>
        /// A customer's statement: where the account stands, the items still open with their due
        /// days, every movement of the ledger with the running balance, and how to pay.
        /// </summary>
        public static List<TaxSection> StatementSections(string name, RemAccount acc, List<CreditEntry> ledger, string pay, DateTime today,
                                                         Func<string, string> words, Func<DateTime, string> date)
        {
            var list = new List<TaxSection>();
            // A null account prints as an empty one.
            acc = acc ?? new RemAccount();
            var head = new TaxSection { Key = "statement", Title = words("rem_st_title"), Pairs = true, Columns = new string[0] };
            head.Rows.Add(new object[] { words("rem_col_name"), name ?? "" });
            if (!Fmt.IsBlank(acc.Phone)) head.Rows.Add(new object[] { words("rem_col_phone"), acc.Phone });
            head.Rows.Add(new object[] { words("rem_st_date"), date(today.Date) });
            head.Rows.Add(new object[] { words("rem_col_owed"), Money.FromMinor(acc.Owed) });
            // A negative balance is shown as a positive credit: a balance of -500 prints as 500
            // minor units.
            if (acc.Balance < 0) head.Rows.Add(new object[] { words("rem_st_credit"), Money.FromMinor(-acc.Balance) });
            if (acc.Overdue > 0)
                head.Rows.Add(new object[] { words("rem_col_overdue"), Fmt.Money(Money.FromMinor(acc.Overdue)) + " (" + F(words, "rem_dk_days_late", acc.DaysOverdue) + ")" });
            if (acc.NextDue != DateTime.MinValue)
                head.Rows.Add(new object[] { words("rem_st_next_due"), date(acc.NextDue) + " · " + Fmt.Money(Money.FromMinor(acc.NextAmount)) });
            list.Add(head);

            var open = new TaxSection
            {
                Key = "open", Title = words("rem_dk_open_items"),
                Columns = new[] { words("rem_st_date"), words("rem_st_what"), words("rem_st_due"), words("rem_st_left") }
            };
            foreach (RemAccount.Item i in acc.Open)
            {
                // An instalment shows its number; an item with a plan but no instalment number is
                // the down payment; anything else is a charge. " !" marks a due day already passed
                // today.
                string what = i.Instalment > 0 ? F(words, "rem_st_instalment_n", i.Instalment)
                            : i.Plan.Length > 0 ? words("rem_st_down") : words("rem_st_charge");
                if (i.Receipt > 0) what += " #" + i.Receipt.ToString(CultureInfo.InvariantCulture);
                open.Rows.Add(new object[] { D(date, i.Dated), what, D(date, i.Due) + (i.Overdue(today) ? " !" : ""), Money.FromMinor(i.Left) });
            }
            open.TotalRow = new object[] { words("rem_total"), "", "", Money.FromMinor(acc.Owed) };
            list.Add(open);

            var moves = new TaxSection
            {
                Key = "ledger", Title = words("rem_st_moves"),
                Columns = new[] { words("rem_st_date"), words("rem_st_what"), words("rem_col_amount"), words("rem_st_balance") }
            };
            // Sorted on a copy, so the caller's list keeps its order.
            var mine = new List<CreditEntry>(ledger ?? new List<CreditEntry>());
            mine.Sort((x, y) => x.Time.CompareTo(y.Time));
            // The running balance starts at zero and adds each entry's Signed value: entries of 30
            // and then -10 show balances of 30 and 20.
            decimal bal = 0m;
            foreach (CreditEntry e in mine)
            {
                bal += e.Signed;
                // A payment made from a deposit (tender "DEP") has its own wording; types other
                // than CHARGE, PAYMENT and VOID share one.
                string what = words(e.Type == "CHARGE" ? "rem_st_charge" : e.Type == "PAYMENT" ? (e.Tender == "DEP" ? "rem_st_deposit_use" : "rem_st_payment")
                                    : e.Type == "VOID" ? "rem_st_void" : "rem_st_other");
                if (e.ReceiptNo > 0) what += " #" + e.ReceiptNo.ToString(CultureInfo.InvariantCulture);
                if (!Fmt.IsBlank(e.Note)) what += " — " + e.Note.Trim();
                moves.Rows.Add(new object[] { date(e.Time.Date), what, e.Signed, bal });
            }
            moves.TotalRow = new object[] { words("rem_st_balance"), "", "", bal };
            list.Add(moves);

            if (!Fmt.IsBlank(pay))
            {
                var how = new TaxSection { Key = "pay", Title = words("rem_dk_pay"), Pairs = true, Columns = new string[0] };
                // Each non-blank line of the shop's pay text, with carriage returns removed,
                // becomes a one-cell row.
                foreach (string line in pay.Replace("\r", "").Split('\n'))
                    if (line.Trim().Length > 0) how.Rows.Add(new object[] { line.Trim() });
                list.Add(how);
            }
            return list;
        }

        /// <summary>The report: payments on account, reminders and what they brought, promises.</summary>
        public static List<TaxSection> ReportSections(RemReport r, Func<string, string> words, Func<DateTime, string> date)
        {
            var list = new List<TaxSection>();
            r = r ?? new RemReport();
            // The title carries the report's period, from r.From to r.To.
            var pays = new TaxSection { Key = "payments", Title = words("rem_r_payments") + " · " + date(r.From) + " – " + date(r.To), Pairs = true, Columns = new string[0] };
            pays.Rows.Add(new object[] { words("rem_r_payment_count"), r.Payments.ToString(CultureInfo.InvariantCulture) + " · " + r.Payers.ToString(CultureInfo.InvariantCulture) + " " + words("rem_dk_customers") });
            pays.Rows.Add(new object[] { words("rem_r_paid_cash"), Money.FromMinor(r.PaidCash) });
            pays.Rows.Add(new object[] { words("rem_r_paid_card"), Money.FromMinor(r.PaidCard) });
            // The deposit row appears only when something was paid from deposits.
            if (r.PaidDeposit != 0) pays.Rows.Add(new object[] { words("rem_r_paid_deposit"), Money.FromMinor(r.PaidDeposit) });
            pays.TotalRow = new object[] { words("rem_total"), Money.FromMinor(r.Paid) };
            list.Add(pays);

            var rem = new TaxSection { Key = "reminders", Title = words("rem_r_reminders"), Pairs = true, Columns = new string[0] };
            rem.Rows.Add(new object[] { words("rem_r_sent"), r.Reminders.ToString(CultureInfo.InvariantCulture) + " · " + r.Reminded.ToString(CultureInfo.InvariantCulture) + " " + words("rem_dk_customers") });
            // The label takes r.Days, the number of days within which a payment after a reminder
            // is counted.
            rem.Rows.Add(new object[] { F(words, "rem_r_paid_after", r.Days), r.PaidAfter.ToString(CultureInfo.InvariantCulture) + " · " + Fmt.Money(Money.FromMinor(r.PaidAfterAmount)) });
            rem.Rows.Add(new object[] { words("rem_r_snoozed"), r.Snoozed.ToString(CultureInfo.InvariantCulture) });
            rem.Rows.Add(new object[] { words("rem_r_skipped"), r.Skipped.ToString(CultureInfo.InvariantCulture) });
            list.Add(rem);

            var pr = new TaxSection { Key = "promises", Title = words("rem_r_promises"), Pairs = true, Columns = new string[0] };
            pr.Rows.Add(new object[] { words("rem_r_promises_made"), r.Promises.ToString(CultureInfo.InvariantCulture) });
            pr.Rows.Add(new object[] { words("rem_r_promises_kept"), r.PromisesKept.ToString(CultureInfo.InvariantCulture) });
            pr.Rows.Add(new object[] { words("rem_r_promises_broken"), r.PromisesBroken.ToString(CultureInfo.InvariantCulture) });
            list.Add(pr);
            return list;
        }

        /// <summary>
        /// A MinValue date is shown as an empty cell rather than passed to the date format.
        /// </summary>
        static string D(Func<DateTime, string> date, DateTime d) { return d == DateTime.MinValue ? "" : date(d); }
    }
}
