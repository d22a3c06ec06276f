// Stand-in for a network receipt printer (and a cash drawer on a network kick box): the raw
// TCP port 9100 such a device listens on. It accepts connections on 127.0.0.1 (any free port
// or the one asked for) and keeps, per connection, every byte it receives, as the device
// would print or act on them. The program reaches it through its own settings (drawer_host /
// drawer_tcp_port, or a print queue whose port points here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public sealed class RawTcpPrinter : IDisposable
{
    readonly TcpListener _listener;
    readonly List<byte[]> _jobs = new List<byte[]>();
    readonly object _gate = new object();
    volatile bool _stopped;

    public RawTcpPrinter(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        new Thread(Accept) { IsBackground = true, Name = "raw-tcp-printer" }.Start();
    }

    public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

    /// <summary>What each connection sent, in the order the connections closed.</summary>
    public List<byte[]> Jobs { get { lock (_gate) return _jobs.ToList(); } }

    /// <summary>Waits until this many connections have sent and closed; false on timeout.</summary>
    public bool WaitFor(int jobs, int ms = 10000)
    {
        DateTime until = DateTime.UtcNow.AddMilliseconds(ms);
        lock (_gate)
        {
            while (_jobs.Count < jobs)
            {
                int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0) return false;
                Monitor.Wait(_gate, left);
            }
        }
        return true;
    }

    void Accept()
    {
        while (!_stopped)
        {
            TcpClient c;
            try { c = _listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            new Thread(() => Receive(c)) { IsBackground = true }.Start();
        }
    }

    void Receive(TcpClient c)
    {
        var job = new MemoryStream();
        try
        {
            using (c)
            using (var s = c.GetStream())
            {
                var buf = new byte[8192];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0) job.Write(buf, 0, n);
            }
        }
        catch (Exception) { }
        lock (_gate) { _jobs.Add(job.ToArray()); Monitor.PulseAll(_gate); }
    }

    public void Dispose()
    {
        _stopped = true;
        try { _listener.Stop(); } catch (Exception) { }
    }
}
