using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Commission over a period: one row per person who sold, with the receipts, sales, the
    /// commission base and the commission, and the totals. A sale is credited to the seller
    /// picked at the till, else to the staff member whose login rang it up. A void or a return
    /// goes back to whoever was credited with the original sale and takes its commission back.
    /// </summary>
    public class CommissionReport
    {
        public DateTime From, To;
        public List<CommissionRow> Rows = new List<CommissionRow>();
        public int Receipts;
        public long Sales, Base, Commission;

        /// <summary>Works the report out. <paramref name="sales"/> are the period's records;
        /// <paramref name="earlier"/> may hold older sales, only used to find the original of a
        /// void or return. Without clawback a void or return changes the sales but not the commission.</summary>
        public static CommissionReport Build(List<Sale> sales, List<Sale> earlier, CommissionRules rules,
            List<StaffMember> staff, List<User> users, DateTime from, DateTime to, bool clawback)
        {
            var rep = new CommissionReport { From = from.Date, To = to.Date };
            var originals = new Dictionary<int, Sale>();
            foreach (var pool in new[] { earlier, sales })
                if (pool != null)
                    foreach (Sale s in pool) if (s.Kind == "SALE") originals[s.ReceiptNo] = s;

            var rows = new Dictionary<string, CommissionRow>(StringComparer.Ordinal);
            var credited = new List<KeyValuePair<Sale, CommissionRow>>();
            foreach (Sale s in sales)
            {
                if (s.Time.Date < rep.From || s.Time.Date > rep.To) continue;
                Sale basis = s;
                if (s.Kind != "SALE")
                {
                    Sale o;
                    int no = s.Kind == "VOID" ? s.ReceiptNo : s.RefNo;
                    if (originals.TryGetValue(no, out o)) basis = o;
                }
                CommissionRow row = RowOf(basis, staff, users, rows);
                credited.Add(new KeyValuePair<Sale, CommissionRow>(s, row));
                long v = Money.ToMinor(s.Total);
                row.Sales += v;
                if (s.Kind == "SALE") row.Receipts++;
                else if (s.Kind == "VOID") row.Receipts--;
            }

            foreach (var kv in credited)
            {
                Sale s = kv.Key;
                CommissionRow row = kv.Value;
                var line = new CommissionRow.Receipt { Time = s.Time, No = s.ReceiptNo, Kind = s.Kind, Sales = Money.ToMinor(s.Total) };
                if (!row.Unassigned && (s.Kind == "SALE" || clawback))
                {
                    StaffMember m = StaffMember.Find(staff, row.Staff);
                    decimal personPct = rules.PctFor(m, row.Sales);
                    decimal baseSum = 0m, comm = 0m;
                    decimal linesTotal = 0m;
                    foreach (SaleLine l in s.Lines) linesTotal += l.Total;
                    foreach (SaleLine l in s.Lines)
                    {
                        decimal b;
                        if (rules.Discounts == "before") b = l.Gross;
                        else b = l.Total - (linesTotal != 0m ? s.Discount * l.Total / linesTotal : 0m);
                        decimal pct = rules.LinePct(l.ProductId, l.Category, personPct);
                        if (pct <= 0m) continue;
                        baseSum += b;
                        comm += b * pct / 100m;
                    }
                    line.Base = Money.ToMinor(baseSum);
                    line.Commission = Money.ToMinor(comm);
                }
                row.Base += line.Base;
                row.Commission += line.Commission;
                row.Lines.Add(line);
            }

            foreach (CommissionRow r in rows.Values)
            {
                rep.Rows.Add(r);
                rep.Receipts += r.Receipts;
                rep.Sales += r.Sales;
                rep.Base += r.Base;
                rep.Commission += r.Commission;
            }
            // people first, by name; the unassigned cashiers after them
            rep.Rows.Sort((a, b) => a.Unassigned != b.Unassigned ? a.Unassigned.CompareTo(b.Unassigned)
                : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            return rep;
        }

        static CommissionRow RowOf(Sale s, List<StaffMember> staff, List<User> users, Dictionary<string, CommissionRow> rows)
        {
            StaffMember m = null;
            if (!string.IsNullOrEmpty(s.Seller)) m = StaffMember.Find(staff, s.Seller);
            if (m == null && string.IsNullOrEmpty(s.Seller))
            {
                User u = users == null ? null : users.Find(x => x.Name == s.Cashier);
                if (u != null) m = staff.Find(x => x.UserId.Length > 0 && x.UserId == u.Id);
            }
            string key;
            CommissionRow row;
            if (m != null) key = "s:" + m.Id;
            else if (!string.IsNullOrEmpty(s.Seller)) key = "s:" + s.Seller;
            else key = "c:" + (s.Cashier ?? "");
            if (rows.TryGetValue(key, out row)) return row;
            if (m != null) row = new CommissionRow { Staff = m.Id, Name = m.Name };
            else if (!string.IsNullOrEmpty(s.Seller))
                row = new CommissionRow { Staff = s.Seller, Name = string.IsNullOrEmpty(s.SellerName) ? s.Seller : s.SellerName };
            else row = new CommissionRow { Name = s.Cashier ?? "", Unassigned = true };
            rows[key] = row;
            return row;
        }
    }
}
