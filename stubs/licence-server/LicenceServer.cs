// Stand-in for the vendor's licence services (the brand API at the setting brand_api_url, and the
// portal phone-home at brand_portal_url). It answers the till's three calls the way the real
// servers answer a card, code or till they do not know, and so it never grants anything:
//   POST /v1/desktop/licence-card/redeem        {request_code, card, version}  -> 404 card_unknown
//   POST /v1/desktop/trial-extension/activate   {request_code, code, version}  -> 404 code_unknown
//   POST /portal?v=1&op=...                     {code, mode, ...}              -> {"ok":true,"ack":[],"commands":[]}
// A request without its fields gets 400 bad_request. Errors have the shape the clients read:
// {"error":{"code","message_en","message_ar"}}. It listens on 127.0.0.1 on a free port.
using System;
using System.Collections.Generic;
using System.Net;
using ZalteRio;

public sealed class LicenceServer : IDisposable
{
    readonly HttpListener _http;
    public readonly string BaseUrl;
    /// <summary>Every request seen: "METHOD path", with the body it carried.</summary>
    public readonly List<KeyValuePair<string, string>> Seen = new List<KeyValuePair<string, string>>();

    public LicenceServer()
    {
        BaseUrl = "http://127.0.0.1:" + StandInHttp.FreePort();
        _http = StandInHttp.Listen(BaseUrl + "/", "licence-server stand-in", Answer);
    }

    void Answer(HttpListenerContext c)
    {
        string body = StandInHttp.Text(c);
        string path = c.Request.Url.AbsolutePath;
        lock (Seen) Seen.Add(new KeyValuePair<string, string>(c.Request.HttpMethod + " " + path, body));
        object o = null;
        try { o = JsonText.Parse(body); } catch (Exception) { }

        if (c.Request.HttpMethod != "POST") { Send(c, 405, Error("method", "Use POST.", "استخدم POST.")); return; }
        if (path == "/v1/desktop/licence-card/redeem")
        {
            if (JsonText.Str(o, "request_code").Length == 0 || JsonText.Str(o, "card").Length == 0)
                Send(c, 400, Error("bad_request", "The request is missing its request code or card.", "الطلب ينقصه كود الجهاز أو الكارت."));
            else
                Send(c, 404, Error("card_unknown", "This licence card is not known.", "كارت الترخيص هذا غير معروف."));
            return;
        }
        if (path == "/v1/desktop/trial-extension/activate")
        {
            if (JsonText.Str(o, "request_code").Length == 0 || JsonText.Str(o, "code").Length == 0)
                Send(c, 400, Error("bad_request", "The request is missing its request code or code.", "الطلب ينقصه كود الجهاز أو الكود."));
            else
                Send(c, 404, Error("code_unknown", "This extension code is not known.", "كود التمديد هذا غير معروف."));
            return;
        }
        if (path == "/portal")
        {
            // A till the portal has nothing for: acknowledged, no command.
            Send(c, JsonText.Str(o, "code").Length == 0 ? 400 : 200,
                JsonText.Str(o, "code").Length == 0 ? Error("bad_request", "No request code.", "لا يوجد كود جهاز.")
                                                    : "{\"ok\":true,\"ack\":[],\"commands\":[]}");
            return;
        }
        Send(c, 404, Error("not_found", "No such address.", "العنوان غير موجود."));
    }

    static string Error(string code, string en, string ar)
    {
        return "{\"error\":{\"code\":" + PhoneHome.Q(code) + ",\"message_en\":" + PhoneHome.Q(en) + ",\"message_ar\":" + PhoneHome.Q(ar) + "}}";
    }

    static void Send(HttpListenerContext c, int status, string json) { StandInHttp.Json(c, status, json); }

    public void Dispose() { StandInHttp.Stop(_http); }
}
