// Stands in for a ZKTeco attendance terminal on the shop's LAN, the device the HR desk's
// bridge polls (HrBridge -> LanBridge.PollZk over DeskTcpLink). A real terminal listens on TCP
// port 4370; this one listens on 127.0.0.1 at a free port that a test puts in the device's
// Port setting. It speaks the ZK TCP protocol: every packet travels in a frame of the magic
// 50 50 82 7D and a 4-byte length, and a packet is command, checksum, session, reply number
// (2 bytes each, little-endian) and data. It answers connect (and the comm key sign-in when a
// key is set), the serial-number option, the firmware version, the clock, the record count,
// disable/enable, and reads of its attendance log and its user list, which it holds in memory
// and sends as a buffer (one DATA packet when small, else PREPARE_DATA/DATA chunks on
// READ_BUFFER), then FREE_DATA and exit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public sealed class ZkDevice : IDisposable
{
    /// <summary>One punch in the device's log: the enrolled code, the device's wall-clock time,
    /// the state key pressed (0 check-in, 1 check-out, 2 break-out, 3 break-in, 4/5 overtime)
    /// and how the person was verified (1 finger, 15 face, ...).</summary>
    public sealed class Record
    {
        public string Code = "";
        public DateTime Time;
        public int Status;
        public int Verify = 1;
    }

    public sealed class Person
    {
        public string Code = "";
        public string Name = "";
    }

    const ushort Connect = 1000, Exit = 1001, Enable = 1002, Disable = 1003, Auth = 1102,
        AckOk = 2000, AckError = 2001, AckUnauth = 2005, PrepareData = 1500, Data = 1501,
        FreeData = 1502, PrepareBuffer = 1503, ReadBuffer = 1504, GetTime = 201, Options = 11,
        Version = 1100, FreeSizes = 50, AttLog = 13, UserList = 9;
    static readonly byte[] Magic = { 0x50, 0x50, 0x82, 0x7D };

    public readonly List<Record> Log = new List<Record>();
    public readonly List<Person> People = new List<Person>();
    public string Serial = "ZK-STUB-0001";
    public string Firmware = "Ver 6.60 (stand-in)";
    /// <summary>The comm key set on the device; 0 means none is asked.</summary>
    public uint CommKey;
    /// <summary>How far the device's clock is off the PC's.</summary>
    public TimeSpan ClockOffset = TimeSpan.Zero;
    /// <summary>Largest DATA packet it sends; larger buffers go out in several.</summary>
    public int PacketMax = 1024;
    public int Sessions;

    readonly TcpListener _listener;
    readonly Thread _thread;
    readonly object _gate = new object();
    volatile bool _stop;

    public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

    public ZkDevice()
    {
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        _thread = new Thread(AcceptLoop) { IsBackground = true, Name = "zk stand-in" };
        _thread.Start();
    }

    public void Add(string code, DateTime time, int status)
    {
        lock (_gate) Log.Add(new Record { Code = code, Time = time, Status = status });
    }

    void AcceptLoop()
    {
        while (!_stop)
        {
            TcpClient c;
            try { c = _listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            var t = new Thread(() => Serve(c)) { IsBackground = true };
            t.Start();
        }
    }

    void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream s = client.GetStream())
        {
            ushort session = 0;
            bool signedIn = false;
            byte[] pending = null;
            try
            {
                while (!_stop)
                {
                    byte[] head = ReadExactly(s, 8);
                    if (head == null) return;
                    for (int i = 0; i < 4; i++) if (head[i] != Magic[i]) return;
                    int len = (int)R32(head, 4);
                    if (len < 8 || len > 65536) return;
                    byte[] p = ReadExactly(s, len);
                    if (p == null) return;
                    ushort cmd = R16(p, 0), reply = R16(p, 6);
                    byte[] check = (byte[])p.Clone();
                    check[2] = 0; check[3] = 0;
                    if (Checksum(check) != R16(p, 2)) { Send(s, AckError, session, reply, null); continue; }
                    var data = new byte[p.Length - 8];
                    Buffer.BlockCopy(p, 8, data, 0, data.Length);

                    if (cmd == Connect)
                    {
                        lock (_gate) session = (ushort)(0x2000 + ++Sessions);
                        signedIn = CommKey == 0;
                        Send(s, signedIn ? AckOk : AckUnauth, session, reply, null);
                        continue;
                    }
                    if (cmd == Auth)
                    {
                        signedIn = data.Length == 4 && Same(data, KeyAnswer(CommKey, session));
                        Send(s, signedIn ? AckOk : AckUnauth, session, reply, null);
                        continue;
                    }
                    if (!signedIn) { Send(s, AckUnauth, session, reply, null); continue; }
                    switch (cmd)
                    {
                        case Options:
                            string ask = Encoding.ASCII.GetString(data).TrimEnd('\0');
                            Send(s, AckOk, session, reply, ask == "~SerialNumber"
                                ? Encoding.ASCII.GetBytes("~SerialNumber=" + Serial + "\0") : new byte[0]);
                            break;
                        case Version:
                            Send(s, AckOk, session, reply, Encoding.ASCII.GetBytes(Firmware + "\0"));
                            break;
                        case GetTime:
                            Send(s, AckOk, session, reply, U32(ZkTime(DateTime.Now + ClockOffset)));
                            break;
                        case FreeSizes:
                        {
                            var sizes = new byte[80];
                            lock (_gate)
                            {
                                W32(sizes, 16, (uint)People.Count);
                                W32(sizes, 32, (uint)Log.Count);
                            }
                            Send(s, AckOk, session, reply, sizes);
                            break;
                        }
                        case Disable: case Enable:
                            Send(s, AckOk, session, reply, null);
                            break;
                        case PrepareBuffer:
                        {
                            ushort what = data.Length >= 3 ? R16(data, 1) : (ushort)0;
                            byte[] body = what == AttLog ? LogBytes() : what == UserList ? UserBytes() : null;
                            if (body == null) { Send(s, AckError, session, reply, null); break; }
                            pending = new byte[4 + body.Length];
                            W32(pending, 0, (uint)body.Length);
                            Buffer.BlockCopy(body, 0, pending, 4, body.Length);
                            if (pending.Length <= PacketMax) { Send(s, Data, session, reply, pending); break; }
                            var ready = new byte[9];
                            W32(ready, 1, (uint)pending.Length);
                            Send(s, AckOk, session, reply, ready);
                            break;
                        }
                        case ReadBuffer:
                        {
                            if (pending == null || data.Length < 8) { Send(s, AckError, session, reply, null); break; }
                            int start = (int)R32(data, 0), want = (int)R32(data, 4);
                            if (start < 0 || want <= 0 || start + want > pending.Length) { Send(s, AckError, session, reply, null); break; }
                            Send(s, PrepareData, session, reply, U32((uint)want));
                            for (int at = start; at < start + want; at += PacketMax)
                            {
                                var part = new byte[Math.Min(PacketMax, start + want - at)];
                                Buffer.BlockCopy(pending, at, part, 0, part.Length);
                                Send(s, Data, session, reply, part);
                            }
                            Send(s, AckOk, session, reply, null);
                            break;
                        }
                        case FreeData:
                            pending = null;
                            Send(s, AckOk, session, reply, null);
                            break;
                        case Exit:
                            Send(s, AckOk, session, reply, null);
                            return;
                        default:
                            Send(s, AckError, session, reply, null);
                            break;
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }

    // The attendance log as 40-byte records: user number, the code as text, verify mode, time,
    // state.
    byte[] LogBytes()
    {
        lock (_gate)
        {
            var b = new byte[Log.Count * 40];
            for (int i = 0; i < Log.Count; i++)
            {
                Record r = Log[i];
                int at = i * 40;
                W16(b, at, (ushort)(i + 1));
                byte[] code = Encoding.ASCII.GetBytes(r.Code);
                Buffer.BlockCopy(code, 0, b, at + 2, Math.Min(code.Length, 24));
                b[at + 26] = (byte)r.Verify;
                W32(b, at + 27, ZkTime(r.Time));
                b[at + 31] = (byte)r.Status;
            }
            return b;
        }
    }

    // The user list as 72-byte records: user number, privilege, password, name, card, group,
    // time zones, code.
    byte[] UserBytes()
    {
        lock (_gate)
        {
            var b = new byte[People.Count * 72];
            for (int i = 0; i < People.Count; i++)
            {
                int at = i * 72;
                W16(b, at, (ushort)(i + 1));
                byte[] name = Encoding.UTF8.GetBytes(People[i].Name);
                Buffer.BlockCopy(name, 0, b, at + 11, Math.Min(name.Length, 24));
                byte[] code = Encoding.ASCII.GetBytes(People[i].Code);
                Buffer.BlockCopy(code, 0, b, at + 48, Math.Min(code.Length, 24));
            }
            return b;
        }
    }

    void Send(NetworkStream s, ushort cmd, ushort session, ushort reply, byte[] data)
    {
        byte[] body = data ?? new byte[0];
        var p = new byte[8 + body.Length];
        W16(p, 0, cmd); W16(p, 4, session); W16(p, 6, reply);
        Buffer.BlockCopy(body, 0, p, 8, body.Length);
        W16(p, 2, Checksum(p));
        var frame = new byte[8 + p.Length];
        Buffer.BlockCopy(Magic, 0, frame, 0, 4);
        W32(frame, 4, (uint)p.Length);
        Buffer.BlockCopy(p, 0, frame, 8, p.Length);
        s.Write(frame, 0, frame.Length);
    }

    static byte[] ReadExactly(Stream s, int n)
    {
        var b = new byte[n];
        int got = 0;
        while (got < n)
        {
            int r = s.Read(b, got, n - got);
            if (r <= 0) return null;
            got += r;
        }
        return b;
    }

    /// <summary>The 16-bit ones'-complement sum of the packet with its checksum field zero.</summary>
    static ushort Checksum(byte[] p)
    {
        uint sum = 0;
        for (int i = 0; i < p.Length; i += 2)
        {
            sum += i + 1 < p.Length ? (uint)(p[i] | (p[i + 1] << 8)) : p[i];
            while (sum > 0xFFFF) sum -= 0xFFFF;
        }
        return (ushort)(~sum & 0xFFFF);
    }

    /// <summary>What a client must send to sign in with the comm key on this session: the key
    /// with its bits reversed, plus the session, xor "ZKSO", halves swapped, xor a tick byte
    /// that is sent along in the third place.</summary>
    static byte[] KeyAnswer(uint key, ushort session)
    {
        uint rev = 0;
        for (int i = 0; i < 32; i++) if ((key & (1u << i)) != 0) rev |= 1u << (31 - i);
        uint k = rev + session;
        byte[] x = { (byte)(k ^ 'Z'), (byte)((k >> 8) ^ 'K'), (byte)((k >> 16) ^ 'S'), (byte)((k >> 24) ^ 'O') };
        const byte tick = 50;
        return new[] { (byte)(x[2] ^ tick), (byte)(x[3] ^ tick), tick, (byte)(x[1] ^ tick) };
    }

    /// <summary>Seconds since 2000 counted in months of 31 days, as ZK terminals keep time.</summary>
    static uint ZkTime(DateTime t)
    {
        return (uint)((((((t.Year - 2000) * 12 + (t.Month - 1)) * 31 + (t.Day - 1)) * 24 + t.Hour) * 60 + t.Minute) * 60 + t.Second);
    }

    static bool Same(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    static byte[] U32(uint v) { var b = new byte[4]; W32(b, 0, v); return b; }
    static void W16(byte[] b, int at, ushort v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); }
    static void W32(byte[] b, int at, uint v) { for (int i = 0; i < 4; i++) b[at + i] = (byte)(v >> (8 * i)); }
    static ushort R16(byte[] b, int at) { return (ushort)(b[at] | (b[at + 1] << 8)); }
    static uint R32(byte[] b, int at) { return (uint)(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24)); }

    public void Dispose()
    {
        _stop = true;
        try { _listener.Stop(); } catch (Exception) { }
    }
}
