using System;

namespace ZalteRio
{
    /// <summary>One line of the delivery-promise audit (delivery-audit.txt): when the promise
    /// changed, on which order (its number and its own stamp, which tells apart orders that share
    /// a number), by whom, what was done ("set", "move", "clear"), from which promise to which
    /// (promise keys, "" for none) and on which till.</summary>
    public class PromiseAuditEntry
    {
        public DateTimeOffset When;
        public string Order = "";
        /// <summary>The order's own stamp, not the time of the change.</summary>
        public string At = "";
        public string By = "";
        public string Action = "";
        public string From = "";
        public string To = "";
        public string Till = "";
        public string TillId = "";

        /// <summary>The audit line of one change made to an order's promise.</summary>
        public static PromiseAuditEntry Of(PromiseChange c, string order, string orderAt, string till, string tillId)
        {
            var e = new PromiseAuditEntry
            {
                Order = order ?? "", At = orderAt ?? "", Till = till ?? "", TillId = tillId ?? ""
            };
            // A missing change still gives a line for the order, with no time and no action.
            if (c == null) { e.When = DateTimeOffset.MinValue; return e; }
            e.When = c.When;
            e.By = c.By ?? "";
            e.Action = c.Action ?? "";
            e.From = c.From ?? "";
            e.To = c.To ?? "";
            return e;
        }
    }
}
