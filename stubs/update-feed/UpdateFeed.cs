// Stand-in for the vendor's release feed (the setting brand_update_url, read by UpdateCheck).
// It serves a folder of setup files: GET /version.json describes the newest "<version>.exe" in the
// folder as the feed does ({"version","url","sha256","size","notes_en","notes_ar"}; the notes come
// from "<version>.txt" beside it when present), and GET /files/<name> sends the file itself.
// PublicBase is the address the feed advertises for downloads (its own by default; a real feed
// may name another host). It listens on 127.0.0.1 on a free port.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ZalteRio;

public sealed class UpdateFeed : IDisposable
{
    readonly HttpListener _http;
    readonly string _folder;
    public readonly string BaseUrl;
    public string PublicBase;
    public int Downloads;

    public UpdateFeed(string folder)
    {
        _folder = folder;
        BaseUrl = "http://127.0.0.1:" + StandInHttp.FreePort();
        PublicBase = BaseUrl;
        _http = StandInHttp.Listen(BaseUrl + "/", "update-feed stand-in", Answer);
    }

    public string FeedUrl { get { return BaseUrl + "/version.json"; } }

    void Answer(HttpListenerContext c)
    {
        string path = c.Request.Url.AbsolutePath;
        if (path == "/version.json")
        {
            string newest = null;
            foreach (string f in Directory.GetFiles(_folder, "*.exe"))
            {
                string v = Path.GetFileNameWithoutExtension(f);
                if (newest == null || UpdateCheck.Newer(v, newest)) newest = v;
            }
            if (newest == null) { StandInHttp.Send(c, 200, "application/json", "{}"); return; }
            string file = Path.Combine(_folder, newest + ".exe");
            string notes = Path.Combine(_folder, newest + ".txt");
            string note = File.Exists(notes) ? File.ReadAllText(notes).Trim() : "";
            string json = "{\"version\":" + PhoneHome.Q(newest)
                + ",\"url\":" + PhoneHome.Q(PublicBase + "/files/" + newest + ".exe")
                + ",\"sha256\":" + PhoneHome.Q(Sha(file))
                + ",\"size\":" + new FileInfo(file).Length
                + ",\"notes_en\":" + PhoneHome.Q(note) + ",\"notes_ar\":" + PhoneHome.Q(note) + "}";
            StandInHttp.Send(c, 200, "application/json", json);
            return;
        }
        if (path.StartsWith("/files/", StringComparison.Ordinal))
        {
            string name = Path.GetFileName(Uri.UnescapeDataString(path.Substring(7)));
            string file = Path.Combine(_folder, name);
            if (name.Length > 0 && File.Exists(file))
            {
                Interlocked.Increment(ref Downloads);
                StandInHttp.Send(c, 200, "application/octet-stream", File.ReadAllBytes(file));
                return;
            }
        }
        StandInHttp.Send(c, 404, "text/plain", "not found");
    }

    static string Sha(string file)
    {
        using (var s = SHA256.Create())
        using (var fs = File.OpenRead(file))
        {
            var sb = new StringBuilder();
            foreach (byte b in s.ComputeHash(fs)) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    public void Dispose() { StandInHttp.Stop(_http); }
}
