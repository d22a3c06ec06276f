using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using SolsaTec.Devices;

namespace ZalteRio
{
    /// <summary>Anonymous update check against the release feed. Only the running version is sent (in the
    /// user agent); the answer is a small JSON: {"version":"6.9.1","url":"https://...setup.exe","sha256":"..."}.
    /// Set settings update_check=0 to switch it off.</summary>
    public static class UpdateCheck
    {
        public const string SilentArgs = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS";
        public static string VersionUrl { get { return BrandPack.UpdateFeedUrl; } }
        /// <summary>ask (default): show an "Update available" box when there is one / auto: download in the
        /// background and install when the app closes / never: the daily check is off.</summary>
        public static string Mode()
        {
            string v = Store.Settings.Get("update_auto", "ask").Trim().ToLowerInvariant();
            return v == "auto" || v == "never" ? v : "ask";
        }
        /// <summary>Marker left by an auto download, consumed by InstallPending.</summary>
        public static string PendingMarker { get { return Path.Combine(Store.DataDir, "update-pending.txt"); } }
        /// <summary>Where a downloaded setup lives (same place for the prompt and the silent install).</summary>
        public static string SetupPath(string ver) { return Path.Combine(Path.GetTempPath(), BrandPack.SetupPrefix + Regex.Replace(ver, "[^0-9A-Za-z.]", "") + ".exe"); }

