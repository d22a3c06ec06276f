using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A deposit used in a sale: which, how much, its document number and the VAT that
    /// was charged on that part of it when it was taken (0 unless it is an advance).</summary>
    public class DvtUse
    {
        public string Deposit = "";
        public string Doc = "";
        public long Amount, Vat;

        /// <summary>The uses a sale asks for (deposit id → amount), measured against the deposits
        /// as they stand before the sale; deposits not found are left out.</summary>
        public static List<DvtUse> Of(List<KeyValuePair<string, long>> asked, List<DepositState> states)
        {
            List<DvtUse> list = new List<DvtUse>();
            if (asked == null) return list;
            Dictionary<string, long[]> left = new Dictionary<string, long[]>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, long> a in asked)
            {
                DepositState s = Deposits.Find(states, a.Key);
                if (s == null || a.Value <= 0) continue;
                long[] l;
                if (!left.TryGetValue(s.Id, out l)) left[s.Id] = l = new long[] { s.Left, s.VatLeft };
                long vat = s.Advance ? DvtMath.Part(l[0], l[1], a.Value) : 0;
                l[0] -= a.Value; l[1] -= vat;
                list.Add(new DvtUse { Deposit = s.Id, Doc = s.Doc, Amount = a.Value, Vat = vat });
            }
            return list;
        }
    }
}
