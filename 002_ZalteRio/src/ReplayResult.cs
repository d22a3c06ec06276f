using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>What one replay pass did: how many commands went up, which ones were set aside
    /// after failing on the server again and again, the one refused for good (Rejected), the
    /// error that ended it and why it ended.</summary>
    public sealed class ReplayResult
    {
        public int Done;
        public List<OfflineCommand> SetAside = new List<OfflineCommand>();
        public OfflineCommand Failed;
        public CloudException Error;
        public ReplayStop Stop = ReplayStop.Done;
    }
}
