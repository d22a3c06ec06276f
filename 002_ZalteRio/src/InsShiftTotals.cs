using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The instalments money of a shift, for the Z report, by tender, in minor units: down
    /// payments taken at sales on a plan, instalment payments at the desk, deposits taken and paid
    /// back, and credit paid back to customers. <see cref="Rows"/> gives the non-zero lines as
    /// (text key, amount); the cloud's shift row carries the same keys under "ins".
    /// </summary>
    public class InsShiftTotals
    {
        public static readonly string[] Keys =
        {
            "ins_z_down_cash", "ins_z_down_card", "ins_z_paid_cash", "ins_z_paid_card",
            "ins_z_dep_in_cash", "ins_z_dep_in_card", "ins_z_dep_out_cash", "ins_z_dep_out_card",
            "ins_z_back_cash", "ins_z_back_card"
        };

        private readonly Dictionary<string, long> _sums = new Dictionary<string, long>(StringComparer.Ordinal);

        public long this[string key]
        {
            get { long v; return key != null && _sums.TryGetValue(key, out v) ? v : 0; }
        }

        public void Add(string key, long amount)
        {
            if (amount == 0 || Array.IndexOf(Keys, key) < 0) return;
            _sums[key] = this[key] + amount;
        }

        /// <summary>The lines with an amount, in the report's order.</summary>
        public IEnumerable<KeyValuePair<string, long>> Rows()
        {
            foreach (string k in Keys)
            {
                long v = this[k];
                if (v != 0) yield return new KeyValuePair<string, long>(k, v);
            }
        }

        /// <summary>The totals between two moments. <paramref name="till"/>, when given, keeps
        /// only the ledger lines this till stamped.</summary>
        public static InsShiftTotals Of(List<CreditEntry> ledger, List<InsDeposit> events, DateTime from, DateTime to, string till)
        {
            InsShiftTotals t = new InsShiftTotals();
            if (ledger != null)
                foreach (CreditEntry e in ledger)
                {
                    if (e == null || e.Time < from || e.Time > to) continue;
                    if (!string.IsNullOrEmpty(till) && (e.Stamp == null || e.Stamp.Till != till)) continue;
                    string side = e.Tender == "CARD" ? "card" : e.Tender == "CASH" ? "cash" : null;
                    if (side == null) continue;
                    long amt = Money.ToMinor(e.Amount);
                    string link = e.Link ?? "";
                    if (e.Type == "PAYMENT" && InsLink.Get(link, "s").Length > 0 && InsLink.Get(link, "d").Length == 0) t.Add("ins_z_down_" + side, amt);
                    else if (e.Type == "PAYMENT" && link == "i") t.Add("ins_z_paid_" + side, amt);
                    else if (e.Type == "CHARGE" && link == "r") t.Add("ins_z_back_" + side, amt);
                }
            if (events != null)
                foreach (InsDeposit d in events)
                {
                    if (d == null) continue;
                    DateTimeOffset at = d.Moment;
                    if (at == DateTimeOffset.MinValue) continue;
                    DateTime local = Stamps.Local(at);
                    if (local < from || local > to) continue;
                    string side = d.Tender == "CARD" ? "card" : "cash";
                    if (d.Kind == "take") t.Add("ins_z_dep_in_" + side, d.Amount);
                    else if (d.Kind == "refund") t.Add("ins_z_dep_out_" + side, d.Amount);
                }
            return t;
        }

        /// <summary>The totals the cloud's shift row carries ("ins": { key: minor units }); null or
        /// anything else gives empty totals.</summary>
        public static InsShiftTotals FromJson(object o)
        {
            InsShiftTotals t = new InsShiftTotals();
            IDictionary<string, object> d = o as IDictionary<string, object>;
            if (d == null) return t;
            foreach (string k in Keys) t.Add(k, JsonText.Long(o, k));
            return t;
        }
    }
}
