// Stands in for the brand portal's shared-catalogue service: the address in the setting
// brand_portal_url, asked by Catalog.Refresh / CatalogNet with "&op=catalog_check" (is the server
// there), "&op=catalog_pack" (the pack for a country, or {"same":true} when the till already holds
// that version) and "&op=catalog_key" (the pack's key, wrapped for the asking machine's request code).
// It serves a pack sealed with CatalogPack.Build from the items a test publishes; every other op is
// answered 404 {"error":"unknown_op"}.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ZalteRio;

public sealed class CatalogServer : IDisposable
{
    readonly HttpListener _http = new HttpListener();
    readonly Thread _loop;
    readonly object _gate = new object();
    byte[] _pack, _key;
    string _version = "";

    /// <summary>The portal address with its query, as brand_portal_url holds it.</summary>
    public readonly string Url;
    /// <summary>How many packs were sent whole.</summary>
    public int PacksSent;

    public CatalogServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        _http.Start();
        Url = "http://127.0.0.1:" + port + "/portal/api?brand=test";
        _loop = new Thread(Loop) { IsBackground = true, Name = "catalog stand-in" };
        _loop.Start();
    }

    /// <summary>Makes a new version of the catalogue, sealed with a fresh key.</summary>
    public void Publish(string version, List<CatalogItem> items, List<byte[]> pictures, string country)
    {
        byte[] key = new byte[32];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
        string info = "{\"country\":\"" + country + "\",\"version\":\"" + version + "\",\"products\":" + items.Count
            + ",\"pictures\":" + (pictures == null ? 0 : pictures.Count) + ",\"link\":\"\"}";
        byte[] pack = CatalogPack.Build(version, info, items, pictures, key);
        lock (_gate) { _pack = pack; _key = key; _version = version; }
    }

    void Loop()
    {
        while (_http.IsListening)
        {
            HttpListenerContext c;
            try { c = _http.GetContext(); }
            catch (Exception) { return; }
            try { Serve(c); }
            catch (Exception) { try { c.Response.Abort(); } catch { } }
        }
    }

    void Serve(HttpListenerContext c)
    {
        string op = c.Request.QueryString["op"] ?? "";
        byte[] pack, key; string version;
        lock (_gate) { pack = _pack; key = _key; version = _version; }
        if (op == "catalog_check") { Send(c, 200, "application/json", Encoding.UTF8.GetBytes("{\"ok\":true}")); return; }
        if ((op == "catalog_pack" || op == "catalog_key") && pack == null)
        { Json(c, 404, "{\"error\":\"no_catalog\"}"); return; }
        if (op == "catalog_pack")
        {
            if ((c.Request.QueryString["since"] ?? "") == version) { Json(c, 200, "{\"same\":true}"); return; }
            c.Response.Headers["X-Catalog-Version"] = version;
            Interlocked.Increment(ref PacksSent);
            Send(c, 200, "application/octet-stream", pack);
            return;
        }
        if (op == "catalog_key")
        {
            // The key travels masked for the machine that asked: only its own request code unwraps it.
            byte[] mask = LicenseKeys.CatalogMask(c.Request.QueryString["code"] ?? "", version);
            var hex = new StringBuilder();
            for (int i = 0; i < 32; i++) hex.Append(((byte)(key[i] ^ mask[i])).ToString("x2"));
            Json(c, 200, "{\"version\":\"" + version + "\",\"key\":\"" + hex + "\"}");
            return;
        }
        Json(c, 404, "{\"error\":\"unknown_op\"}");
    }

    static void Json(HttpListenerContext c, int status, string body)
    {
        Send(c, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body));
    }

    static void Send(HttpListenerContext c, int status, string type, byte[] body)
    {
        c.Response.StatusCode = status;
        c.Response.ContentType = type;
        c.Response.ContentLength64 = body.Length;
        c.Response.OutputStream.Write(body, 0, body.Length);
        c.Response.OutputStream.Close();
    }

    public void Dispose()
    {
        try { _http.Stop(); _http.Close(); } catch (Exception) { }
    }
}
