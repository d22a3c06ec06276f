using System;

namespace ZalteRio
{
    /// <summary>One step in a job's history: the stage it went to, when (ISO stamp), by whom,
    /// and a note ("" for none).</summary>
    public class JobEvent
    {
        public string Status = "";
        public string At = "";
        public string By = "";
        public string Note = "";

        /// <summary>When it happened; DateTimeOffset.MinValue when unknown.</summary>
        public DateTimeOffset Moment
        {
            get { DateTimeOffset m; return Stamps.TryParseIso(At, out m) ? m : DateTimeOffset.MinValue; }
        }
    }
}
