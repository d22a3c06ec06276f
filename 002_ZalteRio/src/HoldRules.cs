using System;

namespace ZalteRio
{
    /// <summary>The verdicts of holds between linked tills, taken on the main till against
    /// its own books: a credit sale against the customer's credit limit (what is owed and
    /// what other tills hold already counting), a points payment against the points still
    /// free.</summary>
    public static class HoldRules
    {
        /// <summary>A credit hold of <paramref name="amount"/> (minor units). Without a credit
        /// book (<paramref name="cr"/> null) it is allowed. Otherwise the credit book's limit
        /// check decides against the customer's own limit (<paramref name="limit"/>; below zero
        /// the shop's limit in <paramref name="cr"/> stands, and only when that is unset too is
        /// there no limit): "ok", "warn" (allowed only when the cashier chose to go on, marked
        /// Override) or "block".</summary>
        public static HoldReply Credit(RemSettings cr, long limit, long balance, long held, long amount, bool goOn)
        {
            HoldReply r = new HoldReply();
            r.Kind = "credit";
            r.Amount = amount;
            r.Used = balance + held;
            r.Limit = -1;
            if (cr == null)
            {
                r.Allowed = true;
                r.Verdict = "ok";
                return r;
            }
            RemLimitCheck check = RemLimitCheck.Of(cr, limit, balance + held, Math.Max(0L, amount));
            r.Limit = check.Limit;
            if (check.Verdict == "ok")
            {
                r.Allowed = true;
                r.Verdict = "ok";
            }
            else if (check.Refused)
            {
                r.Allowed = false;
                r.Verdict = "block";
            }
            else if (goOn)
            {
                r.Allowed = true;
                r.Override = true;
                r.Verdict = "warn";
            }
            else
            {
                r.Allowed = false;
                r.Verdict = "warn";
            }
            return r;
        }

        /// <summary>A points hold: allowed while the balance less what other holds keep covers
        /// it, else "short" with what is free.</summary>
        public static HoldReply Points(long balance, long held, long points)
        {
            HoldReply r = new HoldReply();
            r.Kind = "points";
            r.Amount = points;
            r.Used = held;
            long free = balance - held;
            r.Available = Math.Max(0L, free);
            if (points <= free)
            {
                r.Allowed = true;
                r.Verdict = "ok";
            }
            else
            {
                r.Allowed = false;
                r.Verdict = "short";
            }
            return r;
        }
    }
}
