/*
 * Sends one CloudRequest through HttpWebRequest and turns the reply into a CloudResponse. A
 * response that carries an HTTP error status is read and returned like a success. Failures with no
 * response, and stream IO errors, become CloudTransportException, which is flagged as a timeout
 * only for WebExceptionStatus.Timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace ZalteRio
{
    // The real thing: one cloud request over HttpWebRequest.
    public sealed class HttpCloudTransport : ICloudTransport
    {
        public CloudResponse Send(string apiBase, CloudRequest r)
        {
            WebDiag.EnableTls12();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(r.Url(apiBase));
            req.Method = r.Method;
            // The same limit applies to waiting for the response and to each read or write on the
            // streams.
            req.Timeout = r.TimeoutMs;
            req.ReadWriteTimeout = r.TimeoutMs;
            req.KeepAlive = true;
            req.AllowAutoRedirect = false;     // a cloud call answers, it doesn't relocate
            req.UserAgent = BrandPack.UserAgent(WebServer.Version)
                + " cloud/" + WebServer.Version;
            req.Accept = "application/json";
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            // Content-Type is special-cased by HttpWebRequest: through
            // Headers it is refused at runtime, so it is set as a property
            // instead.

            string ct = null;
            // All other request headers are copied as given, and a later duplicate key overwrites
            // an earlier one.
            foreach (KeyValuePair<string, string> h in r.Headers)
            {
                if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) ct = h.Value;
                else req.Headers[h.Key] = h.Value;
            }
            // Only methods other than GET and HEAD send a body. The content type defaults to JSON
            // in UTF-8, and ContentLength must be set before the request stream is opened. An
            // empty body still opens the stream, with a length of 0.
            if (r.Method != "GET" && r.Method != "HEAD")
            {
                req.ContentType = ct ?? "application/json; charset=utf-8";
                req.ContentLength = r.Body.Length;
                try
                {
                    using (Stream rs = req.GetRequestStream())
                        if (r.Body.Length > 0) rs.Write(r.Body, 0, r.Body.Length);
                }
                catch (WebException w)
                {
                    // A failure while sending the body is wrapped the same way as a failure while
                    // reading the response.
                    throw new CloudTransportException(w.Message, w.Status == WebExceptionStatus.Timeout, w);
                }
                catch (IOException ioe)
                {
                    throw new CloudTransportException(ioe.Message, false, ioe);
                }
            }

            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    return Read(resp);
            }
            catch (WebException w)
            {
                // An HTTP error status is data, not an exception.
                HttpWebResponse err = w.Response as HttpWebResponse;
                // An error status such as 404 is read into a normal CloudResponse, and the error
                // response is disposed afterward.
                if (err != null) { using (err) return Read(err); }
                // No response at all, as when a connection fails, is reported as a transport
                // failure. It is marked as a timeout only when the status says so.
                throw new CloudTransportException(w.Message, w.Status == WebExceptionStatus.Timeout, w);
            }
            catch (IOException ioe)
            {
                throw new CloudTransportException(ioe.Message, false, ioe);
            }
        }

        /// <summary>
        /// Copies the numeric status, every response header and the body, decoded as UTF-8. If the
        /// response has no stream, Body keeps its default value from CloudResponse.
        /// </summary>
        static CloudResponse Read(HttpWebResponse resp)
        {
            CloudResponse o = new CloudResponse();
            o.Status = (int)resp.StatusCode;
            foreach (string k in resp.Headers.AllKeys) o.Headers[k] = resp.Headers[k];
            using (Stream s = resp.GetResponseStream())
            {
                if (s != null) using (StreamReader rd = new StreamReader(s, Encoding.UTF8)) o.Body = rd.ReadToEnd();
            }
            return o;
        }
    }
}
