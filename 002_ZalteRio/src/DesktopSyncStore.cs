using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZalteRio
{
    public sealed class DesktopSyncStore : ISyncStore
    {
        private bool _saved;
        private static string ImagesDir
        {
            get { return Path.Combine(Store.DataDir, "images"); }
        }

        public List<Product> Products
        {
            get { return Store.Products; }
        }

        /// <summary>
        /// Runs a catalogue change under Store.WriteLock on the form's thread when a form is there.
        /// _saved is reset first so only a SaveProducts call inside this change raises the change
        /// notice.
        /// </summary>
        public void Locked(Action change)
        {
            var ui = SyncService.Ui;
            var work = new Action(
                delegate
                {
                    _saved = false;
                    lock (Store.WriteLock)
                    {
                        change();
                    }

                    // Tell the rest of the program only when the catalogue really changed.
                    if (_saved) Store.NotifyExternalChange();
                });

            // The checks avoid Invoke on a form that is gone or has no handle yet; then the work
            // runs on the calling thread instead.
            if (ui != null && !ui.IsDisposed && ui.IsHandleCreated && ui.InvokeRequired)
            {
                // The work runs on the form's own thread.
                try { ui.Invoke(work); }
                catch (ObjectDisposedException) { throw new CloudException(0, "closing", L.Get("app_closing", true), L.Get("app_closing", false)); }
                catch (InvalidOperationException) { throw new CloudException(0, "closing", L.Get("app_closing", true), L.Get("app_closing", false)); }
            }
            else
            {
                work();
            }
        }

        public void SaveProducts()
        {
            Store.SaveProducts();
            _saved = true;
        }

        public Product AddProduct(string preferId, string category)
        {
            var p = new Product();
            // A preferred id is kept only when no product already has it; otherwise a fresh id is
            // issued, so ids never collide.
            if (!Fmt.IsBlank(preferId) && Store.FindById(preferId) == null) p.Id = preferId;
            else p.Id = Store.NewProductId();
            p.Category = category ?? "";
            p.Cook = Store.InferCook(p.Category);
            p.Active = true;
            Store.AddInCategory(p);
            return p;
        }

        public List<Sale> OwnSales(DateTime from, DateTime to)
        {
            return Store.LoadSales(from, to);
        }

        public void MoveStock(Product p, decimal delta, string kind, string reference)
        {
            Store.MoveStock(p, delta, kind, reference, "sync");
        }

        public void SetStock(Product p, decimal value, string reference)
        {
            Store.SetStock(p, value, "edit", reference, "sync");
        }

        /// <summary>
        /// A missing file or any read failure gives null; failures are logged, not thrown.
        /// </summary>
        public byte[] ReadPicture(string file)
        {
            try
            {
                var path = Path.Combine(ImagesDir, (file ?? "").Replace('/', '\\'));
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                return null;
            }
        }

        /// <summary>
        /// The name is used as given, with no '/' mapping, and an existing file is overwritten.
        /// </summary>
        public string SavePicture(byte[] jpeg, string name)
        {
            Directory.CreateDirectory(ImagesDir);
            File.WriteAllBytes(Path.Combine(ImagesDir, name), jpeg);
            return name;
        }

        public bool Allows(string cap)
        {
            return License.Allows(cap);
        }

        /// <summary>
        /// A failed backup is logged and returns an empty path rather than throwing.
        /// </summary>
        public string Backup()
        {
            try { return ZalteRio.Backup.Create(Store.BackupsDir); }
            catch (Exception ex) { Store.Log("sync backup: " + ex.Message); return ""; }
        }
    }

    // Runs sync passes on a background thread and exposes the state the UI shows.
    public static class SyncService
    {
        /// <summary>
        /// Read by the sync thread; the form whose thread runs catalogue changes and settings
        /// saves.
        /// </summary>
        public static Control Ui;
        public static volatile bool Busy;
        public static volatile SyncProgress Progress;
        public static string Error = "";

        private static readonly object _lock = new object();
        private static readonly object _runLock = new object();
        private static SyncClient _client;
        private static Thread _thread;
        private static volatile bool _stop;
        private static readonly AutoResetEvent _wake = new AutoResetEvent(false);

        public const int IntervalSeconds = 60;

        // Why this install does not run the sync, as a text key; empty when it does.
        // A kitchen screen, a cloud install and a secondary till take no part.
        public static string Why()
        {
            if (Store.KitchenMode) return "ds_not_secondary";
            if (Store.CloudMode) return "ds_not_cloud";
            if (TillLink.IsSecondary) return "ds_not_secondary";
            return "";
        }

        public static SyncClient Client
        {
            get
            {
                lock (_lock)
                {
                    if (_client == null)
                    {
                        _client = new SyncClient(new HttpCloudTransport(), new DesktopSyncStore(),
                            new DesktopSyncFiles(), Store.Settings.Get("sync_api", CloudLink.DefaultApi));
                        // The stored secret is protected at rest; SaveSecret protects it again on
                        // the way in.
                        _client.Secret = Certs.Unprotect(Store.Settings.Get("sync_secret", ""));
                        _client.OnProgress = delegate(SyncProgress p) { Progress = p; Fire(); };
                        Refresh(_client);
                    }
                    return _client;
                }
            }
        }

        /// <summary>
        /// Called before each pass, so a licence or shop-name change is picked up without
        /// rebuilding the client.
        /// </summary>
        private static void Refresh(SyncClient c)
        {
            try
            {
                c.RequestCode = License.RequestCode();
                c.LicenceKey = License.ActivatedKey();
            }
            catch (Exception ex) { Store.Log(ex); }

            var shop = Store.Settings.Get("shop_name", "").Trim();
            // A blank or default shop name falls back to the machine name so members stay
            // distinguishable.
            c.MyName = shop.Length > 0 && shop != "اسم المحل" && shop != FreshShop.ShopName
                ? shop : Environment.MachineName;
        }

        // Only a healthy, grouped install has anything to show.
        public static bool InGroup
        {
            get { return Why().Length == 0 && Client.InGroup; }
        }

        public static bool IsTrial
        {
            get
            {
                // Any failure reading the licence counts as trial.
                try { return License.Current().Mode != LicenseMode.Activated; }
                catch { return true; }
            }
        }

        public static string TierCode()
        {
            try
            {
                return License.Current().Mode == LicenseMode.Activated
                    ? LicenseKeys.TierCode(License.CurrentTier()) : "TRIAL";
            }
            catch { return ""; }
        }

        public static event Action Changed;

        private static void Fire()
        {
            var handler = Changed;
            if (handler == null) return;
            try { handler(); }
            catch (Exception ex) { Store.Log(ex); }
        }

        public static void Start(Control ui)
        {
            Ui = ui;
            // Only one loop thread ever starts; a later call only updates Ui.
            if (Why().Length > 0 || _thread != null) return;
            _stop = false;
            _thread = new Thread(Loop);
            _thread.IsBackground = true;
            _thread.Name = BrandPack.Code + "-sync";
            _thread.Start();
        }

        public static void Stop()
        {
            _stop = true;
            _wake.Set();
        }

        // One pass is wanted now, whatever the interval has left.
        public static void Now()
        {
            _wake.Set();
        }

        private static void Loop()
        {
            Thread.Sleep(3000); // let the UI settle first
            while (!_stop)
            {
                try
                {
                    // The wait follows every pass, even a failed one, so an error never turns into
                    // a tight loop.
                    if (Client.InGroup) RunOnce();
                }
                catch (Exception ex) { Store.Log(ex); }
                _wake.WaitOne(TimeSpan.FromSeconds(IntervalSeconds));
            }
        }

        // One pass, now. True when nothing went wrong - including a pass that
        // found nothing to say.
        //
        // Every writer goes through the same lock: a background poll must never
        // overlap the button's own pass.
        public static bool RunOnce()
        {
            lock (_runLock)
            {
                // Busy and Progress are volatile because the UI timer reads them from another
                // thread.
                Busy = true;
                Fire();
                try
                {
                    var c = Client;
                    Refresh(c);
                    var ok = c.Run();
                    Error = ok ? "" : c.LastError;
                    // This PC was removed from the group.
                    if (!ok && c.Get("removed") == "1") SaveSecret("");
                    if (!ok && c.LastError.Length > 0) Store.Log("sync: " + c.Get("last_error"));
                    return ok;
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                    Error = ex.Message;
                    return false;
                }
                finally
                {
                    Busy = false;
                    // Progress is cleared with Busy so the pill drops the counter the moment a
                    // pass ends.
                    Progress = null;
                    Fire();
                }
            }
        }

        /// <summary>
        /// An empty value clears the secret; anything else is protected before storing. BeginInvoke
        /// keeps a caller holding _runLock from waiting on the UI thread.
        /// </summary>
        private static void SaveSecret(string hex)
        {
            Action set = () =>
            {
                Store.Settings.Set("sync_secret", string.IsNullOrEmpty(hex) ? "" : Certs.Protect(hex));
                try { Store.Settings.Save(); }
                catch (Exception ex) { Store.Log(ex); }
            };
            var ui = Ui;
            if (ui != null && !ui.IsDisposed && ui.IsHandleCreated && ui.InvokeRequired) ui.BeginInvoke(set);
            else set();
        }

        public static object StartGroup()
        {
            lock (_runLock)
            {
                var c = Client;
                Refresh(c);
                var made = c.Start(c.MyName, TierCode());
                SaveSecret(c.Secret);
                // The new group's first pass runs now instead of after the interval.
                Now();
                return made;
            }
        }

        public static object NewCode()
        {
            return Client.NewCode();
        }

        /// <summary>
        /// Takes no lock: it only asks about a code and writes no group state.
        /// </summary>
        public static object Preview(string code)
        {
            var c = Client;
            Refresh(c);
            return c.Preview(code);
        }

        public static object Join(string code)
        {
            lock (_runLock)
            {
                var c = Client;
                Refresh(c);
                // One lock with RunOnce: a poll must not run while the join does.
                var r = c.Join(code, c.MyName);
                SaveSecret(c.Secret);
                Now();
                return r;
            }
        }

        public static void Leave()
        {
            lock (_runLock)
            {
                Client.Leave();
                SaveSecret("");
            }
        }

        // A backup was restored on this PC: the client holds back what it would
        // send until the owner chooses.
        public static void NoteRestored(string what)
        {
            try
            {
                // No lock is taken for an install that takes no part or is ungrouped, so a restore
                // there leaves nothing behind.
                if (Why().Length == 0 && Client.InGroup)
                {
                    lock (_runLock) Client.MarkRestored(what);
                    Store.Log("sync: a backup was restored - nothing goes to the other PCs until the owner chooses (Settings → Sync)");
                    Fire();
                }
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        // After the restore dialog's "Take the group's values back". Returns how many
        // products actually took a group value back, for the dialog to report.
        public static int TakeGroupAfterRestore()
        {
            lock (_runLock)
            {
                var c = Client;
                Refresh(c);
                var n = c.TakeGroupAfterRestore();
                Store.Log("sync: after the restore, " + n + " product(s) took the group's values back");
                return n;
            }
        }

        // After the restore dialog's "Send this PC's copy to the group".
        public static void KeepRestored()
        {
            lock (_runLock)
            {
                Client.KeepRestored();
                Store.Log("sync: after the restore, the owner sends this PC's catalogue to the group");
            }
        }

        public static void Remove(string member)
        {
            Client.RemoveMember(member);
        }

        public static object Status()
        {
            return Client.Status();
        }

        public static List<Sale> History(DateTime from, DateTime to)
        {
            try { return Client.History(from, to); }
            catch (Exception ex) { Store.Log(ex); return new List<Sale>(); }
        }

        // Whether this PC holds synchronised sales history.
        public static bool HasHistory
        {
            get
            {
                try { return Directory.Exists(Path.Combine(DesktopSyncFiles.Root, "history")); }
                catch { return false; }
            }
        }

        // "5 min ago"-style text for a UTC timestamp.
        public static string Ago(DateTime utc)
        {
            // DateTime.MinValue stands for never synced.
            if (utc == DateTime.MinValue) return L.T("ds_never");
            var mins = (DateTime.UtcNow - utc.ToUniversalTime()).TotalMinutes;
            if (mins < 1) return L.T("ds_ago_now");
            if (mins < 60) return L.T("ds_ago_min", (int)mins);
            // Hours until 48 hours, then whole days: 150 minutes gives 2 hours, 3000 minutes gives
            // 2 days.
            if (mins < 48 * 60) return L.T("ds_ago_hours", (int)(mins / 60));
            return L.T("ds_ago_days", (int)(mins / (24 * 60)));
        }

        // Text for the status pill in the main window's top strip: busy, synced ## ago,
        // offline, paused… Empty when this PC is not in a group.
        public static string StatusLine()
        {
            if (Why().Length > 0) return ""; // no pill: this PC takes no part in the group at all

            var c = Client;
            if (!c.InGroup) return "";

            var p = Progress;
            // Order counts: busy beats restored, restored beats paused, paused beats offline.
            if (Busy)
                return (p != null && p.Total > 0) ? L.T("ds_pill_busy", p.Done, p.Total) : L.T("ds_pill_busy0");
            if (c.Restored) return L.T("ds_pill_restored");
            if (c.Paused.Length > 0) return L.T("ds_pill_paused");
            if (c.Get("last_error") == "network" || c.Get("last_error") == "timeout") return L.T("ds_pill_offline");
            return L.T("ds_pill_ok", Ago(c.LastSync));
        }
    }

    // The sync status pill. A click opens Settings, for an admin only.
    //
    // Attach() is harmless where the sync does not apply: nothing is added.
    public sealed class SyncStatusPill : Label
    {
        private readonly System.Windows.Forms.Timer _timer;

        // Wires the pill into a form's top strip, in one more auto-sized column.
        public static void Attach(TableLayoutPanel who)
        {
            try
            {
                if (SyncService.Why().Length > 0) return;

                var pill = new SyncStatusPill();
                // Adds a column on the right, so the strip's existing cells stay where they are.
                who.ColumnCount += 1;
                who.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                who.Controls.Add(pill, who.ColumnCount - 1, 0);
            }
            catch (Exception ex)
            {
                // A header that loses its pill still has a header.
                Store.Log(ex);
            }
        }

        public SyncStatusPill()
        {
            Font = Ui.F(10.5f, true);
            ForeColor = Color.White;
            BackColor = Ui.Blue;
            AutoSize = true;
            // Show '&' as it is, not as a keyboard-accelerator underline.
            UseMnemonic = false;
            TextAlign = ContentAlignment.MiddleCenter;
            Padding = new Padding(10, 5, 10, 5);
            Margin = new Padding(6, 0, 6, 0);
            Anchor = AnchorStyles.None;
            Refresh_();

            _timer = new System.Windows.Forms.Timer();
            // The timer runs on the UI thread, so Refresh_ reads the sync state without Invoke.
            _timer.Interval = 2000; // fast enough to see "busy" start and finish, cheap on its own
            _timer.Tick += delegate { Refresh_(); };
            _timer.Start();

            Cursor = Cursors.Hand;
            Click += delegate
            {
                // Only an admin opens Settings from here.
                if (!Session.IsAdmin) return;
                var f = FindForm();
                using (var f2 = new SettingsForm(-4)) f2.ShowDialog(f);
            };
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // The timer is stopped with the handle so it no longer ticks against a destroyed
            // control.
            try { _timer.Stop(); } catch { }
            base.OnHandleDestroyed(e);
        }

        private void Refresh_()
        {
            string text;
            try { text = SyncService.StatusLine(); }
            catch (Exception ex) { Store.Log(ex); text = ""; }

            // An empty status hides the pill instead of showing a blank label.
            Visible = text.Length > 0;
            if (Text != text) Text = text;

            // A pause or a failed pass shows in the colour too.
            SyncClient c = null;
            try { c = SyncService.Client; } catch { }
            // Blue while busy, amber for a pause or any recorded error, green otherwise.
            BackColor = SyncService.Busy
                ? Ui.Blue
                : c != null && (c.Paused.Length > 0 || c.Get("last_error").Length > 0)
                    ? Ui.Amber : Ui.Green;
        }
    }

    // The code and address the café's menu is published under, and the tables its
    // QR codes point at. The manager's key is only sent in the request header.
    public static class MenuPublish
    {
        public sealed class Table
        {
            public string Id = "";
            public string Label = "";
        }

        // Thrown for an answer the server refused outright: a 4xx, with the refusal's
        // code and message read from its envelope.
        public sealed class MenuServerRefusal : Exception
        {
            public readonly int Status;
            public readonly string Code;

            public MenuServerRefusal(int status, string code, string message) : base(message ?? "")
            {
                Status = status;
                Code = code ?? "";
            }
        }

        public static string Code
        {
            get { return Store.Settings.Get("dmenu_code", ""); }
        }

        public static string Url
        {
            get { return Store.Settings.Get("dmenu_url", ""); }
        }

        // When the menu was last published.
        public static string LastPublished
        {
            get { return Store.Settings.Get("dmenu_when", ""); }
        }

        private static string Key
        {
            get { return Store.Settings.Get("dmenu_key", ""); }
        }

        // The pictures already on the server, one hash per line - so a publish
        // sends only what is new.
        private static string PicsFile
        {
            get { return Path.Combine(Store.DataDir, "dmenu-pics.txt"); }
        }

        // The tables the menu's QR codes point at, from 1 to 60.
        public static List<Table> Tables()
        {
            // The setting is clamped: 0 gives 1 table, 100 gives 60, unset gives 12.
            var count = Math.Max(1, Math.Min(60, Store.Settings.GetInt("table_count", 12)));
            var list = new List<Table>();
            for (var i = 1; i <= count; i++)
                list.Add(new Table { Id = i.ToString(CultureInfo.InvariantCulture), Label = L.T("table_n", i) });
            return list;
        }

        // The address one table's QR code carries.
        public static string TableUrl(Table t)
        {
            // The id is escaped, though the ids from Tables are plain digits.
            return Url + "?t=" + Uri.EscapeDataString(t.Id);
        }

        /// <summary>
        /// Writes a quoted JSON string. Control characters become spaces rather than escapes, so
        /// multi-line text comes out on one line.
        /// </summary>
        private static string Esc(string s)
        {
            var b = new StringBuilder("\"");
            foreach (var ch in s ?? "")
            {
                if (ch == '"' || ch == '\\') { b.Append('\\'); b.Append(ch); }
                else if (ch < ' ') b.Append(' ');
                else b.Append(ch);
            }
            return b.Append('"').ToString();
        }

        // One product's options, flattened into text a customer reads: the raw
        // "Name:v1=…|v2=…;…" line becomes "Name: v1 / v2 · …".
        private static string Opts(string modifiers)
        {
            var groups = new List<string>();
            foreach (var g in (modifiers ?? "").Split(';'))
            {
                var colon = g.IndexOf(':');
                // A group with no name before ':' is dropped; a value with no '=' is kept whole.
                if (colon <= 0) continue;

                var values = new List<string>();
                foreach (var v in g.Substring(colon + 1).Split('|'))
                {
                    var eq = v.IndexOf('=');
                    values.Add((eq >= 0 ? v.Substring(0, eq) : v).Trim());
                }
                // A trailing '*' on the group name is removed from the shown text.
                groups.Add(g.Substring(0, colon).TrimEnd('*').Trim() + ": " + string.Join(" / ", values.ToArray()));
            }
            return string.Join(" · ", groups.ToArray());
        }

        // The picture, scaled to fit 240 pixels and encoded as JPEG - or nothing if there
        // is none. The hash names the picture on the server.
        private static byte[] Thumb(string image, out string hash)
        {
            hash = "";
            if (string.IsNullOrEmpty(image)) return null;
            var file = Path.Combine(Path.Combine(Store.DataDir, "images"), image.Replace('/', '\\'));
            if (!File.Exists(file)) return null;

            try
            {
                using (var src = Image.FromFile(file))
                {
                    // Only shrinks: a 960x480 picture becomes 240x120, while a 200x100 one stays
                    // the same size.
                    var scale = Math.Min(1.0, 240.0 / Math.Max(src.Width, src.Height));
                    using (var dst = new Bitmap(
                               Math.Max(1, (int)(src.Width * scale)), Math.Max(1, (int)(src.Height * scale))))
                    using (var g = Graphics.FromImage(dst))
                    using (var ms = new MemoryStream())
                    {
                        // JPEG has no transparency: a transparent picture would otherwise
                        // come out on black.
                        g.Clear(Color.White);
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, 0, 0, dst.Width, dst.Height);

                        var codec = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.MimeType == "image/jpeg");
                        var p = new EncoderParameters(1);
                        p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 72L);
                        dst.Save(ms, codec, p);

                        var jpg = ms.ToArray();
                        // Too large a picture is not sent at all.
                        if (jpg.Length > 68000) return null;

                        using (var sha = System.Security.Cryptography.SHA256.Create())
                            hash = BitConverter.ToString(sha.ComputeHash(jpg)).Replace("-", "").ToLowerInvariant().Substring(0, 32);
                        return jpg;
                    }
                }
            }
            catch (Exception ex) { Store.Log(ex); return null; }
        }

        // One request to the same server the licence talks to - `BrandPack.ApiUrl`.
        //
        // A 4xx answer's envelope is read before the failure is thrown, so the caller
        // can explain a refusal in the server's own words.
        private static byte[] Http(string method, string path, byte[] body, string contentType)
        {
            var req = (HttpWebRequest)WebRequest.Create(BrandPack.ApiUrl.TrimEnd('/') + "/v1" + path);
            req.Method = method;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            req.UserAgent = BrandPack.Name + " desktop";
            if (Key.Length > 0) req.Headers["X-Menu-Key"] = Key;

            if (body != null)
            {
                req.ContentType = contentType;
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }

            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var s = resp.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch (WebException e)
            {
                var resp = e.Response as HttpWebResponse;
                // Continue stands in for "no response"; any failure that is not a 4xx is rethrown
                // unchanged.
                var code = resp == null ? HttpStatusCode.Continue : resp.StatusCode;
                if (resp == null || (int)code < 400 || (int)code > 499) throw;

                string message = "";
                string refusal = "";
                try
                {
                    using (var s = resp.GetResponseStream())
                    using (var sr = new StreamReader(s, Encoding.UTF8))
                    {
                        var err = JsonText.Get(JsonText.Parse(sr.ReadToEnd()), "error");
                        message = JsonText.Str(err, L.IsArabic ? "message_ar" : "message_en");
                        refusal = JsonText.Str(err, "code");
                    }
                }
                catch (Exception) { /* an answer with no envelope is worth the failure it is part of */ }
                // Thrown even when the body could not be read, with an empty code and message.
                throw new MenuServerRefusal((int)code, refusal, message);
            }
        }

        // Just the one field the menu's answer is needed for, from a small JSON object.
        private static string Field(string json, string name)
        {
            var q = "\"" + name + "\":\"";
            var i = json.IndexOf(q, StringComparison.Ordinal);
            if (i < 0) return "";
            i += q.Length;
            var e = json.IndexOf('"', i);
            return e < 0 ? "" : json.Substring(i, e - i);
        }

        public static void EnsureClaimed()
        {
            // Claims only once; the stored code and address are reused afterwards.
            if (Code.Length > 0 && Url.Length > 0) return;

            var status = License.Current();
            // Only an activated licence gets an address.
            if (status.Mode != LicenseMode.Activated) throw new InvalidOperationException("license_required");

            var code = status.RequestCode;
            var key = License.ActivatedKey();
            if (String.IsNullOrEmpty(code) || String.IsNullOrEmpty(key))
                throw new InvalidOperationException("license_required");

            var body = "{\"request_code\":" + Esc(code) + ",\"key\":" + Esc(key) + "}";
            var resp = Encoding.UTF8.GetString(Http("POST", "/desktop-menu/claim", Encoding.UTF8.GetBytes(body), "application/json"));

            var c = Field(resp, "code");
            var k = Field(resp, "key");
            var u = Field(resp, "url");
            if (c.Length == 0 || k.Length == 0 || u.Length == 0) throw new InvalidOperationException("claim");

            Store.Settings.Set("dmenu_code", c);
            Store.Settings.Set("dmenu_key", k);
            Store.Settings.Set("dmenu_url", u);
            Store.Settings.Save();

            // A new address starts the picture list over, whatever the last one had.
            try { if (File.Exists(PicsFile)) File.WriteAllText(PicsFile, ""); }
            catch (IOException) { }
        }

        // The fingerprint of the current catalogue, as a publish stores it.
        public static string CurrentSignature()
        {
            List<Product> all;
            // Copied under the write lock so a sync change cannot alter the list while it is
            // hashed.
            lock (Store.WriteLock) all = new List<Product>(Store.Products);

            var language = BrandPack.ShipsLanguage(L.Locale) ? L.Locale : BrandPack.DefaultLanguage;
            var imageDir = Path.Combine(Store.DataDir, "images");
            return MenuAutoPlan.Signature(
                Store.Categories(), all,
                Store.Feature("feat_images"), Store.Feature("feat_discounts"),
                Store.Settings.Get("shop_name", ""), Store.Settings.Get("shop_phone", ""),
                language, Tables().Count,
                f =>
                {
                    try
                    {
                        // A picture counts by its size and time, not its bytes.
                        var info = new FileInfo(Path.Combine(imageDir, f.Replace('/', '\\')));
                        // A picture replaced with the same size and time is not seen as a change.
                        return info.Exists ? info.Length + ":" + info.LastWriteTimeUtc.Ticks : "";
                    }
                    catch (Exception) { return ""; }
                });
        }

        // Sends every category that still has something sellable in it; returns how
        // many products went out.
        public static int Publish()
        {
            EnsureClaimed();

            // Snapshot the fingerprint BEFORE reading the catalogue: an edit made while the
            // publish runs then makes the menu stay behind the till instead of claiming
            // to be current while missing it.
            var fingerprint = CurrentSignature();

            var sent = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // A missing or unreadable list only means more uploads, never a failed publish.
                if (File.Exists(PicsFile))
                    foreach (var l in File.ReadAllLines(PicsFile))
                        if (l.Length > 0) sent.Add(l);
            }
            catch (IOException) { }

            var cats = new StringBuilder();
            var added = 0;
            var showPics = Store.Feature("feat_images");
            foreach (var c in Store.Categories())
            {
                var items = new StringBuilder();
                // Unlike CurrentSignature, this reads the live list without the write lock.
                foreach (var p in Store.Products)
                {
                    // Only active, top-level, non-ingredient products go on the menu.
                    if (p.Category != c || !p.Active || p.Ingredient || !string.IsNullOrEmpty(p.Parent)) continue;

                    var image = "";
                    if (showPics)
                    {
                        string hash;
                        var jpg = Thumb(p.Image, out hash);
                        if (jpg != null)
                        {
                            if (!sent.Contains(hash))
                            {
                                // Each picture is uploaded before the menu that names it, so the
                                // menu never points at a missing picture.
                                Http("PUT", "/desktop-menu/" + Code + "/pic/" + hash, jpg, "application/octet-stream");
                                sent.Add(hash);
                            }
                            image = hash;
                        }
                    }

                    // The sale price is used only when it is positive and discounts are on.
                    var price = (p.SalePrice > 0 && Store.Feature("feat_discounts")) ? p.SalePrice : p.Price;
                    if (items.Length > 0) items.Append(',');
                    items.Append("{\"name\":").Append(Esc(p.Name))
                        .Append(",\"descr\":").Append(Esc(p.Description))
                        .Append(",\"price\":").Append(Esc(Fmt.MoneyCur(price)))
                        .Append(",\"opts\":").Append(Esc(Opts(p.Modifiers)));
                    if (image.Length > 0) items.Append(",\"pic\":").Append(Esc(image));
                    items.Append('}');
                    added++;
                }

                if (items.Length == 0) continue; // a section with nothing sellable is not printed
                if (cats.Length > 0) cats.Append(',');
                cats.Append("{\"name\":").Append(Esc(c))
                    .Append(",\"items\":[").Append(items).Append("]}");
            }

            var tables = new StringBuilder();
            foreach (var t in Tables())
            {
                if (tables.Length > 0) tables.Append(',');
                tables.Append("{\"id\":").Append(Esc(t.Id)).Append(",\"label\":").Append(Esc(t.Label)).Append('}');
            }

            var language = BrandPack.ShipsLanguage(L.Locale) ? L.Locale : BrandPack.DefaultLanguage;
            var payload = "{\"shop\":" + Esc(Store.Settings.Get("shop_name", ""))
                        + ",\"phone\":" + Esc(Store.Settings.Get("shop_phone", ""))
                        + ",\"lang\":" + Esc(language)
                        + ",\"tables\":[" + tables + "]"
                        + ",\"cats\":[" + cats + "]}";

            using (var ms = new MemoryStream())
            {
                // leaveOpen is true so disposing the gzip stream flushes the footer into ms
                // without closing it before ToArray.
                using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
                {
                    var b = Encoding.UTF8.GetBytes(payload);
                    gz.Write(b, 0, b.Length);
                }
                Http("PUT", "/desktop-menu/" + Code, ms.ToArray(), "application/gzip");
            }

            // Only once the menu has really arrived: a failed upload must not look sent.
            try { File.WriteAllLines(PicsFile, new List<string>(sent).ToArray()); }
            catch (IOException) { }
            // Local time at minute precision, for display.
            Store.Settings.Set("dmenu_when", DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            Store.Settings.Set("dmenu_hash", fingerprint);
            Store.Settings.Save();
            return added;
        }
    }
}
