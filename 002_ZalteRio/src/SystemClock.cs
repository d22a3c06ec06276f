/*
 * Returns the current local date and time from the system clock. Each property reads the clock
 * anew whenever it is accessed.
 */
using System;

namespace ZalteRio
{
    /// <summary>The computer's own clock.</summary>
    public sealed class SystemClock : IClock
    {
        public DateTime Now { get { return DateTime.Now; } }
        public DateTime Today { get { return DateTime.Today; } }
        public DateTimeOffset NowOffset { get { return DateTimeOffset.Now; } }
    }
}
