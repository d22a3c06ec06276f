using System;

namespace ZalteRio
{
    /// <summary>
    /// One customer's place in the credit book: their own limit and terms (-1 = the shop's),
    /// the language of their messages ("" = the shop's), whether they want no reminders, a
    /// promise to pay (a day and an amount, 0 = everything owed), a snooze, and the reminders
    /// sent so far (the channel and day of the last, how many since the account was last clear).
    /// Saved whole on every change (see <see cref="RemFile.ProfileLine"/>); the latest line wins.
    /// </summary>
    public class RemProfile
    {
        public string Customer = "";
        public long Limit = -1;
        public int Days = -1;
        public string Lang = "";
        public bool OptOut;
        /// <summary>The day the customer promised to pay ("yyyy-MM-dd"); "" for none.</summary>
        public string PromiseDay = "";
        public long PromiseAmount;
        /// <summary>No reminder before this day ("yyyy-MM-dd"); "" for none.</summary>
        public string SnoozeUntil = "";
        /// <summary>How the last reminder went ("whatsapp", "queue"...); "" when none was sent.</summary>
        public string Last = "";
        public DateTime LastDate = DateTime.MinValue;
        /// <summary>Reminders sent since the account was last clear of overdue money.</summary>
        public int Count;
        /// <summary>When the profile's line was written (ISO stamp; set when it is read back).</summary>
        public string At = "";

        /// <summary>The limit in force: the customer's own, else the shop's (-1 = none).</summary>
        public long LimitOf(RemSettings s) { return Limit >= 0 ? Limit : (s != null ? s.Limit : -1); }

        /// <summary>The terms in force: the customer's own days, else the shop's.</summary>
        public int DaysOf(RemSettings s) { return Days >= 0 ? Days : (s != null ? s.Days : 30); }

        public bool HasPromise { get { return !string.IsNullOrEmpty(PromiseDay); } }

        public RemProfile Copy() { return (RemProfile)MemberwiseClone(); }
    }
}
