using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>Reads what the journal books besides the sales out of the shop's own ledgers, as money events:
    /// expenses, customer payments and charges that no receipt explains, supplier invoices, payments and credits,
    /// the drawer's over/short at each close, and the staff ledger. Only days from..to (whole days) count.</summary>
    public static class AccSources
    {
        static bool In(DateTime day, DateTime from, DateTime to)
        {
            return day.Date >= from.Date && day.Date <= to.Date;
        }

        static void Add(List<AccEvent> events, DateTime day, string kind, string reference, string party, string memo,
                        long amount, string debit, string credit)
        {
            if (amount == 0) return;
            events.Add(new AccEvent { Day = day.Date, Kind = kind, Ref = reference ?? "", Party = party ?? "", Memo = memo ?? "",
                                      Amount = amount, Debit = debit, Credit = credit });
        }

        /// <summary>Each expense: its expense category debited, the cash credited.</summary>
        public static void AddExpenses(List<AccEvent> events, IEnumerable<Expense> expenses, DateTime from, DateTime to)
        {
            if (expenses == null) return;
            foreach (Expense e in expenses)
            {
                if (e == null || !In(e.Time, from, to)) continue;
                string cat = Fmt.IsBlank(e.Category) ? "other" : e.Category.Trim();
                Add(events, e.Time, "expense", "", "", e.Note, Money.ToMinor(e.Amount), AccBucket.Of("exp:", cat), "cash");
            }
        }

        /// <summary>The customer ledger: a payment debits cash or card and credits the customer; a charge or a
        /// reversal that no receipt stands behind (a fee, an opening balance) goes against adjustments.
        /// Charges and reversals of receipts are left out: the receipts book them.</summary>
        public static void AddCredit(List<AccEvent> events, IEnumerable<CreditEntry> entries, DateTime from, DateTime to)
        {
            if (entries == null) return;
            foreach (CreditEntry c in entries)
            {
                if (c == null || !In(c.Time, from, to)) continue;
                long amount = Money.ToMinor(c.Amount);
                string who = c.CustomerName ?? "";
                string reference = c.ReceiptNo > 0 ? c.ReceiptNo.ToString(CultureInfo.InvariantCulture) : "";
                if (c.Type == "PAYMENT")
                    Add(events, c.Time, "credit_pay", reference, who, c.Note, amount, c.Tender == "CARD" ? "card" : "cash", "receivable");
                else if (c.ReceiptNo > 0)
                    continue;
                else if (c.Reduces)
                    Add(events, c.Time, "credit_adjust", reference, who, c.Note, amount, "adjust", "receivable");
                else
                    Add(events, c.Time, "credit_charge", reference, who, c.Note, amount, "receivable", "adjust");
            }
        }

        /// <summary>The supplier ledger: an invoice is a purchase owed, a payment pays it from the cash, a credit
        /// (a return) takes it off.</summary>
        public static void AddPayables(List<AccEvent> events, IEnumerable<PayableEntry> entries, DateTime from, DateTime to)
        {
            if (entries == null) return;
            foreach (PayableEntry p in entries)
            {
                if (p == null || !In(p.Time, from, to)) continue;
                long amount = Money.ToMinor(p.Amount);
                string who = p.SupplierName ?? "";
                if (p.Type == "INVOICE") Add(events, p.Time, "payable", "", who, p.Note, amount, "purchases", "payable");
                else if (p.Type == "CREDIT") Add(events, p.Time, "supplier_credit", "", who, p.Note, amount, "payable", "purchases");
                else Add(events, p.Time, "supplier_pay", "", who, p.Note, amount, "payable", "cash");
            }
        }

        /// <summary>The drawer at each shift close: counted less expected is cash over (or short). The drawer's other
        /// movements are the money events booked on their own (expenses, payments, advances).</summary>
        public static void AddShifts(List<AccEvent> events, IEnumerable<string[]> rows, DateTime from, DateTime to)
        {
            if (rows == null) return;
            foreach (string[] r in rows)
            {
                if (r == null || r.Length < 6 || r[1] != "CLOSE") continue;
                DateTime at = Fmt.ParseDate(r[0]);
                if (at == DateTime.MinValue || !In(at, from, to)) continue;
                decimal counted, expected;
                if (!decimal.TryParse(r[3], NumberStyles.Number, CultureInfo.InvariantCulture, out counted)) continue;
                if (!decimal.TryParse(r[5], NumberStyles.Number, CultureInfo.InvariantCulture, out expected)) continue;
                Add(events, at, "over_short", "", r.Length > 2 ? r[2] : "", r.Length > 4 ? r[4] : "",
                    Money.ToMinor(counted - expected), "cash", "over_short");
            }
        }

        /// <summary>The staff ledger: commission and adjustments owed to the person, advances and settlements paid
        /// (from the drawer, else the bank), deductions taken off wages.</summary>
        public static void AddStaff(List<AccEvent> events, IEnumerable<StaffEntry> entries, TimeZoneInfo zone, DateTime from, DateTime to)
        {
            if (entries == null) return;
            zone = zone ?? TimeZoneInfo.Local;
            foreach (StaffEntry e in entries)
            {
                if (e == null) continue;
                DateTimeOffset m = e.Moment;
                if (m == DateTimeOffset.MinValue) continue;
                DateTime day = TimeZoneInfo.ConvertTime(m, zone).Date;
                if (!In(day, from, to)) continue;
                string paid = e.Drawer ? "cash" : "bank";
                switch (e.Kind)
                {
                    case "commission": Add(events, day, "staff", e.Id, e.Name, e.Note, e.Amount, "commission", "staff"); break;
                    case "adjustment": Add(events, day, "staff", e.Id, e.Name, e.Note, e.Amount, "salaries", "staff"); break;
                    case "deduction": Add(events, day, "staff", e.Id, e.Name, e.Note, e.Amount, "staff", "salaries"); break;
                    case "advance":
                    case "settle": Add(events, day, "staff", e.Id, e.Name, e.Note, e.Amount, "staff", paid); break;
                }
            }
        }

        /// <summary>The sale records the journal books (sales, returns, voids), in time order.</summary>
        public static List<Sale> Receipts(IEnumerable<Sale> sales)
        {
            List<Sale> list = new List<Sale>();
            if (sales == null) return list;
            foreach (Sale s in sales)
                if (s != null && (s.Kind == "SALE" || s.Kind == "RETURN" || s.Kind == "VOID")) list.Add(s);
            list.Sort((a, b) => a.Time.CompareTo(b.Time));
            return list;
        }

        /// <summary>What the stock received on those days cost, minor units.</summary>
        public static long StockReceived(IEnumerable<Receiving> received, DateTime from, DateTime to)
        {
            long t = 0;
            if (received == null) return t;
            foreach (Receiving r in received)
                if (r != null && In(r.Time, from, to)) t += Money.ToMinor(r.Total);
            return t;
        }
    }
}
