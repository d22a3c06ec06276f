/*
 * Handles card-reader input and the shared product catalogue: who may use it, its key, and its
 * downloads. CardSwipe and CardCaptureForm both gather the printable characters a reader types and
 * pass them to Cards.Normalize, and they accept a code only when the result has at least six
 * characters. CatalogAccess works out from settings, the license and the catalogue files whether
 * sharing is on. Gate or AskTurnOn has to succeed before a download, and Enforce removes the
 * on-disk copy while sharing is off. CatalogKey keeps the 32-byte key DPAPI-wrapped on disk and
 * cached under one lock, and CatalogNet runs each request under a cancellable Job.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace ZalteRio
{
    /// <summary>
    /// Separates a reader's fast burst of keys from ordinary typing by timing. Any key that comes
    /// more than Cards.GapMs after the previous one starts a new buffer. Take only yields a code
    /// when it is called within that same gap of the last key.
    /// </summary>
    public class CardSwipe
    { public void Feed(char c)
      { if (c < ' ') return;                                             // line breaks are stripped here, on the way in
        int now = Environment.TickCount;
        // int.MinValue marks "no key yet". The unchecked subtraction still gives the right elapsed
        // milliseconds after Environment.TickCount wraps from int.MaxValue to negative values.
        if (_lastTick == int.MinValue || unchecked(now - _lastTick) > Cards.GapMs)
          _buf.Length = 0;                                               // a pause means this starts a new card, not a tail
        _lastTick = now;
        _buf.Append(c);
        // Only the newest 256 characters are kept. At 257 characters, one is removed from the
        // front, so the end of the burst is what survives.
        if (_buf.Length > 256) _buf.Remove(0, _buf.Length - 256);        // a reader never sends this much; a runaway key must not grow
      }
      /// <summary>
      /// Clears both the buffer and the timestamp first, so every call starts the next burst fresh,
      /// whatever it returns. The code must pass six characters raw and again after
      /// Cards.Normalize, and the normalised form is what comes back.
      /// </summary>
      public string Take()
        { string s = _buf.ToString();
          _buf.Length = 0;
          // A Take that arrives later than the gap after the last key means the keys were not
          // followed promptly by their terminator. In that case nothing is returned.
          bool paced = _lastTick != int.MinValue && unchecked(Environment.TickCount - _lastTick) <= Cards.GapMs;
          _lastTick = int.MinValue;
          if (!paced || s.Length < 6) return null;
          string code = Cards.Normalize(s);
          return code.Length >= 6 ? code : null;
        }
      public void Reset()
        { _buf.Length = 0; _lastTick = int.MinValue; }
      private readonly StringBuilder _buf = new StringBuilder();
      private int _lastTick = int.MinValue;
    }

    // A short modal that does nothing but wait for one swipe: a card reader
    // types a code and a carriage return, and this is the form that takes it.
    public class CardCaptureForm : Form
    {
        /// <summary>
        /// Shows the dialog modally and returns the normalised code, or null on cancel, Escape or
        /// timeout. The timeout message is shown only after ShowDialog returns, so it is parented
        /// to the caller's window rather than to the closing form.
        /// </summary>
        public static string Capture(IWin32Window owner)
        { using (CardCaptureForm f = new CardCaptureForm())
          { f.ShowDialog(owner);
            if (f._timedOut) BigMsg.Info(owner, L.T("card_timeout"));
            return f._code;
          }
        }
        private readonly System.Text.StringBuilder _buf = new System.Text.StringBuilder();
        private readonly System.Windows.Forms.Label _count;
        private readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Seconds left. The 1000 ms timer takes one off per tick, so the dialog gives up after 20
        /// ticks.
        /// </summary>
        private int _left = 20;
        private string _code;
        private bool _timedOut;
        private CardCaptureForm()
        { Ui.Setup(this, false);
          Text = L.T("card_scan_now");
          BackColor = Ui.Panel;
          ClientSize = new Size(520, 300);
          FormBorderStyle = FormBorderStyle.FixedDialog;
          MinimizeBox = false; MaximizeBox = false;
          StartPosition = FormStartPosition.CenterParent;
          TableLayoutPanel tbl = Ui.Table(1, 4);
          Ui.Rows(tbl, new float[] { 70, -100, 40, 64 });   // top, countdown, hint, cancel
          tbl.Padding = new Padding(20);
          Label head = Ui.Lbl(L.T("card_scan_now"), 18, true, ContentAlignment.MiddleCenter);
          tbl.Controls.Add(head, 0, 0);
          _count = Ui.Lbl("", 13, false, ContentAlignment.MiddleCenter);
          _count.ForeColor = Ui.Gray;
          tbl.Controls.Add(_count, 0, 1);
          Label hint = Ui.Lbl(L.T("card_capture_hint"), 10, false, ContentAlignment.MiddleCenter);
          hint.ForeColor = Ui.Gray;
          tbl.Controls.Add(hint, 0, 2);
          // Setting DialogResult on a modal form closes it, which makes ShowDialog return in
          // Capture.
          Button cancel = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White, delegate(object a, EventArgs b) { DialogResult = DialogResult.Cancel; });
          // With TabStop off, the button never takes focus from the form, so the reader's
          // characters keep reaching OnKeyPress.
          cancel.Dock = DockStyle.Fill; cancel.TabStop = false; tbl.Controls.Add(cancel, 0, 3);
          Controls.Add(tbl);
          // Escape clicks this button through CancelButton. ProcessCmdKey also handles Escape
          // itself, so both routes end in Cancel.
          CancelButton = cancel;
          _timer = new System.Windows.Forms.Timer();
          _timer.Interval = 1000;
          _timer.Tick += delegate(object a, EventArgs b)
          { _left--;
            if (_left <= 0)
            { _timer.Stop(); _timedOut = true; DialogResult = DialogResult.Cancel; return; }
            ShowCount();
          };
          // Fills the countdown label before the first tick, which only comes a second after
          // OnShown starts the timer.
          ShowCount();
        }
        private void ShowCount()
        { _count.Text = L.T("card_wait", _left.ToString(Fmt.Inv)); }
        protected override void OnShown(EventArgs e)
        { base.OnShown(e);
          // With no active child control and focus on the form itself, keystrokes are delivered to
          // the form's OnKeyPress rather than to the button.
          ActiveControl = null; Focus();
          // The countdown starts only once the dialog is visible, so the full 20 seconds are spent
          // in front of the user.
          _timer.Start();
        }
        protected override void OnFormClosed(FormClosedEventArgs e)
        { _timer.Stop(); base.OnFormClosed(e); }
        /// <summary>
        /// Printable characters are collected and swallowed. Control characters go on to the base
        /// handling, which is how Return and Escape reach ProcessCmdKey's logic.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        { if (e.KeyChar >= ' ')
          { _buf.Append(e.KeyChar);
            e.Handled = true;                  // the reader must not trigger anything behind this form
          }
          else
            base.OnKeyPress(e);
        }
        /// <summary>
        /// Return is seen here as a command key. A code shorter than six characters shows a message
        /// but leaves the dialog open with an empty buffer, so the next swipe starts clean.
        /// Returning true stops Return from also clicking a button.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        { if (keyData == Keys.Return)
          { string code = Cards.Normalize(_buf.ToString());
            _buf.Length = 0;
            if (code.Length < 6)
            { BigMsg.Info(this, L.T("card_too_short")); return true; }
            _code = code;
            _timer.Stop();
            DialogResult = DialogResult.OK;
            return true;
          }
          if (keyData == Keys.Escape)
          { DialogResult = DialogResult.Cancel; return true; }
          return base.ProcessCmdKey(ref msg, keyData);
        }
    }


    // The shared catalogue is saved on our server, so the owner opts in once
    // and then it stays on.
    public static class CatalogAccess
    {
        /// <summary>
        /// Sharing is false without settings or where the catalogue files are not available here.
        /// It is true for a shipped catalogue. Otherwise it needs backup mode "products" or "full",
        /// automatic backup switched on, and the stored consent.
        /// </summary>
        public static bool Sharing
        { get
          { if (Store.Settings == null) return false;
            if (!CatalogFiles.AvailableHere) return false;
            if (Catalog.Shipped) return true;
            string mode = CloudBackup.Mode();
            if ((mode == "products" || mode == "full") && CloudBackup.Auto) return CloudBackup.Consent;
            return false;
          }
        }

        /// <summary>
        /// Raised by TurnOn with a null sender.
        /// </summary>
        public static event EventHandler SharingChanged;

        /// <summary>
        /// Returns a query fragment that starts with "&amp;", so it is appended to a URL that
        /// already has parameters. If License.RequestCode throws, the error is logged and the
        /// fragment is just "&amp;code=".
        /// </summary>
        public static string CodeParam()
        { string code = "";
          try { code = License.RequestCode(); } catch (Exception ex) { Store.Log(ex); }
          return "&code=" + Uri.EscapeDataString(code);
        }

        // When sharing is off, a catalogue copy on disk is deleted together
        // with its key.
        public static void Enforce()
        { try
          { if (Sharing) return;
            // An existing catalogue copy is deleted and logged. When there is none, only the
            // catalogue index is reset.
            if (Catalog.AnyOnDisk) { Catalog.DeleteCache(); Store.Log("catalog: sharing is off - the catalogue pack and its key were deleted"); }
            else CatalogIndex.Reset();
          }
          catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>
        /// Leaves a "full" backup mode as it is and switches only "off" to "products". It saves
        /// before raising SharingChanged, so handlers read the stored values. The handler is copied
        /// to a local so that an unsubscribe between the null check and the call does no harm, and
        /// handler exceptions are logged, not thrown.
        /// </summary>
        public static void TurnOn()
        { SettingsStore s = Store.Settings;
          if (CloudBackup.Mode() == "off") s.Set("cloud_backup", "products");
          s.Set("cloud_auto", true);
          s.Set("cloud_catalog_out", false);
          s.Save();
          Store.Log("catalog: sharing switched on from the catalogue offer");
          EventHandler h = SharingChanged;
          if (h != null) { try { h(null, EventArgs.Empty); } catch (Exception ex) { Store.Log(ex); } }
        }

        // One question that lists every switch TurnOn changes.
        public static string ConfirmText()
        { string what = CloudBackup.Mode() == "full" ? L.T("cloud_full") : L.T("cloud_products");
          return L.T("cat_share_confirm", L.T("tab_backup"), L.T("cloud_head"), what, L.T("cloud_auto"), L.T("cloud_catalog_out"), L.T("cloud_note"));
        }

        // Called before anything is downloaded: without the consent the owner
        // goes through the sharing dialog.
        public static bool Gate(IWin32Window owner)
        { if (Sharing) return true;
          Enforce();
          if (!BrandPack.HasPortal) { BigMsg.Info(owner, L.T("pack_err_damaged")); return false; }
          return CatalogShareForm.Ask(owner);
        }

        /// <summary>
        /// After an admin check and one confirmation, TurnOn runs. The result is Sharing read
        /// again, not an assumed success, because Sharing also depends on consent and file
        /// availability, which TurnOn does not set.
        /// </summary>
        public static bool AskTurnOn(IWin32Window owner)
        { if (Sharing) return true;
          if (!Ui.RequireAdmin(owner)) return false;
          if (!BigMsg.Confirm(owner, ConfirmText())) return false;
          try { TurnOn(); } catch (Exception ex) { Store.Log(ex); BigMsg.Error(owner, ex.Message, ex); return false; }
          return Sharing;
        }

        // Backup lives in Settings, so this opens Settings at that tab.
        public static void OpenBackupTab(IWin32Window owner)
        { if (!Ui.RequireAdmin(owner)) return;
          // When the caller is already a SettingsForm that can switch to its backup tab, no second
          // dialog is opened.
          if (owner is SettingsForm sf && sf.ShowBackupTab()) return;
          using (SettingsForm f = new SettingsForm(9)) f.ShowDialog(owner);
        }

        public static event EventHandler PicturesSwitched;
        /// <summary>
        /// Saves the feature switch first, then raises PicturesSwitched with a null sender. Handler
        /// exceptions are logged and not passed on.
        /// </summary>
        public static void SetPictures(bool on)
        { Store.Settings.Set("feat_images", on);
          Store.Settings.Save();
          Store.Log("pictures on the sales buttons switched " + (on ? "on" : "off"));
          EventHandler h = PicturesSwitched;
          if (h != null) { try { h(null, EventArgs.Empty); } catch (Exception ex) { Store.Log(ex); } }
        }

        // Offers pictures on the sales buttons once; only an admin, or a shop
        // with no users, is asked.
        public static bool OfferPictures(IWin32Window owner)
        { try
          { SettingsStore s = Store.Settings;
            // Nothing is offered when pictures are already on or the offer was already made.
            if (s == null || s.GetBool("feat_images", false) || s.GetBool("pics_offered", false)) return false;
            if (!License.Allows("feat_images")) return false;
            if (!Session.IsAdmin && Store.Users.Count > 0) return false;
            // The offer is recorded and saved before the question is asked, so a "no" also counts
            // and the offer is never repeated.
            s.Set("pics_offered", true);
            s.Save();
            if (!BigMsg.Confirm(owner, L.T("pack_pics_offer", L.T("tab_products"), L.T("tab_features")))) return false;
            SetPictures(true);
            return true;
          }
          catch (Exception ex) { Store.Log(ex); return false; }
        }
    }

    // The catalogue key, kept on disk protected with DPAPI for this machine
    // and held in memory for the session.
    public static class CatalogKey
    {
        /// <summary>
        /// Expected first line of the key file. Load rejects a file whose first line differs.
        /// </summary>
        private const string Head = "SolsaTec catalog key 1";
        private static readonly object _lock = new object();
        private static string _cacheVer = "";
        // One read a session is enough.
        private static byte[] _cache;
        /// <summary>
        /// True when DPAPI failed in Save, so the cached key is the only copy and the cache stays
        /// valid without a file.
        /// </summary>
        private static bool _memoryOnly;

        // The entropy comes from the catalogue version.
        private static byte[] Entropy(string version)
        { return Encoding.UTF8.GetBytes("SolsaTec catalog key|" + version); }

        public static byte[] Unwrap(string hex, string machineCode, string version)
        { return CatalogKeys.Unwrap(hex, machineCode, version);
        }

        /// <summary>
        /// The cache gets a clone, so the caller can clear its own array afterwards. The file has
        /// three lines: the header, the version, and the base64 of the DPAPI blob. LocalMachine
        /// scope lets any account on this machine unwrap it, but no other machine can. The text is
        /// written without a byte order mark.
        /// </summary>
        public static void Save(string version, byte[] key)
        { lock (_lock)
          { _cache = (byte[])key.Clone(); _cacheVer = version;
            try
            { byte[] wrapped = ProtectedData.Protect(key, Entropy(version), DataProtectionScope.LocalMachine);
              Directory.CreateDirectory(Store.DataDir);
              File.WriteAllText(Catalog.KeyPath, Head + "\n" + version + "\n" + Convert.ToBase64String(wrapped) + "\n", new UTF8Encoding(false));
              _memoryOnly = false;
            }
            catch (Exception ex)
            { // A key that could not be protected must not be written as text.
              _memoryOnly = true;
              Store.Log("catalog: the key could not be protected with DPAPI, kept in memory for this run only: " + ex.Message);
              // Removes any earlier file, so Load cannot pick up a stale key while this run works
              // from memory.
              try { if (File.Exists(Catalog.KeyPath)) File.Delete(Catalog.KeyPath); } catch { }
            }
          }
        }

        public static byte[] Load(string version)
        { if (Fmt.IsBlank(version)) return null;
          lock (_lock)
          { if (_cache != null && _cacheVer == version && (_memoryOnly || File.Exists(Catalog.KeyPath))) return _cache;
            try
            { if (!File.Exists(Catalog.KeyPath)) return null;
              // Carriage returns are stripped, so a file with CRLF line endings splits into the
              // same three lines.
              string[] lines = File.ReadAllText(Catalog.KeyPath, Encoding.UTF8).Replace("\r", "").Split('\n');
              if (lines.Length < 3 || lines[0] != Head || lines[1] != version) return null;
              byte[] key = ProtectedData.Unprotect(Convert.FromBase64String(lines[2].Trim()), Entropy(version), DataProtectionScope.LocalMachine);
              // Anything other than a 32-byte key is treated as no key. Bad base64 and DPAPI
              // failures land in the catch below, are logged and give null.
              if (key.Length != 32) return null;
              _cache = key; _cacheVer = version;
              return key;
            }
            catch (Exception ex) { Store.Log("catalog: the stored key cannot be read here: " + ex.Message); return null; }
          }
        }

        public static DateTime CheckedAt()
        { try { return File.Exists(Catalog.KeyPath) ? File.GetLastWriteTime(Catalog.KeyPath) : DateTime.MinValue; } catch { return DateTime.MinValue; } }

        public static void Touch()
        { try { if (File.Exists(Catalog.KeyPath)) File.SetLastWriteTime(Catalog.KeyPath, DateTime.Now); } catch (Exception ex) { Store.Log(ex); } }

        public static void TouchAt(DateTime t)
        { try { if (File.Exists(Catalog.KeyPath)) File.SetLastWriteTime(Catalog.KeyPath, t); } catch (Exception ex) { Store.Log(ex); } }

        public static void Delete()
        { lock (_lock)
          { if (_cache != null) Array.Clear(_cache, 0, _cache.Length);
            _cache = null; _cacheVer = ""; _memoryOnly = false;
            try { if (File.Exists(Catalog.KeyPath)) File.Delete(Catalog.KeyPath); } catch (Exception ex) { Store.Log(ex); }
          }
        }

        // Drops the cached key from memory without touching the file.
        public static void ForgetMemory()
        { lock (_lock) { _cache = null; _cacheVer = ""; } }
    }

    // Getting the shared catalogue and its pictures. Every network step goes
    // through here so that it is bounded, can be cancelled, reports how far it
    // has come, and says a readable reason when it does not work.
    public static class CatalogNet
    {
        public const int MaxParallel = 4;

        /// <summary>
        /// Builds the readable text for an answer. If the request code cannot be read, the error is
        /// logged and an empty code is used.
        /// </summary>
        public static string Say(CatalogAnswer a)
        { string code = "";
          try { code = License.RequestCode(); } catch (Exception ex) { Store.Log(ex); }
          return a.Message(BrandPack.SupportWhatsAppShown, code);
        }

        // The operating system's own view of internet access; null when it
        // cannot say.
        public static bool? OsInternet()
        { try
          { Type ica = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"), false);
            if (ica == null) return null;
            object obj = Activator.CreateInstance(ica);
            try
            { object result = ica.InvokeMember("IsConnectedToInternet", System.Reflection.BindingFlags.GetProperty, null, obj, null);
              return result is bool ? (bool)result : (bool?)null;
            }
            finally { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(obj); } catch { } }
          }
          catch { return null; }
        }

        // Turns a failure into the answer that will be shown. The operating
        // system is asked only when there is a network and the failure could
        // lie on the path to the internet.
        public static CatalogAnswer FromException(Exception ex)
        { WebException we = ex as WebException;
          // Exceptions other than WebException count as Unknown.
          NetFailure kind = we != null ? CatalogReach.Kind(we.Status) : NetFailure.Unknown;
          bool up = NetworkUp();
          bool? os = up && (kind == NetFailure.Timeout || kind == NetFailure.ConnectionLost || kind == NetFailure.SecureChannel) ? OsInternet() : null;
          // Example: a failure classed as Timeout while the network is up asks the OS, and its
          // answer is passed along. With no network at all, the kind becomes NoConnection and the
          // OS is not asked.
          return CatalogReach.FromFailure(up ? kind : NetFailure.NoConnection, up, os);
        }

        // Is there any network at all. When the question itself fails, this
        // assumes there is.
        public static bool NetworkUp()
        { try { return NetworkInterface.GetIsNetworkAvailable(); } catch { return true; }
        }

        /// <summary>
        /// Shared between the thread that cancels and the worker thread. _cancel is volatile so the
        /// worker sees it. Abort works on a snapshot, so the list is not enumerated while Track or
        /// Untrack change it, and the lock is not held during the aborts.
        /// </summary>
        public class Job
        { public ProgressFn Progress;
          public StageFn Stage;
          private readonly List<WebRequest> _live = new List<WebRequest>();
          private volatile bool _cancel;
          public bool Cancelled { get { return _cancel; } }
          public void Abort()
          { _cancel = true;
            WebRequest[] snap;
            lock (_live) snap = _live.ToArray();
            foreach (WebRequest req in snap)
              try { req.Abort(); } catch { }                      // unblocks a download that has stopped sending
          }
          public void Track(WebRequest r)
          { lock (_live) _live.Add(r);
            // Covers a cancel that lands between the caller's Cancelled check and this Track call.
            if (_cancel) { try { r.Abort(); } catch { } }          // a cancel that came before the request
          }
          public void Untrack(WebRequest r)
          { lock (_live) _live.Remove(r); }
        }

        public class Reply
        { public int Status;
          public byte[] Body;
          public string Error = "";
          public string Version = "";
          public bool Cancelled;
          public bool Ok { get { return Status == 200 && Body != null && !Cancelled; } }
          public bool Share;              // the answer said the owner's sharing is off
          // The reason itself; Error is its readable text.
          public CatalogAnswer Answer = CatalogAnswer.Of(CatalogState.Unset);
          /// <summary>
          /// A cancelled answer sets only Cancelled and leaves Error empty. Any other answer that
          /// is not Ok gets its readable text through Say. An Ok answer leaves Error as it was.
          /// </summary>
          public void Set(CatalogAnswer a)
          { Answer = a; Share = a.State == CatalogState.ShareOff;
            if (a.State == CatalogState.Cancelled) { Cancelled = true; return; }
            if (!a.Ok) Error = Say(a);
          }
        }

        public delegate void ProgressFn(long got, long total);
        public delegate void StageFn(string text);

        // A short, cancellable check that the server can be reached; redirects
        // are not followed.
        public static CatalogAnswer Check(string apiUrl, Job job)
        { if (job != null && job.Cancelled) return CatalogAnswer.Of(CatalogState.Cancelled);
          // The steps run in order: cancelled, then no network, then an empty check URL giving
          // Unset, before any request is made.
          if (!NetworkUp()) return CatalogReach.FromFailure(NetFailure.NoConnection, false, null);
          string url = CatalogReach.CheckUrl(apiUrl);
          if (url.Length == 0) return CatalogAnswer.Of(CatalogState.Unset);
          HttpWebRequest req = null;
          try
          { WebDiag.EnableTls12();
            req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            // Redirects are not followed, so a 3xx status goes to CatalogReach.FromCheck as it is.
            req.AllowAutoRedirect = false;
            req.Timeout = 6000;
            req.ReadWriteTimeout = 6000;
            req.UserAgent = BrandPack.UserAgent(WebServer.Version);
            if (job != null) job.Track(req);
            int status;
            try { using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) status = (int)resp.StatusCode; }
            catch (WebException we)
            { if (job != null && job.Cancelled) return CatalogAnswer.Of(CatalogState.Cancelled);
              // An HTTP error status comes as a WebException that carries the response. Its status
              // is read and judged like a normal one. Without a response, the cause lies in the
              // connection.
              HttpWebResponse er = we.Response as HttpWebResponse;
              if (er == null) return FromException(we);
              using (er) status = (int)er.StatusCode;
            }
            CatalogAnswer ans = CatalogReach.FromCheck(status, NetFailure.None, true, null);
            if (!ans.Ok) Store.Log("catalog: connection check " + url + ": " + ans);
            return ans;
          }
          catch (Exception ex)
          { if (job != null && job.Cancelled) return CatalogAnswer.Of(CatalogState.Cancelled);
            CatalogAnswer ans = FromException(ex);
            Store.Log("catalog: connection check " + url + ": " + ans + " (" + ex.Message + ")");
            return ans;
          }
          finally { if (job != null && req != null) job.Untrack(req); }
        }

        // Bounded, cancellable, reports progress. Status 0 means the request
        // never completed and what is in Error is the reason to show.
        public static Reply Get(string url, Job job, int maxBytes)
        { Reply rep = new Reply();
          if (job != null && job.Cancelled) { rep.Set(CatalogAnswer.Of(CatalogState.Cancelled)); return rep; }
          HttpWebRequest req = null;
          try
          { WebDiag.EnableTls12();
            req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 15000;               // the timeout covers the whole exchange, body included
            req.ReadWriteTimeout = 15000;      // and this bounds a reply that stops arriving partway
            req.UserAgent = BrandPack.UserAgent(WebServer.Version);
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            if (job != null) job.Track(req);
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException we)
            { // Cancel aborts the request mid-flight and HttpWebRequest then
              // throws.
              if (job != null && job.Cancelled) { rep.Set(CatalogAnswer.Of(CatalogState.Cancelled)); return rep; }
              // An error status is read like a successful reply, so its body text can reach
              // CatalogReach.FromHttp below.
              resp = we.Response as HttpWebResponse;
              if (resp == null)
              { // The same boundary as every other failure.
                rep.Set(FromException(we));
                Store.Log("catalog: no answer (" + we.Status + "): " + rep.Answer);
                return rep;
              }
            }
            int retry = 0;
            using (resp)
            { rep.Status = (int)resp.StatusCode;
              rep.Version = resp.Headers["X-Catalog-Version"] ?? "";
              // A missing Retry-After header, or one given in HTTP-date form, fails to parse and
              // leaves retry at 0.
              int.TryParse(resp.Headers["Retry-After"] ?? "", NumberStyles.Integer, Fmt.Inv, out retry);
              // ReadAll throws past maxBytes. That exception is neither a WebException nor an
              // IOException, so it ends as the Failed "bad" answer below.
              rep.Body = ReadAll(resp, job, maxBytes);
            }
            if (rep.Status != 200)
            { string text = rep.Body == null ? "" : Encoding.UTF8.GetString(rep.Body);
              rep.Set(CatalogReach.FromHttp(rep.Status, text, retry));
              Store.Log("catalog: refused: " + rep.Answer);
            }
          }
          catch (Exception ex)
          { if (job != null && job.Cancelled) rep.Set(CatalogAnswer.Of(CatalogState.Cancelled));
            else
            { rep.Status = 0; rep.Body = null;
              if (ex is WebException) rep.Set(FromException(ex));
              // A reply that breaks off partway.
              else if (ex is IOException) rep.Set(CatalogReach.FromFailure(NetFailure.ConnectionLost, NetworkUp(), null));
              else { rep.Answer = new CatalogAnswer { State = CatalogState.Failed, Code = "bad" }; rep.Error = ex.Message; }
              Store.Log("catalog: request failed: " + rep.Answer + " (" + ex.Message + ")");
            }
          }
          finally { if (job != null && req != null) job.Untrack(req); }
          return rep;
        }

        private static byte[] ReadAll(HttpWebResponse resp, Job job, int maxBytes)
        { long total = resp.ContentLength;
          using (Stream s = resp.GetResponseStream())
          using (MemoryStream ms = new MemoryStream(total > 0 && total < maxBytes ? (int)total : 65536))
          { byte[] buf = new byte[65536];
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            { ms.Write(buf, 0, n);
              // Checked after each chunk, so at most one 64 KiB chunk past maxBytes is ever held.
              if (ms.Length > maxBytes) throw new Exception(L.T("catalog_err_bad"));
              // With automatic decompression, the bytes read can exceed the header's length.
              // Math.Max keeps the total reported at or above the count received, and 0 means the
              // total is unknown.
              if (job != null && job.Progress != null) job.Progress(ms.Length, total > 0 ? Math.Max(total, ms.Length) : 0);
            }
            return ms.ToArray();
          }
        }

        public static Reply GetWithShareRetry(string url, Job job, int maxBytes)
        { Reply last = null;
          // CatalogReach.GetWithRetry decides when to attempt, upload and retry. Each attempt runs
          // Get and keeps its Reply in last. The stage "uploading" is shown as uploading, and any
          // other stage as downloading.
          CatalogAnswer ans = CatalogReach.GetWithRetry(
              () => { last = Get(url, job, maxBytes); return last.Answer; },
              CatalogAccess.Sharing,
              UploadOnce,
              () => job != null && job.Cancelled,
              delegate(string stage) { if (job != null && job.Stage != null) job.Stage(L.T(stage == "uploading" ? "cat_uploading" : "catalog_downloading")); });
          // No attempt ran, for example after an early cancel, so a fresh Reply carries the final
          // answer. Set then overwrites the last attempt's answer with the combined one.
          if (last == null) last = new Reply();
          last.Set(ans);
          return last;
        }
        private static readonly object _uploadLock = new object();
        private static DateTime _uploadedAt = DateTime.MinValue;

        private static bool UploadOnce(out string error)
        { error = "";
          lock (_uploadLock)
          { if ((DateTime.Now - _uploadedAt).TotalMinutes <= 10) return true;             // one send covers the two attempts
            if (!CloudBackup.UploadForCatalog(out error)) return false;
            _uploadedAt = DateTime.Now;
            return true;
          }
        }

        public static void ResetUploadWindow()
        { lock (_uploadLock) _uploadedAt = DateTime.MinValue; }

        public static string JsonError(string text, string fallback)
        { Match m = System.Text.RegularExpressions.Regex.Match(text ?? "", "\"error\"\\s*:\\s*\"([^\"]*)\"");
          return m.Success ? m.Groups[1].Value : fallback;
        }

        // The catalogue's picture for a barcode; null when there is none or
        // sharing is off.
        public static byte[] Picture(string barcode)
        { if (Fmt.IsBlank(barcode) || !CatalogAccess.Sharing) return null;
          // An empty barcode or sharing switched off gives null before the index is searched.
          return CatalogIndex.Picture(CatalogIndex.Find(barcode));
        }

        // Decodes the catalogue's picture bytes; null on failure.
        public static Image FromBytes(byte[] bytes)
        { try
          { if (bytes == null || bytes.Length == 0) return null;
            // The MemoryStream is not disposed because a GDI+ Image needs its source stream for as
            // long as the image is used.
            return Image.FromStream(new MemoryStream(bytes));
          }
          catch { return null; }
        }

        // Stores one fetched picture for a product and notes it for the
        // catalogue update.
        public static string Keep(byte[] jpeg, string productId)
        { string saved;
          // A decode failure in Image.FromStream is thrown to the caller, and then nothing is
          // saved or noted. The original jpeg bytes, not the re-saved image, go to
          // CatalogUpdateDesk.
          using (MemoryStream ms = new MemoryStream(jpeg))
          using (Image img = Image.FromStream(ms))
            saved = ProductEditForm.SaveProductImage(img, productId);
          CatalogUpdateDesk.NotePicture(productId, saved, jpeg);
          return saved;
        }
    }
}
