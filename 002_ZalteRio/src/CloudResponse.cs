using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One HTTP answer from the cloud: status, headers and the body as text.</summary>
    public sealed class CloudResponse
    {
        public int Status;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body = "";

        public bool Ok { get { return Status >= 200 && Status < 300; } }
    }
}
