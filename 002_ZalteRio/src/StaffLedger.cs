using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// One person's account in the staff ledger: the entries in order with the running
    /// balance after each, and the totals by kind. A negative balance means the person owes
    /// the shop.
    /// </summary>
    public class StaffLedger
    {
        public string Staff = "";
        public string Name = "";
        public List<KeyValuePair<StaffEntry, long>> Lines = new List<KeyValuePair<StaffEntry, long>>();
        public long Advances, Deductions, Commission, Adjustments, Settled, Balance;

        public static StaffLedger Of(string staffId, string name, List<StaffEntry> all)
        {
            var b = new StaffLedger { Staff = staffId ?? "", Name = name ?? "" };
            var mine = new List<StaffEntry>();
            if (all != null) foreach (StaffEntry e in all) if (e.Staff == b.Staff) mine.Add(e);
            // stable by moment, so entries at the same moment keep the file's order
            var order = new List<KeyValuePair<int, StaffEntry>>();
            for (int i = 0; i < mine.Count; i++) order.Add(new KeyValuePair<int, StaffEntry>(i, mine[i]));
            order.Sort((x, y) => { int c = x.Value.Moment.CompareTo(y.Value.Moment); return c != 0 ? c : x.Key.CompareTo(y.Key); });
            foreach (var kv in order)
            {
                StaffEntry e = kv.Value;
                switch (e.Kind)
                {
                    case "advance": b.Advances += e.Amount; break;
                    case "deduction": b.Deductions += e.Amount; break;
                    case "commission": b.Commission += e.Amount; break;
                    case "adjustment": b.Adjustments += e.Amount; break;
                    case "settle": b.Settled += e.Amount; break;
                }
                b.Balance += e.Signed;
                b.Lines.Add(new KeyValuePair<StaffEntry, long>(e, b.Balance));
            }
            return b;
        }

        /// <summary>"" when the entry may be posted, else the text key of why not: an unknown kind,
        /// no person, a zero amount (or a negative one other than an adjustment), commission
        /// already posted for the same person and period, or an entry already in the ledger.</summary>
        public static string Check(StaffEntry e, List<StaffEntry> all)
        {
            if (e == null || !StaffEntry.KnownKind(e.Kind)) return "stf_err_kind";
            if (e.Staff.Length == 0) return "stf_pick_person";
            if (e.Amount == 0 || (e.Amount < 0 && e.Kind != "adjustment")) return "stf_err_amount";
            if (all != null)
                foreach (StaffEntry x in all)
                {
                    if (x.Id == e.Id) return "stf_err_posted";
                    if (e.Kind == "commission" && e.Period.Length > 0 && x.Kind == "commission"
                        && x.Staff == e.Staff && x.Period == e.Period) return "stf_err_posted";
                }
            return "";
        }
    }
}
