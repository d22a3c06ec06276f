using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>Supplier ageing from the payables ledger.</summary>
    public static class DeskAgeing
    {
        /// <summary>
        /// What each supplier is owed, by age: payments and credits settle the oldest invoices
        /// first; what is left of each invoice falls due its supplier's terms (else the general
        /// terms) after the invoice and is aged against today. Suppliers owed nothing (or owing
        /// the shop) are left out; the rest come largest first.
        /// </summary>
        public static List<SupplierAgeing> Of(List<PayableEntry> payables, ProcSettings s, DateTime today)
        {
            if (s == null) s = new ProcSettings();
            var bySup = new Dictionary<string, List<PayableEntry>>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (PayableEntry e in payables ?? new List<PayableEntry>())
            {
                if (e == null) continue;
                string key = e.SupplierId.Length > 0 ? e.SupplierId : "name:" + e.SupplierName;
                List<PayableEntry> l;
                if (!bySup.TryGetValue(key, out l)) { l = new List<PayableEntry>(); bySup[key] = l; order.Add(key); }
                l.Add(e);
            }
            var rows = new List<SupplierAgeing>();
            foreach (string key in order)
            {
                List<PayableEntry> list = bySup[key];
                list.Sort(delegate(PayableEntry a, PayableEntry b) { return a.Time.CompareTo(b.Time); });
                var open = new List<KeyValuePair<DateTime, long>>();
                long paid = 0;
                string name = "", id = "";
                foreach (PayableEntry e in list)
                {
                    if (e.SupplierName.Length > 0) name = e.SupplierName;
                    id = e.SupplierId;
                    long amt = Money.ToMinor(Math.Abs(e.Amount));
                    if (e.Reduces) paid += amt;
                    else open.Add(new KeyValuePair<DateTime, long>(e.Time, amt));
                }
                var row = new SupplierAgeing { Id = id, Name = name.Length > 0 ? name : id };
                int terms = s.TermsFor(id);
                foreach (KeyValuePair<DateTime, long> inv in open)
                {
                    long left = inv.Value;
                    long take = Math.Min(paid, left);
                    paid -= take;
                    left -= take;
                    if (left <= 0) continue;
                    DateTime due = inv.Key.Date.AddDays(terms);
                    row.Ageing.Add((today.Date - due).Days, left);
                }
                if (row.Ageing.Total > 0) rows.Add(row);
            }
            rows.Sort(delegate(SupplierAgeing a, SupplierAgeing b)
            {
                int c = b.Ageing.Total.CompareTo(a.Ageing.Total);
                return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return rows;
        }
    }
}
