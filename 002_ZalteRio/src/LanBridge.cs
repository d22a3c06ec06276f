/*
 * Reads attendance punches, device clocks and user lists from ZKTeco, Anviz and Hikvision time
 * clocks, and finds such devices on a local network. Poll dispatches on the device's brand to one
 * protocol reader, which fills a BridgePoll. Poll then drops punches at or before the device's
 * stored cursor and sorts the rest. Advance afterwards moves the cursor (LastTime, LastSerial)
 * forward, so the next Poll returns only newer punches. Poll and Advance must run in that order on
 * the same BridgeDevice. All sockets come from IBridgeLinks, so the readers never open connections
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace ZalteRio.Devices
{
    /// <summary>
    /// The LAN bridge's client side of the attendance devices: one poll of a ZKTeco device
    /// (its TCP command protocol), an Anviz device (its binary frames) or a Hikvision device
    /// (ISAPI over HTTP with digest sign-in); moving a device's cursor after a poll; and the
    /// sweep of a /24 network for the ports these devices listen on. The links to the device
    /// (sockets) come from IBridgeLinks, so the same code runs against a stand-in.
    /// </summary>
    public static class LanBridge
    {
        /// <summary>The usual port of each protocol, used when a device's port is 0.</summary>
        public const int ZkPort = 4370, AnvizPort = 5010, HikPort = 80;

        /// <summary>
        /// Any brand other than "hik" or "anviz" is treated as ZKTeco, including an empty brand.
        /// </summary>
        public static int PortOf(BridgeDevice b)
        {
            if (b.Port > 0) return b.Port;
            return b.Brand == "hik" ? HikPort : b.Brand == "anviz" ? AnvizPort : ZkPort;
        }

        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// A missing or unparsable LastTime gives DateTime.MinValue, which means there is no cursor
        /// yet. Every real punch time is then newer.
        /// </summary>
        static DateTime Cursor(BridgeDevice b)
        {
            DateTime t;
            return DateTime.TryParseExact(b.LastTime ?? "", TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)
                ? t : DateTime.MinValue;
        }

        /// <summary>Polls one device: its identity and clock, the punches newer than its cursor,
        /// and with readUsers the people it holds. Never throws: a failure is Ok false with the
        /// reason in Error.</summary>
        public static BridgePoll Poll(BridgeDevice b, IBridgeLinks links, DateTime now, int timeoutMs, bool readUsers)
        {
            var p = new BridgePoll();
            try
            {
                string bad = b.Check();
                if (bad.Length > 0) throw new InvalidOperationException(bad);
                if (b.Brand == "hik") PollHik(b, links, now, timeoutMs, readUsers, p);
                else if (b.Brand == "anviz") PollAnviz(b, links, now, timeoutMs, readUsers, p);
                else PollZk(b, links, now, timeoutMs, readUsers, p);
                DateTime after = Cursor(b);
                // For Hikvision, the event serial number is a second cursor, so events sharing an
                // already-read timestamp are still dropped once their serial has been seen. A
                // serial of 0 is not trusted for this.
                p.Punches.RemoveAll(x => x.Time <= after || (b.Brand == "hik" && x.Serial > 0 && x.Serial <= b.LastSerial));
                p.Punches.Sort((x, y) => x.Time.CompareTo(y.Time));
                DateTime clock;
                if (DateTime.TryParseExact(p.Clock, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out clock))
                    p.DriftSec = (int)Math.Round((clock - now).TotalSeconds);
                p.Ok = true;
            }
            catch (Exception ex)
            {
                p.Ok = false;
                p.Error = ex.Message;
                // Partly read punches are discarded on failure, so Advance never moves the cursor
                // over a poll that broke off midway.
                p.Punches.Clear();
            }
            return p;
        }

        /// <summary>Moves the cursor past what the poll read and notes its error (or clears it).</summary>
        public static void Advance(BridgeDevice b, BridgePoll p, DateTime now)
        {
            if (p == null) return;
            // A failed poll leaves both cursors as they were, so the next poll retries the same
            // range. Only the error text is kept, passed through StaffMember.Cut with a limit of
            // 200.
            if (!p.Ok) { b.LastError = StaffMember.Cut(p.Error, 200); return; }
            b.LastError = "";
            DateTime last = Cursor(b);
            foreach (BridgePoll.Record r in p.Punches)
            {
                // a punch stamped far in the future (a device clock gone wrong) must not push the
                // cursor past every later real punch
                if (r.Time > now.AddDays(1)) continue;
                if (r.Time > last) last = r.Time;
                if (r.Serial > b.LastSerial) b.LastSerial = r.Serial;
            }
            // The cursor is written back only if some punch or an earlier cursor gave a time, so
            // an empty first poll leaves LastTime blank.
            if (last != DateTime.MinValue) b.LastTime = last.ToString(TimeFormat, CultureInfo.InvariantCulture);
            // A poll that did not read users, or read none, keeps the user count from before.
            if (p.Users.Count > 0) b.Users = p.Users.Count;
        }

        /// <summary>Sweeps prefix.1 to prefix.max for the devices' ports: ZK (4370), Anviz (5010),
        /// then HTTP (80) for Hikvision. Gives (host, "zk"|"anviz"|"hik") in address order.</summary>
        public static List<KeyValuePair<string, string>> Scan(string prefix, Func<string, int, bool> open, int max)
        {
            var found = new List<KeyValuePair<string, string>>();
            string pre = (prefix ?? "").Trim().TrimEnd('.');
            string[] parts = pre.Split('.');
            // The prefix must be exactly three dot-separated numbers of at most 255.
            // NumberStyles.None rejects signs, spaces and empty parts, so a malformed prefix
            // yields an empty list rather than probing odd hosts.
            if (parts.Length != 3) return found;
            foreach (string s in parts)
            {
                int n;
                if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n > 255) return found;
            }
            // The last host number is kept between 1 and 254, so a max of 0 or less still probes
            // host 1, and 300 stops at 254.
            int last = Math.Max(1, Math.Min(254, max));
            var hits = new string[last + 1];
            // Up to 32 hosts are probed at once. Each iteration writes only its own slot of hits,
            // so no lock is needed, and reading the slots afterwards restores address order. The
            // first port that answers decides the brand, so a ZK device that also serves HTTP
            // reports as "zk".
            Parallel.For(1, last + 1, new ParallelOptions { MaxDegreeOfParallelism = 32 }, i =>
            {
                string host = pre + "." + i.ToString(CultureInfo.InvariantCulture);
                if (open(host, ZkPort)) hits[i] = "zk";
                else if (open(host, AnvizPort)) hits[i] = "anviz";
                else if (open(host, HikPort)) hits[i] = "hik";
            });
            for (int i = 1; i <= last; i++)
                if (hits[i] != null) found.Add(new KeyValuePair<string, string>(pre + "." + i.ToString(CultureInfo.InvariantCulture), hits[i]));
            return found;
        }

        // =====================================================================================
        // ZKTeco: command packets (command, checksum, session, reply number, data), carried in
        // the TCP frame the link adds.

        const ushort CmdConnect = 1000, CmdExit = 1001, CmdEnable = 1002, CmdDisable = 1003, CmdAuth = 1102,
            CmdAckOk = 2000, CmdAckError = 2001, CmdAckData = 2002, CmdAckUnauth = 2005,
            CmdPrepareData = 1500, CmdData = 1501, CmdFreeData = 1502, CmdPrepareBuffer = 1503, CmdReadBuffer = 1504,
            CmdGetTime = 201, CmdOptionsRrq = 11, CmdGetVersion = 1100, CmdGetFreeSizes = 50,
            CmdAttLogRrq = 13, CmdUserTempRrq = 9;
        /// <summary>
        /// The most bytes asked for in one CmdReadBuffer request. A 100000-byte buffer is fetched
        /// as 65472 and then 34528.
        /// </summary>
        const int ChunkMax = 0xFFC0;

        /// <summary>
        /// Holds one ZK TCP conversation: the session id the device hands out, and the reply
        /// counter stamped on every packet sent.
        /// </summary>
        sealed class ZkSession
        {
            readonly IDeviceLink _link;
            readonly int _timeout;
            public ushort Session;
            /// <summary>
            /// Starts at 0xFFFE so that the first Send increments it to (0xFFFE + 1) % 0xFFFF = 0.
            /// </summary>
            ushort _reply = 0xFFFE;

            public ZkSession(IDeviceLink link, int timeout) { _link = link; _timeout = timeout; }

            /// <summary>
            /// Adds the packet as little-endian 16-bit words, folding any overflow back by
            /// subtracting 0xFFFF. A trailing odd byte is added on its own, and the result is the
            /// bitwise complement.
            /// </summary>
            public static ushort Checksum(byte[] p)
            {
                int sum = 0, i = 0;
                for (; i + 1 < p.Length; i += 2)
                {
                    sum += p[i] | (p[i + 1] << 8);
                    if (sum > 0xFFFF) sum -= 0xFFFF;
                }
                if (i < p.Length) sum += p[i];
                while (sum > 0xFFFF) sum -= 0xFFFF;
                return (ushort)(~sum & 0xFFFF);
            }

            public void Send(ushort cmd, byte[] data)
            {
                _reply = (ushort)((_reply + 1) % 0xFFFF);
                byte[] body = data ?? new byte[0];
                var p = new byte[8 + body.Length];
                // The checksum field is zeroed first because Checksum covers the whole packet,
                // including that field; the real value is written over it afterwards.
                W16(p, 0, cmd); W16(p, 2, 0); W16(p, 4, Session); W16(p, 6, _reply);
                Buffer.BlockCopy(body, 0, p, 8, body.Length);
                W16(p, 2, Checksum(p));
                _link.Send(p);
            }

            /// <summary>The next packet: its command and its data.</summary>
            public ushort Receive(out byte[] data)
            {
                byte[] r = _link.Receive(_timeout);
                if (r == null || r.Length < 8) throw new TimeoutException("no answer from the device");
                ushort cmd = R16(r, 0);
                // Only the first AckOk sets the session, and only when none is known yet; later
                // replies never change it.
                if (cmd == CmdAckOk && Session == 0) Session = R16(r, 4);
                data = new byte[r.Length - 8];
                Buffer.BlockCopy(r, 8, data, 0, data.Length);
                return cmd;
            }

            public ushort Ask(ushort cmd, byte[] data, out byte[] reply)
            {
                Send(cmd, data);
                return Receive(out reply);
            }

            public byte[] Must(ushort cmd, byte[] data)
            {
                byte[] reply;
                ushort r = Ask(cmd, data, out reply);
                // Data-bearing replies count as success as well as a plain AckOk.
                if (r != CmdAckOk && r != CmdAckData && r != CmdData) throw new InvalidOperationException("device refused command " + cmd.ToString(CultureInfo.InvariantCulture));
                return reply;
            }

            /// <summary>A whole buffer the device prepares (attendance log, users), however it sends it.</summary>
            public byte[] ReadBuffer(ushort what, int fct)
            {
                var req = new byte[11];
                // The request is a flag byte 1, the buffer kind, the fct argument, and four zero
                // bytes.
                req[0] = 1; W16(req, 1, what); W32(req, 3, (uint)fct); W32(req, 7, 0);
                byte[] reply;
                ushort r = Ask(CmdPrepareBuffer, req, out reply);
                // A small buffer can arrive whole in the reply to the prepare request, and then no
                // chunked reading follows.
                if (r == CmdData) return reply;
                if (r != CmdAckOk || reply.Length < 5) throw new InvalidOperationException("device refused to read its records");
                // The AckOk reply carries the buffer's total size as a 32-bit value after its
                // first byte.
                int size = (int)R32(reply, 1);
                var all = new List<byte>(size);
                int start = 0;
                while (start < size)
                {
                    int len = Math.Min(ChunkMax, size - start);
                    var rq = new byte[8];
                    W32(rq, 0, (uint)start); W32(rq, 4, (uint)len);
                    byte[] chunk;
                    ushort c = Ask(CmdReadBuffer, rq, out chunk);
                    if (c == CmdData) all.AddRange(chunk);
                    else if (c == CmdPrepareData)
                    {
                        // A PrepareData answer announces how many bytes will follow in Data
                        // packets; without those 4 bytes the chunk length is expected. After the
                        // Data packets the device sends one more packet, which is read and ignored
                        // so it does not get mistaken for the answer to the next request.
                        int want = chunk.Length >= 4 ? (int)R32(chunk, 0) : len, got = 0;
                        while (got < want)
                        {
                            byte[] part;
                            ushort pc = Receive(out part);
                            if (pc != CmdData) throw new InvalidOperationException("device broke off while sending records");
                            all.AddRange(part);
                            got += part.Length;
                        }
                        byte[] ack;
                        Receive(out ack);
                    }
                    else throw new InvalidOperationException("device refused to send its records");
                    start += len;
                }
                // Tells the device to release the prepared buffer; its answer is not checked.
                Ask(CmdFreeData, null, out reply);
                return all.ToArray();
            }
        }

        /// <summary>
        /// Little-endian field writers and readers, matching the ZK packet layout.
        /// </summary>
        static void W16(byte[] b, int at, ushort v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); }
        static void W32(byte[] b, int at, uint v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24); }
        static ushort R16(byte[] b, int at) { return (ushort)(b[at] | (b[at + 1] << 8)); }
        static uint R32(byte[] b, int at) { return (uint)(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24)); }

        /// <summary>A ZK time value: seconds, minutes, hours, days of 31, months of 12, years from 2000.</summary>
        public static DateTime ZkTime(uint t)
        {
            // Mixed-radix decoding in which every month counts 31 days. For example, t = 3725
            // gives 01:02:05 on the first day of the first month of year 2000. A day that the
            // month does not have, such as the 31st of a 30-day month, gives DateTime.MinValue
            // instead of throwing.
            int sec = (int)(t % 60); t /= 60;
            int min = (int)(t % 60); t /= 60;
            int hour = (int)(t % 24); t /= 24;
            int day = (int)(t % 31) + 1; t /= 31;
            int month = (int)(t % 12) + 1; t /= 12;
            int year = (int)t + 2000;
            if (day > DateTime.DaysInMonth(year, month)) return DateTime.MinValue;
            return new DateTime(year, month, day, hour, min, sec);
        }

        /// <summary>The ZK comm key sign-in for a session: the key's bits, plus the session,
        /// scrambled with "ZKSO" and a tick byte, as the devices expect it.</summary>
        public static byte[] CommKey(uint key, ushort session)
        {
            uint k = 0;
            // Reverses the key's bit order: bit 0 of key ends up as bit 31 of k. A key of 1 gives
            // 0x80000000.
            for (int i = 0; i < 32; i++) k = (key & (1u << i)) != 0 ? (k << 1) | 1u : k << 1;
            // The session id is added with uint wraparound before the bytes are scrambled.
            k += session;
            byte[] b = { (byte)k, (byte)(k >> 8), (byte)(k >> 16), (byte)(k >> 24) };
            b[0] ^= (byte)'Z'; b[1] ^= (byte)'K'; b[2] ^= (byte)'S'; b[3] ^= (byte)'O';
            // swap the two 16-bit halves
            byte[] s = { b[2], b[3], b[0], b[1] };
            const byte tick = 50;
            // The third byte is replaced by the tick itself rather than XORed with it.
            return new[] { (byte)(s[0] ^ tick), (byte)(s[1] ^ tick), tick, (byte)(s[3] ^ tick) };
        }

        /// <summary>
        /// Reads a zero-padded text field of at most len bytes starting at at. Decoding stops at
        /// the first zero byte and the result is trimmed; an offset past the end gives "".
        /// </summary>
        static string Text(byte[] d, int at, int len)
        {
            if (at >= d.Length) return "";
            int n = Math.Min(len, d.Length - at), end = at;
            while (end < at + n && d[end] != 0) end++;
            return Encoding.UTF8.GetString(d, at, end - at).Trim();
        }

        static void PollZk(BridgeDevice b, IBridgeLinks links, DateTime now, int timeout, bool readUsers, BridgePoll p)
        {
            using (IDeviceLink link = links.Tcp(b.Host.Trim(), PortOf(b), timeout))
            {
                var z = new ZkSession(link, timeout);
                byte[] reply;
                z.Send(CmdConnect, null);
                // The connect reply is read straight from the link instead of through Receive,
                // because the session id must also be taken from an AckUnauth reply. Receive only
                // records the session from AckOk.
                byte[] raw = link.Receive(timeout);
                if (raw == null || raw.Length < 8) throw new TimeoutException("no answer from the device");
                ushort cmd = R16(raw, 0);
                z.Session = R16(raw, 4);
                if (cmd == CmdAckUnauth)
                {
                    uint key = 0;
                    // A key that does not parse as a plain unsigned number is sent as 0.
                    if (b.Key.Length > 0) uint.TryParse(b.Key, NumberStyles.None, CultureInfo.InvariantCulture, out key);
                    if (z.Ask(CmdAuth, CommKey(key, z.Session), out reply) != CmdAckOk) throw new UnauthorizedAccessException("the comm key was refused");
                }
                else if (cmd != CmdAckOk) throw new InvalidOperationException("the device refused the connection");
                try
                {
                    byte[] opt = z.Must(CmdOptionsRrq, Encoding.ASCII.GetBytes("~SerialNumber\0"));
                    string sn = Text(opt, 0, opt.Length);
                    int eq = sn.IndexOf('=');
                    // The options reply has the form name=value, so only the text after '=' is
                    // kept; without '=' the whole text is used.
                    p.Serial = eq >= 0 ? sn.Substring(eq + 1).Trim() : sn;
                    byte[] ver = z.Must(CmdGetVersion, null);
                    p.Firmware = Text(ver, 0, ver.Length);
                    byte[] tm = z.Must(CmdGetTime, null);
                    if (tm.Length >= 4)
                    {
                        DateTime clock = ZkTime(R32(tm, 0));
                        if (clock != DateTime.MinValue) p.Clock = clock.ToString(TimeFormat, CultureInfo.InvariantCulture);
                    }
                    int records = 0;
                    // The free-sizes reply carries the stored attendance record count at offset
                    // 32. It is used only to work out the record size; 0 means unknown.
                    if (z.Ask(CmdGetFreeSizes, null, out reply) == CmdAckOk && reply.Length >= 40) records = (int)R32(reply, 32);
                    // The device is disabled while its buffers are read, and the finally below
                    // re-enables it even when reading throws.
                    z.Ask(CmdDisable, null, out reply);
                    try
                    {
                        byte[] log = z.ReadBuffer(CmdAttLogRrq, 0);
                        ReadZkLog(log, records, p);
                        if (readUsers) ReadZkUsers(z.ReadBuffer(CmdUserTempRrq, 5), p);
                    }
                    finally { z.Ask(CmdEnable, null, out reply); }
                }
                finally
                {
                    // Errors during sign-off are swallowed so they never replace the exception
                    // that ended the poll.
                    try { z.Send(CmdExit, null); link.Receive(timeout); } catch (Exception) { }
                }
            }
        }

        static void ReadZkLog(byte[] buf, int records, BridgePoll p)
        {
            if (buf.Length < 4) return;
            // The length prefix is clamped to the bytes actually received, so a prefix larger than
            // the buffer cannot make the loop read past the end.
            int size = (int)Math.Min(R32(buf, 0), (uint)(buf.Length - 4));
            if (size <= 0) return;
            // Record size comes first from size divided by the record count, when that divides
            // exactly. Otherwise it is 40, 16 or 8, whichever divides the size first; 400 bytes
            // with 10 records gives 40. Any size other than 8 or 16 is read with the 40-byte
            // layout.
            int rec = records > 0 && size % records == 0 ? size / records : size % 40 == 0 ? 40 : size % 16 == 0 ? 16 : 8;
            for (int at = 4; at + rec <= 4 + size; at += rec)
            {
                var r = new BridgePoll.Record();
                if (rec == 8)
                {
                    r.Code = R16(buf, at).ToString(CultureInfo.InvariantCulture);
                    r.Verify = buf[at + 2];
                    r.Time = ZkTime(R32(buf, at + 3));
                    r.Status = buf[at + 7];
                }
                else if (rec == 16)
                {
                    r.Code = R32(buf, at).ToString(CultureInfo.InvariantCulture);
                    r.Time = ZkTime(R32(buf, at + 4));
                    r.Verify = buf[at + 8];
                    r.Status = buf[at + 9];
                }
                else
                {
                    r.Code = Text(buf, at + 2, 24);
                    if (r.Code.Length == 0) r.Code = R16(buf, at).ToString(CultureInfo.InvariantCulture);
                    r.Verify = buf[at + 26];
                    r.Time = ZkTime(R32(buf, at + 27));
                    r.Status = buf[at + 31];
                }
                // Records whose time does not decode are dropped rather than stored with
                // DateTime.MinValue.
                if (r.Time != DateTime.MinValue) p.Punches.Add(r);
            }
        }

        static void ReadZkUsers(byte[] buf, BridgePoll p)
        {
            if (buf.Length < 4) return;
            int size = (int)Math.Min(R32(buf, 0), (uint)(buf.Length - 4));
            // A buffer whose length is a multiple of 72 is read as 72-byte user records, and any
            // other as 28-byte ones.
            int rec = size % 72 == 0 ? 72 : 28;
            for (int at = 4; at + rec <= 4 + size; at += rec)
            {
                var u = new BridgePoll.DeviceUser();
                if (rec == 72)
                {
                    u.Name = Text(buf, at + 11, 24);
                    u.Code = Text(buf, at + 48, 24);
                    if (u.Code.Length == 0) u.Code = R16(buf, at).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    u.Name = Text(buf, at + 8, 8);
                    u.Code = R32(buf, at + 24).ToString(CultureInfo.InvariantCulture);
                }
                // Users with no code are skipped.
                if (u.Code.Length > 0) p.Users.Add(u);
            }
        }

        // =====================================================================================
        // Anviz: frames of STX 0xA5, the device number (4 bytes, big-endian), the command, the
        // data length (2 bytes, big-endian), the data and a CRC-16 (low byte first). A reply
        // carries command + 0x80 and a result byte (0 = done) before its length.

        const byte AnvizInfo = 0x30, AnvizTime = 0x38, AnvizRecordInfo = 0x3C, AnvizRecords = 0x40, AnvizStaff = 0x42;

        /// <summary>CRC-16 (polynomial 0x8408 reflected, start 0xFFFF) of the bytes.</summary>
        public static ushort AnvizCrc(byte[] b, int count)
        {
            // Each byte is XORed in and shifted out low bit first, so the checksum is written low
            // byte first in the frame.
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0x8408) : (ushort)(crc >> 1);
            }
            return crc;
        }

        static byte[] AnvizAsk(IDeviceLink link, uint devNo, byte cmd, byte[] data, int timeout)
        {
            byte[] d = data ?? new byte[0];
            // The frame is 8 header bytes, the data, then 2 CRC bytes; the CRC covers everything
            // before it.
            var f = new byte[8 + d.Length + 2];
            f[0] = 0xA5;
            f[1] = (byte)(devNo >> 24); f[2] = (byte)(devNo >> 16); f[3] = (byte)(devNo >> 8); f[4] = (byte)devNo;
            f[5] = cmd; f[6] = (byte)(d.Length >> 8); f[7] = (byte)d.Length;
            Buffer.BlockCopy(d, 0, f, 8, d.Length);
            ushort crc = AnvizCrc(f, 8 + d.Length);
            f[8 + d.Length] = (byte)crc; f[9 + d.Length] = (byte)(crc >> 8);
            link.Send(f);
            byte[] r = link.Receive(timeout);
            // The smallest valid reply has 11 bytes: STX, 4-byte device number, command, result,
            // 2-byte length and the CRC.
            if (r == null || r.Length < 11) throw new TimeoutException("no answer from the device");
            if (r[0] != 0xA5 || r[5] != (byte)(cmd + 0x80)) throw new InvalidOperationException("the device answered something else");
            // Reply data starts at offset 9 because the reply's result byte pushes the length
            // field one byte later than in a request.
            int len = (r[7] << 8) | r[8];
            if (r.Length < 11 + len) throw new InvalidOperationException("the device's answer was cut short");
            ushort got = (ushort)(r[9 + len] | (r[10 + len] << 8));
            if (got != AnvizCrc(r, 9 + len)) throw new InvalidOperationException("the device's answer was damaged");
            // The result byte is checked only after the CRC, so a damaged reply is reported as
            // damaged rather than as refused.
            if (r[6] != 0) throw new InvalidOperationException("the device refused command 0x" + cmd.ToString("X2", CultureInfo.InvariantCulture));
            var outp = new byte[len];
            Buffer.BlockCopy(r, 9, outp, 0, len);
            return outp;
        }

        /// <summary>An Anviz record time: seconds from 2000-01-02 00:00:00 (the devices' own epoch).</summary>
        public static DateTime AnvizTimeOf(uint seconds) { return new DateTime(2000, 1, 2).AddSeconds(seconds); }

        static void PollAnviz(BridgeDevice b, IBridgeLinks links, DateTime now, int timeout, bool readUsers, BridgePoll p)
        {
            int port = PortOf(b);
            using (IDeviceLink link = links.Tcp(b.Host.Trim(), port, timeout))
            {
                uint no = b.DeviceNo;
                byte[] info = AnvizAsk(link, no, AnvizInfo, null, timeout);
                p.Firmware = Encoding.ASCII.GetString(info, 0, Math.Min(8, info.Length)).Trim('\0', ' ');
                // The serial is built from the configured device number rather than read from the
                // device.
                p.Serial = "ANVIZ-" + no.ToString(CultureInfo.InvariantCulture);
                byte[] t = AnvizAsk(link, no, AnvizTime, null, timeout);
                // The six clock bytes are checked to be in range before a DateTime is built, so a
                // garbled clock leaves Clock empty instead of failing the poll.
                if (t.Length >= 6 && t[1] >= 1 && t[1] <= 12 && t[2] >= 1 && t[2] <= DateTime.DaysInMonth(2000 + t[0], t[1]) && t[3] < 24 && t[4] < 60 && t[5] < 60)
                    p.Clock = new DateTime(2000 + t[0], t[1], t[2], t[3], t[4], t[5]).ToString(TimeFormat, CultureInfo.InvariantCulture);
                byte[] ri = AnvizAsk(link, no, AnvizRecordInfo, null, timeout);
                // The record total is a 24-bit big-endian value. When the reply is too short it is
                // int.MaxValue, and only a short batch ends the loop.
                int total = ri.Length >= 15 ? (ri[12] << 16) | (ri[13] << 8) | ri[14] : int.MaxValue;
                int read = 0;
                byte flag = 1;
                while (read < total)
                {
                    // Records are asked for 25 at a time; flag 1 marks the first request of the
                    // read and 0 each later one.
                    byte[] rec = AnvizAsk(link, no, AnvizRecords, new byte[] { flag, 25 }, timeout);
                    flag = 0;
                    int n = rec.Length > 0 ? rec[0] : 0;
                    // Each record is 14 bytes after a count byte. The loop also stops at the bytes
                    // actually present, so a count larger than the data reads only whole records.
                    for (int i = 0; i < n && 1 + i * 14 + 14 <= rec.Length; i++)
                    {
                        int at = 1 + i * 14;
                        ulong code = 0;
                        for (int k = 0; k < 5; k++) code = (code << 8) | rec[at + k];
                        // The record time is a big-endian second count from the device's own
                        // epoch.
                        uint secs = (uint)((rec[at + 5] << 24) | (rec[at + 6] << 16) | (rec[at + 7] << 8) | rec[at + 8]);
                        p.Punches.Add(new BridgePoll.Record
                        {
                            Code = code.ToString(CultureInfo.InvariantCulture), Time = AnvizTimeOf(secs),
                            Verify = rec[at + 9], Status = rec[at + 10] & 0x7F
                        });
                    }
                    read += n;
                    if (n < 25) break;
                }
                if (readUsers)
                {
                    flag = 1;
                    // Staff are read 12 per request, 30 bytes each, with a 5-byte big-endian code
                    // and a 10-byte name at offset 11. The guard caps the loop at 1000 requests if
                    // the device keeps sending full batches.
                    for (int guard = 0; guard < 1000; guard++)
                    {
                        byte[] st = AnvizAsk(link, no, AnvizStaff, new byte[] { flag, 12 }, timeout);
                        flag = 0;
                        int n = st.Length > 0 ? st[0] : 0;
                        for (int i = 0; i < n && 1 + i * 30 + 30 <= st.Length; i++)
                        {
                            int at = 1 + i * 30;
                            ulong code = 0;
                            for (int k = 0; k < 5; k++) code = (code << 8) | st[at + k];
                            p.Users.Add(new BridgePoll.DeviceUser { Code = code.ToString(CultureInfo.InvariantCulture), Name = Text(st, at + 11, 10) });
                        }
                        if (n < 12) break;
                    }
                }
            }
        }

        // =====================================================================================
        // Hikvision: ISAPI over HTTP. Device info and time as XML, access-control events and
        // users as JSON searches, signed in with HTTP digest (or basic when the device asks for it).

        sealed class HikClient
        {
            readonly IBridgeLinks _links;
            readonly BridgeDevice _b;
            readonly int _timeout;
            /// <summary>
            /// The last authentication challenge, kept across calls so later requests are signed
            /// without another 401 round trip.
            /// </summary>
            string _realm, _nonce, _qop, _opaque;
            bool _basic;
            /// <summary>
            /// The digest nonce count, reset with each new challenge and incremented once per
            /// signed request.
            /// </summary>
            int _nc;

            public HikClient(IBridgeLinks links, BridgeDevice b, int timeout) { _links = links; _b = b; _timeout = timeout; }

            static string Md5(string s)
            {
                using (var md5 = MD5.Create())
                    return TillSigning.Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(s)));
            }

            /// <summary>
            /// Reads name=value out of a challenge header, quoted or up to the next comma. A
            /// missing name gives "", so _qop and _opaque always have a Length after a digest
            /// challenge.
            /// </summary>
            static string Part(string header, string name)
            {
                int i = header.IndexOf(name + "=", StringComparison.OrdinalIgnoreCase);
                if (i < 0) return "";
                i += name.Length + 1;
                if (i < header.Length && header[i] == '"')
                {
                    int end = header.IndexOf('"', i + 1);
                    return end > i ? header.Substring(i + 1, end - i - 1) : "";
                }
                int stop = header.IndexOf(',', i);
                return (stop < 0 ? header.Substring(i) : header.Substring(i, stop - i)).Trim();
            }

            string Authorization(string method, string path)
            {
                if (_basic)
                    return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_b.User + ":" + _b.Password));
                // Before any challenge has arrived there is nothing to sign with, so the first
                // request goes without an Authorization header.
                if (_nonce == null) return null;
                _nc++;
                string nc = _nc.ToString("x8", CultureInfo.InvariantCulture);
                string cnonce = Guid.NewGuid().ToString("N").Substring(0, 16);
                string ha1 = Md5(_b.User + ":" + _realm + ":" + _b.Password), ha2 = Md5(method + ":" + path);
                bool qop = _qop.Length > 0;
                // With qop=auth the response also hashes the nonce count and client nonce; without
                // qop it is hash(ha1:nonce:ha2).
                string resp = qop ? Md5(ha1 + ":" + _nonce + ":" + nc + ":" + cnonce + ":auth:" + ha2) : Md5(ha1 + ":" + _nonce + ":" + ha2);
                var sb = new StringBuilder("Digest username=\"").Append(_b.User).Append("\", realm=\"").Append(_realm)
                    .Append("\", nonce=\"").Append(_nonce).Append("\", uri=\"").Append(path).Append("\", response=\"").Append(resp).Append('"');
                if (qop) sb.Append(", qop=auth, nc=").Append(nc).Append(", cnonce=\"").Append(cnonce).Append('"');
                if (_opaque.Length > 0) sb.Append(", opaque=\"").Append(_opaque).Append('"');
                return sb.ToString();
            }

            static string Header(HttpExchange x, string name)
            {
                foreach (var kv in x.ResponseHeaders)
                    if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
                return "";
            }

            /// <summary>
            /// At most two round trips per call. A first 401 stores the challenge and the request
            /// is retried signed; a second 401 means the credentials were refused.
            /// </summary>
            public string Call(string method, string path, string body)
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    var x = new HttpExchange { Method = method, Path = path, Body = body ?? "" };
                    if (!string.IsNullOrEmpty(body)) x.Headers["Content-Type"] = "application/json";
                    string auth = Authorization(method, path);
                    if (auth != null) x.Headers["Authorization"] = auth;
                    // Each request gets its own link, opened and disposed around the single
                    // exchange.
                    using (IHttpLink link = _links.Http(_b.Host.Trim(), PortOf(_b), _timeout)) link.Send(x, _timeout);
                    if (x.Status == 401 && attempt == 0)
                    {
                        string wa = Header(x, "WWW-Authenticate");
                        if (wa.StartsWith("Basic", StringComparison.OrdinalIgnoreCase)) _basic = true;
                        else
                        {
                            _realm = Part(wa, "realm"); _nonce = Part(wa, "nonce"); _opaque = Part(wa, "opaque");
                            _qop = Part(wa, "qop").IndexOf("auth", StringComparison.OrdinalIgnoreCase) >= 0 ? "auth" : "";
                            _nc = 0;
                        }
                        continue;
                    }
                    if (x.Status == 401) throw new UnauthorizedAccessException("the device refused the user name or password");
                    // Any status outside 200–299 fails the call, so the XML and JSON readers only
                    // ever see successful bodies.
                    if (x.Status < 200 || x.Status >= 300) throw new InvalidOperationException("the device answered HTTP " + x.Status.ToString(CultureInfo.InvariantCulture));
                    return x.ResponseBody ?? "";
                }
                throw new UnauthorizedAccessException("the device refused the user name or password");
            }
        }

        /// <summary>
        /// Finds only the first plain &lt;name&gt; tag; a tag with attributes is not matched.
        /// </summary>
        static string Tag(string xml, string name)
        {
            int a = xml.IndexOf("<" + name + ">", StringComparison.Ordinal);
            if (a < 0) return "";
            a += name.Length + 2;
            int b = xml.IndexOf("</" + name + ">", a, StringComparison.Ordinal);
            return b > a ? xml.Substring(a, b - a).Trim() : "";
        }

        /// <summary>An ISAPI time ("2024-05-01T08:59:12+04:00") as the device's wall clock.</summary>
        static DateTime HikWall(string s)
        {
            // Only the first 19 characters are read, so the UTC offset is ignored and the device's
            // own wall-clock time is kept.
            if (string.IsNullOrEmpty(s) || s.Length < 19) return DateTime.MinValue;
            DateTime t;
            return DateTime.TryParseExact(s.Substring(0, 19), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)
                ? t : DateTime.MinValue;
        }

        static string HikStamp(DateTime wall)
        {
            // Adds this machine's local offset for that wall time. Duration makes the hours
            // positive, so an offset of −3:30 is written as "-03:30".
            TimeSpan off = TimeZoneInfo.Local.GetUtcOffset(wall);
            return wall.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + (off < TimeSpan.Zero ? "-" : "+")
                + off.Duration().ToString("hh\\:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps the device's attendance status names onto numbers; any other name gives −1.
        /// </summary>
        static int HikStatus(string s)
        {
            switch ((s ?? "").ToLowerInvariant())
            {
                case "checkin": return 0;
                case "checkout": return 1;
                case "breakout": return 2;
                case "breakin": return 3;
                case "overtimein": return 4;
                case "overtimeout": return 5;
                default: return -1;
            }
        }

        static int HikVerify(string s)
        {
            string v = (s ?? "").ToLowerInvariant();
            // The checks run in order, so a mode naming both face and fingerprint reports face
            // (15).
            if (v.Contains("face")) return 15;
            if (v.Contains("fp") || v.Contains("finger")) return 1;
            if (v.Contains("card")) return 2;
            if (v.Contains("pw") || v.Contains("password")) return 0;
            return -1;
        }

        static void PollHik(BridgeDevice b, IBridgeLinks links, DateTime now, int timeout, bool readUsers, BridgePoll p)
        {
            var c = new HikClient(links, b, timeout);
            string info = c.Call("GET", "/ISAPI/System/deviceInfo", null);
            p.Serial = Tag(info, "serialNumber");
            p.Firmware = Tag(info, "firmwareVersion");
            string time = c.Call("GET", "/ISAPI/System/time", null);
            DateTime clock = HikWall(Tag(time, "localTime"));
            if (clock != DateTime.MinValue) p.Clock = clock.ToString(TimeFormat, CultureInfo.InvariantCulture);

            DateTime from = Cursor(b);
            // With no cursor yet, the search reaches back 30 days from today's midnight.
            if (from == DateTime.MinValue) from = now.Date.AddDays(-30);
            // The same search id is used for every page of both the event search and the user
            // search.
            string search = Guid.NewGuid().ToString("N");
            int position = 0;
            for (int guard = 0; guard < 400; guard++)
            {
                string body = JsonText.Write(JsonText.Obj().Set("AcsEventCond", JsonText.Obj()
                    .Set("searchID", search).Set("searchResultPosition", position).Set("maxResults", 30)
                    .Set("major", 5).Set("minor", 0).Set("startTime", HikStamp(from)).Set("endTime", HikStamp(now.AddDays(1)))));
                object doc = JsonText.Parse(c.Call("POST", "/ISAPI/AccessControl/AcsEvent?format=json", body));
                object ev = JsonText.Get(doc, "AcsEvent");
                List<object> list = JsonText.Arr(ev, "InfoList");
                foreach (object e in list)
                {
                    string code = JsonText.Str(e, "employeeNoString");
                    // employeeNoString is preferred and employeeNo is the fallback. Events with no
                    // code or no readable time are skipped.
                    if (code.Length == 0) code = JsonText.Str(e, "employeeNo");
                    DateTime at = HikWall(JsonText.Str(e, "time"));
                    if (code.Length == 0 || at == DateTime.MinValue) continue;
                    p.Punches.Add(new BridgePoll.Record
                    {
                        Code = code, Time = at, Name = JsonText.Str(e, "name"), Serial = JsonText.Long(e, "serialNo"),
                        Status = HikStatus(JsonText.Str(e, "attendanceStatus")), Verify = HikVerify(JsonText.Str(e, "currentVerifyMode"))
                    });
                }
                position += list.Count;
                // Paging advances by the number of items received and stops on an empty page or
                // when the device no longer says "MORE". With the 400-page guard and 30 per page,
                // at most 12000 events are read.
                if (list.Count == 0 || JsonText.Str(ev, "responseStatusStrg") != "MORE") break;
            }

            if (!readUsers) return;
            position = 0;
            for (int guard = 0; guard < 400; guard++)
            {
                string body = JsonText.Write(JsonText.Obj().Set("UserInfoSearchCond", JsonText.Obj()
                    .Set("searchID", search).Set("searchResultPosition", position).Set("maxResults", 30)));
                object doc = JsonText.Parse(c.Call("POST", "/ISAPI/AccessControl/UserInfo/Search?format=json", body));
                object us = JsonText.Get(doc, "UserInfoSearch");
                List<object> list = JsonText.Arr(us, "UserInfo");
                foreach (object u in list)
                {
                    string code = JsonText.Str(u, "employeeNo");
                    // Users with an empty employee number are skipped.
                    if (code.Length > 0) p.Users.Add(new BridgePoll.DeviceUser { Code = code, Name = JsonText.Str(u, "name") });
                }
                position += list.Count;
                // User paging follows the same rules as the event search above.
                if (list.Count == 0 || JsonText.Str(us, "responseStatusStrg") != "MORE") break;
            }
        }
    }
}
