using System;

namespace ZalteRio
{
    /// <summary>Where and when an event was recorded: the till's id, that till's strictly growing
    /// sequence number (which alone orders its events) and the ISO time.</summary>
    public class Stamp
    {
        public string Till = "";
        public long Seq;
        public string At = "";

        /// <summary>True once a till and a sequence have been given.</summary>
        public bool IsSet { get { return !string.IsNullOrEmpty(Till) && Seq > 0; } }

        /// <summary>The moment the stamp names, when its time can be read.</summary>
        public bool TryAt(out DateTimeOffset at) { return Stamps.TryParseIso(At, out at); }
    }
}
