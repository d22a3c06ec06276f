// Stands in for the brand portal's shared-catalogue service: the address in the setting
// brand_portal_url, asked by Catalog.Refresh / CatalogNet with "&op=catalog_check" (is the server
// there), "&op=catalog_pack" (the pack for a country, or {"same":true} when the till already holds
// that version) and "&op=catalog_key" (the pack's key, wrapped for the asking machine's request code).
// It serves a pack sealed with CatalogPack.Build from the items a test publishes; every other op is
// answered 404 {"error":"unknown_op"}.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ZalteRio;

public sealed class CatalogServer : IDisposable
{
    readonly HttpListener _http;
    readonly object _gate = new object();
    byte[] _pack, _key;
    string _version = "";

    /// <summary>The portal address with its query, as brand_portal_url holds it.</summary>
    public readonly string Url;
    /// <summary>How many packs were sent whole.</summary>
    public int PacksSent;

    public CatalogServer()
    {
        int port = StandInHttp.FreePort();
        _http = StandInHttp.Listen("http://127.0.0.1:" + port + "/", "catalog stand-in", Serve);
        Url = "http://127.0.0.1:" + port + "/portal/api?brand=test";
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

    void Serve(HttpListenerContext c)
    {
        string op = c.Request.QueryString["op"] ?? "";
        byte[] pack, key; string version;
        lock (_gate) { pack = _pack; key = _key; version = _version; }
        if (op == "catalog_check") { StandInHttp.Send(c, 200, "application/json", "{\"ok\":true}"); return; }
        if ((op == "catalog_pack" || op == "catalog_key") && pack == null)
        { StandInHttp.Json(c, 404, "{\"error\":\"no_catalog\"}"); return; }
        if (op == "catalog_pack")
        {
            if ((c.Request.QueryString["since"] ?? "") == version) { StandInHttp.Json(c, 200, "{\"same\":true}"); return; }
            c.Response.Headers["X-Catalog-Version"] = version;
            Interlocked.Increment(ref PacksSent);
            StandInHttp.Send(c, 200, "application/octet-stream", pack);
            return;
        }
        if (op == "catalog_key")
        {
            // The key travels masked for the machine that asked: only its own request code unwraps it.
            byte[] mask = LicenseKeys.CatalogMask(c.Request.QueryString["code"] ?? "", version);
            var hex = new StringBuilder();
            for (int i = 0; i < 32; i++) hex.Append(((byte)(key[i] ^ mask[i])).ToString("x2"));
            StandInHttp.Json(c, 200, "{\"version\":\"" + version + "\",\"key\":\"" + hex + "\"}");
            return;
        }
        StandInHttp.Json(c, 404, "{\"error\":\"unknown_op\"}");
    }

    public void Dispose() { StandInHttp.Stop(_http); }
}
