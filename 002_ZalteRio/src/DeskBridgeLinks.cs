/*
 * Opens TCP and HTTP connections to devices over this PC's own sockets. DeskBridgeLinks hands out
 * a DeskTcpLink for device frames and a DeskHttpLink for request and response calls. It also
 * offers a 200 ms port probe and a lookup of the local IPv4 prefix. DeskTcpLink keeps one
 * connection open and buffers received bytes across Receive calls, so a read that brings part of a
 * frame, or more than one frame, loses nothing. DeskHttpLink opens a fresh connection for every
 * exchange and reads the reply until the server closes it.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ZalteRio.Devices;

namespace ZalteRio
{
    /// <summary>El puente Windows de IBridgeLinks: los enlaces TCP y HTTP hacia los
    /// aparatos, sobre los sockets de este PC.</summary>
    public sealed class DeskBridgeLinks : IBridgeLinks
    {
        public IDeviceLink Tcp(string host, int port, int timeoutMs)
        {
            // The port alone decides the framing: 5010 sends and receives bytes unchanged and
            // sizes frames with AnvizProtocol, while every other port wraps and unwraps with
            // ZkProtocol. The constructor connects at once, so this call blocks up to timeoutMs
            // and can throw.
            return new DeskTcpLink(host, port, timeoutMs, port == 5010);
        }

        public IHttpLink Http(string host, int port, int timeoutMs)
        {
            // Nothing connects here; the link only stores the target and opens a socket on each
            // Send.
            return new DeskHttpLink(host, port, timeoutMs);
        }

        /// <summary>
        /// Gives false on a 200 ms timeout, a refused connection or any other exception, and the
        /// using block closes the client in every case.
        /// </summary>
        public static bool PortOpen(string host, int port)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    var ar = c.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(200)) return false;
                    // A signalled handle alone does not mean success; EndConnect rethrows a failed
                    // attempt, which the catch turns into false.
                    c.EndConnect(ar);
                    return true;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>El prefijo /24 de este PC ("192.168.1"), o "" si no hay uno con red.</summary>
        public static string LocalPrefix()
        {
            try
            {
                // The first qualifying address wins, taken in the order the system lists
                // interfaces, so with several active adapters the result depends on that order.
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up
                        || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        var ip = ua.Address.ToString();
                        int cut = ip.LastIndexOf('.');
                        if (cut > 0) return ip.Substring(0, cut);
                    }
                }
            }
            catch (Exception) { }
            return "";
        }
    }

    /// <summary>El socket del lector por TCP: al ZK se le pone la cabecera TCP al enviar
    /// y se le quita al recibir; el Anviz va tal cual.</summary>
    public sealed class DeskTcpLink : IDeviceLink
    {
        readonly TcpClient _client = new TcpClient();
        readonly NetworkStream _stream;
        /// <summary>
        /// Bytes received but not yet returned by Receive; whatever follows a returned frame stays
        /// here for the next call.
        /// </summary>
        readonly System.Collections.Generic.List<byte> _pending = new System.Collections.Generic.List<byte>();
        readonly bool _anviz;
        readonly int _timeout;

        public DeskTcpLink(string host, int port, int timeoutMs, bool anviz)
        {
            _anviz = anviz;
            _timeout = timeoutMs;
            var ar = _client.BeginConnect(host, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
            {
                // The client is closed before throwing because a constructor that throws leaves no
                // object on which Dispose could be called.
                _client.Close();
                throw new SocketException((int)SocketError.TimedOut);
            }
            _client.EndConnect(ar);
            // These bound blocking writes; Fill resets the read timeout before every read.
            _client.ReceiveTimeout = timeoutMs;
            _client.SendTimeout = timeoutMs;
            _stream = _client.GetStream();
        }

        public void Send(byte[] payload)
        {
            var frame = _anviz ? payload : ZkProtocol.Tcp(payload);
            _stream.Write(frame, 0, frame.Length);
            _stream.Flush();
        }

        /// <summary>
        /// Reads into _pending until it holds at least atLeast bytes. It returns false when the
        /// deadline passes, a read times out or the peer closes the connection. Bytes already read
        /// stay buffered, so a later call continues from them.
        /// </summary>
        bool Fill(int atLeast, int timeoutMs)
        {
            var buf = new byte[65536];
            // One deadline covers the whole loop, so with 300 ms left of 1000 the next read waits
            // at most 300.
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (_pending.Count < atLeast)
            {
                int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0) return false;
                _stream.ReadTimeout = left;
                int n;
                try { n = _stream.Read(buf, 0, buf.Length); }
                catch (System.IO.IOException) { return false; }
                // Zero bytes means the remote side closed the connection.
                if (n <= 0) return false;
                for (int i = 0; i < n; i++) _pending.Add(buf[i]);
            }
            return true;
        }

        /// <summary>El siguiente frame entero: por la cabecera para el Anviz, con
        /// TcpLength para el ZK. Los bytes que sobran se quedan para la siguiente vuelta.</summary>
        public byte[] Receive(int timeoutMs)
        {
            // A non-positive timeout falls back to the constructor's value. Each Fill below gets
            // the full wait, so one Receive can wait about twice that.
            int waitMs = timeoutMs > 0 ? timeoutMs : _timeout;
            if (_anviz)
            {
                if (!Fill(9, waitMs)) return null;
                int total = AnvizProtocol.FrameLength(_pending.ToArray(), _pending.Count);
                // -2 drops everything buffered so the next call does not retry the same
                // undecodable bytes.
                if (total == -2) { _pending.Clear(); return null; }
                if (!Fill(total, waitMs)) return null;
                // The frame keeps its header; only its own bytes are removed, leaving any
                // following frame buffered.
                var frame = _pending.GetRange(0, total).ToArray();
                _pending.RemoveRange(0, total);
                return frame;
            }
            if (!Fill(8, waitMs)) return null;
            int len = ZkProtocol.TcpLength(_pending.ToArray(), 0);
            if (len < 0) { _pending.Clear(); return null; }
            if (!Fill(8 + len, waitMs)) return null;
            // Only the inner payload is returned: with len 16 the call waits for 24 bytes, returns
            // bytes 8 to 23 and removes all 24.
            var inner = _pending.GetRange(8, len).ToArray();
            _pending.RemoveRange(0, 8 + len);
            return inner;
        }

        public void Dispose()
        {
            // Each close is guarded separately, so a failing stream still lets the client close
            // and Dispose never throws.
            try { _stream.Dispose(); } catch (Exception) { }
            try { _client.Close(); } catch (Exception) { }
        }
    }

    /// <summary>El HTTP/1.1 de la lectora, sobre el socket del PC. Un socket por llamada.</summary>
    public sealed class DeskHttpLink : IHttpLink
    {
        readonly string _host;
        readonly int _port;
        readonly int _timeout;

        public DeskHttpLink(string host, int port, int timeoutMs)
        {
            _host = host;
            _port = port;
            _timeout = timeoutMs;
        }

        /// <summary>
        /// Performs one whole exchange on x: it writes the request, reads the reply to end of
        /// stream and fills Status, ResponseHeaders and ResponseBody. A connect timeout throws
        /// SocketException, and a reply with no header end throws IOException.
        /// </summary>
        public void Send(HttpExchange x, int timeoutMs)
        {
            int waitMs = timeoutMs > 0 ? timeoutMs : _timeout;
            using (var c = new TcpClient())
            {
                var ar = c.BeginConnect(_host, _port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(waitMs))
                    throw new SocketException((int)SocketError.TimedOut);
                c.EndConnect(ar);
                c.ReceiveTimeout = waitMs;
                c.SendTimeout = waitMs;
                using (var s = c.GetStream())
                {
                    // Content-Length counts UTF-8 bytes, not characters, and a null Body is sent
                    // as empty.
                    var body = System.Text.Encoding.UTF8.GetBytes(x.Body ?? "");
                    var sb = new System.Text.StringBuilder();
                    sb.Append(x.Method).Append(' ').Append(x.Path).Append(" HTTP/1.1\r\n");
                    // Connection: close makes the server end the connection after replying, which
                    // is what lets the read loop below stop at end of stream.
                    sb.Append("Host: ").Append(_host).Append("\r\n").Append("Connection: close\r\n");
                    sb.Append("Content-Length: ").Append(body.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n");
                    // Caller headers follow the fixed ones unchecked, so a caller's own Host or
                    // Content-Length would appear twice.
                    foreach (var kv in x.Headers) sb.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
                    sb.Append("\r\n");
                    var head = System.Text.Encoding.ASCII.GetBytes(sb.ToString());
                    s.Write(head, 0, head.Length);
                    if (body.Length > 0) s.Write(body, 0, body.Length);
                    s.Flush();

                    var raw = new System.IO.MemoryStream();
                    var buf = new byte[16384];
                    int n;
                    // Reading stops at end of stream, on a read error or timeout (keeping what
                    // arrived), or once more than 8 MiB are held. The check follows the write, so
                    // the buffer can exceed the limit by up to 16 KiB.
                    try { while ((n = s.Read(buf, 0, buf.Length)) > 0) { raw.Write(buf, 0, n); if (raw.Length > 8 * 1024 * 1024) break; } }
                    catch (System.IO.IOException) { }
                    var all = raw.ToArray();
                    int split = IndexOf(all, new byte[] { 13, 10, 13, 10 }, 0);
                    if (split < 0) throw new System.IO.IOException("no HTTP answer");
                    var lines = System.Text.Encoding.ASCII.GetString(all, 0, split).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var first = lines[0].Split(' ');
                    // The second space-separated token of the first line is parsed as plain
                    // digits: HTTP/1.1 404 Not Found gives 404, and a missing or non-numeric token
                    // gives 0.
                    x.Status = first.Length > 1 && int.TryParse(first[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var code) ? code : 0;
                    // Cleared first so that headers from an earlier exchange on the same x do not
                    // survive.
                    x.ResponseHeaders.Clear();
                    for (int i = 1; i < lines.Length; i++)
                    {
                        int colon = lines[i].IndexOf(':');
                        // Lines without a colon, or starting with one, are skipped, and a repeated
                        // name keeps its last value.
                        if (colon > 0) x.ResponseHeaders[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                    }
                    int at = split + 4;
                    bool chunked = x.ResponseHeaders.TryGetValue("Transfer-Encoding", out var te) && te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Without chunking, the body is everything after the blank line, since the
                    // stream was read to its end rather than to Content-Length.
                    x.ResponseBody = chunked ? Dechunk(all, at) : System.Text.Encoding.UTF8.GetString(all, at, all.Length - at);
                }
            }
        }

        /// <summary>
        /// Byte-by-byte search that returns the first match at or after from, or -1; the loop bound
        /// keeps every compared index inside hay.
        /// </summary>
        static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i + needle.Length <= hay.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        /// <summary>
        /// Each chunk is a hexadecimal size line, CR LF, that many bytes and another CR LF.
        /// Decoding stops at size zero, at an unparsable size or at a missing line end, so trailers
        /// are ignored.
        /// </summary>
        static string Dechunk(byte[] raw, int o)
        {
            var ms = new System.IO.MemoryStream();
            while (o < raw.Length)
            {
                int eol = IndexOf(raw, new byte[] { 13, 10 }, o);
                if (eol < 0) break;
                string head = System.Text.Encoding.ASCII.GetString(raw, o, eol - o).Trim();
                int semi = head.IndexOf(';');
                if (semi >= 0) head = head.Substring(0, semi);
                if (!int.TryParse(head, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int n) || n == 0) break;
                o = eol + 2;
                // A chunk cut short by the end of the data is clipped to what arrived.
                if (o + n > raw.Length) n = raw.Length - o;
                ms.Write(raw, o, n);
                o += n + 2;
            }
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// No socket outlives a Send, so there is nothing to release.
        /// </summary>
        public void Dispose() { }
    }
}
