using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The VAT notes of a receipt printed again, from the files: the deposit uses the
    /// sale made (with the VAT each carried) and the plan it opened.</summary>
    public class DvtReceipt
    {
        public List<DvtUse> Uses = new List<DvtUse>();
        public InsPlan Plan;

        public List<string[]> Rows(long saleVat, Func<string, string> w)
        {
            return DvtText.ReceiptRows(Uses, Plan, saleVat, w);
        }

        /// <summary>The uses among the deposits' events that <paramref name="pick"/> takes (a use
        /// given back since counts against it), and the plan.</summary>
        public static DvtReceipt FromEvents(List<DepositState> states, Func<InsDeposit, bool> pick, InsPlan plan)
        {
            DvtReceipt r = new DvtReceipt { Plan = plan };
            if (states == null) return r;
            foreach (DepositState s in states)
            {
                DvtUse u = null;
                foreach (InsDeposit e in s.Events)
                {
                    if ((e.Kind != "use" && e.Kind != "unuse") || (pick != null && !pick(e))) continue;
                    if (u == null) u = new DvtUse { Deposit = s.Id, Doc = s.Doc };
                    long sign = e.Kind == "use" ? 1 : -1;
                    u.Amount += sign * e.Amount;
                    u.Vat += sign * e.Vat;
                }
                if (u != null && u.Amount > 0) r.Uses.Add(u);
            }
            return r;
        }
    }
}
