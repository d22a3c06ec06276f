// Stands in for the maker's remote-support relay: the server a till dials out to while the shop has
// a support session open (the settings relay_host / relay_port; link_plain for a relay on this
// computer). It speaks the framing the till's SupportSession uses: the till's first line
// "SUPPORT <code> <secret> <minutes>", then frames of a 4-byte big-endian length and UTF-8 JSON.
// A supporter joins with the code the shop reads out (first line "JOIN <code> <name>", then the
// same frames): the relay tells the till it is claimed, passes the supporter's requests to the till
// and the till's answers back, and passes the till's end on to the supporter. It keeps every frame
// that passes through and, per session code, the till's secret, minutes, info, supporter and end.
// It listens on 127.0.0.1 on a free port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ZalteRio;

public sealed class SupportRelay : IDisposable
{
    public sealed class Room
    {
        public string Code, Secret, Minutes, Admin = "", Info = "";
        public bool Ended;
        internal Stream Till, Helper;
    }

    readonly TcpListener _listener;
    readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>();
    readonly List<string> _passed = new List<string>();

    public SupportRelay()
    {
        _listener = StandInHttp.Accept("support-relay stand-in", Serve);
    }

    public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

    /// <summary>Every frame that passed, as "till>" or "helper>" and its JSON.</summary>
    public List<string> Passed { get { lock (_passed) return new List<string>(_passed); } }

    public Room Find(string code) { lock (_rooms) { Room r; return _rooms.TryGetValue(code, out r) ? r : null; } }

    public void Dispose() { try { _listener.Stop(); } catch (Exception) { } }

    void Serve(TcpClient c)
    {
        Stream s = c.GetStream();
        string[] hello = Line(s).Split(' ');
        if (hello[0] == "SUPPORT" && hello.Length == 4) Till(s, hello[1], hello[2], hello[3]);
        else if (hello[0] == "JOIN" && hello.Length >= 3) Helper(s, hello[1], string.Join(" ", hello, 2, hello.Length - 2));
    }

    void Till(Stream s, string code, string secret, string minutes)
    {
        Room r;
        lock (_rooms)
        {
            if (!_rooms.TryGetValue(code, out r)) _rooms[code] = r = new Room { Code = code, Secret = secret };
            // The code is someone else's session: this till may not take it over.
            if (r.Secret != secret || r.Ended) r = null;
            else { r.Minutes = minutes; r.Till = s; }
        }
        if (r == null) { Frames.Write(s, "{\"type\":\"error\",\"error\":\"busy\"}"); return; }
        Frames.Write(s, "{\"type\":\"hello\"}");
        // Back after a drop: the till hears again who is helping.
        if (r.Admin.Length > 0) Frames.Write(s, "{\"type\":\"claimed\",\"admin\":" + Json.Q(r.Admin) + "}");
        string f;
        while ((f = Frames.Read(s)) != null)
        {
            Keep("till>", f);
            var j = MiniJson.Parse(f) as Dictionary<string, object>;
            string type = MiniJson.Str(j, "type");
            if (type == "ping") Frames.Write(s, "{\"type\":\"pong\"}");
            else if (type == "info") r.Info = f;
            else if (type == "res" || type == "end")
            {
                if (type == "end") r.Ended = true;
                Stream h = r.Helper;
                if (h != null) try { Frames.Write(h, f); } catch (Exception) { }
                if (type == "end") break;
            }
        }
        lock (_rooms) if (r.Till == s) r.Till = null;
    }

    void Helper(Stream s, string code, string name)
    {
        Room r = Find(code);
        string refused = r == null || r.Ended || r.Till == null ? "unknown" : r.Helper != null ? "busy" : null;
        if (refused != null) { Frames.Write(s, "{\"type\":\"error\",\"error\":\"" + refused + "\"}"); return; }
        r.Helper = s;
        r.Admin = name;
        Frames.Write(r.Till, "{\"type\":\"claimed\",\"admin\":" + Json.Q(name) + "}");
        Frames.Write(s, "{\"type\":\"hello\"}");
        string f;
        while ((f = Frames.Read(s)) != null)
        {
            Keep("helper>", f);
            Stream t = r.Till;
            if (t != null && MiniJson.Str(MiniJson.Parse(f) as Dictionary<string, object>, "type") == "req") Frames.Write(t, f);
        }
        r.Helper = null;
    }

