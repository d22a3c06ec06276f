using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The catch-up answer: the feed messages after a change id, oldest first, and the
    /// newest change id the server has (Head).</summary>
    public sealed class CloudChanges
    {
        public List<Dictionary<string, object>> Items = new List<Dictionary<string, object>>();
        public long Head;
    }
}
