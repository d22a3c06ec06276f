using System;

namespace ZalteRio
{
    /// <summary>
    /// One reminder on a day's list: for which customer (name and phone as they were), the list
    /// day, the stage ("before" the due day, "due" on it, "overdue"), the tone ("friendly",
    /// "firm", "final"), the amount and the due day it is about, the language, and what became of
    /// it: State "open" until answered, then "sent", "snooze" (Until = the day), "promise" (Until
    /// = the promised day) or "skip". Broken marks a reminder for a promise that was not kept.
    /// </summary>
    public class RemQueueEntry
    {
        public string Id = "";
        public string Customer = "";
        public string Name = "";
        public string Phone = "";
        /// <summary>The list day ("yyyy-MM-dd").</summary>
        public string Day = "";
        public string Stage = "overdue";
        public string Tone = "friendly";
        public long Amount;
        /// <summary>The due day the reminder is about ("yyyy-MM-dd" or "").</summary>
        public string Due = "";
        public string Lang = "";
        public string State = "open";
        public string Until = "";
        public bool Broken;
        /// <summary>When it was answered and by whom.</summary>
        public string At = "";
        public string By = "";
    }
}
