using System;

namespace ZalteRio
{
    /// <summary>The credit book's fixed keys: the ageing buckets (days since an open item was
    /// dated: up to 30, 31–60, 61–90, over 90), the stages and tones of reminders and the
    /// states of a reminder on the list.</summary>
    public static class RemKeys
    {
        public static readonly string[] AgeKeys = { "rem_age_current", "rem_age_30", "rem_age_60", "rem_age_90" };
        public static readonly string[] Stages = { "before", "due", "overdue" };
        public static readonly string[] Tones = { "friendly", "firm", "final" };
        public static readonly string[] States = { "open", "sent", "snooze", "promise", "skip" };

        /// <summary>The ageing bucket of an item <paramref name="days"/> old (0..3).</summary>
        public static int AgeBucket(int days)
        {
            if (days <= 30) return 0;
            if (days <= 60) return 1;
            if (days <= 90) return 2;
            return 3;
        }
    }
}
