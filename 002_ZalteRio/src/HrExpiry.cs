using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The expiry board: dated documents that are not archived, soonest first.</summary>
    public static class HrExpiry
    {
        public class Row
        {
            public HrDocument Doc;
            public string OwnerName = "";
            /// <summary>Days until it expires; negative once expired.</summary>
            public int DaysLeft;
        }

        /// <summary>The documents expired or due within the widest reminder window; with all, every
        /// dated document.</summary>
        public static List<Row> Board(List<HrDocument> docs, Func<string, string> ownerName, DateTime today,
            List<int> windows, bool all)
        {
            int widest = 30;
            if (windows != null) foreach (int w in windows) if (w > widest) widest = w;
            var rows = new List<Row>();
            foreach (HrDocument d in docs)
            {
                if (d.Archived) continue;
                DateTime ex = d.ExpiresDay;
                if (ex == DateTime.MinValue) continue;
                int left = (int)(ex - today.Date).TotalDays;
                if (!all && left > widest) continue;
                rows.Add(new Row { Doc = d, OwnerName = ownerName(d.Owner), DaysLeft = left });
            }
            rows.Sort((a, b) => a.DaysLeft != b.DaysLeft ? a.DaysLeft.CompareTo(b.DaysLeft)
                : string.Compare(a.OwnerName, b.OwnerName, StringComparison.CurrentCultureIgnoreCase));
            return rows;
        }
    }
}