        /// <summary>Once a day, after login: fetch the version info on a background thread, show the offer on
        /// the form thread. Fails quietly (offline). Call from Form.Shown.</summary>
        public static void CheckAsync(Form owner)
        {
            try
            {
                if (owner == null) return;
                // portal phone-home runs on its own schedule, outside the update_check / update_last gates below
                PhoneHome.Daily();
                // Only admins see or trigger updates. The phone-home above runs for every user.
                if (!Store.Settings.GetBool("update_check", true) || !Session.IsAdmin) return;
                string mode = Mode();
                if (mode == "never") return;
                string today = Fmt.Date(DateTime.Today);
                // update_last is written only after a successful fetch, on the form thread. An
                // offline day is tried again at the next Shown.
                if (Store.Settings.Get("update_last", "") == today) return;   // once a day in any mode
                // The hook is armed before the fetch, so a marker left by an earlier run still
                // installs at this run's exit.
                HookExit();
                ThreadPool.QueueUserWorkItem(delegate
                {
                    Info info;
                    try { info = Fetch(); }
                    catch (Exception ex) { Store.Log("update check: " + ex.Message); return; }
                    // BeginInvoke throws if the owner's handle is gone (form closed while
                    // fetching). The result is then dropped.
                    try { owner.BeginInvoke((MethodInvoker)delegate
                    {
                        try
                        {
                            Store.Settings.Set("update_last", today);
                            Store.Settings.Save();
                            if (!info.Newer) return;
                            Store.Log("update check: " + info.Version + " available (running " + WebServer.Version + "), mode " + mode);
                            if (mode == "auto") DownloadInBackground(info);   // installed when the app closes (hook above)
                            else Offer(owner, info);
                        }
                        catch (Exception ex) { Store.Log(ex); }
                    }); } catch { /* owner gone */ }
                });
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>Help>Check for updates: fetches the feed and reports the result.</summary>
        public static string CheckNow(Form owner)
        {
            return CheckNowReport(owner, Fetch());
        }
        /// <summary>The shared tail of CheckNow, for an already-fetched info.</summary>
        public static string CheckNowReport(Form owner, Info info)
        {
            string probe = L.T("update_probe", info.Version, WebServer.Version) + (info.Sha256.Length > 0 ? "  sha256 ✓" : "") + (info.Size > 0 ? "  " + (info.Size / 1024 / 1024).ToString(Fmt.Inv) + " MB" : "");
            if (!info.Newer) return probe + "\r\n" + L.T("update_uptodate");
            if (info.Url.Length == 0) return probe + "\r\n" + L.T("update_no_url");
            Offer(owner, info);   // update available: offer the download & install
            return probe;
        }

        public static void Offer(Form owner, Info info)
        {
            if (info.Url.Length == 0)       // info-only answer (no/unsafe download link): just a heads-up box
            {
                BigMsg.Info(owner, L.T("update_available_nourl", info.Version, WebServer.Version, info.Notes));
                return;
            }
            if (UpdateOfferForm.Ask(owner, L.T("update_offer", info.Version, WebServer.Version, info.Notes)))
                Install(owner, info);
            else
                Store.Log("update " + info.Version + ": later");
        }

        /// <summary>Download the setup with a progress window, then run it silently and close the app. If the
        /// same setup was already downloaded (sha256 checks out) it runs again without downloading.</summary>
        public static void Install(Form owner, Info info)
        {
            using (var f = new UpdateInstallForm(info))
                if (f.ShowDialog(owner) != DialogResult.OK) return;
            // The form returns OK only after Finish has verified the hash, so Launch here always
            // runs a checked file.
            if (Launch(SetupPath(info.Version), info.Version))
                Application.Exit();   // setup runs silent
        }

        /// <summary>Auto mode: start the download straight away, no box. One download attempt per version
        /// per run. Must run on the form/UI thread.</summary>
        internal static void AutoDownload(Info info)
        {
            HookExit();   // the downloaded update is installed when the app closes
            if (info == null || !info.Newer || info.Url.Length == 0) return;
            // The lock makes only one caller per version start the download in this run. A new
            // version resets the gate.
            lock (_autoLock)
            {
                if (_autoVersion == info.Version) return;
                _autoVersion = info.Version;
            }
            DownloadInBackground(info);
        }
        /// <summary>Make sure the install-at-exit hook is armed (idempotent).</summary>
        internal static void HookExitOnce() { HookExit(); }
        /// <summary>The update notice's "Install" button: shows the info box when there is no download link,
        /// otherwise installs.</summary>
        internal static void InstallFromNotice(Form owner, Info info)
        {
            if (info.Url.Length == 0)
            {
                BigMsg.Info(owner, L.T("update_available_nourl", info.Version, WebServer.Version, info.Notes));
                return;
            }
            Install(owner, info);
        }
        /// <summary>The version of the auto download most recently scheduled in this run.</summary>
        private static readonly object _autoLock = new object();
        private static string _autoVersion = "";

        /// <summary>Background download for auto mode: reuses a verified setup already on disk, then writes the
        /// marker (version, path, sha) - the install happens at the exit hook.</summary>
        private static void DownloadInBackground(Info info)
        {
            if (info.Url.Length == 0) return;
            string path = SetupPath(info.Version);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // The download is skipped only when a file already on disk matches the
                    // expected hash. Any other file at that path is downloaded again.
                    if (!File.Exists(path) || info.Sha256.Length <= 0 || !Verify(path, info.Sha256))
                    {
                        WebDiag.EnableTls12();
                        using (var wc = new WebClient())
                        {
                            wc.Headers[HttpRequestHeader.UserAgent] = BrandPack.UserAgent(WebServer.Version);
                            // Writing to ".part" and renaming afterwards means a half-finished
                            // download never sits at the final path, where the reuse check or the
                            // exit hook would find it.
                            wc.DownloadFile(info.Url, path + ".part");
                        }
                        // File.Move throws if the target exists, so an old, non-matching setup is
                        // removed first.
                        if (File.Exists(path)) File.Delete(path);
                        File.Move(path + ".part", path);
                    }
                    // Even a fresh download is hashed before the marker is written. The marker
                    // only ever names a file that matched at that time, and InstallPending hashes
                    // it again.
                    if (!Verify(path, info.Sha256))
                    {
                        File.Delete(path);
                        Store.Log("update " + info.Version + ": sha256 mismatch, download deleted");
                        return;
                    }
                    // The file is written as UTF-8 without a BOM, and InstallPending reads it the
                    // same way. If the marker is written but the install never happens, it stays
                    // until the next exit or start.
                    File.WriteAllText(PendingMarker, info.Version + "\t" + path + "\t" + info.Sha256 + "\r\n", new UTF8Encoding(false));
                    Store.Log("update " + info.Version + ": downloaded to " + path + ", installs at the next exit");
                }
                catch (Exception ex)
                {
                    // The .part file is removed so that a later attempt starts clean.
                    Store.Log("update " + info.Version + " download: " + ex.Message);   // no retry in this run; the daily check calls again
                    try { File.Delete(path + ".part"); } catch { }
                }
            });
        }

