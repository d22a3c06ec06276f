using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace ZalteRio
{
    // WebSocket client for the cloud event stream, on the framework's own
    // ClientWebSocket. One text frame is one event JSON, handed to the
    // message callback; pings are answered with a pong. On failure it
    // reconnects with a short backoff.
    public sealed class CloudSocket
    {
        readonly CloudClient _api;
        readonly Func<long> _after;            // current cursor, for the upgrade
        readonly Action<string> _onMessage;    // one text frame = one event JSON
        readonly Action<string> _onLog;
        Thread _thread;
        Thread _prev;                          // a stopped loop that may still be winding down
        volatile bool _stop;
        ClientWebSocket _ws;
        volatile bool _kicked;
        public volatile bool Connected;
        readonly AutoResetEvent _wake = new AutoResetEvent(false);
        // Time of the last frame received; lets a watchdog tell a half-open
        // socket from a quiet one.
        public DateTime LastMessage = DateTime.MinValue;

        public CloudSocket(CloudClient api, Func<long> after,
            Action<string> onMessage, Action<string> onLog)
        {
            _api = api; _after = after; _onMessage = onMessage; _onLog = onLog;
        }

        public void Start()
        {
            if (_thread != null) return;
            Thread prev = _prev; _prev = null;
            if (prev != null && prev != Thread.CurrentThread) prev.Join();
            _wake.Reset();
            _stop = false;
            _thread = new Thread(Run); _thread.IsBackground = true;
            _thread.Name = "solsatec-cloud-socket"; _thread.Start();
        }

        // Set the flag, abort a connected socket, drop the thread reference
        // (Start keys on it).
        public void Stop()
        {
            _stop = true;
            var w = _ws; if (w != null) { try { w.Abort(); } catch (Exception) { } }
            _wake.Set();
            if (_thread != null) _prev = _thread;
            _thread = null;
        }

        // Reconnect now: abort a connected socket and cut the backoff wait
        // short, with the backoff reset.
        public void Kick()
        {
            _kicked = true;
            var w = _ws; if (w != null) { try { w.Abort(); } catch (Exception) { } }
            _wake.Set();
        }

        void Run()
        {
            // Waits of 1, 2 and then 5 seconds; every later attempt stays at 5 seconds.
            int[] backoff = new int[] { 1000, 2000, 5000 };
            int attempt = 0;
            while (!_stop)
            {
                try
                {
                    Serve();                       // blocks while the socket is up
                    // A session that ends cleanly resets the backoff; a failure keeps increasing
                    // it.
                    attempt = 0;
                }
                catch (Exception e)
                {
                    if (_stop) break;
                    if (_onLog != null) _onLog("socket: " + e.Message);
                }
                Connected = false;
                if (_stop) break;
                if (_kicked) { _kicked = false; attempt = 0; }
                _wake.WaitOne(backoff[Math.Min(attempt, backoff.Length - 1)]);
                // A Kick during the wait also resets the backoff, so the next retry after that one
                // waits only 1 second.
                if (_kicked) { _kicked = false; attempt = 0; }
                attempt++;
            }
            Connected = false;
        }

        void Serve()
        {
            // The cursor is read again on every connect, so a reconnect resumes after the last
            // event handled.
            string path = "/ws?after=" + _after().ToString(Fmt.Inv);
            string url = _api.Identity.ApiBase.TrimEnd('/');
            // The socket URL is the API base with its scheme swapped.
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) url = "wss://" + url.Substring(8);
            else if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) url = "ws://" + url.Substring(7);
            using (ClientWebSocket ws = new ClientWebSocket())
            {
                _ws = ws;
                foreach (KeyValuePair<string, string> h in _api.Build("GET", path, null, null).Headers)
                    ws.Options.SetRequestHeader(h.Key, h.Value);
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                using (CancellationTokenSource cts = new CancellationTokenSource(8000))
                    ws.ConnectAsync(new Uri(url + path), cts.Token).Wait();
                Connected = true;

                // A message is handled between receives; a failing handler
                // is logged and the loop goes on.
                byte[] buf = new byte[65536];
                MemoryStream msg = new MemoryStream();
                while (!_stop && ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r = ws.ReceiveAsync(new ArraySegment<byte>(buf),
                        CancellationToken.None).Result;
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    // A frame larger than the buffer arrives in several reads; the pieces are
                    // joined until EndOfMessage.
                    msg.Write(buf, 0, r.Count);
                    if (r.EndOfMessage)
                    {
                        string text = Encoding.UTF8.GetString(msg.ToArray());
                        msg.SetLength(0);
                        LastMessage = DateTime.Now;   // any frame = the wire is alive
                        // Only a short frame containing "ping" is taken as a ping; longer events
                        // that mention ping still go to the handler.
                        if (text.IndexOf("\"ping\"", StringComparison.Ordinal) >= 0 && text.Length < 40)
                        {
                            byte[] pong = Encoding.UTF8.GetBytes("{\"t\":\"pong\"}");
                            ws.SendAsync(new ArraySegment<byte>(pong), WebSocketMessageType.Text,
                                true, CancellationToken.None).Wait();
                        }
                        else
                        {
                            try { _onMessage(text); }
                            catch (Exception e) { if (_onLog != null) _onLog("socket message: " + e.Message); }
                        }
                    }
                }
                // Skipped when the loop throws, so until the next connect Stop and Kick may abort
                // an already disposed socket and ignore the error.
                _ws = null;
                Connected = false;
            }
        }
    }
}
