// The cloud stand-in's portal (see CloudStandIn.cs): the phone-home at brand_portal_url =
// Url + "/portal?v=1". A ping ({code, ..., results:[{id,type,state,detail}]}) is answered
// {"ok":true,"ack":[result ids taken],"commands":[the commands for that request code not answered
// yet]}; op=settings_upload (multipart: code, id, proof, version, file) keeps the package a
// settings-upload command asked for. The portal's proof check needs the vendor's secret: it is
// not made here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using ZalteRio;

public sealed partial class CloudStandIn
{
    sealed class PortalCmd { public string Id, Code, Type, State = "", Detail = ""; }

    readonly List<PortalCmd> _portal = new List<PortalCmd>();
    readonly Dictionary<string, byte[]> _uploads = new Dictionary<string, byte[]>();   // command id -> package

    /// <summary>The portal's owner sends a till (by its request code) a command; its id.</summary>
    public string PortalCommand(string requestCode, string type)
    {
        lock (_lock)
        {
            var c = new PortalCmd { Id = "pc" + (_portal.Count + 1).ToString(CultureInfo.InvariantCulture), Code = requestCode, Type = type };
            _portal.Add(c);
            return c.Id;
        }
    }

    /// <summary>What the till answered to a command ("" before it did).</summary>
    public string PortalState(string id) { lock (_lock) return _portal.Find(x => x.Id == id).State; }

    /// <summary>The package a settings-upload command brought (null before).</summary>
    public byte[] Uploaded(string id) { byte[] b; lock (_lock) _uploads.TryGetValue(id, out b); return b; }

    void Portal(HttpListenerContext c, string path, byte[] body)
    {
        string op = "";
        foreach (string part in path.Substring(path.IndexOf('?') + 1).Split('&'))
            if (part.StartsWith("op=", StringComparison.Ordinal)) op = part.Substring(3);
        if (op == "settings_upload") { Upload(c, body); return; }
        if (op != "ping" && op != "activated") { Answer(c, 404, Error("not_found", "No portal operation " + op + ".")); return; }
        object json;
        try { json = JsonText.Parse(Encoding.UTF8.GetString(body)); }
        catch (Exception) { Answer(c, 400, Error("bad_json", "The body is not JSON.")); return; }
        string code = JsonText.Str(json, "code");
        if (code.Length == 0) { Answer(c, 400, Error("bad_request", "No request code.")); return; }
        lock (_lock)
        {
            var ack = new List<object>();
            foreach (object r in JsonText.Arr(json, "results"))
            {
                PortalCmd cmd = _portal.Find(x => x.Id == JsonText.Str(r, "id") && x.Code == code);
                if (cmd == null) continue;
                cmd.State = JsonText.Str(r, "state");
                cmd.Detail = JsonText.Str(r, "detail");
                ack.Add(cmd.Id);
            }
            var commands = new List<object>();
            foreach (PortalCmd cmd in _portal)
                if (cmd.Code == code && cmd.State.Length == 0)
                    commands.Add(JsonText.Obj().Set("id", cmd.Id).Set("type", cmd.Type).Set("products", false));
            Answer(c, 200, JsonText.Write(JsonText.Obj().Set("ok", true).Set("ack", ack).Set("commands", commands)));
        }
    }

    /// <summary>A settings package for an upload command of that till; anything else is refused.</summary>
    void Upload(HttpListenerContext c, byte[] body)
    {
        string type = c.Request.ContentType ?? "";
        int at = type.IndexOf("boundary=", StringComparison.Ordinal);
        if (at < 0) { Answer(c, 400, Error("bad_request", "Not multipart.")); return; }
        // Latin-1 keeps one char per byte, so the file part comes back as the bytes sent.
        Encoding raw = Encoding.GetEncoding(28591);
        var fields = new Dictionary<string, string>();
        foreach (string part in raw.GetString(body).Split(new[] { "--" + type.Substring(at + 9) }, StringSplitOptions.None))
        {
            int split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal), name = part.IndexOf("name=\"", StringComparison.Ordinal);
            if (split < 0 || name < 0 || name > split) continue;
            string key = part.Substring(name + 6, part.IndexOf('"', name + 6) - name - 6);
            string value = part.Substring(split + 4);
            fields[key] = value.EndsWith("\r\n", StringComparison.Ordinal) ? value.Substring(0, value.Length - 2) : value;
        }
        string id, code, file;
        fields.TryGetValue("id", out id);
        fields.TryGetValue("code", out code);
        lock (_lock)
        {
            PortalCmd cmd = _portal.Find(x => x.Id == id && x.Code == code && x.Type == "upload_settings");
            if (cmd == null || !fields.TryGetValue("file", out file) || file.Length == 0)
            {
                Answer(c, 404, "{\"ok\":false,\"error\":\"no upload was asked of this till\"}");
                return;
            }
            _uploads[id] = raw.GetBytes(file);
        }
        Answer(c, 200, "{\"ok\":true}");
    }
}
