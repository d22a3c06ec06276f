using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// What the till asks of a credit sale paid in parts: a down payment and how it was paid, the
    /// open deposits to use (deposit id → amount), and, with a count above zero, a plan of that
    /// many instalments every month or week from the first due day ("yyyy-MM-dd"), with a fixed
    /// fee and/or a mark-up in hundredths of a percent (-1 when what was typed is not a percent).
    /// Money in minor units. Token is the sale's "#receipt" once it has one.
    /// </summary>
    public class InsAsk
    {
        public string PlanId = "";
        public string Token = "";
        public long Down;
        public string DownTender = "CASH";
        public int Count;
        public string Every = "month";
        public string First = "";
        public long FeeFixed;
        public long FeePct;
        public List<KeyValuePair<string, long>> Deposits = new List<KeyValuePair<string, long>>();

        public long DepositTotal
        {
            get
            {
                long t = 0;
                foreach (KeyValuePair<string, long> d in Deposits) t += d.Value;
                return t;
            }
        }
    }
}
