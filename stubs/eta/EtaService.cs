// Stands in for the Egyptian Tax Authority's identity service and its receipt-submission service,
// the addresses in the settings eta_id_url and eta_api_url, as Eta.Token and Eta.SendPending call them.
// POST /connect/token (form: grant_type=client_credentials, client_id, client_secret) gives a bearer
// token to the one client it was given; POST /api/v1/receiptsubmissions ({"receipts":[...]}, with that
// token, else 401) checks each receipt - its uuid is the hash of what it holds (EtaReceipt.UuidOf), it
// has its number, issue time, type, items and the client's own registration number, its previousUUID
// names a receipt already received, accepted or not (empty only for the first), a return names an
// accepted receipt in referenceUUID - and answers acceptedDocuments / rejectedDocuments. It keeps
// every receipt received; Revoke ends the tokens given so far.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ZalteRio;

public sealed class EtaService : IDisposable
{
    readonly HttpListener _http;
    readonly object _gate = new object();
    readonly string _clientId, _secret, _rin;
    readonly HashSet<string> _tokens = new HashSet<string>();
    readonly HashSet<string> _accepted = new HashSet<string>(), _received = new HashSet<string>();

    /// <summary>The addresses for eta_id_url and eta_api_url.</summary>
    public readonly string IdUrl, ApiUrl;
    /// <summary>Every receipt received, in order, as parsed.</summary>
    public readonly List<Dictionary<string, object>> Received = new List<Dictionary<string, object>>();

    /// <summary>A service for one taxpayer (its registration number) with one client's credentials.</summary>
    public EtaService(string clientId, string secret, string rin)
    {
        _clientId = clientId; _secret = secret; _rin = rin;
        string root = "http://127.0.0.1:" + StandInHttp.FreePort() + "/";
        _http = StandInHttp.Listen(root, "eta stand-in", Serve);
        IdUrl = root + "connect/token";
        ApiUrl = root + "api/v1/receiptsubmissions";
    }

    /// <summary>Ends every token given so far, as the authority may before its time.</summary>
    public void Revoke() { lock (_gate) _tokens.Clear(); }

    void Serve(HttpListenerContext c)
    {
        string body = StandInHttp.Text(c);
        string path = c.Request.Url.AbsolutePath;
        if (c.Request.HttpMethod != "POST") { Json(c, 405, "{\"error\":\"method_not_allowed\"}"); return; }
        if (path == "/connect/token") { Token(c, body); return; }
        if (path == "/api/v1/receiptsubmissions") { Submit(c, body); return; }
        Json(c, 404, "{\"error\":\"not_found\"}");
    }

    void Token(HttpListenerContext c, string body)
    {
        var form = new Dictionary<string, string>();
        foreach (string pair in body.Split('&'))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0) form[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
        }
        string v;
        if (!form.TryGetValue("grant_type", out v) || v != "client_credentials") { Json(c, 400, "{\"error\":\"unsupported_grant_type\"}"); return; }
        if (!form.TryGetValue("client_id", out v) || v != _clientId || !form.TryGetValue("client_secret", out v) || v != _secret)
        { Json(c, 400, "{\"error\":\"invalid_client\"}"); return; }
        byte[] raw = new byte[24];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
        string token = Convert.ToBase64String(raw);
        lock (_gate) _tokens.Add(token);
        Json(c, 200, JsonText.Write(JsonText.Obj().Set("access_token", token).Set("expires_in", 3600L)
            .Set("token_type", "Bearer").Set("scope", "InvoicingAPI")));
    }

    void Submit(HttpListenerContext c, string body)
    {
        string auth = c.Request.Headers["Authorization"] ?? "";
        lock (_gate)
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || !_tokens.Contains(auth.Substring(7)))
            { Json(c, 401, "{\"error\":\"invalid_token\"}"); return; }
        List<object> receipts;
        try { receipts = JsonText.Arr(JsonText.ParseObject(body), "receipts"); }
        catch (FormatException ex) { Json(c, 400, JsonText.Write(JsonText.Obj().Set("error", ex.Message))); return; }
        var accepted = new List<object>();
        var rejected = new List<object>();
        lock (_gate)
            foreach (object o in receipts)
            {
                var doc = o as Dictionary<string, object>;
                var header = JsonText.Obj(doc, "header");
                string uuid = JsonText.Str(header, "uuid"), number = JsonText.Str(header, "receiptNumber");
                string why = Problem(doc, header, uuid);   /* before this one counts as received */
                if (doc != null) Received.Add(doc);
                if (uuid.Length > 0) _received.Add(uuid);
                if (why == null)
                {
                    accepted.Add(JsonText.Obj().Set("uuid", uuid).Set("longId", LongId(uuid)).Set("receiptNumber", number));
                    _accepted.Add(uuid);
                }
                else
                    rejected.Add(JsonText.Obj().Set("uuid", uuid).Set("receiptNumber", number)
                        .Set("error", JsonText.Obj().Set("code", "ValidationError").Set("message", why)));
            }
        Json(c, 202, JsonText.Write(JsonText.Obj().Set("submissionId", LongId(body))
            .Set("acceptedDocuments", accepted).Set("rejectedDocuments", rejected)));
    }

    /// <summary>Why a receipt is refused, or null.</summary>
    string Problem(Dictionary<string, object> doc, Dictionary<string, object> header, string uuid)
    {
        if (doc == null || header == null) return "The receipt has no header.";
        if (uuid.Length != 64 || EtaReceipt.UuidOf(doc) != uuid) return "The uuid is not the hash of the receipt.";
        if (_accepted.Contains(uuid)) return "The receipt was already received.";
        if (JsonText.Str(header, "receiptNumber").Length == 0 || JsonText.Str(header, "dateTimeIssued").Length == 0) return "The receipt number or issue time is missing.";
        if (JsonText.Str(JsonText.Obj(doc, "seller"), "rin") != _rin) return "The seller is not the taxpayer of this client.";
        string type = JsonText.Str(JsonText.Obj(doc, "documentType"), "receiptType");
        if (type.Length == 0 || JsonText.Arr(doc, "itemData").Count == 0) return "The receipt type or items are missing.";
        string prev = JsonText.Str(header, "previousUUID");
        if (prev.Length == 0 ? _received.Count > 0 : !_received.Contains(prev)) return "The previous receipt " + prev + " was never received.";
        if (type.StartsWith("R", StringComparison.Ordinal) && !_accepted.Contains(JsonText.Str(header, "referenceUUID"))) return "The returned receipt was never received.";
        return null;
    }

    static string LongId(string of)
    {
        using (var sha = SHA256.Create())
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(of + DateTime.UtcNow.Ticks))).Substring(0, 20).Replace('/', 'x').Replace('+', 'y');
    }

    static void Json(HttpListenerContext c, int status, string json) { StandInHttp.Send(c, status, "application/json", json); }

    public void Dispose() { StandInHttp.Stop(_http); }
}
