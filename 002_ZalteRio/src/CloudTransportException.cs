using System;

namespace ZalteRio
{
    /// <summary>A cloud request that got no HTTP answer at all (refused connection, DNS,
    /// timeout, a broken stream). An HTTP error status is not this: it comes back as a
    /// CloudResponse.</summary>
    public class CloudTransportException : Exception
    {
        /// <summary>True when the call ran out of time rather than failing outright.</summary>
        public readonly bool Timeout;

        public CloudTransportException(string message, bool timeout, Exception inner)
            : base(message, inner)
        {
            Timeout = timeout;
        }

        public CloudTransportException(string message, bool timeout) : this(message, timeout, null) { }
    }
}
