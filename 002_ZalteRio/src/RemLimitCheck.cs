using System;

namespace ZalteRio
{
    /// <summary>What the credit limit says about a sale on account: what the customer would owe
    /// after it, the limit in force (the customer's own, else the shop's; -1 for none) and the
    /// verdict: "ok", "warn" (over the limit, the cashier may go on) or "block" (refused).</summary>
    public class RemLimitCheck
    {
        public string Verdict = "ok";
        public bool Refused;
        public long After;
        public long Limit = -1;

        /// <summary>The check for a sale adding <paramref name="adds"/> to <paramref name="owed"/>,
        /// with the customer's own limit <paramref name="limit"/> (below zero: the shop's).</summary>
        public static RemLimitCheck Of(RemSettings s, long limit, long owed, long adds)
        {
            var c = new RemLimitCheck();
            c.Limit = limit >= 0 ? limit : (s != null ? s.Limit : -1);
            c.After = owed + Math.Max(0, adds);
            // No limit, or a sale that adds nothing, always goes.
            if (c.Limit < 0 || adds <= 0 || c.After <= c.Limit) return c;
            c.Refused = s != null && s.Block;
            c.Verdict = c.Refused ? "block" : "warn";
            return c;
        }
    }
}
