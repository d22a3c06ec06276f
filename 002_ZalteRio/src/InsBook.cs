/*
 * Turns one customer's credit ledger and instalment plans into where each plan stands, then builds
 * the list of all customers, the due list and a period report from those results. Of does the core
 * work. It sorts the customer's entries by time and turns every charge into dated debts, splitting
 * a plan's sale into an at-sale part and one part per instalment. It pools everything that lowers
 * the debt and pays the debts oldest due first. All calls Of once per customer with a live plan,
 * and DueList and Report read the states All returns, so Of must run before either.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Where customers stand on their instalment plans, worked out from the credit ledger and the
    /// plans (the same way the credit book reads an account): a sale that opened a plan is owed as
    /// what was paid at the sale (the down payment and deposits, due that day) and then the plan's
    /// instalments on their days (the mark-up charge is inside them); any other charge is owed on
    /// its day. Everything that lowers the debt pays what is owed oldest due first. Minor units.
    /// </summary>
    public static class InsBook
    {
        /// <summary>
        /// Lets callers turn decimal amounts into the same long minor units that the states hold.
        /// </summary>
        public static long Minor(decimal amount) { return Money.ToMinor(amount); }

        /// <summary>
        /// One amount owed. Due orders the payout, Dated breaks ties between equal due days, and
        /// Item links an instalment debt back to the state where the payout writes Paid and Left.
        /// </summary>
        private sealed class Debt
        {
            public DateTime Due, Dated;
            public long Amount;
            public InsItemState Item;
        }

        /// <summary>
        /// Works out one customer's position as of today. cid picks out ledger entries and non-void
        /// plans by exact match, and null counts as empty. Every entry that lowers the debt goes
        /// into one pool, which is spent over all debts in due order afterwards, so a payment is
        /// not tied to the plan it was taken for.
        /// </summary>
        public static InsCustomerState Of(string cid, List<CreditEntry> ledger, List<InsPlan> plans, DateTime today)
        {
            // Only the day counts when an instalment is marked overdue, today or open.
            today = today.Date;
            InsCustomerState st = new InsCustomerState { Customer = cid ?? "" };
            List<CreditEntry> mine = new List<CreditEntry>();
            if (ledger != null)
                foreach (CreditEntry e in ledger)
                    if (e != null && (e.CustomerId ?? "") == st.Customer) mine.Add(e);
            // Each entry is paired with its position so entries with equal Time keep their ledger
            // order, because List.Sort is not stable by itself.
            List<KeyValuePair<int, CreditEntry>> sorted = new List<KeyValuePair<int, CreditEntry>>();
            for (int i = 0; i < mine.Count; i++) sorted.Add(new KeyValuePair<int, CreditEntry>(i, mine[i]));
            sorted.Sort((x, y) => { int c = x.Value.Time.CompareTo(y.Value.Time); return c != 0 ? c : x.Key.CompareTo(y.Key); });

            // byReceipt finds the plan that a sale opened by its receipt number, and byId finds
            // the plan that a mark-up entry names. A later plan with the same Id or receipt
            // replaces the earlier one in these maps.
            Dictionary<int, InsPlanState> byReceipt = new Dictionary<int, InsPlanState>();
            Dictionary<string, InsPlanState> byId = new Dictionary<string, InsPlanState>(StringComparer.Ordinal);
            if (plans != null)
                foreach (InsPlan p in plans)
                {
                    if (p == null || p.IsVoid || p.Customer != st.Customer) continue;
                    InsPlanState ps = new InsPlanState { Plan = p };
                    st.Plans.Add(ps);
                    byId[p.Id] = ps;
                    // A receipt number of zero or below can never be matched to a sale.
                    if (p.ReceiptNo > 0) byReceipt[p.ReceiptNo] = ps;
                    // The last plan with a name or phone sets the contact details. A ledger name
                    // is used only when no plan gives a name.
                    if (p.Name.Length > 0) st.Name = p.Name;
                    if (p.Phone.Length > 0) st.Phone = p.Phone;
                }
            // Plans are listed in ordinal order of their Made text.
            st.Plans.Sort((a, b) => string.CompareOrdinal(a.Plan.Made, b.Plan.Made));

            // The mark-up charged for each plan; it is paid through the plan's instalments.
            Dictionary<string, long> fees = new Dictionary<string, long>(StringComparer.Ordinal);
            // Sums each plan's mark-up from entries whose link names a known plan: charges add and
            // reductions subtract. For example, a charge of 500 and a reduction of 100 leave a fee
            // of 400.
            foreach (CreditEntry e in mine)
            {
                string f = InsLink.Get(e.Link, "f");
                if (f.Length == 0 || !byId.ContainsKey(f)) continue;
                long v;
                fees.TryGetValue(f, out v);
                fees[f] = v + (e.Reduces ? -1 : 1) * Money.ToMinor(e.Amount);
            }

            List<Debt> debts = new List<Debt>();
            HashSet<string> opened = new HashSet<string>(StringComparer.Ordinal);
            long pool = 0;
            foreach (KeyValuePair<int, CreditEntry> kv in sorted)
            {
                CreditEntry e = kv.Value;
                long amt = Money.ToMinor(e.Amount);
                // Every reduction lowers the balance and joins the pool, whatever charge it was
                // taken for.
                if (e.Reduces) { st.Balance -= amt; pool += amt; continue; }
                st.Balance += amt;
                if (st.Name.Length == 0 && !Fmt.IsBlank(e.CustomerName)) st.Name = e.CustomerName;
                string f = InsLink.Get(e.Link, "f");
                // Mark-up charges raise the balance above but add no debt of their own, because
                // the fee is owed through the plan's instalments.
                if (f.Length > 0 && byId.ContainsKey(f)) continue;
                InsPlanState ps;
                DateTime day = e.Time.Date;
                // opened.Add lets only the first sale carrying the plan's receipt open the plan. A
                // later charge on the same receipt falls through and becomes a plain debt.
                if (e.ReceiptNo > 0 && byReceipt.TryGetValue(e.ReceiptNo, out ps) && opened.Add(ps.Plan.Id))
                {
                    InsPlan p = ps.Plan;
                    // Down payment plus deposits, with negatives taken as zero, but never more
                    // than the charge. Example: a charge of 10000 with Down 2000 and Deposits 1000
                    // owes 3000 on the sale day.
                    long atSale = Math.Min(amt, Math.Max(0, p.Down) + Math.Max(0, p.Deposits));
                    if (atSale > 0) debts.Add(new Debt { Due = day, Dated = day, Amount = atSale });
                    long fee;
                    fees.TryGetValue(p.Id, out fee);
                    // The instalments may carry the rest of the charge plus the plan's fee.
                    // Continuing the example, a fee of 1500 gives a cap of 7000 + 1500 = 8500.
                    long cap = amt - atSale + Math.Max(0, fee);
                    long[] parts = new long[p.Items.Count];
                    long sum = 0;
                    for (int i = 0; i < parts.Length; i++) { parts[i] = Math.Max(0, p.Items[i].Amount); sum += parts[i]; }
                    // A schedule above what was charged is cut back from its last instalments.
                    for (int i = parts.Length - 1; i >= 0 && sum > cap; i--)
                    {
                        long cut = Math.Min(parts[i], sum - cap);
                        parts[i] -= cut; sum -= cut;
                    }
                    for (int i = 0; i < parts.Length; i++)
                    {
                        // Every instalment gets a state, even one cut to zero, which then reads as
                        // paid. Only instalments with something left become debts.
                        InsItemState its = new InsItemState { Item = p.Items[i], Left = parts[i] };
                        ps.Items.Add(its);
                        // Dated is the sale day, so when due days tie, instalments of plans sold
                        // earlier are paid first.
                        if (parts[i] > 0) debts.Add(new Debt { Due = p.Items[i].DueDate.Date, Dated = day, Amount = parts[i], Item = its });
                    }
                    // Whatever the cap holds beyond the schedule is owed on the sale day. For
                    // example, a cap of 8500 over a schedule of 8000 adds 500 due at once.
                    if (cap > sum) debts.Add(new Debt { Due = day, Dated = day, Amount = cap - sum });
                    continue;
                }
                // A charge with no plan, or a later charge on an opened receipt, is owed in full
                // on its own day.
                debts.Add(new Debt { Due = day, Dated = day, Amount = amt });
            }

            List<KeyValuePair<int, Debt>> order = new List<KeyValuePair<int, Debt>>();
            for (int i = 0; i < debts.Count; i++) order.Add(new KeyValuePair<int, Debt>(i, debts[i]));
            // Sorts by due day, then by the day charged, then by creation order. The pool
            // therefore pays the oldest due first, and equal keys cannot reorder.
            order.Sort((x, y) =>
            {
                int c = x.Value.Due.CompareTo(y.Value.Due);
                if (c == 0) c = x.Value.Dated.CompareTo(y.Value.Dated);
                return c != 0 ? c : x.Key.CompareTo(y.Key);
            });
            foreach (KeyValuePair<int, Debt> kv in order)
            {
                // Each debt takes what the pool still holds, and later debts get nothing once it
                // is spent. For example, a pool of 4000 over debts of 3000 and 2500 pays the first
                // in full and 1000 of the second. Anything left in the pool shows only as a
                // negative Balance.
                long take = Math.Min(pool, kv.Value.Amount);
                pool -= take;
                // Only instalment debts record Paid and Left. At-sale and plain debts just consume
                // the pool.
                if (kv.Value.Item != null) { kv.Value.Item.Paid = take; kv.Value.Item.Left = kv.Value.Amount - take; }
            }

            foreach (InsPlanState ps in st.Plans)
            {
                foreach (InsItemState its in ps.Items)
                {
                    // An instalment with nothing left is paid whatever its date. Otherwise its due
                    // day, compared with today, picks overdue, today or open.
                    its.State = its.Left <= 0 ? "paid" : its.Item.DueDate.Date < today ? "overdue" : its.Item.DueDate.Date == today ? "today" : "open";
                    ps.Paid += its.Paid;
                    ps.Left += its.Left;
                    if (its.State == "overdue") ps.Overdue += its.Left;
                    // Next is the unpaid instalment with the earliest due time across all plans.
                    // On equal times the first one met stays.
                    if (its.Left > 0 && (st.Next == null || its.Item.DueDate < st.Next.Item.DueDate)) st.Next = its;
                }
                st.PlansLeft += ps.Left;
                st.Overdue += ps.Overdue;
            }
            return st;
        }

        /// <summary>Every customer with something left on a plan: the most overdue first, then the
        /// next due.</summary>
        public static List<InsCustomerState> All(List<CreditEntry> ledger, List<InsPlan> plans, DateTime today)
        {
            // Splits the ledger by customer once, so each Of call gets only that customer's
            // entries. Of still receives the full plans list and filters it by customer itself.
            List<InsCustomerState> list = new List<InsCustomerState>();
            Dictionary<string, List<CreditEntry>> byCustomer = new Dictionary<string, List<CreditEntry>>(StringComparer.Ordinal);
            if (ledger != null)
                foreach (CreditEntry e in ledger)
                {
                    if (e == null) continue;
                    string id = e.CustomerId ?? "";
                    List<CreditEntry> l;
                    if (!byCustomer.TryGetValue(id, out l)) byCustomer[id] = l = new List<CreditEntry>();
                    l.Add(e);
                }
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            if (plans != null)
                foreach (InsPlan p in plans)
                {
                    // seen keeps a customer with several plans from being worked out twice. A void
                    // plan never starts the work, but its customer is still found through any live
                    // plan.
                    if (p == null || p.IsVoid || !seen.Add(p.Customer)) continue;
                    List<CreditEntry> l;
                    byCustomer.TryGetValue(p.Customer, out l);
                    InsCustomerState s = Of(p.Customer, l ?? new List<CreditEntry>(), plans, today);
                    if (s.PlansLeft > 0) list.Add(s);
                }
            // Larger overdue amount first, then the earliest next due date, with customers that
            // have none last, then the name ignoring case in the current culture.
            list.Sort((a, b) =>
            {
                int c = b.Overdue.CompareTo(a.Overdue);
                if (c != 0) return c;
                DateTime an = a.Next == null ? DateTime.MaxValue : a.Next.Item.DueDate, bn = b.Next == null ? DateTime.MaxValue : b.Next.Item.DueDate;
                c = an.CompareTo(bn);
                return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return list;
        }

        /// <summary>The instalments not paid that are due by <paramref name="days"/> days from
        /// today, overdue ones included, oldest due first.</summary>
        public static List<InsDueRow> DueList(List<InsCustomerState> all, DateTime today, int days)
        {
            List<InsDueRow> rows = new List<InsDueRow>();
            // A negative days counts as zero, leaving only what is due today or earlier. For
            // example, days 7 on the 10th includes everything due up to the 17th.
            DateTime until = today.Date.AddDays(Math.Max(0, days));
            if (all == null) return rows;
            // The Receipt column shows the plan's receipt text, or its number when that text is
            // empty.
            foreach (InsCustomerState c in all)
                foreach (InsPlanState ps in c.Plans)
                    foreach (InsItemState its in ps.Items)
                        if (its.Left > 0 && its.Item.DueDate.Date <= until)
                            rows.Add(new InsDueRow
                            {
                                Customer = c.Customer, Name = c.Name, Phone = c.Phone,
                                Receipt = ps.Plan.Receipt.Length > 0 ? ps.Plan.Receipt : ps.Plan.ReceiptNo.ToString(Fmt.Inv),
                                Item = its, Left = its.Left
                            });
            // Rows are ordered by due time, then by customer name ignoring case.
            rows.Sort((a, b) =>
            {
                int c = a.Item.Item.DueDate.CompareTo(b.Item.Item.DueDate);
                return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return rows;
        }

        /// <summary>The period's plans and collections, and where the plans stand today.</summary>
        public static InsReport Report(List<InsCustomerState> all, List<CreditEntry> ledger, List<InsPlan> plans,
                                       DateTime from, DateTime to, DateTime today)
        {
            // Swapped bounds are put in order so a reversed period still works. Both ends compare
            // as whole days and are inclusive.
            if (to < from) { DateTime t = from; from = to; to = t; }
            InsReport r = new InsReport { From = from.Date, To = to.Date };
            // onPlans includes customers of void plans, so their payments in the period still
            // count as collected.
            HashSet<string> onPlans = new HashSet<string>(StringComparer.Ordinal);
            if (plans != null)
                foreach (InsPlan p in plans)
                {
                    if (p == null) continue;
                    onPlans.Add(p.Customer);
                    DateTimeOffset made, at;
                    // A plan counts as made by the date of its Made stamp, even if it was voided
                    // later. A void plan also counts as voided by the date of its At stamp. A
                    // stamp that does not parse leaves the plan out of that count.
                    if (Stamps.TryParseIso(p.Made, out made) && In(made.Date, r))
                    {
                        r.PlansMade++;
                        r.Sales += p.Total; r.Down += p.Down; r.DepositsUsed += p.Deposits;
                        r.Financed += p.Principal + p.Fee; r.Fees += p.Fee; r.FeeVat += p.FeeVat;
                    }
                    if (p.IsVoid && Stamps.TryParseIso(p.At, out at) && In(at.Date, r)) r.PlansVoided++;
                }
            if (ledger != null)
                foreach (CreditEntry e in ledger)
                {
                    if (e == null || e.Type != "PAYMENT" || !In(e.Time.Date, r) || !onPlans.Contains(e.CustomerId ?? "")) continue;
                    // Payments with the deposit tender, and payments whose link carries an s
                    // value, are left out of collections.
                    if (e.Tender == Deposits.DepTender || InsLink.Get(e.Link, "s").Length > 0) continue;
                    // Any tender other than CARD counts as cash.
                    if (e.Tender == "CARD") r.CollectedCard += Money.ToMinor(e.Amount);
                    else r.CollectedCash += Money.ToMinor(e.Amount);
                }
            if (all != null)
                foreach (InsCustomerState c in all)
                {
                    // These totals come from the states passed in, as of the day they were worked
                    // out for, not from the period.
                    if (c.PlansLeft > 0) { r.Customers++; r.Outstanding += c.PlansLeft; }
                    if (c.Overdue > 0) { r.OverdueCustomers++; r.Overdue += c.Overdue; }
                }
            return r;
        }

        /// <summary>
        /// Inclusive at both ends.
        /// </summary>
        private static bool In(DateTime d, InsReport r) { return d >= r.From && d <= r.To; }
    }
}
