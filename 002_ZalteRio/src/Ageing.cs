namespace ZalteRio
{
    /// <summary>What is owed split by how far past its due date it is (minor units). The
    /// buckets run from not yet due to the oldest; each has the text "pcd_age_" + its name.</summary>
    public class Ageing
    {
        /// <summary>Not yet due, 1-30, 31-60, 61-90 and over 90 days past due.</summary>
        public static readonly string[] Buckets = { "current", "1_30", "31_60", "61_90", "over_90" };

        public readonly long[] Totals = new long[Buckets.Length];

        public long Total
        {
            get
            {
                long t = 0;
                foreach (long v in Totals) t += v;
                return t;
            }
        }

        /// <summary>The bucket of an amount this many days past its due date (0 or less: not due).</summary>
        public static int BucketOf(int daysOverdue)
        {
            if (daysOverdue <= 0) return 0;
            if (daysOverdue <= 30) return 1;
            if (daysOverdue <= 60) return 2;
            if (daysOverdue <= 90) return 3;
            return 4;
        }

        public void Add(int daysOverdue, long amount) { Totals[BucketOf(daysOverdue)] += amount; }
    }
}
