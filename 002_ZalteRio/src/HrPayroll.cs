using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>Checks on a payroll run against the one before it.</summary>
    public static class HrPayroll
    {
        /// <summary>A person whose net moved by more than the threshold.</summary>
        public class VarianceRow
        {
            public string Staff = "";
            public string Name = "";
            public long Before, Now;
            /// <summary>The change in percent of the earlier net (100 for someone new).</summary>
            public decimal Pct;
        }

        /// <summary>Everyone whose net differs from the previous run by more than pct percent,
        /// biggest change first. No previous run, no rows.</summary>
        public static List<VarianceRow> Variance(HrRun run, HrRun previous, decimal pct)
        {
            var rows = new List<VarianceRow>();
            if (run == null || previous == null || pct <= 0) return rows;
            foreach (PayLine l in run.Lines)
            {
                PayLine p = previous.LineOf(l.Staff);
                long before = p == null ? 0 : p.Net;
                decimal change = before == 0 ? (l.Net == 0 ? 0m : 100m) : Math.Abs(l.Net - before) * 100m / Math.Abs(before);
                if (change > pct) rows.Add(new VarianceRow { Staff = l.Staff, Name = l.Name, Before = before, Now = l.Net, Pct = change });
            }
            rows.Sort((a, b) => b.Pct.CompareTo(a.Pct));
            return rows;
        }
    }
}
