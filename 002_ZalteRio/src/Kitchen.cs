/*
 * Moves kitchen orders between this machine and other devices over TCP using a tab-separated,
 * one-line-per-request text protocol. Callers use either the local source, which works on the
 * order store directly, or the network source, which sends each operation to a remote
 * KitchenServer. KitchenServer accepts each connection on a pool thread, checks the peer address,
 * reads one command line and writes back one reply. The reply is "OK", "ERR", or for LIST each
 * order block followed by a KEY line and a "---" separator, with "END" at the close. NetInfo lists
 * this machine's IPv4 addresses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZalteRio
{
    // مصدر طلبات المطبخ. الشاشة لا تعرف أين تُخزَّن الطلبات:
    //   LocalKitchenSource   = الملف في مجلد البيانات (هذا الجهاز هو المطبخ).
    //   NetworkKitchenSource = جهاز آخر تُجلب منه الطلبات عبر الشبكة.
    public class LocalKitchenSource : IKitchenSource
    {
        /// <summary>
        /// Each member hands the call straight to the matching Store method, so changes apply to
        /// the local order store at once.
        /// </summary>
        public List<KitchenOrder> Load() { return Store.LoadKitchenOrders(); }
        public void SetStatus(KitchenOrder o, string status) { Store.SetKitchenStatus(o, status); }
        public void SetPaused(KitchenOrder o, bool paused) { Store.SetKitchenPaused(o, paused); }
        public void Remove(KitchenOrder o) { Store.RemoveKitchenOrder(o); }
        public void ClearDone() { Store.ClearKitchenDone(); }
        public string Describe() { return L.T("kds_local"); }
    }

    public class NetworkKitchenSource : IKitchenSource
    {
        private readonly string _host;
        private readonly int _port;

        public NetworkKitchenSource(string host, int port)
        {
            _host = host;
            _port = port;
        }

        /// <summary>
        /// Builds orders from the LIST reply. Lines gather into a block until "---" or "END", and
        /// each block, including its KEY line, goes to Store.ParseOrder. Blocks that parse to an
        /// order number of 0 or less are dropped. A reply without END still has its last block
        /// parsed after the loop.
        /// </summary>
        public List<KitchenOrder> Load()
        {
            string raw = Send("LIST");
            var list = new List<KitchenOrder>();
            var part = new List<string>();
            foreach (string line0 in raw.Split('\n'))
            {
                string line = line0.TrimEnd('\r');
                if (line == "END") break;
                if (line == "---")
                {
                    if (part.Count > 0)
                    {
                        KitchenOrder o = Store.ParseOrder(part);
                        if (o.OrderNo > 0) list.Add(o);
                        part.Clear();
                    }
                    continue;
                }
                part.Add(line);
            }
            if (part.Count > 0)
            {
                KitchenOrder o = Store.ParseOrder(part);
                if (o.OrderNo > 0) list.Add(o);
            }
            // Orders come back sorted by ascending order number, whatever order the server sent
            // them in.
            list.Sort(delegate(KitchenOrder a, KitchenOrder b) { return a.OrderNo.CompareTo(b.OrderNo); });
            return list;
        }

        public void SetStatus(KitchenOrder o, string status)
        {
            // Sends all four fields even when the key is empty. The server then sees an empty
            // fourth field and finds the order by number instead.
            Send("STATUS\t" + o.OrderNo + "\t" + status + "\t" + o.Key);
        }

        public void SetPaused(KitchenOrder o, bool paused)
        {
            // Pause is only sent when the order has a key, because the server's PAUSE command
            // finds orders by key alone.
            if (o.Key.Length > 0) Send("PAUSE\t" + o.Key + "\t" + (paused ? "1" : "0"));
        }

        public void Remove(KitchenOrder o)
        {
            Send("REMOVE\t" + o.OrderNo + "\t" + o.Key);
        }

        public void ClearDone()
        {
            Send("CLEARDONE");
        }

        public string Describe()
        {
            return _host + ":" + _port;
        }

        /// <summary>
        /// Opens a new connection for every command, writes the command plus a newline, and reads
        /// until the server closes the connection. Connect failures and write errors propagate to
        /// the caller. A failure during the read ends it quietly and returns whatever text has
        /// arrived so far.
        /// </summary>
        private string Send(string command)
        {
            using (TcpClient c = new TcpClient())
            {
                IAsyncResult ar = c.BeginConnect(_host, _port, null, null);
                // Waits at most 2.5 seconds for the connection, then closes the client and throws
                // a message naming host and port.
                if (!ar.AsyncWaitHandle.WaitOne(2500))
                {
                    try { c.Close(); } catch { }
                    throw new Exception(L.T("kds_no_connect", _host + ":" + _port));
                }
                c.EndConnect(ar);
                c.ReceiveTimeout = 4000;
                c.SendTimeout = 4000;
                using (NetworkStream ns = c.GetStream())
                {
                    byte[] data = Encoding.UTF8.GetBytes(command + "\n");
                    ns.Write(data, 0, data.Length);
                    ns.Flush();
                    var sb = new StringBuilder();
                    byte[] buf = new byte[4096];
                    try
                    {
                        int n;
                        while ((n = ns.Read(buf, 0, buf.Length)) > 0)
                            sb.Append(Encoding.UTF8.GetString(buf, 0, n));
                    }
                    catch { }
                    return sb.ToString();
                }
            }
        }
    }

    // خادم المطبخ على هذا الجهاز.
    public class KitchenServer
    {
        private TcpListener _listener;
        private Thread _thread;
        private volatile bool _run;
        public int Port;
        // سطر أكبر من هذا يدل على طرف يرسل بلا توقف.
        private const int MaxLine = 65536;

        /// <summary>
        /// Calls Stop first, so calling Start again with another port replaces the earlier
        /// listener.
        /// </summary>
        public void Start(int port)
        {
            Stop();
            Port = port;
            _listener = new TcpListener(HarnessGuard.AnyAddress, port);
            _listener.Start();
            _run = true;
            _thread = new Thread(Loop);
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void Stop()
        {
            // Clearing _run before stopping the listener makes the blocked AcceptTcpClient fail,
            // and Loop then exits instead of sleeping and retrying.
            _run = false;
            try { if (_listener != null) _listener.Stop(); } catch { }
            _listener = null;
        }

        private void Loop()
        {
            while (_run)
            {
                try
                {
                    TcpClient c = _listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(Handle, c);
                }
                catch
                {
                    // The 200 ms pause keeps repeated accept failures from spinning the thread
                    // while the server is still meant to run.
                    if (_run) Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Serves exactly one request per connection. The peer is checked, one line is read and
        /// dispatched, and the reply is written. Every error is logged and the client is always
        /// closed.
        /// </summary>
        private void Handle(object state)
        {
            TcpClient c = (TcpClient)state;
            try
            {
                string addr = "";
                // If the remote address cannot be read, it stays empty and Allowed refuses it.
                try { addr = ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString(); } catch { }
                if (!Allowed(addr))
                {
                    Store.Log("kitchen server: refused " + addr);
                    return;
                }
                c.ReceiveTimeout = 4000;
                c.SendTimeout = 4000;
                using (NetworkStream ns = c.GetStream())
                {
                    string line = ReadLine(ns);
                    string resp = Dispatch(line);
                    byte[] data = Encoding.UTF8.GetBytes(resp);
                    ns.Write(data, 0, data.Length);
                    ns.Flush();
                }
            }
            catch (Exception ex)
            {
                Store.Log("kitchen server: " + ex.Message);
            }
            finally
            {
                try { c.Close(); } catch { }
            }
        }

        // دون ضبط صريح يقبل الخادم هذا الجهاز وأي عنوان خاص في الشبكة المحلية؛
        // ومع الضبط لا يقبل إلا العناوين التي تبدأ بإحدى البادئات المذكورة.
        public static bool Allowed(string ip)
        {
            if (ip == null || ip.Length == 0) return false;
            if (ip.StartsWith("::ffff:")) ip = ip.Substring(7);
            if (ip == "127.0.0.1" || ip == "::1") return true;
            if (!WebServer.IsPrivate(ip)) return false;
            string ranges = Store.Settings != null ? Store.Settings.Get("kitchen_allow_ips", "").Trim() : "";
            if (ranges.Length == 0) return true;
            foreach (string want in ranges.Split(new char[] { ',', ';', ' ' }))
            {
                string w = want.Trim();
                if (w.Length > 0 && ip.StartsWith(w)) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads one byte at a time up to '\n' or the end of the stream and drops '\r'. After
        /// MaxLine characters without a newline it throws, and Handle logs that error.
        /// </summary>
        private static string ReadLine(NetworkStream ns)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = ns.ReadByte()) >= 0)
            {
                if (b == '\n') break;
                if (sb.Length >= MaxLine) throw new IOException("line too long");
                if (b != '\r') sb.Append((char)b);
            }
            return sb.ToString();
        }

        private static string Dispatch(string line)
        {
            // Fields are split on tabs. A number that fails to parse becomes 0 through TryParse.
            string[] p = line.Split('\t');
            string cmd = p.Length > 0 ? p[0] : "";
            if (cmd == "LIST")
            {
                StringBuilder sb = new StringBuilder();
                List<KitchenOrder> all = Store.LoadKitchenOrders();
                foreach (KitchenOrder o in all)
                {
                    // مفتاح الطلب يُرسل في سطر KEY بعد بيانات الطلب.
                    sb.Append(Store.SerializeOrder(o));
                    sb.Append("KEY\t").Append(o.Key).Append("\n");
                    sb.Append("---\n");
                }
                sb.Append("END\n");
                return sb.ToString();
            }
            if (cmd == "STATUS" && p.Length >= 3)
            {
                int no; int.TryParse(p[1], out no);
                // بالمفتاح إن جُلِب؛ وإلا برقم الطلب.
                KitchenOrder ko = p.Length > 3 && p[3].Length > 0 ? Store.FindKitchenByKey(p[3]) : null;
                if (ko != null) Store.SetKitchenStatus(ko, p[2]);
                else Store.SetKitchenStatusByNumber(no, p[2]);
                return "OK\n";
            }
            if (cmd == "REMOVE" && p.Length >= 2)
            {
                int no; int.TryParse(p[1], out no);
                KitchenOrder ko = p.Length > 2 && p[2].Length > 0 ? Store.FindKitchenByKey(p[2]) : null;
                if (ko != null) Store.RemoveKitchenOrder(ko);
                else Store.RemoveKitchenByNumber(no);
                return "OK\n";
            }
            if (cmd == "PAUSE" && p.Length >= 3)
            {
                KitchenOrder ko = Store.FindKitchenByKey(p[1]);
                if (ko != null) Store.SetKitchenPaused(ko, p[2] == "1");
                return "OK\n";
            }
            if (cmd == "CLEARDONE") { Store.ClearKitchenDone(); return "OK\n"; }
            // Unknown commands and commands with too few fields both get "ERR".
            return "ERR\n";
        }
    }

    public static class NetInfo
    {
        /// <summary>
        /// Returns non-loopback IPv4 addresses of this host. A failed DNS lookup yields an empty
        /// list.
        /// </summary>
        public static List<string> LocalIPs()
        {
            var r = new List<string>();
            try
            {
                foreach (IPAddress a in Dns.GetHostAddresses(Dns.GetHostName()))
                    if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                        r.Add(a.ToString());
            }
            catch { }
            return r;
        }
    }
}
