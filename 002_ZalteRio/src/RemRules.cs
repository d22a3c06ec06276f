using System;

namespace ZalteRio
{
    /// <summary>
    /// What the desk may do with a customer's promise and with a reminder on the list. Each rule
    /// changes the profile or the reminder it is given and returns null, or returns the text key
    /// of the reason it refused and changes nothing.
    /// </summary>
    public static class RemRules
    {
        /// <summary>Days a snooze lasts when no day is given.</summary>
        public const int SnoozeDays = 3;
        /// <summary>The furthest a promise may reach.</summary>
        public const int PromiseMaxDays = 90;

        /// <summary>A promise to pay <paramref name="amount"/> (0 = everything owed) on
        /// <paramref name="day"/>: the day must be today or later (within 90 days), the customer
        /// must owe something and the amount must not be more than that. It ends any snooze.</summary>
        public static string Promise(RemProfile p, RemAccount acc, DateTime today, string day, long amount)
        {
            if (p == null || acc == null) return "rem_not_found";
            DateTime d = Fmt.ParseDate(day);
            if (d == DateTime.MinValue) return "rem_promise_bad_day";
            if (d.Date < today.Date) return "rem_promise_past";
            if (d.Date > today.Date.AddDays(PromiseMaxDays)) return "rem_promise_far";
            if (acc.Owed <= 0) return "rem_promise_nothing";
            if (amount < 0 || amount > acc.Owed) return "rem_promise_amount";
            p.PromiseDay = Fmt.Date(d.Date);
            p.PromiseAmount = amount;
            p.SnoozeUntil = "";
            return null;
        }

        /// <summary>
        /// The answer to an open reminder: "sent" (the message went out), "snooze" (not before
        /// <paramref name="until"/>, by default in three days), "promise" (the customer promised
        /// to pay on <paramref name="until"/>, <paramref name="amount"/> 0 = all) or "skip" (not
        /// this one). A reminder already answered cannot be answered again.
        /// </summary>
        public static string Apply(RemQueueEntry e, RemProfile p, RemAccount acc, string outcome, DateTime today,
                                   string until, long amount, string by, string at)
        {
            if (e == null || p == null) return "rem_not_found";
            if (e.State != "open") return "rem_invalid";
            switch (outcome)
            {
                case "sent":
                    Sent(p, today, "whatsapp", e);
                    break;
                case "snooze":
                {
                    DateTime d = Fmt.ParseDate(until);
                    if (d == DateTime.MinValue) d = today.Date.AddDays(SnoozeDays);
                    if (d.Date <= today.Date) return "rem_snooze_past";
                    if (d.Date > today.Date.AddDays(PromiseMaxDays)) return "rem_promise_far";
                    e.Until = Fmt.Date(d.Date);
                    p.SnoozeUntil = e.Until;
                    break;
                }
                case "promise":
                {
                    string why = Promise(p, acc, today, until, amount);
                    if (why != null) return why;
                    e.Until = p.PromiseDay;
                    break;
                }
                case "skip":
                    break;
                default:
                    return "rem_invalid";
            }
            e.State = outcome;
            e.By = by ?? "";
            e.At = at ?? "";
            return null;
        }

        /// <summary>A reminder went out to the customer by <paramref name="channel"/>: it counts
        /// towards the most reminders and starts the days until the next one.</summary>
        public static void Sent(RemProfile p, DateTime today, string channel, RemQueueEntry e)
        {
            if (p == null) return;
            p.Last = string.IsNullOrEmpty(channel) ? "whatsapp" : channel;
            p.LastDate = today.Date;
            if (e == null || e.Stage == "overdue") p.Count++;
            p.SnoozeUntil = "";
        }
    }
}
