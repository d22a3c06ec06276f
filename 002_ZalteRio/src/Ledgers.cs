using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The books kept as lines: the customers' credit ledger (credit.tsv: CHARGE adds
    /// to what a customer owes; PAYMENT, VOID and RETURN take from it), what the shop owes its
    /// suppliers (payables.tsv: INVOICE adds, PAYMENT takes) and the expenses.</summary>
    public static class Ledgers
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        #region Customers

        /// <summary>One customer's lines, oldest first.</summary>
        public static List<CreditEntry> CreditFor(IEnumerable<CreditEntry> all, string customerId)
        {
            List<CreditEntry> list = new List<CreditEntry>();
            if (all == null || string.IsNullOrEmpty(customerId)) return list;
            foreach (CreditEntry e in all)
                if (e != null && e.CustomerId == customerId) list.Add(e);
            list.Sort((a, b) => a.Time.CompareTo(b.Time));
            return list;
        }

        /// <summary>What one customer owes: the charges less everything that reduces them.</summary>
        public static decimal CustomerBalance(IEnumerable<CreditEntry> all, string customerId)
        {
            decimal b = 0m;
            if (all == null || string.IsNullOrEmpty(customerId)) return 0m;
            foreach (CreditEntry e in all)
                if (e != null && e.CustomerId == customerId) b += e.Signed;
            return b;
        }

        /// <summary>Every customer with the balance the ledger gives them set on it, and their
        /// last activity (the time of their latest line; MinValue when they have none).</summary>
        public static List<Customer> CustomersWithBalances(IEnumerable<Customer> customers, IEnumerable<CreditEntry> all)
        {
            Dictionary<string, decimal> bal = new Dictionary<string, decimal>(StringComparer.Ordinal);
            Dictionary<string, DateTime> last = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            if (all != null)
                foreach (CreditEntry e in all)
                {
                    if (e == null) continue;
                    decimal b; bal.TryGetValue(e.CustomerId ?? "", out b);
                    bal[e.CustomerId ?? ""] = b + e.Signed;
                    DateTime t;
                    if (!last.TryGetValue(e.CustomerId ?? "", out t) || e.Time > t) last[e.CustomerId ?? ""] = e.Time;
                }
            List<Customer> list = new List<Customer>();
            if (customers == null) return list;
            foreach (Customer c in customers)
            {
                if (c == null) continue;
                decimal b; bal.TryGetValue(c.Id ?? "", out b);
                c.Balance = b;
                DateTime t;
                c.LastActivity = last.TryGetValue(c.Id ?? "", out t) ? t : DateTime.MinValue;
                list.Add(c);
            }
            return list;
        }

        /// <summary>The CHARGE lines of a receipt for a customer, added up.</summary>
        static decimal Sum(IEnumerable<CreditEntry> all, string type, int receiptNo, string customerId)
        {
            decimal s = 0m;
            if (all == null) return 0m;
            foreach (CreditEntry e in all)
                if (e != null && e.Type == type && e.ReceiptNo == receiptNo && (customerId == null || e.CustomerId == customerId))
                    s += e.Amount;
            return s;
        }

        static bool Has(IEnumerable<CreditEntry> all, string type, int receiptNo)
        {
            if (all == null) return false;
            foreach (CreditEntry e in all)
                if (e != null && e.Type == type && e.ReceiptNo == receiptNo) return true;
            return false;
        }

        static string NameOn(IEnumerable<CreditEntry> all, int receiptNo, string customerId)
        {
            if (all != null)
                foreach (CreditEntry e in all)
                    if (e != null && e.Type == "CHARGE" && e.ReceiptNo == receiptNo && e.CustomerId == customerId) return e.CustomerName ?? "";
            return "";
        }

        /// <summary>The line that takes a voided credit sale off the customer's account: what
        /// its charges come to less what was already reversed; null when nothing is left (no
        /// charge, or reversed already).</summary>
        public static CreditEntry VoidReversal(IEnumerable<CreditEntry> all, int receiptNo, string customerId, DateTime now)
        {
            if (receiptNo <= 0 || string.IsNullOrEmpty(customerId)) return null;
            decimal charged = Sum(all, "CHARGE", receiptNo, customerId);
            decimal reversed = Sum(all, "VOID", receiptNo, customerId);
            decimal left = charged - reversed;
            if (left <= 0m) return null;
            CreditEntry e = new CreditEntry();
            e.Time = now;
            e.Type = "VOID";
            e.CustomerId = customerId;
            e.CustomerName = NameOn(all, receiptNo, customerId);
            e.Amount = left;
            e.ReceiptNo = receiptNo;
            e.Note = "void #" + receiptNo.ToString(Inv);
            return e;
        }

        /// <summary>The line a credit refund books: the return's amount, no more than what is
        /// left of the original's charge (its earlier returns and a void counted); null when the
        /// return is booked already or nothing is left to take back.</summary>
        public static CreditEntry ReturnCredit(IEnumerable<CreditEntry> all, int returnNo, int originalNo, string customerId,
                                               string customerName, decimal amount, DateTime now)
        {
            if (amount <= 0m || string.IsNullOrEmpty(customerId)) return null;
            if (returnNo > 0 && Has(all, "RETURN", returnNo)) return null;
            decimal charged = Sum(all, "CHARGE", originalNo, customerId);
            decimal back = Sum(all, "VOID", originalNo, customerId);
            string link = originalNo.ToString(Inv);
            if (all != null)
                foreach (CreditEntry e in all)
                    if (e != null && e.Type == "RETURN" && e.CustomerId == customerId && ReturnOf(e) == link) back += e.Amount;
            decimal left = charged - back;
            if (charged > 0m) amount = Math.Min(amount, left);
            if (amount <= 0m) return null;
            CreditEntry r = new CreditEntry();
            r.Time = now;
            r.Type = "RETURN";
            r.CustomerId = customerId;
            r.CustomerName = customerName ?? "";
            r.Amount = amount;
            r.ReceiptNo = returnNo;
            r.Link = link;
            r.Note = "return of #" + link;
            return r;
        }

        /// <summary>The receipt a RETURN line returns against: its link, else the number in
        /// its note ("return of #57"); the link is not carried by every writer of the line.</summary>
        static string ReturnOf(CreditEntry e)
        {
            if (!string.IsNullOrEmpty(e.Link)) return e.Link.Trim();
            string note = e.Note ?? "";
            const string mark = "return of #";
            int at = note.IndexOf(mark, StringComparison.Ordinal);
            if (at < 0) return "";
            int i = at + mark.Length, j = i;
            while (j < note.Length && char.IsDigit(note[j])) j++;
            return note.Substring(i, j - i);
        }

        static bool Own(Sale s, string till)
        {
            // Receipts another till sent in book their credit on that till.
            if (s.Stamp == null || !s.Stamp.IsSet) return string.IsNullOrEmpty(s.Till);
            return s.Stamp.Till == till;
        }

        /// <summary>The charges this till's credit sales call for and the ledger lacks (a sale
        /// voided since needs none).</summary>
        public static List<CreditEntry> MissingCharges(IEnumerable<Sale> sales, IEnumerable<CreditEntry> book, string till, DateTime now)
        {
            List<CreditEntry> list = new List<CreditEntry>();
            if (sales == null) return list;
            List<Sale> all = new List<Sale>(sales);
            HashSet<int> voided = new HashSet<int>();
            foreach (Sale s in all) if (s.Kind == "VOID") voided.Add(s.ReceiptNo);
            foreach (Sale s in all)
            {
                if (s.Kind != "SALE" || s.Tender != "CREDIT" || string.IsNullOrEmpty(s.CustomerId) || s.ReceiptNo <= 0) continue;
                if (!Own(s, till) || voided.Contains(s.ReceiptNo) || Has(book, "CHARGE", s.ReceiptNo)) continue;
                CreditEntry e = new CreditEntry();
                e.Time = now;
                e.Type = "CHARGE";
                e.CustomerId = s.CustomerId;
                e.CustomerName = s.CustomerName ?? "";
                e.Amount = s.Total < 0m ? 0m : s.Total;
                e.ReceiptNo = s.ReceiptNo;
                e.Note = "";
                list.Add(e);
            }
            return list;
        }

        /// <summary>The reversals this till's voids of credit sales call for and the ledger
        /// lacks: the charge is on the book but not taken back.</summary>
        public static List<CreditEntry> MissingVoidReversals(IEnumerable<Sale> sales, IEnumerable<CreditEntry> book, string till, DateTime now)
        {
            List<CreditEntry> list = new List<CreditEntry>();
            if (sales == null) return list;
            foreach (Sale v in sales)
            {
                if (v.Kind != "VOID" || v.Tender != "CREDIT" || string.IsNullOrEmpty(v.CustomerId) || v.ReceiptNo <= 0) continue;
                if (!Own(v, till) || Has(book, "VOID", v.ReceiptNo)) continue;
                CreditEntry e = VoidReversal(book, v.ReceiptNo, v.CustomerId, now);
                if (e != null)
                {
                    if (e.CustomerName.Length == 0) e.CustomerName = v.CustomerName ?? "";
                    list.Add(e);
                }
            }
            return list;
        }

        /// <summary>A ledger line as a statement shows it.</summary>
        public static string Describe(CreditEntry e)
        {
            if (e == null) return "";
            string no = e.ReceiptNo > 0 ? e.ReceiptNo.ToString(Inv) : "";
            string text;
            switch (e.Type)
            {
                case "CHARGE":
                    text = no.Length > 0 ? L.T("ldg_charge", no) : L.T("ldg_charge_plain");
                    break;
                case "PAYMENT":
                    text = L.T("ldg_payment") + (e.Tender == "CARD" ? " (" + L.T("ldg_card") + ")" : "");
                    break;
                case "VOID":
                    text = L.T("ldg_void", no);
                    break;
                case "RETURN":
                    text = L.T("ldg_return", no, ReturnOf(e));
                    break;
                default:
                    text = e.Type ?? "";
                    break;
            }
            string note = (e.Note ?? "").Trim();
            // The notes this class writes itself say the same as the text.
            if (note.Length > 0 && !note.StartsWith("void #", StringComparison.Ordinal) && !note.StartsWith("return of #", StringComparison.Ordinal))
                text += " — " + note;
            return text;
        }
        #endregion

        #region Suppliers and expenses

        /// <summary>Supplier id to what the shop owes it.</summary>
        public static Dictionary<string, decimal> SupplierBalances(IEnumerable<PayableEntry> all)
        {
            Dictionary<string, decimal> bal = new Dictionary<string, decimal>(StringComparer.Ordinal);
            if (all == null) return bal;
            foreach (PayableEntry e in all)
            {
                if (e == null) continue;
                decimal b; bal.TryGetValue(e.SupplierId ?? "", out b);
                bal[e.SupplierId ?? ""] = b + e.Signed;
            }
            return bal;
        }

        /// <summary>What the shop owes all its suppliers together (a supplier it has overpaid
        /// does not lower it).</summary>
        public static decimal TotalOwedToSuppliers(IEnumerable<PayableEntry> all)
        {
            decimal t = 0m;
            foreach (decimal b in SupplierBalances(all).Values) if (b > 0m) t += b;
            return t;
        }

        /// <summary>The expenses booked on the days from <paramref name="from"/> to
        /// <paramref name="to"/>, both included.</summary>
        public static decimal ExpensesBetween(IEnumerable<Expense> all, DateTime from, DateTime to)
        {
            decimal t = 0m;
            if (all == null) return 0m;
            foreach (Expense e in all)
                if (e != null && e.Time.Date >= from.Date && e.Time.Date <= to.Date) t += e.Amount;
            return t;
        }
        #endregion
    }
}