        private static bool _exitHooked;
        /// <summary>Auto mode: the update downloaded in the background is run only when the application
        /// exits. Idempotent - the handler is registered once.</summary>
        private static void HookExit()
        {
            // The flag makes the ApplicationExit handler register at most once, however often
            // CheckAsync, AutoDownload or HookExitOnce call this.
            if (_exitHooked) return;
            _exitHooked = true;
            // At exit, InstallPending runs only if a marker exists. Ask mode writes no marker, so
            // arming the hook there has no effect.
            Application.ApplicationExit += delegate { InstallPending(true); };
        }

        /// <summary>Run the pending setup if there is one (auto mode), consuming the marker. Returns true if the
        /// setup was started. A marker for a version that isn't newer than the running one is deleted, never
        /// installed.</summary>
        public static bool InstallPending(bool atExit)
        {
            try
            {
                if (!File.Exists(PendingMarker)) return false;
                // The marker is one line, "version<TAB>path<TAB>sha256". Trim drops the trailing
                // CRLF before the split.
                string[] lines = File.ReadAllText(PendingMarker, Encoding.UTF8).Trim().Split('\t');
                // The marker is deleted before any check, so a broken or stale marker is consumed
                // once and never retried at every exit.
                File.Delete(PendingMarker);
                if (lines.Length < 2) return false;
                string ver = lines[0].Trim(), path = lines[1].Trim(), sha = lines.Length > 2 ? lines[2].Trim() : "";
                if (!File.Exists(path)) return false;
                // Versions are compared again at install time, because the marker may outlive an
                // update made by other means.
                if (!Newer(ver, WebServer.Version))           // already installed, or a downgrade: clean up, never install
                {
                    try { File.Delete(path); } catch { }
                    return false;
                }
                // A marker without a sha field reaches here with "", and Verify never accepts "",
                // so that setup is deleted rather than run.
                if (!Verify(path, sha))                     // bad/missing checksum: delete it
                {
                    try { File.Delete(path); } catch { }
                    Store.Log("update " + ver + ": sha256 mismatch at " + (atExit ? "exit" : "start") + ", deleted");
                    return false;
                }
                return Launch(path, ver);
            }
            catch (Exception ex) { Store.Log(ex); return false; }
        }

        /// <summary>Start the setup detached. /CLOSEAPPLICATIONS is the safety net if the app is still open.</summary>
        private static bool Launch(string path, string ver)
        {
            try
            {
                // UseShellExecute lets the setup start on its own and keep running after this
                // process exits at Application.Exit.
                Process.Start(new ProcessStartInfo(path, SilentArgs) { UseShellExecute = true });
                Store.Log("update " + ver + ": setup started " + path + " " + SilentArgs);
                return true;
            }
            catch (Exception ex) { Store.Log("update " + ver + ": could not start the setup: " + ex.Message); return false; }
        }

