using System;

namespace ZalteRio
{
    /// <summary>One line of a customer's credit history: when (ISO stamp) and by whom ("auto"
    /// for the daily list), what kind ("note", "promise", "reminder", "snooze", "skip", "limit",
    /// "opt_out", "broken"), a text, a day it is about ("yyyy-MM-dd" or "") and an amount.</summary>
    public class RemNote
    {
        public string Customer = "";
        public string At = "";
        public string Kind = "";
        public string Text = "";
        public string By = "";
        public string Day = "";
        public long Amount;

        /// <summary>When it was written, as local time; DateTime.MinValue when unknown.</summary>
        public DateTime Moment
        {
            get { DateTimeOffset m; return Stamps.TryParseIso(At, out m) ? Stamps.Local(m) : DateTime.MinValue; }
        }
    }
}
