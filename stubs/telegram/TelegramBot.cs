// Stand-in for the Telegram Bot API (the setting telegram_api, read by Summary for the daily
// summary and for fetching the owner's chat id), the two methods the program calls: POST
// /bot<token>/sendMessage (form fields chat_id and text), keeping each message, and GET
// /bot<token>/getUpdates?limit=N with the messages users wrote to the bot (Write). As the API, it
// sends only to a chat that has written to the bot, and refuses a token the bot was not made with
// (401). It listens on 127.0.0.1 on a free port.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

public sealed class TelegramBot : IDisposable
{
    public sealed class Sent
    {
        public string ChatId, Text = "";
    }

    readonly HttpListener _http;
    readonly List<Sent> _sent = new List<Sent>();
    readonly List<string> _updates = new List<string>();
    readonly HashSet<string> _chats = new HashSet<string>();
    public readonly string Token;
    public readonly string BaseUrl;

    public TelegramBot(string token)
    {
        Token = token;
        BaseUrl = "http://127.0.0.1:" + StandInHttp.FreePort();
        _http = StandInHttp.Listen(BaseUrl + "/", "telegram stand-in", Answer);
    }

    /// <summary>The calls kept so far, oldest first.</summary>
    public List<Sent> Calls { get { lock (_sent) return new List<Sent>(_sent); } }

    /// <summary>A user writes to the bot from a private chat: getUpdates lists it.</summary>
    public void Write(long chatId, string firstName, string text)
    {
        lock (_updates)
        {
            int id = _updates.Count + 1;
            _chats.Add(chatId.ToString());
            _updates.Add("{\"update_id\":" + id + ",\"message\":{\"message_id\":" + id
                + ",\"from\":{\"id\":" + chatId + ",\"is_bot\":false,\"first_name\":" + Q(firstName) + "}"
                + ",\"chat\":{\"id\":" + chatId + ",\"first_name\":" + Q(firstName) + ",\"type\":\"private\"}"
                + ",\"date\":" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ",\"text\":" + Q(text) + "}}");
        }
    }

    void Answer(HttpListenerContext c)
    {
        Match m = Regex.Match(c.Request.Url.AbsolutePath, "^/bot([^/]+)/([A-Za-z]+)$");
        if (!m.Success) { Reply(c, 404, "{\"ok\":false,\"error_code\":404,\"description\":\"Not Found\"}"); return; }
        if (m.Groups[1].Value != Token) { Reply(c, 401, "{\"ok\":false,\"error_code\":401,\"description\":\"Unauthorized\"}"); return; }
        string method = m.Groups[2].Value;
        Dictionary<string, string> form = new Dictionary<string, string>();
        Sent s = new Sent();
        string type = c.Request.ContentType ?? "";
        byte[] body = StandInHttp.Bytes(c);
        foreach (string kv in (c.Request.Url.Query.TrimStart('?') + "&" + (type.StartsWith("application/x-www-form-urlencoded") ? Encoding.UTF8.GetString(body) : "")).Split('&'))
        {
            int eq = kv.IndexOf('=');
            if (eq > 0) form[Uri.UnescapeDataString(kv.Substring(0, eq).Replace('+', ' '))] = Uri.UnescapeDataString(kv.Substring(eq + 1).Replace('+', ' '));
        }
        if (method == "getUpdates")
        {
            int limit;
            if (!form.ContainsKey("limit") || !int.TryParse(form["limit"], out limit)) limit = 100;
            lock (_updates)
            {
                int from = Math.Max(0, _updates.Count - limit);
                Reply(c, 200, "{\"ok\":true,\"result\":[" + string.Join(",", _updates.GetRange(from, _updates.Count - from)) + "]}");
            }
            return;
        }
        if (method != "sendMessage") { Reply(c, 404, "{\"ok\":false,\"error_code\":404,\"description\":\"Not Found: method not found\"}"); return; }
        string chat;
        if (!form.TryGetValue("chat_id", out chat) || chat.Length == 0) { Reply(c, 400, "{\"ok\":false,\"error_code\":400,\"description\":\"Bad Request: chat_id is empty\"}"); return; }
        lock (_updates) if (!_chats.Contains(chat)) { Reply(c, 400, "{\"ok\":false,\"error_code\":400,\"description\":\"Bad Request: chat not found\"}"); return; }
        s.ChatId = chat;
        if (!form.TryGetValue("text", out s.Text) || s.Text.Length == 0) { Reply(c, 400, "{\"ok\":false,\"error_code\":400,\"description\":\"Bad Request: message text is empty\"}"); return; }
        int no;
        lock (_sent) { _sent.Add(s); no = _sent.Count; }
        Reply(c, 200, "{\"ok\":true,\"result\":{\"message_id\":" + no + ",\"chat\":{\"id\":" + chat + "},\"date\":"
            + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ",\"text\":" + Q(s.Text) + "}}");
    }

    static string Q(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (char ch in s ?? "")
        {
            if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
            else if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4"));
            else sb.Append(ch);
        }
        return sb.Append('"').ToString();
    }

    static void Reply(HttpListenerContext c, int status, string json) { StandInHttp.Send(c, status, "application/json", json); }

    public void Dispose() { StandInHttp.Stop(_http); }
}
