using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The credit book's rules over the ledger: one account's open items and where it stands
    /// (<see cref="Of"/>), the totals of many accounts (<see cref="Sum"/>) and which accounts a
    /// filter of the desk lets through (<see cref="Matches"/>).
    /// </summary>
    public static class RemBook
    {
        /// <summary>The book's totals.</summary>
        public class Total
        {
            public long Owed;
            public int Customers;
            public long Overdue;
            public int OverdueCustomers;
            public long[] Ageing = new long[4];
        }

        /// <summary>
        /// One customer's account from their ledger lines and the instalment plans: each sale on
        /// account is an item due <paramref name="days"/> days after it; a sale that opened a plan
        /// is replaced by the plan's instalments with their own due days (what the plan leaves
        /// over, and a plan's markup, stays an item of the sale). Payments and every other line that
        /// lowers the debt pay the items oldest due first; what they pay beyond the items stands as
        /// credit.
        /// </summary>
        public static RemAccount Of(string cid, List<CreditEntry> ledger, List<InsPlan> plans, DateTime today, int days)
        {
            var a = new RemAccount { Customer = cid ?? "" };
            today = today.Date;
            if (days < 0) days = 0;
            var mine = new List<CreditEntry>();
            if (ledger != null)
                foreach (CreditEntry e in ledger)
                    if (e != null && (cid == null || (e.CustomerId ?? "") == cid)) mine.Add(e);
            mine.Sort((x, y) => x.Time.CompareTo(y.Time));

            // The plans of this customer that stand (the latest line of each plan).
            var byReceipt = new Dictionary<int, InsPlan>();
            var byId = new Dictionary<string, InsPlan>(StringComparer.Ordinal);
            if (plans != null)
                foreach (InsPlan p in plans)
                    if (p != null && p.Customer == cid && !string.IsNullOrEmpty(p.Id)) byId[p.Id] = p;
            foreach (InsPlan p in byId.Values)
                if (!p.IsVoid && p.ReceiptNo > 0) byReceipt[p.ReceiptNo] = p;

            var items = new List<RemAccount.Item>();
            long paid = 0;
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (CreditEntry e in mine)
            {
                long amt = Money.ToMinor(e.Amount);
                if (e.Reduces)
                {
                    a.Balance -= amt;
                    paid += amt;
                    if (e.Type == "PAYMENT" && e.Time.Date > a.LastPayment) a.LastPayment = e.Time.Date;
                    continue;
                }
                a.Balance += amt;
                InsPlan plan;
                if (e.ReceiptNo > 0 && byReceipt.TryGetValue(e.ReceiptNo, out plan) && used.Add(plan.Id))
                {
                    // The sale's charge is paid by the plan: the down payment and deposits at the
                    // sale, then the instalments on their days.
                    long scheduled = 0;
                    var sched = new List<RemAccount.Item>();
                    foreach (InsItem it in plan.Items)
                    {
                        if (it.Amount <= 0) continue;
                        sched.Add(new RemAccount.Item { Dated = e.Time.Date, Due = it.DueDate.Date, Receipt = e.ReceiptNo, Plan = plan.Id, Instalment = it.No, Amount = it.Amount });
                        scheduled += it.Amount;
                    }
                    long atSale = Math.Max(0, plan.Down) + Math.Max(0, plan.Deposits);
                    long down = Math.Min(amt, atSale);
                    if (down > 0) items.Add(new RemAccount.Item { Dated = e.Time.Date, Due = e.Time.Date, Receipt = e.ReceiptNo, Plan = plan.Id, Amount = down });
                    long over = amt - down - scheduled;
                    // A schedule that is more than the charge is cut back from its last instalments.
                    for (int i = sched.Count - 1; i >= 0 && over < 0; i--)
                    {
                        long cut = Math.Min(sched[i].Amount, -over);
                        sched[i].Amount -= cut; over += cut;
                    }
                    foreach (var s in sched) if (s.Amount > 0) items.Add(s);
                    if (over > 0) items.Add(new RemAccount.Item { Dated = e.Time.Date, Due = e.Time.Date.AddDays(days), Receipt = e.ReceiptNo, Amount = over });
                    continue;
                }
                items.Add(new RemAccount.Item { Dated = e.Time.Date, Due = e.Time.Date.AddDays(days), Receipt = e.ReceiptNo, Amount = amt });
            }

            // The oldest due first; what was dated first among equals.
            var order = new List<KeyValuePair<int, RemAccount.Item>>();
            for (int i = 0; i < items.Count; i++) order.Add(new KeyValuePair<int, RemAccount.Item>(i, items[i]));
            order.Sort((x, y) =>
            {
                int c = x.Value.Due.CompareTo(y.Value.Due);
                if (c == 0) c = x.Value.Dated.CompareTo(y.Value.Dated);
                return c != 0 ? c : x.Key.CompareTo(y.Key);
            });
            long pay = paid;
            foreach (var kv in order)
            {
                RemAccount.Item it = kv.Value;
                long take = Math.Min(pay, it.Amount);
                it.Left = it.Amount - take;
                pay -= take;
                if (it.Left <= 0) continue;
                a.Open.Add(it);
                if (it.Overdue(today))
                {
                    a.Overdue += it.Left;
                    if (a.OldestDue == DateTime.MinValue || it.Due < a.OldestDue) a.OldestDue = it.Due;
                }
                else if (it.Due != DateTime.MinValue)
                {
                    if (a.NextDue == DateTime.MinValue || it.Due < a.NextDue) { a.NextDue = it.Due; a.NextAmount = 0; }
                    if (it.Due == a.NextDue) a.NextAmount += it.Left;
                }
                if (a.OldestUnpaid == DateTime.MinValue || it.Dated < a.OldestUnpaid) a.OldestUnpaid = it.Dated;
                int age = Math.Max(0, (today - it.Dated.Date).Days);
                a.Ageing[RemKeys.AgeBucket(age)] += it.Left;
            }
            a.DaysLate = a.OldestDue == DateTime.MinValue ? 0 : Math.Max(0, (today - a.OldestDue).Days);
            return a;
        }

        /// <summary>The totals of the accounts: what is owed and by how many, what is overdue and
        /// by how many, and the ageing.</summary>
        public static Total Sum(List<RemAccount> accounts)
        {
            var t = new Total();
            if (accounts == null) return t;
            foreach (RemAccount a in accounts)
            {
                if (a == null) continue;
                if (a.Owed > 0) { t.Owed += a.Owed; t.Customers++; }
                if (a.Overdue > 0) { t.Overdue += a.Overdue; t.OverdueCustomers++; }
                for (int i = 0; i < 4; i++) t.Ageing[i] += a.Ageing[i];
            }
            return t;
        }

        /// <summary>
        /// Does the desk's filter let the account through? <paramref name="kind"/>: "" (everyone
        /// who owes), "overdue", "promised", "over_limit", "opted_out"; <paramref name="search"/>
        /// finds by part of the name or of the phone's digits (and then also finds accounts that
        /// owe nothing); <paramref name="bucket"/> 0..3 keeps only accounts with money of that age
        /// (-1: any age).
        /// </summary>
        public static bool Matches(RemAccount a, RemProfile p, RemSettings s, string kind, string search, int bucket)
        {
            if (a == null) return false;
            string q = (search ?? "").Trim();
            if (q.Length > 0)
            {
                bool name = (a.Name ?? "").IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;
                string digits = PhoneRules.Digits(q);
                bool phone = digits.Length >= 3 && PhoneRules.Digits(a.Phone).Contains(digits);
                if (!name && !phone) return false;
            }
            switch (kind ?? "")
            {
                case "overdue": if (a.Overdue <= 0) return false; break;
                case "promised": if (p == null || !p.HasPromise) return false; break;
                case "over_limit":
                    long limit = p != null ? p.LimitOf(s) : (s != null ? s.Limit : -1);
                    if (limit < 0 || a.Balance <= limit) return false;
                    break;
                case "opted_out": if (p == null || !p.OptOut) return false; break;
                default:
                    if (q.Length == 0 && a.Owed <= 0) return false;
                    break;
            }
            if (bucket >= 0 && bucket < 4 && a.Ageing[bucket] <= 0) return false;
            return true;
        }
    }
}