    void Keep(string from, string frame) { lock (_passed) _passed.Add(from + frame); }

    static string Line(Stream s)
    {
        var b = new List<byte>();
        int x;
        while ((x = s.ReadByte()) >= 0 && x != '\n' && b.Count < 512) b.Add((byte)x);
        return Encoding.ASCII.GetString(b.ToArray()).Trim();
    }

    /// <summary>A 4-byte big-endian length and that many bytes of UTF-8.</summary>
    public static class Frames
    {
        public static void Write(Stream s, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] all = new byte[4 + body.Length];
            all[0] = (byte)(body.Length >> 24); all[1] = (byte)(body.Length >> 16); all[2] = (byte)(body.Length >> 8); all[3] = (byte)body.Length;
            Buffer.BlockCopy(body, 0, all, 4, body.Length);
            lock (s) { s.Write(all, 0, all.Length); s.Flush(); }
        }

        public static string Read(Stream s)
        {
            byte[] len = Exact(s, 4);
            if (len == null) return null;
            byte[] body = Exact(s, (len[0] << 24) | (len[1] << 16) | (len[2] << 8) | len[3]);
            return body == null ? null : Encoding.UTF8.GetString(body);
        }

        static byte[] Exact(Stream s, int n)
        {
            byte[] b = new byte[n];
            int got = 0, r;
            try { while (got < n && (r = s.Read(b, got, n - got)) > 0) got += r; }
            catch (IOException) { return null; }
            catch (ObjectDisposedException) { return null; }
            return got == n ? b : null;
        }
    }

    /// <summary>The support person's side: joins a session through the relay with the code, sends
    /// the dashboard's requests and reads the till's answers.</summary>
    public sealed class Supporter : IDisposable
    {
        readonly TcpClient _c = new TcpClient();
        readonly Stream _s;
        int _id;
        public readonly string Refused;
        public bool Ended;

        public Supporter(int port, string code, string name)
        {
            _c.ReceiveTimeout = 20000;
            _c.Connect(IPAddress.Loopback, port);
            _s = _c.GetStream();
            byte[] line = Encoding.UTF8.GetBytes("JOIN " + code.Replace(" ", "") + " " + name + "\n");
            _s.Write(line, 0, line.Length);
            var j = MiniJson.Parse(Frames.Read(_s)) as Dictionary<string, object>;
            Refused = MiniJson.Str(j, "type") == "hello" ? null : MiniJson.Str(j, "error");
        }

        /// <summary>One dashboard request; the till's answer: status and body text (status 0 when the
        /// session ended first).</summary>
        public int Request(string method, string path, Dictionary<string, string> headers, string body, out string answer)
        {
            int id = ++_id;
            var h = new StringBuilder("{");
            foreach (var kv in headers ?? new Dictionary<string, string>()) h.Append(h.Length > 1 ? "," : "").Append(Json.Q(kv.Key)).Append(":").Append(Json.Q(kv.Value));
            Frames.Write(_s, "{\"type\":\"req\",\"id\":" + id + ",\"method\":" + Json.Q(method) + ",\"path\":" + Json.Q(path)
                + ",\"headers\":" + h + "},\"body_b64\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(body ?? "")) + "\"}");
            answer = "";
            Dictionary<string, object> j;
            while ((j = Next()) != null)
                if (MiniJson.Str(j, "type") == "res" && MiniJson.Num(j, "id") == id.ToString())
                {
                    answer = Encoding.UTF8.GetString(Convert.FromBase64String(MiniJson.Str(j, "body_b64")));
                    return int.Parse(MiniJson.Num(j, "status"));
                }
            return 0;
        }

        /// <summary>Reads until the till's end has come through (true) or the line closed.</summary>
        public bool WaitEnd()
        {
            while (!Ended && Next() != null) { }
            return Ended;
        }

        Dictionary<string, object> Next()
        {
            string f = Frames.Read(_s);
            var j = f == null ? null : MiniJson.Parse(f) as Dictionary<string, object>;
            if (MiniJson.Str(j, "type") == "end") { Ended = true; return null; }
            return j;
        }

        public void Dispose() { _c.Close(); }
    }
}
