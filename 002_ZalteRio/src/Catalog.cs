using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalteRio {
  /// <summary>
  /// The product catalog for the chosen country: a pack and its key in the data folder,
  /// installed from the copy shipped beside the app or downloaded from the server.
  /// </summary>
  public static class Catalog {
    public const int TimeoutMs = 15000;
    public const int MaxBytes = 160 * 1024 * 1024;
    public const int RFresh = 0;
    public const int RSame = 1;
    public const int RSkipped = 2;
    public const int RShareOff = 3;
    public const int RShare = 4;
    public const int RFailed = 5;
    public const int RCancelled = 6;
    /// The country chosen; it picks the catalog files.
    public static string Country { get { return Host.Country.Code; } }
    public static string PackUrl { get { return CloudBackup.Api + "&op=catalog_pack" + CatalogFiles.UrlParam(Country); } }
    public static string KeyUrl  { get { return CloudBackup.Api + "&op=catalog_key" + CatalogFiles.UrlParam(Country); } }
    /// The catalog pack, its key and its info, one file each per country.
    public static string PackPath { get { return Path.Combine(Store.DataDir, CatalogFiles.PackName(Country)); } }
    public static string KeyPath  { get { return Path.Combine(Store.DataDir, CatalogFiles.KeyName(Country)); } }
    public static string InfoPath { get { return Path.Combine(Store.DataDir, CatalogFiles.InfoName(Country)); } }
    /// Where a download waits until it is complete and readable; swapped into the pack
    /// only when the whole thing is there, so a cut off download never replaces the good one.
    static string PartPath { get { return PackPath + ".part"; } }
    /// <summary>The cached pack's info; None when it cannot be read.</summary>
    public static CatalogInfo Info {
      get {
        try { return CatalogInfo.Load(PackPath, CatalogIndex.Pack); }
        catch (Exception e) { Store.Log(e); return CatalogInfo.None; }
      }
    }
    /// The pack's info saved beside it so it can be read without opening the pack.
    static void KeepInfo(string packPath, byte[] key) {
      try {
        CatalogPack p = CatalogPack.Open(packPath, key);
        if (p.Info.Length > 0 && !CatalogInfo.Parse(p.Info).IsNone)
          File.WriteAllText(InfoPath, p.Info + "\n", new UTF8Encoding(false));
        else if (File.Exists(InfoPath))
          File.Delete(InfoPath);
      } catch (Exception e) { Store.Log(e); }  // a pack without its info beside it is not a problem
    }
    static string LegacyTsv { get { return Path.Combine(Store.DataDir, "catalog.tsv"); } }
    static string LegacyVer { get { return Path.Combine(Store.DataDir, "catalog.ver"); } }
    /// <summary>The cached pack's version without opening or unwrapping anything.</summary>
    public static string PackVersion() { return CatalogPack.PeekVersion(PackPath); }
    /// True when a complete catalog is on the disk (pack and its key both).
    public static bool Cached {
      get {
        // Reading Cached can install the shipped pack first, so this getter may copy files and
        // take the refresh lock.
        InstallShipped();
        string v = PackVersion();
        // Both halves are needed: a pack whose version has no stored key is not a usable catalog.
        return v.Length > 0 && CatalogKey.Load(v) != null;
      }
    }
    /// <summary>The copy shipped beside the app.</summary>
    public static string ShippedPackPath { get { return CatalogFiles.ShippedPackPath(Store.AppDir, Country); } }
    public static string ShippedKeyPath { get { return CatalogFiles.ShippedKeyPath(Store.AppDir, Country); } }
    /// <summary>True when a catalog is shipped beside the app.</summary>
    public static bool Shipped { get { return CatalogFiles.IsShipped(Store.AppDir, Country); } }
    /// <summary>Installs the shipped pack and its key over the data folder's catalog. Result: true = installed or already in; false = nothing shipped or not installed.</summary>
    static string _shippedDoneFor;
    public static bool InstallShipped() {
      string c = Country;
      lock (_refreshLock) {
        // Already handled for this country: the answer only reports whether something is shipped,
        // without copying again.
        if (_shippedDoneFor == c) return Shipped;
        if (!Shipped) { _shippedDoneFor = c; return false; } // nothing shipped
        try {
          string sv = CatalogPack.PeekVersion(ShippedPackPath);
          byte[] sk = CatalogFiles.ReadShippedKey(Store.AppDir, c);
          if (sv.Length == 0 || sk == null) {
            Store.Log("catalog: the shipped pack " + ShippedPackPath + " has no readable version or key");
            _shippedDoneFor = c; return false;
          }
          string have = PackVersion();
          bool keyKept = have == sv && CatalogKey.Load(have) != null;
          if (!keyKept) {
            // Replace when nothing is cached, the cached pack is not newer than the shipped one,
            // or the cached pack's key is gone; a newer cached pack with its key is kept.
            if (have.Length == 0 || string.CompareOrdinal(have, sv) <= 0 || CatalogKey.Load(have) == null) {
              Directory.CreateDirectory(Store.DataDir);
              // The copy goes to the part file first, so a failed copy or check leaves the cached
              // pack as it was.
              File.Copy(ShippedPackPath, PartPath, true);
              CatalogPack.Open(PartPath, sk); // verify with the shipped key before it replaces anything
              // Reset before the swap so nothing keeps reading items from the pack being replaced.
              CatalogIndex.Reset();
              if (File.Exists(PackPath)) File.Delete(PackPath);
              File.Move(PartPath, PackPath);
              KeepInfo(PackPath, sk);
              // The key is saved after the pack is in place, so a failure earlier leaves no key
              // for a pack that never arrived.
              CatalogKey.Save(sv, sk); // last: a pack that dies here fails the version check, never trusted alone
              DropLegacy();
              Store.Log("catalog: the shipped pack " + sv + " installed from " + ShippedPackPath + (have.Length > 0 ? " (replacing " + have + ")" : ""));
            } else
              Store.Log("catalog: the data folder's pack " + have + " is newer than the shipped " + sv + "; kept");
          }
          _shippedDoneFor = c;
          return true;
        } catch (Exception e) {
          try { if (File.Exists(PartPath)) File.Delete(PartPath); } catch { }
          Store.Log("catalog: the shipped pack could not be installed: " + e.Message);
          // A failure is remembered as done for this country too; ForgetShipped clears it.
          _shippedDoneFor = c; // retrying a bad shipped copy on every call is the same failure over and over
          return false;
        }
      }
    }
    /// <summary>A new country's shipped files may already be on the disk; let InstallShipped look.</summary>
    public static void ForgetShipped() {
      lock (_refreshLock) _shippedDoneFor = null;
    }
    /// <summary>The cached pack's version, or "".</summary>
    public static string CachedVersion() { return Cached ? PackVersion() : ""; }
    public static bool CheckedToday() {
      try { return Cached && CatalogKey.CheckedAt().Date == DateTime.Today; }
      catch { return false; }
    }
    /// <summary>False only when nothing of the catalog is left on the disk.</summary>
    public static bool AnyOnDisk {
      get {
        return File.Exists(PackPath) || File.Exists(KeyPath) || File.Exists(PartPath) || File.Exists(InfoPath)
          || File.Exists(LegacyTsv) || File.Exists(LegacyVer);
      }
    }
    /// <summary>The list from the cached pack; empty without it.</summary>
    public static List<CatalogItem> Load() { if (!CatalogIndex.Loaded && Cached) CatalogIndex.LoadNow(); return CatalogIndex.Items ?? new List<CatalogItem>(); }
    public static void DeleteCache() {
      CatalogIndex.Reset();
      foreach (string p in new[] { PackPath, PartPath, InfoPath, LegacyTsv, LegacyVer })
        try { if (File.Exists(p)) File.Delete(p); } catch (Exception e) { Store.Log(e); }
      CatalogKey.Delete();  // nothing is served without both file and key
    }
    /// <summary>Deletes the pack only when its own checks fail; a pack a caller merely
    /// failed to open is never deleted.</summary>
    public static void DropIfDamaged(byte[] key) {
      lock (_refreshLock) {
        // A pack that opens is kept; only a refusal for "damaged" or "format" goes on to delete
        // it, and any other refusal or error leaves it.
        try { CatalogPack.Open(PackPath, key); return; }
        catch (CatalogPack.Refused r) { if (r.Reason != "damaged" && r.Reason != "format") return; }
        catch (Exception e) { Store.Log(e); return; }
        try { File.Delete(PackPath); Store.Log("catalog: the damaged pack was deleted; the next check downloads it again"); }
        catch (Exception e) { Store.Log(e); }
      }
    }
    public static void DropLegacy() {
      foreach (string p in new[] { LegacyTsv, LegacyVer })
        try { if (File.Exists(p)) File.Delete(p); } catch (Exception e) { Store.Log(e); }
    }
    /// <summary>Categories by how many products they hold, most first; "" is left out, nothing could be pressed for it.</summary>
    public static List<string> Categories(List<CatalogItem> items) {
      List<string> order = new List<string>();
      Dictionary<string, int> count = new Dictionary<string, int>();
      foreach (CatalogItem it in items) {
        if (it.Category.Length == 0) continue;
        int n;
        // The first sighting adds the category to order; n stays 0 when missing, so the count
        // starts at 1.
        if (!count.TryGetValue(it.Category, out n)) order.Add(it.Category);
        count[it.Category] = n + 1;
      }
      order.Sort(delegate(string a, string b) {
        int d = count[b].CompareTo(count[a]);  // more products first
        // Ties fall back to alphabetical order in the current culture, e.g. two categories of 5
        // products each.
        return d != 0 ? d : string.Compare(a, b, StringComparison.CurrentCulture);
      });
      return order;
    }
    /// The server's last answer in full; CatalogNet.Say words it.
    public static CatalogAnswer LastAnswer { get { return _lastAnswer; } }
    /// <summary>One catalog update at a time: two running together would rename the same pack on top of each other.</summary>
    static readonly object _refreshLock = new object();
    /// <summary>
    /// Volatile because the download window reads it from the worker thread right after Refresh
    /// returns.
    /// </summary>
    static volatile CatalogAnswer _lastAnswer = CatalogAnswer.Of(CatalogState.Ok);
    /// <summary>
    /// Brings the catalog down when the cache is gone, its key with it, was asked for with force or is from before today.
    /// Result: 0 downloaded a new version; 1 already current; 2 nothing asked; 3 sharing is off
    /// (nothing asked); 4 the server refused sharing; 5 error; 6 cancelled.
    /// </summary>
    public static int Refresh(bool force, CatalogNet.Job job, out string error) {
      error = "";
      lock (_refreshLock) {
        _lastAnswer = CatalogAnswer.Of(CatalogState.Ok);
        // With sharing off the server is never called; Enforce runs before returning.
        if (!CatalogAccess.Sharing) {    // sharing stopped: no call out of the box
          CatalogAccess.Enforce();       // and drop any catalog a past grant left behind
          error = L.T("cat_share_why");
          return 3;
        }
        // A shipped catalog always wins: the server is never asked while one is beside the app,
        // and the result is 1 when a pack was already there, 0 when it is new.
        if (Shipped) {
          bool hadPack = PackVersion().Length > 0;
          if (!InstallShipped()) { error = L.T("pack_err_damaged"); return 5; }
          CatalogKey.Touch();   // a shipped pack is brought in, not downloaded
          return hadPack ? 1 : 0;
        }
        DropLegacy();   // an older box's two files; the pack is the catalog from now on
        string have = PackVersion();
        byte[] key = have.Length > 0 ? CatalogKey.Load(have) : null;
        // Only skipped with a usable key, no force and a check already done today; a pack without
        // its key is always fetched again.
        if (key != null && !force && CheckedToday()) return 2;
        if (job != null && job.Stage != null) job.Stage(L.T("catr_checking"));
        CatalogAnswer answer = CatalogNet.Check(CloudBackup.Api, job);
        if (answer.State == CatalogState.Cancelled) return 6;
        if (!answer.Ok) { _lastAnswer = answer; error = CatalogNet.Say(answer); return 5; }
        if (job != null && job.Stage != null) job.Stage(L.T("catalog_downloading"));
        string url = PackUrl + CatalogAccess.CodeParam();
        // With since the server may answer with a small JSON "same" in place of the whole pack.
        if (have.Length > 0) url += "&since=" + Uri.EscapeDataString(have);
        CatalogNet.Reply rep = CatalogNet.GetWithShareRetry(url, job, MaxBytes);
        if (rep.Cancelled) return 6;
        if (!rep.Ok) { _lastAnswer = rep.Answer; error = rep.Error; return IsShare(rep.Answer) ? 4 : 5; }
        byte[] body = null;
        string version = have;
        // A body starting with '{' or the UTF-8 byte order mark byte is taken as JSON, anything
        // else as a pack.
        if (rep.Body.Length > 0 && (rep.Body[0] == (byte)'{' || rep.Body[0] == 0xEF)) {
          string text = Encoding.UTF8.GetString(rep.Body);
          // "same" only counts when a version is cached; without one it is handled as an error
          // reply.
          if (text.IndexOf("\"same\"") >= 0 && have.Length > 0) { /* version is already in the cache */ }
          else { error = CatalogNet.JsonError(text, L.T("catalog_err_bad")); return 5; }
        } else {
          version = CatalogPack.PeekVersion(rep.Body);
          if (version.Length == 0) { error = L.T("catalog_err_bad"); return 5; }
          body = rep.Body;
        }
        // A new pack needs its key fetched; an unchanged one keeps the cached key.
        byte[] useKey = body == null ? key : null;
        if (useKey == null) {
          if (job != null && job.Stage != null) job.Stage(L.T("pack_key_getting"));
          CatalogNet.Reply kr = CatalogNet.GetWithShareRetry(KeyUrl + CatalogAccess.CodeParam(), job, 16384);
          if (kr.Cancelled) return 6;
          if (!kr.Ok) { _lastAnswer = kr.Answer; error = kr.Error; return IsShare(kr.Answer) ? 4 : 5; }
          string keyJson = Encoding.UTF8.GetString(kr.Body);
          string kver = JsonString(keyJson, "version");
          string wrapped = JsonString(keyJson, "key");
          // A key for another version would not open this pack, so the mismatch is refused before
          // unwrapping.
          if (kver != version) { error = L.T("pack_err_version", version, kver); Store.Log("catalog: key for version " + kver + ", pack is " + version); return 5; }
          string code = "";
          // A failure to get the code is logged and the unwrap is tried with "".
          try { code = License.RequestCode(); } catch (Exception e) { Store.Log(e); }
          useKey = CatalogKey.Unwrap(wrapped, code, kver);
          if (useKey == null) { error = L.T("catalog_err_bad"); return 5; }
        }
        try {
          if (body != null) {
            Directory.CreateDirectory(Store.DataDir);
            File.WriteAllBytes(PartPath, body);
            // Opening the part file with the new key checks pack and key together before the
            // cached pack is touched.
            CatalogPack.Open(PartPath, useKey);  // check before it replaces the cached pack
            CatalogIndex.Reset();   // the pack swaps in below; an old read from it must not last
            if (File.Exists(PackPath)) File.Delete(PackPath);
            File.Move(PartPath, PackPath);
            KeepInfo(PackPath, useKey);
          } else if (key == null)  // a new key for the cached pack: check that they match
            CatalogPack.Open(PackPath, useKey);
        } catch (CatalogPack.Refused r) {
          try { if (File.Exists(PartPath)) File.Delete(PartPath); } catch (Exception e) { Store.Log(e); }
          Store.Log("catalog: pack refused (" + r.Reason + "): " + r.Message);
          error = L.T(r.Reason == "key" ? "pack_err_key" : "pack_err_damaged");
          return 5;
        } catch (Exception e) {
          try { if (File.Exists(PartPath)) File.Delete(PartPath); } catch { }
          Store.Log(e); error = e.Message; return 5;
        }
        // Saved only when the key changed; an unchanged pack keeps the same key array and writes
        // nothing.
        if (useKey != key) CatalogKey.Save(version, useKey);  // once the pack is in: a pack's death leaves an orphan key at most
        // Touch records today's check, which CheckedToday then reads to skip further checks.
        CatalogKey.Touch();
        if (body != null) {
          Store.Log("catalog: pack " + version + " downloaded (" + CloudBackup.Kb(body.Length) + ")");
          return 0;
        }
        return 1;
      }
    }
    /// <summary>The catalog server's two share refusals.</summary>
    static bool IsShare(CatalogAnswer a) {
      return a.State == CatalogState.NotShared || a.State == CatalogState.ShareStopped;
    }
    public static string JsonString(string json, string name) {
      // A simple match of "name": "value" pairs only; a value with an escaped quote stops at the
      // quote, and a missing name gives "".
      Match m = Regex.Match(json ?? "", "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"([^\"]*)\"");
      return m.Success ? m.Groups[1].Value : "";
    }
    /// <summary>
    /// The whole catalog flow for the Products page: refresh when due, on any failure fall back to the cached copy and say why, offer importing a CSV when there is none at all.
    /// </summary>
    public static List<CatalogItem> Ensure(System.Windows.Forms.IWin32Window owner, EventHandler importCsv) {
      string error = "";
      if (Shipped) {  // bring the pack in over the data folder's copy before anything reads it
        int sr = Refresh(false, null, out error);
        // Results 0, 1 and 2 are success, so their message is dropped; others fall through to the
        // error handling.
        if (sr == 0 || sr == 1 || sr == 2) error = "";
      } else if (!Cached || !CheckedToday()) {
        using (CatalogDownloadForm dlg = new CatalogDownloadForm()) {
          System.Windows.Forms.DialogResult dr = dlg.ShowDialog(owner);
          // Cancel is not an error: with a cached copy the flow goes on to use it, without one
          // nothing is returned.
          if (dr == System.Windows.Forms.DialogResult.Cancel) { if (!Cached) return null; }  // closing the window is not an error
          else if (dr != System.Windows.Forms.DialogResult.OK) error = dlg.Error;
        }
      }
      if (error.Length > 0) {
        Store.Log("catalog: " + error);
        // An error with a cached copy is only logged; the cached catalog is still shown.
        if (!Cached) {
          // Trailing full stops in a few scripts are trimmed since the message text puts its own
          // after the error.
          if (importCsv == null) { BigMsg.Info(owner, L.T("catalog_later", error.TrimEnd('.', '।', '۔'))); return null; }
          if (BigMsg.Confirm(owner, L.T("catalog_offline", error))) importCsv(null, EventArgs.Empty);
          return null;
        }
      }
      // The index is read here on the UI thread, so a wait cursor shows while the pack is opened.
      if (!CatalogIndex.Loaded) {  // this is where the pack and the key are first read
        System.Windows.Forms.Cursor was = System.Windows.Forms.Cursor.Current;
        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
        try { CatalogIndex.LoadNow(); }
        finally { System.Windows.Forms.Cursor.Current = was; }
      }
      if (!CatalogIndex.Loaded) {
        string why = CatalogIndex.LastError.Length > 0 ? CatalogIndex.LastError : L.T("catalog_err_bad");
        if (importCsv == null) BigMsg.Info(owner, L.T("catalog_later", why));
        else if (BigMsg.Confirm(owner, L.T("catalog_offline", why))) importCsv(null, EventArgs.Empty);
        return null;
      }
      return Load();
    }
  }

  /// <summary>
  /// Refreshes the catalog in its own window: the size so far and the size of the pack are shown, the download is cancelled when the window is closed.
  /// Closed is not an error.
  /// </summary>
  public class CatalogDownloadForm : System.Windows.Forms.Form {
    readonly System.Windows.Forms.Label _status;
    readonly System.Windows.Forms.ProgressBar _bar;
    readonly System.Windows.Forms.Button _cancel, _again;
    CatalogNet.Job _job;
    bool _running;
    public string Error = "";
    public CatalogDownloadForm() {
      Ui.Setup(this, false);
      FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
      BackColor = Ui.Panel;
      ClientSize = new System.Drawing.Size(640, 300);
      Padding = new System.Windows.Forms.Padding(16);
      System.Windows.Forms.TableLayoutPanel t = Ui.Table(1, 3);
      Ui.Rows(t, -100, 40, 70);
      _status = Ui.Lbl(L.T("catr_checking"), 13, true, System.Drawing.ContentAlignment.MiddleCenter);
      t.Controls.Add(_status, 0, 0);
      _bar = new System.Windows.Forms.ProgressBar(); _bar.Dock = System.Windows.Forms.DockStyle.Fill; _bar.Margin = new System.Windows.Forms.Padding(8);
      _bar.Maximum = 100;
      t.Controls.Add(_bar, 0, 1);
      System.Windows.Forms.TableLayoutPanel row = Ui.Table(2, 1);
      Ui.Cols(row, -50, -50);
      _again = Ui.Btn(L.T("catr_try_again"), 13, Ui.Green, System.Drawing.Color.White, delegate { Start(); });
      _again.Dock = System.Windows.Forms.DockStyle.Fill;
      _again.Margin = new System.Windows.Forms.Padding(40, 10, 10, 0);
      _again.Visible = false;
      row.Controls.Add(_again, 0, 0);
      _cancel = Ui.Btn(L.T("cancel"), 13, Ui.Gray, System.Drawing.Color.White, delegate { Cancel(); });
      _cancel.Dock = System.Windows.Forms.DockStyle.Fill;
      _cancel.Margin = new System.Windows.Forms.Padding(10, 10, 40, 0);
      row.Controls.Add(_cancel, 1, 0);
      t.Controls.Add(row, 0, 2);
      Controls.Add(t);
      CancelButton = _cancel;
    }
    protected override void OnShown(EventArgs e) {
      base.OnShown(e);
      Start();
    }
    void Start() {
      if (_running) return;
      _running = true;
      Error = "";
      _again.Visible = false;
      _cancel.Text = L.T("cancel");
      _cancel.Enabled = true;
      _status.ForeColor = Ui.Text;
      _status.Font = Ui.F(13, true);
      _status.Text = L.T("catr_checking");
      _bar.Visible = true;
      _bar.Value = 0;
      CatalogNet.Job job = new CatalogNet.Job();
      _job = job;
      job.Progress = delegate (long got, long total) {
        Post(delegate {
          // A cancelled job's late progress must not overwrite the cancelling text.
          if (job.Cancelled) return;
          // Percent is capped at 100 and left at 0 when the total size is unknown, e.g. 40 MB of
          // 160 MB gives 25.
          int p = total > 0 ? (int)Math.Min(100, got * 100 / total) : 0;
          _bar.Value = p;
          _status.Text = L.T("catalog_downloading") + "  " + CloudBackup.Kb(got) + (total > 0 ? " / " + CloudBackup.Kb(total) : "");
        });
      };
      job.Stage = delegate (string text) {  // the stages; the download numbers come from Progress
        Post(delegate { if (!job.Cancelled) { _status.Text = text; _bar.Value = 0; } });
      };
      System.Threading.ThreadPool.QueueUserWorkItem(delegate {
        string err; int r; CatalogAnswer answer;
        // Refresh is forced from this window, so the daily skip never applies here.
        try { r = Catalog.Refresh(true, job, out err); answer = Catalog.LastAnswer; }
        catch (Exception e) { Store.Log(e); r = 5; err = e.Message; answer = CatalogAnswer.Of(CatalogState.Error); }
        // Copies for the posted delegate, which runs later on the UI thread.
        int rr = r; string ee = err; CatalogAnswer aa = answer;
        Post(delegate { Done(rr, ee, aa); });
      });
    }
    void Post(System.Windows.Forms.MethodInvoker m) {
      // Posts are dropped once the window is gone, since the worker may finish after it closes.
      try { if (!IsDisposed && IsHandleCreated) BeginInvoke(m); } catch (Exception e) { Store.Log(e); }
    }
    void Done(int r, string error, CatalogAnswer a) {
      _running = false;
      // Cancel closes quietly; 0, 1 and 2 close with OK, and anything else stays open showing the
      // error.
      if (r == 6) { DialogResult = System.Windows.Forms.DialogResult.Cancel; return; }
      if (r == 0 || r == 1 || r == 2) { DialogResult = System.Windows.Forms.DialogResult.OK; return; }
      Fail(error.Length > 0 ? error : L.T("catalog_err_bad"), a != null && a.CanRetry);
    }
    void Fail(string text, bool canRetry) {
      Error = text;
      _status.ForeColor = Ui.Red;
      _status.Font = Ui.F(text.Length > 160 ? 11.5f : 12.5f, false);
      _status.Text = text;
      _bar.Visible = false;
      _again.Visible = canRetry;
      _cancel.Text = L.T("close");
      if (canRetry) AcceptButton = _again;
    }
    void Cancel() {
      // While running, cancel only aborts; the window closes when the worker reports 6.
      if (_running) { _job.Abort(); _cancel.Enabled = false; _status.Text = L.T("catr_cancelling"); return; }
      // Abort after a failure so the caller takes Error, plain Cancel when nothing failed.
      DialogResult = Error.Length > 0 ? System.Windows.Forms.DialogResult.Abort : System.Windows.Forms.DialogResult.Cancel;  // after a failure the caller shows the error
    }
    protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e) {
      // Closing the window some other way also stops the download.
      if (_running && _job != null) _job.Abort();
      base.OnFormClosing(e);
    }
  }
}
