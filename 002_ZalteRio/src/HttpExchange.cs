using System;
using System.Collections.Generic;

namespace ZalteRio.Devices
{
    /// <summary>One HTTP request to a device and what came back: the caller fills the method,
    /// the path, the body and its own headers; the link (IHttpLink.Send) fills the status, the
    /// response headers and the response body.</summary>
    public sealed class HttpExchange
    {
        public string Method = "GET";
        public string Path = "/";
        public string Body = "";
        /// <summary>The request's own headers, sent after the link's fixed ones.</summary>
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The HTTP status of the answer; 0 until an answer was read.</summary>
        public int Status;
        public Dictionary<string, string> ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string ResponseBody = "";
    }
}
