using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A line relayed between linked tills carries the stamp its own till gave it
    /// (till and sequence); the same stamp arriving twice is booked only once.</summary>
    public static class LinkIdempotency
    {
        public static bool AlreadyBooked(IEnumerable<Stamp> booked, Stamp stamp)
        {
            if (booked == null || stamp == null || !stamp.IsSet) return false;
            foreach (Stamp b in booked)
            {
                if (b == null || !b.IsSet) continue;
                if (b.Seq == stamp.Seq && string.Equals(b.Till, stamp.Till, StringComparison.Ordinal)) return true;
            }
            return false;
        }
    }
}
