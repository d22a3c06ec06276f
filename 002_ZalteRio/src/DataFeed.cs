using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>The live data feed: with feed_enabled on, the till's web server answers
    /// GET /feed/products.csv, /feed/stock.csv, /feed/sales.csv and /feed/lines.csv (?from=&amp;to=
    /// yyyy-MM-dd, today by default) to whoever sends the feed token in the X-Feed-Token header
    /// (or ?token=). The tables are the ones <see cref="Integrate"/> writes to files.</summary>
    public static class DataFeed
    {
        /// <summary>The request header that carries the token.</summary>
        public const string HeaderName = "X-Feed-Token";

        private static readonly string[] Tables = { "products", "stock", "sales", "lines" };
        private static readonly object Gate = new object();

        /// <summary>The token, made now if there is none yet (feed_token).</summary>
        public static string TokenOrNew()
        {
            lock (Gate)
            {
                string t = Store.Settings.Get("feed_token", "");
                if (t.Length >= 16) return t;
                return SaveNew();
            }
        }

        /// <summary>A new token; the old one stops working at once.</summary>
        public static string Regenerate()
        {
            lock (Gate) return SaveNew();
        }

        private static string SaveNew()
        {
            byte[] raw = new byte[24];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) rng.GetBytes(raw);
            // Letters and digits only, so the token survives copying into any tool's header box.
            string t = Convert.ToBase64String(raw).Replace("+", "").Replace("/", "").TrimEnd('=');
            Store.Settings.Set("feed_token", t);
            Store.Settings.Save();
            Store.Log("data feed: new token");
            return t;
        }

        /// <summary>The feed's address on the shop's network: the folder for "" or a table's file
        /// ("sales"); with the token in the address when asked, for tools that cannot send headers.</summary>
        public static string Url(string table, bool withToken)
        {
            string b = WebServer.Url(null);
            if (!b.EndsWith("/", StringComparison.Ordinal)) b += "/";
            string u = b + "feed/" + (Fmt.IsBlank(table) ? "" : table.Trim() + ".csv");
            return withToken ? u + "?token=" + Uri.EscapeDataString(TokenOrNew()) : u;
        }

        /// <summary>Answers a web request if it is for the feed: false when the path is not the
        /// feed's (the web server goes on with its own pages). 404 while the feed is off or for an
        /// unknown table, 401 without the right token, else 200 with the CSV.</summary>
        public static bool Serve(string path, IDictionary<string, string> query, string headerToken,
            out int status, out string contentType, out byte[] body)
        {
            status = 404;
            contentType = "text/plain; charset=utf-8";
            body = new byte[0];
            string p = (path ?? "").Split('?')[0];
            if (!p.StartsWith("/feed/", StringComparison.OrdinalIgnoreCase) && !p.Equals("/feed", StringComparison.OrdinalIgnoreCase)) return false;
            if (!Store.Settings.GetBool("feed_enabled", false) || Store.CloudMode)
            {
                body = Encoding.UTF8.GetBytes("feed off");
                return true;
            }
            string given = !Fmt.IsBlank(headerToken) ? headerToken.Trim() : Arg(query, "token");
            string want = Store.Settings.Get("feed_token", "");
            if (want.Length < 16 || !SameToken(given, want))
            {
                status = 401;
                body = Encoding.UTF8.GetBytes("token required in " + HeaderName);
                return true;
            }
            string name = p.Length > 6 ? p.Substring(6).Trim('/') : "";
            if (name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
            name = name.ToLowerInvariant();
            if (name.Length == 0)
            {
                status = 200;
                StringBuilder index = new StringBuilder();
                foreach (string t in Tables) index.Append(t).Append(".csv\r\n");
                body = Encoding.UTF8.GetBytes(index.ToString());
                return true;
            }
            if (Array.IndexOf(Tables, name) < 0)
            {
                body = Encoding.UTF8.GetBytes("no such table");
                return true;
            }
            DateTime from = Day(Arg(query, "from"), DateTime.Today), to = Day(Arg(query, "to"), from);
            if (to < from) { DateTime x = from; from = to; to = x; }
            // A year at most in one answer, so one request cannot tie the till up.
            if ((to - from).TotalDays > 366) to = from.AddDays(366);
            status = 200;
            contentType = "text/csv; charset=utf-8";
            body = Encoding.UTF8.GetBytes(Integrate.Table(name, from, to));
            return true;
        }

        private static string Arg(IDictionary<string, string> q, string key)
        {
            string v;
            return q != null && q.TryGetValue(key, out v) && v != null ? v.Trim() : "";
        }

        private static DateTime Day(string s, DateTime fallback)
        {
            DateTime d;
            return DateTime.TryParseExact(s ?? "", "yyyy-MM-dd", Fmt.Inv, System.Globalization.DateTimeStyles.None, out d) ? d.Date : fallback.Date;
        }

        // Compared in full whatever differs, so the answer's timing tells nothing about the token.
        private static bool SameToken(string a, string b)
        {
            a = a ?? "";
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < b.Length; i++) diff |= (i < a.Length ? a[i] : 0) ^ b[i];
            return diff == 0;
        }
    }
}
