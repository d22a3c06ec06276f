// Shared plumbing of the HTTP stand-ins (stubs/*): a free port on 127.0.0.1, an HttpListener served
// on a background thread one request at a time, the request's body, and the answer written whole;
// and, for the plain TCP stand-ins, a listener that talks with each connection on its own thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class StandInHttp
{
    /// <summary>Ports handed out before: a client may still hold connections to an earlier
    /// stand-in there (its pooled keep-alive connections), so none is handed out twice.</summary>
    static readonly HashSet<int> Given = new HashSet<int>();

    /// <summary>A port no one listens on now, on 127.0.0.1, and none handed out before.</summary>
    public static int FreePort()
    {
        while (true)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            lock (Given) if (Given.Add(port)) return port;
        }
    }

    /// <summary>Listens at root ("http://127.0.0.1:port/") and serves each request on a background
    /// thread named name; a request whose serving throws goes to failed (by default it is aborted).</summary>
    public static HttpListener Listen(string root, string name, Action<HttpListenerContext> serve,
        Action<HttpListenerContext, Exception> failed = null)
    {
        var l = new HttpListener();
        l.Prefixes.Add(root);
        l.Start();
        new Thread(() =>
        {
            while (l.IsListening)
            {
                HttpListenerContext c;
                try { c = l.GetContext(); } catch (Exception) { return; }
                try { serve(c); }
                catch (Exception e) { try { if (failed != null) failed(c, e); else c.Response.Abort(); } catch (Exception) { } }
            }
        }) { IsBackground = true, Name = name }.Start();
        return l;
    }

    /// <summary>Listens on a free port on 127.0.0.1 (accepting on a background thread named name)
    /// and talks with each connection on a thread of its own, closing it when the talk ends.</summary>
    public static TcpListener Accept(string name, Action<TcpClient> talk)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); } catch (Exception) { return; }
                new Thread(() => { try { talk(c); } catch (Exception) { } finally { c.Close(); } }) { IsBackground = true }.Start();
            }
        }) { IsBackground = true, Name = name }.Start();
        return l;
    }

    /// <summary>Stops and closes a listener (none: nothing).</summary>
    public static void Stop(HttpListener l)
    {
        if (l != null) try { l.Stop(); l.Close(); } catch (Exception) { }
    }

    /// <summary>The request's body as bytes.</summary>
    public static byte[] Bytes(HttpListenerContext c)
    {
        using (var ms = new MemoryStream()) { c.Request.InputStream.CopyTo(ms); return ms.ToArray(); }
    }

    /// <summary>The request's body as UTF-8 text.</summary>
    public static string Text(HttpListenerContext c)
    {
        using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) return r.ReadToEnd();
    }

    /// <summary>Answers with a status and a body of the given type, and ends the response.</summary>
    public static void Send(HttpListenerContext c, int status, string type, byte[] body)
    {
        c.Response.StatusCode = status;
        c.Response.ContentType = type;
        c.Response.ContentLength64 = body.Length;
        c.Response.OutputStream.Write(body, 0, body.Length);
        c.Response.Close();
    }

    /// <summary>Answers with a status and a text body of the given type (UTF-8).</summary>
    public static void Send(HttpListenerContext c, int status, string type, string body)
    {
        Send(c, status, type, Encoding.UTF8.GetBytes(body));
    }

    /// <summary>Answers with a status and JSON text (application/json; charset=utf-8).</summary>
    public static void Json(HttpListenerContext c, int status, string json)
    {
        Send(c, status, "application/json; charset=utf-8", json);
    }
}
