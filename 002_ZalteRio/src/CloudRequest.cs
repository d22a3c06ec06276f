using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// One cloud request as built, before it is sent: method, path (with its query), headers and
    /// the exact body bytes. A write that failed for want of an answer is queued from this very
    /// object, so the replay sends the same key and the same bytes.
    /// </summary>
    public sealed class CloudRequest
    {
        public string Method = "GET";
        /// <summary>The path from the API origin on, starting with '/', query included.</summary>
        public string Path = "/";
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
        public int TimeoutMs = 15000;

        /// <summary>The full address under an API origin (a trailing slash on the origin is
        /// dropped).</summary>
        public string Url(string apiBase)
        {
            string b = (apiBase ?? "").TrimEnd('/');
            string p = Path ?? "/";
            if (!p.StartsWith("/", StringComparison.Ordinal)) p = "/" + p;
            return b + p;
        }

        /// <summary>The body as UTF-8 text.</summary>
        public string BodyText { get { return Body == null ? "" : Encoding.UTF8.GetString(Body); } }
    }
}