        /// <summary>Download allowed only with a 64-hex sha256 and an https URL, or http only for a loopback
        /// host (test builds).</summary>
        public static bool SafeDownload(string url, string sha256)
        {
            // The checksum must be exactly 64 hex characters. Anything else, or a blank URL, makes
            // the answer info-only.
            if (Fmt.IsBlank(url) || Fmt.IsBlank(sha256) || !Regex.IsMatch(sha256.Trim(), "^[0-9a-fA-F]{64}$")) return false;
            Uri uri;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)) return false;
            if (uri.Scheme == Uri.UriSchemeHttps) return true;
            // Plain http is accepted only for a loopback host. Any other http URL is treated as
            // unsafe.
            return uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
        }
        /// <summary>SHA-256 of the file == the expected hex; an empty expected value never verifies.</summary>
        public static bool Verify(string path, string expectedHex)
        {
            // Blank never verifies, so a feed without a sha256 can never lead to a run.
            if (Fmt.IsBlank(expectedHex)) return false;
            return string.Equals(Sha256Hex(path), expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        public static string Sha256Hex(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var sha = new SHA256Managed())
            {
                var h = sha.ComputeHash(fs);
                var sb = new StringBuilder(64);
                // Lower-case hex. Verify compares ignoring case, so an upper-case feed value still
                // matches.
                foreach (var b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public class Info
        {
            public string Version = "", Url = "", Notes = "", Sha256 = "";
            public string NotesAr = "", NotesEn = "";
            /// <summary>Download size in bytes (the feed's "size" field, progress only); 0 if not stated.</summary>
            public long Size;
            /// <summary>
            /// Computed on each read against the running version. An empty feed version is never
            /// newer.
            /// </summary>
            public bool Newer { get { return Version.Length > 0 && UpdateCheck.Newer(Version, WebServer.Version); } }
        }

        /// <summary>Probe: what is at the live feed and how it maps onto a given client version (no UI).</summary>
        public static string Probe(string pretendVersion)
        {
            Info info = Fetch();
            // Same rule as Info.Newer, but against the version given, so the feed can be checked
            // as if for another client.
            bool offer = info.Version.Length > 0 && Newer(info.Version, pretendVersion);
            return "server version: " + info.Version + " | url: " + info.Url + " | sha256: " + (info.Sha256.Length > 0 ? info.Sha256 : "-") + " | size: " + info.Size.ToString(Fmt.Inv)
                + " | notes: " + info.Notes.Length + " chars | running " + pretendVersion + " -> " + (offer ? "UPDATE OFFERED" : "up to date");
        }

        /// <summary>Test override for the feed URL.</summary>
        internal static string FeedOverride;
        public static Info Fetch()
        {
            string json = Fetch(FeedOverride ?? VersionUrl);
            var info = new Info();
            info.Version = Get(json, "version");
            info.Url = Get(json, "url");
            info.Sha256 = Get(json, "sha256");
            // no safe download (checksum, https): the offer becomes an info-only notice
            if (!SafeDownload(info.Url, info.Sha256))
            {
                if (info.Url.Length > 0) Store.Log("update " + info.Version + ": no sha256 or not https, not downloaded");
                info.Url = "";
            }
            info.NotesAr = Get(json, "notes_ar");
            info.NotesEn = Get(json, "notes_en");
            info.Notes = L.IsArabic ? info.NotesAr : info.NotesEn;
            // The size may come as a number or a quoted number. Only a leading run of digits is
            // read. If the match or TryParse fails, Size is 0, which the progress and report code
            // treat as unknown.
            Match m = Regex.Match(json ?? "", "\"size\"\\s*:\\s*\"?(\\d+)");
            if (m.Success) long.TryParse(m.Groups[1].Value, out info.Size);
            return info;
        }

        /// <summary>True if version a is greater than b (numeric compare of the dotted parts).</summary>
        public static bool Newer(string a, string b)
        {
            // Dotted parts are compared as numbers, so "6.10" is newer than "6.9". A missing part
            // counts as 0, so "6.9" and "6.9.0" are equal. A part that does not parse (e.g.
            // "1-beta") also counts as 0.
            string[] x = a.Split('.'), y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int xi = 0, yi = 0;
                if (i < x.Length) int.TryParse(x[i].Trim(), out xi);
                if (i < y.Length) int.TryParse(y[i].Trim(), out yi);
                if (xi != yi) return xi > yi;
            }
            // All parts are equal, so the versions are the same and nothing counts as newer.
            return false;
        }

        private static string Fetch(string url)
        {
            WebDiag.EnableTls12();
            var req = (HttpWebRequest)WebRequest.Create(url);
            // Both timeouts are 8 s, so an offline check ends quickly on its pool thread.
            req.Timeout = 8000; req.ReadWriteTimeout = 8000;
            req.UserAgent = BrandPack.UserAgent(WebServer.Version);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        private static string Get(string json, string key)
        {
            // Captures the quoted string value of the key, including escaped quotes. A number,
            // bool or null value does not match and gives "".
            Match m = Regex.Match(json ?? "", "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return "";
            return m.Groups[1].Value.Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\/", "/").Replace("\\\\", "\\");
        }
    }

    public class UpdateOfferForm : Form
    {
        public static bool Ask(IWin32Window owner, string text)
        {
            using (var f = new UpdateOfferForm(text))
                return f.ShowDialog(owner) == DialogResult.Yes;
        }
        private UpdateOfferForm(string text)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None; BackColor = Ui.Panel;
            ClientSize = new Size(620, 360); Padding = new Padding(14);
            var tl = Ui.Table(2, 2);
            Ui.Cols(tl, -50, -50); Ui.Rows(tl, -100, 80);
            Label msg = Ui.Lbl(text, 13.5f, false, ContentAlignment.MiddleCenter);
            tl.Controls.Add(msg, 0, 0); tl.SetColumnSpan(msg, 2);
            Button yes = Ui.Btn(L.T("update_install_now"), 15, Ui.Green, Color.White, delegate { DialogResult = DialogResult.Yes; });
            yes.Dock = DockStyle.Fill;
            Button no = Ui.Btn(L.T("update_later"), 15, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.No; });
            no.Dock = DockStyle.Fill;
            tl.Controls.Add(yes, 0, 1); tl.Controls.Add(no, 1, 1);
            Controls.Add(tl); AcceptButton = yes; CancelButton = no;
        }
    }

    /// <summary>Downloads the setup file with a progress window (WebClient async) and verifies its checksum.
    /// Runs on the UI thread; the async events are marshalled to it by WebClient itself.</summary>
    public class UpdateInstallForm : Form
    {
        private readonly UpdateCheck.Info _info;
        private readonly Label _status;
        private readonly ProgressBar _bar;
        private readonly Button _cancel;
        private readonly string _path;
        private WebClient _wc;
        private bool _done;

        public UpdateInstallForm(UpdateCheck.Info info)
        {
            _info = info;
            _path = UpdateCheck.SetupPath(info.Version);
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None; BackColor = Ui.Panel;
            ClientSize = new Size(560, 230); Padding = new Padding(16);
            var tl = Ui.Table(1, 3);
            Ui.Rows(tl, -100, 40, 70);
            _status = Ui.Lbl(L.T("update_downloading", info.Version), 13f, true, ContentAlignment.MiddleCenter);
            tl.Controls.Add(_status, 0, 0);
            _bar = new ProgressBar { Dock = DockStyle.Fill, Margin = new Padding(8), Maximum = 100 };
            tl.Controls.Add(_bar, 0, 1);
            _cancel = Ui.Btn(L.T("cancel"), 13f, Ui.Gray, Color.White, delegate { Cancel(); });
            _cancel.Dock = DockStyle.Fill; _cancel.Margin = new Padding(120, 10, 120, 0);
            tl.Controls.Add(_cancel, 0, 2);
            Controls.Add(tl);
            CancelButton = _cancel;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // a previous download of the same setup still on disk and checksum-verified: install it now, no download
                if (File.Exists(_path) && _info.Sha256.Length > 0 && UpdateCheck.Verify(_path, _info.Sha256)) { Finish(); return; }
                WebDiag.EnableTls12();
                _wc = new WebClient();
                _wc.Headers[HttpRequestHeader.UserAgent] = BrandPack.UserAgent(WebServer.Version);
                _wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs a)
                {
                    // The server's length is used when it is sent, otherwise the feed's size,
                    // otherwise the bar stays at 0. For example, 30 MB received of 60 MB gives
                    // 50%. Min keeps the value at 100 or below if more bytes arrive than
                    // announced.
                    long total = a.TotalBytesToReceive > 0 ? a.TotalBytesToReceive : _info.Size;
                    int pc = total > 0 ? (int)Math.Min(100, a.BytesReceived * 100 / total) : 0;
                    _bar.Value = pc;
                    _status.Text = L.T("update_downloading", _info.Version) + "  " + (a.BytesReceived / 1024 / 1024).ToString(Fmt.Inv) + " MB" + (total > 0 ? " / " + (total / 1024 / 1024).ToString(Fmt.Inv) + " MB (" + pc.ToString(Fmt.Inv) + "%)" : "");
                };
                _wc.DownloadFileCompleted += delegate(object s, System.ComponentModel.AsyncCompletedEventArgs a)
                {
                    // A cancel, including one from the Cancel button, ends here and removes the
                    // partial file.
                    if (a.Cancelled) { Cleanup(); return; }
                    if (a.Error != null) { Fail(L.T("update_failed", a.Error.Message)); return; }
                    try
                    {
                        if (File.Exists(_path)) File.Delete(_path);
                        // Rename before Finish, so Finish and a later reuse hash the complete file
                        // at its final path.
                        File.Move(_path + ".part", _path);
                        Finish();
                    }
                    catch (Exception ex) { Fail(L.T("update_failed", ex.Message)); }
                };
                _wc.DownloadFileAsync(new Uri(_info.Url), _path + ".part");
            }
            catch (Exception ex) { Fail(L.T("update_failed", ex.Message)); }
        }

        private void Finish()
        {
            _status.Text = L.T("update_verifying");
            _bar.Value = 100;
            // The status text is repainted before the hash runs, since hashing blocks the UI
            // thread.
            Application.DoEvents();                                 // repaint before the (quick) hash
            if (!UpdateCheck.Verify(_path, _info.Sha256))           // corrupt or tampered download: delete, never run
            {
                try { File.Delete(_path); } catch { }
                Store.Log("update " + _info.Version + ": sha256 mismatch, download deleted");
                Fail(L.T("update_sha_bad"));
                return;
            }
            // Set before OK, so OnFormClosed keeps the verified file.
            _done = true;
            Store.Log("update " + _info.Version + ": downloaded to " + _path + " (" + new FileInfo(_path).Length.ToString(Fmt.Inv) + " bytes)");
            _status.Text = L.T("update_installing");
            Application.DoEvents();
            DialogResult = DialogResult.OK;
        }
        private void Fail(string text)
        {
            Store.Log("update " + _info.Version + ": " + text);
            _status.ForeColor = Ui.Red; _status.Text = text;
            // After a failure the window stays open. The button then just closes it, because _wc
            // is no longer busy.
            _cancel.Text = L.T("close");                            // so it is clear the window can be closed now
        }
        private void Cancel()
        {
            // While the download is running, only the cancel is requested. The form closes later,
            // from the completed handler.
            if (_wc != null && _wc.IsBusy) { _wc.CancelAsync(); return; }   // the completed handler decides what to do
            DialogResult = DialogResult.Cancel;
        }
        private void Cleanup()
        {
            try { File.Delete(_path + ".part"); } catch { }
            DialogResult = DialogResult.Cancel;
        }
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (_wc != null) { try { _wc.Dispose(); } catch { } }
            // Leftover partial data is removed on every close that did not finish, whether
            // cancelled, failed or closed early.
            if (!_done) { try { File.Delete(_path + ".part"); } catch { } }
        }
    }

    /// <summary>Phone-home to the portal (on by default, settings phone_home=0 switches it off): a ping after
    /// login at most once per EveryMinutes, and a poll every 30 s while the app is open. The body is a JSON
    /// snapshot (request code, tier, mode, days left, version, shop name, OS, till mode, trial and block state,
    /// pending command results); answers are handled by PortalLink. Failure = one log line, no retry.</summary>
    public static class PhoneHome
    {
        public static string ApiUrl { get { return BrandPack.PortalApiUrl; } }
        /// <summary>Test override for the portal host.</summary>
        internal static string ApiOverride;
        public static bool Enabled { get { return (BrandPack.HasPortal || ApiOverride != null) && Store.Settings.GetBool("phone_home", true); } }

        /// <summary>Minimum minutes between two pings from Daily; the last ping time is stored as invariant
        /// "yyyy-MM-dd HH:mm:ss". A stored time in the future does not block the ping.</summary>
        public const int EveryMinutes = 60;
        public static void Daily()
        {
            try
            {
                if (!Enabled) return;
                DateTime last;
                // The ping is skipped only if the last one is under EveryMinutes ago and not in
                // the future. An unparsable or future time (clock set back) lets it through.
                if (DateTime.TryParse(Store.Settings.Get("phone_last_at", ""), Fmt.Inv, System.Globalization.DateTimeStyles.None, out last)
                    && (DateTime.Now - last).TotalMinutes < EveryMinutes && last <= DateTime.Now) return;   // recent and not in the future: skip
                // Both stamps are saved before the send, so a failed send still counts and is not
                // retried within the hour.
                Store.Settings.Set("phone_last", Fmt.Date(DateTime.Today));
                Store.Settings.Set("phone_last_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv));
                Store.Settings.Save();
                SendAsync("ping");
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>Called while the app is open: at most one ping every 30 s.</summary>
        public static void Poll()
        {
            try
            {
                // _lastPoll starts at MinValue, so the first Poll always sends.
                if (!Enabled || (DateTime.Now - _lastPoll).TotalSeconds < 30) return;
                _lastPoll = DateTime.Now;
                SendAsync("ping");
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>Background send; the answer is handed to PortalLink.Handle. Offline: one log line, no retry.</summary>
        public static void SendAsync(string op) { SendAsync(op, true); }
        public static void SendAsync(string op, bool followUp)
        {
            if (!Enabled) return;
            string body;
            // The body is built on the calling thread. A failure to build it is logged and nothing
            // is sent.
            try { body = Json(); } catch (Exception ex) { Store.Log("phone home: " + ex.Message); return; }
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string answer;
                try { answer = Post(ApiUrl + "&op=" + op, body); }
                catch (Exception ex) { Store.Log("phone home (" + op + "): " + ex.Message); return; }   // offline: nothing, no retry
                try { PortalLink.Handle(answer, followUp); }
                catch (Exception ex) { Store.Log("phone home (" + op + ") answer: " + ex.Message); }
            });
        }

        public static string Json()
        {
            LicenseStatus st = License.Current();
            SettingsStore s = Store.Settings;
            var sb = new StringBuilder();
            sb.Append("{\"code\":").Append(Q(st.RequestCode));
            sb.Append(",\"tier\":").Append(Q(st.Tier == LicenseTier.Bronze ? "bronze" : st.Tier == LicenseTier.Base ? "base" : st.Tier == LicenseTier.Advanced ? "advanced" : "full"));
            sb.Append(",\"mode\":").Append(Q(st.Mode == LicenseMode.Licensed ? "licensed" : st.Mode == LicenseMode.Expired ? "expired" : "trial"));
            sb.Append(",\"days_left\":").Append(st.DaysLeft.ToString(Fmt.Inv));
            sb.Append(",\"version\":").Append(Q(WebServer.Version));
            sb.Append(",\"shop\":").Append(Q(s.Get("shop_name", "")));
            sb.Append(",\"os\":").Append(Q(OsName()));
            sb.Append(",\"first_run\":").Append(Q(Fmt.DateOrEmpty(st.FirstRun)));
            sb.Append(",\"till_mode\":").Append(Q(s.Get("till_mode", "single")));
            sb.Append(",\"activated_by\":").Append(Q(MasterActivation.ReportedBy()));
            sb.Append(",\"trial_until\":").Append(Q(PortalCommands.TrialUntilUtc(st)));
            // SeenAt is used when it is set, otherwise the current time.
            int? trialDays = PortalCommands.TrialDaysLeft(st, st.SeenAt != DateTime.MinValue ? st.SeenAt : DateTime.Now);
            if (trialDays.HasValue) { sb.Append(",\"trial_days_left\":").Append(trialDays.Value.ToString(Fmt.Inv)); }
            string blkReason;
            bool blocked = License.BlockState(out blkReason);
            sb.Append(",\"blocked\":").Append(blocked ? "1" : "0");
            sb.Append(",\"cmd_nonce\":").Append(Q(blkReason));
            sb.Append(",\"commands\":1");       // command protocol
            bool undone;
            string mvNonce = SettingsMoveLocal.PingNonce(out undone);
            sb.Append(",\"settings_nonce\":").Append(Q(mvNonce));
            sb.Append(",\"settings_undone\":").Append(undone ? "1" : "0");
            sb.Append(",\"results\":").Append(PortalCommands.ResultsJson(PortalLink.Pending()));   // command results, app -> portal
            sb.Append('}');
            return sb.ToString();
        }
        /// <summary>OS version string plus the real architecture (also from a 32-bit process on a 64-bit OS),
        /// e.g. "Microsoft Windows NT 6.2.9200.0 x64".</summary>
        public static string OsName()
        {
            // A 32-bit process on 64-bit Windows sees PROCESSOR_ARCHITECTURE as x86, so
            // PROCESSOR_ARCHITEW6432 is read first.
            string arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
            if (Fmt.IsBlank(arch)) arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            return Environment.OSVersion.VersionString + " " + (IntPtr.Size == 8 || (arch != null && arch.IndexOf("64") >= 0) ? "x64" : "x86");
        }

        /// <summary>POST the JSON body (UTF-8); ApiOverride replaces the host part, keeping path and query.
        /// The answer is read up to 256 K characters.</summary>
        private static string Post(string url, string json)
        {
            // The override replaces only the ApiUrl prefix, which works because url always starts
            // with ApiUrl, as SendAsync builds it.
            if (ApiOverride != null) url = ApiOverride + url.Substring(ApiUrl.Length);   // host override; same path & query
            WebDiag.EnableTls12();
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST"; req.ContentType = "application/json; charset=utf-8";
            req.Timeout = 10000; req.ReadWriteTimeout = 10000;
            req.UserAgent = BrandPack.UserAgent(WebServer.Version);
            byte[] data = Encoding.UTF8.GetBytes(json);
            req.ContentLength = data.Length;
            using (var rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                // The answer is read into a fixed buffer of 262144 characters. Anything longer is
                // cut off there, not rejected.
                char[] cap = new char[262144]; int got = 0, k;
                while (got < cap.Length && (k = sr.Read(cap, got, cap.Length - got)) > 0) got += k;
                return new string(cap, 0, got);
            }
        }
        public static string Q(string s)
        {
            var sb = new StringBuilder("\"");
            // Null is written as an empty string "", never as JSON null.
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        private static DateTime _lastPoll = DateTime.MinValue;
    }
}
