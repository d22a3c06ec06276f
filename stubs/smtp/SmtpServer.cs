// Stand-in for the shop's own mail server (the settings smtp_host, smtp_port, smtp_ssl = false),
// through which EmailReport sends the day's summary, the shift-close Z report and the test mail.
// It speaks the plain SMTP that System.Net.Mail.SmtpClient uses (EHLO/HELO, MAIL FROM, RCPT TO,
// DATA, RSET, NOOP, QUIT) on 127.0.0.1 on a free port, and keeps every message it takes: the
// envelope, the headers, and the subject and plain-text body decoded (encoded words, base64 or
// quoted-printable, in the charset the message names).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public sealed class SmtpServer : IDisposable
{
    public sealed class Mail
    {
        public string From;
        public List<string> To = new List<string>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Subject = "";
        public string Body = "";
    }

    readonly TcpListener _listener;
    readonly List<Mail> _mails = new List<Mail>();
    public readonly int Port;

    public SmtpServer()
    {
        _listener = StandInHttp.Accept("smtp stand-in", Talk);
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    /// <summary>The messages taken so far, oldest first.</summary>
    public List<Mail> Mails { get { lock (_mails) return new List<Mail>(_mails); } }

    /// <summary>Waits up to 20 s until <paramref name="count"/> messages have come.</summary>
    public bool WaitFor(int count)
    {
        for (int i = 0; i < 200; i++) { lock (_mails) if (_mails.Count >= count) return true; Thread.Sleep(100); }
        return false;
    }

    void Talk(TcpClient c)
    {
        NetworkStream s = c.GetStream();
        // Encoding.ASCII turns every byte above 127 into '?', so although EHLO advertises
        // 8BITMIME, a raw 8-bit body is not kept as sent, unlike a server that honours it. Bodies
        // sent as base64 or quoted-printable are unaffected.
        var r = new StreamReader(s, Encoding.ASCII);
        var w = new StreamWriter(s, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        w.WriteLine("220 127.0.0.1 ESMTP stand-in");
        Mail m = new Mail();
        string line;
        while ((line = r.ReadLine()) != null)
        {
            string verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
            if (verb == "EHLO") { w.WriteLine("250-127.0.0.1"); w.WriteLine("250 8BITMIME"); }
            else if (verb == "HELO" || verb == "NOOP") w.WriteLine("250 OK");
            else if (verb == "RSET") { m = new Mail(); w.WriteLine("250 OK"); }
            else if (verb == "MAIL") { m = new Mail { From = Angle(line) }; w.WriteLine("250 OK"); }
            else if (verb == "RCPT")
            {
                if (m.From == null) { w.WriteLine("503 MAIL first"); continue; }
                m.To.Add(Angle(line));
                w.WriteLine("250 OK");
            }
            else if (verb == "DATA")
            {
                if (m.To.Count == 0) { w.WriteLine("554 no recipients"); continue; }
                w.WriteLine("354 end with <CRLF>.<CRLF>");
                var data = new StringBuilder();
                // Only a line that begins with two dots loses one here. SMTP's transparency rule
                // strips the leading dot from any line that starts with a dot, so a line such as
                // .x keeps its dot in this stub.
                while ((line = r.ReadLine()) != null && line != ".")
                    data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                Read(m, data.ToString());
                lock (_mails) _mails.Add(m);
                m = new Mail();
                w.WriteLine("250 OK queued");
            }
            else if (verb == "QUIT") { w.WriteLine("221 bye"); return; }
            else w.WriteLine("502 not implemented");
        }
    }

    static string Angle(string line)
    {
        int a = line.IndexOf('<'), b = line.IndexOf('>', a + 1);
        return a >= 0 && b > a ? line.Substring(a + 1, b - a - 1) : line.Substring(line.IndexOf(':') + 1).Trim();
    }

    /// <summary>Headers (folded lines joined), then the plain-text body the program sends.</summary>
    static void Read(Mail m, string data)
    {
        int split = data.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        string head = split < 0 ? data : data.Substring(0, split), body = split < 0 ? "" : data.Substring(split + 4);
        m.Headers = Headers(head);
        m.Subject = m.Headers.ContainsKey("Subject") ? Words(m.Headers["Subject"]) : "";
        m.Body = Decode(body, m.Headers);
    }

    static Dictionary<string, string> Headers(string head)
    {
        var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string last = null;
        foreach (string l in head.Split(new[] { "\r\n" }, StringSplitOptions.None))
        {
            if (l.Length > 0 && (l[0] == ' ' || l[0] == '\t') && last != null) { h[last] += " " + l.Trim(); continue; }
            int colon = l.IndexOf(':');
            if (colon <= 0) continue;
            last = l.Substring(0, colon).Trim();
            h[last] = l.Substring(colon + 1).Trim();
        }
        return h;
    }

    static Encoding Charset(string type)
    {
        Match cs = Regex.Match(type ?? "", "charset=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
        try { return cs.Success ? Encoding.GetEncoding(cs.Groups[1].Value) : Encoding.ASCII; }
        catch (ArgumentException) { return Encoding.UTF8; }
    }

    static string Decode(string body, Dictionary<string, string> h)
    {
        string cte = h.ContainsKey("Content-Transfer-Encoding") ? h["Content-Transfer-Encoding"].ToLowerInvariant() : "7bit";
        Encoding enc = Charset(h.ContainsKey("Content-Type") ? h["Content-Type"] : "");
        if (body.EndsWith("\r\n", StringComparison.Ordinal)) body = body.Substring(0, body.Length - 2);
        if (cte == "base64") return enc.GetString(Convert.FromBase64String(Regex.Replace(body, @"\s", "")));
        if (cte == "quoted-printable") return enc.GetString(Qp(Regex.Replace(body, "=\r\n", ""), false));
        return body;
    }

    /// <summary>RFC 2047 encoded words (=?charset?B|Q?text?=) in a header.</summary>
    static string Words(string value)
    {
        string joined = Regex.Replace(value, @"\?=\s+=\?", "?==?");
        return Regex.Replace(joined, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", w =>
        {
            Encoding enc;
            try { enc = Encoding.GetEncoding(w.Groups[1].Value); } catch (ArgumentException) { enc = Encoding.UTF8; }
            string t = w.Groups[3].Value;
            return enc.GetString(w.Groups[2].Value.ToUpperInvariant() == "B" ? Convert.FromBase64String(t) : Qp(t, true));
        });
    }

    static byte[] Qp(string text, bool header)
    {
        var bytes = new List<byte>();
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch == '=' && i + 2 < text.Length)
            {
                bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                i += 2;
            }
            else if (ch == '_' && header) bytes.Add((byte)' ');
            else bytes.AddRange(Encoding.UTF8.GetBytes(ch.ToString()));
        }
        return bytes.ToArray();
    }

    public void Dispose() { _listener.Stop(); }
}
