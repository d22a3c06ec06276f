/*
 * Builds the support diagnostic zip in memory and either writes it to a folder or posts it to the
 * portal. Build is the shared core: it gathers report.txt from Report, settings.txt from
 * SettingsText (with Secret deciding which values are starred), the end of the log from LogTail
 * and, if present, device-setup.json. SaveTo and Upload both call Build, and both name the file
 * through FileName, which embeds the code from MachineCode. Failures while reading single facts
 * are caught and written into the report or the log, while failures saving or sending reach the
 * caller as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The diagnostic report support asks for: one zip with report.txt (the version, the machine
    /// code, the licence state, the mode, the printer and payment set-up, the cashier's note),
    /// settings.txt (every setting, passwords, keys, tokens, PINs and hashes starred out),
    /// log.txt (the end of the till's log) and device-setup.json when there is one. No sales,
    /// customers or products go into it. It is saved to a folder, or sent to the brand's portal
    /// (op=diag), which answers with the reference support will ask for.
    /// </summary>
    public static class Diag
    {
        /// <summary>How much of the end of the log goes in.</summary>
        public const int LogTailBytes = 512 * 1024;
        /// <summary>The portal's answer is read up to this many characters.</summary>
        const int AnswerChars = 65536;

        /// <summary>The code that names this machine to support (the licence request code).</summary>
        public static string MachineCode()
        {
            // Any failure while getting the code is logged and yields an empty code, so the report
            // and the file name are still produced.
            try { return License.RequestCode() ?? ""; }
            catch (Exception ex) { Store.Log("diag: machine code: " + ex.Message); return ""; }
        }

        /// <summary>Where a report to be sent by hand is put: "support" in the data folder.</summary>
        public static string HandOffFolder()
        {
            string dir = Path.Combine(Store.DataDir, "support");
            // CreateDirectory does nothing when the folder already exists, so this can be called
            // every time.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes the report into folder and returns the file's path.</summary>
        public static string SaveTo(string folder, string note)
        {
            if (Fmt.IsBlank(folder)) throw new ArgumentException("no folder for the report");
            // The name carries the brand, the machine code and a local time stamp to the second,
            // so reports saved in different seconds get different names.
            string path = Path.Combine(folder, FileName());
            DurableFiles.Write(path, Build(note));
            Store.Log("diag: report saved to " + path);
            return path;
        }

        /// <summary>Sends the report to the brand's portal and returns the reference it gives.</summary>
        public static string Upload(string note)
        {
            // An override address takes precedence over the brand's portal address; with neither
            // there is nothing to send to.
            string baseUrl = PhoneHome.ApiOverride ?? BrandPack.PortalApiUrl;
            if (Fmt.IsBlank(baseUrl)) throw new InvalidOperationException(L.T("diag_no_portal"));
            // op=diag is appended with & when the address already has a query string and with ?
            // otherwise.
            string url = baseUrl + (baseUrl.IndexOf('?') >= 0 ? "&" : "?") + "op=diag";
            byte[] zip = Build(note);
            // The zip travels inside the JSON body as Base64, next to the machine code, brand,
            // version, note and file name.
            string body = JsonText.Write(JsonText.Obj()
                .Set("code", MachineCode())
                .Set("brand", BrandPack.Name)
                .Set("version", WebServer.Version)
                .Set("note", note ?? "")
                .Set("name", FileName())
                .Set("file", Convert.ToBase64String(zip)));

            WebDiag.EnableTls12();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            // The connection and each read or write wait at most 30 seconds; a timeout or an error
            // status surfaces from GetResponse as an exception to the caller.
            req.Timeout = 30000; req.ReadWriteTimeout = 30000;
            req.UserAgent = BrandPack.UserAgent(WebServer.Version);
            byte[] data = Encoding.UTF8.GetBytes(body);
            req.ContentLength = data.Length;
            using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
            string answer;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                // At most AnswerChars characters of the answer are read, and the rest is not read.
                char[] buf = new char[AnswerChars]; int got = 0, k;
                while (got < buf.Length && (k = sr.Read(buf, got, buf.Length - got)) > 0) got += k;
                answer = new string(buf, 0, got);
            }
            object o;
            // Only a FormatException from the parser is turned into the unreadable-answer error;
            // other exceptions pass through.
            try { o = JsonText.Parse(answer); }
            catch (FormatException) { throw new InvalidOperationException("the portal gave no readable answer"); }
            string id = JsonText.Str(o, "id");
            // The upload counts only when ok is true and an id is present; otherwise the portal's
            // error text, when there is one, becomes the exception message.
            if (!JsonText.Bool(o, "ok") || id.Length == 0)
            {
                string err = JsonText.Str(o, "error");
                throw new InvalidOperationException(err.Length > 0 ? err : "the portal did not take the report");
            }
            Store.Log("diag: report sent, reference " + id);
            return id;
        }

        // ------------------------------------------------------------------ the report

        static string FileName()
        {
            // The brand and the code both pass through Safe, so only letters, digits, hyphens and
            // underscores come from them; an empty code drops its segment and hyphen.
            string code = Safe(MachineCode());
            return Safe(BrandPack.Name) + "-diag-" + (code.Length > 0 ? code + "-" : "")
                + DateTime.Now.ToString("yyyyMMdd-HHmmss", Fmt.Inv) + ".zip";
        }

        static string Safe(string s)
        {
            StringBuilder sb = new StringBuilder();
            // Every other character becomes a hyphen, then hyphens at the ends are trimmed and the
            // result is cut to 40 characters, so "My Shop!" gives "My-Shop".
            foreach (char c in s ?? "") sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-');
            string t = sb.ToString().Trim('-');
            return t.Length > 40 ? t.Substring(0, 40) : t;
        }

        /// <summary>The zip, in memory.</summary>
        public static byte[] Build(string note)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the archive is disposed, and that
                // dispose must come first because it writes the end of the zip.
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    Add(zip, "report.txt", Encoding.UTF8.GetBytes(Report(note)));
                    Add(zip, "settings.txt", Encoding.UTF8.GetBytes(SettingsText()));
                    byte[] log = LogTail();
                    // A missing or empty log adds no log.txt entry.
                    if (log.Length > 0) Add(zip, "log.txt", log);
                    string setup = Path.Combine(Store.DataDir, "device-setup.json");
                    // A device setup file that cannot be read is logged and left out, and the rest
                    // of the zip is still produced.
                    try { if (File.Exists(setup)) Add(zip, "device-setup.json", File.ReadAllBytes(setup)); }
                    catch (Exception ex) { Store.Log("diag: " + ex.Message); }
                }
                return ms.ToArray();
            }
        }

        static void Add(ZipArchive zip, string name, byte[] data)
        {
            ZipArchiveEntry e = zip.CreateEntry(name, CompressionLevel.Optimal);
            using (Stream s = e.Open()) s.Write(data, 0, data.Length);
        }

        static string Report(string note)
        {
            StringBuilder sb = new StringBuilder();
            Line(sb, "brand", BrandPack.Name);
            Line(sb, "version", WebServer.Version);
            Line(sb, "machine", MachineCode());
            Line(sb, "time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", Fmt.Inv));
            // Each value read through Try shows "(message)" when it fails, so one failing part
            // leaves a visible note in the report instead of stopping it.
            Line(sb, "os", Try(delegate { return PhoneHome.OsName(); }));
            // Mono is detected by whether its runtime type can be loaded.
            Line(sb, "runtime", Environment.Version.ToString() + (Type.GetType("Mono.Runtime") != null ? " (Mono)" : ""));
            Line(sb, "data folder", Store.DataDir);
            // Cloud mode is checked first, so a machine with both flags set reports cloud.
            Line(sb, "mode", Store.CloudMode ? "cloud" : (Store.KitchenMode ? "kitchen" : "local"));
            Line(sb, "licence", Try(delegate
            {
                LicenseStatus st = License.Current();
                return st.Mode + " " + st.Tier + ", " + st.DaysLeft.ToString(Fmt.Inv) + " days left";
            }));
            Line(sb, "language", L.Locale);
            Line(sb, "printer", Try(delegate { return Store.Settings.Get("printer", "") + " (" + Receipt.PrintMode + ", " + Receipt.PaperMm.ToString(Fmt.Inv) + " mm)"; }));
            Line(sb, "drawer", Try(delegate { return Store.Settings.Get("drawer_mode", "none"); }));
            Line(sb, "card terminal", Try(delegate { return DeskPay.CardDriver; }));
            Line(sb, "qr", Try(delegate { return DeskPay.Setup.QrMode + " / " + DeskPay.Setup.QrProvider; }));
            Line(sb, "open payments", Try(delegate { return DeskPay.PendingCount.ToString(Fmt.Inv) + ", without receipt " + DeskPay.UnmatchedCount.ToString(Fmt.Inv); }));
            Line(sb, "products", Store.Products.Count.ToString(Fmt.Inv));
            // The note follows the fixed lines, and a blank note is shown as a single hyphen.
            sb.Append("\r\nnote:\r\n").Append(Fmt.IsBlank(note) ? "-" : note.Trim()).Append("\r\n");
            return sb.ToString();
        }

        static void Line(StringBuilder sb, string name, string value)
        {
            sb.Append(name).Append(": ").Append(value ?? "").Append("\r\n");
        }

        static string Try(Func<string> f)
        {
            try { return f(); }
            catch (Exception ex) { return "(" + ex.Message + ")"; }
        }

        /// <summary>Every setting, one "key=value" a line, secrets starred out.</summary>
        static string SettingsText()
        {
            StringBuilder sb = new StringBuilder();
            // Without a settings store the file is empty.
            if (Store.Settings == null) return "";
            List<string> keys;
            Dictionary<string, string> all = Store.Settings.Snapshot();
            keys = new List<string>(all.Keys);
            // Keys are sorted ordinally, so two reports list the settings in the same order.
            keys.Sort(StringComparer.Ordinal);
            foreach (string k in keys)
                sb.Append(k).Append('=').Append(Secret(k) && !Fmt.IsBlank(all[k]) ? "***" : (all[k] ?? "").Replace("\r", " ").Replace("\n", " ")).Append("\r\n");
            return sb.ToString();
        }

        static bool Secret(string key)
        {
            string k = (key ?? "").ToLowerInvariant();
            // Matching is by substring on the lower-cased key, so any key that contains one of
            // these words anywhere, such as pin or key, is starred.
            foreach (string w in new[] { "pass", "pwd", "secret", "token", "pin", "hash", "salt", "key", "license", "licence", "smtp_user", "cookie", "auth" })
                if (k.Contains(w)) return true;
            return false;
        }

        static byte[] LogTail()
        {
            string path = Path.Combine(Store.DataDir, "log.txt");
            try
            {
                if (!File.Exists(path)) return new byte[0];
                // The log is opened with ReadWrite and Delete sharing, so the running logger can
                // keep writing to it or replace it while it is read.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Only the last LogTailBytes are read: a 2,000,000-byte log starts at
                    // 2,000,000 - 524,288 = 1,475,712, while a smaller log is read from its start.
                    long start = Math.Max(0, fs.Length - LogTailBytes);
                    fs.Seek(start, SeekOrigin.Begin);
                    byte[] buf = new byte[fs.Length - start];
                    int got = 0, n;
                    while (got < buf.Length && (n = fs.Read(buf, got, buf.Length - got)) > 0) got += n;
                    // If fewer bytes arrived than the length promised, the buffer is shortened to
                    // what was actually read.
                    if (got < buf.Length) Array.Resize(ref buf, got);
                    return buf;
                }
            }
            catch (Exception ex) { Store.Log("diag: log: " + ex.Message); return new byte[0]; }
        }
    }
}
