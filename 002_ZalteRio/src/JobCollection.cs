using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One receipt that collected (part of) a job: which receipt, what it took of each
    /// line (line index → thousandths; index -1 is the estimate's rest), its total and how much of
    /// the deposit it used. A void of the receipt marks it <see cref="Void"/>: its pieces count as
    /// back with the job.</summary>
    public class JobCollection
    {
        /// <summary>The receipt number as text.</summary>
        public string Receipt = "";
        /// <summary>The receipt's key (<see cref="JobFile.KeyOf"/>), which a retry is told apart by.</summary>
        public string Key = "";
        public string At = "";
        public string By = "";
        public long Total;
        public long Deposit;
        public Dictionary<int, long> Lines = new Dictionary<int, long>();
        public bool Void;
        public string VoidAt = "";
        public string VoidBy = "";

        public DateTimeOffset Moment
        {
            get { DateTimeOffset m; return Stamps.TryParseIso(At, out m) ? m : DateTimeOffset.MinValue; }
        }

        /// <summary>What the receipt took of line <paramref name="index"/> (0 when none).</summary>
        public long Of(int index)
        {
            long v;
            return Lines.TryGetValue(index, out v) ? v : 0;
        }
    }
}
