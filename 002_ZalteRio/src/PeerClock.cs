using System.Threading;

namespace ZalteRio
{
    /// <summary>Another till's clock as this till learns it: the offset in seconds between its
    /// unix time and ours, so signed requests carry the time the other till will accept.</summary>
    public sealed class PeerClock
    {
        long _offset;

        /// <summary>Seconds the other clock is ahead of ours (negative when behind).</summary>
        public long OffsetSeconds { get { return Interlocked.Read(ref _offset); } }

        /// <summary>Learns the other till's time, given as unix seconds, against ours now.</summary>
        public void Learn(long peerUnix, long localUnix) { Interlocked.Exchange(ref _offset, peerUnix - localUnix); }

        /// <summary>The other till's time now, in unix seconds.</summary>
        public long Now(long localUnix) { return localUnix + OffsetSeconds; }
    }
}
