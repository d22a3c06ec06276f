namespace ZalteRio
{
    /// <summary>Why a replay pass ended.</summary>
    public enum ReplayStop
    {
        /// <summary>The queue is empty.</summary>
        Done,
        /// <summary>No answer, or the server failing on its side: the line is down again.</summary>
        Network,
        /// <summary>The subscription stopped writes.</summary>
        ReadOnly,
        /// <summary>The server no longer accepts this till (signature, revoked device).</summary>
        Authentication,
        /// <summary>The server asked to wait (busy, rate limited); the queue keeps its order.</summary>
        Pause,
        /// <summary>The server refused one command for good; it was set aside.</summary>
        Rejected,
    }
}
